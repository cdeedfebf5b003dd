/*
 * Wraps a 32-byte unmanaged record holding an id, domain, instance number, 64-bit value and
 * correlation id. No properties are exposed, so the fields are reached only through __Instance. A
 * wrapper either borrows a pointer or owns an AllocHGlobal block that is empty or copied from a
 * struct or another wrapper. Owned wrappers are recorded in NativeToManagedMap by address, and
 * Dispose undoes the registration and allocation.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityEventInstance : IDisposable
    {
        /// <summary>
        /// Four 4-byte fields come first, so value lands at 16 and stays 8-aligned. pad at 28 takes
        /// the record to 32 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint id;

            [FieldOffset(8)]
            internal uint domain;

            [FieldOffset(12)]
            internal uint instance;

            [FieldOffset(16)]
            internal ulong value;

            [FieldOffset(24)]
            internal uint correlationId;

            [FieldOffset(28)]
            internal uint pad;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityEventInstance@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Maps native addresses to wrappers, but only for wrappers that own their block. Borrowed
        /// pointers are never entered.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityEventInstance> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityEventInstance>();

        internal static CUptiActivityEventInstance __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityEventInstance(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityEventInstance __CreateInstance(CUptiActivityEventInstance.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityEventInstance(native, skipVTables);
        }

        /// <summary>
        /// Allocates 32 bytes and copies the struct into them by value, so later changes to the
        /// caller's struct do not reach the block.
        /// </summary>
        private static void* __CopyValue(CUptiActivityEventInstance.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiActivityEventInstance.__Internal));
            *(CUptiActivityEventInstance.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Delegates pointer storage to the borrowing constructor, then marks the copy as owned and
        /// records it under its address.
        /// </summary>
        private CUptiActivityEventInstance(CUptiActivityEventInstance.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Stores the pointer as-is. Because __ownsNativeInstance stays false, Dispose will not
        /// free memory this wrapper did not allocate. A null pointer leaves __Instance as
        /// IntPtr.Zero.
        /// </summary>
        public CUptiActivityEventInstance(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivityEventInstance()
        {
            // The fresh 32-byte block is not zeroed by AllocHGlobal, so the pad and all other
            // fields are undefined until written.
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Needs _0 undisposed, since its __Instance is dereferenced. All 32 bytes, including pad,
        /// are duplicated into the new owned block.
        /// </summary>
        public CUptiActivityEventInstance(global::CUPTI.CUptiActivityEventInstance _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityEventInstance.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityEventInstance.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityEventInstance.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// A zero pointer means nothing is held, so the method exits. Otherwise it removes the map
        /// entry, frees owned memory, and zeroes the pointer against a double free.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityEventInstance __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
