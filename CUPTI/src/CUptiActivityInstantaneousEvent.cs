/*
 * Keeps a 32-byte native record in unmanaged memory so managed code can create, copy and release
 * it through a pointer. The explicit-layout __Internal struct fixes the byte offset of each field,
 * while the class holds only the address in __Instance and a flag saying whether it allocated that
 * memory. Constructors that allocate their own block also register the wrapper in the shared
 * static NativeToManagedMap, keyed by address. Wrapping an existing pointer neither registers nor
 * owns it, so Dispose only clears the pointer and leaves freeing that block to whoever supplied
 * it.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityInstantaneousEvent : IDisposable
    {
        /// <summary>
        /// Offsets add up to exactly 32 bytes: kind and id take 4 each (0–7), value and timestamp 8
        /// each (8–23), deviceId and reserved 4 each (24–31). Every allocation in this class uses
        /// the same 32, so a field change must keep the size in step.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint id;

            [FieldOffset(8)]
            internal ulong value;

            [FieldOffset(16)]
            internal ulong timestamp;

            [FieldOffset(24)]
            internal uint deviceId;

            [FieldOffset(28)]
            internal uint reserved;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityInstantaneousEvent@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// True only when this object allocated __Instance with AllocHGlobal; Dispose frees the
        /// block only in that case.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Static and thread-safe, shared by every instance: maps a native address to the wrapper
        /// that owns it. Only owning constructors add entries, and Dispose removes them.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityInstantaneousEvent> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityInstantaneousEvent>();

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Borrows memory owned elsewhere: a null pointer leaves __Instance at zero, and nothing is
        /// registered or marked owned.
        /// </summary>
        public CUptiActivityInstantaneousEvent(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        internal static global::CUPTI.CUptiActivityInstantaneousEvent __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityInstantaneousEvent(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.CUptiActivityInstantaneousEvent __CreateInstance(global::CUPTI.CUptiActivityInstantaneousEvent.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityInstantaneousEvent(native, skipVTables);
        }

        /// <summary>
        /// Copies a by-value struct into a fresh 32-byte unmanaged block; the wrapper built from it
        /// becomes responsible for freeing that block.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.CUptiActivityInstantaneousEvent.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(32);
            *(global::CUPTI.CUptiActivityInstantaneousEvent.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Chains to the pointer constructor with the new copy, then takes ownership and registers
        /// it, so the wrapper no longer depends on the struct passed in.
        /// </summary>
        private CUptiActivityInstantaneousEvent(global::CUPTI.CUptiActivityInstantaneousEvent.__Internal native, bool skipVTables = false)
        : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityInstantaneousEvent()
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Deep copy: a fresh block receives all 32 bytes read straight from _0's block, so _0 must
        /// be non-null and not yet disposed.
        /// </summary>
        public CUptiActivityInstantaneousEvent(global::CUPTI.CUptiActivityInstantaneousEvent _0)
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityInstantaneousEvent.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityInstantaneousEvent.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        /// <summary>
        /// Repeated calls are harmless, since __Instance is zero after the first call and later
        /// calls return at once. For a borrowed pointer TryRemove finds no entry and nothing is
        /// freed.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiActivityInstantaneousEvent __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
