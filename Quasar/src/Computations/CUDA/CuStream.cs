using System;

using GASS.CUDA;
using GASS.CUDA.Types;
using System.Runtime.InteropServices;

namespace Quasar.Computations.CUDA
{
    /// <summary>
    /// Wrapper class for CUDA stream functionality.
    /// </summary>
    public class CuStream : IRefCountable, IDisposable
    {
        private CUstream stream;
        public readonly int id;

        private long ticksLastStreamQuery;
        private int ref_count = 1;

        public CuStream(int id)
        {
            // Each wrapper owns one native stream, created here and destroyed in Dispose.
            stream = CuMgr.cuda.CreateStream();
            this.id = id;
            ++total_count;
        }



        /// <summary>
        /// Adds a callback that is called when all commands in the stream have completed.
        /// </summary>
        /// <param name="action">The function to be called.</param>
        /// <param name="callOnMainThread">Whether the function is to be called in the main thread. Necessary if any GUI functionality is to be executed.</param>
        /// <returns>Whether the callback has been attached successfully.</returns>
        public bool AddCallback(EventHandler action, bool callOnMainThread)
        {
            GCHandle handle;
            CUstreamCallback cb = null;
            handle = default(GCHandle);

            // A main-thread callback is only accepted when requested from the main thread;
            // otherwise nothing is attached and false is returned.
            if (callOnMainThread && !RuntimeSystem.IsMainThread()) return false;

            if (callOnMainThread)
                cb = new CUstreamCallback((hStream, status, userData) =>
                {
                    // The callback runs on a driver thread, so GUI work is handed over through the
                    // GTK main loop.
                    Gtk.Application.Invoke(action);
                    handle.Free();
                });

            else
                cb = new CUstreamCallback((hStream, status, userData) =>
                {
                    action(null, EventArgs.Empty);  // must not call any GUI functionality!! And must not call any CUDA function either!
                    handle.Free();
                });


            // The handle keeps the delegate from being collected while native code holds it; each
            // callback frees it after running once.
            handle = GCHandle.Alloc(cb, GCHandleType.Normal);                       // free memory for callback definition once finished

            uint flags = 0;

            if (!CuMgr.cuda.AddStreamCallback(stream, cb, IntPtr.Zero, flags))
            {
                // If registration fails the callback will never run, so the handle is freed here
                // instead.
                handle.Free();
                return false;
            }

            return true;
        }




        public static implicit operator CUstream(CuStream s)
        {
            return s.stream;
        }


        public void Synchronize()
        {
            CuMgr.cuda.SynchronizeStream(this);
        }


        static int total_count = 0;


        public void Addref()
        {
            ++ref_count;
        }


        public void Release()
        {
            if (--ref_count == 0)
                Dispose();
        }

        public void Dispose()
        {
            --total_count;
            CuMgr.cuda.DestroyStream(stream);
        }

        public bool IsFinished()
        {
            long ticks = DateTime.UtcNow.Ticks;
            // Driver queries are throttled to one per 100000 ticks (10 ms); calls in between
            // report not finished, even if the stream is idle.
            if (ticks > ticksLastStreamQuery + 100000)            // query only once per 0.01 sec.
            {
                this.ticksLastStreamQuery = ticks;
                return CuMgr.cuda.StreamQuery(stream) == CUResult.Success;
            }

            return false;
        }
    }
}
