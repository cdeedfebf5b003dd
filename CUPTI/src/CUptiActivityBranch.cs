/*
 * Wraps one 32-byte native record in a managed object that either owns an unmanaged copy of it or
 * only points at memory owned elsewhere. Owning instances come from the parameterless constructor,
 * the copy constructor or __CreateInstance with a struct value. Each of these allocates with
 * AllocHGlobal and registers itself in NativeToManagedMap under its address. The pointer
 * constructor wraps existing memory without owning or registering it, and Dispose frees memory
 * only when the instance owns it.
 */
namespace CUPTI
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityBranch : IDisposable
    {
        /// <summary>
        /// Explicit offsets reproduce the native layout byte for byte: threadsExecuted is an 8-byte
        /// value at 24, so the record ends at 32, matching Size and the sizeof used for every
        /// allocation below.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint sourceLocatorId;

            [FieldOffset(8)]
            internal uint correlationId;

            [FieldOffset(12)]
            internal uint pcOffset;

            [FieldOffset(16)]
            internal uint executed;

            [FieldOffset(20)]
            internal uint diverged;

            [FieldOffset(24)]
            internal ulong threadsExecuted;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??0CUpti_ActivityBranch@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Shared by all instances and keyed by unmanaged address. Only the constructors that set
        /// __ownsNativeInstance add entries, and Dispose removes them.
        /// </summary>
        internal static readonly ConcurrentDictionary<IntPtr, CUptiActivityBranch> NativeToManagedMap = new ConcurrentDictionary<IntPtr, CUptiActivityBranch>();

        protected bool __ownsNativeInstance;

        internal static CUptiActivityBranch __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityBranch(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityBranch __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityBranch(native, skipVTables);
        }

        /// <summary>
        /// The caller takes ownership of the returned block, which must later go to FreeHGlobal.
        /// The private constructor below does this by marking the instance as owning.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret.ToPointer() = native;
            return ret.ToPointer();
        }

        private CUptiActivityBranch(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityBranch(void* native, bool skipVTables = false)
        {
            // A null pointer leaves __Instance at IntPtr.Zero, so Dispose on such an object
            // returns at once.
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityBranch()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityBranch(CUptiActivityBranch _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(__Internal*) __Instance.ToPointer() = *(__Internal*) _0.__Instance.ToPointer();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless: after the first call __Instance is zero, so
            // nothing is removed or freed twice.
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityBranch removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
