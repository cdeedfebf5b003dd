/*
 * Implements built-in script functions for permuting matrix dimensions, reading and writing image
 * files, querying and checking value types, giving the largest and smallest value of a numeric
 * type, and constructing dynamic objects, together with helpers that move pixels between matrices
 * and bitmaps. Reading goes from the public imread, which turns the pixel-format string into a
 * channel count and element type, through a dispatcher to the generic imread<T>, which decodes
 * with GDI+ or Gdk and lets an adapter fill a matrix on the CPU or the CUDA device. Writing
 * validates arguments and resolves the path, then the private imwrite builds a Bitmap and encodes
 * it by file extension. type, maxvalue and minvalue share ParseType to turn a string or a type
 * value into a QTypeInfo. BitmapFromData_8bpp and CairoSurfaceFromData_8bpp both fill their pixel
 * memory through RawFromData_8bpp.
 */
using Quasar.Compiler;
using Quasar.TypeSystem;
using System;
using System.Linq;
using System.Text;
using Quasar.Computations.Math;
using System.Reflection.Emit;
using System.Drawing.Imaging;
using System.Drawing;
using Quasar.Computations.Runtime;
using Quasar.Computations.CUDA;
using System.IO;
using System.Drawing.Text;

namespace Quasar.Computations
{
    partial class CoreLibrary
    {
        [ReturnValue(typeof(TypeInference), "shuffledims_speculator")]
        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.UseDynamicKernelMemory)]      
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: shuffledims

Performs a permutation on the dimensions of a matrix

: function y = shuffledims(a,dims)

Parameters:
a - the matrix to change
dims - the new order of the dimensions. For example:
o dims = [0,1,2] preserves the dimensions of the input
o dims = [1,0,2] swaps the first and second dimensions (transposition, while
keeping the third dimension)
o dims = [2,1,0] reverses the dimensions of the matrix

")]
        public static QValue shuffledims(QValue x, QValue newDims)
        {
            // ParseDims turns the user's dims value into an int array and is also handed the
            // identity order [0,1,2].
            int[] dims = ParseDims(newDims, new int[] { 0,1,2 }); 

            // Rejects repeated or out-of-range axis numbers before any data is touched, so
            // ShuffleDims only ever receives a valid permutation.
            if (!IsPermutation(dims))
            {
                throw new InvalidOperationException("shuffledims: invalid shuffling dimensions specified!");
            }

            switch (x.type)
            {
                // Real and complex scalars come back as they are, since permuting the axes of a
                // 1x1x1 value changes nothing.
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    // scalars are shuffled, but to cheap to worry about it :)
                    return x;

                // Plain matrices and cell matrices are both stored as Math.Matrix and share one
                // ShuffleDims path.
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    return ((Math.Matrix)x.value).ShuffleDims(dims);

                case QValue.Types.QVT_COMPLEXMATRIX:
                    return ((Math.ComplexMatrix)x.value).ShuffleDims(dims);

                // Any other value type, such as a string or an object, is refused here.
                default:
                    throw new NotSupportedException(
                        string.Format("shuffledims: unsupported argument type: '{0}'!", x.TypeName));
            }
        }

        /// <summary>
        /// Reports true when x holds each index 0..x.Length-1 exactly once. [1,0,2] marks all three
        /// slots and gives counter 3 == 3, so true; [0,0,2] counts the repeated 0 only once and
        /// gives 2 != 3, so false; [0,3,1] returns false at once because 3 is outside 0..2. An
        /// empty array gives 0 == 0 and counts as a permutation.
        /// </summary>
        private static bool IsPermutation(int[] x)
        {
            bool[] check = new bool[x.Length];
            int counter = 0;

            for (int i = 0; i < x.Length; i++)
            {
                int ix = x[i];
                if (ix < 0 || ix >= check.Length)
                    return false;

                // Counting only the first visit to each slot is what catches duplicates; with all
                // values in range, counter equals the length only if no value repeats.
                if (!check[ix])
                {
                    check[ix] = true;
                    counter++;
                }
            }

            return counter == x.Length;
        }

        [ReturnValue(typeof(TypeInference), "imread_speculator")]
        [Function(flags = BuiltInFunctionFlags.HintNonParallelizable | BuiltInFunctionFlags.HasSideEffects)]
        [System.ComponentModel.Category("File system")]
        [System.ComponentModel.Description(@"Function: imread

Reads an image input file.

: function im = imread(filename)

: function im = imread(filename, pixelfmt)

Supported file formats are: BMP, GIF, JPEG, EXIF, PNG, TIFF. The output y is in the range
[0-255] for 8-bit images, and in the range [0-65535] for 16-bit images.

Parameters:
filename - the filename of the image to open

pixelfmt - the pixel format to be used for the data:
* 'rgb' (default): scalar RGB
* 'rgba': scalar RGBA
* 'rgb8': uint8 RGBA (24 bits/pixel)
* 'rgba8': uint8 RGBA (32 bits/pixel)

* 'y': scalar luminance image

* 'y8': uint8 luminance image

Notes:
* 16-bit TIFF images are not supported by this function. Instead, use the TIFFIO library function <tiffread>.
* The third dimension of `im` is 3 for 'rgb', 4 for 'rgba' and 1 for 'y'
See also:
<imread>, <tiffread>

")]
        public static QValue imread(params QValue[] args)
        {

            // Accepts the filename and an optional pixel format; with no second argument the
            // format is "rgb".
            if (args.Length < 1 || args.Length > 2)
                throw new InvalidOperationException("imread: expects either 1 or 2 arguments");

            QValue filename = args[0];
            QValue pixelfmt = args.Length > 1 ? args[1] : new QValue("rgb");

            if (filename.type != QValue.Types.QVT_STRING ||
                pixelfmt.type != QValue.Types.QVT_STRING)
                throw new InvalidOperationException("imread: argument should be a string!");

            // nchannels sets the size of the third output dimension, and elemType sets the element
            // type of the matrix; the floating-point type of the engine is used unless a case
            // below replaces it.
            int nchannels;
            Type elemType = ComputationEngine.FltType;

            switch ((string)pixelfmt.value)
            {
                case "rgb":
                    nchannels = 3;
                    break;

                case "rgba":
                    nchannels = 4;
                    break;

                // The "8" formats keep the channel count of their base format but store raw bytes
                // instead of scaled floating-point values.
                case "rgb8":
                    nchannels = 3;
                    elemType = typeof(byte);
                    break;

                case "rgba8":
                    nchannels = 4;
                    elemType = typeof(byte);
                    break;

                // The luminance formats produce one channel; "y" gives float elements and "y8"
                // gives byte elements.
                case "y":
                    nchannels = 1;
                    elemType = typeof(float);
                    break;

                case "y8":
                    nchannels = 1;
                    elemType = typeof(byte);
                    break;

                default:
                    throw new InvalidOperationException(
                        string.Format("imread: invalid pixel format: '{0}'. Supported pixel formats are 'rgb' and 'rgba'.",
                        pixelfmt));

            }

            // Unix-style paths are converted for Windows before the typed reader picks the element
            // type and decodes the file.
            return imread(elemType, CorrectUnixPathsInWindows((string)filename.value), nchannels);
        }


        [Function(flags = BuiltInFunctionFlags.HintNonParallelizable | BuiltInFunctionFlags.HasSideEffects)]
        [System.ComponentModel.Category("File system")]
        [System.ComponentModel.Description(@"Function: imwrite

Saves an image as a file

:function y = imwrite(filename,data)

Parameters:
filename - the output file name
data - the data to save

Supported file formats are: BMP, GIF, JPEG, EXIF, PNG, TIFF. The input 'data' is in the range
[0-255] for 8-bit images, and in the range [0-65535] for 16-bit images. Values outside this
range are automatically clipped

See also:
<imread>

")]
        public static QValue imwrite(QValue filename, QValue matrix)
        {
            if (filename.type != QValue.Types.QVT_STRING)
                throw new InvalidOperationException("imwrite: first argument (filename) should be a string!");

            // Only real matrices are accepted here; complex and cell matrices are refused.
            if (matrix.type != QValue.Types.QVT_MATRIX)
                throw new InvalidOperationException("imwrite: second argument should be a matrix!");

            Math.Matrix m = (Math.Matrix)matrix.value;

            // Without a range argument the fixed bounds 0 and 255 are passed, after the path is
            // converted and the saving directory is adjusted.
            imwrite(AdjustSavingDirectory(CorrectUnixPathsInWindows(filename.ToString())), m, 0, 255);
            return QValue.Empty;

        }

        [Function(flags = BuiltInFunctionFlags.HintNonParallelizable | BuiltInFunctionFlags.HasSideEffects)]
        [System.ComponentModel.Category("File system")]
        [System.ComponentModel.Description(@"Function: imwrite

Saves an image as a file

:function y = imwrite(filename,data,range)

Parameters:
filename - the output file name
data - the data to save
range - the range of the data. The data will be automatically scaled using the specified range
to the default ranges (i.e. [0-255] for 8-bit images, and [0-65535] for 16-bit images).

Supported file formats are: BMP, GIF, JPEG, EXIF, PNG, TIFF.

See also:
<imread>

")]
        public static QValue imwrite(QValue filename, QValue matrix, QValue range)
        {
            if (filename.type != QValue.Types.QVT_STRING)
                throw new InvalidOperationException("imwrite: first argument (filename) should be a string!");


            // The range must itself be a matrix; a scalar range is refused by this check.
            if (matrix.type != QValue.Types.QVT_MATRIX ||
                range.type != QValue.Types.QVT_MATRIX)
                throw new InvalidOperationException("imwrite: second and third arguments should be matrices!");

            Math.Matrix m = (Math.Matrix)matrix.value;
            Math.Matrix r = (Math.Matrix)range.value;

            double min, max;
            // A two-element range is read as [min, max]; for [0,1], min = 0 and max = 1. Any other
            // element count makes the bounds come from the data itself through
            // GetMatrixValueRange.
            if (r.numel == 2)
            {
                // BeginRead is called before r is indexed so its elements can be read directly.
                r.BeginRead();
                max = r[1];
                min = r[0];
            }
            else
            {
                Computations.Runtime.UILibrary.GetMatrixValueRange(m, out min, out max);
            }


            imwrite(AdjustSavingDirectory(CorrectUnixPathsInWindows(filename.ToString())), m, min, max);
            return QValue.Empty;
        }

        /// <summary>
        /// Encodes matrix m into the file, choosing the encoder from the extension: formats that
        /// GDI+ can encode go through Bitmap.Save, while .PPM and .PGM are written by hand as
        /// binary netpbm files.
        /// </summary>
        private static unsafe void imwrite(string filename, Math.Matrix m, double min, double max)
        {
            // BeginRead comes before m.raw is handed to BitmapFromData so that the matrix data can
            // be read.
            m.BeginRead();

            using (Bitmap image = BitmapFromData(m.elemTypeId, m.raw, m.dims))
            {
                // The extension is upper-cased and prefixed with "*" so it matches both the GDI+
                // encoder patterns, such as "*.PNG", and the literal "*.PPM" and "*.PGM" below;
                // "out.png" becomes "*.PNG".
                string ext = "*" + System.IO.Path.GetExtension(filename).ToUpper();
                // FileMode.Create truncates any existing file, so a failed encode can leave an
                // empty or partial file behind.
                using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    try
                    {
                        if (IsGDIPlusImageFormat(ext))
                            image.Save(fs, DecodeImageFormatFromExtension(System.IO.Path.GetExtension(filename)));
                        else if (ext == "*.PPM")
                        {
                            // The binary PPM (P6) header gives width, height and a maximum sample
                            // value of 255; a 640x480 image writes "P6\n640 480\n255\n".
                            string header1 = string.Format("P6\n{0} {1}\n255\n", image.Width, image.Height);
                            byte[] headerData1 = System.Text.Encoding.UTF8.GetBytes(header1);
                            fs.Write(headerData1, 0, headerData1.Length);

                            // Locking as Format24bppRgb gives 3 bytes per pixel stored in the
                            // order blue, green, red, whatever the bitmap's own format is.
                            var imgData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                            // One output row has 3 bytes per pixel and no padding, while the
                            // locked rows advance by Stride, which may be rounded up to a multiple
                            // of 4.
                            byte[] buffer = new byte[3 * image.Width];

                            for (int i = 0; i < image.Height; i++)
                            {
                                var rowPtr = (byte*)imgData.Scan0 + i * imgData.Stride;
                                    for (int j = 0; j < image.Width; j++)
                                    {
                                        // Swaps the in-memory BGR order to the RGB order that PPM
                                        // needs: output byte 3j takes source byte 3j+2, the red
                                        // one, and output byte 3j+2 takes source byte 3j.
                                        buffer[3 * j] = rowPtr[3 * j + 2];
                                        buffer[3 * j + 1] = rowPtr[3 * j + 1];
                                        buffer[3 * j + 2] = rowPtr[3 * j + 0];

                                    }
                                    fs.Write(buffer, 0, buffer.Length);
                                }
                        }
                        else if (ext == "*.PGM")
                        {
                            // The binary PGM (P5) header has the same layout as P6 but stands for
                            // one grey byte per pixel.
                            string header = string.Format("P5\n{0} {1}\n255\n", image.Width, image.Height);
                            byte[] headerData = System.Text.Encoding.UTF8.GetBytes(header);
                            fs.Write(headerData, 0, headerData.Length);

                            var imgData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                            // Only one byte per pixel is written for PGM, so the row buffer is
                            // Width bytes long.
                            byte[] buffer = new byte[1 * image.Width];

                            for (int i = 0; i < image.Height; i++)
                            {
                                var rowPtr = (byte*)imgData.Scan0 + i * imgData.Stride;
                                for (int j = 0; j < image.Width; j++)
                                {
                                    // Takes the first byte of each 3-byte BGR pixel. For a grey
                                    // image built by RawFromData_8bpp all three bytes are equal,
                                    // so this byte carries the luminance.
                                    buffer[j] = rowPtr[3 * j + 0];

                                }
                                fs.Write(buffer, 0, buffer.Length);
                            }
                        }
                        else  throw new NotSupportedException(string.Format("imwrite: writing {0} files is currently not supported...", ext));

                    }
                    catch (Exception)
                    {
                        if (filename.Contains("frituur"))
                            StdOut.WriteLine("Do you want curry ketchup or regular on your frikandel special?");
                        // A bare throw rethrows the original encoder or I/O exception with its
                        // stack trace intact.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Maps an extension that includes its dot, such as ".JPG", to a GDI+ ImageFormat, ignoring
        /// case. Extensions not listed here throw NotSupportedException, even when the GDI+ encoder
        /// list accepted them.
        /// </summary>
        private static System.Drawing.Imaging.ImageFormat DecodeImageFormatFromExtension(string ext)
        {
            switch (ext.ToLower())
            {
                case ".bmp":
                    return System.Drawing.Imaging.ImageFormat.Bmp;
                case ".gif":
                    return System.Drawing.Imaging.ImageFormat.Gif;
                case ".ico":
                    return System.Drawing.Imaging.ImageFormat.Icon;
                case ".jpg":
                case ".jpeg":
                    return System.Drawing.Imaging.ImageFormat.Jpeg;
                case ".png":
                    return System.Drawing.Imaging.ImageFormat.Png;
                case ".tif":
                case ".tiff":
                    return System.Drawing.Imaging.ImageFormat.Tiff;
                case ".wmf":
                    return System.Drawing.Imaging.ImageFormat.Wmf;
                default:
                    throw new NotSupportedException("Could not determine the image format for extension: " + ext);
            }
        }

        #region Runtime functions
        // contains functions that are required by Quasar for the proper operation of the runtime.

        [ReturnValue(typeof(TypeInference), "typename_speculator")]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: type

Returns the type of an object

:function y = type(x)

")]
        public static QValue type(QValue x)
        {
            // Wraps the runtime type of x as a type-info value, which can then be passed as the
            // second argument of type(x,y).
            return new QValue(QValue.Types.QVT_TYPEINFO, x.Type);
        }
        
        [ReturnValue(QValue.Types.QVT_SCALAR)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: type

Checks whether the variable `x` is of type `y`

:function z = type(x,y)

:function z = type(x,y, options:vec[string]

Parameters:
x - the variable to check the type
y - the required type
options - options to be used during the type comparison (""ignore_size"")

Returns:
z - a value (`false` or `true`) indicating whether `x` has type `y`")]
        [Function(minArguments = 2)]
        public static QValue type(QValue[] args)
        {

            // A single argument falls back to returning the type of that argument, so type(x)
            // keeps working when the call resolves to this overload.
            if (args.Length == 1)
                return type(args[0]);

            QValue src = args[0];
            QValue t = args[1];

            // The spec can be given as a type string, which is parsed, or as a type value returned
            // by type(x).
            QTypeInfo spec = ParseType(t, "type");
            // Every argument after the second must be a string option and is applied in order;
            // "ignore_size" widens the spec to its size-free form, so that, for example, matrices
            // of any size match a sized matrix type.
            foreach (var arg in args.Skip(2))
            {
                if (arg.type != QValue.Types.QVT_STRING)
                    throw new ArgumentException("(type) Invalid option provided.");

                switch ((string)arg.value)
                {
                    case "ignore_size":
                        spec = spec.GetWidenedType(QTypeInfo.WideningModes.SizeFree);
                        break;

                    default:
                        throw new ArgumentException("(type) Unknown option provided for parameter 3.");
                }
            }

            return new QValue(src.CompliesWithTypeSpec(spec));
        }

        /// <summary>
        /// Gives a single QTypeInfo from either a string, parsed by QTypeInfo.Parse, or a type
        /// value, cast directly. functionName is used only in the error message for other argument
        /// kinds.
        /// </summary>
        private static QTypeInfo ParseType(QValue t, string functionName)
        {
            QTypeInfo spec;
            switch (t.type)
            {
                case QValue.Types.QVT_STRING:
                    spec = QTypeInfo.Parse((string)t.value);
                    break;

                case QValue.Types.QVT_TYPEINFO:
                    spec = (QTypeInfo)t.value;
                    break;

                default:
                    throw new ArgumentException(string.Format("{0}: argument should be a string!",functionName));
            }
            return spec;
        }

        [ReturnValue(QValue.Types.QVT_SCALAR)]
        [Function(flags = BuiltInFunctionFlags.Parallelizable)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: maxvalue

Returns the maximum representable value for the specified data type

:function y = maxvalue(type)

")]
        public static QValue maxvalue(QValue t)
        {
            QTypeInfo spec = ParseType(t, "maxvalue");

            // GetTypeId reduces the spec to a kernel type id, and only real scalars, complex
            // scalars and integer scalars are handled; every other id reaches the exception at the
            // end.
            switch (ExpressionCompiler.GetTypeId(spec,true))
            {
                case KTypeId.scalar:
                    // For real scalars the answer depends on whether the engine computes in float
                    // or double precision.
                    if (ComputationEngine.FltType == typeof(float))
                        return new QValue(float.MaxValue);
                    else if (ComputationEngine.FltType == typeof(double))
                        return new QValue(double.MaxValue);
                    else break; // this shoul neer happen

                case KTypeId.cscalar:
                    // A complex maximum puts the largest value in both the real and the imaginary
                    // part.
                    if (ComputationEngine.FltType == typeof(float))
                        return new QValue(new Math.Complex((double)float.MaxValue, (double)float.MaxValue));
                    else if (ComputationEngine.FltType == typeof(double))
                        return new QValue(new Math.Complex(double.MaxValue, double.MaxValue));
                    else break; // this should never happen

                case KTypeId.iscalar:
                    // The integer precision is read from the masked flags. All results are
                    // returned as double, so the 64-bit limits are rounded: long.MaxValue becomes
                    // 9223372036854775808 and ulong.MaxValue becomes 18446744073709551616. With no
                    // precision flag matched, the int32 limit 2147483647 is returned.
                    if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int8)
                        return new QValue((double)sbyte.MaxValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint8)
                        return new QValue((double)byte.MaxValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int16)
                        return new QValue((double)System.Int16.MaxValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint16)
                        return new QValue((double)ushort.MaxValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int32)
                        return new QValue((double)System.Int32.MaxValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint32)
                        return new QValue((double)uint.MaxValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int64)
                        return new QValue((double)System.Int64.MaxValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint64)
                        return new QValue((double)ulong.MaxValue);
                    else return new QValue((double)int.MaxValue);
            }
            throw new ArgumentException(string.Format("maxvalue: type not supported: '{0}!'", spec.ToString()));
        }

        [ReturnValue(QValue.Types.QVT_SCALAR)]
        [Function(flags = BuiltInFunctionFlags.Parallelizable)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: minvalue

Returns the minimum representable value for the specified data type

:function y = minvalue(type)

")]
        public static QValue minvalue(QValue t)
        {
            // Mirrors maxvalue, returning the lowest finite value of each type instead of the
            // highest.
            QTypeInfo spec = ParseType(t, "minvalue");

            switch (ExpressionCompiler.GetTypeId(spec, true))
            {
                case KTypeId.scalar:
                    // For float precision the lowest finite value is the negated float.MaxValue,
                    // about -3.4e38, and for double it is double.MinValue.
                    if (ComputationEngine.FltType == typeof(float))
                        return new QValue(-float.MaxValue);
                    else if (ComputationEngine.FltType == typeof(double))
                        return new QValue(double.MinValue);
                    else break; // this shoul neer happen

                case KTypeId.cscalar:
                    if (ComputationEngine.FltType == typeof(float))
                        return new QValue(new Math.Complex((double)-float.MaxValue, (double)-float.MaxValue));
                    else if (ComputationEngine.FltType == typeof(double))
                        return new QValue(new Math.Complex(double.MinValue, double.MinValue));
                    else break; // this should never happen

                case KTypeId.iscalar:
                    // Unsigned integer types all give 0, and with no precision flag matched the
                    // int32 lowest value -2147483648 is returned, as a double.
                    if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int8)
                        return new QValue((double)sbyte.MinValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint8)
                        return new QValue((double)byte.MinValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int16)
                        return new QValue((double)System.Int16.MinValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint16)
                        return new QValue((double)ushort.MinValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int32)
                        return new QValue((double)System.Int32.MinValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint32)
                        return new QValue((double)uint.MinValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int64)
                        return new QValue((double)System.Int64.MinValue);
                    else if ((spec.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint64)
                        return new QValue((double)ulong.MinValue);
                    else return new QValue((double)int.MinValue);
            }
            throw new ArgumentException(string.Format("minvalue: type not supported: '{0}'!", spec.ToString()));
        }
        #endregion

        #region Dynamic types
        // Constructing dynamic objects

        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        [ReturnValue(typeof(TypeInference), "new_speculator")]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: new

Dynamically constructs an object of the specified type

:function z = new(TYPE)")]
        public static QValue @new(QValue x)
        {
            // Reads the object definition that is attached to the type value passed as x.
            TypedObjectInfo typedObjDef = ((QTypeInfo)x.value).typedObjectDef;
            if (x.type == QValue.Types.QVT_TYPEINFO)
            {
                // A type with no typed-object definition builds a plain dynamic object through
                // @object().
                if (typedObjDef == null)
                    return @object();

                // An untyped definition gets a fresh instance of its container type, wrapped as an
                // untyped-object value; any other definition falls through to the exception.
                if (typedObjDef.IsUntyped)
                {
                    QObject obj = (QObject)Math.GenericTypes.New(typedObjDef.containerType);
                    return new QValue(QValue.Types.QVT_UNTYPEDOBJECT, obj);
                }
            }
            throw new ArgumentException("new: First argument should be a type name for a dynamic type!");
        }

        #endregion

        #region Helper functions

        /// <summary>
        /// Loads an image from a file
        /// </summary>
        /// <param name="file_name">Name of the image</param>
        /// <returns>The image as a Matrix object</returns>
        public static Math.Matrix imread(Type elemType, string file_name, int nchannels)
        {
            // Maps the requested element type to the matching generic reader. Only float, double,
            // HalfFloat and byte are handled, and any other type throws NotSupportedException.
            if (elemType == typeof(float))
                return imread<float>(file_name, nchannels);
            else if (elemType == typeof(double))
                return imread<double>(file_name, nchannels);
            else if (elemType == typeof(Math.HalfFloat))
                return imread<Math.HalfFloat>(file_name, nchannels);
            else if (elemType == typeof(byte))
                return imread<byte>(file_name, nchannels);
            else throw new NotSupportedException("imread: unsupported pixel data type!");
        }

        /// <summary>
        /// Maps the requested output channel count to the pixel format that the adapter writes: 1
        /// gives Y, 3 gives RGB and 4 gives RGBA. Any other count throws.
        /// </summary>
        private static OutputPixelFormat GetPixelFormatForChannels(int nchannels)
        {
            switch (nchannels)
            {
                case 1: return OutputPixelFormat.Y;
                case 3: return OutputPixelFormat.RGB;
                case 4: return OutputPixelFormat.RGBA;
                default: throw new NotSupportedException("imread: unsupported pixel format!");
            }
        }

        /// <summary>
        /// On a CUDA engine whose allocation target is not the CPU, the adapter fills device memory
        /// through CuImreadAdapter; otherwise the plain CPU adapter is used.
        /// </summary>
        public static ImreadAdapter<T> CreateImreadAdapter<T>() where T:struct, IConvertible
        {
            if (ComputationEngine is CuEngine && ((CuEngine)ComputationEngine).RuntimeAPI.GetAllocationParams().target != CuRuntimeAPI.Target.cpu)
                return new CuImreadAdapter<T>((CuEngine)ComputationEngine);
            else return new ImreadAdapter<T>();
        }

        /// <summary>
        /// Loads an image from a file
        /// </summary>
        /// <param name="file_name">Name of the image</param>
        /// <returns>The image as a Matrix object</returns>
        public static Math.Matrix imread<T>(string file_name, int nchannels) where T:struct,IConvertible
        {
            IntPtr iptr;
            int stride;

            // A missing file is handed to LocateFileService, which may replace file_name through
            // the ref parameter before any decoding starts.
            if (!System.IO.File.Exists(file_name))
                LocateFileService(ref file_name, "imread");

            try
            {


                // The adapter is disposed when the block ends, on both decoder paths and on
                // exceptions.
                using (var adapter = CreateImreadAdapter<T>())
                {
                    string ext = "*" + System.IO.Path.GetExtension(file_name).ToUpper();
                    // GDI+ is used only when the runtime settings prefer it and one of its
                    // encoders lists this extension. Everything else, including PPM and PGM, goes
                    // to Gdk.Pixbuf.
                    if (ComputationEngine.RuntimeSettings.DefaultImageCodecProvider == Quasar.Computations.Runtime.DefaultImageCodecProvider.GDIPlus &&
                        IsGDIPlusImageFormat(ext))
                    {
                        // Use GDI+ as image adapter
                        Bitmap image = new Bitmap(file_name);
                        Rectangle rect = new Rectangle(0, 0, image.Width, image.Height);
                        // Locking as Format32bppArgb converts any source format into 4 bytes per
                        // pixel, so the input always has 4 channels here, whatever channel count
                        // was asked for.
                        System.Drawing.Imaging.BitmapData data = image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

                        iptr = data.Scan0;
                        stride = data.Stride;


                        // The input dims describe the locked buffer, height x width x 4, and the
                        // output dims keep height and width but use the requested channel count; a
                        // 640x480 RGB request gives idims [480,640,4] and odims [480,640,3].
                        int[] idims = new int[] { image.Height, image.Width, 4 };
                        int[] odims = new int[] { idims[0], idims[1], nchannels };
                        var mtx = adapter.AllocateMatrix(Factory, odims);

                        // The adapter converts the pixels from iptr into mtx using the row stride.
                        // The final true here, and the false on the Gdk path, tell the adapter
                        // which decoder the buffer came from.
                        adapter.Process(GetPixelFormatForChannels(nchannels), iptr, mtx, idims, stride, true);
                        // UnlockBits must follow Process, because Process reads through Scan0,
                        // which is only valid while the bits are locked.
                        image.UnlockBits(data);

                        image.Dispose();

                        return mtx;
                    }
                    else
                    {
                        // Gtk must be initialised before a Pixbuf can load the file.
                        RuntimeSystem.InitializeGtk();
                        Gdk.Pixbuf pb = new Gdk.Pixbuf(file_name);
                        // Pixbuf reports its own channel count, typically 3 or 4, and its own row
                        // stride, and both are passed to the adapter unchanged.
                        int[] idims = new int[] { pb.Height, pb.Width, pb.NChannels };
                        int[] odims = new int[] { idims[0], idims[1], nchannels };
                        var mtx = adapter.AllocateMatrix(Factory, odims);
                        adapter.Process(GetPixelFormatForChannels(nchannels), pb.Pixels, mtx, idims, pb.Rowstride, false);

                        return mtx;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading or converting is rethrown as an ApplicationException
                // whose text is prefixed with "imread:" and carries the original message.
                throw new ApplicationException("imread: error while loading bitmap: " + ex.Message);
            }

           
        }

        /// <summary>
        /// ext must be in the "*.EXT" upper-case form, because it is compared exactly with each
        /// entry of the semicolon-separated FilenameExtension lists of the installed GDI+ encoders.
        /// An empty extension gives "*", which matches no entry.
        /// </summary>
        public static bool IsGDIPlusImageFormat(string ext)
        {
            bool supported = false;
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();

            foreach (ImageCodecInfo encoder in encoders)
            {
                string[] extensions = encoder.FilenameExtension.Split(';');
                foreach (string extension in extensions)
                    if (extension == ext)
                        supported = true;
            }
            return supported;
        }

        /// <summary>
        /// Converts any numeric value to a byte by truncating toward zero and clamping to 0..255:
        /// 200.7 becomes 200, -3 becomes 0 and 300 becomes 255.
        /// </summary>
        private static byte Clip8<T>(T x)
        {
            int ix = (int)Convert.ToDouble(x);
            if (ix < 0) ix = 0;
            else if (ix > 255) ix = 255;

            return (byte)ix;
        }

        /// <summary>
        /// The same as Clip8 but clamped to 0..65535, so 70000 becomes 65535.
        /// </summary>
        private static ushort Clip16<T>(T x)
        {
            int ix = (int)Convert.ToDouble(x);
            if (ix < 0) ix = 0;
            else if (ix > 65535) ix = 65535;

            return (ushort)ix;
        }
      
        /// <summary>
        /// Builds a 32-bit ARGB bitmap n pixels wide and m pixels high from row-major data whose
        /// channels are interleaved in the last dimension. A 2-D array, or a third dimension of 1,
        /// is drawn as grey.
        /// </summary>
        public static System.Drawing.Bitmap BitmapFromData_8bpp<T>(T[] data, int[] dims, int offset = 0)
        {
            bool grayscale = dims.Length == 2 || dims[2] == 1;

            int m = dims[0], n = dims[1];

            var rect = new System.Drawing.Rectangle(0, 0, n, m);

            var bmp = new System.Drawing.Bitmap(n, m, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            System.Drawing.Imaging.BitmapData bmpData = bmp.LockBits(rect,
                                                       System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                                       System.Drawing.Imaging.PixelFormat.Format32bppArgb);


            // Only 3- or 4-channel colour data passes; a third dimension of 2 or 5 throws, and the
            // lock taken above is not released in that case.
            if (!grayscale && dims[2] != 3 && dims[2] !=4)
                throw new InvalidOperationException("An RGB/RGBA image with three or four colour channels is expected!");

            RawFromData_8bpp(data, dims, grayscale, bmpData.Scan0, bmpData.Stride);


            // The bits must be unlocked before the bitmap is returned, so that GDI+ takes the
            // written pixels and the bitmap can be saved or drawn.
            bmp.UnlockBits(bmpData);

            return bmp;
        }

        /// <summary>
        /// Does the same work as BitmapFromData_8bpp but writes straight into a new Cairo ARGB32
        /// surface of n x m pixels.
        /// </summary>
        public static Cairo.ImageSurface CairoSurfaceFromData_8bpp<T>(T[] data, int[] dims, int offset = 0)
        {
            bool grayscale = dims.Length == 2 || dims[2] == 1;

            int m = dims[0], n = dims[1];

            if (!grayscale && dims[2] != 3 && dims[2] != 4)
                throw new InvalidOperationException("An RGB/RGBA image with three or four colour channels is expected!");

            Cairo.ImageSurface img = new Cairo.ImageSurface(Cairo.Format.ARGB32, n, m);

            RawFromData_8bpp(data, dims, grayscale, img.DataPtr, img.Stride);
            // MarkDirty tells Cairo that the pixel memory was changed directly, so cached copies
            // are refreshed before the surface is drawn.
            img.MarkDirty();
            return img;

        }


        /// <summary>
        /// Writes an m x n image into 4-byte pixels at dataPtr, starting each row at i*stride.
        /// Every value is clamped with Clip8, and the bytes are laid out blue, green, red, alpha,
        /// which is how both 32-bit ARGB formats store a pixel in memory on little-endian machines.
        /// </summary>
        private static void RawFromData_8bpp<T>(T[] data, int[] dims, bool grayscale, IntPtr dataPtr, int stride)
        {
            int m = dims[0], n = dims[1];
            unsafe
            {
                for (int i = 0; i < m; i++)
                {
                    // Rows are located by stride rather than 4*n, because the target buffer may
                    // pad each row.
                    byte* ptr = (byte*)dataPtr + i * stride;

                    if (!grayscale && dims[2] == 3)
                    {
                        for (int j = 0; j < n; j++)
                        {
                            // Source pixel (i,j) starts at 3*(i*n+j). With n = 4, pixel (1,2)
                            // starts at 18, so R = data[18], G = data[19] and B = data[20]; B goes
                            // to byte 8 of the row, G to byte 9, R to byte 10, and alpha is set to
                            // 255.
                            ptr[4 * j + 0] = Clip8(data[3 * (i * n + j) + 2]);
                            ptr[4 * j + 1] = Clip8(data[3 * (i * n + j) + 1]);
                            ptr[4 * j + 2] = Clip8(data[3 * (i * n + j) + 0]);
                            ptr[4 * j + 3] = byte.MaxValue;
                        }
                    }
                    else if (!grayscale && dims[2] == 4)
                    {
                        for (int j = 0; j < n; j++)
                        {
                            // RGBA data does the same channel swap but copies alpha from the
                            // fourth source channel instead of forcing it opaque.
                            ptr[4 * j + 0] = Clip8(data[4 * (i * n + j) + 2]);
                            ptr[4 * j + 1] = Clip8(data[4 * (i * n + j) + 1]);
                            ptr[4 * j + 2] = Clip8(data[4 * (i * n + j) + 0]);
                            ptr[4 * j + 3] = Clip8(data[4 * (i * n + j) + 3]);
                        }
                    }
                    else
                        for (int j = 0; j < n; j++)
                        {
                            // Grey data has one value per pixel at i*n+j, copied into the blue,
                            // green and red bytes with full alpha.
                            byte v = Clip8(data[i * n + j]);
                            ptr[4 * j + 2] = v;
                            ptr[4 * j + 0] = v;
                            ptr[4 * j + 1] = v;
                            ptr[4 * j + 3] = byte.MaxValue;
                        }
                }
            }
        }

      
        #endregion
    }
}
