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
            LaunchKernel(gridx, gridy, gridz, null);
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
            LaunchKernel(gridx, gridy, gridz, inArgs ?? new ArgumentDecl[0]);
        }

        /// <summary>The kernel parameter space of the CUDA driver, in bytes.</summary>
        const int MaxParameterBytes = 4096;

        /// <summary>The keys of cuLaunchKernel's extra array that hand it a packed parameter buffer.</summary>
        static readonly IntPtr CU_LAUNCH_PARAM_END = IntPtr.Zero, CU_LAUNCH_PARAM_BUFFER_POINTER = (IntPtr)1, CU_LAUNCH_PARAM_BUFFER_SIZE = (IntPtr)2;

        /// <summary>Launches a cooperative kernel when inArgs (its declared arguments) is given.</summary>
        private unsafe void LaunchKernel(int gridx, int gridy, int gridz, ArgumentDecl[] inArgs)
        {
            bool cooperative = inArgs != null;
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

            // The parameters are packed as the generated kernels declare them: each value at its
            // own alignment, the components of a matrix argument together as its struct. The
            // driver copies the buffer when the launch is issued. A cooperative launch takes no
            // buffer, only one pointer per kernel argument into it.
            IntPtr buffer = Marshal.AllocHGlobal(MaxParameterBytes);
            IntPtr size = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                Marshal.WriteIntPtr(size, (IntPtr)engine.InternalSetParameters(buffer, MaxParameterBytes, parameters, num_parameters));

                uint sharedBytes = (uint)(sharedMemSize ?? 0);
                CUResult result;
                if (cooperative)
                {
                    var args = new IntPtr[inArgs.Length + 1];
                    fixed (IntPtr* pointers = args)
                        engine.InternalCalculateArgPointers((void**)pointers, buffer, parameters, inArgs);
                    result = CUDADriver.cuLaunchCooperativeKernel(functionInfo.functionPtr, (uint)gridx, (uint)gridy, (uint)gridz,
                        (uint)blkdim1, (uint)blkdim2, (uint)blkdim3, sharedBytes, launchStream, args);
                }
                else
                {
                    var extra = new[] { CU_LAUNCH_PARAM_BUFFER_POINTER, buffer, CU_LAUNCH_PARAM_BUFFER_SIZE, size, CU_LAUNCH_PARAM_END };
                    result = CUDADriver.cuLaunchKernel(functionInfo.functionPtr, (uint)gridx, (uint)gridy, (uint)gridz,
                        (uint)blkdim1, (uint)blkdim2, (uint)blkdim3, sharedBytes, launchStream, null, extra);
                }
                if (result != CUResult.Success)
                    throw new CUDAException(result);
            }
            finally
            {
                Marshal.FreeHGlobal(size);
                Marshal.FreeHGlobal(buffer);
            }

            if (!asyncMode)
            {
                engine.defaultStreamOperationsPending = true;
                isCompleted = true;
            }
        }
    }
}
