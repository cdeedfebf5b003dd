using System.Collections.Generic;
using Quasar.Profiler;
using Quasar.Redshift.Reflection;
using Quasar.TypeSystem;

namespace Quasar.Redshift.GUI.Widgets
{
	public partial class CodeListingView
	{
		/// <summary>
		/// The module and device-code name of the active function, as the disassembler and the
		/// profiler name it: a kernel function is entered through its "__main" wrapper, other
		/// functions keep their name. False when no program or no active function is shown.
		/// </summary>
		internal bool DetermineKernelFunctionName(out ExtendedProfiler.KernelFunctionName kernelFunctionName)
		{
			kernelFunctionName = default(ExtendedProfiler.KernelFunctionName);
			FunctionStructure fs;
			if (programStructure == null || programStructure.CompiledProgram == null || activeFunctionName == null ||
				!programStructure.FindFunctionByName(activeFunctionName, out fs, new HashSet<ModuleImport>(), true, true))
				return false;

			string name = activeFunctionName;
			if (fs.Descriptor != null && fs.Descriptor.functionType.HasFlag(FunctionTypes.KernelFunction))
				name += "__main";
			kernelFunctionName = new ExtendedProfiler.KernelFunctionName(programStructure.CompiledProgram.module_name, name);
			return true;
		}
	}
}
