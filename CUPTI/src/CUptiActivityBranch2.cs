/*
 * Holds a 40-byte native record, either in unmanaged memory this object allocates or at an address
 * the caller supplies. __Instance is the single pointer every member works through, and
 * __ownsNativeInstance decides whether Dispose frees it. The allocating constructors publish the
 * object in the static NativeToManagedMap, and Dispose removes it before releasing the block.
 */
namespace CUPTI
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityBranch2 : IDisposable
    {
        /// <summary>
        /// Compared with the 32-byte branch record, functionId is inserted at 12 and executed moves
        /// after the 8-byte threadsExecuted to 32. pad at 36 brings the size to 40, a multiple of
        /// 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint sourceLocatorId;

            [FieldOffset(8)]
            internal uint correlationId;

            [FieldOffset(12)]
            internal uint functionId;

            [FieldOffset(16)]
            internal uint pcOffset;

            [FieldOffset(20)]
            internal uint diverged;

            [FieldOffset(24)]
            internal ulong threadsExecuted;

            [FieldOffset(32)]
            internal uint executed;

            [FieldOffset(36)]
            internal uint pad;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??0CUpti_ActivityBranch2@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        internal static readonly ConcurrentDictionary<IntPtr, CUptiActivityBranch2> NativeToManagedMap = new ConcurrentDictionary<IntPtr, CUptiActivityBranch2>();

        protected bool __ownsNativeInstance;

        internal static CUptiActivityBranch2 __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityBranch2(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Takes the record by value and hands it to the private constructor, which copies it into
        /// fresh unmanaged memory, so later changes to the argument do not reach the new object.
        /// </summary>
        internal static CUptiActivityBranch2 __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityBranch2(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret.ToPointer() = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Chains to the pointer constructor with the copied block, then claims ownership and
        /// registers. The order matters because __Instance is set only after the chained
        /// constructor has run.
        /// </summary>
        private CUptiActivityBranch2(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityBranch2(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityBranch2()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Allocates its own block and copies all 40 bytes from _0's block, so the two objects then
        /// change independently and _0 keeps its own memory.
        /// </summary>
        public CUptiActivityBranch2(CUptiActivityBranch2 _0)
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
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityBranch2 removed;
            // Removal comes before freeing, so the map never holds an address that has already
            // gone back to the allocator and could be handed out again.
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
