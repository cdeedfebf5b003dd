using Quasar.Compiler;
using System;

namespace Quasar.Compiler
{
    [Flags]
    public enum ModuleImportOptions
    {
        None = 0,
        /// <summary>
        /// Single flag that can be combined with others; None means normal import.
        /// </summary>
        UseLateBinding = 1,
        /// <summary>
        /// The module is left out of the IDE's symbol searches (outline, completion).
        /// </summary>
        IgnoreInSymbolSearch = 2,
    }

    /// <summary>
    /// AutoDetect is 0, so a zeroed value means the module type is detected automatically.
    /// </summary>
    public enum ModuleTypes : int
    {
        AutoDetect = 0,
        SourceCodeModule,
		ManagedLibrary,
		CppSourceCodeModule,
		CudaSourceCodeModule,
        NativeLibrary,
		PythonModule
	}

} // namespace
