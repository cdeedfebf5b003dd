/*
 * Sends each kernel launch or kernelless operation it accepts to the one computation unit given at
 * construction, looking the kernel up on that unit's device through the engine, and keeps no
 * scheduling parameters.
 */
using Quasar.Computations;

namespace Quasar.HyperionEngine.LoadBalancer
{
    sealed class StaticKernelScheduler : ILoadBalancer
    {
        ComputationEngine engine;
        IComputationUnit targetUnit;

        public StaticKernelScheduler(ComputationEngine engine, IComputationUnit targetUnit)
        {
            this.engine = engine;
            this.targetUnit = targetUnit;
        }

        public bool GetKernelByPlatform(FunctionDescriptor kernelDescriptor, PlatformTargets targetPlatform, out IComputeKernel kernel, out IComputationUnit targetUnit)
        {
            // When the descriptor shares no platform flag with the request, both outputs are null
            // and false is returned; otherwise the fixed unit is used whichever flag matched.
            if ((kernelDescriptor.platformTargets & targetPlatform) == PlatformTargets.None)
            {
                targetUnit = null;
                kernel = null;
                return false;
            }

            targetUnit = this.targetUnit;
            kernel = engine.FindKernel(targetUnit.Device, kernelDescriptor.declaring_module, kernelDescriptor.symbol_name, true);
            return true;
        }

        public void LoadBalance(FunctionDescriptor kernelDescriptor, int[] dim, int[] blkdim, QValue[] args, out IComputeKernel kernel, out IComputationUnit targetUnit)
        {
            targetUnit = this.targetUnit;
            // The dim, blkdim and args values do not affect the choice; only the descriptor's
            // module and symbol names matter.
            kernel = engine.FindKernel(targetUnit.Device, kernelDescriptor.declaring_module, kernelDescriptor.symbol_name, true);
        }

        public void LoadBalanceKernelless(string opName, QValue[] args, int[] dims, PlatformTargets platformTargets, out IComputationUnit targetUnit)
        {
            targetUnit = this.targetUnit;
        }

        /// <summary>
        /// Parameters are discarded, so GetParameters always hands back a new default
        /// SchedulingParams.
        /// </summary>
        public void SetParameters(SchedulingParams schedParams)
        { }

        public void GetParameters(out SchedulingParams schedParams)
        {
            schedParams = new SchedulingParams();
        }
    }
}
