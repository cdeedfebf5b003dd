/*
 * Gives managed code a view of one 96-byte native parameter block, which is either allocated and
 * owned by the wrapper or borrowed from an address the caller supplies. The owning constructors
 * allocate with Marshal.AllocHGlobal, set __ownsNativeInstance and record the address in
 * NativeToManagedMap. Dispose removes that entry, frees only owned memory and zeroes __Instance.
 * Each property reads or writes one __Internal field in place through __Instance, so the wrapper
 * keeps no copy of its own and every access needs a live block. Pointer fields are plain
 * addresses, and copies share what they point at.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Wraps a 96-byte native block. There is no public parameterless constructor, so a new block
    /// comes from copying another wrapper or from __CreateInstance.
    /// </summary>
    public unsafe class CUptiProfilerBeginSessionParams : IDisposable
    {
        /// <summary>
        /// Set by a constructor and reset to IntPtr.Zero by Dispose. IntPtr.Zero is the state
        /// Dispose treats as already released.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Static and shared by every wrapper of this type across threads. Indexer assignment
        /// replaces any earlier entry for the same address, so an address that AllocHGlobal reuses
        /// after a free maps to its newest wrapper.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerBeginSessionParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerBeginSessionParams>();

        /// <summary>
        /// True only when a constructor here allocated the block. Dispose frees memory only when
        /// this is set, so a borrowed block is left to its real owner.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrows memory without ownership or registration. Null leaves __Instance at zero.
        /// </summary>
        protected CUptiProfilerBeginSessionParams(void* native, bool skipVTables = false)
        {
            // A null pointer returns early and leaves __ownsNativeInstance false.
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates a zeroed block that this wrapper owns.
        /// </summary>
        public CUptiProfilerBeginSessionParams()
        {
            // The explicit Size makes sizeof(__Internal) 96, so exactly one block is reserved. If
            // AllocHGlobal throws OutOfMemoryException, nothing has been registered yet.
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerBeginSessionParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUptiProfilerBeginSessionParams.__Internal*) __Instance) = default(CUptiProfilerBeginSessionParams.__Internal);
        }

        /// <summary>
        /// _0 must be non-null and undisposed, because its __Instance is dereferenced for the
        /// 96-byte read.
        /// </summary>
        public CUptiProfilerBeginSessionParams(CUptiProfilerBeginSessionParams _0)
        {
            // Copies all 96 bytes. Context, image, scratch buffer and file path pointers are
            // shared with _0, which must not be disposed yet.
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerBeginSessionParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUptiProfilerBeginSessionParams.__Internal*) __Instance) = *((CUptiProfilerBeginSessionParams.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Wraps an existing address without allocating. The result neither owns nor registers it,
        /// so its Dispose only clears __Instance.
        /// </summary>
        internal static CUptiProfilerBeginSessionParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiProfilerBeginSessionParams((void*) native, skipVTables);
        }

        /// <summary>
        /// The struct arrives by value, so the caller's copy and the new block are independent
        /// afterwards. Pointer fields inside still share their targets.
        /// </summary>
        private static void* __CopyValue(CUptiProfilerBeginSessionParams.__Internal native)
        {
            // The caller takes ownership of the returned copy.
            var ret = Marshal.AllocHGlobal(sizeof(CUptiProfilerBeginSessionParams.__Internal));
            *(CUptiProfilerBeginSessionParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Reached through __CreateInstance(__Internal). __CopyValue runs first, then the pointer
        /// constructor stores the new address, then this body marks it owned and registers it.
        /// </summary>
        private CUptiProfilerBeginSessionParams(CUptiProfilerBeginSessionParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static CUptiProfilerBeginSessionParams __CreateInstance(CUptiProfilerBeginSessionParams.__Internal native, bool skipVTables = false)
        {
            return new CUptiProfilerBeginSessionParams(native, skipVTables);
        }

        /// <summary>
        /// The steps run in this order: check, unregister, free if owned, then zero. Zeroing last
        /// makes every later call stop at the first check.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            // Repeat Dispose calls return here.
            if (__Instance == IntPtr.Zero)
                return;
            CUptiProfilerBeginSessionParams __dummy;
            // Removed before the free so no lookup can yield a released address.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            // A borrowed wrapper skips the free, so its memory stays valid for whoever owns it.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Offsets include padding. Each 8-byte field from 64 onward must stay 8-aligned, which
        /// fixes the total at 96 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 96)]
        public struct __Internal
        {
            /// <summary>
            /// FieldOffset fixes each position, not declaration order. Changing a number moves the
            /// bytes the native side reads for that field.
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr ctx;

            /// <summary>
            /// Byte count for the block at pCounterDataImage. Nothing here checks it against that
            /// buffer.
            /// </summary>
            [FieldOffset(24)]
            internal ulong counterDataImageSize;

            [FieldOffset(32)]
            internal global::System.IntPtr pCounterDataImage;

            [FieldOffset(40)]
            internal ulong counterDataScratchBufferSize;

            [FieldOffset(48)]
            internal global::System.IntPtr pCounterDataScratchBuffer;

            /// <summary>
            /// One byte at 56. Bytes 57 to 63 are padding before the pointer at 64.
            /// </summary>
            [FieldOffset(56)]
            internal byte bDumpCounterDataInFile;

            [FieldOffset(64)]
            internal global::System.IntPtr pCounterDataFilePath;

            /// <summary>
            /// range gets 4 bytes (72 to 75), and replayMode takes the next 4.
            /// </summary>
            [FieldOffset(72)]
            internal CUptiProfilerRange range;

            [FieldOffset(76)]
            internal CUptiProfilerReplayMode replayMode;

            /// <summary>
            /// Starts at 80, straight after replayMode's 4 bytes at 76.
            /// </summary>
            [FieldOffset(80)]
            internal ulong maxRangesPerPass;

            /// <summary>
            /// Ends at 88 + 8 = 96, which matches Size = 96, so no tail padding follows.
            /// </summary>
            [FieldOffset(88)]
            internal ulong maxLaunchesPerPass;

            /// <summary>
            /// Binds a cdecl export that takes a destination address and a source address and
            /// returns an address. SuppressUnmanagedCodeSecurity skips the per-call security stack
            /// walk on runtimes that perform one.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_Profiler_BeginSession_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// No constructor fills this in meaningfully. The parameterless one leaves it 0, and the
        /// copy takes _0's value.
        /// </summary>
        public ulong StructSize
        {
            get
            {
                return ((__Internal*) __Instance)->structSize;
            }

            set
            {
                ((__Internal*) __Instance)->structSize = value;
            }
        }

        public global::System.IntPtr PPriv
        {
            get
            {
                return ((__Internal*) __Instance)->pPriv;
            }

            set
            {
                ((__Internal*) __Instance)->pPriv = value;
            }
        }

        /// <summary>
        /// The getter builds a new CUctx_st around the stored address on each read, so two reads
        /// give two distinct wrappers. A zero address yields null. The setter stores
        /// value.__Instance, or zero for null.
        /// </summary>
        public CUctx_st Ctx
        {
            get
            {
                return ((__Internal*) __Instance)->ctx == IntPtr.Zero ? null : new CUctx_st(((__Internal*) __Instance)->ctx.ToPointer());
            }

            set
            {
                ((__Internal*) __Instance)->ctx = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }

        public ulong CounterDataImageSize
        {
            get
            {
                return ((__Internal*) __Instance)->counterDataImageSize;
            }

            set
            {
                ((__Internal*) __Instance)->counterDataImageSize = value;
            }
        }

        /// <summary>
        /// Holds a raw address only. The wrapper neither allocates nor frees the image, so the
        /// image must outlive every native use of this block.
        /// </summary>
        public global::System.IntPtr PCounterDataImage
        {
            get
            {
                return ((__Internal*) __Instance)->pCounterDataImage;
            }

            set
            {
                ((__Internal*) __Instance)->pCounterDataImage = value;
            }
        }

        public ulong CounterDataScratchBufferSize
        {
            get
            {
                return ((__Internal*) __Instance)->counterDataScratchBufferSize;
            }

            set
            {
                ((__Internal*) __Instance)->counterDataScratchBufferSize = value;
            }
        }

        public global::System.IntPtr PCounterDataScratchBuffer
        {
            get
            {
                return ((__Internal*) __Instance)->pCounterDataScratchBuffer;
            }

            set
            {
                ((__Internal*) __Instance)->pCounterDataScratchBuffer = value;
            }
        }

        /// <summary>
        /// Stored as-is at offset 72, with no check on the value.
        /// </summary>
        public CUptiProfilerRange Range
        {
            get
            {
                return ((__Internal*) __Instance)->range;
            }

            set
            {
                ((__Internal*) __Instance)->range = value;
            }
        }

        public CUptiProfilerReplayMode ReplayMode
        {
            get
            {
                return ((__Internal*) __Instance)->replayMode;
            }

            set
            {
                ((__Internal*) __Instance)->replayMode = value;
            }
        }

        public ulong MaxRangesPerPass
        {
            get
            {
                return ((__Internal*) __Instance)->maxRangesPerPass;
            }

            set
            {
                ((__Internal*) __Instance)->maxRangesPerPass = value;
            }
        }

        /// <summary>
        /// Dereferences __Instance without a check, like every property here, so it must not be
        /// used after Dispose or on a wrapper built from null.
        /// </summary>
        public ulong MaxLaunchesPerPass
        {
            get
            {
                return ((__Internal*) __Instance)->maxLaunchesPerPass;
            }

            set
            {
                ((__Internal*) __Instance)->maxLaunchesPerPass = value;
            }
        }
    }
}
