/*
 * Pin destinations: managed memory, CPU, a single CUDA or OpenCL device, or ID1 to ID4.
 */
namespace Quasar.Computations
{
    /// <summary>
    /// Pinning targets.
    /// </summary>
    public enum PinningTargets
    {
		Managed = 0,
		CPU = 1,
        SingleCUDA = 2,
        SingleOpenCL = 3,
		ID1 = 4,
		ID2 = 5,
		ID3 = 6,
		ID4 = 7
	}
}
