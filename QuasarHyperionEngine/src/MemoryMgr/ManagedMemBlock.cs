/*
 * Wraps a managed object as a memory chunk whose address can be taken while the object is pinned.
 * Lock and Unlock keep a count: the first Lock pins the object with a GCHandle, and the matching
 * last Unlock releases it. GetPointer needs the block to be locked.
 */
using System.Runtime.InteropServices;
using Quasar.Computations;
using Quasar.Computations.Runtime;

namespace Quasar.HyperionEngine.MemoryMgr
{
    /// <summary>
    /// Class fulfilling the role of a plain old C# (host) array.
    /// </summary>
    internal sealed class ManagedMemBlock : IMemChunk
    {
        public object obj;
        public IPinnableObject owner;
        private GCHandle pinningHandle;
        /// <summary>
        /// Byte size, or -1 when the block was built with the two-argument constructor and the size
        /// is unknown.
        /// </summary>
        public long bytes;

        private int lockCount;

        public ManagedMemBlock(object obj, IPinnableObject owner)
            : this(obj, owner, -1)
        {
        }

        public ManagedMemBlock(object obj, IPinnableObject owner, long bytes)
        {
            this.obj = obj;
            this.owner = owner;
            this.bytes = bytes;
        }

        public bool IsLocked()
        {
            // Reads the handle, not lockCount, so it is true exactly between the first Lock and
            // the last Unlock.
            return pinningHandle.IsAllocated;
        }

        public void Lock()
        {
            if (lockCount++ == 0)
            {
                pinningHandle = GCHandle.Alloc(obj, GCHandleType.Pinned);
            }
        }

        public void Unlock()
        {
            if (--lockCount == 0)
            {
                pinningHandle.Free();
            }
        }


        public System.IntPtr GetPointer()
        {
            return pinningHandle.AddrOfPinnedObject();
        }

        public System.IntPtr GetPointer(long offset)
        {
            // The offset is converted to int before it is added to the pinned address.
            return System.IntPtr.Add(GetPointer(), Utils.ConvertLongToInt(offset));
        }

        public long SizeBytes
        {
            get { return bytes; }
        }

        /// <summary>
        /// Releases nothing; the pin is held until Unlock brings the count back to zero.
        /// </summary>
        public void Dispose()
        {
            
        }
    }
}
