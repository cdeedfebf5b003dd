using System;
using System.IO;
using System.Reflection;
using Gdk;
using Gtk;
using Color = Gdk.Color;
using GC = Gdk.GC;

namespace Quasar.Resources
{
    /// <summary>
    /// Basic resource manager providing access to textual and image resources
    /// both from stock as well as embedded in the assembly.
    /// <remarks>Needs access to the correct assembly.</remarks>
    /// </summary>
    public class ResourceManager
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ResourceManager()
        {
        }

        /// <summary>
        /// Returns a stock icon with specified path.
        /// The stock icon should be a standard Gtk Icon that can be in theory downloaded elsewhere
        /// and found on the system without embedding.
        /// <seealso cref="Gtk.IconTheme.Default"/>
        /// <remarks>
        /// The stock icon will be specified with the prefix of "gtk-" so for example the stock 'missing-image' icon will be accessed as 'gtk-missing-image'.
        /// </remarks>
        /// </summary>
        /// <param name="name">the name of the icon (for example 'missing-image'</param>
        /// <returns>a <see cref="Gdk.Pixbuf"/> that contains the icon on success; a missing-image icon on failure.</returns>
        public Pixbuf GetIcon(string name)
        {
            // 16 pixels is the default icon size.
            return GetIcon(name, 16);
        }

        /// <summary>
        /// Returns a stock icon with specified path.
        /// The stock icon should be a standard Gtk Icon that can be in theory downloaded elsewhere
        /// and found on the system without embedding.
        /// <seealso cref="Gtk.IconTheme.Default"/>
        /// <remarks>
        /// The stock icon will be specified with the prefix of "gtk-" so for example the stock 'missing-image' icon will be accessed as 'gtk-missing-image'.
        /// </remarks>
        /// </summary>
        /// <param name="name">the name of the icon (for example 'missing-image'</param>
        /// <param name="size">the size of the icon in pixels</param>
        /// <returns>a <see cref="Gdk.Pixbuf"/> that contains the icon on success; a missing-image icon on failure.</returns>
        public static Pixbuf GetIcon(string name, int size)
        {
            try
            {
                if (IconTheme.Default.HasIcon(name))
                {
                    return IconTheme.Default.LoadIcon(name, size, IconLookupFlags.UseBuiltin);
                }
                
                // Names not in the theme are looked up as embedded resources under this fixed
                // prefix, so the name must match the embedded resource name exactly, extension
                // included.
                return Pixbuf.LoadFromResource("Quasar.src.Resources.Png." + name);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                
                // Comparing against the fallback name stops endless recursion when the
                // missing-image icon itself cannot be loaded.
                if (name == Stock.MissingImage)
                    return CreateMissingImage(size);
                
                // Any other failed name falls back to the missing-image icon; if that also fails,
                // the branch above draws one, so the recursion ends after at most one extra call.
                return GetIcon(Stock.MissingImage, size);                
            }
        }

        private static Pixbuf CreateMissingImage(int size)
        {
          var pixMap = new Pixmap(Screen.Default.RootWindow, size, size);
          var gc = new GC(pixMap);

          gc.RgbFgColor = new Color(255, 255, 255);
          pixMap.DrawRectangle(gc, true, 0, 0, size, size);
          
          gc.RgbFgColor = new Color(0,0,0);
          // The outline uses size-1 because an unfilled rectangle covers one pixel more than its
          // width and height.
          pixMap.DrawRectangle(gc, false, 0, 0, size-1, size-1);
          
          gc.SetLineAttributes(3, LineStyle.Solid, CapStyle.Round, JoinStyle.Round);
          gc.RgbFgColor = new Color(255, 0, 0);
          // The two red diagonals inset by a quarter of the size form a cross; for size 16 they
          // run from (4,4) to (11,11) and from (11,4) to (4,11).
          pixMap.DrawLine(gc, size/4, size/4, size-1-size/4, size-1-size/4);
          pixMap.DrawLine(gc, size-1-size/4, size/4, size/4, size-1-size/4);
          
          // Copies the drawn pixmap into a Pixbuf of the same size so callers get the same type as
          // a loaded icon.
          return Pixbuf.FromDrawable(pixMap, pixMap.Colormap, 0, 0, 0, 0, size, size);
        }
        
        /// <summary>
        /// Returns a text resource from within the assembly of the given type.
        /// A <see cref="StreamReader"/> is used to read the resource data.
        /// </summary>
        /// <param name="type">the calling type</param>
        /// <param name="resourceName">the resource name</param>
        public static string GetText(Type type, string resourceName)
        {
            // The resource name gets the same fixed prefix, and only the assembly of the given
            // type is searched.
            Stream stream = type.Assembly.GetManifestResourceStream("Quasar.src." + resourceName);
            StreamReader streamReader = new StreamReader(stream);
            return streamReader.ReadToEnd();
        }
    }
}
