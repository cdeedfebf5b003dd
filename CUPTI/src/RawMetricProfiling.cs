/*
 * Keeps seven fixed-layout parameter blocks in unmanaged memory so managed code can fill their
 * fields and pass their addresses, exposed through __Instance. Every wrapper class here follows
 * one pattern. A nested __Internal struct with explicit byte offsets mirrors the native layout,
 * __Instance holds the block's address, and __ownsNativeInstance records whether Dispose must free
 * it. Owning wrappers allocate with Marshal.AllocHGlobal and add themselves to their class's
 * static NativeToManagedMap, keyed by that address. Dispose removes the entry, frees owned memory
 * and zeroes __Instance, while wrappers built over a raw pointer only borrow the memory.
 */
namespace CUPTI {
  using System;
  using System.Runtime.InteropServices;
  using System.Security;

  /// <summary>
  /// <para>Params for NVPW_CounterDataCombiner_CreateRange</para>
  /// </summary>
  public unsafe class NVPW_CounterDataCombinerCreateRangeParams : IDisposable
  {
    /// <summary>
    /// Explicit layout puts each field at a fixed byte offset. Size 48 is six 8-byte slots at
    /// offsets 0 through 40 (40 + 8 = 48), so sizeof(__Internal) and every AllocHGlobal below
    /// request exactly 48 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct __Internal
    {
      /// <summary>
      /// Nothing in this class writes this field, and AllocHGlobal does not zero the memory it
      /// returns. A caller therefore has to set it, and every other field, before the block is
      /// used.
      /// </summary>
      [FieldOffset(0)]
      internal ulong structSize;

      [FieldOffset(8)]
      internal global::System.IntPtr pPriv;

      /// <summary>
      /// Stored only as an address: this wrapper neither allocates nor frees what it points to, and
      /// copying the block duplicates the address, not the target.
      /// </summary>
      [FieldOffset(16)]
      internal global::System.IntPtr pCounterDataCombiner;

      /// <summary>
      /// numDescriptions and ppDescriptions sit in adjacent 8-byte slots. ppDescriptions is
      /// untyped, so nothing here ties the count to what the address refers to, and whoever fills
      /// the block keeps them consistent.
      /// </summary>
      [FieldOffset(24)]
      internal ulong numDescriptions;

      [FieldOffset(32)]
      internal global::System.IntPtr ppDescriptions;

      /// <summary>
      /// Last slot, occupying bytes 40 to 47 and ending the 48-byte block.
      /// </summary>
      [FieldOffset(40)]
      internal ulong rangeIndexDst;

      [SuppressUnmanagedCodeSecurity]
      [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0NVPW_CounterDataCombiner_CreateRange_Params@@QEAA@AEBU0@@Z")]
      internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
    }

    /// <summary>
    /// True only for a block this wrapper allocated (the public constructors and the struct-copying
    /// constructor). It is false for a wrapper over a borrowed pointer, so Dispose leaves that
    /// memory alone.
    /// </summary>
    protected bool __ownsNativeInstance;

    /// <summary>
    /// One static map per class, shared across threads, from block address to the owning wrapper.
    /// Owning constructors add the entry and Dispose removes it, so a wrapper stays reachable
    /// through the map, and is not collected, until it is disposed.
    /// </summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerCreateRangeParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerCreateRangeParams>();

    /// <summary>
    /// IntPtr.Zero before a pointer is attached and after Dispose; Dispose checks for that value to
    /// turn repeat calls into no-ops.
    /// </summary>
    public IntPtr __Instance { get; protected set; }

    /// <summary>
    /// Wraps an existing block without copying it. The result does not own the memory and is not
    /// added to NativeToManagedMap, so the block's lifetime stays with whoever supplied the
    /// pointer.
    /// </summary>
    internal static NVPW_CounterDataCombinerCreateRangeParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
    {
      return new NVPW_CounterDataCombinerCreateRangeParams((NVPW_CounterDataCombinerCreateRangeParams.__Internal*) native.ToPointer(), skipVTables);
    }

    /// <summary>
    /// Copies a struct value into fresh unmanaged memory through the private constructor below,
    /// giving an owning, registered wrapper independent of the argument.
    /// </summary>
    internal static NVPW_CounterDataCombinerCreateRangeParams __CreateInstance(NVPW_CounterDataCombinerCreateRangeParams.__Internal native, bool skipVTables = false)
    {
      return new NVPW_CounterDataCombinerCreateRangeParams(native, skipVTables);
    }

    /// <summary>
    /// Allocates sizeof(__Internal), 48 bytes here, and writes the whole struct into it. Pointer
    /// fields are copied as addresses, so the new block shares whatever they reference.
    /// </summary>
    private static void* __CopyValue(NVPW_CounterDataCombinerCreateRangeParams.__Internal native)
    {
      var ret = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerCreateRangeParams.__Internal));
      *(NVPW_CounterDataCombinerCreateRangeParams.__Internal*) ret = native;
      return ret.ToPointer();
    }

    /// <summary>
    /// Chains to the pointer constructor first so __Instance is set before ownership is claimed and
    /// the address is registered.
    /// </summary>
    private NVPW_CounterDataCombinerCreateRangeParams(NVPW_CounterDataCombinerCreateRangeParams.__Internal native, bool skipVTables = false)
      : this(__CopyValue(native), skipVTables)
    {
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// A null pointer leaves __Instance at IntPtr.Zero, so a later Dispose returns at once without
    /// touching the map or freeing anything.
    /// </summary>
    protected NVPW_CounterDataCombinerCreateRangeParams(void* native, bool skipVTables = false)
    {
      if (native == null)
        return;
      __Instance = new IntPtr(native);
    }

    /// <summary>
    /// Allocates an owned 48-byte block and registers it; its fields hold arbitrary bytes until
    /// written.
    /// </summary>
    public NVPW_CounterDataCombinerCreateRangeParams()
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerCreateRangeParams.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Allocates and registers a new owned block, then copies all 48 bytes from the source block.
    /// Afterwards the two wrappers share only what the copied pointer fields reference, and
    /// disposing one leaves the other intact.
    /// </summary>
    public NVPW_CounterDataCombinerCreateRangeParams(CUPTI.NVPW_CounterDataCombinerCreateRangeParams _0)
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerCreateRangeParams.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
      *((NVPW_CounterDataCombinerCreateRangeParams.__Internal*) __Instance) = *((NVPW_CounterDataCombinerCreateRangeParams.__Internal*) _0.__Instance);
    }

    /// <summary>
    /// Goes through the virtual overload so an override in a derived class also runs.
    /// </summary>
    public void Dispose()
    {
      Dispose(disposing: true);
    }

    /// <summary>
    /// Removes the map entry before freeing, so no lookup can hand out a wrapper whose block is
    /// already released. It then frees only owned memory and clears __Instance, making further
    /// calls no-ops.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (__Instance == IntPtr.Zero)
        return;
      NVPW_CounterDataCombinerCreateRangeParams __dummy;
      // TryRemove accepts a missing key, which is the case for a borrowed-pointer wrapper that was
      // never registered.
      NativeToManagedMap.TryRemove(__Instance, out __dummy);
      if (__ownsNativeInstance)
        Marshal.FreeHGlobal(__Instance);
      __Instance = IntPtr.Zero;
    }
  }

  /// <summary>
  /// <para>Params for NVPW_CounterDataCombiner_AccumulateIntoRange</para>
  /// </summary>
  public unsafe class NVPW_CounterDataCombinerAccumulateIntoRangeParams : IDisposable
  {
    /// <summary>
    /// Size 64: the uint dstMultiplier at 32 fills bytes 32 to 35, leaving 36 to 39 empty so
    /// pCounterDataSrc stays 8-byte aligned at 40. srcMultiplier at 56 ends at 60, and four
    /// trailing bytes bring the block to 64.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct __Internal
    {
      [FieldOffset(0)]
      internal ulong structSize;

      [FieldOffset(8)]
      internal global::System.IntPtr pPriv;

      /// <summary>
      /// Like pCounterDataSrc at offset 40, this is a raw address; copying the block copies the
      /// address, never the data behind it.
      /// </summary>
      [FieldOffset(16)]
      internal global::System.IntPtr pCounterDataCombiner;

      /// <summary>
      /// The two multipliers in this block are 32-bit unsigned integers, unlike the double
      /// multipliers of the weighted-sum block. Only whole factors from 0 to 4294967295 fit.
      /// </summary>
      [FieldOffset(24)]
      internal ulong rangeIndexDst;

      /// <summary>
      /// <para>multiplier for current value stored in destination counter data</para>
      /// </summary>
      [FieldOffset(32)]
      internal uint dstMultiplier;

      /// <summary>
      /// <para>CounterData to take the value from to accumulate into destination</para>
      /// <para>counter data</para>
      /// </summary>
      [FieldOffset(40)]
      internal global::System.IntPtr pCounterDataSrc;

      /// <summary>
      /// <para>range index of source counter data</para>
      /// </summary>
      [FieldOffset(48)]
      internal ulong rangeIndexSrc;

      /// <summary>
      /// <para>multiplier for value of source counter data</para>
      /// </summary>
      [FieldOffset(56)]
      internal uint srcMultiplier;

      [SuppressUnmanagedCodeSecurity]
      [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0NVPW_CounterDataCombiner_AccumulateIntoRange_Params@@QEAA@AEBU0@@Z")]
      internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
    }

    /// <summary>
    /// Set only by the allocating constructors; Dispose reads it to decide whether to free the
    /// 64-byte block.
    /// </summary>
    protected bool __ownsNativeInstance;

    /// <summary>
    /// A separate static from the maps in the other classes, so an address registered here is
    /// invisible to them.
    /// </summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerAccumulateIntoRangeParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerAccumulateIntoRangeParams>();

    public IntPtr __Instance { get; protected set; }

    /// <summary>
    /// Borrows the memory at the pointer: no copy, no ownership and no map entry.
    /// </summary>
    internal static NVPW_CounterDataCombinerAccumulateIntoRangeParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
    {
      return new NVPW_CounterDataCombinerAccumulateIntoRangeParams((NVPW_CounterDataCombinerAccumulateIntoRangeParams.__Internal*) native.ToPointer(), skipVTables);
    }

    /// <summary>
    /// Produces an owning wrapper whose 64 bytes start as a copy of the given struct.
    /// </summary>
    internal static NVPW_CounterDataCombinerAccumulateIntoRangeParams __CreateInstance(NVPW_CounterDataCombinerAccumulateIntoRangeParams.__Internal native, bool skipVTables = false)
    {
      return new NVPW_CounterDataCombinerAccumulateIntoRangeParams(native, skipVTables);
    }

    /// <summary>
    /// Copies all 64 bytes, including the padding after each uint multiplier.
    /// </summary>
    private static void* __CopyValue(NVPW_CounterDataCombinerAccumulateIntoRangeParams.__Internal native)
    {
      var ret = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerAccumulateIntoRangeParams.__Internal));
      *(NVPW_CounterDataCombinerAccumulateIntoRangeParams.__Internal*) ret = native;
      return ret.ToPointer();
    }

    /// <summary>
    /// Runs the pointer constructor first, then takes ownership and registers the new address.
    /// </summary>
    private NVPW_CounterDataCombinerAccumulateIntoRangeParams(NVPW_CounterDataCombinerAccumulateIntoRangeParams.__Internal native, bool skipVTables = false)
      : this(__CopyValue(native), skipVTables)
    {
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// With a null pointer __Instance stays IntPtr.Zero and the wrapper is inert.
    /// </summary>
    protected NVPW_CounterDataCombinerAccumulateIntoRangeParams(void* native, bool skipVTables = false)
    {
      if (native == null)
        return;
      __Instance = new IntPtr(native);
    }

    /// <summary>
    /// Fresh owned 64-byte block with unset contents, registered before it is returned.
    /// </summary>
    public NVPW_CounterDataCombinerAccumulateIntoRangeParams()
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerAccumulateIntoRangeParams.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// New owned block filled with a full copy of the source block; the source's pointer fields are
    /// shared, not duplicated.
    /// </summary>
    public NVPW_CounterDataCombinerAccumulateIntoRangeParams(CUPTI.NVPW_CounterDataCombinerAccumulateIntoRangeParams _0)
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerAccumulateIntoRangeParams.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
      *((NVPW_CounterDataCombinerAccumulateIntoRangeParams.__Internal*) __Instance) = *((NVPW_CounterDataCombinerAccumulateIntoRangeParams.__Internal*) _0.__Instance);
    }

    /// <summary>
    /// Forwards to the virtual overload.
    /// </summary>
    public void Dispose()
    {
      Dispose(disposing: true);
    }

    /// <summary>
    /// Order matters: unregister, then free if owned, then clear __Instance so a second call stops
    /// at the first check.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (__Instance == IntPtr.Zero)
        return;
      NVPW_CounterDataCombinerAccumulateIntoRangeParams __dummy;
      NativeToManagedMap.TryRemove(__Instance, out __dummy);
      if (__ownsNativeInstance)
        Marshal.FreeHGlobal(__Instance);
      __Instance = IntPtr.Zero;
    }
  }

  /// <summary>
  /// <para>Params for NVPW_CounterDataCombiner_SumIntoRange</para>
  /// </summary>
  public unsafe class NVPW_CounterDataCombinerSumIntoRangeParams : IDisposable
  {
    /// <summary>
    /// Size 48: six 8-byte slots with no multiplier fields, whereas the accumulate and weighted-sum
    /// blocks add two and grow to 64 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct __Internal
    {
      [FieldOffset(0)]
      internal ulong structSize;

      [FieldOffset(8)]
      internal global::System.IntPtr pPriv;

      [FieldOffset(16)]
      internal global::System.IntPtr pCounterDataCombiner;

      /// <summary>
      /// rangeIndexDst here and rangeIndexSrc at offset 40 are both unsigned 64-bit values, with
      /// the source address at 32 between them.
      /// </summary>
      [FieldOffset(24)]
      internal ulong rangeIndexDst;

      /// <summary>
      /// <para>CounterData to take the value from to add into destination</para>
      /// <para>counter data </para>
      /// </summary>
      [FieldOffset(32)]
      internal global::System.IntPtr pCounterDataSrc;

      /// <summary>
      /// <para>range index of source counter data</para>
      /// </summary>
      [FieldOffset(40)]
      internal ulong rangeIndexSrc;

      [SuppressUnmanagedCodeSecurity]
      [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0NVPW_CounterDataCombiner_SumIntoRange_Params@@QEAA@AEBU0@@Z")]
      internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
    }

    /// <summary>
    /// False for a wrapper built over a borrowed pointer, which keeps Dispose from freeing memory
    /// it did not allocate.
    /// </summary>
    protected bool __ownsNativeInstance;

    /// <summary>
    /// Holds each owning wrapper of this class until it is disposed.
    /// </summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerSumIntoRangeParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerSumIntoRangeParams>();

    public IntPtr __Instance { get; protected set; }

    /// <summary>
    /// Borrowed view of an existing 48-byte block; disposing it only clears __Instance.
    /// </summary>
    internal static NVPW_CounterDataCombinerSumIntoRangeParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
    {
      return new NVPW_CounterDataCombinerSumIntoRangeParams((NVPW_CounterDataCombinerSumIntoRangeParams.__Internal*) native.ToPointer(), skipVTables);
    }

    /// <summary>
    /// Owning copy of the given struct value, registered in the map.
    /// </summary>
    internal static NVPW_CounterDataCombinerSumIntoRangeParams __CreateInstance(NVPW_CounterDataCombinerSumIntoRangeParams.__Internal native, bool skipVTables = false)
    {
      return new NVPW_CounterDataCombinerSumIntoRangeParams(native, skipVTables);
    }

    /// <summary>
    /// One allocation plus a 48-byte struct copy; the returned pointer becomes __Instance of the
    /// new wrapper.
    /// </summary>
    private static void* __CopyValue(NVPW_CounterDataCombinerSumIntoRangeParams.__Internal native)
    {
      var ret = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerSumIntoRangeParams.__Internal));
      *(NVPW_CounterDataCombinerSumIntoRangeParams.__Internal*) ret = native;
      return ret.ToPointer();
    }

    /// <summary>
    /// Takes ownership only after the pointer constructor has stored the copied block's address.
    /// </summary>
    private NVPW_CounterDataCombinerSumIntoRangeParams(NVPW_CounterDataCombinerSumIntoRangeParams.__Internal native, bool skipVTables = false)
      : this(__CopyValue(native), skipVTables)
    {
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Null leaves the wrapper with no block at all.
    /// </summary>
    protected NVPW_CounterDataCombinerSumIntoRangeParams(void* native, bool skipVTables = false)
    {
      if (native == null)
        return;
      __Instance = new IntPtr(native);
    }

    /// <summary>
    /// Owned, registered and uninitialised: every field must be written before the block is read.
    /// </summary>
    public NVPW_CounterDataCombinerSumIntoRangeParams()
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerSumIntoRangeParams.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Independent copy: changing fields through one wrapper does not change the other, except data
    /// reached through the shared pointer fields.
    /// </summary>
    public NVPW_CounterDataCombinerSumIntoRangeParams(CUPTI.NVPW_CounterDataCombinerSumIntoRangeParams _0)
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerSumIntoRangeParams.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
      *((NVPW_CounterDataCombinerSumIntoRangeParams.__Internal*) __Instance) = *((NVPW_CounterDataCombinerSumIntoRangeParams.__Internal*) _0.__Instance);
    }

    /// <summary>
    /// Forwards to Dispose(true).
    /// </summary>
    public void Dispose()
    {
      Dispose(disposing: true);
    }

    /// <summary>
    /// Safe to call repeatedly because the first call zeroes __Instance and later calls return
    /// immediately.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (__Instance == IntPtr.Zero)
        return;
      NVPW_CounterDataCombinerSumIntoRangeParams __dummy;
      NativeToManagedMap.TryRemove(__Instance, out __dummy);
      if (__ownsNativeInstance)
        Marshal.FreeHGlobal(__Instance);
      __Instance = IntPtr.Zero;
    }
  }

  /// <summary>
  /// <para>Params for NVPW_CounterDataCombiner_WeightedSumIntoRange</para>
  /// </summary>
  public unsafe class NVPW_CounterDataCombinerWeightedSumIntoRangeParams : IDisposable
  {
    /// <summary>
    /// Size 64 with no padding: the doubles at 32 and 56 take 8 bytes each, so srcMultiplier ends
    /// exactly at byte 64.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct __Internal
    {
      [FieldOffset(0)]
      internal ulong structSize;

      [FieldOffset(8)]
      internal global::System.IntPtr pPriv;

      [FieldOffset(16)]
      internal global::System.IntPtr pCounterDataCombiner;

      /// <summary>
      /// Same field order as the accumulate block, but the multipliers are doubles, so fractional
      /// or negative weights such as 0.5 or -1.0 can be stored.
      /// </summary>
      [FieldOffset(24)]
      internal ulong rangeIndexDst;

      /// <summary>
      /// <para>multiplier for current value stored in destination counter data</para>
      /// </summary>
      [FieldOffset(32)]
      internal double dstMultiplier;

      /// <summary>
      /// <para>CounterData to take the value from to multiply/add into destination</para>
      /// <para>counter data </para>
      /// </summary>
      [FieldOffset(40)]
      internal global::System.IntPtr pCounterDataSrc;

      /// <summary>
      /// <para>range index of source counter data</para>
      /// </summary>
      [FieldOffset(48)]
      internal ulong rangeIndexSrc;

      /// <summary>
      /// <para>multiplier for value of source counter data</para>
      /// </summary>
      [FieldOffset(56)]
      internal double srcMultiplier;

      [SuppressUnmanagedCodeSecurity]
      [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0NVPW_CounterDataCombiner_WeightedSumIntoRange_Params@@QEAA@AEBU0@@Z")]
      internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
    }

    /// <summary>
    /// Records whether this wrapper allocated its 64-byte block.
    /// </summary>
    protected bool __ownsNativeInstance;

    /// <summary>
    /// Entries live from an owning constructor until Dispose; borrowed wrappers never appear here.
    /// </summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerWeightedSumIntoRangeParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerWeightedSumIntoRangeParams>();

    public IntPtr __Instance { get; protected set; }

    /// <summary>
    /// Reinterprets the pointer as this block type without checking its size or contents.
    /// </summary>
    internal static NVPW_CounterDataCombinerWeightedSumIntoRangeParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
    {
      return new NVPW_CounterDataCombinerWeightedSumIntoRangeParams((NVPW_CounterDataCombinerWeightedSumIntoRangeParams.__Internal*) native.ToPointer(), skipVTables);
    }

    /// <summary>
    /// Creates an owning wrapper holding a copy of the struct, including both doubles.
    /// </summary>
    internal static NVPW_CounterDataCombinerWeightedSumIntoRangeParams __CreateInstance(NVPW_CounterDataCombinerWeightedSumIntoRangeParams.__Internal native, bool skipVTables = false)
    {
      return new NVPW_CounterDataCombinerWeightedSumIntoRangeParams(native, skipVTables);
    }

    /// <summary>
    /// Allocates 64 bytes and copies the struct value into them.
    /// </summary>
    private static void* __CopyValue(NVPW_CounterDataCombinerWeightedSumIntoRangeParams.__Internal native)
    {
      var ret = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerWeightedSumIntoRangeParams.__Internal));
      *(NVPW_CounterDataCombinerWeightedSumIntoRangeParams.__Internal*) ret = native;
      return ret.ToPointer();
    }

    /// <summary>
    /// Owning path: copy first, then claim ownership and register.
    /// </summary>
    private NVPW_CounterDataCombinerWeightedSumIntoRangeParams(NVPW_CounterDataCombinerWeightedSumIntoRangeParams.__Internal native, bool skipVTables = false)
      : this(__CopyValue(native), skipVTables)
    {
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// A null pointer produces a wrapper whose Dispose does nothing.
    /// </summary>
    protected NVPW_CounterDataCombinerWeightedSumIntoRangeParams(void* native, bool skipVTables = false)
    {
      if (native == null)
        return;
      __Instance = new IntPtr(native);
    }

    /// <summary>
    /// Allocates 64 owned bytes; the two doubles start as whatever bit patterns the memory held.
    /// </summary>
    public NVPW_CounterDataCombinerWeightedSumIntoRangeParams()
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerWeightedSumIntoRangeParams.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Copies the source's 64 bytes, so both multipliers and both indices match the source at the
    /// moment of the copy.
    /// </summary>
    public NVPW_CounterDataCombinerWeightedSumIntoRangeParams(CUPTI.NVPW_CounterDataCombinerWeightedSumIntoRangeParams _0)
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerWeightedSumIntoRangeParams.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
      *((NVPW_CounterDataCombinerWeightedSumIntoRangeParams.__Internal*) __Instance) = *((NVPW_CounterDataCombinerWeightedSumIntoRangeParams.__Internal*) _0.__Instance);
    }

    /// <summary>
    /// Forwards to the virtual overload.
    /// </summary>
    public void Dispose()
    {
      Dispose(disposing: true);
    }

    /// <summary>
    /// Unregisters first, frees the block only if owned, then clears __Instance.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (__Instance == IntPtr.Zero)
        return;
      NVPW_CounterDataCombinerWeightedSumIntoRangeParams __dummy;
      NativeToManagedMap.TryRemove(__Instance, out __dummy);
      if (__ownsNativeInstance)
        Marshal.FreeHGlobal(__Instance);
      __Instance = IntPtr.Zero;
    }
  }

  /// <summary>
  /// <para>Params for NVPA_SupportedChipNames</para>
  /// </summary>
  public unsafe class NVPA_SupportedChipNames : IDisposable
  {
    /// <summary>
    /// Size 32: the two header slots at 0 and 8, a pointer at 16 and a count at 24.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct __Internal
    {
      [FieldOffset(0)]
      internal ulong structSize;

      [FieldOffset(8)]
      internal global::System.IntPtr pPriv;

      /// <summary>
      /// ppChipNames is an untyped address; reading through it is left to callers, and Dispose
      /// never frees what it references.
      /// </summary>
      [FieldOffset(16)]
      internal global::System.IntPtr ppChipNames;

      /// <summary>
      /// numChipNames is stored as an unsigned 64-bit count with no managed-side link to
      /// ppChipNames.
      /// </summary>
      [FieldOffset(24)]
      internal ulong numChipNames;

      [SuppressUnmanagedCodeSecurity]
      [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0NVPA_SupportedChipNames@@QEAA@AEBU0@@Z")]
      internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
    }

    /// <summary>
    /// True for the allocating constructors, false for pointer wrappers.
    /// </summary>
    protected bool __ownsNativeInstance;

    /// <summary>
    /// Address-to-wrapper map for this class only, filled by owning constructors and emptied by
    /// Dispose.
    /// </summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_SupportedChipNames> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_SupportedChipNames>();

    public IntPtr __Instance { get; protected set; }

    /// <summary>
    /// Non-owning wrapper; the memory at the pointer must outlive it.
    /// </summary>
    internal static NVPA_SupportedChipNames __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
    {
      return new NVPA_SupportedChipNames((NVPA_SupportedChipNames.__Internal*) native.ToPointer(), skipVTables);
    }

    /// <summary>
    /// Copies the struct into a new 32-byte owned block.
    /// </summary>
    internal static NVPA_SupportedChipNames __CreateInstance(NVPA_SupportedChipNames.__Internal native, bool skipVTables = false)
    {
      return new NVPA_SupportedChipNames(native, skipVTables);
    }

    /// <summary>
    /// Allocates 32 bytes and writes the struct value into them.
    /// </summary>
    private static void* __CopyValue(NVPA_SupportedChipNames.__Internal native)
    {
      var ret = Marshal.AllocHGlobal(sizeof(NVPA_SupportedChipNames.__Internal));
      *(NVPA_SupportedChipNames.__Internal*) ret = native;
      return ret.ToPointer();
    }

    /// <summary>
    /// Registers the copied block only after __Instance has been set by the chained constructor.
    /// </summary>
    private NVPA_SupportedChipNames(NVPA_SupportedChipNames.__Internal native, bool skipVTables = false)
      : this(__CopyValue(native), skipVTables)
    {
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Null leaves __Instance at IntPtr.Zero.
    /// </summary>
    protected NVPA_SupportedChipNames(void* native, bool skipVTables = false)
    {
      if (native == null)
        return;
      __Instance = new IntPtr(native);
    }

    /// <summary>
    /// New owned 32-byte block with unset fields, including the count.
    /// </summary>
    public NVPA_SupportedChipNames()
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPA_SupportedChipNames.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Copies the source block; both wrappers end up with the same chip-name address and count.
    /// </summary>
    public NVPA_SupportedChipNames(CUPTI.NVPA_SupportedChipNames _0)
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPA_SupportedChipNames.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
      *((NVPA_SupportedChipNames.__Internal*) __Instance) = *((NVPA_SupportedChipNames.__Internal*) _0.__Instance);
    }

    /// <summary>
    /// Forwards to Dispose(true).
    /// </summary>
    public void Dispose()
    {
      Dispose(disposing: true);
    }

    /// <summary>
    /// Releases only the 32-byte block, not any memory reached through ppChipNames.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (__Instance == IntPtr.Zero)
        return;
      NVPA_SupportedChipNames __dummy;
      NativeToManagedMap.TryRemove(__Instance, out __dummy);
      if (__ownsNativeInstance)
        Marshal.FreeHGlobal(__Instance);
      __Instance = IntPtr.Zero;
    }
  }

  /// <summary>
  /// <para>Params for NVPA_RawMetricsConfigOptions</para>
  /// </summary>
  public unsafe class NVPA_RawMetricsConfigOptions : IDisposable
  {
    /// <summary>
    /// Size 32: activityKind has the slot from 16 up to 24, so pChipName lands at offset 24.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct __Internal
    {
      [FieldOffset(0)]
      internal ulong structSize;

      [FieldOffset(8)]
      internal global::System.IntPtr pPriv;

      /// <summary>
      /// The enum value is stored inline. Its width follows NVPA_ActivityKind's underlying type,
      /// but explicit layout keeps the next field at 24 regardless.
      /// </summary>
      [FieldOffset(16)]
      internal NVPA_ActivityKind activityKind;

      /// <summary>
      /// This class never marshals a string into pChipName, so the memory it addresses must outlive
      /// every use of the block.
      /// </summary>
      [FieldOffset(24)]
      internal global::System.IntPtr pChipName;

      [SuppressUnmanagedCodeSecurity]
      [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0NVPA_RawMetricsConfigOptions@@QEAA@AEBU0@@Z")]
      internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
    }

    /// <summary>
    /// Decides in Dispose whether the 32-byte block is freed.
    /// </summary>
    protected bool __ownsNativeInstance;

    /// <summary>
    /// Keeps owning wrappers of this class reachable until disposed.
    /// </summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_RawMetricsConfigOptions> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_RawMetricsConfigOptions>();

    public IntPtr __Instance { get; protected set; }

    /// <summary>
    /// Borrowed view; no copy and no registration.
    /// </summary>
    internal static NVPA_RawMetricsConfigOptions __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
    {
      return new NVPA_RawMetricsConfigOptions((NVPA_RawMetricsConfigOptions.__Internal*) native.ToPointer(), skipVTables);
    }

    /// <summary>
    /// Owning copy of the struct, including the activity kind and chip-name address.
    /// </summary>
    internal static NVPA_RawMetricsConfigOptions __CreateInstance(NVPA_RawMetricsConfigOptions.__Internal native, bool skipVTables = false)
    {
      return new NVPA_RawMetricsConfigOptions(native, skipVTables);
    }

    /// <summary>
    /// 32-byte allocation followed by a whole-struct copy.
    /// </summary>
    private static void* __CopyValue(NVPA_RawMetricsConfigOptions.__Internal native)
    {
      var ret = Marshal.AllocHGlobal(sizeof(NVPA_RawMetricsConfigOptions.__Internal));
      *(NVPA_RawMetricsConfigOptions.__Internal*) ret = native;
      return ret.ToPointer();
    }

    /// <summary>
    /// Registers the copied block after the pointer constructor has set __Instance.
    /// </summary>
    private NVPA_RawMetricsConfigOptions(NVPA_RawMetricsConfigOptions.__Internal native, bool skipVTables = false)
      : this(__CopyValue(native), skipVTables)
    {
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Null yields an inert wrapper.
    /// </summary>
    protected NVPA_RawMetricsConfigOptions(void* native, bool skipVTables = false)
    {
      if (native == null)
        return;
      __Instance = new IntPtr(native);
    }

    /// <summary>
    /// Owned block whose activityKind and pChipName are unset until a caller writes them.
    /// </summary>
    public NVPA_RawMetricsConfigOptions()
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPA_RawMetricsConfigOptions.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Copies all 32 bytes; the chip-name address is shared with the source, not duplicated.
    /// </summary>
    public NVPA_RawMetricsConfigOptions(CUPTI.NVPA_RawMetricsConfigOptions _0)
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPA_RawMetricsConfigOptions.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
      *((NVPA_RawMetricsConfigOptions.__Internal*) __Instance) = *((NVPA_RawMetricsConfigOptions.__Internal*) _0.__Instance);
    }

    /// <summary>
    /// Forwards to the virtual overload.
    /// </summary>
    public void Dispose()
    {
      Dispose(disposing: true);
    }

    /// <summary>
    /// Frees only the owned block; the memory behind pChipName stays untouched.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (__Instance == IntPtr.Zero)
        return;
      NVPA_RawMetricsConfigOptions __dummy;
      NativeToManagedMap.TryRemove(__Instance, out __dummy);
      if (__ownsNativeInstance)
        Marshal.FreeHGlobal(__Instance);
      __Instance = IntPtr.Zero;
    }
  }

  /// <summary>
  /// <para>Params for NVPA_RawMetricsPassGroupOptions</para>
  /// </summary>
  public unsafe class NVPA_RawMetricsPassGroupOptions : IDisposable
  {
    /// <summary>
    /// Smallest block in this file at 24 bytes: the two header slots plus maxPassCount.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct __Internal
    {
      [FieldOffset(0)]
      internal ulong structSize;

      [FieldOffset(8)]
      internal global::System.IntPtr pPriv;

      /// <summary>
      /// An unsigned 64-bit value; the managed side applies no range check.
      /// </summary>
      [FieldOffset(16)]
      internal ulong maxPassCount;

      [SuppressUnmanagedCodeSecurity]
      [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0NVPA_RawMetricsPassGroupOptions@@QEAA@AEBU0@@Z")]
      internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
    }

    /// <summary>
    /// Set by the allocating constructors only.
    /// </summary>
    protected bool __ownsNativeInstance;

    /// <summary>
    /// Address-to-wrapper map for this class, cleared entry by entry in Dispose.
    /// </summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_RawMetricsPassGroupOptions> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_RawMetricsPassGroupOptions>();

    public IntPtr __Instance { get; protected set; }

    /// <summary>
    /// Wraps the pointer without taking ownership, so Dispose will not free it.
    /// </summary>
    internal static NVPA_RawMetricsPassGroupOptions __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
    {
      return new NVPA_RawMetricsPassGroupOptions((NVPA_RawMetricsPassGroupOptions.__Internal*) native.ToPointer(), skipVTables);
    }

    /// <summary>
    /// Creates an owning copy of the given 24-byte struct.
    /// </summary>
    internal static NVPA_RawMetricsPassGroupOptions __CreateInstance(NVPA_RawMetricsPassGroupOptions.__Internal native, bool skipVTables = false)
    {
      return new NVPA_RawMetricsPassGroupOptions(native, skipVTables);
    }

    /// <summary>
    /// Allocates 24 bytes and copies the struct into them.
    /// </summary>
    private static void* __CopyValue(NVPA_RawMetricsPassGroupOptions.__Internal native)
    {
      var ret = Marshal.AllocHGlobal(sizeof(NVPA_RawMetricsPassGroupOptions.__Internal));
      *(NVPA_RawMetricsPassGroupOptions.__Internal*) ret = native;
      return ret.ToPointer();
    }

    /// <summary>
    /// Takes ownership and registers after the chained constructor stores the address.
    /// </summary>
    private NVPA_RawMetricsPassGroupOptions(NVPA_RawMetricsPassGroupOptions.__Internal native, bool skipVTables = false)
      : this(__CopyValue(native), skipVTables)
    {
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// A null pointer leaves the wrapper without a block.
    /// </summary>
    protected NVPA_RawMetricsPassGroupOptions(void* native, bool skipVTables = false)
    {
      if (native == null)
        return;
      __Instance = new IntPtr(native);
    }

    /// <summary>
    /// Owned 24-byte block; maxPassCount is unset until written.
    /// </summary>
    public NVPA_RawMetricsPassGroupOptions()
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPA_RawMetricsPassGroupOptions.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Copies the source's 24 bytes into a new owned block, so both wrappers start with the same
    /// maxPassCount.
    /// </summary>
    public NVPA_RawMetricsPassGroupOptions(CUPTI.NVPA_RawMetricsPassGroupOptions _0)
    {
      __Instance = Marshal.AllocHGlobal(sizeof(NVPA_RawMetricsPassGroupOptions.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
      *((NVPA_RawMetricsPassGroupOptions.__Internal*) __Instance) = *((NVPA_RawMetricsPassGroupOptions.__Internal*) _0.__Instance);
    }

    /// <summary>
    /// Forwards to Dispose(true).
    /// </summary>
    public void Dispose()
    {
      Dispose(disposing: true);
    }

    /// <summary>
    /// Unregisters, frees if owned, then zeroes __Instance so repeat calls return early.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (__Instance == IntPtr.Zero)
        return;
      NVPA_RawMetricsPassGroupOptions __dummy;
      NativeToManagedMap.TryRemove(__Instance, out __dummy);
      if (__ownsNativeInstance)
        Marshal.FreeHGlobal(__Instance);
      __Instance = IntPtr.Zero;
    }
  }
}
