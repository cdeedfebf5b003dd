using System;
using Quasar.Computations;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.Devices;
using Quasar.HyperionEngine.Devices.CUDA;
using Quasar.HyperionEngine.Devices.OpenCL;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Implements the <see cref="IComputationEngine"/> interface.
    /// </summary>
    public sealed partial class ComputationEngine : IComputationEngine, IComputationEngine_v2, IDisposable
    {
        public delegate void LogListenerDelegate(String message);
    }

#if HYPERION_LOG
    public enum LogMsg 
    {
        Command,
        Performance,
        ExecutionFlow,
        FileProcessing,
        Native,
        None,
        Any
    }
#endif
}
