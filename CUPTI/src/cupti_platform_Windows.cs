/*
 * Wraps two native kernel-activity record layouts from the CUPTI library so managed code can read
 * and write them. Each class holds a pointer to one fixed-size native block. The block is either a
 * fresh `Marshal.AllocHGlobal` allocation that the wrapper owns, or an existing address that it
 * only borrows. Owning wrappers are entered in a static address-to-wrapper map on creation and
 * leave it in `Dispose`, which frees owned memory and zeroes the pointer. The nested `CacheConfig`
 * value type copies its one-byte field by value rather than pointing into the parent block.
 */
namespace CUPTI
{
  using System;
  using System.Runtime.InteropServices;
  using System.Security;

  /// <summary>
  /// Owning or borrowing wrapper around a 112-byte native kernel record; this class exposes only
  /// construction, copying and disposal, with no per-field accessors.
  /// </summary>
  public unsafe class CUptiActivityKernel2 : IDisposable
  {
    /// <summary>
    /// Explicit offsets reproduce the native layout byte for byte, so any added or moved field must
    /// keep every later offset and the total `Size` in step with the native definition.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 112)]
    public struct __Internal
    {
      [FieldOffset(0)]
      internal global::CUPTI.CUptiActivityKind kind;

      /// <summary>
      /// The one-byte cache configuration union sits at byte 4, right after `kind`, and is followed
      /// directly by the one-byte shared-memory setting at 5.
      /// </summary>
      [FieldOffset(4)]
      internal global::CUPTI.CUptiActivityKernel2.CacheConfig.__Internal cacheConfig;

      [FieldOffset(5)]
      internal byte sharedMemoryConfig;

      /// <summary>
      /// Bytes 6 and 7 hold this 16-bit count, which leaves `start` aligned on byte 8.
      /// </summary>
      [FieldOffset(6)]
      internal ushort registersPerThread;

      /// <summary>
      /// The three 64-bit values at 8, 16 and 24 are copied as raw numbers; no unit conversion
      /// happens anywhere in this wrapper.
      /// </summary>
      [FieldOffset(8)]
      internal ulong start;

      [FieldOffset(16)]
      internal ulong end;

      [FieldOffset(24)]
      internal ulong completed;

      [FieldOffset(32)]
      internal uint deviceId;

      [FieldOffset(36)]
      internal uint contextId;

      [FieldOffset(40)]
      internal uint streamId;

      [FieldOffset(44)]
      internal int gridX;

      [FieldOffset(48)]
      internal int gridY;

      [FieldOffset(52)]
      internal int gridZ;

      [FieldOffset(56)]
      internal int blockX;

      [FieldOffset(60)]
      internal int blockY;

      [FieldOffset(64)]
      internal int blockZ;

      [FieldOffset(68)]
      internal int staticSharedMemory;

      [FieldOffset(72)]
      internal int dynamicSharedMemory;

      [FieldOffset(76)]
      internal uint localMemoryPerThread;

      [FieldOffset(80)]
      internal uint localMemoryTotal;

      [FieldOffset(84)]
      internal uint correlationId;

      /// <summary>
      /// The 64-bit `gridId` at 88 ends at 96, where the two pointer-sized fields begin.
      /// </summary>
      [FieldOffset(88)]
      internal long gridId;

      /// <summary>
      /// `name` at 96 and `reserved0` at 104 each take 8 bytes, so the block ends at 104 + 8 = 112,
      /// matching `Size`.
      /// </summary>
      [FieldOffset(96)]
      internal global::System.IntPtr name;

      [FieldOffset(104)]
      internal global::System.IntPtr reserved0;

      /// <summary>
      /// Native entry point called with a destination address and a pointer to the source record;
      /// this class never calls it, since its own copy constructor copies bytes directly.
      /// </summary>
      [SuppressUnmanagedCodeSecurity]
      [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0CUpti_ActivityKernel2@@QEAA@AEBU0@@Z")]
      internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
    }

    /// <summary>
    /// Value-type view of the one-byte cache configuration. It stores its own copy of the byte, so
    /// edits to it never reach a parent native record unless written back.
    /// </summary>
    public struct CacheConfig
    {
      /// <summary>
      /// Heap-backed wrapper for the inner one-byte union, following the same own-or-borrow and
      /// map-registration rules as the outer record class.
      /// </summary>
      public class Config : IDisposable
      {
        /// <summary>
        /// `requested` and `executed` share byte 0, so writing either one changes the value read
        /// through the other.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 1)]
        public struct __Internal
        {
          [FieldOffset(0)]
          internal byte requested;

          [FieldOffset(0)]
          internal byte executed;

          /// <summary>
          /// Native copy routine for this union, taking destination and source addresses; nothing
          /// in this class calls it.
          /// </summary>
          [SuppressUnmanagedCodeSecurity]
          [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
          EntryPoint="??0<unnamed-type-config>@<unnamed-type-cacheConfig>@CUpti_ActivityKernel2@@QEAA@AEBU012@@Z")]
          internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Address of the one-byte native block; it is zero after `Dispose`, or when the pointer
        /// constructor received null.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True only when this wrapper allocated the block itself, which decides whether `Dispose`
        /// frees it.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Maps each owned block's address to its wrapper. Assigning the same address again
        /// replaces the older entry, and the strong reference keeps an owning wrapper reachable
        /// until `Dispose` removes it.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, global::CUPTI.CUptiActivityKernel2.CacheConfig.Config> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, global::CUPTI.CUptiActivityKernel2.CacheConfig.Config>();

        /// <summary>
        /// Wraps an existing address without copying, owning or registering it, so the caller keeps
        /// responsibility for that memory's lifetime.
        /// </summary>
        internal static global::CUPTI.CUptiActivityKernel2.CacheConfig.Config __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
          return new global::CUPTI.CUptiActivityKernel2.CacheConfig.Config(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Produces an owning wrapper over a fresh heap copy of the given value; the caller should
        /// dispose it to release that copy.
        /// </summary>
        internal static global::CUPTI.CUptiActivityKernel2.CacheConfig.Config __CreateInstance(global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal native, bool skipVTables = false)
        {
          return new global::CUPTI.CUptiActivityKernel2.CacheConfig.Config(native, skipVTables);
        }

        /// <summary>
        /// Allocates exactly `sizeof` the union (1 byte) and stores the value there. The returned
        /// block belongs to whoever keeps the pointer.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal native)
        {
          var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal));
          *(global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal*) ret = native;
          return ret.ToPointer();
        }

        /// <summary>
        /// The chained pointer constructor runs first and sets `__Instance` to the new copy, so
        /// ownership and map registration use that address.
        /// </summary>
        private Config(global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal native, bool skipVTables = false)
          : this(__CopyValue(native), skipVTables)
        {
          __ownsNativeInstance = true;
          NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Borrowing constructor: a null pointer leaves `__Instance` at zero, which makes a later
        /// `Dispose` return immediately.
        /// </summary>
        protected Config(void* native, bool skipVTables = false)
        {
          if (native == null)
            return;
          __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// `AllocHGlobal` does not clear memory, so the byte's value is undefined until it is
        /// written through the pointer.
        /// </summary>
        public Config()
        {
          __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal));
          __ownsNativeInstance = true;
          NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies the source's byte into a new owned block; the source must be non-null and not yet
        /// disposed, because its `__Instance` is dereferenced.
        /// </summary>
        public Config(global::CUPTI.CUptiActivityKernel2.CacheConfig.Config _0)
        {
          __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal));
          __ownsNativeInstance = true;
          NativeToManagedMap[__Instance] = this;
          *((global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Public disposal always passes `true`; the cleanup path below is the same for every
        /// caller.
        /// </summary>
        public void Dispose()
        {
          Dispose(disposing: true);
        }

        /// <summary>
        /// Idempotent: after the first call `__Instance` is zero and later calls do nothing.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
          if (__Instance == global::System.IntPtr.Zero)
            return;
          global::CUPTI.CUptiActivityKernel2.CacheConfig.Config __dummy;
          // Unregisters before freeing, so the map never holds an address that has already been
          // released.
          NativeToManagedMap.TryRemove(__Instance, out __dummy);
          // Borrowed blocks are left alone; only memory this wrapper allocated is freed.
          if (__ownsNativeInstance)
            Marshal.FreeHGlobal(__Instance);
          // Zeroing the pointer marks the wrapper as disposed and blocks a second free.
          __Instance = global::System.IntPtr.Zero;
        }
      }

      /// <summary>
      /// `both` and `config` overlay byte 0, so `Both` and `config` are two views of the same
      /// single byte.
      /// </summary>
      [StructLayout(LayoutKind.Explicit, Size = 1)]
      public struct __Internal
      {
        [FieldOffset(0)]
        internal byte both;

        [FieldOffset(0)]
        internal global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal config;

        [SuppressUnmanagedCodeSecurity]
        [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0<unnamed-type-cacheConfig>@CUpti_ActivityKernel2@@QEAA@AEBT01@@Z")]
        internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
      }

      /// <summary>
      /// The struct's whole state is this one-byte copy; a default-constructed `CacheConfig` holds
      /// zero.
      /// </summary>
      private global::CUPTI.CUptiActivityKernel2.CacheConfig.__Internal __instance;

      /// <summary>
      /// Returns the stored value, not a reference, so changing the result does not alter this
      /// struct.
      /// </summary>
      internal global::CUPTI.CUptiActivityKernel2.CacheConfig.__Internal __Instance
      {
        get { return __instance; }
      }

      /// <summary>
      /// Reads one byte from the given address and copies it; a zero address fails on dereference
      /// inside the pointer constructor.
      /// </summary>
      internal static global::CUPTI.CUptiActivityKernel2.CacheConfig __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
      {
        return new global::CUPTI.CUptiActivityKernel2.CacheConfig(native.ToPointer(), skipVTables);
      }

      internal static global::CUPTI.CUptiActivityKernel2.CacheConfig __CreateInstance(global::CUPTI.CUptiActivityKernel2.CacheConfig.__Internal native, bool skipVTables = false)
      {
        return new global::CUPTI.CUptiActivityKernel2.CacheConfig(native, skipVTables);
      }

      /// <summary>
      /// `: this()` zero-initializes every field first, as C# needs for struct constructors that
      /// chain, and then the supplied value overwrites it.
      /// </summary>
      private CacheConfig(global::CUPTI.CUptiActivityKernel2.CacheConfig.__Internal native, bool skipVTables = false)
        : this()
      {
        __instance = native;
      }

      /// <summary>
      /// Copies the byte at `native` into this struct; the pointer must be valid for at least one
      /// byte.
      /// </summary>
      private CacheConfig(void* native, bool skipVTables = false)
        : this()
      {
        __instance = *(global::CUPTI.CUptiActivityKernel2.CacheConfig.__Internal*) native;
      }

      /// <summary>
      /// Copies through the native routine instead of plain assignment: the source byte is placed
      /// in a local, and that local's address is passed as the source.
      /// </summary>
      public CacheConfig(global::CUPTI.CUptiActivityKernel2.CacheConfig _0)
        : this()
      {
        var ____arg0 = _0.__Instance;
        var __arg0 = new global::System.IntPtr(&____arg0);
        // `fixed` pins this struct's field so the native call writes to a stable address while it
        // runs.
        fixed (global::CUPTI.CUptiActivityKernel2.CacheConfig.__Internal* __instancePtr = &__instance)
        {
          global::CUPTI.CUptiActivityKernel2.CacheConfig.__Internal.cctor(new global::System.IntPtr(__instancePtr), __arg0);
        }
      }

      /// <summary>
      /// Raw access to the shared byte; setting it replaces whatever `config` reported before.
      /// </summary>
      public byte Both
      {
        get { return __instance.both; }
        set { __instance.both = value; }
      }

      /// <summary>
      /// Each get returns a new owning `Config` on a separate heap copy, so writes through that
      /// object do not flow back here; dispose it when done.
      /// </summary>
      public global::CUPTI.CUptiActivityKernel2.CacheConfig.Config config
      {
        get
        {
          return global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__CreateInstance(__instance.config, false);
        }
        set
        {
          // A null value has no block to read from, so it is rejected rather than copied.
          if (ReferenceEquals(value, null))
            throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
          // Copies one byte out of the value's native block; the value must not be disposed,
          // because a zero address would be dereferenced.
          __instance.config = *(global::CUPTI.CUptiActivityKernel2.CacheConfig.Config.__Internal*) value.__Instance;
        }
      }
    }

    /// <summary>
    /// Address of the 112-byte record; zero after disposal or when built from a null pointer.
    /// </summary>
    public global::System.IntPtr __Instance { get; protected set; }

    /// <summary>
    /// Set only by the constructors that allocate, and read by `Dispose` to choose between freeing
    /// and merely forgetting the block.
    /// </summary>
    protected bool __ownsNativeInstance;

    /// <summary>
    /// Registry of owned record addresses, separate from the inner `Config` map; borrowed wrappers
    /// never appear in it.
    /// </summary>
    internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, global::CUPTI.CUptiActivityKernel2> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, global::CUPTI.CUptiActivityKernel2>();

    /// <summary>
    /// Borrows the native record at `native` without copying it; reads and writes through the
    /// wrapper affect that memory directly.
    /// </summary>
    internal static global::CUPTI.CUptiActivityKernel2 __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
    {
      return new global::CUPTI.CUptiActivityKernel2(native.ToPointer(), skipVTables);
    }

    /// <summary>
    /// Takes a record passed by value and returns a wrapper over its private 112-byte heap copy.
    /// </summary>
    internal static global::CUPTI.CUptiActivityKernel2 __CreateInstance(global::CUPTI.CUptiActivityKernel2.__Internal native, bool skipVTables = false)
    {
      return new global::CUPTI.CUptiActivityKernel2(native, skipVTables);
    }

    /// <summary>
    /// One allocation of 112 bytes with a single struct assignment, which copies every field
    /// including the two pointer fields as plain addresses.
    /// </summary>
    private static void* __CopyValue(global::CUPTI.CUptiActivityKernel2.__Internal native)
    {
      var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel2.__Internal));
      *(global::CUPTI.CUptiActivityKernel2.__Internal*) ret = native;
      return ret.ToPointer();
    }

    /// <summary>
    /// Ownership is claimed after the chained constructor has set `__Instance` to the copied block.
    /// </summary>
    private CUptiActivityKernel2(global::CUPTI.CUptiActivityKernel2.__Internal native, bool skipVTables = false)
      : this(__CopyValue(native), skipVTables)
    {
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Public borrowing constructor: any caller may wrap native memory it controls, and this
    /// wrapper will not free it.
    /// </summary>
    public CUptiActivityKernel2(void* native, bool skipVTables = false)
    {
      if (native == null)
        return;
      __Instance = new global::System.IntPtr(native);
    }

    /// <summary>
    /// Allocates an uninitialized record and registers it; fields hold unspecified bytes until
    /// written.
    /// </summary>
    public CUptiActivityKernel2()
    {
      __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel2.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Byte-for-byte duplicate of the source record. The `name` pointer is copied as an address, so
    /// both records then refer to the same string memory.
    /// </summary>
    public CUptiActivityKernel2(global::CUPTI.CUptiActivityKernel2 _0)
    {
      __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel2.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
      *((global::CUPTI.CUptiActivityKernel2.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityKernel2.__Internal*) _0.__Instance);
    }

    public void Dispose()
    {
      Dispose(disposing: true);
    }

    /// <summary>
    /// Same idempotent sequence as the inner class: unregister, free only if owned, then zero the
    /// pointer.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (__Instance == global::System.IntPtr.Zero)
        return;
      global::CUPTI.CUptiActivityKernel2 __dummy;
      NativeToManagedMap.TryRemove(__Instance, out __dummy);
      if (__ownsNativeInstance)
        Marshal.FreeHGlobal(__Instance);
      __Instance = global::System.IntPtr.Zero;
    }
  }

  /// <summary>
  /// Wrapper for the 120-byte record variant. It has the same lifecycle as the 112-byte class, plus
  /// direct property access to each native field.
  /// </summary>
  public unsafe class CUptiActivityKernel3 : IDisposable
  {
    /// <summary>
    /// Adds two 4-byte partitioned-cache fields at 8 and 12, which moves every field after them 8
    /// bytes later: `start` goes from 8 to 16, and the size from 112 to 120.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 120)]
    public struct __Internal
    {
      [FieldOffset(0)]
      internal global::CUPTI.CUptiActivityKind kind;

      [FieldOffset(4)]
      internal global::CUPTI.CUptiActivityKernel3.CacheConfig.__Internal cacheConfig;

      [FieldOffset(5)]
      internal byte sharedMemoryConfig;

      [FieldOffset(6)]
      internal ushort registersPerThread;

      /// <summary>
      /// Each partitioned-cache value takes 4 bytes, and the requested value comes before the
      /// executed one.
      /// </summary>
      [FieldOffset(8)]
      internal global::CUPTI.CUptiActivityPartitionedGlobalCacheConfig partitionedGlobalCacheRequested;

      [FieldOffset(12)]
      internal global::CUPTI.CUptiActivityPartitionedGlobalCacheConfig partitionedGlobalCacheExecuted;

      /// <summary>
      /// Starting at 16, the three 64-bit values fill bytes 16 through 39, and the 32-bit ids begin
      /// at 40.
      /// </summary>
      [FieldOffset(16)]
      internal ulong start;

      [FieldOffset(24)]
      internal ulong end;

      [FieldOffset(32)]
      internal ulong completed;

      [FieldOffset(40)]
      internal uint deviceId;

      [FieldOffset(44)]
      internal uint contextId;

      [FieldOffset(48)]
      internal uint streamId;

      [FieldOffset(52)]
      internal int gridX;

      [FieldOffset(56)]
      internal int gridY;

      [FieldOffset(60)]
      internal int gridZ;

      [FieldOffset(64)]
      internal int blockX;

      [FieldOffset(68)]
      internal int blockY;

      [FieldOffset(72)]
      internal int blockZ;

      [FieldOffset(76)]
      internal int staticSharedMemory;

      [FieldOffset(80)]
      internal int dynamicSharedMemory;

      [FieldOffset(84)]
      internal uint localMemoryPerThread;

      [FieldOffset(88)]
      internal uint localMemoryTotal;

      [FieldOffset(92)]
      internal uint correlationId;

      /// <summary>
      /// `gridId` spans 96 to 103, so `name` starts at 104 and `reserved0` at 112, ending at 120.
      /// </summary>
      [FieldOffset(96)]
      internal long gridId;

      [FieldOffset(104)]
      internal global::System.IntPtr name;

      [FieldOffset(112)]
      internal global::System.IntPtr reserved0;

      /// <summary>
      /// Native copy entry for this record layout, called with destination and source addresses;
      /// nothing in this class calls it.
      /// </summary>
      [SuppressUnmanagedCodeSecurity]
      [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0CUpti_ActivityKernel3@@QEAA@AEBU0@@Z")]
      internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
    }

    /// <summary>
    /// Same one-byte union view as the other record's `CacheConfig`, bound to this layout's native
    /// copy routine.
    /// </summary>
    public struct CacheConfig
    {
      public class Config : IDisposable
      {
        [StructLayout(LayoutKind.Explicit, Size = 1)]
        public struct __Internal
        {
          [FieldOffset(0)]
          internal byte requested;

          [FieldOffset(0)]
          internal byte executed;

          [SuppressUnmanagedCodeSecurity]
          [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
          EntryPoint="??0<unnamed-type-config>@<unnamed-type-cacheConfig>@CUpti_ActivityKernel3@@QEAA@AEBU012@@Z")]
          internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Separate registry for this layout's inner `Config` wrappers; its entries follow the same
        /// add-on-own, remove-on-dispose rule.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, global::CUPTI.CUptiActivityKernel3.CacheConfig.Config> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, global::CUPTI.CUptiActivityKernel3.CacheConfig.Config>();

        internal static global::CUPTI.CUptiActivityKernel3.CacheConfig.Config __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
          return new global::CUPTI.CUptiActivityKernel3.CacheConfig.Config(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.CUptiActivityKernel3.CacheConfig.Config __CreateInstance(global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal native, bool skipVTables = false)
        {
          return new global::CUPTI.CUptiActivityKernel3.CacheConfig.Config(native, skipVTables);
        }

        private static void* __CopyValue(global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal native)
        {
          var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal));
          *(global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal*) ret = native;
          return ret.ToPointer();
        }

        private Config(global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal native, bool skipVTables = false)
          : this(__CopyValue(native), skipVTables)
        {
          __ownsNativeInstance = true;
          NativeToManagedMap[__Instance] = this;
        }

        protected Config(void* native, bool skipVTables = false)
        {
          if (native == null)
            return;
          __Instance = new global::System.IntPtr(native);
        }

        public Config()
        {
          __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal));
          __ownsNativeInstance = true;
          NativeToManagedMap[__Instance] = this;
        }

        public Config(global::CUPTI.CUptiActivityKernel3.CacheConfig.Config _0)
        {
          __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal));
          __ownsNativeInstance = true;
          NativeToManagedMap[__Instance] = this;
          *((global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
          Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
          if (__Instance == global::System.IntPtr.Zero)
            return;
          global::CUPTI.CUptiActivityKernel3.CacheConfig.Config __dummy;
          NativeToManagedMap.TryRemove(__Instance, out __dummy);
          if (__ownsNativeInstance)
            Marshal.FreeHGlobal(__Instance);
          __Instance = global::System.IntPtr.Zero;
        }
      }

      [StructLayout(LayoutKind.Explicit, Size = 1)]
      public struct __Internal
      {
        [FieldOffset(0)]
        internal byte both;

        [FieldOffset(0)]
        internal global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal config;

        [SuppressUnmanagedCodeSecurity]
        [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0<unnamed-type-cacheConfig>@CUpti_ActivityKernel3@@QEAA@AEBT01@@Z")]
        internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
      }

      private global::CUPTI.CUptiActivityKernel3.CacheConfig.__Internal __instance;

      internal global::CUPTI.CUptiActivityKernel3.CacheConfig.__Internal __Instance
      {
        get { return __instance; }
      }

      internal static global::CUPTI.CUptiActivityKernel3.CacheConfig __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
      {
        return new global::CUPTI.CUptiActivityKernel3.CacheConfig(native.ToPointer(), skipVTables);
      }

      internal static global::CUPTI.CUptiActivityKernel3.CacheConfig __CreateInstance(global::CUPTI.CUptiActivityKernel3.CacheConfig.__Internal native, bool skipVTables = false)
      {
        return new global::CUPTI.CUptiActivityKernel3.CacheConfig(native, skipVTables);
      }

      private CacheConfig(global::CUPTI.CUptiActivityKernel3.CacheConfig.__Internal native, bool skipVTables = false)
        : this()
      {
        __instance = native;
      }

      private CacheConfig(void* native, bool skipVTables = false)
        : this()
      {
        __instance = *(global::CUPTI.CUptiActivityKernel3.CacheConfig.__Internal*) native;
      }

      public CacheConfig(global::CUPTI.CUptiActivityKernel3.CacheConfig _0)
        : this()
      {
        var ____arg0 = _0.__Instance;
        var __arg0 = new global::System.IntPtr(&____arg0);
        fixed (global::CUPTI.CUptiActivityKernel3.CacheConfig.__Internal* __instancePtr = &__instance)
        {
          global::CUPTI.CUptiActivityKernel3.CacheConfig.__Internal.cctor(new global::System.IntPtr(__instancePtr), __arg0);
        }
      }

      public byte Both
      {
        get { return __instance.both; }
        set { __instance.both = value; }
      }

      public global::CUPTI.CUptiActivityKernel3.CacheConfig.Config config
      {
        get
        {
          return global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__CreateInstance(__instance.config, false);
        }
        set
        {
          if (ReferenceEquals(value, null))
            throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
          __instance.config = *(global::CUPTI.CUptiActivityKernel3.CacheConfig.Config.__Internal*) value.__Instance;
        }
      }
    }

    public global::System.IntPtr __Instance { get; protected set; }

    protected bool __ownsNativeInstance;

    /// <summary>
    /// Address-keyed registry for owned 120-byte records; it is concurrent, so wrappers can be
    /// created and disposed from several threads without locking.
    /// </summary>
    internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, global::CUPTI.CUptiActivityKernel3> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, global::CUPTI.CUptiActivityKernel3>();

    internal static global::CUPTI.CUptiActivityKernel3 __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
    {
      return new global::CUPTI.CUptiActivityKernel3(native.ToPointer(), skipVTables);
    }

    internal static global::CUPTI.CUptiActivityKernel3 __CreateInstance(global::CUPTI.CUptiActivityKernel3.__Internal native, bool skipVTables = false)
    {
      return new global::CUPTI.CUptiActivityKernel3(native, skipVTables);
    }

    private static void* __CopyValue(global::CUPTI.CUptiActivityKernel3.__Internal native)
    {
      var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel3.__Internal));
      *(global::CUPTI.CUptiActivityKernel3.__Internal*) ret = native;
      return ret.ToPointer();
    }

    private CUptiActivityKernel3(global::CUPTI.CUptiActivityKernel3.__Internal native, bool skipVTables = false)
      : this(__CopyValue(native), skipVTables)
    {
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Borrows existing native memory, for example a record inside a buffer that another component
    /// manages.
    /// </summary>
    public CUptiActivityKernel3(void* native, bool skipVTables = false)
    {
      if (native == null)
        return;
      __Instance = new global::System.IntPtr(native);
    }

    public CUptiActivityKernel3()
    {
      __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel3.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
    }

    /// <summary>
    /// Duplicates the source record; afterward the two records are independent, except for the
    /// shared `name` address.
    /// </summary>
    public CUptiActivityKernel3(global::CUPTI.CUptiActivityKernel3 _0)
    {
      __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel3.__Internal));
      __ownsNativeInstance = true;
      NativeToManagedMap[__Instance] = this;
      *((global::CUPTI.CUptiActivityKernel3.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityKernel3.__Internal*) _0.__Instance);
    }

    public void Dispose()
    {
      Dispose(disposing: true);
    }

    public virtual void Dispose(bool disposing)
    {
      if (__Instance == global::System.IntPtr.Zero)
        return;
      global::CUPTI.CUptiActivityKernel3 __dummy;
      NativeToManagedMap.TryRemove(__Instance, out __dummy);
      if (__ownsNativeInstance)
        Marshal.FreeHGlobal(__Instance);
      __Instance = global::System.IntPtr.Zero;
    }

    /// <summary>
    /// Every accessor reads or writes the native block directly through `__Instance`, so it needs a
    /// live, non-disposed wrapper; for a borrowed wrapper, changes land in the borrowed memory.
    /// </summary>
    public int BlockX
    {
      get
      {
        return ((__Internal*) __Instance)->blockX;
      }

      set
      {
        ((__Internal*) __Instance)->blockX = value;
      }
    }

    public int BlockY
    {
      get
      {
        return ((__Internal*) __Instance)->blockY;
      }

      set
      {
        ((__Internal*) __Instance)->blockY = value;
      }
    }

    public int BlockZ
    {
      get
      {
        return ((__Internal*) __Instance)->blockZ;
      }

      set
      {
        ((__Internal*) __Instance)->blockZ = value;
      }
    }

    /// <summary>
    /// The 64-bit value at byte 96, read and written without any conversion.
    /// </summary>
    public long GridId
    {
      get
      {
        return ((__Internal*) __Instance)->gridId;
      }

      set
      {
        ((__Internal*) __Instance)->gridId = value;
      }
    }

    /// <summary>
    /// Grid sizes are stored as signed 32-bit values at 52, 56 and 60; for example, a 128×4×1 grid
    /// reads back as 128, 4 and 1.
    /// </summary>
    public int GridX
    {
      get
      {
        return ((__Internal*) __Instance)->gridX;
      }

      set
      {
        ((__Internal*) __Instance)->gridX = value;
      }
    }

    public int GridY
    {
      get
      {
        return ((__Internal*) __Instance)->gridY;
      }

      set
      {
        ((__Internal*) __Instance)->gridY = value;
      }
    }

    public int GridZ
    {
      get
      {
        return ((__Internal*) __Instance)->gridZ;
      }

      set
      {
        ((__Internal*) __Instance)->gridZ = value;
      }
    }

    /// <summary>
    /// Third 64-bit value in the record, at byte 32, after `start` at 16 and `end` at 24.
    /// </summary>
    public ulong Completed
    {
      get
      {
        return ((__Internal*) __Instance)->completed;
      }

      set
      {
        ((__Internal*) __Instance)->completed = value;
      }
    }

    public uint ContextId
    {
      get
      {
        return ((__Internal*) __Instance)->contextId;
      }

      set
      {
        ((__Internal*) __Instance)->contextId = value;
      }
    }

    public uint CorrelationId
    {
      get
      {
        return ((__Internal*) __Instance)->correlationId;
      }

      set
      {
        ((__Internal*) __Instance)->correlationId = value;
      }
    }

    public uint DeviceId
    {
      get
      {
        return ((__Internal*) __Instance)->deviceId;
      }

      set
      {
        ((__Internal*) __Instance)->deviceId = value;
      }
    }

    public int DynamicSharedMemory
    {
      get
      {
        return ((__Internal*) __Instance)->dynamicSharedMemory;
      }

      set
      {
        ((__Internal*) __Instance)->dynamicSharedMemory = value;
      }
    }

    public ulong End
    {
      get
      {
        return ((__Internal*) __Instance)->end;
      }

      set
      {
        ((__Internal*) __Instance)->end = value;
      }
    }

    /// <summary>
    /// The enum at byte 0 is read straight from memory, so a value with no named member is returned
    /// unchanged.
    /// </summary>
    public global::CUPTI.CUptiActivityKind Kind
    {
      get
      {
        return ((__Internal*) __Instance)->kind;
      }

      set
      {
        ((__Internal*) __Instance)->kind = value;
      }
    }

    public uint LocalMemoryPerThread
    {
      get
      {
        return ((__Internal*) __Instance)->localMemoryPerThread;
      }

      set
      {
        ((__Internal*) __Instance)->localMemoryPerThread = value;
      }
    }

    public uint LocalMemoryTotal
    {
      get
      {
        return ((__Internal*) __Instance)->localMemoryTotal;
      }

      set
      {
        ((__Internal*) __Instance)->localMemoryTotal = value;
      }
    }

    /// <summary>
    /// Translates between a managed string and the ANSI, null-terminated string pointer stored at
    /// byte 104.
    /// </summary>
    public string Name
    {
      get
      {
        // A zero pointer yields null from `PtrToStringAnsi`; any other address must point to
        // readable, null-terminated text.
        return Marshal.PtrToStringAnsi(((__Internal*) __Instance)->name);
      }

      // Each set allocates a new HGlobal ANSI copy (zero for a null value) and stores only its
      // address; `Dispose` frees only the record block, not this string buffer.
      set
      {
        ((__Internal*) __Instance)->name = Marshal.StringToHGlobalAnsi(value);
      }
    }

    /// <summary>
    /// Reads the 4-byte executed value at offset 12; setting it does not touch the requested value
    /// at 8.
    /// </summary>
    public global::CUPTI.CUptiActivityPartitionedGlobalCacheConfig PartitionedGlobalCacheExecuted
    {
      get
      {
        return ((__Internal*) __Instance)->partitionedGlobalCacheExecuted;
      }

      set
      {
        ((__Internal*) __Instance)->partitionedGlobalCacheExecuted = value;
      }
    }

    public global::CUPTI.CUptiActivityPartitionedGlobalCacheConfig PartitionedGlobalCacheRequested
    {
      get
      {
        return ((__Internal*) __Instance)->partitionedGlobalCacheRequested;
      }

      set
      {
        ((__Internal*) __Instance)->partitionedGlobalCacheRequested = value;
      }
    }

    /// <summary>
    /// The 16-bit count at byte 6, so it cannot hold values above 65535.
    /// </summary>
    public ushort RegistersPerThread
    {
      get
      {
        return ((__Internal*) __Instance)->registersPerThread;
      }

      set
      {
        ((__Internal*) __Instance)->registersPerThread = value;
      }
    }

    /// <summary>
    /// The single byte at offset 5, next to the cache configuration union at 4.
    /// </summary>
    public byte SharedMemoryConfig
    {
      get
      {
        return ((__Internal*) __Instance)->sharedMemoryConfig;
      }

      set
      {
        ((__Internal*) __Instance)->sharedMemoryConfig = value;
      }
    }

    /// <summary>
    /// The 64-bit value at 16; `End` at 24 is stored separately and is not checked against it.
    /// </summary>
    public ulong Start
    {
      get
      {
        return ((__Internal*) __Instance)->start;
      }

      set
      {
        ((__Internal*) __Instance)->start = value;
      }
    }

    public int StaticSharedMemory
    {
      get
      {
        return ((__Internal*) __Instance)->staticSharedMemory;
      }

      set
      {
        ((__Internal*) __Instance)->staticSharedMemory = value;
      }
    }

    /// <summary>
    /// The 32-bit id at offset 48, the last of the three ids that begin at 40.
    /// </summary>
    public uint StreamId
    {
      get
      {
        return ((__Internal*) __Instance)->streamId;
      }

      set
      {
        ((__Internal*) __Instance)->streamId = value;
      }
    }
  }
}
