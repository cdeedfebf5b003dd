using System;

namespace Quasar.Compiler.KernelTransforms
{
    [Flags]
    public enum KernelFlags
    {
    	/// <summary>
    	/// Zero value, meaning no kernel restrictions.
    	/// </summary>
    	None = 0,
    	SerialOnly = 0x0001,
    	KeepUniqueKernelFunction = 0x0002,
    }
}
