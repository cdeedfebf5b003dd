/*
 * Wraps a native source-locator record in unmanaged memory and exposes its id, line number and
 * file name through properties that read and write that memory directly. A wrapper either owns a
 * 24-byte HGlobal block or only views memory the caller keeps alive. An owned block is created
 * empty, copied from another wrapper or copied from a struct value, and is registered in a shared
 * address-to-wrapper map. Dispose unregisters the address, frees the block only when it is owned,
 * and zeroes __Instance, so the properties need a live, non-zero __Instance.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Wraps one 24-byte source locator record. Copies duplicate the record but not the file name
    /// text.
    /// </summary>
    public unsafe class CUptiActivitySourceLocator : IDisposable
    {
        /// <summary>
        /// pad fills bytes 12-15 so the fileName pointer sits on an 8-byte boundary at 16. The
        /// 24-byte size assumes 8-byte pointers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint id;

            [FieldOffset(8)]
            internal uint lineNumber;

            [FieldOffset(12)]
            internal uint pad;

            /// <summary>
            /// Only the pointer is held here. Dispose frees the record, never the string it points
            /// to.
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr fileName;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivitySourceLocator@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Only owning constructors add entries here, keyed by the block address; views never
        /// register.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivitySourceLocator> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivitySourceLocator>();

        /// <summary>
        /// Yields a non-owning view of native, so the caller keeps the memory alive for the
        /// wrapper's lifetime.
        /// </summary>
        internal static CUptiActivitySourceLocator __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivitySourceLocator(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Yields an owned, registered wrapper around a fresh copy of the struct value.
        /// </summary>
        internal static CUptiActivitySourceLocator __CreateInstance(CUptiActivitySourceLocator.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivitySourceLocator(native, skipVTables);
        }

        /// <summary>
        /// The caller takes ownership of the returned 24-byte block.
        /// </summary>
        private static void* __CopyValue(CUptiActivitySourceLocator.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiActivitySourceLocator.__Internal));
            *(CUptiActivitySourceLocator.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained view constructor sets __Instance first, so ownership and registration can
        /// only be recorded here, after it returns.
        /// </summary>
        private CUptiActivitySourceLocator(CUptiActivitySourceLocator.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// This constructor views the memory without owning it. A null pointer leaves the wrapper
        /// empty and makes Dispose a no-op.
        /// </summary>
        public CUptiActivitySourceLocator(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivitySourceLocator()
        {
            // AllocHGlobal does not zero memory, so every field, the fileName pointer included,
            // holds leftover bytes until written.
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// _0 must still be live, since its __Instance is dereferenced; the copy shares _0's
        /// fileName pointer rather than duplicating the text.
        /// </summary>
        public CUptiActivitySourceLocator(global::CUPTI.CUptiActivitySourceLocator _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivitySourceLocator.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivitySourceLocator.__Internal*) __Instance) = *((global::CUPTI.CUptiActivitySourceLocator.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// A second call returns at the zero check, and a view only drops its pointer, leaving the
        /// memory with its owner.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivitySourceLocator __dummy;
            // Removing the entry before the free keeps another thread's new entry at a reused
            // address intact.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        public uint Id
        {
            get
            {
                return ((__Internal*) __Instance)->id;
            }

            set
            {
                ((__Internal*) __Instance)->id = value;
            }
        }

        /// <summary>
        /// The getter and setter go through the stored pointer, so the record must hold a valid
        /// string pointer or zero.
        /// </summary>
        public string FileName
        {
            get
            {
                // PtrToStringAnsi returns null for a zero pointer.
                return Marshal.PtrToStringAnsi(((__Internal*) __Instance)->fileName);
            }

            // Each set allocates a new unmanaged ANSI copy of value and stores its address in the
            // record; a null value stores a zero pointer.
            set
            {
                ((__Internal*) __Instance)->fileName = Marshal.StringToHGlobalAnsi(value);
            }
        }

        public uint LineNumber
        {
            get
            {
                return ((__Internal*) __Instance)->lineNumber;
            }

            set
            {
                ((__Internal*) __Instance)->lineNumber = value;
            }
        }
    }
}
