/*
 * Maps four rounding-mode names to fixed integer codes 0 through 3.
 */
namespace CUPTI
{
    public enum CudaRoundMode
    {
        CudaRoundNearest = 0,
        CudaRoundZero = 1,
        CudaRoundPosInf = 2,
        CudaRoundMinInf = 3
    }
}
