using System;
using Quasar.Computations.Runtime;

namespace Quasar.Computations.CPU
{
    /// <summary>
    /// Runtime API object ($rt) of the CPU engine. The CPU engine has one memory space and one
    /// scheduler, so the allocation, transfer and scheduling hints that the CUDA engine acts on
    /// (CuRuntimeAPI) are accepted and left without effect, as the RuntimeAPI base class does;
    /// remoting_support is handled by the base class.
    /// </summary>
    public class CpuRuntimeAPI : RuntimeAPI
    {
        public CpuRuntimeAPI()
        {
        }
    }
}
