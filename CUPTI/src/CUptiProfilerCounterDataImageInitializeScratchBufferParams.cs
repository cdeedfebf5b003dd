/*
 * Manages a 48-byte native parameter block whose six fields are read and written in place through
 * the address in __Instance. The public constructors allocate and own the block and register it in
 * a static map from address to object. __CreateInstance(IntPtr) wraps memory owned elsewhere
 * without registering it, while the struct overload copies a value into a new owned block. Dispose
 * drops the map entry, frees only an owned block and zeroes __Instance. The counter data image and
 * the scratch buffer are referenced by address alone, so the caller allocates and frees them.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiProfilerCounterDataImageInitializeScratchBufferParams : IDisposable
    {
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// This is a single concurrent map shared by every instance and thread, keyed by native
        /// address. It holds only objects made by owning constructors until they are disposed.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerCounterDataImageInitializeScratchBufferParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerCounterDataImageInitializeScratchBufferParams>();

        /// <summary>
        /// This flag is set only by constructors that allocate the block. It keeps Dispose from
        /// freeing memory this object did not allocate.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an existing address without a copy, ownership or a map entry. A null pointer
        /// leaves __Instance at zero.
        /// </summary>
        protected CUptiProfilerCounterDataImageInitializeScratchBufferParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiProfilerCounterDataImageInitializeScratchBufferParams()
        {
            // AllocHGlobal does not clear memory, so all six fields hold undefined bytes until the
            // caller assigns them.
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerCounterDataImageInitializeScratchBufferParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Allocates a separate 48-byte block and copies every field from _0. Both pointer fields
        /// are copied as addresses, so the two objects share the same image and scratch buffer.
        /// </summary>
        public CUptiProfilerCounterDataImageInitializeScratchBufferParams(CUptiProfilerCounterDataImageInitializeScratchBufferParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerCounterDataImageInitializeScratchBufferParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUptiProfilerCounterDataImageInitializeScratchBufferParams.__Internal*) __Instance) = *((CUptiProfilerCounterDataImageInitializeScratchBufferParams.__Internal*) _0.__Instance);
        }

        internal static CUptiProfilerCounterDataImageInitializeScratchBufferParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiProfilerCounterDataImageInitializeScratchBufferParams((void*) native, skipVTables);
        }

        /// <summary>
        /// Places the struct value in a new unmanaged block. Ownership of the returned pointer
        /// passes to the constructor that called it.
        /// </summary>
        private static void* __CopyValue(CUptiProfilerCounterDataImageInitializeScratchBufferParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiProfilerCounterDataImageInitializeScratchBufferParams.__Internal));
            *(CUptiProfilerCounterDataImageInitializeScratchBufferParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained constructor stores the copied address in __Instance before this body marks
        /// it owned and adds it to the map.
        /// </summary>
        private CUptiProfilerCounterDataImageInitializeScratchBufferParams(CUptiProfilerCounterDataImageInitializeScratchBufferParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static CUptiProfilerCounterDataImageInitializeScratchBufferParams __CreateInstance(CUptiProfilerCounterDataImageInitializeScratchBufferParams.__Internal native, bool skipVTables = false)
        {
            return new CUptiProfilerCounterDataImageInitializeScratchBufferParams(native, skipVTables);
        }

        /// <summary>
        /// Later calls stop at the zero check. The disposing flag is not consulted.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiProfilerCounterDataImageInitializeScratchBufferParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Six 8-byte fields at offsets 0 to 40 add up to the 48-byte size. The offsets assume
        /// 8-byte pointers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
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

            [FieldOffset(40)]
            internal global::System.IntPtr pCounterDataScratchBuffer;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_Profiler_CounterDataImage_InitializeScratchBuffer_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Reads and writes the first 8 bytes. No constructor here assigns it, so it keeps the
        /// allocation's leftover contents until set.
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

        /// <summary>
        /// This value is only stored and is not compared with the buffer behind PCounterDataImage.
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
        /// Only the address is held, and the memory it points to is never freed by Dispose.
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
        /// The value is written as is into offset 32, with no relation to PCounterDataScratchBuffer
        /// checked.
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

        /// <summary>
        /// This is a raw address at offset 40. The block it points to stays owned by the caller and
        /// outlives Dispose of this object.
        /// </summary>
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
    }
}
