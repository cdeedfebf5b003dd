namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Refines an OpenCL platform target by the kind of Intel device; None for other platforms.
    /// </summary>
    public enum PlatformSubTargets
    {
        None = 0,
        IntelCPU,
        IntelGraphics,
        IntelXeonPhi,
    }
}
