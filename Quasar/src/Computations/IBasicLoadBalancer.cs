using Quasar.Computations;

namespace Quasar.Computations
{
    /// <summary>
    /// Chooses which of several kernel variants to run for a given launch.
    /// </summary>
    public interface IBasicLoadBalancer
    {
        /// <summary>
        /// Returns index of function to execute.
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="blkdim"></param>
        /// <param name="args"></param>
        /// <param name="kernelFunctions"></param>
        /// <returns></returns>
        int LoadBalance(int[] dim, int[] blkdim, QValue[] args, QLambdaExpression[] kernelFunctions);
    }

}
