using System;
using System.Runtime.InteropServices;
using GASS.CUDA;
using GASS.CUDA.Types;

namespace Quasar.Computations.CUDA
{
    public partial class CuCommand
    {
        /// <summary>
        /// Launches the kernel over a dim1 x dim2 x dim3 domain: the block shape is chosen for
        /// the kernel (unless set with SetBlockShape) and the grid covers the domain. For
        /// three-dimensional launches the first and third dimensions are swapped when mapped to
        /// grid axes (as CuProfiledCommand reports them).
        /// </summary>
        public virtual void Launch(int dim1, int dim2, int dim3)
        {
            if (!blockShapeSet &&
                !CuEngine.CalculateBlockShape(engine, functionInfo.maxThreadsPerBlock, sharedMemSize.HasValue, dim1, dim2, dim3, threeDims ? 3 : 2,
                    out blkdim1, out blkdim2, out blkdim3))
                throw new NotSupportedException(string.Format("No CUDA block shape fits a {0}x{1}x{2} domain; use LaunchAllowOversizing or sizes with small prime factors!", dim1, dim2, dim3));

            if (threeDims)
                LaunchGrid(dim3 / blkdim3, dim2 / blkdim2, dim1 / blkdim1);
            else
                LaunchGrid(dim1 / blkdim1, dim2 / blkdim2, dim3 / blkdim3);
        }

        /// <summary>
        /// Launches the kernel on a gridx x gridy x gridz grid of blocks of the current block
        /// shape, with the parameters set through SetParameter.
        /// </summary>
        public virtual void LaunchGrid(int gridx, int gridy, int gridz)
        {
            LaunchKernel(gridx, gridy, gridz, false);
        }

        /// <summary>
        /// Launches a kernel that synchronizes its whole grid (grid-wide barriers): all blocks
        /// must be resident at once, which the driver checks for a cooperative launch.
        /// </summary>
        public virtual void LaunchCooperative(int gridx, int gridy, int gridz, ArgumentDecl[] inArgs)
        {
            if (inArgs != null && inArgs.Length > num_parameters)
                throw new ArgumentException(string.Format("Cooperative launch of '{0}': {1} arguments declared, {2} parameters set!",
                    functionInfo.functionName, inArgs.Length, num_parameters));
            LaunchKernel(gridx, gridy, gridz, true);
        }

        private void LaunchKernel(int gridx, int gridy, int gridz, bool cooperative)
        {
            if (blkdim1 * blkdim2 * blkdim3 == 0)
                throw new InvalidOperationException(string.Format("Kernel '{0}' launched without a block shape!", functionInfo.functionName));

            engine.SetFunctionSharedMemory(functionInfo, sharedMemSize);
            isLaunched = true;

            CUstream launchStream = default(CUstream);
            if (asyncMode)
            {
                QueueMgt();
                Addref();
                launchStream = this.Stream;
            }

            // The driver reads each argument through a pointer when the launch is issued, so the
            // boxed values are pinned only for the call.
            var handles = new GCHandle[num_parameters];
            var args = new IntPtr[num_parameters];
            try
            {
                for (int i = 0; i < num_parameters; i++)
                {
                    handles[i] = GCHandle.Alloc(parameters[i].value, GCHandleType.Pinned);
                    args[i] = handles[i].AddrOfPinnedObject();
                }

                uint sharedBytes = (uint)(sharedMemSize ?? 0);
                CUResult result = cooperative
                    ? CUDADriver.cuLaunchCooperativeKernel(functionInfo.functionPtr, (uint)gridx, (uint)gridy, (uint)gridz,
                        (uint)blkdim1, (uint)blkdim2, (uint)blkdim3, sharedBytes, launchStream, args)
                    : CUDADriver.cuLaunchKernel(functionInfo.functionPtr, (uint)gridx, (uint)gridy, (uint)gridz,
                        (uint)blkdim1, (uint)blkdim2, (uint)blkdim3, sharedBytes, launchStream, args, null);
                if (result != CUResult.Success)
                    throw new CUDAException(result);
            }
            finally
            {
                foreach (var h in handles)
                    if (h.IsAllocated)
                        h.Free();
            }

            if (!asyncMode)
            {
                engine.defaultStreamOperationsPending = true;
                isCompleted = true;
            }
        }
    }
}
