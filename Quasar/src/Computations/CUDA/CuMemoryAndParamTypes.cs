using System;
using System.Collections.Generic;

using GASS.CUDA;
using GASS.CUDA.Types;

namespace Quasar.Computations.CUDA
{
    /// <summary>
    /// Flags describe what part of the memory block should be locked
    /// </summary>
    [Flags]
    public enum CuLockModes
    {
        /// <summary>
        /// Bits combine: DeviceMemory | TextureMemory = 0x3 locks both parts of the pair.
        /// </summary>
        DeviceMemory = 0x1,     /// lock device part of the pair
        TextureMemory = 0x2,    /// lock texture part of the pair 
    }

    /// <summary>
    /// Describes the location data is stored
    /// </summary>
    [Flags]
    public enum CuMemFlags
    {
        /// <summary>
        /// None is zero, so it can only be tested by comparing the whole value, never with a bit
        /// test.
        /// </summary>
        None = 0x0,

        /// <summary>
        /// Location bits fill the low nibble. Each dirty bit below is its location bit shifted left
        /// by four, e.g. InDeviceMemory 0x2 pairs with DirtyInDevMem 0x20.
        /// </summary>
        InSystemMemory = 0x1,   /// in host (system) memroy
        InDeviceMemory = 0x2,   /// in device memory
        InUnmanagedMemory = 0x4,   /// in host (system) memroy, pinnable (unmanaged)
        InTextureMemory = 0x8,   /// in dedicated texture memory

        DirtyInSysMem = 0x10,  /// memory block requires transfer to the host memory   
        DirtyInDevMem = 0x20,  /// memory block requires transfer to the device memory 
        DirtyInUnmanagedMem = 0x40,  /// memory block requires transfer to the unmanaged memory 
        DirtyInTextureMem = 0x80,  /// memory block requires transfer to the texture memory   
        /// <summary>
        /// Dirty = 0xF0, so (flags &amp; Dirty) != 0 tells whether any location still awaits a
        /// transfer.
        /// </summary>
        Dirty = DirtyInSysMem | DirtyInDevMem | DirtyInUnmanagedMem | DirtyInTextureMem,

        /// <summary>
        /// Pin and unified bits start at 0x100, clear of both the location and dirty nibbles.
        /// </summary>
        PinnedInDevMem = 0x100, /// device part of the block is pinned even if ref count = 0
        PinnedInSysMem = 0x200, /// host part of the block is pinned even if ref count = 0
        PinnedHostMem = 0x400,
        UnifiedMem = 0x800,  /// array is allocated in unified memory

        /// <summary>
        /// Disposed shares the value 0 with None, so the two cannot be told apart from the flags
        /// alone.
        /// </summary>
        Disposed = 0x0,  /// memory block has been disposed
    }

    /// <summary>
    /// IPinnableObject encapsulates a block of data stored in one of the following memory locations:
    ///     Host (system) memory
    ///     Unmanaged (pinnable) host memory
    ///     CUDA GPU device memory
    ///     CUDA GPU texture memory
    /// 
    /// The main duty for this object is to synchronize contents of the memory blocks.
    /// 
    /// Synchronization is performed by copying data to/from host/device/texture memory.
    /// Object tracks relevance of data held in each memory location, i.e. doesn't need to
    /// perform a sync operation if already performed before and no intermediate modifications
    /// were made to the data.
    /// 
    /// It is upon consumer to decide when the underlying memory block must be synced.
    /// </summary>
    public interface IPinnableObject : IRefCountable
    {
        /// <summary>
        /// Memory address to access data on thsi device
        /// </summary>
        CUdeviceptr deviceptr { get; }

        /// <summary>
        /// Returns MemFlags assicated with this pinnable object, indicating where data are initially stored
        /// </summary>
        CuMemFlags MemFlags { get; }

        /// <summary>
        /// Adds dirty flag, thus invalidating data in the device memory
        /// </summary>
        void SetDirtyInDeviceMemory();

        /// <summary>
        /// Adds dirty flag, thus invalidating data in the texture storage
        /// </summary>
        void SetDirtyInTextureMemory();

        /// <summary>
        /// Adds dirty flag, thus invalidating data in the system/host memory
        /// </summary>
        void SetDirtyInSystemMemory();

        /// <summary>
        /// SYNC to DEVICE: Copies valid data to device memory. This method can be used when we
        /// know in advance that the data that are held in device memory must be reinitialized, thus
        /// saving GPU memory traffic.
        /// </summary>
        void TransferToDeviceMemory(CuStream stream, bool nocopy);

        /// <summary>
        /// SYNC FROM DEVICE: Copies valid data to system memory. Possible source are device memory
        /// and texture array.
        /// </summary>
        void TransferToSystemMemory(CuStream stream);

        /// <summary>
        /// SYNC TO TEXTURE ARRAY
        /// </summary>
        void TransferToArrayMemory(CuStream stream, bool nocopy);

        /// <summary>
        /// Estimates memory consumption of this object.
        /// </summary>
        long EstimateMemoryFootprint();

        /// <summary>
        /// Performs special allocation operation of the device part of the memory.
        /// </summary>
        void AcquireDeviceResources();

        /// <summary>
        /// Disposes unmanaged device resources within block scope.
        /// </summary>
        void DisposeDeviceResources();

        /// <summary>
        /// Procedure is called when state of this object pinnable is changed.
        /// </summary>
        void OnPinnedStateChanged(CuCommand cmd, Queue<IPinnableObject> pinQ, bool pinned,
            ReadWriteModes readWriteMode);

        /// <summary>
        /// Increments ref counter
        /// </summary>
        void InternalAddRef();

        /// <summary>
        /// Decrements ref counter
        /// </summary>
        void InternalReleaseRef();

        /// <summary>
        /// Returns globally unique identifier of this object
        /// </summary>
        int GetOid();
    }

    /// <summary>
    /// Identifier of a parameter type passed to a CUDA kernel.
    /// </summary>
    public enum ParamTypes
    {
        /// <summary>
        /// Later members take consecutive values in declaration order, so inserting one renumbers
        /// everything after it. Each group starts at its scalar: Scalar = 1, Half = 5, Float = 9,
        /// Double = 13, Complex = 17, Int = 21.
        /// </summary>
        IntPtr = 0,

        #region POD types

        Scalar,
        Scalar2,
        Scalar3,
        Scalar4,

        Half,
        Half2,
        Half3,
        Half4,

        Float,
        Float2,
        Float3,
        Float4,

        Double,
        Double2,
        Double3,
        Double4,

        /// <summary>
        /// These four are distinct complex types, not widths 1 to 4 like the neighbouring groups.
        /// </summary>
        Complex,
        FloatComplex,
        HalfComplex,
        DoubleComplex,

        Int,
        Int2,
        Int3,
        Int4,

        /// <summary>
        /// Struct = 25 sits alone between the Int and Char groups, which gives Char = 26, Short =
        /// 30 and Long = 34.
        /// </summary>
        Struct,

        Char,
        Char2,
        Char3,
        Char4,

        Short,
        Short2,
        Short3,
        Short4,

        Long,
        Long2,
        Long3,
        Long4
        #endregion //POD types
    }

    /// <summary>
    /// Implicit numbering from IntPtr = 0 gives Single = 1, Char = 4, SingleComplex = 8 and Struct
    /// = 11. Equal names here and in ParamTypes do not share numbers.
    /// </summary>
    public enum MappedParamTypes
    {
        IntPtr = 0,

        Single,
        Double,
        Half,

        Char,
        Short,
        Int,
        Long,

        SingleComplex,
        DoubleComplex,
        HalfComplex,

        Struct
    }
}
