namespace CUPTI
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Base of the parameter wrappers whose native struct is T (their __Internal image). It
    /// allocates a zeroed block of sizeof(T) bytes with structSize (always the first field) set
    /// to that size, keeps the strings written into the block alive, and frees both on Dispose.
    /// </summary>
    public unsafe abstract class NativeParamsBlock<T> : IDisposable where T : unmanaged
    {
        private List<IntPtr> strings;

        public IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        protected NativeParamsBlock()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(T));
            __ownsNativeInstance = true;
            byte* p = (byte*) __Instance;
            for (int i = 0; i < sizeof(T); i++)
                p[i] = 0;
            *(ulong*) p = (ulong) sizeof(T);
        }

        /// <summary>
        /// The native block.
        /// </summary>
        protected T* Native
        {
            get
            {
                if (__Instance == IntPtr.Zero)
                    throw new ObjectDisposedException(GetType().Name);
                return (T*) __Instance;
            }
        }

        /// <summary>
        /// Copies a string into native memory owned by this block (null stays a null pointer).
        /// </summary>
        protected IntPtr KeepString(string value)
        {
            if (value == null)
                return IntPtr.Zero;
            IntPtr ptr = Marshal.StringToHGlobalAnsi(value);
            (strings ?? (strings = new List<IntPtr>())).Add(ptr);
            return ptr;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if (strings != null)
            {
                foreach (IntPtr ptr in strings)
                    Marshal.FreeHGlobal(ptr);
                strings = null;
            }
            if (__Instance == IntPtr.Zero)
                return;
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
