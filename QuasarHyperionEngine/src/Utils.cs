using System;
using System.Collections.Generic;
using System.IO;
using Quasar.Computations.CPU;
using Quasar.Computations.Math;
using Quasar.TypeSystem;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Small helpers of the Hyperion engine: alignment, checked size conversions, products of
    /// dimensions and safe disposal.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Rounds offset up to the next multiple of alignment (e.g. 13 aligned to 8 gives 16);
        /// an alignment of 0 or 1 leaves the offset as it is.
        /// </summary>
        public static int AlignOffset(int offset, int alignment)
        {
            if (alignment <= 1)
                return offset;
            return (offset + alignment - 1) / alignment * alignment;
        }

        public static long AlignOffset(long offset, long alignment)
        {
            if (alignment <= 1)
                return offset;
            return (offset + alignment - 1) / alignment * alignment;
        }

        /// <summary>
        /// Converts a size to int, throwing OverflowException when it does not fit.
        /// </summary>
        public static int ConvertLongToInt(long value)
        {
            return checked((int)value);
        }

        public static uint ConvertLongToUint(long value)
        {
            return checked((uint)value);
        }

        /// <summary>
        /// Product of the dimensions (the number of elements); 1 for no dimensions.
        /// </summary>
        public static int Product(this int[] dims)
        {
            int result = 1;
            foreach (int d in dims)
                result = checked(result * d);
            return result;
        }

        /// <summary>
        /// Adds every item to the set; true when at least one of them was not yet in it.
        /// </summary>
        public static bool AddRange<T>(this HashSet<T> set, IEnumerable<T> items)
        {
            bool added = false;
            foreach (T item in items)
                added |= set.Add(item);
            return added;
        }

        /// <summary>
        /// Dequeues the first item of a queue that other threads use as well; false when the
        /// queue is empty.
        /// </summary>
        public static bool TryDequeue<T>(Queue<T> queue, out T item)
        {
            lock (queue)
            {
                if (queue.Count == 0)
                {
                    item = default(T);
                    return false;
                }
                item = queue.Dequeue();
                return true;
            }
        }

        /// <summary>
        /// Disposes obj when it is set and clears the reference.
        /// </summary>
        public static void DisposeSafe<T>(ref T obj) where T : class, IDisposable
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = null;
            }
        }

        /// <summary>
        /// Decompresses an LZMA resource into outStream; with addZeroTerminator a zero byte is
        /// appended (for modules that are loaded as text).
        /// </summary>
        public static void DecompressData(Stream inStream, Stream outStream, bool addZeroTerminator)
        {
            CpuMgr.DecompressData(inStream, outStream);
            if (addZeroTerminator)
                outStream.WriteByte(0);
        }

        /// <summary>
        /// Element type by which a value of the given type is stored in device memory.
        /// </summary>
        public static MatrixElemTypeId GetInternalDataType(QTypeInfo type, TypeEnvironment typeEnvironment)
        {
            return Matrix.DecodeTypeId(type.GetRawType(typeEnvironment));
        }
    }
}
