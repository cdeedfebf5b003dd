/*
 * Wraps an OpenCL memory object together with the device it was allocated on and its byte size,
 * exposing the size through IMemChunk and releasing the object on disposal.
 */
using System;
using OpenCL.Net;
using Quasar.HyperionEngine.DataStructures;

namespace Quasar.HyperionEngine.Devices.OpenCL
{
    class ClMemChunk : IMemChunk, IDisposable
        {
        // Data devices on which this memory was allocated.
        protected ClDevice      device;
        
        // OpenCL memory object.
        protected IMem  mem;

        // size of the memory.
        protected long            size;

        public ClMemChunk(ClDevice device, IMem mem, long size)
            {
            this.device = device;
            this.mem = mem;
            this.size = size;
            }

        public IMem Mem { get { return mem; } }

        public bool IsDisposed { get { return mem == null; } }

        #region IDisposable Members

        /// <summary>
        /// Releases the OpenCL object at most once: clearing mem afterwards makes IsDisposed true
        /// and turns later calls into no-ops.
        /// </summary>
        public void Dispose()
            {
            if (mem != null)
                {
                Cl.ReleaseMemObject(mem);
                mem = null;
                }
            }

        #endregion

        #region IMemChunk Members

        public long SizeBytes { get { return size; } }

        #endregion

        }
}
