using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Quasar.Computations.CPU {

	internal sealed class CpuDynKernelMemoryMgr : IDisposable {
        /// <summary>
        /// Engine that owns this memory manager
        /// </summary>
        private readonly CpuEngine engine;
        /// <summary>
        /// Private unmanaged memory handle
        /// </summary>
        private IntPtr dynamicMemory;
        /// <summary>
        /// Upper limit of required memory start
        /// </summary>
        private IntPtr dynamicMemoryUpper;
        /// <summary>
        /// Pointer to the managed shared memory
        /// </summary>
        private IntPtr sharedMemory;
		/// <summary>
		/// Objects managament dynamic kernel memory
		/// </summary>
		private readonly Dictionary<IntPtr, IPinnableObject> dynamicObjects = new Dictionary<IntPtr, IPinnableObject>();
        /// <summary>
        /// Useful data and number of bytes (per block necessary).
        /// </summary>
        private long dataSize;
        /// <summary>
        /// Function handle called by the unmanaged library to return the amount of memory
        /// used.
        /// </summary>
        internal CpuEngine.GetTotalUsedSizeDelegate getTotalUsed;
        /// <summary>
        /// Function handle called by the unmanaged library whenever memory management
        /// decides a piece of memory should be scrubbed before being reused.
        /// </summary>
        internal CpuEngine.ScrubDelegate scrub;

        /// <summary>
        /// Memory in megabytes to allocate
        /// </summary>
        private readonly int TOTAL_MB;
        /// <summary>
        /// Maximum blocksize allowed per single kernel launch
        /// </summary>
        private readonly int MAX_BLOCK_SIZE;
		/// <summary>
		/// Shared memory size. This equals 64KB.
		/// </summary>
		private const int SHARED_MEM_SIZE = 0x00010000;
		/// <summary>
		/// Cache alignment specification.
		/// </summary>
		private const int CACHE_ALIGN = 0x10;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="CpuDynKernelMemoryMgr"/> class.
		/// </summary>
		/// <param name="engine">The CPU engine.</param>
		public CpuDynKernelMemoryMgr(CpuEngine engine)
		{
            this.engine = engine;
			// The shared block is allocated here but never cleared, unlike the dynamic heap.
			sharedMemory    = AlignedAlloc( SHARED_MEM_SIZE );
            TOTAL_MB = engine.Settings.KernelDynamicMemory;
            MAX_BLOCK_SIZE = engine.Settings.KernelDynamicMemoryMaxBlocksize;
		}
		/// <summary>Whether the objects allocates something memory</summary>
		bool IsAllocated
		{
			get { return dynamicMemory != IntPtr.Zero; }
		}
		
		/// <summary>Allocates memory</summary>
		private void Allocate( long size )
		{
			// Deallocate if memory was already allocated
			if (IsAllocated) AlignedFree( dynamicMemory );
			// Allocate frees any earlier heap first, so pointers handed out to modules and
			// registered objects must not outlive a reallocation.
			dataSize = size;
			// Allocate memory
			dynamicMemory = AlignedAlloc( dataSize );
			// One past the last usable byte; IsValidPointer treats this bound as exclusive.
			dynamicMemoryUpper = new IntPtr( dynamicMemory.ToInt64() + dataSize );
            // Clean the obtained memory
            Unsafe.UnsafeZeroMemory( dynamicMemory, dataSize );
		}
		
		/// <summary>
		/// Allocates aligned memory to the specified size.
		/// </summary>
		/// <returns>Pointer to aligned memory.</returns>
		/// <param name="size">Size of the memory chunk.</param>
        private static IntPtr AlignedAlloc( long size )
        {
            // Allocate and get initial memory pointer
            var baseMemory = System.Runtime.InteropServices.Marshal.AllocHGlobal(new IntPtr( size + CACHE_ALIGN ));
            // Find final pointer, with specified alignment
            var delta = (int) (CACHE_ALIGN - (baseMemory.ToInt64() & (CACHE_ALIGN - 1)));
            // delta is always between 1 and CACHE_ALIGN, never 0, so at least one byte sits before
            // the returned pointer to hold it. Example: a base ending in 0x8 gives delta 8; an
            // already aligned base gives delta 16, which is why CACHE_ALIGN extra bytes are
            // requested.
            baseMemory = new IntPtr( baseMemory.ToInt64() + delta );
            // Store difference in the memory location before the actual chunk
            System.Runtime.InteropServices.Marshal.WriteByte(new IntPtr( baseMemory.ToInt64() - 1 ), (byte) delta);
            // Return suitable memory block
            return baseMemory;
        }
		
		/// <summary>
		/// Frees aligned memory.
		/// </summary>
		/// <param name="ptr">Pointer to memory to free.</param>
        private static void AlignedFree( IntPtr ptr )
        {
            // Get the adjustment
            var delta = System.Runtime.InteropServices.Marshal.ReadByte(new IntPtr( ptr.ToInt64() - 1 ));
            // Adjust
            ptr = new IntPtr( ptr.ToInt64() - delta );
            // Free
            System.Runtime.InteropServices.Marshal.FreeHGlobal( ptr );
        }
        
        /// <summary>
        /// Initializes a module for use in DynamicKernel memory management
        /// </summary>
        /// <param name="module">The module loaded to the engine</param>
        /// <param name="moduleName">Name of the module</param>
        /// <exception cref="System.InvalidOperationException">If the dynamic memory size of the module differs from the size already allocated</exception>
        internal void InitializeModule(IntPtr module, string moduleName)
        {
			// Every module that exports this symbol receives the same shared block, which is
			// allocated once in the constructor.
			var sharedMemPr = CpuMgr.Generic_GetProcAddress(module, "shared_mem");
			if (sharedMemPr != IntPtr.Zero)
				System.Runtime.InteropServices.Marshal.WriteIntPtr(sharedMemPr, sharedMemory);
            IntPtr pr  = CpuMgr.Generic_GetProcAddress(module, "dynmem_size");
            if (pr != IntPtr.Zero)
            {
            	var dynmemSize = System.Runtime.InteropServices.Marshal.ReadIntPtr(pr).ToInt64();
				// The heap is sized by the first module that declares a positive size; modules
				// declaring zero or nothing leave it unallocated.
				if (dynmemSize > 0 && !IsAllocated) Allocate(dynmemSize);
				// Every later module must declare exactly the size already allocated, otherwise
				// loading fails. The message reports the raw values under the MB label.
				if (dynmemSize > 0 && dynmemSize != dataSize)
	                throw new InvalidOperationException(string.Format("The module '{0}' was compiled with {1} MB of dynamic memory, while the runtime system is configured for only {2} MB. This may require a full recompilation.", moduleName, dynmemSize, dataSize));
            }
			// This runs after the size check so the module receives the heap allocated above, or
			// zero when no module has declared a size yet.
			pr = CpuMgr.Generic_GetProcAddress(module, "dynmem");
			if (pr != IntPtr.Zero)
				System.Runtime.InteropServices.Marshal.WriteIntPtr(pr, dynamicMemory);

            pr = CpuMgr.Generic_GetProcAddress(module, "dynmem_maxblocksize");
            if (pr != IntPtr.Zero)
            {
                var maxblocksize = System.Runtime.InteropServices.Marshal.ReadInt32(pr);
            }
        }

        /// <summary>
        /// Determines whether the pointer refers to memory inside our dynamic memory.
        /// </summary>
        /// <returns><c>true</c> if this instance is valid pointer the specified ptr; otherwise, <c>false</c>.</returns>
        /// <param name="ptr">The memory pointer in consideration.</param>
        public bool IsValidPointer( IntPtr ptr )
        {
            // Before any allocation both bounds are zero, so every pointer is rejected.
            return (dynamicMemory.ToInt64() <= ptr.ToInt64()) &&
                   (ptr.ToInt64() < dynamicMemoryUpper.ToInt64());
        }
        
        /// <summary>
        /// Determines whether object is already registered
        /// </summary>
        /// <returns><c>true</c> if this instance is registered the specified ptr; otherwise, <c>false</c>.</returns>
        /// <param name="ptr">The memory pointer in consideration.</param>
        public bool IsRegistered( IntPtr ptr ) {
			return dynamicObjects.ContainsKey(ptr);
        }
        
        /// <summary>Registers a new object that allocated dynamic memory to this block</summary>
        public void RegisterObject( IPinnableObject obj )
		{
        	// Keyed by the object's pointer, so registering a second object at the same address
        	// replaces the first.
        	dynamicObjects[ obj.unmanagedptr ] = obj;
		}
        
        /// <summary>Unregisters an object allocated dynamic memory off this block</summary>
        public void UnregisterObject( IPinnableObject obj )
		{
        	// Removing an address that is not registered does nothing.
        	dynamicObjects.Remove( obj.unmanagedptr );
		}
        
        /// <summary>
        /// Queries for the object owning the specified pointer
        /// </summary>
        internal IPinnableObject GetOwner( IntPtr devicePtr ) {
            IPinnableObject obj;
            if ( dynamicObjects.TryGetValue( devicePtr, out obj ) )
                return obj;
        	// Only exact start addresses match; a pointer into the middle of a registered object
        	// returns null.
        	return null;
        }

        /// <summary>Frees the specified dynamic global pointer</summary>
        /// <param name="ptr">Pointer</param>
        public void Free(IntPtr ptr)
        {
            // Without a scrub callback the call does nothing, including after Dispose.
            if (scrub == null) return;
            // Free the given allocated memory
            var pinned = System.Runtime.InteropServices.GCHandle.Alloc(new[] { ptr }, System.Runtime.InteropServices.GCHandleType.Pinned);
            // The callback receives the address of a one-element pointer array plus its length, so
            // the array must stay pinned until it returns.
            scrub(pinned.AddrOfPinnedObject(), 1);
            pinned.Free();
        }
		
		/// <summary>Provides access to the total memory size available</summary>
		public long TotalMemory { get {return dataSize; } }
        /// <returns>Number of bytes used</returns>
        public long GetTotalUsed()
        {
            var totalUsed = 0L;
            // Without a heap or a callback the result is 0.
            if (getTotalUsed != null && dynamicMemory!=IntPtr.Zero)
                getTotalUsed(out totalUsed);
            return totalUsed;
        }

        /// <summary>
        /// Dispose the managed object - one needs to be exceptionally careful with this function
        /// since any invalid dereferences can bring the stack down
        /// </summary>
        public void Dispose()
        {
            if ( dynamicMemory != IntPtr.Zero ) {
                // Callbacks are cleared before the heap is freed so that Free and GetTotalUsed
                // stop calling into the library once the memory is gone.
                getTotalUsed = null;
                scrub = null;

                AlignedFree( dynamicMemory );
                // Both bounds are reset together, so IsValidPointer rejects every pointer and a
                // second Dispose skips this block.
                dynamicMemory = IntPtr.Zero;
                dynamicMemoryUpper = IntPtr.Zero;
            }
            // Deallocate shared memory
            if ( sharedMemory != IntPtr.Zero ) {
                AlignedFree( sharedMemory );
                // Zeroing prevents a second AlignedFree, which would read the offset byte from
                // memory already released.
                sharedMemory = IntPtr.Zero;
            }
        }
    }
}
