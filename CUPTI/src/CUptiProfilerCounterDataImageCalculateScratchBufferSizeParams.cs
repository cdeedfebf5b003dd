/*
 * Holds a 40-byte native parameter block and exposes its five fields as properties that read and
 * write the memory directly through __Instance. A public constructor allocates the block on the
 * unmanaged heap, sets the ownership flag and adds the object to a static address-keyed map. The
 * internal __CreateInstance overloads either wrap a foreign address, which is neither owned nor
 * mapped, or copy a struct value into a new owned block. Dispose reverses the public constructor:
 * it removes the map entry, frees the block if owned and zeroes __Instance. The counter data image
 * itself is only referenced by address and is never allocated or freed here.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams : IDisposable
    {
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// This map is static and concurrent, so all instances on all threads share one
        /// address-to-object table. Entries are added by the owning constructors and removed in
        /// Dispose.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams>();

        /// <summary>
        /// Dispose reads this flag to decide whether the block is freed. Objects made from a
        /// foreign address leave it false.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Stores the given address as is. A null pointer leaves __Instance at zero, and nothing is
        /// allocated or registered.
        /// </summary>
        protected CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams()
        {
            // AllocHGlobal leaves the 40 bytes uncleared, so every field must be assigned before
            // the block is read.
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Gives the new object its own block and copies all 40 bytes from _0. pCounterDataImage
        /// and pPriv are copied as addresses, so both blocks point at the same memory.
        /// </summary>
        public CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams(CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams.__Internal*) __Instance) = *((CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams.__Internal*) _0.__Instance);
        }

        internal static CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams((void*) native, skipVTables);
        }

        /// <summary>
        /// Copies the struct value into a freshly allocated block. The pointer it returns becomes
        /// owned by the constructor below.
        /// </summary>
        private static void* __CopyValue(CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams.__Internal));
            *(CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// __CopyValue runs inside the chained call, so __Instance already holds the new block when
        /// the body marks it owned and maps it.
        /// </summary>
        private CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams(CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams __CreateInstance(CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams.__Internal native, bool skipVTables = false)
        {
            return new CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams(native, skipVTables);
        }

        /// <summary>
        /// Once __Instance is zero, later calls return at the first check. The disposing argument
        /// does not alter the steps.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Five 8-byte fields at offsets 0, 8, 16, 24 and 32 give the 40-byte size. This layout
        /// relies on 8-byte pointers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal ulong counterDataImageSize;

            [FieldOffset(24)]
            internal global::System.IntPtr pCounterDataImage;

            [FieldOffset(32)]
            internal ulong counterDataScratchBufferSize;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_Profiler_CounterDataImage_CalculateScratchBufferSize_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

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

        /// <summary>
        /// This value is only stored. Nothing here checks it against the memory behind
        /// PCounterDataImage.
        /// </summary>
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
        /// Only the address is held. Dispose frees the parameter block but not the memory this
        /// points to.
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

        /// <summary>
        /// This is a plain read and write of the 8 bytes at offset 32, with no check or conversion.
        /// </summary>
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
    }
}
