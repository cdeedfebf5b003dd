using System;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.DataLayouts;
using Quasar.HyperionEngine.Devices;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// A computation device of the Hyperion engine (managed host memory, CPU, OpenCL or CUDA):
    /// it loads modules, owns memory managers, copies memory, runs kernels on its units and
    /// marshals values to and from its memory.
    /// </summary>
    public interface IComputationDevice : IDisposable
    {
        string Name { get; }
        DeviceContext DeviceContext { get; }
        IEnumerable<IComputationUnit> Units { get; }

        #region Modules
        IModule LoadModuleFromData(string moduleName, byte[] data, LoadModuleOptions options, DateTime timeStamp);
        IModule LoadModuleFromFile(string moduleName, string fileName, string callingModulePath, LoadModuleOptions options);
        void UnloadModule(IModule module);
        #endregion

        #region Memory
        IMemChunk AllocateMemoryResource(MemoryPool memoryPool, long bytes, AllocateMemoryFlags flags);
        long EstimateAvailableMemory(MemoryPool pool);
        IMemoryMgr[] GetMemoryManagers();

        FormattedLayout CalculateLayout(DataLayout layout);

        void CopyFromHost(UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream stream);
        void CopyToHost(UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream stream);
        void MultiCopyFromHost(UnifiedPtr srcPtr, UnifiedPtr[] dstPtrs, long[] bytes, int alignment, IExecutionStream stream);
        void MultiCopyToHost(UnifiedPtr[] srcPtrs, UnifiedPtr dstPtr, long[] bytes, int alignment, IExecutionStream stream);
        void CopyToDevice(UnifiedPtr srcPtr, IComputationDevice dstDevice, UnifiedPtr dstPtr, long bytes, IExecutionStream stream);
        void CopyFromDevice(IComputationDevice srcDevice, UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream stream);
        bool SupportsCopyToDevice(IComputationDevice dstDevice, CopyDirections direction);
        bool SupportsCopyToDevice(IComputationDevice dstDevice, MemoryPool dstPool, UnifiedPtr srcPtr, CopyDirections direction);
        void ZeroMemory(UnifiedPtr dstPtr, long bytes, IExecutionStream stream);
        #endregion

        #region Execution
        IExecutionStream CreateExecutionStream(IComputationUnit unit, int id);
        void SynchronizeHost();
        IKernelLaunchParams CreateKernelLaunchParams(IComputeKernel kernel, FunctionDescriptor fd, IComputationUnit unit);
        void LaunchKernel(IKernelLaunchParams @params, IExecutionStream stream, Action<IKernelLaunchParams, Exception> callback);
        #endregion

        #region Marshalling
        byte[] MarshalPointer(QValue obj);
        byte[] MarshalPointer(UnifiedPtr ptr);
        QValue UnmarshalPointer(MemorySpan<byte> src, long offset, QTypeInfo type, HashSet<IPinnableObject> createList);
        object UnifiedPointerToRaw(UnifiedPtr ptr);
        #endregion

        #region OpenGL interoperability
        void TransferBufferToOpenGL(uint bufferId, MatrixElemTypeId elemTypeId, UnifiedPtr devicePtr, long srcBytes, IExecutionStream stream);
        void RegisterOpenGLBuffer(uint bufferId);
        void UnregisterOpenGLBuffer(uint bufferId);
        #endregion

        /// <summary>
        /// Answers a device property (see <see cref="DeviceProperties"/>); arg receives the value
        /// of properties that have one.
        /// </summary>
        bool QueryProperty(DeviceProperties caps, QueryPropertyArgs arg);
    }
}
