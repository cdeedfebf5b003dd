using System;
using System.Threading;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// Shared between the interpreter thread that hit a break and the thread that runs the nested
    /// session: the session thread signals debuggerReady when it ends and leaves in ex the
    /// exception that ended it, if any.
    /// </summary>
    internal sealed class FunctionDebuggerState : IDisposable
    {
        public readonly ManualResetEvent debuggerReady = new ManualResetEvent(false);

        public Exception ex;

        public void Dispose()
        {
            debuggerReady.Close();
        }
    }
}
