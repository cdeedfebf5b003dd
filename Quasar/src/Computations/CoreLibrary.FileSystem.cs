using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Utils;
using Quasar.Utils.Compress;
using Quasar.Utils.Compress.LZMA;
using Quasar.TypeSystem;

using Gdk;

using Gtk;

using SWF = System.Windows.Forms;
using Decoder = Quasar.Utils.Compress.LZMA.Decoder;
using Encoder = Quasar.Utils.Compress.LZMA.Encoder;

namespace Quasar.Computations
{
    /// <summary>
    /// This library provides all built-in Quasar library function definitions for the runtime environment.
    /// </summary>
    public static partial class CoreLibrary
    {
        static Dictionary<string, PostFixExpression> expressionCache = new Dictionary<string, PostFixExpression>();

        #region Auxiliary functions

        /// <summary>
        /// Shows the optional progress dialog when a file operation exceeds a certain threshold.
        /// </summary>
        /// <param name="wnd">The GTK+ window handle.</param>
        /// <param name="title">The title of the progress dialog.</param>
        /// <param name="fileSize">Size of the file that is being processed.</param>
        /// <param name="shortDesc">The short description.</param>
        /// <returns>Returns a progress interface that can be used to evaluate the progress of the current file operation.</returns>
        static ICodeProgress ShowOptionalProgressDialog(ref Gtk.Window wnd, string title, long fileSize, string shortDesc)
        {
            // The dialog appears only for inputs above 4 MB (4 * 1024 * 1024 = 4194304 bytes) and
            // never in silent mode. Below that, or without GTK, the method returns null, so
            // callers must accept a null progress interface.
            bool showProgress = fileSize > 4L * 1024 * 1024 && !RuntimeSystem.SilentMode;
            ICodeProgress codeProgress = null;
            if (showProgress && RuntimeSystem.SupportsGTK())
            {
                wnd = new Gtk.Window(Gtk.WindowType.Toplevel) {
                    Resizable = false,
                    Title = String.Empty,
                    BorderWidth = 0,
                    Decorated = false,
                    TypeHint = WindowTypeHint.PopupMenu,
                    WindowPosition = WindowPosition.CenterAlways,
                    SkipTaskbarHint = true,
                };

                VBox mainBox = new VBox(false, 5);
                mainBox.BorderWidth = 10;
                wnd.Add(mainBox);

                Label lbl = new Label();
                lbl.Text = title;
                mainBox.Add(lbl);

                Alignment wrapper = new Alignment(1.0f, 1.0f, 0.0f, 0.0f);
                mainBox.PackStart(wrapper, false, false, 5);

                ProgressBar pbar = new ProgressBar();
                pbar.Text = string.Empty;
                wrapper.Add(pbar);

                Label dataSizeLabel = new Label();
                dataSizeLabel.Text = string.Empty;
                dataSizeLabel.SetAlignment(0.5f, 0.5f);
                mainBox.Add(dataSizeLabel);

                // This local is captured by both the button handler and the progress callback.
                // That shared capture is the only link between the click and the running
                // operation.
                bool cancel = false;

                Button cancelButton = new Button();
                cancelButton.Label = "_Cancel";
                cancelButton.UseUnderline = true;
                cancelButton.Show();
                cancelButton.Clicked += delegate {
                    cancel = true;
                };
                mainBox.Add(cancelButton);

                wnd.ShowAll();

                // The window is drawn once before any work starts, so it is visible even if the
                // first progress callback comes late.
                RuntimeSystem.HandleMessageLoop(queued: false);

                // The callback sets the bar to the fraction of input consumed. For example, 3 MB
                // read of a 6 MB file shows 0.5. The label shows output bytes in whole megabytes,
                // so 1572864 bytes shows as 1 MB.
                codeProgress = new CodeProgressWrapper((inSize, outSize) =>
                {
                    pbar.Fraction = (double)(inSize) / fileSize;
                    dataSizeLabel.Text = string.Format("{0} {1} MB", shortDesc, outSize / (1024L * 1024));
                    // Pumping the message loop here keeps the window drawn and lets the Cancel
                    // click run. Without it, the cancel flag would never change while the
                    // operation runs on this thread.
                    RuntimeSystem.HandleMessageLoop(queued: false);

                    // Cancelling works by throwing out of the coder callback. The operation
                    // therefore aborts with an exception rather than returning, and any partly
                    // written output stays behind.
                    if (cancel)
                    {
                        throw new ApplicationException("Operation was canceled by the user.");
                    }
                });
            }
            return codeProgress;
        }
        /// <summary>
        /// This forwards user-level output-console text to the given writer for as long as it is
        /// registered. Disposing closes the writer and unregisters the listener, so the writer is
        /// owned by this object.
        /// </summary>
        sealed class ConsoleOutputWriter : IConsoleListener, IDisposable
        {
            TextWriter redirectWriter;

            /// <summary>
            /// Registration happens in the constructor. From this point on, output reaches the
            /// writer until Dispose is called.
            /// </summary>
            public ConsoleOutputWriter(TextWriter redirectWriter)
            {
                this.redirectWriter = redirectWriter;
                RuntimeSystem.AddConsoleListener(ConsoleTypes.Output, ConsoleListenerTypes.User, this);
            }

            public void Write(char value)
            {
                redirectWriter.Write(value);
            }

            public void Write(string value)
            {
                redirectWriter.Write(value);
            }


            public void Flush()
            {
                redirectWriter.Flush();
            }

            public void Dispose()
            {
                if (redirectWriter != null)
                {
                    redirectWriter.Close();
                    redirectWriter.Dispose();
                }
                // The listener is removed even when the writer is null. Dispose must therefore run
                // to stop output being routed here.
                RuntimeSystem.RemoveConsoleListener(ConsoleTypes.Output, this);
            }
        }

        public sealed partial class FileStreamReader : MarshalByRefObject, IDisposable
        {
            readonly StreamReader streamReader;
            readonly BinaryReader binaryReader;
            Stream stream;

            public FileStreamReader(Stream stream, bool binary)
            {
                if (!binary)
                    streamReader = new StreamReader(stream);
                else
                    binaryReader = new BinaryReader(stream);
                this.stream = stream;
            }

            public Stream BaseStream
            {
                get { return stream; }
            }

            public void Dispose()
            {
                // Only the stream is disposed; the readers are not. The stream passed in belongs
                // to this object after construction.
                CoreUtils.DisposeObj(ref stream);
            }

        }
        #endregion

        #region Filesystem functions

        /// <summary>
        /// Function: dir
        /// 
        /// Lists all files in a given directory according to the specification
        /// 
        /// :function list = dir(spec, type="files")
        /// 
        /// Parameters:
        /// spec - the specification (e.g. "*.png;*.tif", "image_stack_*.png")
        /// 
        /// type - what to list ("files" or "dir")
        /// 
        /// </summary>
        /// 
        [Category("File system")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        [Description(@"Function: dir

Lists all files in a given directory according to the specification

:function list = dir(spec, type=""files"")

Parameters:
spec - the specification (e.g. ""*.png;*.tif"", ""image_stack_*.png"")

type - what to list (""files"" or ""dir"")

")]
        public static QValue dir(params QValue[] args)
        {
            if (args.Length != 1 && args.Length != 2)
            {
                throw new ArgumentException("dir: invalid number of arguments!");
            }

            QValue qspec = args[0];
            if (qspec.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("dir: argument should be a string!");
            }
            // The listing type defaults to "files" when only the spec is given.
            QValue qkind = args.Length == 2 ? args[1] : "files";

            List<string> retList = new List<string>();
            // On Windows, forward slashes are turned into backslashes before splitting. That way,
            // paths written with '/' in scripts still yield a directory part.
            string spec = CorrectUnixPathsInWindows((string)qspec);

            switch (qkind.ToString())
            {
                case "files":
                    // In "files" mode the spec is split into a directory and a pattern part. A
                    // bare pattern such as "*.png" has an empty directory, which is replaced by
                    // the runtime's current directory.
                    string dirname = Path.GetDirectoryName(spec);
                    if (dirname == string.Empty)
                    {
                        dirname = RuntimeSystem.CurrentDirectory;
                    }
                    // Several patterns may be joined with ';', for example "*.png;*.tif", and each
                    // is matched in turn. A file that matches two patterns is listed twice.
                    string[] splits = Path.GetFileName(spec).Split(';');
                    foreach (string split in splits)
                    {
                        retList.AddRange(Directory.GetFiles(dirname, split));
                    }
                    break;
                case "dir":
                    // In "dir" mode the whole spec is the directory to list, not a pattern. An
                    // empty spec lists the subdirectories of the current directory.
                    dirname = spec;
                    if (dirname == string.Empty)
                    {
                        dirname = RuntimeSystem.CurrentDirectory;
                    }
                    retList.AddRange(Directory.GetDirectories(dirname));
                    break;
                default:
                    throw new ArgumentException(string.Format("dir: unknown listing type: '{0}'", qkind));
            }
            // The result is a 1 x N row of path strings. N may be 0 when nothing matches.
            return (QValue)Factory.New(AllocationFlags.None, retList.ToArray(), 1, retList.Count);
        }

        /// <summary>
        /// This only rewrites separators on Windows. Other platforms get the path back unchanged.
        /// </summary>
        static string CorrectUnixPathsInWindows(string path)
        {
            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
            {
                path = path.Replace('/', Path.DirectorySeparatorChar);
            }
            return path;
        }

        /// <summary>
        /// Function: mkdir
        /// 
        /// Recursively creates a new directory: when necessary, parent directories are created too.
        /// 
        /// :function [] = mkdir(dirname)
        /// 
        /// Parameters:
        /// dirname - the name of the directory to be created
        /// 
        /// See also:
        /// <pwd>, <exist>
        /// 
        /// </summary>
        [Category("File system")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects), Description(@"Function: mkdir

Recursively creates a new directory: when necessary, parent directories are created too.

:function [] = mkdir(dirname)

Parameters:
dirname - the name of the directory to be created

See also:
<pwd>, <exist>

")]
        public static QValue mkdir(QValue qdirname)
        {
            if (qdirname.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("mkdir: argument should be a string!");
            }
            string dirname = (string)qdirname;
            // Relative names are resolved against the runtime's current directory, not the process
            // working directory. The two can differ.
            if (!Path.IsPathRooted(dirname))
            {
                dirname = Path.Combine(RuntimeSystem.CurrentDirectory, dirname);
            }
            // This also creates any missing parent directories. It does nothing if the directory
            // already exists.
            Directory.CreateDirectory(dirname);
            return QValue.Empty;
        }

        /// <summary>
        /// Function: pwd
        /// 
        /// Identifies the current Quasar directory.
        /// 
        /// :function dirname = pwd()
        /// 
        /// See also:
        /// <mkdir>, <exist>
        /// </summary>
        [Category("File system")]
        [Description(@"Function: pwd

Identifies the current Quasar directory.

:function dirname = pwd()

See also:
<mkdir>, <exist>")]
        public static QValue pwd()
        {
            return (QValue)RuntimeSystem.CurrentDirectory;
        }

        /// <summary>
        /// Function: exist
        /// 
        /// Checks whether the specified file or directory exist.
        /// 
        /// :function result = exist(name, kind)
        /// 
        /// Parameters:
        /// name - the file name or directory name to check
        /// kind - the type to check ("dir" or "file")See also:
        /// <pwd>, <mkdir>
        /// </summary>
        [Category("File system")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        [Description(@"Function: exist

Checks whether the specified file or directory exist.

:function result = exist(name, kind)

Parameters:
name - the file name or directory name to check
kind - the type to check (""dir"" or ""file"")See also:
<pwd>, <mkdir>")]
        public static QValue exist(QValue qname, QValue qkind)
        {
            if (qname.type != QValue.Types.QVT_STRING || qkind.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("exist: argument should be a string!");
            }
            string name = (string)qname;
            string kind = (string)qkind;
            switch (kind)
            {
                case "dir":
                    // Relative names are resolved against the runtime's current directory, as in
                    // mkdir.
                    if (!Path.IsPathRooted(name))
                    {
                        name = Path.Combine(RuntimeSystem.CurrentDirectory, name);
                    }
                    return (QValue)Directory.Exists(name);

                case "file":
                    if (!Path.IsPathRooted(name))
                    {
                        name = Path.Combine(RuntimeSystem.CurrentDirectory, name);
                    }
                    return (QValue)File.Exists(name);

                default:
                    // Kind must be exactly "dir" or "file". Any other value, including "files",
                    // throws.
                    throw new ApplicationException(string.Format("(exist): unknown kind: '{0}'!", kind));
            }
        }

        /// <summary>
        /// Function: dirsep
        /// 
        /// Returns the directory separator character for the current platform 
        /// (for windows, this is "\" while for linux/mac this is "/")
        /// 
        /// : function y = dirsep()
        /// </summary>
        [Category("File system")]
        [Function, Description(@"Function: dirsep

Returns the directory separator character for the current platform 
(for windows, this is ""\"" while for linux/mac this is ""/"")

: function y = dirsep()")]
        [return: QObject.ArgType("string")]
        public static QValue dirsep()
        {
            // The invariant culture is used so the separator string does not depend on the user's
            // locale.
            return new QValue(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Function: quasardir
        /// 
        /// Retrieves a specific Quasar directory
        /// 
        /// : function y = quasardir(kind)
        /// 
        /// Parameters:
        /// kind - the directory to retrieve ("root", "module_dir", "intermediate_dir", "cache_dir", "app_dir")
        /// </summary>
        [Category("File system")]
        [Function, Description(@"Function: quasardir

Retrieves a specific Quasar directory

: function y = quasardir(kind)

Parameters:
kind - the directory to retrieve (""root"", ""module_dir"", ""intermediate_dir"", ""cache_dir"", ""app_dir"")")]
        [return: QObject.ArgType("string")]
        public static QValue quasardir(QValue dir)
        {
            if (dir.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("quasardir: argument should be a string!");
            }

            switch ((string)dir)
            {
                case "root": return (QValue)RuntimeSystem.BaseDirectory;
                case "module_dir": return (QValue)RuntimeSystem.ModuleDir;
                case "intermediate_dir": return (QValue)RuntimeSystem.GetIntermediateDir();
                case "cache_dir": return (QValue)RuntimeSystem.GetCacheDir();
                case "app_dir": return (QValue)RuntimeSystem.GetApplicationDir();
                default: throw new ApplicationException("Unknown directory: " + (string)dir);
            }
        }


        /// <summary>
        /// Function: compressfile
        /// 
        /// Compresses the specified input file using LZMA encoding (7zip). This is
        /// useful for archiving larger amounts of data. Currently the file format
        /// can only be read by Quasar and by the program 7-Zip (http://www.7-zip.org).
        /// For the latter, it is necessary to open the file from the 7-Zip file menu.
        /// Then 7-Zip can always be used for decompression purposes. Alternatively,
        /// the function <decompressfile> can be used for decompression
        /// 
        /// Usage:
        /// : function [] = compressfile(input_file, output_file)
        /// 
        /// Parameters:
        /// input_file - the input file to be compressed
        /// output_file - the output file (use the extension '.qz')
        /// 
        /// See also:
        /// <decompressfile>
        /// </summary>
        [Category("File system")]
        [Description(@"Function: compressfile

Compresses the specified input file using LZMA encoding (7zip). This is
useful for archiving larger amounts of data. Currently the file format
can only be read by Quasar and by the program 7-Zip (http://www.7-zip.org).
For the latter, it is necessary to open the file from the 7-Zip file menu.
Then 7-Zip can always be used for decompression purposes. Alternatively,
the function <decompressfile> can be used for decompression

Usage:
: function [] = compressfile(input_file, output_file)

Parameters:
input_file - the input file to be compressed
output_file - the output file (use the extension '.qz')

See also:
<decompressfile>
")]
        public static QValue compressfile(QValue in_filename, QValue out_filename)
        {
            if (in_filename.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("compressfile: first argument (input filename) should be a string!");
            }
            if (out_filename.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("compressfile: second argument (output filename) should be a string!");
            }

            string inputFileName = (string)in_filename.value;
            string outputFileName = (string)out_filename.value;

            // The output name is adjusted before opening, which presumably makes relative names
            // resolve like the other writing functions.
            AdjustSavingDirectory(ref outputFileName);

            // try to locate an input file service
            LocateFileService(ref inputFileName, "compressfile");

            Encoder encoder = new Encoder();
            encoder.SetDefaultCoderProperties();
            using (FileStream inputStream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read))
            {
                using (FileStream outputStream = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
                {
                    // The file layout is: the coder properties first, then the uncompressed length
                    // as 8 bytes, then the LZMA stream. decompressfile reads the same header in
                    // the same order, so the two must change together.
                    encoder.WriteCoderProperties(outputStream);
                    // The length is written with BitConverter, so its byte order follows the
                    // machine.
                    outputStream.Write(BitConverter.GetBytes(inputStream.Length), 0, 8);
                    // Passing -1 for both sizes lets the encoder read the input to its end. No
                    // progress callback is used, so large files show no dialog here.
                    encoder.Code(inputStream, outputStream, -1, -1, null);
                    outputStream.Close();
                }
            }
            return QValue.Empty;
        }

        /// <summary>
        /// Function: decompressfile
        /// 
        /// Decompresses the specified input file that was compressed using the function
        /// <compressfile>. Only LZMA encoded files can be decompressed.
        /// 
        /// Usage:
        /// : function [] = decompressfile(input_file, output_file)
        /// 
        /// Parameters:
        /// input_file - the input file to be decompressed
        /// output_file - the output file
        /// 
        /// See also:
        /// <compressfile>
        /// </summary>
        [Category("File system")]
        [Description(@"Function: decompressfile

Decompresses the specified input file that was compressed using the function
<compressfile>. Only LZMA encoded files can be decompressed.

Usage:
: function [] = decompressfile(input_file, output_file)

Parameters:
input_file - the input file to be decompressed
output_file - the output file

See also:
<compressfile>
")]
        public static QValue decompressfile(QValue in_filename, QValue out_filename)
        {
            if (in_filename.type != QValue.Types.QVT_STRING) {
                throw new ArgumentException("decompressfile: first argument (input filename) should be a string!");
            }
            if (out_filename.type != QValue.Types.QVT_STRING) {
                throw new ArgumentException("decompressfile: second argument (output filename) should be a string!");
            }
            string inputFileName = (string)in_filename.value;
            string outputFileName = (string)out_filename.value;

            AdjustSavingDirectory(ref outputFileName);

            // try to locate an input file service
            LocateFileService(ref inputFileName, "decompressfile");

            Decoder decoder = new Decoder();
            using (FileStream inputStream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read))
            {
                using (FileStream outputStream = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
                {
                    // This is the 5-byte coder property header written first by compressfile.
                    byte[] properties = new byte[5];
                    inputStream.Read(properties, 0, 5);
                    byte[] fileLengthBytes = new byte[8];
                    // The next 8 bytes hold the original length that was stored at compression
                    // time. The decoder stops after producing exactly this many bytes.
                    inputStream.Read(fileLengthBytes, 0, 8);
                    long fileLength = BitConverter.ToInt64(fileLengthBytes, 0);
                    decoder.SetDecoderProperties(properties);
                    // The total stream length is passed as the input size, although 13 header
                    // bytes have already been consumed.
                    decoder.Code(inputStream, outputStream, inputStream.Length, fileLength, null);
                }
            }
            return QValue.Empty;
        }

        /// <summary>
        /// Function: copyfile
        /// 
        /// Copies a file from one location to another location (possibly overwritting the
        /// output file, without asking confirmation). Note that a full filename needs to
        /// be specified for output_file. An error is generated when the copying operation 
        /// fails (for example, when the input file does not exist, or when the 
        /// destination file is in use).
        /// 
        /// Usage:
        /// : function [] = copyfile(input_file, output_file)
        /// 
        /// Parameters:
        /// input_file - the input file for the copying operation
        /// output_file - the output file
        /// 
        /// See also:
        /// <movefile>, <deletefile>, <compressfile>, <decompressfile>
        /// </summary>
        [Category("File system")]
        [Description(@"Function: copyfile

Copies a file from one location to another location (possibly overwritting the
output file, without asking confirmation). Note that a full filename needs to
be specified for output_file. An error is generated when the copying operation
fails (for example, when the input file does not exist, or when the
destination file is in use).

Usage:
: function [] = copyfile(input_file, output_file)

Parameters:
input_file - the input file for the copying operation
output_file - the output file

See also:
<movefile>, <deletefile>, <compressfile>, <decompressfile>
")]
        public static QValue copyfile(QValue in_filename, QValue out_filename)
        {
            if (in_filename.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("copyfile: first argument (input filename) should be a string!");
            }
            if (out_filename.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("copyfile: second argument (output filename) should be a string!");
            }

            string inputFileName = (string)in_filename.value;
            string outputFileName = (string)out_filename.value;

            AdjustSavingDirectory(ref outputFileName);

            // try to locate an input file service
            LocateFileService(ref inputFileName, "copyfile");

            // File.Copy is called with the overwrite flag, so an existing output is replaced.
            File.Copy(inputFileName, outputFileName, true);

            return QValue.Empty;
        }

        /// <summary>
        /// Function: movefile
        /// 
        /// Moves a file from one location to another location (possibly overwritting the
        /// output file, without asking confirmation). Note that a full filename needs to
        /// be specified for output_file. An error is generated when the copying operation 
        /// fails (for example, when the input file does not exist, or when the 
        /// destination file is in use).
        /// 
        /// Usage:
        /// : function [] = movefile(input_file, output_file)
        /// 
        /// Parameters:
        /// input_file - 
        /// output_file -
        /// </summary>
        [Category("File system")]
        [Description(@"Function: movefile

Moves a file from one location to another location (possibly overwritting the
output file, without asking confirmation). Note that a full filename needs to
be specified for output_file. An error is generated when the copying operation
fails (for example, when the input file does not exist, or when the
destination file is in use).

Usage:
: function [] = movefile(input_file, output_file)

Parameters:
input_file -
output_file -
")]
        public static QValue movefile(QValue in_filename, QValue out_filename)
        {
            if (in_filename.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("movefile: first argument (input filename) should be a string!");
            }
            if (out_filename.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("movefile: second argument (output filename) should be a string!");
            }

            string inputFileName = (string)in_filename.value;
            string outputFileName = (string)out_filename.value;

            AdjustSavingDirectory(ref outputFileName);

            // try to locate an input file service
            LocateFileService(ref inputFileName, "movefile");

            // File.Move throws when the destination already exists, so an existing destination is
            // deleted first (unless it is the input file itself).
            if (File.Exists(outputFileName) && !string.Equals(Path.GetFullPath(outputFileName), Path.GetFullPath(inputFileName), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(outputFileName);
            }
            File.Move(inputFileName, outputFileName);

            return QValue.Empty;
        }

        /// <summary>
        /// Function: deletefile
        /// 
        /// Deletes the specified filename (without asking confirmation). Be careful to
        /// not accidentally delete files, because the files are not moved to the 
        /// garbage bin folder!
        /// 
        /// Usage:
        /// : function [] = deletefile(filename)
        /// 
        /// Parameters:
        /// filename - the file to be deleted
        /// </summary>
        [Category("File system")]
        [Description(@"Function: deletefile

Deletes the specified filename (without asking confirmation). Be careful to
not accidentally delete files, because the files are not moved to the
garbage bin folder!

Usage:
: function [] = deletefile(filename)

Parameters:
filename - the file to be deleted
")]
        public static QValue deletefile(QValue filename)
        {
            if (filename.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("delete: argument should be a string!");
            }

            string name = (string)filename.value;

            // Deletion goes through the saving-directory adjustment, so relative names resolve the
            // same way as names written by the other functions. File.Delete does not throw when
            // the file is absent.
            AdjustSavingDirectory(ref name);
            File.Delete(name);

            return QValue.Empty;
        }

        /// <summary>
        /// Function: fileparts
        /// 
        /// Obtains the fileparts (directory, filename, extension) of a file path. For example,
        /// for `fileparts("/tmp/outputlog/output.log")` the output is:
        /// 
        /// : { "/tmp/outputlog", "output", ".log" }
        /// 
        /// Usage:
        /// : function parts = fileparts(filepath)
        /// 
        /// Parameters:
        /// filepath - the file path to split
        /// parts - returned vector of length 3
        /// </summary>
        [Category("File system")]
        [Description(@"Function: fileparts

Obtains the fileparts (directory, filename, extension) of a file path. For example,
for `fileparts(""/tmp/outputlog/output.log"")` the output is:

: { ""/tmp/outputlog"", ""output"", "".log"" }

Usage:
: function parts = fileparts(filepath)

Parameters:
filepath - the file path to split
parts - returned vector of length 3
")]
        public static QValue fileparts(QValue filename)
        {
            if (filename.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("fileparts: argument should be a string!");
            }

            string name = (string)filename.value;

            // The parts come straight from System.IO.Path. For "/tmp/outputlog/output.log" they
            // are "/tmp/outputlog", "output" and ".log". A root path gives a null directory.
            string dirname = Path.GetDirectoryName(name);
            string basename = Path.GetFileNameWithoutExtension(name);
            string extension = Path.GetExtension(name);

            string[] retvals = new string[] { dirname, basename, extension };
            return (QValue)ComputationEngine.MatrixFactory.New(AllocationFlags.None, retvals, 1, retvals.Length);
        }

        /// <summary>
        /// Function: fullpath
        /// 
        /// Returns the full absolute path information for a given file name. This function is
        /// typically used for relative file paths.
        /// 
        /// Usage:
        /// : function y = fullfile(fullpath)
        /// 
        /// Parameters:
        /// filename - a filename (e.g., "../Output.log")
        /// 
        /// See also:
        /// <isrelativepath>, <makepath>
        /// </summary>
        [Category("File system")]
        [Description(@"Function: fullpath

Returns the full absolute path information for a given file name. This function is
typically used for relative file paths.

Usage:
: function y = fullfile(fullpath)

Parameters:
filename - a filename (e.g., ""../Output.log"")

See also:
<isrelativepath>, <makepath>
")]
        public static QValue fullpath(QValue filename)
        {
            if (filename.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("fullpath: argument should be a string!");
            }

            string name = (string)filename.value;
            // The full path is produced by the same adjustment used for output files, so it
            // matches where a save with this name would land.
            AdjustSavingDirectory(ref name);
            return (QValue)name;
        }

        /// <summary>
        /// Function: isrelativepath
        /// 
        /// Indicates whether the specified filename has a relative or an absolute path.
        /// For example `file.txt` or `../file.txt` are relative paths, while `/tmp/file.txt` is 
        /// an absolute path. The function <fullpath> can be used for converting to absolute paths.
        /// 
        /// Usage:
        /// : function y = isrelativepath(filename)
        /// 
        /// Parameters:
        /// filename - the input filename
        /// 
        /// See also:
        /// <fullfile>, <makepath>
        /// </summary>
        [Category("File system")]
        [Description(@"Function: isrelativepath

Indicates whether the specified filename has a relative or an absolute path.
For example `file.txt` or `../file.txt` are relative paths, while `/tmp/file.txt` is
an absolute path. The function <fullpath> can be used for converting to absolute paths.

Usage:
: function y = isrelativepath(filename)

Parameters:
filename - the input filename

See also:
<fullfile>, <makepath>
")]
        public static QValue isrelativepath(QValue filename)
        {
            if (filename.type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("isrelativepath: argument should be a string!");
            }

            // Any rooted path counts as non-relative, including "\file" on Windows, which has no
            // drive letter.
            return (QValue)!Path.IsPathRooted((string)filename.value);
        }

        /// <summary>
        /// Function: makepath
        /// 
        /// Builds a path name based on different components. For example,
        /// 
        /// : makepath("/tmp", "outputlog", "output.log")
        /// returns
        /// : /tmp/outputlog/output.log
        /// 
        /// Usage:
        /// : function y = makepath(... args)
        /// 
        /// Parameters:
        /// args - the different components of the path
        /// 
        /// See also:
        /// <fullfile>, <isrelativepath>
        /// </summary>
        [Category("File system")]
        [Description(@"Function: makepath

Builds a path name based on different components. For example,

: makepath(""/tmp"", ""outputlog"", ""output.log"")
returns
: /tmp/outputlog/output.log

Usage:
: function y = makepath(... args)

Parameters:
args - the different components of the path

See also:
<fullfile>, <isrelativepath>
")]
        public static QValue makepath(params QValue[] args)
        {
            // Every argument is turned into a string before joining. A later rooted component
            // discards the ones before it, so makepath("a", "/b") gives "/b".
            return (QValue)Path.Combine(CoreUtils.Map(args, arg => arg.ToString()));
        }

        /// <summary>
        /// Function: csvwrite
        /// 
        /// Writes a matrix to a file, in the .CSV format (comma separated value file). This format
        /// can easily be opened in spreadsheet applications. In this format, all matrix elements
        /// are stored as strings that are separated by a comma value. Each row is printed on a
        /// separate line.
        /// 
        /// The function can write real-valued matrices, complex-valued matrices as well as cell
        /// matrices.
        /// 
        /// Usage:
        /// : function [] = csvwrite(file_name, matrix : mat[??], delimiter := ",")
        /// 
        /// Parameters:
        /// file_name - the output filename
        /// matrix - the matrix to be written
        /// delimiter - the delimiter used for separating the columns
        /// 
        /// See also:
        /// <csvread>
        /// </summary>
        [Category("File system")]
        [Description(@"Function: csvwrite

Writes a matrix to a file, in the .CSV format (comma separated value file). This format
can easily be opened in spreadsheet applications. In this format, all matrix elements
are stored as strings that are separated by a comma value. Each row is printed on a
separate line.

The function can write real-valued matrices, complex-valued matrices as well as cell
matrices.

Usage:
: function [] = csvwrite(file_name, matrix : mat[??], delimiter := "","")

Parameters:
file_name - the output filename
matrix - the matrix to be written
delimiter - the delimiter used for separating the columns

See also:
<csvread>
")]
        public static QValue csvwrite(params QValue[] args)
        {
            if (args.Length < 2)
            {
                throw new ArgumentException("csvwrite: expects at least two arguments (filename, data)!");
            }
            if (args.Length > 3)
            {
                throw new ArgumentException("csvwrite: too many arguments were provided!");
            }
            if (args[0].type != QValue.Types.QVT_STRING)
            {
                throw new ArgumentException("csvwrite: first argument 'filename' should be a string!");
            }
            // Only 2-D data is accepted. Cell matrices are written via GetAt and ToString of each
            // element.
            if ((args[1].type != QValue.Types.QVT_MATRIX && args[1].type != QValue.Types.QVT_COMPLEXMATRIX && args[1].type != QValue.Types.QVT_CELLMATRIX) || ndims(args[1]).ToInt() > 2)
            {
                throw new ArgumentException("csvwrite: second argument 'data' should be a matrix!");
            }

            QValue qdelim = args.Length > 2 ? args[2] : ",";
            if (qdelim.type != QValue.Types.QVT_STRING)
            {
                throw new ApplicationException("csvwrite: Second argument should be a string!");
            }

            // Only the first character of the delimiter string is used. An empty string falls back
            // to ','.
            char delimChar = ((string)qdelim.value).Length > 0 ? ((string)qdelim.value)[0] : ',';
            string file = (string)args[0].value;

            AdjustSavingDirectory(ref file);

            using (StreamWriter sw = new StreamWriter(file))
            {
                switch (args[1].type)
                {
                    case QValue.Types.QVT_MATRIX:
                        Matrix matrix = (Matrix)args[1].value;
                        // BeginRead is called before indexing the elements.
                        matrix.BeginRead();
                        for (int r = 0; r < matrix.dim1; r++)
                        {
                            for (int c = 0; c < matrix.dim2; c++)
                            {
                                if (c > 0)
                                {
                                    sw.Write(delimChar);
                                }
                                sw.Write(matrix[r, c].ToString(CultureInfo.InvariantCulture));
                            }
                            // Each matrix row becomes one line, so a 0-row matrix gives an empty
                            // file.
                            sw.WriteLine();
                        }
                        break;
                    case QValue.Types.QVT_CELLMATRIX:
                        matrix = (Matrix)args[1].value;
                        matrix.BeginRead();
                        for (int r = 0; r < matrix.dim1; r++)
                        {
                            for (int c = 0; c < matrix.dim2; c++)
                            {
                                if (c > 0)
                                {
                                    sw.Write(delimChar);
                                }
                                QValue elemValue = matrix.GetAt(r, c);
                                sw.Write(elemValue.value is double ? ((double)elemValue.value).ToString(CultureInfo.InvariantCulture) : elemValue.ToString());
                            }
                            sw.WriteLine();
                        }
                        break;
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        ComplexMatrix cmatrix = (ComplexMatrix)args[1].value;
                        cmatrix.BeginRead();
                        for (int r = 0; r < cmatrix.dim1; r++)
                        {
                            for (int c = 0; c < cmatrix.dim2; c++)
                            {
                                if (c > 0)
                                {
                                    sw.Write(delimChar);
                                }
                                Complex z = cmatrix[r, c];
                                sw.Write(string.Format(CultureInfo.InvariantCulture, z.im >= 0 ? "{0}+{1}i" : "{0}{1}i", z.re, z.im));
                            }
                            sw.WriteLine();
                        }
                        break;
                }
            }

            return QValue.Empty;
        }

        /// <summary>
        /// Function: csvread
        /// 
        /// Reads a matrix from a .CSV file (comma separated value file). The function can handle
        /// real-valued matrices, complex-valued matrices as well as cell matrices. The function 
        /// converts the input to a suitable format. For example, if there is one field that could
        /// not be parsed as a number, a cell matrix is returned.
        /// 
        /// Usage:
        /// : function [matrix : mat[??]] = csvread(file_name, delimiter:=";")
        /// 
        /// Parameters:
        /// file_name - the file to open
        /// delimiter - the delimiter used for separating the columns
        /// 
        /// Returns:
        /// matrix - the content of the file parsed as a matrix.
        /// 
        /// See also:
        /// <csvwrite>
        /// </summary>
        [Category("File system")]
        [Description(@"Function: csvread

Reads a matrix from a .CSV file (comma separated value file). The function can handle
real-valued matrices, complex-valued matrices as well as cell matrices. The function
converts the input to a suitable format. For example, if there is one field that could
not be parsed as a number, a cell matrix is returned.

Usage:
: function [matrix : mat[??]] = csvread(file_name, delimiter:="";"")

Parameters:
file_name - the file to open
delimiter - the delimiter used for separating the columns

Returns:
matrix - the content of the file parsed as a matrix.

See also:
<csvwrite>
")]
        [ReturnValue(QValue.Types.QVT_CELLMATRIX, 2)]
        public static QValue csvread(params QValue[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                throw new ApplicationException("csvread: expected one or two arguments!");
            }
            QValue qarg_file = args[0];
            if (qarg_file.type != QValue.Types.QVT_STRING)
            {
                throw new ApplicationException("csvread: First argument should be a string!");
            }
            string file = (string)qarg_file.value;
            // The default delimiter here is ','.
            QValue qdelim = args.Length > 1 ? args[1] : ",";
            if (qdelim.type != QValue.Types.QVT_STRING)
            {
                throw new ApplicationException("csvread: Second argument should be a string!");
            }
            // Every character of the delimiter string splits fields. For example, ",;" splits on
            // both commas and semicolons.
            char[] delim = ((string)qdelim.value).ToCharArray();
            LocateFileService(ref file, "csvread");
            List<string[]> fields = new List<string[]>();
            int columns = 0;
            using (StreamReader sr = new StreamReader(file))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Split always returns at least one item, so every line, even an empty one,
                    // becomes a row. An empty line gives one empty field.
                    string[] items = line.Split(delim);
                    if (items.Length > 0)
                    {
                        fields.Add(items);
                        // Rows may have different lengths. The widest row sets the column count.
                        columns = System.Math.Max(columns, items.Length);
                    }
                }
            }

            // This matches a real part, an imaginary part ending in 'i' or 'j', or both. For
            // example, "1.5" gives 1.5, "2i" gives 0+2i and "1-2j" gives 1-2i. Because both groups
            // are optional, an empty field also matches.
            Regex complexRegex = new Regex(@"^(?<r>[-+]?[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?)?((?<i>[-+]?[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?)[i|j])?$", RegexOptions.Compiled);
            QValue[] fieldValues = new QValue[fields.Count * columns];
            for (int r = 0; r < fields.Count; r++)
            {
                for (int c = 0; c < fields[r].Length; c++)
                {
                    string item = fields[r][c];
                    Match m = complexRegex.Match(item);
                    QValue value;
                    if (m.Success)
                    {
                        Group real = m.Groups["r"];
                        Group imag = m.Groups["i"];
                        if (real.Success && !imag.Success)
                        {
                            // Double.Parse uses the invariant culture. The regex only accepts '.' as
                            // the decimal separator.
                            value = (QValue)Double.Parse(real.Value, CultureInfo.InvariantCulture);
                        }
                        else if (!real.Success && imag.Success)
                        {
                            value = (QValue)new Complex(0, Double.Parse(imag.Value, CultureInfo.InvariantCulture));
                        }
                        else if (real.Success && imag.Success)
                        {
                            value = (QValue)new Complex(Double.Parse(real.Value, CultureInfo.InvariantCulture), Double.Parse(imag.Value, CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            value = new QValue(0.0);
                        }
                    }
                    else
                    {
                        value = (QValue)item;
                    }

                    // Values are stored row-major: index = columns * r + c. With 3 columns, row 1
                    // col 2 is index 5.
                    fieldValues[columns * r + c] = value;
                }
                // Short rows are padded with 0.0, so the result stays rectangular.
                for (int c = fields[r].Length; c < columns; c++)
                {
                    fieldValues[columns * r + c] = new QValue(0.0);
                }
            }

            Matrix matrix = ComputationEngine.MatrixFactory.New(AllocationFlags.None, fieldValues, fields.Count, columns);
            QTypeInfo commonType, commonTypeRef;
            // When every cell shares one element type, the cell matrix is turned into a numeric
            // matrix. The cell matrix is released because only the converted copy is returned.
            // Mixed content, such as one non-numeric field, stays a cell matrix.
            if (GetCellMatrixUniqueElementType(matrix, out commonType, out commonTypeRef))
            {
                QValue ret = cell2mat((QValue)matrix);
                matrix.Release();
                return ret;
            }
            else
            {
                return (QValue)matrix;
            }
        }

        #endregion

        #region Internal functions

        /// <summary>
        /// Function: $closure
        /// </summary>
        [Function(alias = "$closure", hidden = true)]
        [ReturnValue(typeof(TypeInference), "closure_speculator")]
        public static QValue closure(QValue arg)
        {
            if (arg.type != QValue.Types.QVT_LAMBDAEXPRESSION)
            {
                error((QValue)"$closure: function or lambda expression expected!");
            }
            QLambdaExpression qlambda = (QLambdaExpression)(arg.value);
            // An extra reference is taken because the closure is handed back to the script as a
            // new value.
            Addref((QValue)qlambda.closure);

            return (QValue)(qlambda.closure);
        }

        /// <summary>
        /// Function: $unpack_obj
        /// </summary>
        [Function(alias = "$unpack_obj", hidden = true)]
        public static QValue unpack_obj(params QValue[] args)
        {
            // The arguments are the object followed by (member name, default value) pairs. For
            // example, 5 arguments give 2 results. A trailing unpaired argument is ignored.
            QObject qobj = (QObject)args[0];
            QValue[] retvals = new QValue[(args.Length - 1) / 2];
            for (int i = 0; i < retvals.Length; i++)
            {
                string member = (string)args[1 + 2 * i].value;
                if (!qobj.TryGetValue(member, out retvals[i]))
                {
                    // A missing member falls back to the default that follows its name.
                    retvals[i] = args[2 + 2 * i];
                }
            }
            // The object's reference count is raised once per call, whatever the number of members
            // read.
            qobj.Addref();

            return (QValue)ComputationEngine.MatrixFactory.New(AllocationFlags.None, retvals, 1, retvals.Length);
        }

        [Function(alias = "$exec", hidden = true)]
        public static QValue exec(QValue fileName)
        {
            ProcessStartInfo psi = new ProcessStartInfo() {
                FileName = (string)fileName,
                WorkingDirectory = Path.GetDirectoryName((string)fileName),
                Arguments = string.Empty,
                CreateNoWindow = true
            };

            // The process runs with its own directory as the working directory, with output sent
            // to the console.
            Compiler.Utils.InvokeProcess(psi, Console.Out, true);

            return QValue.Empty;
        }

        [Function(alias = "$refcount", hidden = true)]
        [ReturnValue(QValue.Types.QVT_SCALAR)]
        public static QValue refcount(QValue value)
        {
            switch (value.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        // One is subtracted, presumably so the reference held by this call's
                        // argument is not counted.
                        return (QValue)(((Matrix)value).ref_count - 1);
                    }
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        return (QValue)(((ComplexMatrix)value).ref_count - 1);
                    }
                case QValue.Types.QVT_TYPEDOBJECT:
                    {
                        if (value.value != null)
                        {
                            // The count is read by reflection from a non-public field on the base
                            // type. It throws if that base type has no such field.
                            FieldInfo fi = value.value.GetType().BaseType.GetField("ref_count", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.GetField);
                            int refCount = (int)fi.GetValue(value.value);
                            return (QValue)(refCount - 1);
                        }
                        break;
                    }
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    {
                        QObject qobj = value.value as QObject;
                        if (qobj != null)
                        {
                            return (QValue)(qobj.ref_count - 1);
                        }
                        break;
                    }
            }
            // Types without a reference count report 0.
            return new QValue(0.0);
        }

        [Function(alias = "$dbg", hidden = true)]
        [ReturnValue(QValue.Types.QVT_STRING)]
        public static QValue dbg(QValue value)
        {
            if (value.value == null)
            {
                return (QValue)"null";
            }
            // For type info, the marshalled layout of the class is printed: its size, its
            // alignment, and each field as "offset name:type[size]" with a 3-digit offset.
            if (value.type == QValue.Types.QVT_TYPEINFO)
            {
                TypedObjectInfo obj = ((QTypeInfo)value.value).typedObjectDef;
                if (obj == null)
                {
                    throw new InvalidOperationException("$layout: class expected!");
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("size {0}, alignmentsize {1}\n", obj.marshalledSize, obj.alignmentSize);
                foreach (TypedFieldInfo fi in obj.fields.Values)
                {
                    sb.AppendFormat("{0:000} {1}:{2}[{3}]\n", fi.offset, fi.name, fi.type, fi.size);
                }

                return (QValue)sb.ToString();
            }
            // Other values are printed through their public DebugInfoToString(bool) if one exists.
            // Otherwise the result is an empty string.
            MethodInfo mi = value.value.GetType().GetMethod("DebugInfoToString", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod);
            if (mi == null)
            {
                return (QValue)string.Empty;
            }
            return (QValue)(string)mi.Invoke(value.value, new object[] { true });
        }

        [Function(alias = "$managed_crash", hidden = true)]
        public static QValue managed_crash()
        {
            Marshal.WriteInt32(IntPtr.Zero, 0);
            return QValue.Empty;
        }

        #endregion
    }
}
