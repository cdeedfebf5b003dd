/*
 * Declares a progress callback that receives an input size and an output size as 64-bit integers.
 */
namespace Quasar.Utils.Compress
{
    using System;

    public interface ICodeProgress
    {
        void SetProgress(Int64 inSize, Int64 outSize);
    }
}
