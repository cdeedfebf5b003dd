/*
 * Declares query property argument types, a base class and a generic holder that converts
 * implicitly to its value, and UnifiedPtr, an immutable pointer into an allocator's memory chunk
 * made of chunk, allocator, offset and allocator data. Pointer arithmetic yields new values rather
 * than changing one, and freeing hands the pointer back to its allocator.
 */
using System;
using System.Linq;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Represents base class for all property arguments when doing a query (<see cref="IHyPipelineStage.Query"/>).
    /// </summary>
    public class QueryPropertyArgs
        {
        }

    /// <summary>
    /// Holds a property value.
    /// </summary>
    /// <typeparam name="T">Property type to hold.</typeparam>
    public class PropertyVal<T> : QueryPropertyArgs
        {
        public T val;

        public PropertyVal() { }
        public PropertyVal(T val) { this.val = val; }

        public static implicit operator T(PropertyVal<T> a)
            {
            return a.val;
            }

        public override string ToString()
            {
            return val.ToString();
            }
        }

    /// <summary>
    /// Struct that holds an pointer from an unmanaged memory manager pool.
    /// </summary>
    public struct UnifiedPtr
    {
        public readonly IMemChunk chunk;
        public readonly IAllocator allocator;

        public readonly object memoryMgrData;

        public readonly long offset;

        public UnifiedPtr(IAllocator mgr, IMemChunk chunk)
        {
            this.allocator = mgr;
            this.chunk = chunk;

            this.offset = 0;
            this.memoryMgrData = null;
        }

        public UnifiedPtr(IAllocator mgr, IMemChunk chunk, long offset)
        {
            this.allocator = mgr;
            this.chunk = chunk;

            this.offset = offset;
            this.memoryMgrData = null;
        }

        public UnifiedPtr(IAllocator mgr, IMemChunk chunk, long offset, Object data)
        {
            this.allocator = mgr;
            this.chunk = chunk;

            this.offset = offset;
            this.memoryMgrData = data;
        }

        /// <summary>
        /// A pointer counts as null by its chunk alone, whatever allocator or offset it carries.
        /// </summary>
        public bool IsNull { get { return chunk == null; } }

        /// <summary>
        /// Shifts the offset but sets memoryMgrData to null; Add carries allocator data along
        /// instead, e.g. Add(16, d) moves offset 8 to 24 with data d.
        /// </summary>
        public static UnifiedPtr operator +(UnifiedPtr p, long delta)
        {
            return new UnifiedPtr(p.allocator, p.chunk, p.offset + delta);
        }

        public UnifiedPtr Add(long delta, object newData)
        {
            return new UnifiedPtr(allocator, chunk, offset + delta, newData);
        }

        public static UnifiedPtr Null
        {
            get { return new UnifiedPtr((IAllocator)null, null, 0, null); }
        }

        #region Object Members

        /// <summary>
        /// Equality and the hash compare chunk, allocator and offset only, so two pointers that
        /// differ just in memoryMgrData are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is UnifiedPtr))
                return false;

            return
                ((UnifiedPtr)obj).chunk == this.chunk
                && ((UnifiedPtr)obj).allocator == this.allocator
                && ((UnifiedPtr)obj).offset == this.offset;
        }

        public override int GetHashCode()
        {
            return (chunk == null ? 0 : chunk.GetHashCode()) ^ (allocator == null ? 0 : allocator.GetHashCode()) ^ offset.GetHashCode();
        }

        #endregion

        /// <summary>
        /// Passes this pointer back to its allocator, so the allocator field must be set.
        /// </summary>
        internal void Free()
        {
            allocator.Free(this);
        }
    }
}
