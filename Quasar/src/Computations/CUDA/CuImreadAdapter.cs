/*
 * Runs image pixel conversion on the GPU when the element type matches the engine, and otherwise
 * hands every call to the base adapter. The constructor decides support once: float needs a Single
 * engine, double needs a Double engine, and byte always qualifies. For a supported type,
 * AllocateMatrix places the destination on the GPU. Process then copies the raw source bytes into
 * a temporary device buffer and launches a core-library kernel that fills that destination. The
 * temporary buffer is released even if the copy or the launch throws.
 */
using System;
using Quasar.Computations.Runtime;
using Quasar.Computations.Math;

namespace Quasar.Computations.CUDA
{
    public sealed class CuImreadAdapter<T>: ImreadAdapter<T>
        where T: struct, IConvertible
    {
        readonly CuEngine engine;
        /// <summary>
        /// Fixed in the constructor; chooses between the GPU path and the base path in both
        /// overrides.
        /// </summary>
        readonly bool isSupportedType;

        public CuImreadAdapter(CuEngine engine)
        {
            this.engine = engine;
            isSupportedType = (typeof(T) == typeof(float) && engine.scalarType == Quasar.TypeSystem.ScalarTypes.Single) ||
                (typeof(T) == typeof(double) && engine.scalarType == Quasar.TypeSystem.ScalarTypes.Double) ||
                (typeof(T) == typeof(byte));
        }
             
        public override Matrix AllocateMatrix(IMatrixFactory matrixFactory, int[] dims)
        {
            // Forcing a GPU target lets Process cast dstMatrix to CuMatrix and pass its device
            // pointer straight to the kernel.
            if (isSupportedType)
                return matrixFactory.Alloc(AllocationFlags.ApplyUserAttributes | AllocationFlags.ForceGPUTarget, typeof(T), dims);
            else
                return base.AllocateMatrix(matrixFactory, dims);
        }

        public override void Process(OutputPixelFormat dstPixelFormat, IntPtr srcImagePtr, Matrix dstMatrix, int[] srcDims, int strideIn, bool swapRB = true)
        {
            if (!isSupportedType)
                base.Process(dstPixelFormat, srcImagePtr, dstMatrix, srcDims, strideIn, swapRB);
            else
            {
                CuMatrix deviceImageData = null;
                try
                {

                    // Byte count of the source buffer. For example, srcDims[0] = 100 and strideIn
                    // = 64 gives 6400 bytes.
                    var paddedInputWidth = srcDims[0] * strideIn;
                    deviceImageData = (CuMatrix) engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(byte), new int[] { paddedInputWidth });

                    using (CuCommand cmd = engine.CreateCommand(new CuPin[] {CuPin.Get(deviceImageData, true) }))
                    {
                        cmd.CopyHostToDevice(srcImagePtr, deviceImageData.deviceptr, deviceImageData.numel, null);
                    }
                        
                    // Kernel names encode the element kind and both channel counts. For example,
                    // byte with srcDims[2] = 3 and dstMatrix.dim3 = 4 gives
                    // convert_bitmap_data_rgb2rgb_byte_34.
                    var funcName = string.Format("convert_bitmap_data_rgb2rgb_{0}_{1}{2}",
                         typeof(T) == typeof(byte) ? "byte" : "scalar",
                         srcDims[2], dstMatrix.dim3);

                    using (CuCommand cmd = engine.CreateCommand(new CuPin[] {CuPin.Get((CuMatrix)dstMatrix, true), CuPin.Get(deviceImageData)}))
                    {
                        cmd.functionInfo = CuMgr.GetCoreLibFunction(funcName);

                        cmd.SetNumParameters(6);
                        cmd.SetParameter(0, ParamTypes.IntPtr, deviceImageData.deviceptr);
                        cmd.SetParameter(1, ParamTypes.IntPtr, ((CuMatrix)dstMatrix).deviceptr);
                        cmd.SetParameter(2, ParamTypes.Int, dstMatrix.dim1);
                        cmd.SetParameter(3, ParamTypes.Int, dstMatrix.dim2);
                        cmd.SetParameter(4, ParamTypes.Int, strideIn);
                        cmd.SetParameter(5, ParamTypes.Int, swapRB ? 1 : 0);

                        // Launches a srcDims[0] by srcDims[1] grid; the kernel receives the stride
                        // because source rows may be padded.
                        cmd.LaunchAllowOversizing(srcDims[0], srcDims[1], 1);
                    }
                }
                finally
                {
                    deviceImageData?.Dispose();
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
