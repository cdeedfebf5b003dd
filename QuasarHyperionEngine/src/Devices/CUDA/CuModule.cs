/*
 * Wraps a loaded CUDA module: the constructor reads the module's device globals, and FindKernel
 * hands out kernels from it. The constructor looks up "_error" and "const_mem" and checks the
 * module's "dynmem_size" against the device context's dynamic kernel memory manager, allocating
 * that manager if it is not yet allocated. It then writes the manager's device base address into
 * the module's "dynmem" global. FindKernel resolves functions by name and caches both hits and
 * misses. Unload may run once, and a second call throws.
 */
using GASS.CUDA;
using GASS.CUDA.Types;
using Quasar.Computations.Math;
using System;
using System.Collections.Generic;
using Quasar.HyperionEngine.MemoryMgr;
namespace Quasar.HyperionEngine.Devices.CUDA
{
    internal sealed class CuModule : IModule
    {
        #region Members
        private CUmodule module;
        private bool isDisposed;
        private readonly CuDevice device;
        private readonly CUdeviceptr errorPtr;
        private readonly CUdeviceptr constantMemPtr;
        private readonly string moduleName;

        // Cache obtained kernels
        private readonly Dictionary<string, IComputeKernel> kernelCache = new Dictionary<string, IComputeKernel>();
        #endregion

        public CuModule(CuDevice device, CUmodule module, string moduleName)
        {
            this.device = device;
            this.module = module;
            this.moduleName = moduleName;

            var dynKernMemMgr = device.DeviceContext.DynKernelMemoryMgr;

            // This lookup runs before runtime exceptions are switched off. The globals below are
            // optional and are tested against default(CUdeviceptr).
            errorPtr = device.cuda.GetModuleGlobal(module, "_error");

            try
            {
                // With exceptions off, a missing optional global is tested as default rather than
                // handled as a failure. The finally block turns exceptions back on even if the
                // size check below throws.
                device.cuda.UseRuntimeExceptions = false;

                constantMemPtr = device.cuda.GetModuleGlobal(module, "const_mem");

                var dynmemsizePtr = device.cuda.GetModuleGlobal(module, "dynmem_size");
                if (dynmemsizePtr != default(CUdeviceptr))
                {
                    var dynmemsize = new int[1];
                    device.cuda.CopyDeviceToHost(dynmemsizePtr, dynmemsize);
                    // The first module that declares a positive size allocates the manager. For
                    // example, a module compiled with 64 finds the manager unallocated, allocates
                    // 64, and passes the check below.
                    if (dynmemsize[0] > 0 && !dynKernMemMgr.IsAllocated)
                    {
                        dynKernMemMgr.Allocate(dynmemsize[0]);
                    }

                    // A later module built with 32, when the manager already holds 64, fails here.
                    // A size of 0 or less skips both steps.
                    if (dynmemsize[0] > 0 && dynmemsize[0] != dynKernMemMgr.DataSize)
                    {
                        throw new InvalidOperationException(string.Format(
                            "The module '{0}' was compiled with {1} MB of dynamic memory, while the runtime system is configured for only {2} MB. This may require a full recompilation.", 
                            moduleName, dynmemsize[0], dynKernMemMgr.DataSize));
                    }
                }

                // This also runs for modules that declare no "dynmem_size", once another module
                // has allocated the manager.
                if (dynKernMemMgr.IsAllocated)
                {
                    var allocator = (DynKernelMemAllocator)dynKernMemMgr.GetAllocator(device);

                    //  Get the device base pointer, and copy it to the dynamic memory base pointer
                    byte[] dynmem_baseptr;
                    // CUDA pointer size depends on the device (not host!)
                    if (device.ptrSize == 4)  dynmem_baseptr = BitConverter.GetBytes((UInt32)(UInt64)GetPointer(allocator.data));
                    else                      dynmem_baseptr = BitConverter.GetBytes((UInt64)GetPointer(allocator.data));

                    // The base address is written only if the module declares "dynmem". On
                    // 4-byte-pointer devices it is narrowed to 32 bits before it is copied.
                    var dynmemptr = device.cuda.GetModuleGlobal(module, "dynmem");
                    if (dynmemptr != default(CUdeviceptr))
                    {
                        device.cuda.CopyHostToDevice(dynmemptr, dynmem_baseptr);
                    }
                }


                var dynmembsizePtr = device.cuda.GetModuleGlobal(module, "dynmem_maxblocksize");
                if (dynmembsizePtr != default(CUdeviceptr))
                {
                    var dynmembsize = new int[1];
                    device.cuda.CopyDeviceToHost(dynmembsizePtr, dynmembsize);
                }
            }
            finally
            {
                device.cuda.UseRuntimeExceptions = true;
            }
        }

        private static CUdeviceptr GetPointer(UnifiedPtr ptr)
        {
            // The pointer's chunk must be a CuMemChunk, or the cast throws. The chunk turns the
            // offset into a device address.
            return ((CuMemChunk)ptr.chunk).GetPointer(ptr.offset);
        }

        internal void Unload()
        {
            if (isDisposed)
            {
                throw new InvalidOperationException("CUDA engine - program has already been unloaded!");
            }

            device.cuda.UnloadModule(module);
            // The handle is cleared, so an implicit conversion after unloading yields
            // default(CUmodule).
            module = default(CUmodule);
            isDisposed = true;
        }

        public static implicit operator CUmodule(CuModule mod)
        {
            return mod.module;
        }

        #region IModule implementation

        public CUdeviceptr ErrorPtr
        {
            get { return errorPtr; }
        }

        public CUdeviceptr ConstantMemPtr
        {
            get { return constantMemPtr; }
        }

        public string ModuleName
        {
            get { return moduleName; }
        }

        public IComputeKernel FindKernel(string kernelName, bool raiseException)
        {
            // Check if there exists a similar kernel in the cache
            {
                IComputeKernel cachedKernel;
                // A cached null from an earlier failed lookup is returned as it is, even when
                // raiseException is now true.
                if (kernelCache.TryGetValue(kernelName, out cachedKernel))
                {
                    return cachedKernel;
                }
            }

            CUfunction function;
            try
            {
                function = device.cuda.GetModuleFunction(module, kernelName);
            }
            catch (CUDAException e)
            {
                if (!raiseException)
                {
                    // Misses are cached as null, so later lookups of the same name skip the driver
                    // call.
                    kernelCache[kernelName] = null;
                    return null;
                }
                else
                {
                    throw new ApplicationException(
                        string.Format("cudaGetModuleFunction ('{0}', '{1}') failed: {2}!", moduleName, kernelName, e.Message));
                }
            }

            // Each found kernel is built once per module and reused through the cache.
            var kernel = new CuComputeKernel(device, this, kernelName, function);
            kernelCache[kernelName] = kernel;
            return kernel;
        }
        #endregion
    }
}
