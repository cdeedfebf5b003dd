/*
 * Wraps a Gdk.Screen and exposes its size, number, resolution and monitor rectangles as read-only
 * script members. Each getter asks the wrapped screen on every read, with nothing cached, and
 * every setter throws NotSupportedException. The monitors getter packs all monitor rectangles into
 * a single matrix.
 */
using Quasar.Computations;
using Quasar.Computations.Math;
using System;
using System.ComponentModel;

namespace Quasar.UI.Win
{
    [ClassVisible("qscreen")]
    [Category("User interfaces")]
    [Description("Represents the current screen and allows access to the screen resolutions and rectangles in a multi-monitor setup.")]
    public class Screen : QObject
    {
        /// <summary>
        /// Set once by the constructor with no null check, so a null screen only fails with
        /// NullReferenceException when a member is read.
        /// </summary>
        private Gdk.Screen screen;

        public Screen(Gdk.Screen screen)
        {
            this.screen = screen;
        }

        [MemberVisible]
        [Description("Gives the width of the screen (in pixels).")]
        public int width
        {
            get { return screen.Width; }
            set { throw new NotSupportedException(); }
        }

        [MemberVisible]
        [Description("Gives the height of the screen (in pixels).")]
        public int height
        {
            get { return screen.Height; }
            set { throw new NotSupportedException(); }
        }

        [MemberVisible]
        [Description("Gives the index of this screen in a multi-monitor setup")]
        public int index
        {
            get { return screen.Number; }
            set { throw new NotSupportedException(); }
        }

        [MemberVisible]
        [Description("Gets the resolution of this screen (dots/inch). This is a scale factor that determines the font rendering")]
        public double dpi_resolution
        {
            get { return screen.Resolution; }
            set { throw new NotSupportedException(); }
        }

        [MemberVisible]
        [Description(@"Gets the virtual display coordinates (X, Y, width, height) of the rectangles of each monitor in this screen.
The resulting coordinates can be used to move windows to an individual monitor.")]
        public Matrix monitors
        {
            get {
                // There are four values per monitor: X, Y, width, height. Two monitors give eight
                // values.
                float[] vs = new float[screen.NMonitors * 4];
                // With zero monitors the array is empty and the result is a 1-by-0 matrix.
                for (int c = 0; c < screen.NMonitors; c++)
                {
                    // Geometry is in virtual display coordinates, so a monitor placed right of a
                    // 1920-pixel-wide one starts at X 1920.
                    var rect = screen.GetMonitorGeometry(c);
                    // Monitor c starts at index 4*c, so monitor 1 fills indices 4 to 7.
                    vs[4*c] = rect.X;
                    vs[4 * c + 1] = rect.Y;
                    vs[4 * c + 2] = rect.Width;
                    vs[4 * c + 3] = rect.Height;
                }
                // The result is a 1-by-4N row vector, with each monitor's rectangle as four values
                // in a row.
                return Interface.CreateMatrix(vs, new int[] { 1, vs.Length });
           }
           set { throw new NotSupportedException(); }
        }
    }
}
