using System;
using Quasar.Computations;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// Thrown by the run command inside a break: it leaves the command loop of the nested session,
    /// so the interrupted program continues.
    /// </summary>
    [Serializable]
    public class DebuggerContinueException : DebuggerException
    {
        public DebuggerContinueException()
        {
        }
    }
}
