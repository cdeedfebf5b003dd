using System;
using Quasar.Profiler;

namespace Quasar.Computations.CPU
{
    /// <summary>
    /// Command of the CPU engine. Work on the CPU runs synchronously on the calling thread, so the
    /// command has no stream; it reports the library calls made through it to the engine's
    /// profiler.
    /// </summary>
    public class CpuCommand : ICommand
    {
        private readonly CpuEngine engine;
        private string moduleName, functionName;
        private int profilerId;

        public CpuCommand(CpuEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// CPU pins hold their memory until they are disposed; nothing waits on them.
        /// </summary>
        public void Add(IPin pin)
        {
            if (!(pin is CpuPin))
                throw new ArgumentException("A CPU command only takes CPU pins!", "pin");
        }

        /// <summary>
        /// No pointer type has a stream on the CPU: null.
        /// </summary>
        public object GetStream(PointerTypes pointerType)
        {
            return null;
        }

        public void BeginLibCall(string moduleName, string functionName)
        {
            this.moduleName = moduleName;
            this.functionName = functionName;
            engine.Profiler?.CpuProfilingStart(out profilerId);
        }

        public void EndLibCall()
        {
            engine.Profiler?.CpuProfilingEndCallOperation(profilerId, CPUCommandTypes.LibraryFunctionCall, moduleName, functionName);
            functionName = null;
        }

        /// <summary>
        /// A library call that was begun but not ended is reported here.
        /// </summary>
        public void Dispose()
        {
            if (functionName != null)
                EndLibCall();
        }
    }
}
