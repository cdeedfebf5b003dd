using Quasar.HyperionEngine.MemoryResourceMgr;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Device-level interface of the Hyperion engine, used by tools (profiler, debugger, IDE)
    /// that look at its devices, kernels and memory pools.
    /// </summary>
    public interface IComputationEngine_v2
    {
        /// <summary>
        /// The devices of the engine; the first is the managed (host memory) device.
        /// </summary>
        IComputationDevice[] Devices { get; }

        IModule FindModule(IComputationDevice device, string name);
        IComputeKernel FindKernel(IComputationDevice device, string declaring_module, string name, bool raiseException = true);

        DeviceMemoryPool GetDeviceMemoryPool(IComputationDevice device, MemoryPool pool);
        bool TryGetDeviceMemoryPool(IComputationDevice device, MemoryPool pool, out DeviceMemoryPool devMemPool);

        /// <summary>
        /// Waits until all queued work of every device has completed.
        /// </summary>
        void Synchronize();
    }
}
