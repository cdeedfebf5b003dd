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
    	/// <summary>
    	/// The kernel performs a reduction.
    	/// </summary>
    	IsReduction = 0x0004,
    	/// <summary>
    	/// The parallel-do regions inside the kernel are processed as well.
    	/// </summary>
    	ProcessParallelDoRegions = 0x0008,
    	/// <summary>
    	/// The kernel is always tiled, so several matrices can be flattened together.
    	/// </summary>
    	AlwaysUseTiling = 0x0010,
    }
}
