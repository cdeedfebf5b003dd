/*
 * Bit flags, one bit each, marking which built-in position, block, grid and warp values a kernel
 * has, and whether it uses shared memory.
 */
using System;

namespace Quasar.Compiler.Backends.LLVM
{
    [Flags]
    public enum LLVMKernelFlags
    {
        none = 0,
        has_pos  = 1,   // has_global_xpos
        has_blkpos = 2,  // has_shared_xpos
        has_blkdim = 4,
        has_blkidx = 8,   // has_blockIdx_x
        has_blkcnt = 16,  // has_gridDim_x
        has_warpsize = 32,
        use_shared_mem = 64,
    }
}
