/*
 * Wraps a 16-byte native event-group-set record in a managed object that either owns a block of
 * unmanaged memory or points at memory held elsewhere. Owning constructors allocate with
 * AllocHGlobal and register the address in NativeToManagedMap, while the pointer constructor only
 * wraps it. The properties read and write the record in place, and Dispose unregisters the
 * wrapper, frees owned memory and zeroes the pointer.
 */
namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    unsafe public class CUptiEventGroupSet : IDisposable
    {
        public IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Shared by all instances and all threads and keyed by the owned native address, so a
        /// lookup by address finds the live wrapper until Dispose removes it.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiEventGroupSet> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiEventGroupSet>();

        /// <summary>
        /// numEventGroups fills bytes 0 to 3 and bytes 4 to 7 are padding, so the pointer aligns at
        /// 8; the total of 16 bytes is what every allocation in this class uses.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal uint numEventGroups;

            [FieldOffset(8)]
            internal global::System.IntPtr eventGroups;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_EventGroupSet@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Borrows the address without owning or registering it; a null pointer leaves __Instance
        /// zero, so Dispose then does nothing.
        /// </summary>
        public CUptiEventGroupSet(void* native, bool skipVTables = false)
        {
            if ((IntPtr) native == IntPtr.Zero)
                return;
            __Instance = new IntPtr(native);
        }

        internal static CUptiEventGroupSet __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiEventGroupSet(native.ToPointer(), skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiEventGroupSet.__Internal));
            *(global::CUPTI.CUptiEventGroupSet.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiEventGroupSet(global::CUPTI.CUptiEventGroupSet.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static global::CUPTI.CUptiEventGroupSet __CreateInstance(global::CUPTI.CUptiEventGroupSet.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiEventGroupSet(native, skipVTables);
        }

        public CUptiEventGroupSet()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiEventGroupSet.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Bitwise copy into a new owned block: the eventGroups address is shared with _0, not the
        /// data behind it, and _0 must not be disposed, since its __Instance is read.
        /// </summary>
        public CUptiEventGroupSet(global::CUPTI.CUptiEventGroupSet _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiEventGroupSet.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiEventGroupSet.__Internal*) __Instance) = *((global::CUPTI.CUptiEventGroupSet.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// A second call returns at the zero check. Borrowing wrappers were never added to the map
        /// by their constructor, so for them TryRemove finds nothing and only the field is cleared.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiEventGroupSet __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        public uint NumEventGroups
        {
            get
            {
                return ((__Internal*) __Instance)->numEventGroups;
            }

            set
            {
                ((__Internal*) __Instance)->numEventGroups = value;
            }
        }

        public global::System.IntPtr EventGroups
        {
            get
            {
                return ((__Internal*) __Instance)->eventGroups;
            }

            set
            {
                ((__Internal*) __Instance)->eventGroups = value;
            }
        }
    }
}
