/*
 * Converts between TIFF files and the runtime's matrix and object values, using LibTiff for file
 * access and the computation engine stored by run for allocating matrices, so run has to be called
 * before tiffread or tiffwrite. tiffread resolves the file, reads the tags and dimensions of the
 * first directory, and then decodes each chosen slice row by row into a float matrix. The result
 * object holds every tag under its lowercased name, plus `slices` and `data`. tiffwrite takes that
 * shape of object (or a bare matrix), copies matching keys back into TIFF tags on every page, and
 * encodes each slice row by row. ToQValue and FromQValue convert tag values in each direction.
 */
using System;
using System.ComponentModel;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using Quasar;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace TIFFIO
{
    public static class TIFFIO
    {
        /// <summary>
        /// Engine shared by every call; it supplies MatrixFactory, TypeEnvironment and FltType when
        /// matrices are created.
        /// </summary>
        private static IComputationEngine ce;
        private static IEvaluationStack es;

        /// <summary>
        /// Stores the engine and evaluation stack in the static fields; it must run before either
        /// reader or writer touches ce.
        /// </summary>
        public static void run(IComputationEngine ce, IEvaluationStack es)
        {
            TIFFIO.ce = ce;
            TIFFIO.es = es;
        }

        public static void main(QValue args)
        {
        }

        public static void cleanup()
        {
        }

        [Category("File system")]
        [Description("Function: tiffread\nReads a TIFF file. By default, all slices are read. The function supports special bit depths, such as 16-bit tiff.\n\n: function y = tiffread(filename)\n: function y = tiffread(filename, slice_range)\n\nParameters:\nfilename - the TIFF file to read\nslice_range - selects a ranges of slices to be loaded from the TIFF file\n\nReturns:\nan object with properties `data` (in case of single-slice TIFF files) and `slices` (in case of multi-slice TIFF files).Slices is a cell vector for which every element is an image.\n\nExample: \nimport \"TIFFIO.dll\"A = tiffread(\"image.tif\")\nprint numel(A.slices)\nimshow(A.slices[0])\n")]
        public static QValue tiffread(QValue fileName)
        {
            // SliceIndexAll makes the two-argument overload read every directory in the file.
            return tiffread(fileName, QValue.SliceIndexAll);
        }

        /// <summary>
        /// Returns the result object itself rather than pushing it on the evaluation stack.
        /// Dimensions and bit depth come from the first directory and are used for every requested
        /// slice.
        /// </summary>
        public static QValue tiffread(QValue fileName, QValue sliceRange)
        {
            int[] indexes = null;

            // Only string values are accepted; numbers or matrices are rejected before any file
            // access.
            if (fileName.type != QValue.Types.QVT_STRING)
                throw new ArgumentException("(tiffread) Argument 'filename' should be a string!");

            string searchDirs = string.Empty;
            string f = fileName.ToString();
            // f is passed by reference and becomes the located path; searchDirs collects the
            // directories searched, which are only used in the error message.
            if (!RuntimeSystem.LocateFile(ref f, ref searchDirs))
            {
                throw new ApplicationException(string.Format("(tiffread) error while loading bitmap: cannot find file '{0}', despite my efforts by looking in the following dirs:\n{1}!", System.IO.Path.GetFileName(f), searchDirs));
            }

            // open the file
            using (Tiff image = Tiff.Open(f, "r"))
            {
                // Checks for the null that Tiff.Open returns when the file cannot be opened.
                if (image == null)
                    throw new InvalidOperationException(string.Format("Could not open TIFF file '{0}'!", f));

                // get relevant properties
                int width = image.GetFieldDefaulted(TiffTag.IMAGEWIDTH)[0].ToInt();
                int height = image.GetFieldDefaulted(TiffTag.IMAGELENGTH)[0].ToInt();
                int depth = image.GetFieldDefaulted(TiffTag.IMAGEDEPTH)[0].ToInt();
                int bitsPerSample = image.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt();
                int channels = image.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt();

                // Widening to long catches products that overflow int, e.g. 50000 x 50000 x 1 =
                // 2.5e9, which would overflow the slice allocation size.
                if (width <= 0 || height <= 0 || channels <= 0 || (long)width * height * channels > int.MaxValue)
                    throw new InvalidOperationException(string.Format("Invalid TIFF image dimensions ({0}x{1}x{2})!", height, width, channels));

                // define struct to be returned
                QObject result = new QObject();
                // Each TIFF directory counts as one slice, so a 3-page file gives slices = 3 and
                // valid indexes 0..2.
                int slices = image.NumberOfDirectories();

                // last but not least we need to figure out which slice indexes to actually read
                switch (sliceRange.type)
                {
                    // A scalar selects one slice; its index is range checked right away.
                    case QValue.Types.QVT_SCALAR:
                        indexes = new int[] { sliceRange.ToInt() };
                        if (indexes[0] < 0 || !(indexes[0] < slices))
                            throw new ArgumentException(string.Format("(tiffread) slice index must be between 0 and {0} (I got {1})!", slices - 1, indexes[0]));
                        break;
                    // A vector is cast to int and every entry is checked; duplicates are allowed
                    // and read the same directory again.
                    case QValue.Types.QVT_MATRIX:
                        Matrix rangeMtx = (Matrix)sliceRange.value;
                        if (rangeMtx.numdims != 1)
                            throw new ArgumentException("tiffread) slice index must be either a vector or a scalar!");
                        indexes = (int[])GenericTypes.Cast(rangeMtx.raw, typeof(int));
                        foreach (int idx in indexes)
                        {
                            if (idx < 0 || !(idx < slices))
                                throw new ArgumentException(string.Format("(tiffread) slice index must be between 0 and {0} (I got {1})!", slices - 1, idx));
                        }
                        break;
                    case QValue.Types.QVT_VOID:
                        // For SliceIndexAll every directory is listed in order, e.g. 3 directories
                        // give {0, 1, 2}.
                        if (sliceRange.Equals((object)QValue.SliceIndexAll))
                        {
                            if (slices == 1)
                                indexes = new int[] { 0 };
                            else
                                indexes = Enumerable.ToArray(Enumerable.Range(0, slices));
                        }
                        break;
                    default:
                        throw new ArgumentException("tiffread) slice index must be either a vector or a scalar!");
                }

                // Walks every TiffTag name and stores the first value of each defaulted field
                // under its lowercased name (BITSPERSAMPLE becomes "bitspersample"). This runs
                // before SetDirectory, so the tags describe the first directory. tiffwrite looks
                // up the same lowercased keys, so the fields can be written back.
                foreach (string field in Enum.GetNames(typeof(TiffTag)))
                {
                    TiffTag tag = (TiffTag)Enum.Parse(typeof(TiffTag), field);
                    // Tags for which GetFieldDefaulted yields null are left out of the result.
                    if (tag != TiffTag.IGNORE && image.GetFieldDefaulted(tag) != null)
                    {
                        result[field.ToLower()] = ToQValue(image.GetFieldDefaulted(tag)[0]);
                    }
                }

                // Creates a 1 x n matrix whose elements are matrices, one per requested index; it
                // is stored as "slices" before being filled.
                Matrix slicesAry = ce.MatrixFactory.New(AllocationFlags.None, GenericTypes.NewArray(ce.TypeEnvironment.matrixType, indexes.Length), new ElemMaxDims(3), new int[] { 1, indexes.Length });
                result["slices"] = (QValue)slicesAry;

                for (int sliceNo = 0; sliceNo < indexes.Length; sliceNo++)
                {
                    // choose current slice
                    image.SetDirectory((short)indexes[sliceNo]);

                    // create a slice
                    if (image.GetField(TiffTag.ROWSPERSTRIP) == null)
                    {
                        // When no strip size is set, one strip spanning all rows is assumed so
                        // that scanline reading works.
                        image.SetField(TiffTag.ROWSPERSTRIP, height);
                    }

                    // Each slice holds float samples laid out as height x width x channels,
                    // whatever the bit depth in the file.
                    Matrix slice = ce.MatrixFactory.Alloc(AllocationFlags.None, ce.FltType, height, width, channels);
                    slice.BeginWrite();

                    if (sliceNo == 0)
                    {
                        // The first requested slice is also exposed as "data", which covers
                        // single-page files.
                        result["data"] = (QValue)slice;
                    }

                    slicesAry.SetAt(sliceNo, (QValue)slice);

                    int index = 0;
                    byte[] buf = new byte[image.ScanlineSize()];

                    ushort[] u16Buf = null;
                    uint[] u32Buf = null;

                    // The codec is checked for each directory, because every page can use its own
                    // compression.
                    Compression compression = (Compression)image.GetFieldDefaulted(TiffTag.COMPRESSION)[0].Value;
                    if (compression != Compression.NONE && !image.IsCodecConfigured(compression))
                    {
                        throw new InvalidOperationException(string.Format("The TIFF compression '{0}' is currently not supported!", compression.ToString()));
                    }

                    // Typed buffers let one scanline of bytes be reinterpreted as 16- or 32-bit
                    // samples; 8-bit data is converted straight from buf.
                    switch (bitsPerSample)
                    {
                        case 16:
                            u16Buf = new ushort[buf.Length / 2];
                            break;
                        case 32:
                            u32Buf = new uint[buf.Length / 4];
                            break;
                    }

                    // Counts the samples per scanline, e.g. 512 wide, 1 channel, 16-bit gives a
                    // 1024-byte buffer and 512 samples.
                    int samplesPerLine = bitsPerSample == 16 ? u16Buf.Length : (bitsPerSample == 32 ? u32Buf.Length : buf.Length);
                    // Rejects a directory whose scanlines hold more samples than the slice
                    // allocated from the first directory's dimensions, e.g. 600 samples x 100 rows
                    // > 100 x 512 x 1.
                    if ((long)samplesPerLine * height > (long)height * width * channels)
                    {
                        throw new InvalidOperationException(string.Format("The dimensions of slice {0} do not match the TIFF image dimensions!", indexes[sliceNo]));
                    }

                    // Rows are decoded in order and index advances by one row of samples, so the
                    // samples land in slice.raw in the same order as in the file.
                    for (int i = 0; i < height; i++)
                    {
                        image.ReadScanline(buf, i);
                        switch (bitsPerSample)
                        {
                            case 8:
                                GenericTypes.Convert(buf, 0, slice.raw, index, buf.Length);
                                index += buf.Length;
                                break;
                            case 16:
                                // BlockCopy reinterprets the raw bytes as ushort values in machine
                                // byte order before they are converted to float.
                                Buffer.BlockCopy(buf, 0, u16Buf, 0, buf.Length);
                                GenericTypes.Convert(u16Buf, 0, slice.raw, index, u16Buf.Length);
                                index += u16Buf.Length;
                                break;
                            case 32:
                                Buffer.BlockCopy(buf, 0, u32Buf, 0, buf.Length);
                                GenericTypes.Convert(u32Buf, 0, slice.raw, index, u32Buf.Length);
                                index += u32Buf.Length;
                                break;
                            default:
                                // Bit depths other than 8, 16 and 32 fail on the first row; height
                                // is at least 1 after the dimension check.
                                throw new InvalidOperationException(string.Format("The number of bits/sample {0} is not supported!", bitsPerSample));
                        }
                    }

                    // Drops the local reference from Alloc once the slice has been stored in
                    // slicesAry, and in "data" for the first slice.
                    CoreLibrary.Release(slice);
                }
                CoreLibrary.Release(slicesAry);

                return (QValue)result;
            }
        }

        /// <summary>
        /// Accepts either an object shaped like tiffread's result or a bare matrix. Every key
        /// matching a TIFF tag name is written on every page. Missing width, height, channels and
        /// bit depth come from the matrix dimensions, or 8 bits by default.
        /// </summary>
        [QObject.MemberVisible]
        [Category("File system")]
        [Description("Function: tiffwrite\nCreates a TIFF file and writes data to it.\n\n: function y = tiffwrite(filename, data)\n\nParameters:\nfilename - the TIFF file to write\ndata - an object (as returned by `tiffread`), with a `data` or `slices` field. Note that additional parameters, such as `bits_per_sample` may need to be set.\n\nExample: \nimport \"TIFFIO.dll\"im = imread(\"image.tif\")s = vec[mat](size(im, 2))for i = 0..size(im, 2) - 1    s[i] = im[:,:, i]endtiffwrite(\"image_slices.tif\",{slices:=s, bitspersample:=8})")]
        public static void tiffwrite(string fileName, QValue qValue)
        {
            QObject value;
            switch (qValue.type)
            {
                // Takes a reference to the caller's object so that the Release in the outer
                // finally is balanced.
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    value = (QObject)qValue.value;
                    value.Addref();
                    break;
                case QValue.Types.QVT_MATRIX:
                    // A bare matrix is wrapped into a new object under "data", so the code below
                    // handles one shape only.
                    value = new QObject();
                    value["data"] = qValue;
                    break;
                default:
                    throw new ArgumentException("(tiffwrite) Matrix or object expected as second argument!");
            }

            try
            {
                // open the file
                using (Tiff image = Tiff.Open(fileName, "w"))
                {
                    if (image == null)
                        throw new InvalidOperationException(string.Format("Could not open TIFF file '{0}'!", fileName));

                    QValue slicesVal = default(QValue);
                    Matrix slices = null;
                    // "slices" takes precedence over "data"; the extra reference is dropped in the
                    // inner finally.
                    if (value.TryGetValue("slices", out slicesVal))
                    {
                        slices = (Matrix)slicesVal.value;
                        slices.Addref();
                    }

                    QValue imgVal = default(QValue);
                    Matrix imageMtx = null;
                    if (value.TryGetValue("data", out imgVal))
                    {
                        imageMtx = (Matrix)imgVal.value;
                    }

                    try
                    {
                        if (slices == null)
                        {
                            // Without "slices", the single "data" matrix is wrapped in a 1x1
                            // matrix of matrices. The Addref accounts for the reference this
                            // wrapper holds.
                            Array sliceAry = Array.CreateInstance(imageMtx.GetType(), 1);
                            sliceAry.SetValue(imageMtx, 0);
                            imageMtx.Addref();
                            slices = ce.MatrixFactory.New(AllocationFlags.None, sliceAry, new int[] { 1, 1 });
                        }

                        for (int frameIdx = 0; frameIdx < slices.numel; frameIdx++)
                        {
                            int index = 0;
                            ushort[] u16Buf = null;
                            uint[] u32Buf = null;

                            // For pages after the first, the previous directory is finished, a new
                            // one is created and made current before its tags are set.
                            if (frameIdx != 0)
                            {
                                image.WriteDirectory();
                                image.CreateDirectory();
                                image.SetDirectory((short)frameIdx);
                            }

                            // set the attributes, if present (on every page)
                            QValue val = default(QValue);
                            // Object keys are matched against lowercased tag names, and each value
                            // is converted to the type of that tag's default value.
                            foreach (string field in Enum.GetNames(typeof(TiffTag)))
                            {
                                TiffTag tag = (TiffTag)Enum.Parse(typeof(TiffTag), field);
                                if (tag != TiffTag.IGNORE && value.TryGetValue(field.ToLower(), out val))
                                {
                                    image.SetField(tag, FromQValue(val, image.GetFieldDefaulted(tag)[0]));
                                }
                            }

                            Compression compression = (Compression)image.GetFieldDefaulted(TiffTag.COMPRESSION)[0].Value;
                            if (compression != Compression.NONE && !image.IsCodecConfigured(compression))
                            {
                                throw new InvalidOperationException(string.Format("The TIFF compression '{0}' is currently not supported!", compression.ToString()));
                            }

                            imageMtx = (Matrix)slices.GetAt(frameIdx);

                            // Set the general properties
                            int width = GetOrSetValue(image, TiffTag.IMAGEWIDTH, () => imageMtx.dim2);
                            int height = GetOrSetValue(image, TiffTag.IMAGELENGTH, () => imageMtx.dim1);
                            int channels = GetOrSetValue(image, TiffTag.SAMPLESPERPIXEL, () => imageMtx.dim3);
                            int bitsPerSample = GetOrSetValue(image, TiffTag.BITSPERSAMPLE, () => 8);

                            // Contiguous planar layout keeps the samples of each pixel together,
                            // the same order in which tiffread fills slice.raw.
                            image.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                            if (slices.numel > 0)
                            {
                                // Each written page is marked as a page of a multi-page file.
                                image.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                            }

                            image.CheckpointDirectory();
                            // Sized after the tags are set, so ScanlineSize reflects width,
                            // channels and bit depth, e.g. 640 wide x 3 channels x 16-bit = 3840
                            // bytes.
                            byte[] buf = new byte[image.ScanlineSize()];

                            // A mismatch between the tags (possibly taken from the object) and
                            // this slice's matrix aborts the write.
                            if (!(imageMtx.dim1 == height && imageMtx.dim2 == width) || !(imageMtx.dim3 == channels))
                            {
                                throw new InvalidOperationException(string.Format("Matrix dimensions for slice {0} are incorrect (expected: {1}x{2}x{3}, got: {4}x{5}x{6})!", frameIdx, height, width, channels, imageMtx.dim1, imageMtx.dim2, imageMtx.dim3));
                            }

                            switch (bitsPerSample)
                            {
                                case 16:
                                    u16Buf = new ushort[buf.Length / 2];
                                    break;
                                case 32:
                                    u32Buf = new uint[buf.Length / 4];
                                    break;
                            }

                            for (int i = 0; i < height; i++)
                            {
                                // Write the information to the file
                                switch (bitsPerSample)
                                {
                                    case 8:
                                        // Each row converts buf.Length samples from the matrix,
                                        // starting at index, into the output buffer; for 16 and 32
                                        // bits BlockCopy then turns the typed samples into bytes.
                                        GenericTypes.Convert(imageMtx.raw, index, buf, 0, buf.Length);
                                        index += buf.Length;
                                        break;
                                    case 16:
                                        GenericTypes.Convert(imageMtx.raw, index, u16Buf, 0, u16Buf.Length);
                                        Buffer.BlockCopy(u16Buf, 0, buf, 0, buf.Length);
                                        index += u16Buf.Length;
                                        break;
                                    case 32:
                                        GenericTypes.Convert(imageMtx.raw, index, u32Buf, 0, u32Buf.Length);
                                        Buffer.BlockCopy(u32Buf, 0, buf, 0, buf.Length);
                                        index += u32Buf.Length;
                                        break;
                                    default:
                                        throw new InvalidOperationException(string.Format("The number of bits/sample {0} is not supported!", bitsPerSample));
                                }

                                image.WriteScanline(buf, i);
                            }

                            imageMtx.Release();
                        }
                    }
                    finally
                    {
                        // Releases the reference taken at Addref or created by the 1x1 wrapper,
                        // even when writing throws.
                        if (slices != null)
                        {
                            slices.Release();
                        }
                    }
                }
            }
            finally
            {
                // Balances the Addref, or the creation of the wrapper object, on every exit path.
                value.Release();
            }
        }

        /// <summary>
        /// Returns the tag's value if it is set; otherwise it evaluates defaultFunc, writes the
        /// result to the tag and returns it. An IMAGELENGTH of 0 counts as unset, so a height of 0
        /// is replaced by the matrix's row count.
        /// </summary>
        private static int GetOrSetValue(Tiff image, TiffTag tag, Func<int> defaultFunc)
        {
            FieldValue[] fieldValue = image.GetField(tag);
            if (fieldValue == null || fieldValue.Length == 0 || (tag == TiffTag.IMAGELENGTH && fieldValue[0].ToInt() == 0))
            {
                // the value is not set, so we need to write it.
                int value = defaultFunc.Invoke();
                image.SetField(tag, value);

                return value;
            }
            else
            {
                return fieldValue[0].ToInt();
            }
        }

        /// <summary>
        /// Compression becomes its enum name so that FromQValue can parse it back. Other enums,
        /// whose type code is their underlying integer type, become numbers. Integers and floats
        /// become doubles, strings stay strings, and anything else (bytes, arrays) becomes
        /// QObject.Null.
        /// </summary>
        private static QValue ToQValue(FieldValue fieldValue)
        {
            TypeCode typecode = Type.GetTypeCode(fieldValue.Value.GetType());

            if (fieldValue.Value is Compression)
            {
                return new QValue(((Compression)fieldValue.Value).ToString());
            }
            else
            {
                switch (typecode)
                {
                    case TypeCode.Int16:
                    case TypeCode.Int32:
                    case TypeCode.Int64:
                    case TypeCode.UInt16:
                    case TypeCode.UInt32:
                    case TypeCode.UInt64:
                        return new QValue((double)fieldValue.ToInt());
                    case TypeCode.Double:
                    case TypeCode.Single:
                        return new QValue(fieldValue.ToDouble());
                    case TypeCode.String:
                        return new QValue(fieldValue.ToString());
                    default:
                        return QObject.Null;
                }
            }
        }

        /// <summary>
        /// The target type comes from the tag's default value, so a double 16 from the object
        /// becomes whatever integer type that tag defaults to. A Compression value has to be a name
        /// string that Enum.Parse accepts. Unhandled types yield null.
        /// </summary>
        private static object FromQValue(QValue qv, FieldValue defaultValue)
        {
            Type type = defaultValue.Value.GetType();
            TypeCode typecode = Type.GetTypeCode(type);

            if (defaultValue.Value is Compression)
            {
                return Enum.Parse(typeof(Compression), (string)qv.value);
            }
            else
            {
                switch (typecode)
                {
                    case TypeCode.Int16:
                    case TypeCode.Int32:
                    case TypeCode.Int64:
                    case TypeCode.UInt16:
                    case TypeCode.UInt32:
                    case TypeCode.UInt64:
                        return Convert.ChangeType(qv.value, type);
                    case TypeCode.Double:
                    case TypeCode.Single:
                        return Convert.ChangeType(qv.value, type);
                    case TypeCode.String:
                        return (string)qv.value;
                    default:
                        return null;
                }
            }
        }
    }
}
