/*
 * Represents a 120-byte native record of mostly 32-bit counts and limits with a pointer at the
 * end, either owned in unmanaged memory or borrowed from an address the caller supplies. The
 * constructors set __Instance and __ownsNativeInstance, and the owning ones add the object to
 * NativeToManagedMap so a lookup by address finds it. The __Internal struct alone describes the
 * bytes, and every copy moves it as one block. Dispose is the single release point and clears
 * __Instance, so later calls do nothing.
 */
namespace CUPTI
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityDevice : IDisposable
    {
        /// <summary>
        /// Two 8-byte fields sit at 8 and 16, then 32-bit fields follow every 4 bytes from 24
        /// through id at 104. pad at 108 moves name to 112, an 8-byte boundary, and an 8-byte
        /// pointer there ends at 120, the declared Size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 120)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal CUptiActivityFlag flags;

            [FieldOffset(8)]
            internal ulong globalMemoryBandwidth;

            [FieldOffset(16)]
            internal ulong globalMemorySize;

            [FieldOffset(24)]
            internal uint constantMemorySize;

            [FieldOffset(28)]
            internal uint l2CacheSize;

            [FieldOffset(32)]
            internal uint numThreadsPerWarp;

            [FieldOffset(36)]
            internal uint coreClockRate;

            [FieldOffset(40)]
            internal uint numMemcpyEngines;

            [FieldOffset(44)]
            internal uint numMultiprocessors;

            [FieldOffset(48)]
            internal uint maxIPC;

            [FieldOffset(52)]
            internal uint maxWarpsPerMultiprocessor;

            [FieldOffset(56)]
            internal uint maxBlocksPerMultiprocessor;

            [FieldOffset(60)]
            internal uint maxRegistersPerBlock;

            [FieldOffset(64)]
            internal uint maxSharedMemoryPerBlock;

            [FieldOffset(68)]
            internal uint maxThreadsPerBlock;

            [FieldOffset(72)]
            internal uint maxBlockDimX;

            [FieldOffset(76)]
            internal uint maxBlockDimY;

            [FieldOffset(80)]
            internal uint maxBlockDimZ;

            [FieldOffset(84)]
            internal uint maxGridDimX;

            [FieldOffset(88)]
            internal uint maxGridDimY;

            [FieldOffset(92)]
            internal uint maxGridDimZ;

            [FieldOffset(96)]
            internal uint computeCapabilityMajor;

            [FieldOffset(100)]
            internal uint computeCapabilityMinor;

            [FieldOffset(104)]
            internal uint id;

            [FieldOffset(108)]
            internal uint pad;

            /// <summary>
            /// Holds only an address. Copying the record copies this address, not the data it
            /// points to, so copies share whatever it refers to, and nothing here allocates or
            /// frees that target.
            /// </summary>
            [FieldOffset(112)]
            internal IntPtr name;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??0CUpti_ActivityDevice@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        internal static readonly ConcurrentDictionary<IntPtr, CUptiActivityDevice> NativeToManagedMap = new ConcurrentDictionary<IntPtr, CUptiActivityDevice>();

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an existing address without copying. The result does not own the memory and is not
        /// added to NativeToManagedMap, so the memory's lifetime rests with whoever supplied the
        /// pointer.
        /// </summary>
        internal static CUptiActivityDevice __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityDevice(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityDevice __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityDevice(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            // AllocHGlobal returns 120 bytes here, and the struct assignment that follows writes
            // every one of them, so the block starts fully set.
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret.ToPointer() = native;
            return ret.ToPointer();
        }

        private CUptiActivityDevice(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityDevice(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityDevice()
        {
            // Unlike __CopyValue, nothing writes to this allocation, so the fields hold whatever
            // bytes AllocHGlobal returned until they are set through __Instance.
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityDevice(CUptiActivityDevice _0)
        {
            // The block copy that follows reads through _0.__Instance, so _0 must still hold a
            // live record and must not have been disposed.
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
            CUptiActivityDevice removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            // Borrowed instances skip the free because their memory belongs to whoever passed in
            // the pointer.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
