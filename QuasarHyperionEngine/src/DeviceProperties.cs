namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Properties that can be queried from a computation device (<see cref="IComputationDevice.QueryProperty"/>).
    /// The Supports* properties answer with their return value; ModuleExtension and
    /// SourceModuleExtension fill a PropertyVal&lt;string&gt;, SupportsFFTAccelerator a
    /// PropertyVal&lt;IFFTProvider&gt;.
    /// </summary>
    public enum DeviceProperties
    {
        SupportsLoadModule,
        SupportsLoadModuleFromData,
        SupportsModuleCompilationFromSource,
        SupportsPointerMarshalling,
        SupportsKernelDynMemory,
        SupportsZeroMemory,
        SupportsFFTAccelerator,
        SupportsOpenGLInterop,
        Supports16bitFloatTextures,
        ModuleExtension,
        SourceModuleExtension,
    }
}
