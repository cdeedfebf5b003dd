using System;
using System.IO;
using Quasar.Computations.Math;
using Quasar.TypeSystem;

namespace Quasar.Computations
{
    public static partial class CoreLibrary
    {
        /// <summary>
        /// An open binary file (fopen); releasing the last reference closes it.
        /// </summary>
        sealed class FileHandle : QObject
        {
            public readonly FileStream stream;

            public FileHandle(FileStream stream)
            {
                this.stream = stream;
            }

            public override void Dispose()
            {
                stream.Dispose();
                base.Dispose();
            }
        }

        /// <summary>
        /// Console output copied to a file (logoutput) until the last reference is released.
        /// </summary>
        sealed class LogOutputHandle : QObject
        {
            readonly ConsoleOutputWriter writer;

            public LogOutputHandle(string fileName)
            {
                writer = new ConsoleOutputWriter(new StreamWriter(fileName, false) { AutoFlush = true });
            }

            public override void Dispose()
            {
                writer.Dispose();
                base.Dispose();
            }
        }

        static FileHandle GetFileHandle(QValue handle, string function)
        {
            var file = handle.value as FileHandle;
            if (file == null)
                throw new ApplicationException(function + ": the first argument should be a file handle from fopen!");
            return file;
        }

        /// <summary>
        /// Opens a file with a C mode string: "r" reads, "w" creates or truncates, "a" appends,
        /// and "+" adds the other direction; "b" (binary) is accepted and implied.
        /// Example: fopen("data.raw", "rb").
        /// </summary>
        public static QValue fopen(QValue filename, QValue mode)
        {
            string m = ((string)mode.value ?? "r").Replace("b", string.Empty).Replace("t", string.Empty);
            bool update = m.Contains("+");
            FileMode fileMode;
            FileAccess access;
            switch (m.TrimEnd('+'))
            {
                case "r": fileMode = FileMode.Open; access = update ? FileAccess.ReadWrite : FileAccess.Read; break;
                case "w": fileMode = FileMode.Create; access = update ? FileAccess.ReadWrite : FileAccess.Write; break;
                case "a": fileMode = update ? FileMode.OpenOrCreate : FileMode.Append; access = update ? FileAccess.ReadWrite : FileAccess.Write; break;
                default: throw new ApplicationException("fopen: invalid mode '" + mode.value + "'!");
            }
            var stream = new FileStream((string)filename.value, fileMode, access, FileShare.Read);
            if (update && m.StartsWith("a"))
                stream.Seek(0, SeekOrigin.End);
            return new QValue(QValue.Types.QVT_UNTYPEDOBJECT, new FileHandle(stream));
        }

        /// <summary>
        /// Closes a file opened with fopen.
        /// </summary>
        public static QValue fclose(QValue handle)
        {
            GetFileHandle(handle, "fclose").Release();
            return QValue.Empty;
        }

        /// <summary>
        /// The current byte position in the file.
        /// </summary>
        public static QValue fgetpos(QValue handle)
        {
            return (QValue)GetFileHandle(handle, "fgetpos").stream.Position;
        }

        /// <summary>
        /// Moves to the given byte position in the file.
        /// </summary>
        public static QValue fsetpos(QValue handle, QValue position)
        {
            GetFileHandle(handle, "fsetpos").stream.Position = position.ToInt64();
            return QValue.Empty;
        }

        /// <summary>
        /// Reads a matrix of the given size (a vector of dimensions) from the file. The elements
        /// are stored as dataType ("float32", "float64", "int8" ... "int64", "uint8" ... "uint64",
        /// little endian, last dimension fastest) and are converted to the engine's scalar type.
        /// Throws when the file ends before the matrix is complete.
        /// </summary>
        public static QValue fread(QValue handle, QValue size, QValue dataType)
        {
            FileHandle file = GetFileHandle(handle, "fread");
            var sizeMatrix = (Matrix)size;
            var dims = new int[sizeMatrix.numel];
            long count = 1;
            for (int i = 0; i < dims.Length; i++)
                count *= dims[i] = (int)sizeMatrix[i];

            Type type;
            switch ((string)dataType.value)
            {
                case "float32": type = typeof(float); break;
                case "float64": type = typeof(double); break;
                case "int8": type = typeof(sbyte); break;
                case "int16": type = typeof(short); break;
                case "int32": type = typeof(int); break;
                case "int64": type = typeof(long); break;
                case "uint8": type = typeof(byte); break;
                case "uint16": type = typeof(ushort); break;
                case "uint32": type = typeof(uint); break;
                case "uint64": type = typeof(ulong); break;
                default: throw new ApplicationException("fread: unknown data type '" + dataType.value + "'!");
            }

            int elemSize = System.Runtime.InteropServices.Marshal.SizeOf(type);
            var bytes = new byte[count * elemSize];
            int read = 0, n;
            while (read < bytes.Length && (n = file.stream.Read(bytes, read, bytes.Length - read)) > 0)
                read += n;
            if (read < bytes.Length)
                throw new ApplicationException(string.Format("fread: the file ends after {0} of {1} bytes!", read, bytes.Length));

            Array raw = Array.CreateInstance(type, count);
            Buffer.BlockCopy(bytes, 0, raw, 0, bytes.Length);
            Type scalar = ComputationEngine.TypeEnvironment.ScalarType == ScalarTypes.Single ? typeof(float) : typeof(double);
            return (QValue)ComputationEngine.MatrixFactory.New(AllocationFlags.None, GenericTypes.Cast(raw, scalar), dims);
        }

        /// <summary>
        /// Copies everything written to the output console to the given file (which is
        /// overwritten) until the returned object is released.
        /// </summary>
        public static QValue logoutput(QValue filename)
        {
            return new QValue(QValue.Types.QVT_UNTYPEDOBJECT, new LogOutputHandle((string)filename.value));
        }
    }
}
