/*
 * Keeps a 144-byte native record behind one managed handle. It extends the device layout with more
 * 32-bit fields, an embedded 16-byte structure and a trailing pointer. Data arrives either by
 * address, which the object borrows, or by value or copy, which the object duplicates into its own
 * AllocHGlobal block and records in NativeToManagedMap. All access goes through __Instance, and
 * Dispose detaches the object and, when it owns the block, frees it once.
 */
namespace CUPTI
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityDevice2 : IDisposable
    {
        /// <summary>
        /// maxSharedMemoryPerMultiprocessor and maxRegistersPerMultiprocessor at 60 and 64 push the
        /// later 32-bit fields 8 bytes further than in the 120-byte record, so id lands at 112 and
        /// eccEnabled at 116. uuid then spans 120 to 136, and the 8-byte name pointer ends at 144.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 144)]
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
            internal uint maxSharedMemoryPerMultiprocessor;

            [FieldOffset(64)]
            internal uint maxRegistersPerMultiprocessor;

            [FieldOffset(68)]
            internal uint maxRegistersPerBlock;

            [FieldOffset(72)]
            internal uint maxSharedMemoryPerBlock;

            [FieldOffset(76)]
            internal uint maxThreadsPerBlock;

            [FieldOffset(80)]
            internal uint maxBlockDimX;

            [FieldOffset(84)]
            internal uint maxBlockDimY;

            [FieldOffset(88)]
            internal uint maxBlockDimZ;

            [FieldOffset(92)]
            internal uint maxGridDimX;

            [FieldOffset(96)]
            internal uint maxGridDimY;

            [FieldOffset(100)]
            internal uint maxGridDimZ;

            [FieldOffset(104)]
            internal uint computeCapabilityMajor;

            [FieldOffset(108)]
            internal uint computeCapabilityMinor;

            [FieldOffset(112)]
            internal uint id;

            [FieldOffset(116)]
            internal uint eccEnabled;

            /// <summary>
            /// Stored inline rather than by reference, so its bytes are part of this record and
            /// every block copy here duplicates them with the rest.
            /// </summary>
            [FieldOffset(120)]
            internal CUuuid_st.__Internal uuid;

            /// <summary>
            /// Only an address, so a copied record points at the same target as its source.
            /// </summary>
            [FieldOffset(136)]
            internal IntPtr name;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??0CUpti_ActivityDevice2@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }

        /// <summary>
        /// Zero means there is no record: either a null pointer went to the borrowing constructor
        /// or Dispose has already run.
        /// </summary>
        public IntPtr __Instance { get; protected set; }

        internal static readonly ConcurrentDictionary<IntPtr, CUptiActivityDevice2> NativeToManagedMap = new ConcurrentDictionary<IntPtr, CUptiActivityDevice2>();

        /// <summary>
        /// Set only by the constructors that allocate. Dispose reads it to choose between freeing
        /// the block and just dropping the address.
        /// </summary>
        protected bool __ownsNativeInstance;

        internal static CUptiActivityDevice2 __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityDevice2(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityDevice2 __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityDevice2(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret.ToPointer() = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The struct argument has already been copied into a new block, so this instance owns that
        /// block and is responsible for freeing it. The map entry is keyed by that fresh address.
        /// </summary>
        private CUptiActivityDevice2(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityDevice2(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityDevice2()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Reads through _0.__Instance, so _0 must not yet be disposed, because disposing sets that
        /// address to zero.
        /// </summary>
        public CUptiActivityDevice2(CUptiActivityDevice2 _0)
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
            CUptiActivityDevice2 removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Clearing the handle last means a second Dispose sees zero and returns, and the freed
            // or borrowed address is never used again through this object.
            __Instance = IntPtr.Zero;
        }
    }
}
