/*
 * Enumerations for runtime settings: CUDA unified memory, the image codec provider, OpenGL
 * antialiasing, GPU memory footprint, GPU scheduling and output pixel format.
 */
namespace Quasar.Computations.Runtime
{
    /// <summary>
    /// Explicit values keep each member's stored integer fixed even if members are reordered.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum CUDAUnifiedMemoryModes
    {
        Off = 0,
        Global = 1,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum DefaultImageCodecProvider
    {
        GDIPlus = 0,
        GTK = 1,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum GLAntialiasingModes
    {
        /// <summary>
        /// Each value equals the multiplier in its name, e.g. Antialiasing8X = 8, and Off is 0.
        /// </summary>
        Off = 0,
        Antialiasing2X = 2,
        Antialiasing4X = 4,
        Antialiasing8X = 8,
        Antialiasing16X = 16,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum GPUMemoryModel
    {
        SmallFootprint = 0,
        MediumFootprint = 1,
        LargeFootprint = 2,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum GPUSchedulingMode
    {
        MaximizePerformance = 0,
        MaximizeStability = 1,
    }

    public enum OutputPixelFormat
    {
        RGB = 0,
        RGBA = 1,
        Y = 2,
    }
}
