/*
 * Bridges the scripting runtime and GTK. It builds script Matrix values from float arrays, OpenTK
 * vectors, colors, 4x4 matrices and object arrays, reads OpenTK values back out of matrices, and
 * parses colors. It also exposes script functions for windows, message boxes, screens and file or
 * folder dialogs. run must be called first, because it compiles the ResetRefCount delegate that
 * every CreateMatrix result passes through. The dialogs run modally on the calling thread, with
 * the active toplevel window as parent, and destroy themselves before returning. form instead
 * sends window creation to the GTK main thread through TryOpenGUI.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Globalization;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using Mono.Unix;
using OpenTK;
using Gtk;
using GLib;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.HyperionEngine;
using Quasar.HyperionEngine.DataStructures;
using Quasar.UI.Win;

using vec2 = OpenTK.Vector2;
using vec3 = OpenTK.Vector3;
using vec4 = OpenTK.Vector4;

namespace Quasar.UI
{
    // Matlab reference
    // http://www.mathworks.nl/help/matlab/ref/uigetfile.html

    public static class Interface
    {
        /// <summary>
        /// Reads CoreLibrary.ComputationEngine again on every use. Inside run, the parameter of the
        /// same name hides this property.
        /// </summary>
        static IComputationEngine ce => CoreLibrary.ComputationEngine;

        /// <summary>
        /// Set only by run. It zeroes the reference counters of a freshly created matrix and
        /// returns that same matrix, so a caller that keeps the result must Addref it, as
        /// CreateVector does when addRef is true.
        /// </summary>
        static Func<Matrix, Matrix> ResetRefCount;

        public static void run(IComputationEngine ce, IEvaluationStack es)
        {
            // The engine is recognised by comparing its full type name as a string. A null engine,
            // or any other engine, takes the generic path, which reads a field named ref_count on
            // Matrix itself.
            if (ce != null && ce.GetType().FullName == "Quasar.HyperionEngine.ComputationEngine")
                SetHyperionRefCountZeroHack();
            else
                SetRefCountZeroHack();
        }

        static void SetHyperionRefCountZeroHack()
        {
            // Builds arg => { ((HyMatrix)arg).ref_count = 0; ((HyMatrix)arg).ext_ref_count = 0;
            // return arg; }. The cast fails at call time for any matrix that is not a HyMatrix.
            var param = Expression.Parameter(typeof(Matrix), "arg");

            var hyMatrix = Expression.Convert(param, typeof(HyMatrix));
            var field_ref_count = Expression.Field(hyMatrix, "ref_count");
            var set_ref_count = Expression.Assign(field_ref_count, Expression.Constant(0));

            var field_ext_ref_count = Expression.Field(hyMatrix, "ext_ref_count");
            var set_ext_ref_count = Expression.Assign(field_ext_ref_count, Expression.Constant(0));

            // A block's value is its last expression, so listing param last makes the lambda
            // return its input.
            var block = Expression.Block(set_ref_count, set_ext_ref_count, param);

            var lambda = Expression.Lambda(typeof(Func<Matrix, Matrix>), block, param);
            // Compiled once for each run call; later calls use the delegate directly.
            ResetRefCount = (Func<Matrix, Matrix>)lambda.Compile();
        }

        static void SetRefCountZeroHack()
        {
            var param = Expression.Parameter(typeof(Matrix), "arg");

            // Generic engines keep a single counter, so only ref_count is zeroed and the block
            // again returns the argument.
            var field_ref_count = Expression.Field(param, "ref_count");
            var set_ref_count = Expression.Assign(field_ref_count, Expression.Constant(0));

            var block = Expression.Block(set_ref_count, param);

            var lambda = Expression.Lambda(typeof(Func<Matrix, Matrix>), block, param);
            ResetRefCount = (Func<Matrix, Matrix>)lambda.Compile();
        }

        public static void cleanup()
        {
        }

        /// <summary>
        /// Converts the data to the engine's float type. A double engine receives the floats
        /// through Cast(typeof(double)), a float engine receives the array as it is, and any other
        /// type throws NotSupportedException. dims gives the shape, for example (1, 3) for a row of
        /// three.
        /// </summary>
        public static Matrix CreateMatrix(float[] data, params int[] dims)
        {
            Array converted;
            if (ce.FltType == typeof(double))
                converted = data.Cast(typeof(double));
            else if (ce.FltType == typeof(float))
                converted = data;
            else
                throw new NotSupportedException();

            var result = ce.MatrixFactory.New(
                AllocationFlags.None, converted, dims);

            // Whatever count the factory started with is zeroed here, so the returned matrix
            // carries no counted reference.
            return ResetRefCount(result);
        }

        /// <summary>
        /// Reference-type arrays, such as the Screen[] from get_screens, go straight to the factory
        /// with no element conversion, then get the same count reset.
        /// </summary>
        public static Matrix CreateMatrix<T>(T[] data, params int[] dims) where T : class
        {
            var result = ce.MatrixFactory.New(
                AllocationFlags.None, data, dims);

            return ResetRefCount(result);
        }

        public static Matrix CreateMatrix(Matrix4 projectionMtx)
        {
            // Elements go in the order M11, M12 … M44. ReadMatrix4 reads indices 0 to 15 back in
            // that same order, so the two calls round-trip.
            return CreateMatrix(new float[] {
                projectionMtx.M11, projectionMtx.M12, projectionMtx.M13, projectionMtx.M14,
                projectionMtx.M21, projectionMtx.M22, projectionMtx.M23, projectionMtx.M24,
                projectionMtx.M31, projectionMtx.M32, projectionMtx.M33, projectionMtx.M34,
                projectionMtx.M41, projectionMtx.M42, projectionMtx.M43, projectionMtx.M44},
                4, 4);
        }

        public static Matrix CreateVector(Vector3 p, bool addRef = false)
        {
            // A 1x3 row vector [x, y, z].
            var result = CreateMatrix(new float[] { p.X, p.Y, p.Z }, 1, 3);

            if (addRef)
                result.Addref();

            return result;
        }

        public static Matrix CreateVector(Vector4 p)
        {
            // A 1x4 row vector [x, y, z, w].
            return CreateMatrix(new float[] { p.X, p.Y, p.Z, p.W }, 1, 4);
        }

        public static Matrix CreateVector(OpenTK.Graphics.Color4 c)
        {
            // A 1x4 row vector [r, g, b, a], holding the color's float components unchanged.
            return CreateMatrix(new float[] { c.R, c.G, c.B, c.A }, 1, 4);
        }

        // provides function info
        [FunctionAttribute(maxArguments = 1)]
        [QObject.MemberVisible]
        [Category("User interfaces")]
        [Description(
@"Function: form

Opens a new window

:function y = form(title, show:=val1, hasborder:=val2)

Parameters:
show: a boolean value indicating whether this form has to be show immediately (default=true)
hasframe: a boolean value indicating whether this form has a frame border
hideonclose: if true, pushing the close button will hide the form but not destroy it
")]
        public static UI.Win.Form form(params global::Quasar.Computations.QValue[] args)
        {
            // Defaults used when an argument is absent: no title, shown immediately, with a
            // border, destroyed on close.
            string title = null;
            bool show = true;
            bool hasborder = true;
            bool hideonclose = false;

            // Any string argument sets the title, and the last one wins. Named parameters show,
            // hasborder and hideonclose override the defaults. Other names and other argument
            // types are ignored.
            foreach (var arg in args)
            {
                switch (arg.type)
                {
                    case QValue.Types.QVT_STRING:
                        title = (string)arg.value;
                        break;
                    case QValue.Types.QVT_NAMED_PARAM:
                        var np = (QNamedParam)arg.value;

                        switch (np.paramName)
                        {
                            case "show":
                                show = np.value.ToBoolean();
                                break;

                            case "hasborder":
                                hasborder = np.value.ToBoolean();
                                break;

                            case "hideonclose":
                                hideonclose = np.value.ToBoolean();
                                break;
                        }
                        break;
                }
            }

            Form frm = null;
            // When TryOpenGUI cannot open a display on Unix or macOS, the lambda never runs, so
            // frm stays null and form returns null.
            TryOpenGUI(() =>
            {
                frm = new UI.Win.Form(title, show, hasborder, hideonclose);
            });

            return frm;
        }

        [QObject.MemberVisible]
        [Category("User interfaces")]
        [Description(
@"Function: msgbox

Shows a simple message box

:function y = msgbox(msg : string, [title : string])

")]
        public static void msgbox(params global::Quasar.Computations.QValue[] args)
        {
            // The first argument is the message, passed through Compiler.Utils.Unescape. An
            // optional second argument is the window title, defaulting to "Quasar application".
            if (args.Length < 1)
                throw new ArgumentException("(msgbox) At least one argument is expected!");

            var msg = Compiler.Utils.Unescape(args[0].ToString());
            var wndTitle = args.Length > 1 ? args[1].ToString() : "Quasar application";

            // The parent is null when no toplevel is active. The true argument makes GTK read msg
            // as Pango markup, so tags such as <b> are rendered rather than shown.
            var md = new MessageDialog(GetTopWindow(), DialogFlags.Modal | DialogFlags.DestroyWithParent, MessageType.Info, ButtonsType.None, true, msg);
            md.Title = wndTitle;
            md.WindowPosition = WindowPosition.CenterOnParent;
            md.AddButton(Stock.Ok, ResponseType.Ok);
            md.DefaultResponse = ResponseType.Ok;
            // Run blocks until the user responds. Destroy is still needed afterwards to free the
            // dialog.
            md.Run();
            md.Destroy();
        }

        [QObject.MemberVisible]
        [Category("User interfaces")]
        [Description(
@"Function: default_screen

Returns a screen object corresponding to the default screen in the current system.

:function scr : qscreen = default_screen()

See also:
  <get_screens>")]
        static public UI.Win.Screen default_screen()
        {
            return new UI.Win.Screen(Gdk.Screen.Default);
        }

        [QObject.MemberVisible]
        [Category("User interfaces")]
        [Description(
@"Function: get_screens

Returns the a vector with the screens the system

:function scr : vec[qscreen] = get_screens()

See also:
  <default_screen>")]
        static public Matrix get_screens()
        {
            // One Screen wrapper per screen of the default display, returned as a 1xN object
            // matrix. For example, two screens give a 1x2 matrix.
            var screens = new Win.Screen[Gdk.Display.Default.NScreens];

            for (int i = 0; i < screens.Length; i++)
                screens[i] = new Win.Screen(Gdk.Display.Default.GetScreen(i));

            return CreateMatrix(screens, 1, screens.Length);
        }

        static Window GetTopWindow()
        {
            // The first toplevel window that has focus, or null when none has. Dialogs then open
            // without a parent.
            return Window.ListToplevels().FirstOrDefault(wnd => wnd.IsActive);
        }

        /// <summary>
        /// Returns true once action has run. On the main thread it runs directly. From any other
        /// thread it is posted with Gtk.Application.Invoke, and the caller blocks until the GTK
        /// loop has run it. An exception raised by the action is stored and rethrown on the calling
        /// thread.
        /// </summary>
        static bool TryOpenGUI(System.Action action)
        {
            try
            {
                if (RuntimeSystem.IsMainThread())
                {
                    action();
                }
                else
                {
                    Exception exception = null;
                    using (var evt = new AutoResetEvent(false))
                    {
                        Gtk.Application.Invoke((o, e) =>
                        {
                            try
                            {
                                action();
                            }
                            catch (Exception ex)
                            {
                                exception = ex;
                            }
                            finally
                            {
                                // Set runs even when the action throws. Without it, WaitOne below
                                // would never return.
                                evt.Set();
                            }
                        });
                        // Blocks the calling thread. This relies on the GTK main loop running to
                        // process the posted callback.
                        evt.WaitOne();
                        if (exception != null)
                            throw exception;
                    }
                }
            }
            catch (TypeInitializationException)
            {
                // A TypeInitializationException is taken as failure to open the display. On Unix
                // and macOS a hint is printed and false is returned. On any other platform the
                // exception is rethrown.
                if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix ||
                    RuntimeSystem.Platform == RuntimeSystem.Platforms.MacOS)
                {
                    Console.WriteLine("Could not create display window (check if X forwarding is enabled)!");
                }
                else
                    throw;
                return false;
            }
            return true;
        }

        public static OpenTK.Graphics.Color4 ParseColor(QValue color)
        {
            switch (color.type)
            {
                case QValue.Types.QVT_STRING:
                    var s = (string)color.value;
                    // Hex form reads the first six digits after '#' as three byte pairs scaled to
                    // 0 to 1. For example, "#FF8000" gives r = 255/255 = 1.0, g = 128/255 ≈ 0.502
                    // and b = 0, with alpha always 1. Digits after the sixth are ignored, and
                    // fewer than six make Substring throw.
                    if (s.StartsWith("#"))
                    {
                        // colors specified in hexadecimla form
                        s = s.Substring(1);
                        float r = (int.Parse(s.Substring(0, 2), NumberStyles.HexNumber));
                        float g = (int.Parse(s.Substring(2, 2), NumberStyles.HexNumber));
                        float b = (int.Parse(s.Substring(4, 2), NumberStyles.HexNumber));

                        return new OpenTK.Graphics.Color4(r / 255f, g / 255f, b / 255f, 1.0f);
                    }

                    // try to use the System.Drawing Color struct to parse the color
                    var color1 = System.Drawing.Color.FromName(s);
                    // FromName gives all-zero components for an unknown name, so such a name
                    // becomes opaque black. The byte overload of Color4 divides each component by
                    // 255.
                    return new OpenTK.Graphics.Color4(color1.R, color1.G, color1.B, (byte)255);

                case QValue.Types.QVT_MATRIX:
                    var matClr = (Matrix)color;
                    matClr.BeginRead();

                    // Only a one-dimensional matrix with 3 or 4 elements is accepted, and its
                    // values are used unscaled, already in the 0 to 1 range. Any other shape, and
                    // any other value type, reaches the ArgumentException.
                    if ((matClr.numdims == 1) && (matClr.numel == 3))
                        return new OpenTK.Graphics.Color4((float)matClr[0], (float)matClr[1], (float)matClr[2], 1.0f);

                    if ((matClr.numdims == 1) && (matClr.numel == 4))
                        return new OpenTK.Graphics.Color4((float)matClr[0], (float)matClr[1], (float)matClr[2], (float)matClr[3]);

                    break;
            }

            throw new ArgumentException(string.Format("Could not parse color: '{0}'!", color.ToString()));
        }

        public static vec2 ReadVector2(Matrix matrix)
        {
            matrix.BeginRead();
            // Accepts only a one-dimensional matrix with exactly N elements. ReadVector3 and
            // ReadVector4 apply the same rule for 3 and 4.
            if ((matrix.numdims == 1) && (matrix.numel == 2))
                return new vec2((float)matrix[0], (float)matrix[1]);

            throw new ArgumentException("Point should be a 2D vector (not '{0}')!");
        }

        public static vec3 ReadVector3(Matrix matrix)
        {
            matrix.BeginRead();
            if ((matrix.numdims == 1) && (matrix.numel == 3))
                return new vec3((float)matrix[0], (float)matrix[1], (float)matrix[2]);

            throw new ArgumentException("Point should be a 3D vector (not '{0}')!");
        }

        public static vec4 ReadVector4(Matrix matrix)
        {
            matrix.BeginRead();
            if ((matrix.numdims == 1) && (matrix.numel == 4))
                return new vec4((float)matrix[0], (float)matrix[1], (float)matrix[2], (float)matrix[3]);

            throw new ArgumentException("Point should be a 4D vector (not '{0}')!");
        }

        public static Matrix4 ReadMatrix4(Matrix matrix)
        {
            matrix.BeginRead();
            // Requires a 4x4x1 shape. Elements 0 to 15 then fill M11 to M44 in the same order
            // CreateMatrix(Matrix4) wrote them.
            if ((matrix.dim1 != 4) || (matrix.dim2 != 4) || (matrix.dim3 != 1))
                throw new ArgumentException("Invalid dimensions for matrix, expecting 4x4!");

            return new Matrix4((float)matrix[0], (float)matrix[1], (float)matrix[2], (float)matrix[3],
                (float)matrix[4], (float)matrix[5], (float)matrix[6], (float)matrix[7],
                (float)matrix[8], (float)matrix[9], (float)matrix[10], (float)matrix[11],
                (float)matrix[12], (float)matrix[13], (float)matrix[14], (float)matrix[15]);
        }

        /// <summary>
        /// Builds a 1xN row vector in the engine's scalar type. For a Single engine each double is
        /// narrowed to float; for a Double engine the values are copied; any other scalar type
        /// throws NotImplementedException. Unlike CreateMatrix, the result is not passed through
        /// ResetRefCount, so it keeps the factory's initial count.
        /// </summary>
        internal static QValue vec(params double[] v)
        {
            Array x;
            switch (ce.TypeEnvironment.ScalarType)
            {
                case ScalarTypes.Single:
                    var floats = new float[v.Length];
                    for (int i = 0; i < v.Length; i++)
                        floats[i] = (float)v[i];
                    x = floats;
                    break;

                case ScalarTypes.Double:
                    var doubles = new double[v.Length];
                    for (int i = 0; i < v.Length; i++)
                        doubles[i] = v[i];
                    x = doubles;
                    break;

                default:
                    throw new NotImplementedException();
            }

            return (QValue)ce.MatrixFactory.New(AllocationFlags.None, x, new int[] { 1, v.Length });
        }

        [Category("File system")]
        [Description(@"Function: uigetdir

Shows a dialog box to select a directory.

Usage:
: function [y : string] = uigetdir([initial_directory], [title])

Parameters:
initial_directory - the initial directory that is displayed to the user
title - the title for this dialog box

Returns:
y - The selected directory. In case the user cancels the operation, an empty string is returned

See also:
<uigetfile>, <uiputfile>
")]
        static public QValue uigetdir(params QValue[] args)
        {
            // Defaults are the runtime's current directory and a localized title. args[0]
            // overrides the folder and args[1] the title; further arguments are ignored.
            string initial_directory = RuntimeSystem.CurrentDirectory;
            string title = Catalog.GetString("Select directory");

            if (args.Length > 0)
                initial_directory = args[0].ToString();

            if (args.Length > 1)
                title = args[1].ToString();

            var fcd = new FileChooserDialog(title, GetTopWindow(), FileChooserAction.SelectFolder,
                Stock.Cancel, ResponseType.Cancel, Stock.Ok, ResponseType.Ok);

            fcd.SetCurrentFolder(initial_directory);

            var response = fcd.Run();
            // Only OK returns the chosen folder. Cancel, or closing the window, returns an empty
            // string. The dialog is destroyed on both paths before returning.
            if (response == (int)ResponseType.Ok)
            {
                var dir = fcd.Filename;
                fcd.Destroy();

                return dir;
            }

            fcd.Destroy();
            return string.Empty;
        }

        [Category("File system")]
        [Description(@"Function: uigetfile

Shows a file open dialog box, to select a file from the hard disk

Usage:
: function [y : int] = uigetfile([filters], [title], [default_filename], [initial_directory])

Parameters:
filters - the file filters to be used, specified as either a single string or as a cell array
for example `""Text files (*.txt)|*.txt""`,
`{""PNG files|*.png"", ""JPG files|*.jpg;*.jpeg""}`
title - the title for this dialog box
default_filename - the default file name to be selected
initial_directory - the initial directory to be displayed

Returns:
y - the selected file name, or an empty string when the user cancels the operation

See also:
<uigetdir>, <uiputfile>
")]
        static public QValue uigetfile(params QValue[] args)
        {
            Gtk.FileFilter[] filter = null;
            string title = Catalog.GetString("Open file");
            string default_filename = null;
            string init_folder = RuntimeSystem.CurrentDirectory;

            // Positional arguments: filters, title, default file name, initial folder. Any of them
            // may be left off from the end.
            if (args.Length > 0)
                filter = ParseFilterSpec(args[0]);
            if (args.Length > 1)
                title = args[1].ToString();
            if (args.Length > 2)
                default_filename = args[2].ToString();
            if (args.Length > 3)
                init_folder = args[3].ToString();

            var fcd = new FileChooserDialog(title, GetTopWindow(), FileChooserAction.Open,
                Stock.Cancel, ResponseType.Cancel, Stock.Open, ResponseType.Ok);

            if (filter != null)
            {
                foreach (var f in filter)
                    fcd.AddFilter(f);
            }

            // Added after the caller's filters, so it is always offered and appears last.
            var allfiles = new Gtk.FileFilter() { Name = Catalog.GetString("All files") };
            allfiles.AddPattern("*.*");
            fcd.AddFilter(allfiles);

            // Puts OK before Cancel where GTK applies alternative button order.
            fcd.AlternativeButtonOrder = new int[] { (int)Gtk.ResponseType.Ok, (int)Gtk.ResponseType.Cancel };
            fcd.SetCurrentFolder(init_folder);
            fcd.SelectMultiple = false;

            // A blank or whitespace name leaves the dialog's default selection unchanged.
            if (!string.IsNullOrWhiteSpace(default_filename))
                fcd.SetFilename(default_filename);

            var response = fcd.Run();
            if (response == (int) ResponseType.Ok)
            {
                var file = fcd.Filename;
                fcd.Destroy();
                return file;
            }

            fcd.Destroy();
            return string.Empty;
        }

        [Category("File system")]
        [Description(@"Function: uiputfile

Shows a file save dialog box, to select a file from the hard disk for saving. The dialog box
requests an overwrite confirmation when the selected file already exists

Usage:
: function [y : int] = uiputfile([filters], [title], [default_filename], [initial_directory])

Parameters:
filters - the file filters to be used, specified as either a single string or as a cell array
for example `""Text files (*.txt)|*.txt""`,
{`""PNG files|*.png"", `""JPG files|*.jpg""`}
title - the title for this dialog box
default_filename - the default file name to be selected
initial_directory - the initial directory to be displayed

Returns:
y - the selected file name, or an empty string when the user cancels the operation

See also:
<uigetdir>, <uigetfile>
")]
        static public QValue uiputfile(params QValue[] args)
        {
            Gtk.FileFilter[] filter = null;
            string title = Catalog.GetString("Save file");
            string default_filename = null;
            string init_folder = RuntimeSystem.CurrentDirectory;

            if (args.Length > 0)
                filter = ParseFilterSpec(args[0]);
            if (args.Length > 1)
                title = args[1].ToString();
            if (args.Length > 2)
                default_filename = args[2].ToString();
            if (args.Length > 3)
                init_folder = args[3].ToString();

            var fcd = new FileChooserDialog(title, GetTopWindow(), FileChooserAction.Save,
                Stock.Cancel, ResponseType.Cancel, Stock.Save, ResponseType.Ok);

            if (filter != null)
            {
                foreach (var f in filter)
                    fcd.AddFilter(f);
            }

            // Because DoOverwriteConfirmation is true, GTK raises this event when the chosen file
            // already exists. The handler replaces GTK's own prompt with ConfirmOverwrite,
            // accepting the name or sending the user back to choose again.
            fcd.ConfirmOverwrite += (eventSender, eventArgs) =>
            {
                if (ConfirmOverwrite(fcd, fcd.Filename))
                    eventArgs.RetVal = FileChooserConfirmation.AcceptFilename;
                else
                    eventArgs.RetVal = FileChooserConfirmation.SelectAgain;
            };
            fcd.DoOverwriteConfirmation = true;

            var allfiles = new Gtk.FileFilter() { Name = Catalog.GetString("All files") };
            allfiles.AddPattern("*.*");
            fcd.AddFilter(allfiles);

            fcd.AlternativeButtonOrder = new int[] { (int)Gtk.ResponseType.Ok, (int)Gtk.ResponseType.Cancel };
            fcd.SetCurrentFolder(init_folder);
            fcd.SelectMultiple = false;

            if (!string.IsNullOrWhiteSpace(default_filename))
                fcd.SetFilename(default_filename);

            // Loops while the user presses Save, so declining an overwrite shows the dialog again.
            // Cancel, or closing the window, leaves the loop and returns an empty string.
            while(fcd.Run() == (int)ResponseType.Ok)
            {
                var selectedFile = fcd.Filename;

                // With no extension, the first "*.ext" in the active filter's Name is appended.
                // The pattern is read from the name, not from the added patterns: a filter built
                // from "PNG files (*.png)|*.png" turns "image" into "image.png", but one named
                // just "PNG files" adds nothing.
                if (string.IsNullOrEmpty(Path.GetExtension(selectedFile)))
                {
                    // append the default extension, if the user did not already specify one
                    var m = Regex.Match(fcd.Filter.Name, @"\*\.(?<ext>\w+)");
                    if (m.Success)
                    {
                        selectedFile = string.Format("{0}.{1}", selectedFile, m.Groups["ext"].Value);
                    }

                    // Shows the extended name in the dialog, so a repeated Run starts from it.
                    fcd.CurrentName = Path.GetFileName(selectedFile);
                    // GTK checked the name without the appended extension, so the extended path is
                    // checked for existence again here. A declined overwrite goes back to Run.
                    if (File.Exists(selectedFile))
                    {
                        // ask if the file can be overwritten, even when DoOverwriteConfirmation is set
                        if (!ConfirmOverwrite(fcd, selectedFile))
                            continue;
                    }
                }

                fcd.Destroy();
                return selectedFile;
            }

            fcd.Destroy();
            return string.Empty;
        }

        // parses a filter specification, into a vector with filter strings
        static Gtk.FileFilter[] ParseFilterSpec(QValue qv)
        {
            // A string gives one filter and a string matrix gives one filter per element. Any
            // other value, including a non-string matrix, throws NotSupportedException.
            switch (qv.type)
            {
                case QValue.Types.QVT_STRING:
                    {
                        // "Name|pat1;pat2" makes the part before '|' the filter name, and the part
                        // after it, split on ';' or ',', the patterns. For example,
                        // "Images|*.png;*.jpg" gives name "Images" with two patterns. Without '|',
                        // the whole string is both name and pattern, and text after a second '|'
                        // is ignored.
                        var spec = ((string)qv.value).Split('|');
                        var filter = new Gtk.FileFilter() { Name = spec[0] };
                        var patterns = (spec.Length > 1 ? spec[1] : spec[0]).Split(';', ',');
                        foreach (var p in patterns)
                            filter.AddPattern(p);

                        return new Gtk.FileFilter[] { filter };
                    }

                case QValue.Types.QVT_MATRIX:
                    {
                        var mat = (Matrix)qv.value;
                        // Each element is split exactly as in the string case above.
                        if (mat.elemTypeId == MatrixElemTypeId.String)
                        {
                            var arr = mat.raw_ptr<string>();
                            var filters = new Gtk.FileFilter[arr.Length];
                            for (int i = 0; i < arr.Length; i++)
                            {
                                var spec = arr[i].Split('|');
                                var patterns = (spec.Length > 1 ? spec[1] : spec[0]).Split(';', ',');
                                filters[i] = new Gtk.FileFilter() { Name = spec[0] };
                                foreach (var p in patterns)
                                    filters[i].AddPattern(p);
                            }

                            return filters;
                        }
                        break;
                    }
            }

            throw new NotSupportedException();
        }

        private static bool ConfirmOverwrite(Gtk.FileChooserDialog fcd, string file)
        {
            // The localized texts keep the {0} placeholder for the file name and {1} for the
            // folder. These are filled in by the MessageDialog arguments below.
            string msg1 = Catalog.GetString("A file named \"{0}\" already exists. Do you want to replace it?");
            string msg2 = Catalog.GetString("The file already exists in \"{1}\". Replacing it will overwrite its contents.");

            // The first sentence goes into a bold, larger span and the second follows after a
            // blank line. This needs the markup flag set in the dialog constructor.
            var msg = String.Format("<span weight=\"bold\" size=\"larger\">{0}</span>\n\n{1}", msg1, msg2);
            var md = new MessageDialog((Gtk.Window)fcd, DialogFlags.Modal | DialogFlags.DestroyWithParent, MessageType.Question,
                ButtonsType.None, true, msg, System.IO.Path.GetFileName(file), fcd.CurrentFolder);
            md.AddButton(Stock.Cancel, ResponseType.Cancel);
            md.AddButton(Stock.Save, ResponseType.Ok);
            // Cancel is the default, so pressing Enter does not overwrite.
            md.DefaultResponse = ResponseType.Cancel;
            md.AlternativeButtonOrder = new int[] { (int)Gtk.ResponseType.Ok, (int)Gtk.ResponseType.Cancel };
            var response = md.Run();
            md.Destroy();

            // True only when the user pressed Save, which is mapped to ResponseType.Ok.
            return (response == (int) Gtk.ResponseType.Ok);
        }

    }
}
