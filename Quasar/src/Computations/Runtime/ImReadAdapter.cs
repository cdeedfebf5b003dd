using System;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.Computations.Runtime {
    /// <summary>
    /// Adapter class for loading an image file
    /// into the Quasar runtime.
    /// </summary>
    /// <typeparam name="T">The element type of the image.</typeparam>
    public partial class ImreadAdapter<T> : IDisposable where T : struct, IConvertible {
        /// <summary>
        /// Initializes a new instance of the <see cref="ImreadAdapter{T}"/> class.
        /// </summary>
        public ImreadAdapter() {
        }

        /// <summary>
        /// Copies the data of an unmanaged bitmap scan line into the matrix array, as single-channel (Y) values.
        /// </summary>
        /// <param name="scan0">The base address of the scan line.</param>
        /// <param name="data">The output matrix array.</param>
        /// <param name="dims">The matrix dimensions.</param>
        /// <param name="stride">The scan-line stride.</param>
        private static unsafe void CopyBitmapData_Y(IntPtr scan0, T[] data, int[] dims, int stride) {
            // dims is rows, columns, bytes per pixel; the output is row-major with M values per
            // row, so row k, column l lands at k * M + l.
            int N = dims[0], M = dims[1], bpp = dims[2];
            // Known element types cast the array once and assign bytes directly; other types go
            // through Convert.ChangeType per pixel, which is far slower.
            if (typeof(T) == typeof(float)) {
                float[] d = (float[])(object)data;
                for (int k = 0; k < N; k++) {
                    // Rows are addressed by stride, not by M * bpp, because scan lines can be
                    // padded; e.g. 3 columns at 3 bpp use 9 bytes but may sit 12 bytes apart.
                    byte* addr = (byte*)(scan0 + (k * stride));
                    for (int l = 0; l < M; l++) {
                        // Only the first byte of each pixel is taken as the single channel; the
                        // other bpp - 1 bytes are skipped.
                        d[k * M + l] = addr[l * bpp + 0];
                    }
                }
            } else if (typeof(T) == typeof(double)) {
                double[] d = (double[])(object)data;
                for (int k = 0; k < N; k++) {
                    byte* addr = (byte*)(scan0 + (k * stride));
                    for (int l = 0; l < M; l++) {
                        d[k * M + l] = addr[l * bpp + 0];
                    }
                }
            } else if (typeof(T) == typeof(byte)) {
                byte[] d = (byte[])(object)data;
                for (int k = 0; k < N; k++) {
                    byte* addr = (byte*)(scan0 + (k * stride));
                    for (int l = 0; l < M; l++) {
                        d[k * M + l] = addr[l * bpp + 0];
                    }
                }
            } else {
                for (int k = 0; k < N; k++) {
                    byte* addr = (byte*)(scan0 + (k * stride));
                    for (int l = 0; l < M; l++) {
                        data[k * M + l] = (T)Convert.ChangeType(addr[l * bpp + 0], typeof(T));
                    }
                }
            }
        }

        /// <summary>
        /// Copies three interleaved channels per pixel; bpp may exceed 3, and any extra bytes are
        /// skipped.
        /// </summary>
        private static unsafe void CopyBitmapData_RGB(IntPtr scan0, T[] data, int[] dims, int stride, bool swapRB = false) {
            int N = dims[0], M = dims[1], bpp = dims[2];
            // With swapRB the first and third source bytes trade places, so BGR-ordered input
            // comes out as R, G, B; green at offset 1 never moves.
            int R = swapRB ? 2 : 0, B = swapRB ? 0 : 2;
            if (typeof(T) == typeof(float)) {
                float[] d = (float[])(object)data;
                for (int k = 0; k < N; k++) {
                    byte* addr = (byte*)(scan0 + (k * stride));
                    for (int l = 0; l < M; l++) {
                        // Pixel (k, l) takes three slots starting at 3 * (k * M + l); e.g. with M
                        // = 4, pixel (1, 2) starts at index 18.
                        d[3 * (k * M + l)] = addr[l * bpp + R];
                        d[3 * (k * M + l) + 1] = addr[l * bpp + 1];
                        d[3 * (k * M + l) + 2] = addr[l * bpp + B];
                    }
                }
            } else if (typeof(T) == typeof(double)) {
                double[] d = (double[])(object)data;
                for (int k = 0; k < N; k++) {
                    byte* addr = (byte*)(scan0 + (k * stride));
                    for (int l = 0; l < M; l++) {
                        d[3 * (k * M + l)] = addr[l * bpp + R];
                        d[3 * (k * M + l) + 1] = addr[l * bpp + 1];
                        d[3 * (k * M + l) + 2] = addr[l * bpp + B];
                    }
                }
            } else if (typeof(T) == typeof(byte)) {
                byte[] d = (byte[])(object)data;
                for (int k = 0; k < N; k++) {
                    byte* addr = (byte*)(scan0 + (k * stride));
                    for (int l = 0; l < M; l++) {
                        d[3 * (k * M + l)] = addr[l * bpp + R];
                        d[3 * (k * M + l) + 1] = addr[l * bpp + 1];
                        d[3 * (k * M + l) + 2] = addr[l * bpp + B];
                    }
                }
            } else {
                for (int k = 0; k < N; k++) {
                    byte* addr = (byte*)(scan0 + (k * stride));
                    for (int l = 0; l < M; l++) {
                        data[3 * (k * M + l)] = (T)Convert.ChangeType(addr[l * bpp + R], typeof(T));
                        data[3 * (k * M + l) + 1] = (T)Convert.ChangeType(addr[l * bpp + 1], typeof(T));
                        data[3 * (k * M + l) + 2] = (T)Convert.ChangeType(addr[l * bpp + B], typeof(T));
                    }
                }
            }
        }

        /// <summary>
        /// Copies four interleaved channels per pixel (R, G, B, A); a source without an alpha
        /// byte (bpp of 3) gets an opaque alpha of 255.
        /// </summary>
        private static unsafe void CopyBitmapData_RGBA(IntPtr scan0, T[] data, int[] dims, int stride, bool swapRB = false) {
            int N = dims[0], M = dims[1], bpp = dims[2];
            int R = swapRB ? 2 : 0, B = swapRB ? 0 : 2;
            float[] f = (object)data as float[];
            double[] d = (object)data as double[];
            byte[] b = (object)data as byte[];
            for (int k = 0; k < N; k++) {
                byte* addr = (byte*)(scan0 + (k * stride));
                for (int l = 0; l < M; l++) {
                    byte* px = addr + l * bpp;
                    byte a = bpp > 3 ? px[3] : (byte)255;
                    int i = 4 * (k * M + l);
                    if (f != null) {
                        f[i] = px[R]; f[i + 1] = px[1]; f[i + 2] = px[B]; f[i + 3] = a;
                    } else if (d != null) {
                        d[i] = px[R]; d[i + 1] = px[1]; d[i + 2] = px[B]; d[i + 3] = a;
                    } else if (b != null) {
                        b[i] = px[R]; b[i + 1] = px[1]; b[i + 2] = px[B]; b[i + 3] = a;
                    } else {
                        data[i] = (T)Convert.ChangeType(px[R], typeof(T));
                        data[i + 1] = (T)Convert.ChangeType(px[1], typeof(T));
                        data[i + 2] = (T)Convert.ChangeType(px[B], typeof(T));
                        data[i + 3] = (T)Convert.ChangeType(a, typeof(T));
                    }
                }
            }
        }

        /// <summary>
        /// Allocates the matrix.
        /// </summary>
        /// <returns>The allocated matrix.</returns>
        /// <param name="matrixFactory">The matrix factory used for allocating a matrix.</param>
        /// <param name="dims">Array dimensions.</param>
        public virtual Matrix AllocateMatrix(IMatrixFactory matrixFactory, int[] dims) {
            // The matrix is forced onto the CPU so that Process can write into its raw array
            // directly.
            return matrixFactory.Alloc(
                    AllocationFlags.ApplyUserAttributes | AllocationFlags.ForceCPUTarget,
                    typeof(T), dims);
        }

        /// <summary>
        /// Copies image data from a native (unmanaged) memory block to the destination matrix.
        /// </summary>
        /// <param name="dstPixelFormat">The destination pixel format.</param>
        /// <param name="srcImagePtr">The source memory block address.</param>
        /// <param name="dstMatrix">The destination matrix.</param>
        /// <param name="srcDims">Source dimensions.</param>
        /// <param name="strideIn">Source stride width.</param>
        /// <param name="swapRB">Whether to swap red and blue color channels.</param>
        public virtual void Process(OutputPixelFormat dstPixelFormat, IntPtr srcImagePtr, Matrix dstMatrix,
            int[] srcDims, int strideIn, bool swapRB = true) {
            // BeginWrite comes before taking the raw array so the writes that follow go through
            // the write path of the matrix.
            dstMatrix.BeginWrite();
            T[] data = dstMatrix.raw_ptr<T>();
            // Any format other than Y or RGB is copied as RGBA.
            switch (dstPixelFormat) {
                case OutputPixelFormat.Y:
                    CopyBitmapData_Y(srcImagePtr, data, srcDims, strideIn);
                    break;
                case OutputPixelFormat.RGB:
                    CopyBitmapData_RGB(srcImagePtr, data, srcDims, strideIn, swapRB);
                    break;
                default:
                    CopyBitmapData_RGBA(srcImagePtr, data, srcDims, strideIn, swapRB);
                    break;
            }
        }

        /// <summary>
        /// Releases unmanaged resources.
        /// </summary>
        public virtual void Dispose() {
        }
    }
}
