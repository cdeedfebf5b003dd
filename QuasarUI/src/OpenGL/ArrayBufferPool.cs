/*
 * Keeps GL array buffers in power-of-two size bins so released buffers are reused instead of
 * recreated, and caches each pooled buffer's CUDA graphics registration with it. AllocateBuffer
 * takes an idle buffer from the request's bin or creates one, and DisposeBuffer returns pooled
 * buffers to their bin. bufferLookup maps every pooled GL id to its record, whether in use or
 * idle. freeSize counts idle bytes and is trimmed against a fixed cap, and requests beyond the
 * largest bin bypass the pool.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using GASS.CUDA;
using GASS.CUDA.OpenGL;
using Quasar.Computations.CUDA;
using Quasar.Computations;

namespace Quasar.UI.OpenGL
{
    /// <summary>
    /// Manages a pool of OpenGL and CUDA buffers
    /// </summary>
    internal sealed class ArrayBufferPool : IDisposable
    {
        /// <summary>
        /// Record for one pooled buffer; graphicsResource stays zero until RegisterCUDABuffer first
        /// registers it, and the registration then lasts across reuse.
        /// </summary>
        public class BufferData : IDisposable
        {
            public uint glBufferId;
            public long size;
            public CUGraphicsResource graphicsResource;

            public void Dispose()
            {
                // The CUDA registration is dropped before the GL buffer it refers to is deleted;
                // zero fields mark parts never created or already freed.
                if (graphicsResource.Pointer != IntPtr.Zero)
                    CuMgr.cuda.LastError = CUDADriver.cuGraphicsUnregisterResource(graphicsResource);
                if (glBufferId != 0)
                {
                    FreeArrayBuffer(ref glBufferId);
                    glBufferId = 0;
                }
            }
        }

        long freeSize;
        /// <summary>
        /// Cap on idle pooled bytes (200 MiB); buffers handed out to callers do not count toward
        /// it.
        /// </summary>
        private const long freeSizeLimit = 200 * 1024 * 1024;

        /// <summary>
        /// Index j holds idle buffers of exactly 1 &lt;&lt; j bytes, so the largest pooled size is
        /// 1 &lt;&lt; 28 bytes.
        /// </summary>
        private readonly Queue<BufferData>[] allocatedBuffers = new Queue<BufferData>[29];
        private readonly Dictionary<uint, BufferData> bufferLookup = new Dictionary<uint, BufferData>();

        public ArrayBufferPool()
        {
        }

        static BufferData AllocateNew(long bufferBytes, out uint arrayBuffer)
        {
            GL.GenBuffers(1, out arrayBuffer);
            GL.BindBuffer(BufferTarget.ArrayBuffer, arrayBuffer);
            // Storage is reserved with no initial data, and the new buffer is left bound to the
            // array-buffer target.
            GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)bufferBytes, IntPtr.Zero, BufferUsageHint.StreamDraw);
            return new BufferData()
                {
                    glBufferId = arrayBuffer,
                    size = bufferBytes
                };
        }

        static void FreeArrayBuffer(ref uint arrayBuffer)
        {
            GL.DeleteBuffers(1, ref arrayBuffer);
        }

        private static int GetBin(long size)
        {
            // Rounds up to a power of two: a 3000-byte request whose top bit is bit 11 is not
            // 2048, so it goes to bin 12 and gets a 4096-byte buffer, while exactly 4096 stays in
            // bin 12.
            int bin = Quasar.Computations.Unsafe.GetMSB((ulong)size);
            if (size != (1 << bin))
                bin++;
            return bin;
        }

        void ReleaseFree()
        {
            // Frees one idle buffer from the largest non-empty bin, so each call drops as many
            // bytes as possible.
            for (int j = allocatedBuffers.Length - 1; j >= 0; j--)
            {
                var q = allocatedBuffers[j];
                if (q != null && q.Count > 0)
                {
                    var bufferData = q.Dequeue();
                    bufferLookup.Remove(bufferData.glBufferId);
                    bufferData.Dispose();
                    freeSize -= 1 << j;
                    break;
                }
            }
        }

        public void AllocateBuffer(long bufferBytes, out uint arrayBuffer)
        {
            int bin = GetBin(bufferBytes);
            // Allocate directly if too large
            if (bin >= allocatedBuffers.Length)
            {
                // Oversized buffers are not entered in bufferLookup, so DisposeBuffer later
                // deletes them outright and RegisterCUDABuffer registers them anew each time.
                AllocateNew(bufferBytes, out arrayBuffer);
                return;
            }
            if (allocatedBuffers[bin] == null)
                allocatedBuffers[bin] = new Queue<BufferData>();
            if (allocatedBuffers[bin].Count == 0)
            {
                // A fresh buffer gets the full bin size rather than the requested size, so it can
                // serve any later request in this bin; it is handed out at once, leaving freeSize
                // unchanged.
                long bufSize = 1L << bin;
                var bufferData = AllocateNew(bufSize, out arrayBuffer);
                bufferLookup[arrayBuffer] = bufferData;
                while (freeSize > freeSizeLimit)
                    ReleaseFree();
            }
            else
            {
                var bufferData = allocatedBuffers[bin].Dequeue();
                arrayBuffer = bufferData.glBufferId;
                // The reused buffer leaves the idle set, so its bin size is subtracted.
                freeSize -= (1 << bin);
            }
        }

        public void DisposeBuffer(ref uint arrayBuffer)
        {
            BufferData bufferData;
            // Ids missing from the lookup came from the oversized path and are deleted; pooled
            // ones go back to their bin still registered with CUDA.
            if (!bufferLookup.TryGetValue(arrayBuffer, out bufferData))
                FreeArrayBuffer(ref arrayBuffer);
            else
            {
                int bin = GetBin(bufferData.size);
                allocatedBuffers[bin].Enqueue(bufferData);
                // Zeroing the caller's id marks that ownership has returned to the pool.
                arrayBuffer = 0;
                freeSize += (1 << bin);
            }
        }

        public void RegisterCUDABuffer(uint arrayBuffer, out CUGraphicsResource graphicsResource)
        {
            BufferData bufferData;
            // Unpooled buffers get a fresh registration that UnregisterCUDABuffer undoes; pooled
            // ones register once and reuse the cached handle.
            if (!bufferLookup.TryGetValue(arrayBuffer, out bufferData))
            {
                graphicsResource = new CUGraphicsResource();
                CuMgr.cuda.LastError = CUOpenGLDriver.cuGraphicsGLRegisterBuffer(ref graphicsResource, arrayBuffer, CUGraphicsRegisterFlags.None);
            }
            else
            {
                if (bufferData.graphicsResource.Pointer == IntPtr.Zero)
                    CuMgr.cuda.LastError = CUOpenGLDriver.cuGraphicsGLRegisterBuffer(ref bufferData.graphicsResource, arrayBuffer, CUGraphicsRegisterFlags.None);
                graphicsResource = bufferData.graphicsResource;
            }
        }

        public void UnregisterCUDABuffer(uint arrayBuffer, CUGraphicsResource graphicsResource)
        {
            BufferData bufferData;
            // Pooled buffers stay registered; their handle is released only when
            // BufferData.Dispose runs.
            if (!bufferLookup.TryGetValue(arrayBuffer, out bufferData))
                CuMgr.cuda.LastError = CUDADriver.cuGraphicsUnregisterResource(graphicsResource);
        }

        public void Dispose()
        {
            // Only idle buffers in the queues are destroyed; the lookup is then emptied, so ids
            // still held by callers count as unpooled afterwards.
            foreach (var q in allocatedBuffers)
            {
                if (q != null)
                {
                    while (q.Count > 0)
                    {
                        var bufferData = q.Dequeue();
                        bufferData.Dispose();
                    }
                }
            }
            bufferLookup.Clear();
            freeSize = 0;
        }
    }
}
