/*
 * Tracks the lifetime and memory location of typed objects that can live in managed system memory,
 * CUDA device memory and unmanaged memory. Each object keeps a total reference count and an
 * external one. Objects joined by Link share one Graph, whose count totals their external
 * references, so a group reachable only from inside itself is freed together by GarbageCollection.
 * The Graph also holds graph-wide memory flags, and its TestAccess moves every member at once. For
 * uploads and read-backs it packs the dirty members into contiguous device ranges found by
 * GetMemoryLineScans and stages them through one pinned host buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using GASS.CUDA.Types;
using GASS.Types;

using Quasar.TypeSystem;
using Quasar.Utils;

// RAII Garbage collector for object in CUDA and CPU memory.

namespace Quasar.Computations.CUDA
{
    /// <threadsafety static="true" instance="false"/>
    public unsafe partial class CuTypedObject : QTypedObject, IRefCountable, IDisposable, IPinnableObject, CPU.IPinnableObject
    {
        #region Reference counting

        // Total number of instances of CuTypedObject
        [ThreadStatic()]
        internal static int total_count;

        // Explicit public reference count
        [NonSerialized()]
        internal int ref_count;
        // Externally visible reference count. Does not include references formed within the object's graph
        [NonSerialized()]
        int ext_ref_count;

        /// <summary>
        /// Increments the external reference counter.
        /// </summary>
        public void Addref()
        {
            // Both counters rise, and the graph's count rises with them, so the graph's external
            // total keeps pace with the external counts of its members.
            ref_count++;
            ext_ref_count++;

            if (_graph != null)
                _graph.Addref();
        }

        /// <summary>
        /// Decrements the external reference counter.
        /// </summary>
        public void Release()
        {
            // The graph's total drops before the checks below, so the collection test sees the
            // count without this reference.
            ext_ref_count--;

            if (_graph != null)
                _graph.Release();

            // At zero the object is disposed with its field references released. Otherwise the
            // graph getter is used, which builds a one-member graph for a live ungrouped object,
            // and a graph whose external total is zero is collected. Example: A and B point at
            // each other and A has one external reference, so A.ref_count is 2 and B.ref_count is
            // 1; releasing A leaves A.ref_count at 1 but the graph total at 0, so both are
            // disposed.
            if (--ref_count == 0)
                this.Dispose();
            else if (graph != null && graph.ext_ref_count == 0)
                graph.GarbageCollection();
        }

        /// <summary>
        /// Counts a reference without touching the external count or the graph, so such references
        /// keep the object from reaching zero but do not shield it from graph collection.
        /// </summary>
        public void InternalAddRef()
        {
            this.ref_count++;
        }

        /// <summary>
        /// Counterpart of InternalAddRef: at zero the object goes through Dispose(true), releasing
        /// what its fields point to.
        /// </summary>
        public void InternalReleaseRef()
        {
            if (--ref_count == 0)
                this.Dispose();
        }

        /// <summary>
        /// Replaces the flags with InDeviceMemory plus DirtyInDevMem, marking the device copy as
        /// the only current one, so the next system-memory access reads it back from ptr.
        /// </summary>
        internal void IFoundYouInGPUMemoryAt(CUdeviceptr ptr)
        {
            this.flags = CuMemFlags.InDeviceMemory | CuMemFlags.DirtyInDevMem;
            this.devicePtr = ptr;
        }
        #endregion

        #region Lifetime tracking

        /// <summary>
        /// Storage of the reachability graph
        /// </summary>
        [NonSerialized()]
        protected Graph _graph;

        /// <summary>
        /// The graph the object belongs to; created on first use
        /// </summary>
        protected Graph graph
        {
            get
            {
                // A graph is built lazily and only for objects not yet disposed (flags None); it
                // starts with this object as its single member and takes over its flags and
                // external count. For a disposed object the getter returns null.
                if (_graph == null && flags != CuMemFlags.None)
                {
                    _graph = new Graph();
                    _graph.graphFlags = flags;
                    _graph.AddNRefs(ext_ref_count);
                    _graph.members.Add(this);
                }
                return _graph;
            }
            set
            {
                _graph = value;
            }
        }

        /// <summary>
        /// Records that this object refers to b. With addRef the link counts toward b.ref_count but
        /// never toward an external count, so a graph whose members are only linked to one another
        /// can reach an external total of zero.
        /// </summary>
        public override void Link(QTypedObject _b, bool addRef)
        {
            var b = (CuTypedObject)_b;
            if (addRef)
                b.ref_count++;

            // already in the same graph
            if (_graph != null && _graph == b._graph)
                return;

            // b joins this object's graph, creating the graph if needed, and brings its external
            // count with it; on a call without addRef that count is first lowered by one.
            if (b._graph == null)
            {
                if (!addRef)
                    b.ext_ref_count--;

                b._graph = graph;
                _graph.AddNRefs(b.ext_ref_count);
                _graph.members.Add(b);
                return;
            }

            // Only b has a graph, so the call is reversed and this object joins b's graph through
            // the branch above.
            if (_graph == null)
            {
                b.Link(this, false);
                return;
            }

            // merge the smaller graph into the larger one
            if (graph.members.Count < b.graph.members.Count)
            {
                // The reversed call reaches LinkHelper because the size test is strict; with equal
                // sizes b's graph is merged into this one.
                b.Link(this, false);
                return;
            }

            LinkHelper(b);
        }

        /// <summary>
        /// Moves every member of b's graph into this graph and adds the other graph's external
        /// total, then empties the other graph's member set so it no longer lists them.
        /// </summary>
        void LinkHelper(CuTypedObject b)
        {
            var other = b.graph;
            graph.AddNRefs(b.graph.GetRefs());

            foreach (var item in other)
            {
                item.graph = graph;
                graph.members.Add(item);
            }

            other.members.Clear();
        }

        /// <summary>
        /// Drops one link reference from b; at zero or below b is disposed with its field
        /// references released. External counts and graph totals are left as they are.
        /// </summary>
        public override void Unlink(QTypedObject _b)
        {
            var b = (CuTypedObject)_b;
            if (--b.ref_count <= 0)
                b.Dispose(true);
        }

        /// <summary>
        /// A contiguous device range [start, end) covering one or more adjacent objects; ranges
        /// built from several objects use 64-byte aligned sizes.
        /// </summary>
        public class MemorySegment
        {
            /// <summary>
            /// Start address
            /// </summary>
            public CUdeviceptr start;

            public CUdeviceptr end { get { return this.start + this.size; } }

            /// <summary>
            /// Size in bytes
            /// </summary>
            public long size;

            /// <summary>
            /// Objects that belong to this memory segment. Objects must be sorted by address.
            /// </summary>
            public LinkedList<CuTypedObject> objects = new LinkedList<CuTypedObject>();

            public MemorySegment(CUdeviceptr start, long size)
            {
                this.start = start;
                this.size = size;
            }
        }

        /// <summary>
        /// A set of linked objects that share lifetime and memory state. Member flags are OR-ed
        /// with graphFlags when choosing what to transfer, so a dirty bit on the graph makes every
        /// member take part.
        /// </summary>
        protected class Graph : IEnumerable<CuTypedObject>, IRefCountable
        {
            /// <summary>
            /// Sum of the external references of all members, moved by the graph's counter methods
            /// and by the members' own Addref and Release.
            /// </summary>
            public long ext_ref_count;
            public HashSet<CuTypedObject> members;
            /// <summary>
            /// Set while GarbageCollection runs, since disposing a member can call back into
            /// GarbageCollection on this graph.
            /// </summary>
            bool is_gc;

            public Graph()
            {
                members = new HashSet<CuTypedObject>();
            }

            public IEnumerator<CuTypedObject> GetEnumerator()
            {
                return members.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return members.GetEnumerator();
            }

            /// <summary>
            /// Graph-wide location and dirty flags that TestAccess checks before any transfer.
            /// </summary>
            public CuMemFlags graphFlags;

            /// <summary>
            /// Uploads the graph. Members without device memory are allocated first, which marks
            /// them dirty in system memory; then the dirty members are marshalled into pinned host
            /// memory and copied to the device.
            /// </summary>
            void TransferToDeviceMemory(CuStream stream)
            {
                foreach (var item in members)
                    if ((item.flags & CuMemFlags.InDeviceMemory) == 0)
                        item.AllocateDeviceMemory();
                
                // Merges the dirty members into contiguous device ranges; total_size is the sum of
                // their aligned sizes. The scan runs while the graph-level dirty bits are still set.
                long total_size;
                var pinnedMemorySegment = GetMemoryLineScans(members, CuMemFlags.DirtyInSysMem, out total_size);

                // Note: these flags must be changed now!
                this.graphFlags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem);
                this.graphFlags |= CuMemFlags.InDeviceMemory;

                var engine = CuMgr.Engine;

                // With one member the scan result is not used: the object is always marshalled
                // into its own pinned buffer, which the completion callback of the copy frees.
                if (members.Count == 1)
                {
                    
                    var member = members.First();
                    var size = member.TypeInfo.typedObjectDef.marshalledSize;
                    var src = engine.pinnedMemoryMgr.Allocate(size, CuMemoryMgr.AllocationFlags.None, null);

                    using (var mem = new MemorySpan<byte>((IntPtr)src, size))
                    {
                        member.flags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem);
                        member.flags |= CuMemFlags.InDeviceMemory;

                        member.MarshalObj(member.TypeInfo.typedObjectDef, mem, 0, CuTypedObject.MarshalPointer, engine);
                        engine.CopyHostToDevice(member.devicePtr, mem, stream, (o, e) =>
                            {
                                engine.pinnedMemoryMgr.Free(src, size);
                            }, member, true);
                    }

                    return;
                }

                // One pinned buffer holds all segments back to back, in the order
                // GetMemoryLineScans returned them.
                var ptr = engine.pinnedMemoryMgr.Allocate(total_size, CuMemoryMgr.AllocationFlags.None, null);

                using (var mem = new MemorySpan<byte>((IntPtr)ptr, total_size))
                {
                    // copy one-by-one into the pinned memory
                    long offset1 = 0, offset2 = 0;
                    foreach (var memseg in pinnedMemorySegment)
                    {
                        foreach (var item in memseg.objects)
                        {
                            // Note: these flags must be changed now!
                            item.flags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem);
                            item.flags |= CuMemFlags.InDeviceMemory;

                            // now do the actual transfer
                            item.MarshalObj(item.TypeInfo.typedObjectDef, mem, offset1, CuTypedObject.MarshalPointer, engine);
                            // offset1 advances by the aligned size, the same amount the segment
                            // grew by in GetMemoryLineScans, so after a segment's objects offset1
                            // minus offset2 equals memseg.size. Example: objects of 40 and 100
                            // bytes take 64 and 128 bytes, and the segment copy is 192 bytes.
                            offset1 += AlignSize(item.TypeInfo.typedObjectDef.marshalledSize);
                        }

                        var ptr_offset = new IntPtr(mem.Pointer.ToInt64() + offset2);
                        var first = memseg.objects.First;

                        // The segment is copied to its device start from the point in the buffer
                        // where its first object was marshalled.
                        engine.CopyHostToDevice(memseg.start, ptr_offset, (SizeT)memseg.size, stream, (o, e) =>
                        {
                        }, first == null ? null : first.Value, false);

                        offset2 = offset1;
                    }

                    // unblock the pinned memory
                    if (stream == null)
                        engine.pinnedMemoryMgr.Free(ptr, total_size);
                    else
                        stream.AddCallback((o, e) =>
                        {
                            // With a stream the buffer is freed from a callback queued on it after
                            // the copies; without one it is freed at once.
                            engine.pinnedMemoryMgr.Free(ptr, total_size);
                        }, false);
                }
            }

            /// <summary>
            /// Reads dirty members back from the device. Each pass copies every dirty segment into
            /// one pinned buffer, waits for the copies and then unmarshals each object. Objects
            /// that unmarshalling places in createListDelayed are read back in the next pass, until
            /// a pass adds none.
            /// </summary>
            void TransferToSystemMemory(CuStream stream)
            {
                // Managed objects that must be released eventually because we kill a reference through unmarshalling
                var createList = new List<IRefCountable>();
                var createListDelayed = new List<IRefCountable>();

                var currentmembers = (IEnumerable<IRefCountable>)members;
                var engine = CuMgr.Engine;

                do
                {
                    createListDelayed.Clear();
                    createList.Clear();
                    long total_size;
                    var pinnedMemorySegment = GetMemoryLineScans(currentmembers, CuMemFlags.DirtyInDevMem, out total_size);

                    // Nothing dirty is left, so the pass ends before allocating; the graph flags
                    // are still updated after the loop.
                    if (pinnedMemorySegment.Length == 0)
                        break;

                    var dptr = engine.pinnedMemoryMgr.Allocate(total_size, CuMemoryMgr.AllocationFlags.None, null);

                    using (var mem = new MemorySpan<byte>((IntPtr)dptr, total_size))
                    {
                        using (var cmd = engine.CreateCommand(new CuPin[0]))
                        {
                            cmd.Stream = stream;
                            long offset = 0;
                            foreach (var item in pinnedMemorySegment)
                            {
                                var ptr = new IntPtr(mem.Pointer.ToInt64() + offset);
                                cmd.CopyDeviceToHost(item.start, ptr, (SizeT)item.size);
                                offset += item.size;
                            }

                            // The wait makes the copies complete before the buffer is unmarshalled
                            // below.
                            cmd.WaitForCompletion(null);
                        }

                        // Unmarshal
                        long offset2 = 0;
                        foreach (var item in pinnedMemorySegment)
                        {
                            foreach (var _item in item.objects)
                            {
                                // Objects are read at the same aligned offsets, in the same
                                // segment order, that the copies above used.
                                _item.UnmarshalObj(_item.TypeInfo.typedObjectDef, mem, offset2, engine, createList, createListDelayed, CuTypedObject.UnmarshalPointer);
                                offset2 += AlignSize(_item.TypeInfo.typedObjectDef.marshalledSize);

                                // Note: these flags must be changed now!
                                _item.flags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem);
                                _item.flags |= CuMemFlags.InSystemMemory;
                            }
                        }
                    }

                    engine.pinnedMemoryMgr.Free(dptr, total_size);


                    // Each object that unmarshalling put in createList gets one Release here,
                    // after the whole buffer has been read.
                    foreach (var item in createList)
                        item.Release();

                    // Later passes scan only the delayed objects; GetMemoryLineScans keeps just
                    // the CuTypedObject ones among them.
                    currentmembers = createListDelayed.ToArray();

                } while (createListDelayed.Count > 0);

                // InUnmanagedMemory is cleared too, so a later unmanaged access runs
                // TransferToUnmanagedMemory again.
                this.graphFlags &= ~(CuMemFlags.InUnmanagedMemory | CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem);
                this.graphFlags |= CuMemFlags.InSystemMemory;
            }

            /// <summary>
            /// Rounds up to a multiple of 64 with a mask, which works because 64 is a power of two:
            /// 100 gives 128, 64 stays 64 and 0 stays 0.
            /// </summary>
            static long AlignSize(long size)
            {
                const long alignment = 64;
                return (size + alignment - 1) & ~(alignment - 1);
            }

            /// <summary>
            /// Groups the members whose own or graph flags contain all of scanFlags into runs of
            /// adjacent device memory, and returns the total bytes to transfer. The two
            /// dictionaries map each segment's start and end address to it, so a new object finds a
            /// segment it touches by lookup instead of a search.
            /// </summary>
            MemorySegment[] GetMemoryLineScans(IEnumerable<IRefCountable> members, CuMemFlags scanFlags, out long transferBytes)
            {
                // if only one element, make a special case
                if (members.Count() == 1)
                {
                    // A single qualifying member gets a segment of its unaligned marshalled size;
                    // a single member that does not qualify falls through and yields an empty
                    // array.
                    var member = members.First() as CuTypedObject;
                    if (member != null && ((member.flags | this.graphFlags) & scanFlags) == scanFlags)
                    {
                        transferBytes = member.TypeInfo.typedObjectDef.marshalledSize;
                        var mc = new MemorySegment(member.devicePtr, transferBytes);
                        mc.objects.AddLast(member);
                        return new MemorySegment[] { mc };
                    }
                }

                // compute the minimum number of bytes that need to be transferred,
                // and the bounding memory range for the transfer operation
                var myDictionaryStart = new Dictionary<CUdeviceptr, MemorySegment>();
                var myDictionaryEnd = new Dictionary<CUdeviceptr, MemorySegment>();

                // count the transfer bytes
                transferBytes = 0;

                // decide which memory ranges are merged for the individual objects: this is a scan-line algorithm
                foreach (var item in members.OfType<CuTypedObject>())
                {
                    if (((item.flags | this.graphFlags) & scanFlags) == scanFlags)
                    {
                        var scanlineSegment = new MemorySegment(item.devicePtr, AlignSize(item.TypeInfo.typedObjectDef.marshalledSize));
                        transferBytes += scanlineSegment.size;

                        MemorySegment other_mc;
                        // A segment ends where this object starts, so the object is appended; that
                        // segment keeps its start key and is keyed again under its new end.
                        if (myDictionaryEnd.TryGetValue(scanlineSegment.start, out other_mc))
                        {
                            myDictionaryEnd.Remove(scanlineSegment.start);
                            other_mc.size += scanlineSegment.size;
                            other_mc.objects.AddLast(item);

                            MemorySegment other_mc2;
                            // If another segment starts where this object ends, the object bridges
                            // the two and they become one. Example: A at 0x100 and C at 0x180,
                            // each 64 bytes, stay separate until B at 0x140 arrives; B extends A
                            // to 0x180 and C is absorbed, giving one 192-byte segment at 0x100.
                            if (myDictionaryStart.TryGetValue(scanlineSegment.end, out other_mc2))
                            {
                                myDictionaryStart.Remove(other_mc2.start);
                                myDictionaryEnd.Remove(other_mc2.end);
                                other_mc.size += other_mc2.size;
                                Quasar.Compiler.Utils.Merge(other_mc.objects, other_mc2.objects);
                            }

                            myDictionaryEnd.Add(other_mc.end, other_mc);
                            continue;
                        }

                        else if (myDictionaryStart.TryGetValue(scanlineSegment.end, out other_mc))
                        {
                            // A segment starts where this object ends, so the object is prepended
                            // and the segment is keyed again under its new start.
                            myDictionaryStart.Remove(other_mc.start);
                            other_mc.size += scanlineSegment.size;
                            other_mc.start = scanlineSegment.start;

                            other_mc.objects.AddFirst(item);

                            myDictionaryStart.Add(other_mc.start, other_mc);
                            continue;
                        }

                        else
                        {
                            // No neighbour is found, so the object starts a new segment listed
                            // under both of its addresses.
                            scanlineSegment.objects.AddFirst(item);
                            myDictionaryStart[scanlineSegment.start] = (scanlineSegment);
                            myDictionaryEnd[scanlineSegment.end] = (scanlineSegment);
                        }
                    }
                }

                // Each segment appears once under its start. The array follows dictionary order,
                // not address order, and both transfer methods use that same order for the buffer
                // layout and for the copies.
                return myDictionaryStart.Values.ToArray();
            }

            /// <summary>
            /// Allocates unmanaged memory for members that lack it and marshals those dirty in
            /// system memory, writing unmanaged pointers for their references.
            /// </summary>
            void TransferToUnmanagedMemory()
            {
                foreach (var item in members)
                {
                    if ((item.flags & CuMemFlags.InUnmanagedMemory) == 0)
                        item.AllocateUnmanagedMemory();

                    if (((item.flags | this.graphFlags) & CuMemFlags.DirtyInSysMem) == CuMemFlags.DirtyInSysMem)
                        using (var mem = item._unsafeArray.CreateMemorySpan())
                        {
                            item.MarshalObj(item.TypeInfo.typedObjectDef, mem, 0, CuTypedObject.MarshalUnmanagedPointer, CoreLibrary.ComputationEngine);

                            // Note: these flags must be changed now!
                            item.flags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInUnmanagedMem);
                            item.flags |= CuMemFlags.InUnmanagedMemory;
                        }
                }

                // Note: these flags must be changed now!
                this.graphFlags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInUnmanagedMem);
                this.graphFlags |= CuMemFlags.InUnmanagedMemory;
            }

            /// <summary>
            /// Unmarshals members dirty in unmanaged memory back into their managed fields, then
            /// releases every object that unmarshalling added to createList.
            /// </summary>
            void TransferToManagedMemory()
            {
                // Managed objects that must be released eventually because we kill a reference through unmarshalling
                var createList = new List<IRefCountable>();
                var createListDelayed = new List<IRefCountable>();

                // A snapshot is enumerated, so changes to the member set during unmarshalling do
                // not disturb the loop.
                foreach (var item in members.ToArray())
                {
                    if (((item.flags | this.graphFlags) & CuMemFlags.DirtyInUnmanagedMem) == CuMemFlags.DirtyInUnmanagedMem)
                        using (var mem = item._unsafeArray.CreateMemorySpan())
                        {
                            var engine = CoreLibrary.ComputationEngine;
                            // Without a computation engine the unmarshal step is skipped, and the
                            // flags below are still updated.
                            if (engine != null)
                                item.UnmarshalObj(item.TypeInfo.typedObjectDef, mem, 0, engine, createList, createListDelayed, CuTypedObject.UnmarshalUnmanagedPointer);

                            // Note: these flags must be changed now!
                            item.flags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInUnmanagedMem);
                            item.flags |= CuMemFlags.InSystemMemory;
                        }
                }

                foreach (var created in createList)
                    created.Release();

                // Note: these flags must be changed now!
                this.graphFlags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInUnmanagedMem);
                this.graphFlags |= CuMemFlags.InSystemMemory;
            }

            /// <summary>
            /// Brings the whole graph into the memory kinds named in access, in a fixed order.
            /// Unmanaged data is pulled into managed memory before any device or system access, an
            /// upload comes before a read-back, and a read-back to system memory comes before
            /// marshalling into unmanaged memory, which starts from the managed data.
            /// </summary>
            public void TestAccess(CuMemFlags access, CuStream stream)
            {
                // Runs only when the graph holds unmanaged data that is either not yet in system
                // memory or newer than it.
                if ((access & (CuMemFlags.InSystemMemory | CuMemFlags.InDeviceMemory)) != 0 && (this.graphFlags & CuMemFlags.InUnmanagedMemory) > 0)
                    // going from unmanaged to managed memory
                    if ((this.graphFlags & CuMemFlags.InSystemMemory) == 0 || (this.graphFlags & CuMemFlags.DirtyInUnmanagedMem) != 0)
                        this.TransferToManagedMemory();

                // Uploads when the graph is not on the device yet or system memory holds newer
                // data.
                if ((access & CuMemFlags.InDeviceMemory) != 0)
                    if ((this.graphFlags & CuMemFlags.InDeviceMemory) == 0 || (this.graphFlags & CuMemFlags.DirtyInSysMem) != 0)
                        this.TransferToDeviceMemory(stream);

                // A read-back happens for system or unmanaged access when the graph is missing
                // from system memory or the device holds newer data; this clears
                // InUnmanagedMemory, so the next step then marshals again.
                if ((access & (CuMemFlags.InSystemMemory | CuMemFlags.InUnmanagedMemory)) != 0)
                    if ((this.graphFlags & CuMemFlags.InSystemMemory) == 0 || (this.graphFlags & CuMemFlags.DirtyInDevMem) != 0)
                        this.TransferToSystemMemory(stream);

                // Marshals into unmanaged memory when it is missing there or system memory is
                // newer.
                if ((access & CuMemFlags.InUnmanagedMemory) != 0)
                    if ((this.graphFlags & CuMemFlags.InUnmanagedMemory) == 0 || (this.graphFlags & CuMemFlags.DirtyInSysMem) != 0)
                        this.TransferToUnmanagedMemory();
            }

            /// <summary>
            /// Disposes members that have no external references left, without releasing their
            /// field references again, then removes them and any already disposed members from the
            /// set.
            /// </summary>
            internal void GarbageCollection()
            {
                // The guard stops the re-entry that a member's Dispose causes when the graph's
                // external total is zero; an empty graph has nothing to do.
                if (is_gc || members.Count == 0) return;

                is_gc = true;

                // Release all objects that are not reachable
                foreach (CuTypedObject obj in members)
                {
                    if (obj.ext_ref_count <= 0 && obj.flags != CuMemFlags.None)
                    {
                        obj.Dispose(false); // dispose, but do not release the references again
                    }
                }

                // rebuild the graph
                members.RemoveWhere(p => p.ext_ref_count <= 0 || p.flags == CuMemFlags.None);

                is_gc = false;
            }

            #region IRefCountable
            /// <summary>
            /// These change only the graph's external total; member counts are kept by the members'
            /// own methods.
            /// </summary>
            public void Addref()
            {
                ext_ref_count++;
            }
            public void AddNRefs(long N)
            {
                ext_ref_count += N;
            }

            public long GetRefs()
            {
                return ext_ref_count;
            }

            public void Release()
            {
                ext_ref_count--;
            }
            #endregion
        }
        #endregion
    }
}
