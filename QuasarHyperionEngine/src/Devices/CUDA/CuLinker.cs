/*
 * Wraps the CUDA driver's JIT link API. Options are collected first, the link state is created
 * with them on the first AddFile or AddData, inputs are added, Link completes the image, and
 * Dispose destroys the state and unpins the option buffers. The constructor registers a wall-time
 * output, 8 KB info and error log buffers and verbose logging; after linking, the logs can be read
 * through InfoLogBuffer and ErrorLogBuffer.
 */
namespace Quasar.HyperionEngine.Devices.CUDA
{
    using GASS.CUDA;
    using GASS.CUDA.Types;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;

    internal sealed class CuLinker : IDisposable
    {
        private CUDA cuda;
        private CUlinkstate linkState;
        /// <summary>
        /// options and values are parallel lists passed together to cuLinkCreate, so entry i of
        /// values belongs to option i.
        /// </summary>
        private List<CUjitOption> options = new List<CUjitOption>();
        private List<IntPtr> values = new List<IntPtr>();
        /// <summary>
        /// Pinned option buffers; they are held until Dispose because the driver writes wall time
        /// and logs into them during linking.
        /// </summary>
        private List<GCHandle> handles = new List<GCHandle>();
        private float[] wallTime = new float[1];
        private byte[] infoLogBuffer = new byte[8192];
        private byte[] errorLogBuffer = new byte[8192];


        public CuLinker(CUDA cuda)
        {
            this.cuda = cuda;
            this.AddOption<float>(CUjitOption.CU_JIT_WALL_TIME, this.wallTime);
            this.AddOption<byte>(CUjitOption.CU_JIT_INFO_LOG_BUFFER, this.infoLogBuffer);
            this.AddOption(CUjitOption.CU_JIT_INFO_LOG_BUFFER_SIZE_BYTES, this.infoLogBuffer.Length);
            this.AddOption<byte>(CUjitOption.CU_JIT_ERROR_LOG_BUFFER, this.errorLogBuffer);
            this.AddOption(CUjitOption.CU_JIT_ERROR_LOG_BUFFER_SIZE_BYTES, this.errorLogBuffer.Length);
            this.AddOption(CUjitOption.CU_JIT_LOG_VERBOSE, 1);
        }

        public void AddFile(string fileName, CUjitInputType inputType)
        {
            // The state is created lazily with whatever options exist at this point, so AddOption
            // calls after the first add never reach the linker.
            if (linkState.Pointer == IntPtr.Zero) {
                cuda.LastError = CUDADriver.cuLinkCreate((uint)this.options.Count, this.options.ToArray(), this.values.ToArray(), ref linkState);
            }
            this.cuda.LastError = CUDADriver.cuLinkAddFile(this.linkState, inputType, fileName, 0, null, null);
        }

        public void AddData(byte[] data, string name, CUjitInputType inputType)
        {
            // Can only add options on first add
            if (linkState.Pointer == IntPtr.Zero)
            {
                cuda.LastError = CUDADriver.cuLinkCreate((uint)options.Count, options.ToArray(), values.ToArray(), ref linkState);
            }
            // cuLinkAddData pointer does not get used by cuLinkComplete, or cuLinkDestroy so it must be pinned manually
            // rather than allowing the cuda.LastError to perform the marshalling
            GCHandle pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);
            cuda.LastError = CUDADriver.cuLinkAddData(linkState, inputType, pinnedData.AddrOfPinnedObject(), new IntPtr(data.Length), name, 0, null, null);
            pinnedData.Free();
        }

        /// <summary>
        /// Array options pass the address of the pinned array so the driver can fill it, as with
        /// the one-float wall-time slot.
        /// </summary>
        public void AddOption<T>(CUjitOption option, T[] value) where T : struct
        {
            GCHandle valueHandle = GCHandle.Alloc((T[])value, GCHandleType.Pinned);
            options.Add(option);
            values.Add(valueHandle.AddrOfPinnedObject());
            handles.Add(valueHandle);
        }

        /// <summary>
        /// Scalar options carry the value itself in the pointer slot, as the JIT option API
        /// expects, so nothing is pinned.
        /// </summary>
        public void AddOption(CUjitOption option, int val)
        {
            options.Add(option);
            values.Add(new IntPtr(val));
        }

        /// <summary>
        /// cubinOut points into memory owned by the link state, so the image must be used or copied
        /// before Dispose.
        /// </summary>
        public void Link(out IntPtr cubinOut, out IntPtr sizeOut)
        {
            cuda.LastError = CUDADriver.cuLinkComplete(linkState, out cubinOut, out sizeOut);
        }

        /// <summary>
        /// The text is read as ASCII up to the first zero byte, or as the whole 8192-byte buffer
        /// when it has no zero byte.
        /// </summary>
        private static string GetString(byte[] data)
        {
            var strEnc = Encoding.ASCII;
            var strEnd = Array.FindIndex(data, 0, x => x == '\0');
            if (strEnd >= 0)
                return strEnc.GetString(data, 0, strEnd);
            else
                return strEnc.GetString(data);
        }

        public string InfoLogBuffer
        {
            get { return GetString(infoLogBuffer); }
        }

        public string ErrorLogBuffer
        {
            get { return GetString(errorLogBuffer); }
        }

        /// <summary>
        /// Destroys the link state and then frees every pinned option handle.
        /// </summary>
        public void Dispose()
        {
            CUDADriver.cuLinkDestroy(linkState);
            foreach (var handle in handles)
                handle.Free();
        }
    }
}
