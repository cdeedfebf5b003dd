using System;
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;

namespace Quasar.Computations.CUDA
{
    public sealed partial class CuEngine
    {
        /// <summary>
        /// Reports an error that a kernel recorded in its module's error record (bounds checks,
        /// overflow, error()/assert in kernel code, dynamic memory), or that CUDA reported for the
        /// launch. The variable involved is found by matching the recorded address against the
        /// device memory of the arguments and closure variables. Synchronous checks throw; checks
        /// run from a stream callback print the message, as there is no caller to throw to.
        /// </summary>
        private void CheckKernelErrors(QLambdaExpression kernel, QValue[] args, ErrorArgs error, CUResult cuerror, bool synchronous)
        {
            if (error.code == ErrorCodes.None && cuerror == CUResult.Success)
                return;

            FunctionDescriptor fd = kernel.functionDescriptor;
            string varname = null;
            if ((ulong)error.target != 0)
            {
                if (error.code == ErrorCodes.UserError || error.code == ErrorCodes.AssertionFailed)
                {
                    // The message of error()/assert is a character string in device memory.
                    var text = new byte[System.Math.Max(0, error.target_bytes)];
                    if (text.Length > 0)
                        cuda.CopyDeviceToHost<byte>(error.target, text);
                    varname = System.Text.Encoding.ASCII.GetString(text).TrimEnd('\0');
                }
                else
                {
                    varname = "shared/local memory/closure variables";
                    for (int i = 0; i < fd.inArgs.Length && i < args.Length; i++)
                    {
                        var obj = args[i].value as IPinnableObject;
                        if (obj != null && (ulong)obj.deviceptr == (ulong)error.target)
                        {
                            varname = fd.inArgs[i].name;
                            break;
                        }
                    }
                }
            }

            string message = cuerror != CUResult.Success ? string.Format("CUDA error {0}", cuerror) : DescribeKernelError(error.code);
            string text2 = string.Format(varname != null ? "(parallel_do) {0} - {1}: {2}" : "(parallel_do) {0} - {1}", fd.name, message, varname);

            // The record is cleared so the next launch of the module does not report it again.
            CUdeviceptr errorPtr;
            GetModuleErrorPointer(fd.declaring_module, out errorPtr);
            if ((ulong)errorPtr != 0)
                cuda.ZeroDeviceMemory(errorPtr, 0, (SizeT)System.Runtime.InteropServices.Marshal.SizeOf(typeof(ErrorArgs)));

            if (synchronous)
                throw new InvalidOperationException(text2);
            CoreLibrary.StdOut.WriteLine(text2);
        }

        private static string DescribeKernelError(ErrorCodes code)
        {
            switch (code)
            {
                case ErrorCodes.OutOfBounds: return "index out of bounds detected";
                case ErrorCodes.Overflow: return "integer overflow detected";
                case ErrorCodes.UserError: return "error from user-code";
                case ErrorCodes.NanOrInf: return "NaN (Not a number) or Inf (Infinite) value detected";
                case ErrorCodes.NaN: return "NaN (Not a number) value detected";
                case ErrorCodes.AssertionFailed: return "assertion failed";
                case ErrorCodes.DynMemBlockSizeTooLarge: return "the requested data dimensions for dynamic allocation were too large";
                case ErrorCodes.DynMemOutOfMemory: return "not sufficient memory in the dynamic memory pool";
                case ErrorCodes.DynMemInvalidState: return "the CUDA dynamic memory system entered an invalid state";
                default: return string.Format("unspecified error: {0}", (int)code);
            }
        }
    }
}
