/*
 * Wraps the CUDA driver JIT linker so that several inputs can be combined into one cubin image.
 * The constructor registers options for wall time, the info and error log buffers, and verbose
 * logging. Any further options must be added before the first AddFile or AddData, because that
 * call creates the link state from the options collected so far. Link then completes the image.
 * Array-valued options stay pinned in handles until Dispose so the driver can keep writing into
 * them, which is what makes the log properties readable after a link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GASS.CUDA;
using System.Runtime.InteropServices;
using GASS.CUDA.Types;

namespace Quasar.Computations.CUDA
{
    internal sealed class CuLinker : IDisposable
    {
        GASS.CUDA.CUDA cuda;
        CUlinkstate linkState;
        List<CUjitOption> options = new List<CUjitOption>();
        List<IntPtr> values = new List<IntPtr>();
        List<GCHandle> handles = new List<GCHandle>();
        /// <summary>
        /// Single-element buffer the driver fills with the wall time of the link.
        /// </summary>
        float[] wallTime = new float[1];
        byte[] infoLogBuffer = new byte[8192];
        byte[] errorLogBuffer = new byte[8192];

        public CuLinker(GASS.CUDA.CUDA cuda)
        {
            this.cuda = cuda;

            AddOption(CUjitOption.WallTime, wallTime);
            AddOption(CUjitOption.InfoLogBuffer, infoLogBuffer);
            AddOption(CUjitOption.InfoLogBufferSizeBytes, infoLogBuffer.Length);
            AddOption(CUjitOption.ErrorLogBuffer, errorLogBuffer);
            AddOption(CUjitOption.ErrorLogBufferSizeBytes, errorLogBuffer.Length);
            AddOption(CUjitOption.LogVerbose, 1);
        }

        public void AddFile(string fileName, CUjitInputType inputType) 
        {
            // Creates the link state on first use, freezing the option list at this point.
            if (linkState.Pointer == IntPtr.Zero)
                cuda.LastError = CUDADriver.cuLinkCreate((uint)options.Count, options.ToArray(), values.ToArray(), ref linkState);
            
            cuda.LastError = CUDADriver.cuLinkAddFile(linkState, 
                inputType,
                fileName,
                0,
                null,
                null);
        }

        public void AddData(byte[] data, string name, CUjitInputType inputType)
        {
            if (linkState.Pointer == IntPtr.Zero)
                cuda.LastError = CUDADriver.cuLinkCreate((uint)options.Count, options.ToArray(), values.ToArray(), ref linkState);
   
            // Pinned only for the duration of the add call; the handle is freed right after it
            // returns.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            cuda.LastError = CUDADriver.cuLinkAddData(linkState,
                                     inputType,
                                     handle.AddrOfPinnedObject(),
                                     new IntPtr(data.Length),
                                     name,
                                     0,
                                     null,
                                     null);

            handle.Free();
        }

        public void AddOption<T>(CUjitOption option, T[] value) where T : struct
        {
            // The pinned address is passed as the option value, and the handle is kept so it can
            // be freed in Dispose.
            GCHandle handle = GCHandle.Alloc(value, GCHandleType.Pinned);
            options.Add(option);
            values.Add(handle.AddrOfPinnedObject());
            handles.Add(handle);
        }

        public void AddOption(CUjitOption option, int val)
        {
            options.Add(option);
            // Scalar options carry their value in the pointer slot itself rather than behind an
            // address.
            values.Add((IntPtr)val);
        }

        public void Link(out IntPtr cubinOut, out IntPtr sizeOut)
        {
            // Both outputs come from the driver; the cubin memory belongs to the link state and is
            // released when it is destroyed.
            cuda.LastError = CUDADriver.cuLinkComplete(linkState, out cubinOut, out sizeOut);
        }

        static string GetString(byte[] data)
        {
            Encoding enc = System.Text.Encoding.ASCII;
            // The driver writes a zero-terminated string, so text stops at the first zero byte.
            // For example, bytes "ok" followed by a zero give "ok"; with no zero, all 8192 bytes
            // are decoded.
            int firstEmptyByteIndex = Array.FindIndex(data, 0, x => x == 0x00);
            if (firstEmptyByteIndex < 0)
                return enc.GetString(data);
            else
                return enc.GetString(data, 0, firstEmptyByteIndex);
        }

        public string InfoLogBuffer
        {
            get
            {
                return GetString(infoLogBuffer);
            }
        }

        public string ErrorLogBuffer
        {
            get
            {
                return GetString(errorLogBuffer);
            }
        }

        public void Dispose()
        {
            CUDADriver.cuLinkDestroy(linkState);
 
            foreach (GCHandle handle in handles)
                handle.Free();
        }
    }
}
