using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Quasar.Computations.Math;

namespace Quasar.Computations
{
    public static partial class CoreLibrary
    {
        /// <summary>
        /// Function: save
        ///
        /// Saves a value (scalar, complex scalar, string, matrix, complex matrix, cell matrix or
        /// object) to a Quasar data file (.qd), which <load> reads back.
        ///
        /// Usage:
        /// : function [] = save(filename, x)
        /// </summary>
        [Category("File system")]
        [Description(@"Function: save

Saves a value (scalar, complex scalar, string, matrix, complex matrix, cell matrix or
object) to a Quasar data file (.qd), which <load> reads back.

Usage:
: function [] = save(filename, x)
")]
        public static QValue save(QValue filename, QValue value)
        {
            if (filename.type != QValue.Types.QVT_STRING)
                throw new ArgumentException("save: first argument (filename) should be a string!");
            string file = (string)filename.value;
            AdjustSavingDirectory(ref file);
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes(DATA_HEADER_STRING_V2));
                WriteDataValue(writer, value);
            }
            return QValue.Empty;
        }

        /// <summary>
        /// Function: load
        ///
        /// Loads a value saved with <save> from a Quasar data file (.qd).
        ///
        /// Usage:
        /// : function x = load(filename)
        /// </summary>
        [Category("File system")]
        [Description(@"Function: load

Loads a value saved with <save> from a Quasar data file (.qd).

Usage:
: function x = load(filename)
")]
        public static QValue load(QValue filename)
        {
            if (filename.type != QValue.Types.QVT_STRING)
                throw new ArgumentException("load: first argument (filename) should be a string!");
            string file = (string)filename.value;
            LocateFileService(ref file, "load");
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            using (var reader = new BinaryReader(stream))
            {
                string header = Encoding.ASCII.GetString(reader.ReadBytes(DATA_HEADER_STRING_V2.Length));
                if (header == DATA_HEADER_STRING)
                    throw new InvalidDataException(string.Format("load: '{0}' uses the first Quasar data format, which this version does not read!", file));
                if (header != DATA_HEADER_STRING_V2)
                    throw new InvalidDataException(string.Format("load: '{0}' is not a Quasar data file!", file));
                return ReadDataValue(reader);
            }
        }

        /// <summary>
        /// Writes a value as its type tag followed by its contents; arrays as element type,
        /// dimensions and the raw elements (cells recursively).
        /// </summary>
        private static void WriteDataValue(BinaryWriter writer, QValue value)
        {
            writer.Write((int)value.type);
            switch (value.type)
            {
                case QValue.Types.QVT_VOID:
                    break;
                case QValue.Types.QVT_SCALAR:
                    writer.Write(Convert.ToDouble(value.value));
                    break;
                case QValue.Types.QVT_COMPLEXSCALAR:
                    var c = value.value is FltComplex ? (Complex)(FltComplex)value.value : (Complex)value.value;
                    writer.Write(c.re);
                    writer.Write(c.im);
                    break;
                case QValue.Types.QVT_STRING:
                    writer.Write((string)value.value);
                    break;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    var m = (Matrix)value.value;
                    WriteDataArray(writer, m.elemType, m.dims, m.raw);
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    var cm = (ComplexMatrix)value.value;
                    WriteDataArray(writer, cm.elemType, cm.dims, cm.raw);
                    break;
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    writer.Flush();
                    new AltSerialize.AltSerializer(writer.BaseStream).Serialize(value.value);
                    break;
                default:
                    throw new NotSupportedException(string.Format("save: values of type {0} cannot be saved!", value.TypeName));
            }
        }

        private static void WriteDataArray(BinaryWriter writer, Type elemType, int[] dims, Array elems)
        {
            writer.Write(elemType.FullName);
            writer.Write(dims.Length);
            foreach (int d in dims)
                writer.Write(d);
            if (elemType == typeof(QValue))
            {
                foreach (QValue item in elems)
                    WriteDataValue(writer, item);
                return;
            }
            var bytes = new byte[elems.Length * Marshal.SizeOf(elemType)];
            var handle = GCHandle.Alloc(elems, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(handle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
            }
            finally
            {
                handle.Free();
            }
            writer.Write(bytes);
        }

        private static QValue ReadDataValue(BinaryReader reader)
        {
            var type = (QValue.Types)reader.ReadInt32();
            switch (type)
            {
                case QValue.Types.QVT_VOID:
                    return QValue.Empty;
                case QValue.Types.QVT_SCALAR:
                    return new QValue(reader.ReadDouble());
                case QValue.Types.QVT_COMPLEXSCALAR:
                    double re = reader.ReadDouble();
                    return new QValue(new Complex(re, reader.ReadDouble()));
                case QValue.Types.QVT_STRING:
                    return new QValue(reader.ReadString());
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                    int[] dims;
                    Array elems = ReadDataArray(reader, out dims);
                    if (type == QValue.Types.QVT_COMPLEXMATRIX)
                        return (QValue)Factory.Complex(AllocationFlags.None, elems, dims);
                    return (QValue)Factory.New(AllocationFlags.None, elems, dims);
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    return new QValue((QObject)new AltSerialize.AltSerializer(reader.BaseStream).Deserialize(typeof(QObject)));
                default:
                    throw new InvalidDataException(string.Format("load: unknown value type {0} in the data file!", (int)type));
            }
        }

        private static Array ReadDataArray(BinaryReader reader, out int[] dims)
        {
            string typeName = reader.ReadString();
            Type elemType = typeof(CoreLibrary).Assembly.GetType(typeName) ?? Type.GetType(typeName, true);
            dims = new int[reader.ReadInt32()];
            long numel = 1;
            for (int i = 0; i < dims.Length; i++)
                numel *= dims[i] = reader.ReadInt32();
            Array elems = Array.CreateInstance(elemType, numel);
            if (elemType == typeof(QValue))
            {
                for (long i = 0; i < numel; i++)
                    elems.SetValue(ReadDataValue(reader), i);
                return elems;
            }
            byte[] bytes = reader.ReadBytes((int)(numel * Marshal.SizeOf(elemType)));
            var handle = GCHandle.Alloc(elems, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(bytes, 0, handle.AddrOfPinnedObject(), bytes.Length);
            }
            finally
            {
                handle.Free();
            }
            return elems;
        }
    }
}
