/*
 * Manages one pinned device block that CUDA modules use as dynamic kernel memory. The block is
 * allocated when a loaded module reports a positive dynmem_size. Once the block exists, each
 * module initialized afterwards gets its base address written into the module's dynmem global.
 * Objects in the block are tracked by device pointer. Freeing one queues its pointer, and Update
 * hands the whole queue to the core library's dynmem_scrub kernel in one launch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.IO;
using GASS.CUDA;
using GASS.CUDA.Types;

namespace Quasar.Computations.CUDA
{
	sealed class CuDynKernelMemoryMgr:IDisposable
	{
		/// <summary>
		/// Maps the start address of each registered object to that object; lookups need an exact
		/// start address, not any address inside the object.
		/// </summary>
		readonly Dictionary<CUdeviceptr, IPinnableObject> dynamicObjects = new Dictionary<CUdeviceptr, IPinnableObject>();
		readonly List<CUdeviceptr> freeList = new List<CUdeviceptr>();
		readonly int TOTAL_MB;
		readonly int MAX_BLOCK_SIZE;
		/// <summary>
		/// data is the block start and upper is one past its end; together they bound
		/// IsValidPointer.
		/// </summary>
		CuMemoryMgr.UnifiedPtr data;
		CuMemoryMgr.UnifiedPtr upper;
		readonly CuMemoryMgr rootMgr;
		long dataSize;

		public CuDynKernelMemoryMgr(CuMemoryMgr rootMgr, CuEngine engine)
		{
			this.TOTAL_MB = engine.settings.KernelDynamicMemory;
			this.MAX_BLOCK_SIZE = engine.settings.KernelDynamicMemoryMaxBlocksize;
			this.rootMgr = rootMgr;
		}

		bool IsAllocated { get { return !data.IsNull;	} }

		/// <summary>
		/// Frees any existing block first and then allocates a new one, so pointers into the old
		/// block fall out of range. The new block is zeroed before use.
		/// </summary>
		void Allocate(long size)
		{
			if (IsAllocated)
			{
				rootMgr.Free(data, (int)dataSize);
			}
			dataSize = size;
			data = rootMgr.Allocate((int)dataSize, CuMemoryMgr.AllocationFlags.Pinned);
			upper = data + dataSize;
			CuMgr.cuda.ZeroDeviceMemory(data, 0, (ulong)dataSize);
		}

		internal void InitializeModule(CUmodule module, string moduleName)
		{
			if (moduleName != "$CORELIB")
			{
				try
				{
					int[] dynMemSize = new int[1];
					// The module may not define this global, so runtime exceptions are switched
					// off for the lookup and switched back on in finally whether or not it fails.
					CuMgr.cuda.UseRuntimeExceptions = false;
					CUdeviceptr ptr = CuMgr.cuda.GetModuleGlobal(module, "dynmem_size");
					if (ptr != 0)
					{
						CuMgr.cuda.CopyDeviceToHost<int>(ptr, dynMemSize);
						// The first module with a positive dynmem_size sets the block size.
						if (dynMemSize[0] > 0 && !IsAllocated)
						{
							// this means that we didn't allocate dyn-mem, but the module requires a different mem-size.
							Allocate(dynMemSize[0]);
						}
						// Every later module must report exactly the same size. Example: if the
						// first reports 64, a later one reporting 128 throws. This exception is
						// not a CUDAException, so the catch below does not swallow it.
						if (dynMemSize[0] > 0 &&
							dynMemSize[0] != dataSize)
						{
							throw new InvalidOperationException(string.Format(
								"The module '{0}' was compiled with {1} MB of dynamic memory, while the runtime system is configured for only {2} MB. This may require a full recompilation.",
								moduleName,
								dynMemSize[0],
								dataSize));
						}
					}
				}
				catch (CUDAException)
				{
					// this replaces the call to GetModuleGlobal which fails when dynamic memory isn't used
				}
				finally
				{
					CuMgr.cuda.UseRuntimeExceptions = true;
				}

				if (IsAllocated)
				{
					byte[] ldata;
					{
						// The pointer written into the dynmem global is 4 bytes wide when CUDA32
						// is set and 8 bytes otherwise.
						if (CuEngine.CUDA32) ldata = BitConverter.GetBytes((uint)(ulong)data);
						else ldata = BitConverter.GetBytes((ulong)data);
					}

					try
					{
						CuMgr.cuda.UseRuntimeExceptions = false;
						CUdeviceptr ptr = CuMgr.cuda.GetModuleGlobal(module, "dynmem");
						if (ptr != 0)
						{
							CuMgr.cuda.CopyHostToDevice<byte>(ptr, ldata);
						}
					}
					catch (CUDAException)
					{
						// this replaces the call to GetModuleGlobal which fails when dynamic memory isn't used
					}
					finally
					{
						CuMgr.cuda.UseRuntimeExceptions = true;
					}
				}

				try
				{
					CuMgr.cuda.UseRuntimeExceptions = false;
					CUdeviceptr ptr = CuMgr.cuda.GetModuleGlobal(module, "dynmem_maxblocksize");
					if (ptr != 0)
					{
						int[] dynMemSize = new int[1];
						CuMgr.cuda.CopyDeviceToHost<int>(ptr, dynMemSize);
					}
				}
				catch (CUDAException)
				{
					// this replaces the call to GetModuleGlobal which fails when dynamic memory isn't used
				}
				finally
				{
					CuMgr.cuda.UseRuntimeExceptions = true;
				}
			}
		}

		public bool IsValidPointer(CUdeviceptr ptr)
		{
			// The range is half-open, so upper itself is outside the block.
			return data <= ptr && ptr < upper;
		}

		public bool IsRegistered(CUdeviceptr ptr)
		{
			return dynamicObjects.ContainsKey(ptr);
		}

		public void RegisterObject(IPinnableObject obj)
		{
			// A second registration at the same device pointer replaces the first.
			dynamicObjects[obj.deviceptr] = obj;
		}

		internal IPinnableObject GetOwner(CUdeviceptr devicePtr)
		{
			IPinnableObject ret;
			if (dynamicObjects.TryGetValue(devicePtr, out ret))
				return ret;
			else return null;
		}

		/// <summary>
		/// Device memory is not scrubbed here; the pointer waits in freeList until the next Update.
		/// </summary>
		internal void Free(CuMemoryMgr.UnifiedPtr ptr)
		{
			dynamicObjects.Remove(ptr);
			freeList.Add(ptr);
		}

		public void Update(CuStream stream)
		{
			if (freeList.Count > 0)
			{
				CuEngine engine = CuMgr.Engine;

				

				// The buffer holds one CUdeviceptr per queued free; for example, 3 pointers of 8
				// bytes give 24 bytes.
				int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(CUdeviceptr)) * freeList.Count;
				CuMemoryMgr.UnifiedPtr dptr = CuMgr.MemoryMgr.Allocate(size, CuMemoryMgr.AllocationFlags.Pinned);
				// The array is pinned so its address stays fixed while it is copied to the device.
				System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(freeList.ToArray(), System.Runtime.InteropServices.GCHandleType.Pinned);
				try
				{
					using (CuCommand copyback = new CuCommand(engine))
					{
						copyback.CopyHostToDevice(handle.AddrOfPinnedObject(), dptr, (uint)size, stream);
					}

					using (CuCommand scrub = new CuCommand(engine))
					{
						scrub.functionInfo = CuMgr.GetCoreLibFunction("dynmem_scrub");
						scrub.Stream = stream;
						scrub.SetNumParameters(2);
						scrub.SetParameter<CUdeviceptr>(0, ParamTypes.IntPtr, dptr);
						scrub.SetParameter<int>(1, ParamTypes.Int, freeList.Count);
						// The second launch dimension is rounded up to a multiple of 256: 3 frees
						// give 256 and 300 give 512.
						scrub.Launch(1, (freeList.Count + 255) & (~255), 1);
					}
				}
				finally
				{
					// The queue is cleared even if the copy or launch throws.
					freeList.Clear();
					handle.Free();
					CuMgr.MemoryMgr.Free(dptr, size);
				}
			}
		}

		public long TotalMemory
		{
			get { return dataSize; }
		}

		/// <summary>
		/// Bytes of the dynamic kernel memory in use, as counted on the device by the core
		/// library's dynmem_totalused kernel (the CUDA counterpart of the CPU modules'
		/// dynmem_totalused function).
		/// </summary>
		public long GetTotalUsed()
		{
			if (!IsAllocated)
				return 0;
			int size = sizeof(long);
			// The kernel writes its count into this temporary long-sized buffer. The command waits
			// for completion before the value is copied back and the buffer is freed.
			CuMemoryMgr.UnifiedPtr dptr = CuMgr.MemoryMgr.Allocate(size, CuMemoryMgr.AllocationFlags.Pinned);
			try
			{
				using (CuCommand count = new CuCommand(CuMgr.Engine))
				{
					count.functionInfo = CuMgr.GetCoreLibFunction("dynmem_totalused");
					count.SetNumParameters(1);
					count.SetParameter<CUdeviceptr>(0, ParamTypes.IntPtr, dptr);
					count.Launch(1, 1, 1);
					count.WaitForCompletion(null);
				}
				long[] totalUsed = new long[1];
				CuMgr.cuda.CopyDeviceToHost<long>(dptr, totalUsed);
				return totalUsed[0];
			}
			finally
			{
				CuMgr.MemoryMgr.Free(dptr, size);
			}
		}

		public void Dispose()
		{
			if (!data.IsNull)
			{
				rootMgr.Free(data, (int)dataSize);
			}
			// Resetting data makes IsAllocated false, so a second Dispose frees nothing.
			data = default(CuMemoryMgr.UnifiedPtr);
		}
	}
}
