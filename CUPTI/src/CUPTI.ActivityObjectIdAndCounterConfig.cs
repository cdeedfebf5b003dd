/*
 * Managed wrappers around two native CUPTI memory layouts. CUptiActivityObjectKindId is a value
 * type holding a 12-byte block in which the pt view (8 bytes) and the dcs view (12 bytes) share
 * offset 0, so it behaves as a union. The nested Pt and Dcs classes and
 * CUptiActivityUnifiedMemoryCounterConfig all work the same way. Each holds a pointer to unmanaged
 * memory that it either allocated itself and owns, registering it in a static NativeToManagedMap,
 * or only wraps from a caller's pointer. Dispose removes the map entry and frees the memory only
 * when owned. The union's properties copy bytes between the struct and these wrappers; they never
 * share memory with them.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace CUPTI
{
    /// <summary>
    /// <para>CUPTI Activity object kinds</para>
    /// </summary>
    public unsafe struct CUptiActivityObjectKindId
    {
        /// <summary>
        /// Holds the native bytes by value, so assigning or passing a CUptiActivityObjectKindId
        /// copies all 12 bytes and never aliases native memory.
        /// </summary>
        private CUptiActivityObjectKindId.__Internal __instance;

        internal CUptiActivityObjectKindId.__Internal __Instance { get { return __instance; } }

        /// <summary>
        /// Copies the pointed-to bytes at once and does not keep the pointer, so later native
        /// writes are not seen; skipVTables has no effect.
        /// </summary>
        internal static CUptiActivityObjectKindId __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityObjectKindId(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityObjectKindId __CreateInstance(CUptiActivityObjectKindId.__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityObjectKindId(native, skipVTables);
        }

        private CUptiActivityObjectKindId(CUptiActivityObjectKindId.__Internal native, bool skipVTables = false)
            : this()
        {
            __instance = native;
        }

        private CUptiActivityObjectKindId(void* native, bool skipVTables = false) : this()
        {
            // Reads 12 bytes from native, so the pointer must reference at least that much
            // readable memory.
            __instance = *(CUptiActivityObjectKindId.__Internal*) native;
        }

        /// <summary>
        /// Copies through the native copy constructor instead of plain assignment: _0's bytes go
        /// into a local, and that local's address is the source.
        /// </summary>
        public CUptiActivityObjectKindId(CUptiActivityObjectKindId _0)
            : this()
        {
            var ____arg0 = _0.__Instance;
            var __arg0 = new IntPtr(&____arg0);
            // The field is pinned so the native copy constructor can write straight into this
            // struct.
            fixed (CUptiActivityObjectKindId.__Internal* __instancePtr = &__instance)
            {
                CUptiActivityObjectKindId.__Internal.cctor(new IntPtr(__instancePtr), __arg0);
            }
        }

        public unsafe class Pt : IDisposable
        {
            public IntPtr __Instance { get; protected set; }

            /// <summary>
            /// True only when this wrapper allocated the block itself; Dispose frees memory only in
            /// that case.
            /// </summary>
            protected bool __ownsNativeInstance;

            internal static CUptiActivityObjectKindId.Pt __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
            {
                return new CUptiActivityObjectKindId.Pt((void*) native, skipVTables);
            }

            internal static CUptiActivityObjectKindId.Pt __CreateInstance(CUptiActivityObjectKindId.Pt.__Internal native, bool skipVTables = false)
            {
                return new CUptiActivityObjectKindId.Pt(native, skipVTables);
            }

            /// <summary>
            /// Allocates an 8-byte unmanaged block, copies the value into it and hands the block to
            /// the caller, which then owns it.
            /// </summary>
            private static void* __CopyValue(CUptiActivityObjectKindId.Pt.__Internal native)
            {
                var ret = Marshal.AllocHGlobal(sizeof(CUptiActivityObjectKindId.Pt.__Internal));
                *((CUptiActivityObjectKindId.Pt.__Internal*) ret) = native;
                return ret.ToPointer();
            }

            /// <summary>
            /// Reached from the pt getter through __CreateInstance, so every such wrapper owns a
            /// fresh copy and is registered in the map.
            /// </summary>
            private Pt(CUptiActivityObjectKindId.Pt.__Internal native, bool skipVTables = false)
                : this(__CopyValue(native), skipVTables)
            {
                __ownsNativeInstance = true;
                NativeToManagedMap[__Instance] = this;
            }

            /// <summary>
            /// Wraps the caller's memory without owning or registering it; a null pointer leaves
            /// __Instance at Zero, which makes Dispose a no-op.
            /// </summary>
            protected Pt(void* native, bool skipVTables = false)
            {
                if (native == null)
                    return;
                __Instance = new IntPtr(native);
            }

            public Pt()
            {
                // The block is not cleared, so processId and threadId hold whatever bytes were
                // there until something writes them.
                __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityObjectKindId.Pt.__Internal));
                __ownsNativeInstance = true;
                NativeToManagedMap[__Instance] = this;
            }

            /// <summary>
            /// Raw 8-byte copy from _0's block into a new owned block, so _0 must be non-null and
            /// must not be disposed.
            /// </summary>
            public Pt(CUptiActivityObjectKindId.Pt _0)
            {
                __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityObjectKindId.Pt.__Internal));
                __ownsNativeInstance = true;
                NativeToManagedMap[__Instance] = this;
                *((CUptiActivityObjectKindId.Pt.__Internal*) __Instance) = *((CUptiActivityObjectKindId.Pt.__Internal*) _0.__Instance);
            }

            public void Dispose()
            {
                Dispose(disposing: true);
            }

            /// <summary>
            /// Calling this twice is harmless because __Instance is set to Zero. The map entry is
            /// removed before the free so the address never maps to released memory. The disposing
            /// flag is not consulted.
            /// </summary>
            public virtual void Dispose(bool disposing)
            {
                if (__Instance == IntPtr.Zero)
                    return;
                CUptiActivityObjectKindId.Pt __dummy;
                NativeToManagedMap.TryRemove(__Instance, out __dummy);
                if (__ownsNativeInstance)
                    Marshal.FreeHGlobal(__Instance);
                __Instance = IntPtr.Zero;
            }

            /// <summary>
            /// Two 4-byte unsigned fields at offsets 0 and 4, 8 bytes in total.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 8)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal uint processId;

                [FieldOffset(4)]
                internal uint threadId;

                /// <summary>
                /// Binds the native copy constructor of the pt member type by its mangled name; it
                /// takes the destination pointer first and the source pointer second.
                /// </summary>
                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint="??0<unnamed-type-pt>@CUpti_ActivityObjectKindId@@QEAA@AEBU01@@Z")]
                internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
            }

            /// <summary>
            /// Keyed by native address and shared by all Pt instances; entries are added only by
            /// the owning constructors and removed in Dispose.
            /// </summary>
            internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityObjectKindId.Pt> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityObjectKindId.Pt>();
        }

        /// <summary>
        /// Each get allocates a new owned Pt holding a copy, so changing it does not change this
        /// struct, and its memory is released only when it is disposed.
        /// </summary>
        public unsafe Pt pt
        {
            get
            {
                return CUPTI.CUptiActivityObjectKindId.Pt.__CreateInstance(__instance.pt);
            }

            set
            {
                // The setter dereferences value.__Instance, so null is rejected before the copy.
                if (value is null) throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                // Overwrites only the first 8 bytes. For example, after setting processId 5 and
                // threadId 7, dcs reads deviceId 5 and contextId 7, while streamId keeps its
                // earlier value.
                __instance.pt = *(CUPTI.CUptiActivityObjectKindId.Pt.__Internal*) value.__Instance;
            }
        }

        /// <summary>
        /// Same ownership and map pattern as Pt, over the 12-byte device, context and stream view.
        /// </summary>
        public unsafe class Dcs : IDisposable
        {
            public IntPtr __Instance { get; protected set; }

            protected bool __ownsNativeInstance;

            internal static CUptiActivityObjectKindId.Dcs __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
            {
                return new CUptiActivityObjectKindId.Dcs((void*) native, skipVTables);
            }

            internal static CUptiActivityObjectKindId.Dcs __CreateInstance(CUptiActivityObjectKindId.Dcs.__Internal native, bool skipVTables = false)
            {
                return new CUptiActivityObjectKindId.Dcs(native, skipVTables);
            }

            /// <summary>
            /// Allocates 12 bytes and copies the value in; the caller owns the result.
            /// </summary>
            private static void* __CopyValue(CUptiActivityObjectKindId.Dcs.__Internal native)
            {
                var ret = Marshal.AllocHGlobal(sizeof(CUptiActivityObjectKindId.Dcs.__Internal));
                *((CUptiActivityObjectKindId.Dcs.__Internal*) ret) = native;
                return ret.ToPointer();
            }

            /// <summary>
            /// Used by the dcs getter, so each returned Dcs owns its own copy.
            /// </summary>
            private Dcs(CUptiActivityObjectKindId.Dcs.__Internal native, bool skipVTables = false)
                : this(__CopyValue(native), skipVTables)
            {
                __ownsNativeInstance = true;
                NativeToManagedMap[__Instance] = this;
            }

            protected Dcs(void* native, bool skipVTables = false)
            {
                if (native == null)
                    return;
                __Instance = new IntPtr(native);
            }

            public Dcs()
            {
                __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityObjectKindId.Dcs.__Internal));
                __ownsNativeInstance = true;
                NativeToManagedMap[__Instance] = this;
            }

            public Dcs(CUptiActivityObjectKindId.Dcs _0)
            {
                __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityObjectKindId.Dcs.__Internal));
                __ownsNativeInstance = true;
                NativeToManagedMap[__Instance] = this;
                *((CUptiActivityObjectKindId.Dcs.__Internal*) __Instance) = *((CUptiActivityObjectKindId.Dcs.__Internal*) _0.__Instance);
            }

            public void Dispose()
            {
                Dispose(disposing: true);
            }

            public virtual void Dispose(bool disposing)
            {
                if (__Instance == IntPtr.Zero)
                    return;
                CUptiActivityObjectKindId.Dcs __dummy;
                NativeToManagedMap.TryRemove(__Instance, out __dummy);
                if (__ownsNativeInstance)
                    Marshal.FreeHGlobal(__Instance);
                __Instance = IntPtr.Zero;
            }

            /// <summary>
            /// Three 4-byte fields at offsets 0, 4 and 8, 12 bytes in total; this view fills the
            /// whole union.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 12)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal uint deviceId;

                [FieldOffset(4)]
                internal uint contextId;

                [FieldOffset(8)]
                internal uint streamId;

                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint="??0<unnamed-type-dcs>@CUpti_ActivityObjectKindId@@QEAA@AEBU01@@Z")]
                internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
            }

            /// <summary>
            /// Separate from Pt's map, so the same address may appear in both without conflict.
            /// </summary>
            internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityObjectKindId.Dcs> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityObjectKindId.Dcs>();
        }

        /// <summary>
        /// Like pt, each get returns a new owned copy that must be disposed, and writes to it do
        /// not reach this struct.
        /// </summary>
        public unsafe Dcs dcs
        {
            get
            {
                return CUPTI.CUptiActivityObjectKindId.Dcs.__CreateInstance(__instance.dcs);
            }

            set
            {
                if (value is null) throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                // Copies all 12 bytes, replacing both overlapping views entirely.
                __instance.dcs = *(CUPTI.CUptiActivityObjectKindId.Dcs.__Internal*) value.__Instance;
            }
        }

        /// <summary>
        /// Both members start at offset 0; the size of 12 comes from the larger dcs member.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 12)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityObjectKindId.Pt.__Internal pt;

            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityObjectKindId.Dcs.__Internal dcs;

            /// <summary>
            /// Native copy constructor for the whole union, called by the public copy constructor
            /// of CUptiActivityObjectKindId.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityObjectKindId@@QEAA@AEBT0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }
    }

    /// <summary>
    /// <para>UVM counter configuration</para>
    /// </summary>
    public unsafe class CUptiActivityUnifiedMemoryCounterConfig : IDisposable
    {
        /// <summary>
        /// Address of the 16-byte native block; Zero after Dispose or when constructed from a null
        /// pointer.
        /// </summary>
        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Set only by the constructors that allocate, and read by Dispose to decide whether to
        /// free.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <param name="native">A native instance.</param>
        /// <param name="skipVTables">Ignored.</param>
        /// <returns>A managed wrapper around the native instance.</returns>
        internal static CUptiActivityUnifiedMemoryCounterConfig __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityUnifiedMemoryCounterConfig((void*) native, skipVTables);
        }

        internal static CUptiActivityUnifiedMemoryCounterConfig __CreateInstance(CUptiActivityUnifiedMemoryCounterConfig.__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityUnifiedMemoryCounterConfig(native, skipVTables);
        }

        /// <summary>
        /// Allocates 16 bytes and copies the value in; the new block belongs to the wrapper built
        /// on it.
        /// </summary>
        private static void* __CopyValue(CUptiActivityUnifiedMemoryCounterConfig.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiActivityUnifiedMemoryCounterConfig.__Internal));
            *((CUptiActivityUnifiedMemoryCounterConfig.__Internal*) ret) = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Chains to the pointer constructor, then takes ownership and registers the copied block.
        /// </summary>
        private CUptiActivityUnifiedMemoryCounterConfig(CUptiActivityUnifiedMemoryCounterConfig.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Public and non-owning: the caller must keep the native memory alive for as long as this
        /// wrapper is used, and Dispose will not free it.
        /// </summary>
        public CUptiActivityUnifiedMemoryCounterConfig(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// Allocates an uncleared 16-byte block that this wrapper owns and registers.
        /// </summary>
        public CUptiActivityUnifiedMemoryCounterConfig()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityUnifiedMemoryCounterConfig.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Byte-for-byte copy of _0's 16-byte block into a new owned block; _0 must be non-null and
        /// still hold a valid pointer.
        /// </summary>
        public CUptiActivityUnifiedMemoryCounterConfig(CUptiActivityUnifiedMemoryCounterConfig _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityUnifiedMemoryCounterConfig.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUptiActivityUnifiedMemoryCounterConfig.__Internal*) __Instance) = *((CUptiActivityUnifiedMemoryCounterConfig.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Idempotent because of the Zero check. Memory wrapped through the public pointer
        /// constructor is left to its owner.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityUnifiedMemoryCounterConfig __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Static and thread-safe, shared by every instance of this class and keyed by native
        /// address.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityUnifiedMemoryCounterConfig> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityUnifiedMemoryCounterConfig>();

        /// <summary>
        /// Scope and kind are stored as enums at offsets 0 and 4, followed by two unsigned fields,
        /// 16 bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            /// <summary>
            /// <para>UVM counter scope</para>
            /// </summary>
            [FieldOffset(0)]
            internal CUptiActivityUnifiedMemoryCounterScope scope;

            /// <summary>
            /// <para>UVM counter kind</para>
            /// </summary>
            [FieldOffset(4)]
            internal CUptiActivityUnifiedMemoryCounterKind kind;

            /// <summary>
            /// <para>UVM counter device id</para>
            /// </summary>
            [FieldOffset(8)]
            internal uint deviceId;

            /// <summary>
            /// <para>UVM counter enable/disable</para>
            /// </summary>
            [FieldOffset(12)]
            internal uint enable;

            /// <summary>
            /// Binds the native copy constructor by its mangled name; it takes the destination
            /// pointer first and the source pointer second.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityUnifiedMemoryCounterConfig@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }
    }
}
