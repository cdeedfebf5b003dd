/*
 * Keeps a tree of object graphs. Each graph holds a set of pinnable member objects plus child
 * graphs, and for every memory manager index it keeps combined flags: whether any member is dirty,
 * outdated or not allocated, and whether the graph is pinned. The constructor gathers the root and
 * every free linked object as members and adopts graphs it meets as subgraphs. It batches the
 * needed copies into one queue per source index, sends them through TransferSingleQueue, and only
 * then registers the members. Later moves go through TransferTo, which runs LocalTransferTo on
 * this graph and each descendant. The flags are raised by AddMember, MarkDirty and MarkUptodate,
 * and written back to members or the parent by RemoveMember and Delete. Addref and Release count
 * references; when the count drops to zero, GarbageCollection releases subgraphs and disposes
 * members with no external references.
 */
#define HYPERION_LOG

using System;
using System.Collections.Generic;
using System.Text;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.DataFlow;
using Quasar.Utils;
using Quasar.Computations;
using System.Linq;

namespace Quasar.HyperionEngine.DataStructures
{
    /// <summary>
    /// Represents a HyGraph.
    /// 1. All graphs form a hierarchy - is a tree
    /// 2. All graphs have an external reference count - (1 + number of subgraphs + number of dataflows)
    /// </summary>
    internal sealed class HyGraph : IObjectGraph
    {
        /// <summary>
        /// Flags that represent the current status of the graph.
        /// </summary>
        [Flags]
        public enum StatusFlags : int
        {
            /// <summary>
            /// Set only by Delete and read only through the IsDisposed property.
            /// </summary>
            IsDisposed      = 0x01, // the underlying datastructure is disposed, all allocations and references are already dereferences
            /// <summary>
            /// Stops GarbageCollection from re-entering, and makes RemoveMember leave the members
            /// set alone while a collection runs; the RemoveWhere at the end of the collection then
            /// drops those members.
            /// </summary>
            IsPerformingGC  = 0x02, // the garbage collector is currently executed
        }

        /// <summary>
        /// One object in a batched copy, with its marshalled size on the destination; that size
        /// sets where the next item starts in the staging buffer.
        /// </summary>
        struct TransferItem
        {
            public IPinnableObject obj;
            public long dstBytes;
        }

        /// <summary>
        /// A batch of items that share one source index. The totals are aligned running sums that
        /// set the size of the staging byte array.
        /// </summary>
        struct TransferQueue
        {
            public List<TransferItem> items;
            public long totalDstBytes;
            public long totalSrcBytes;

            /// <summary>
            /// A default struct has a null list, so callers create the list lazily on the first
            /// add.
            /// </summary>
            public bool IsInitialized
            {
                get { return items != null; }
            }

            /// <summary>
            /// Needed because the struct is copied by value. After queue = followUpQueue, clearing
            /// followUpQueue leaves the copied list reference in queue untouched and lets the next
            /// round start empty.
            /// </summary>
            public void Uninitialize()
            {
                items = null; totalDstBytes = 0; totalSrcBytes = 0;
            }
        }

        /// <summary>
        /// Flags kept per memory manager index. The "Any" flags are OR-ed from members when they
        /// are added and are not recomputed when members change. isPinned is this graph's own flag;
        /// IsPinned(int) also checks parents and descendants.
        /// </summary>
        public struct DeviceSpecificData
        {
            public bool isAnyDirty;
            public bool isAnyOutdated;
            public bool isAnyNonAllocated;
            public bool isPinned;
        }


        //////////////////////////////////////////////////////////////////

        readonly DeviceSpecificData[] data;
        /// <summary>
        /// Starts at zero. It is raised by Addref and by the external counts of added members, and
        /// lowered by RemoveMember. Release starts garbage collection only when the count reaches
        /// exactly zero.
        /// </summary>
        int ext_ref_count;

        /// <summary>
        /// Only the objects owned directly by this graph; objects of child graphs live in those
        /// graphs' own sets.
        /// </summary>
        readonly HashSet<IPinnableObject> members;
        /// <summary>
        /// Direct children only; AllSubGraphs walks the whole subtree.
        /// </summary>
        readonly HashSet<HyGraph> subgraphs;

        /// <summary>
        /// Null for the top of a tree. It is set by the constructor and AddSubGraph, and cleared on
        /// children by GarbageCollection.
        /// </summary>
        HyGraph parentGraph;
        IPinnableObject root;

        readonly ComputationEngine engine;

        private StatusFlags statusFlags;

        /// <summary>
        /// Engine-issued id, used in log messages and returned by GetOid.
        /// </summary>
        readonly int oid;

        /// <summary>
        /// Each item in a staging buffer starts at an offset passed through Utils.AlignOffset with
        /// this value, and the same value is handed to the engine's multi-copy calls.
        /// </summary>
        private const int alignment = 64;


        public HyGraph(IPinnableObject root, DeviceMemoryPool target, IExecutionStream stream)
        {
            // The engine comes from the root's memory resource. Every per-index array here is
            // sized by engine.MemoryMgrs.Length, and casts of a DeviceMemoryPool to int index into
            // these arrays.
            engine = root.MemResource.engine;

            oid = engine.CreateOid();
            ComputationEngine.Log(LogMsg.Object, "oid {0} begin create graph for oid={1}", oid, root.GetOid());

            this.root = root;
            // If the root already belongs to a graph, the new graph becomes a child of it.
            // AddMember later overwrites root.Graph with this graph.
            this.parentGraph = (HyGraph)root.Graph;
            if (parentGraph != null) parentGraph.subgraphs.Add(this);

            members = new HashSet<IPinnableObject>();
            subgraphs = new HashSet<HyGraph>();
            // All flags start false; the loops after the transfer set the final values.
            data = new DeviceSpecificData[engine.MemoryMgrs.Length];

            HashSet<IPinnableObject> prospectiveMembers = new HashSet<IPinnableObject>();
            prospectiveMembers.Add(root);

            // An object that already belongs to a graph is not made a member. Its graph is adopted
            // as a subgraph and given a reference, which matches the count rule in the class
            // summary. The callback returns false for such objects and true for free ones.
            root.EnumLinkedObjects((obj) =>
            {
                if (obj.Graph != null)
                {
                    HyGraph subgraph = (HyGraph)obj.Graph;
                    // Pending engine work is synchronized before a pinned graph or object is
                    // reorganized.
                    if (subgraph.IsPinned()) DeferredExecution();

                    subgraphs.Add(subgraph);
                    subgraph.parentGraph = this;

                    subgraph.Addref();
                    return false;
                }
                else
                {
                    if (obj.IsPinned()) DeferredExecution();

                    prospectiveMembers.Add(obj);
                    return true;
                }
            });

            // One queue per memory manager index, indexed by the source that owns the member's
            // current data.
            TransferQueue[] queue = new TransferQueue[data.Length];

            foreach (IPinnableObject member in prospectiveMembers)
            {
                // The target storage must exist before the member's target marshal size and
                // pointer are queried.
                if (!member.MemResource.data[(int)target].isAllocated)
                    member.AcquireDeviceResourcesForDevice(engine, target.PrimaryDevice, (int)target);

                if (member.MemResource.IsTransferNeeded(target))
                {
                    DeviceMemoryPool srcDevMemPool;
                    member.MemResource.GetDataOwner(engine, out srcDevMemPool);
                    int src = (int)srcDevMemPool;
                    if (src < 0) continue;  // The member needs to initalized before the transfer.

                    long dstBytes, srcBytes;
                    // The two sizes can differ because each index may use its own marshalled
                    // layout; the target size sets the buffer offsets and the source size is only
                    // added into the totals.
                    member.QueryMarshalSize((int)target, out dstBytes);
                    member.QueryMarshalSize(src, out srcBytes);
                    if (dstBytes == 0 || srcBytes == 0) continue;  // No transfer needed if one of the marshaled objects has no size.

                    if (!queue[src].IsInitialized) queue[src].items = new List<TransferItem>();
                    queue[src].items.Add(new TransferItem { obj = member, dstBytes = dstBytes });
                    // The totals grow by aligned amounts so that the staging buffer can hold every
                    // item at its aligned offset.
                    queue[src].totalSrcBytes = Utils.AlignOffset(queue[src].totalSrcBytes + srcBytes, alignment);
                    queue[src].totalDstBytes = Utils.AlignOffset(queue[src].totalDstBytes + dstBytes, alignment);

                    // The member flags change before the copy is issued. AddMember then ORs these
                    // member flags into the graph, and the loop after it overrides the graph-level
                    // result.
                    member.MemResource.data[src].isDirty = false;
                    member.MemResource.data[(int)target].isUp2date = true;
                }
            }

            // A queue whose source pool equals the target needs no copy and is skipped, although
            // its members' flags were already changed above.
            for (int src = 0; src < queue.Length; ++src)
                if (queue[src].IsInitialized && queue[src].items.Count > 0 && !engine.MemoryMgrs[src].DeviceMemoryPool.Equals(target))
                    TransferSingleQueue(target, stream, engine.MemoryMgrs[src].DeviceMemoryPool, queue[src]);

            // Only add to the graph after the transfer operation has finished - but don't set Graph.
            foreach (IPinnableObject obj in prospectiveMembers) AddMember(obj);

            // After construction every index except the target counts as outdated and none as
            // dirty, replacing what AddMember OR-ed in. For example, with three managers and
            // target index 1, isAnyOutdated becomes true, false, true.
            for (int i = 0; i < data.Length; ++i)
            {
                data[i].isAnyOutdated = i != (int)target;
                data[i].isAnyDirty = false;
            }

            // The target index is treated as fully allocated and current, because allocation and
            // copying to it were done above.
            data[(int)target].isAnyOutdated = false;
            data[(int)target].isAnyNonAllocated = false;

            ComputationEngine.Log(LogMsg.Object, "oid {0} end create graph ({1} members, {2} subgraphs, target '{3}')", oid, members.Count, subgraphs.Count, target.ToString());

            // Done after the transfer to allow the host to start the execution while the device can work in parallel.
            if (stream != null) stream.SynchronizeHost();
        }

        /// <summary>
        /// Synchronizes the whole engine. It is called before any structural change that involves a
        /// pinned graph or object.
        /// </summary>
        private void DeferredExecution()
        {
            engine.Synchronize();
        }

        /// <summary>
        /// Hands the members to the parent graph, or back to themselves when there is no parent,
        /// then marks this graph disposed.
        /// </summary>
        public void Delete()
        {
            // IsPinned() also checks parents and descendants, so a pin anywhere in the chain
            // blocks deletion.
            if (IsPinned()) throw new NotImplementedException("HyGraph.delete - deferred execution necessary");

            foreach (IPinnableObject member in members)
            {
                // Members move to the parent, or get a null graph when there is none.
                member.Graph = parentGraph;
                if (parentGraph == null)
                {
                    // The HyGraph is deleted and it is no longer centrally tracked, we need to store the status flags at the PO level.
                    var mr = member.MemResource;
                    for (int i = 0; i < data.Length; ++i)
                    {
                        // Each member gets the graph-wide flags rather than its own earlier state,
                        // so one dirty member makes every member dirty at that index.
                        mr.data[i].isDirty = data[i].isAnyDirty;
                        mr.data[i].isUp2date = !data[i].isAnyOutdated;
                    }
                }
            }

            if (parentGraph != null)
            {
                // The HyGraph is deleted and the new owner is a parent graph: update parents status flags
                for (int i = 0; i < data.Length; ++i)
                {
                    // OR-ing keeps the parent's flags a superset, so nothing dirty, outdated or
                    // unallocated is forgotten when the members move up.
                    parentGraph.data[i].isAnyDirty |= data[i].isAnyDirty;
                    parentGraph.data[i].isAnyNonAllocated |= data[i].isAnyNonAllocated;
                    parentGraph.data[i].isAnyOutdated |= data[i].isAnyOutdated; 
                }
            }

            members.Clear(); subgraphs.Clear();
            root = null;

            // Set after the sets are cleared; IsDisposed reads it.
            statusFlags |= StatusFlags.IsDisposed;
        }

        public int ExternalRefCount
        {
            // Adds this graph's own count to the own count of every descendant. AllSubGraphs
            // flattens the tree, so no count is added twice. For example, self 1, child 2 and
            // grandchild 1 give 4.
            get { return ext_ref_count + AllSubGraphs.Sum((g) => g.ext_ref_count); }
        }

        public void Addref()
        {
            // Only raises the counter; it never triggers collection.
            ext_ref_count = ext_ref_count + 1;
        }

        public void Release()
        {
            // Collection runs only on the step that lands exactly on zero; going further below
            // zero does not trigger it again.
            ext_ref_count--;
            if (ext_ref_count == 0)
            {
                ComputationEngine.Log(LogMsg.Object, "oid {0}: graph has no external references left - performing garbage collection", oid);
                GarbageCollection();
            }
        }

        private void AddExternalRefs(int N)
        {
            // RemoveMember calls this with a negative value, and that can reach zero without
            // Release being called.
            ext_ref_count += N;
        }

        public IEnumerable<HyGraph> AllSubGraphs
        {
            get
            {
                // A lazy breadth-first walk that yields every descendant but not this graph
                // itself. Changing a visited subgraphs set while the enumeration is running makes
                // HashSet enumeration throw.
                Queue<HyGraph> q = new Queue<HyGraph>();
                q.Enqueue(this);
                while(q.Count > 0)
                {
                    var graph = q.Dequeue();
                    foreach(var subg in graph.subgraphs)
                    {
                        yield return subg;
                        q.Enqueue(subg);
                    }
                }
            }
        }

        public IEnumerable<HyGraph> AllParentGraphs
        {
            get
            {
                // Yields ancestors from the nearest parent up to the top of the tree.
                HyGraph g = parentGraph;
                while (g != null)
                {
                    yield return g;
                    g = g.parentGraph;
                }
            }
        }

        public IEnumerator<IPinnableObject> GetEnumerator()
        {
            // Yields this graph's own members first, then the members of each descendant in
            // breadth-first order.
            foreach (var obj in members) yield return obj;
            foreach (var graph in AllSubGraphs)
                foreach (var obj in graph.members) yield return obj;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator covers only this graph's own members, unlike the generic
            // one above.
            return members.GetEnumerator();
        }

        uint IPinnable.SchedulingMask
        {
            get;
            set;
        }

        /// <summary>
        /// For each index in the target's range from id_first to id_last, capped at the manager
        /// count, members are allocated only where the flag says something is missing. Each
        /// descendant is then handled the same way using its own flags.
        /// </summary>
        public void AcquireDeviceResources(DeviceMemoryPool target)
        {
            for (int i = target.id_first; i <= target.id_last && i < engine.MemoryMgrs.Length; ++i)
            {
                // Checks only this graph's own flag, not the combined flag that includes
                // subgraphs; each graph handles its own flag in turn.
                if (!data[i].isAnyNonAllocated) continue;

                foreach (IPinnableObject member in members)
                    member.AcquireDeviceResourcesForDevice(engine, target.PrimaryDevice, i);

                // Cleared after the allocation so that repeated calls skip this index.
                data[i].isAnyNonAllocated = false;
            }

            foreach (var graph in AllSubGraphs)
            {
                for (int i = target.id_first; i <= target.id_last && i < engine.MemoryMgrs.Length; ++i)
                {
                    if (!graph.data[i].isAnyNonAllocated) continue;

                    foreach (IPinnableObject member in graph.members)
                        member.AcquireDeviceResourcesForDevice(engine, target.PrimaryDevice, i);

                    graph.data[i].isAnyNonAllocated = false;
                }
            }
        }

        /// <summary>
        /// Frees the target storage of every member in this graph and its descendants, and marks
        /// each index covered by the target as not allocated.
        /// </summary>
        public void DisposeDeviceResources(DeviceMemoryPool target)
        {
            // assert(target is a uniqee device) OR assert(target == Host)
            foreach (IPinnableObject member in members)
                member.DisposeDeviceResources(target);

            // Enumerating a DeviceMemoryPool gives the manager indices it covers.
            foreach (int i in target) data[i].isAnyNonAllocated = true;

            foreach (var graph in AllSubGraphs)
            {
                foreach (IPinnableObject member in graph.members)
                    member.DisposeDeviceResources(target);

                foreach (int i in target) graph.data[i].isAnyNonAllocated = true;
            }
        }


        /// <summary>
        /// Determines whether transfering this graph to the specified device requires a physical transfer i.e.whether a graph needs to be transferred.
        /// </summary>
        public bool IsTransferNeeded(DeviceMemoryPool target)
        {
            bool isTransferNeeded = false;
            IMemoryMgr[] managers = engine.MemoryMgrs;

            // Uses the combined flags of this graph and its descendants. A copy is needed when
            // some other index holds dirty data, or when the target itself is outdated. For
            // example, with indices host 0 and device 1 and target 1, host dirty gives true.
            for (int i = 0; i < managers.Length; ++i)
            {
                if (IsAnyDirty(i) && !managers[i].DeviceMemoryPool.Equals(target))
                {
                    isTransferNeeded = true;
                    break;
                }
                if (IsAnyOutdated(i) &&  managers[i].DeviceMemoryPool.Equals(target))
                {
                    isTransferNeeded = true;
                    break;
                }
            }
            return isTransferNeeded;
        }

        /// <summary>
        /// Determines whether transfering this graph to the specified device requires a physical transfer i.e.whether a graph needs to be transferred.
        /// Only defined if target is inside a single memory pool index region - otherwise the behavior is undefined.
        /// </summary>
        internal bool IsLocalTransferNeeded(DeviceMemoryPool target)
        {
            // Unlike IsTransferNeeded, this reads only this graph's own flags.
            IMemoryMgr[] managers = engine.MemoryMgrs;

            bool isConcerningManager = false;
            // If every index is outdated and none is dirty, no index holds usable data, so there
            // is nothing to copy.
            for (int i = 0; i < managers.Length; ++i)
                isConcerningManager |= !data[i].isAnyOutdated || data[i].isAnyDirty;

            if (!isConcerningManager) return false;

            bool isTransferNeeded = false;
            for (int i = 0; i < managers.Length; ++i) {
                if(data[i].isAnyDirty) {
                    // Dirty data under another manager, with Devices or Pool different from the
                    // target's as compared by !=, has to move to the target.
                    if (managers[i].Devices != target.Devices || managers[i].Pool != target.Pool) {
                        isTransferNeeded = true;
                        continue;
                    }
                }
                // The target is marked current but still has unallocated members, so those members
                // need their data supplied.
                if (data[i].isAnyNonAllocated && !data[i].isAnyOutdated && managers[i].DeviceMemoryPool.Equals(target))
                {
                    isTransferNeeded = true; continue;
                }
                else if (data[i].isAnyOutdated && managers[i].DeviceMemoryPool.Equals(target))
                {
                    isTransferNeeded = true; continue;
                }
            }

            return isTransferNeeded;
        }

        /// <summary>
        /// Looks only at indices outside target, or at all indices when target is null. A dirty
        /// index wins, and a later dirty index replaces an earlier one. With none dirty, the first
        /// fully allocated index is used. If nothing qualifies, the result is null.
        /// </summary>
        public void GetLocalDataOwner(out DeviceMemoryPool srcDevMemPool, DeviceMemoryPool target)
        {
            srcDevMemPool = null;
            for(int i = 0; i < data.Length; ++i)
            {
                // For example, index 0 allocated and clean, index 1 dirty and target index 2 gives
                // index 1's pool. If index 1 were clean, index 0's pool would be returned.
                if (target == null || !target.Contains(i))
                {
                    if (data[i].isAnyDirty)
                    {
                        srcDevMemPool = engine.MemoryMgrs[i].DeviceMemoryPool;
                    }
                    else if (!data[i].isAnyNonAllocated && srcDevMemPool == null)
                    {
                        srcDevMemPool = engine.MemoryMgrs[i].DeviceMemoryPool;
                    }
                }
            }
        }

        bool MemoryLocationConsistency()
        {
            // True when at most one index holds dirty data.
            return data.Count(d => d.isAnyDirty) <= 1;
        }

        DeviceMemoryPool GetLocalDataOwner()
        {
            DeviceMemoryPool res;
            // Passing null means no index is excluded from the owner search.
            this.GetLocalDataOwner(out res, null);
            return res;
        }
        

        /// <summary>
        /// Performs local transfer operations i.e.data transfers where no copy operations are needed.
        /// </summary>
        void LocalTransferTo(DeviceMemoryPool target, IExecutionStream stream, bool nocopy)
        {
            // A value of -1 means no source was chosen; it causes the early return below, for
            // example when nocopy is set or no copy is needed.
            int srcIndex = -1;
            DeviceMemoryPool src = null;
            TransferQueue totalQueue = new TransferQueue();

            // Storage on the target is acquired first, so that marshal sizes and pointers for the
            // target exist.
            if (IsAnyNonallocated(target)) AcquireDeviceResources(target);

            // Children are moved before this graph's own members, each with its own flags.
            foreach (HyGraph g in subgraphs) // Defer subgraphs...
                g.LocalTransferTo(target, stream, nocopy);

            if (!nocopy && IsLocalTransferNeeded(target))
            {
                // The source comes from indices outside the target, and its first index is used
                // for the source sizes and the flag updates.
                GetLocalDataOwner(out src, target);
                srcIndex = src.id_first;

                foreach (IPinnableObject member in members)
                {
                    long dstBytes;
                    member.QueryMarshalSize((int)target, out dstBytes);

                    long srcBytes;
                    member.QueryMarshalSize(srcIndex, out srcBytes);

                    if (dstBytes == 0 || srcBytes == 0) continue;  // No transfer needed if one of the marshaled objects has no size.

                    // Only members that have storage at the source are queued; the others are left
                    // out of the copy.
                    if (member.MemResource.IsAllocated(srcIndex))
                    {
                        // Flush the queue before it exceeds 2GB.
                        if (totalQueue.IsInitialized && totalQueue.totalDstBytes + dstBytes >= 2147483648L) {
                            // The check uses only the destination total. The flushed batch goes
                            // out at once and a fresh queue collects the rest.
                            TransferSingleQueue(target, stream, src, totalQueue);
                            totalQueue = new TransferQueue();
                        }

                        if (!totalQueue.IsInitialized)
                            totalQueue.items = new List<TransferItem>();
                        totalQueue.items.Add(new TransferItem { obj = member, dstBytes = dstBytes });
                        totalQueue.totalSrcBytes = Utils.AlignOffset(totalQueue.totalSrcBytes + srcBytes, alignment);
                        totalQueue.totalDstBytes = Utils.AlignOffset(totalQueue.totalDstBytes + dstBytes, alignment);
                    }
                }
            }

            // If a source was chosen but nothing was queued, the flags below are still updated.
            // Returning is done only when no source was chosen.
            if(totalQueue.IsInitialized && totalQueue.items.Count > 0) {
                TransferSingleQueue(target, stream, src, totalQueue);                
            } else if (srcIndex < 0) return;


            // Updating device residency data
            if (data[srcIndex].isAnyDirty)
            {
                // After a dirty source is copied out, every other index is outdated and the source
                // is clean. The target is then marked current. For example, source 0 and target 1
                // out of three indices give outdated false, false, true.
                for (int i = 0; i < data.Length; ++i) data[i].isAnyOutdated = i != srcIndex;
                data[srcIndex].isAnyDirty = false;
            }
            // These lines run even when the source was not dirty, so the target always ends up
            // clean and current here.
            data[(int)target].isAnyDirty = false;
            data[(int)target].isAnyOutdated = false;
        }

        /// <summary>
        /// Performs a single transfer of the specified transfer queue
        /// especially used for compilation of several transfer operations due to data ownership.
        /// </summary>
        void TransferSingleQueue(DeviceMemoryPool target, IExecutionStream stream, DeviceMemoryPool source, TransferQueue queue)
        {
            // Handles one batch in one of three ways: managed to device, device to managed
            // (repeated while unmarshalling reports new objects), or device to device staged
            // through managed memory. Every path packs items at aligned offsets in one host byte
            // buffer.
            int src = (int)source;
            ComputationEngine.Log(LogMsg.MemTransfer, "oid {3} HyGraph.TransferTo start transfer from {0}-{1} [{2} objects]", src, target.id_first, queue.items.Count, oid);

            long dstOffset = 0;
            // Sized to the larger of the two totals so that either side's layout fits. Because it
            // is a single managed array, LocalTransferTo flushes its queues before they grow too
            // large.
            using (MemorySpan<byte> span = new MemorySpan<byte>(new byte[Math.Max(queue.totalSrcBytes, queue.totalDstBytes)]))
            {
                // Byte lengths in item order, given to the multi-copy calls together with the item
                // pointers.
                long[] lenArray = new long[queue.items.Count];

                var managedDevice = engine.ManagedDevice;
                var targetDevice = target.PrimaryDevice;
                var sourceDevice = source.PrimaryDevice;

                HashSet<IPinnableObject> createCandidates = new HashSet<IPinnableObject>();

                // Managed source: members marshal themselves into the buffer and one multi-copy
                // moves it to the target device.
                if (sourceDevice == managedDevice && targetDevice != managedDevice)
                {
                    UnifiedPtr[] transferPtr = new UnifiedPtr[queue.items.Count];

                    int j = 0;
                    foreach (TransferItem titem in queue.items)
                    {
                        IPinnableObject member = titem.obj;
                        long dstBytes = titem.dstBytes;

                        // Member flags are updated before the copy is issued on the stream.
                        member.MemResource.UpdateFlagsAfterTransfer(source, target, true);
                        member.MarshalToBuffer(target.id_first, span, dstOffset, stream);
                        transferPtr[j] = member.GetUnifiedPointer(target);
                        lenArray[j] = dstBytes;

                        // The next item starts at the aligned offset after this one, matching the
                        // alignment passed to the copy.
                        dstOffset += dstBytes; dstOffset = Utils.AlignOffset(dstOffset, alignment); ++j;
                    }

                    engine.MultiCopyDeviceFromHost(target.PrimaryDevice, engine.ManagedMemoryMgr.Wrap(span.Array, null), transferPtr, lenArray, alignment, stream);
                }
                else if (targetDevice == managedDevice)
                {
                    List<IPinnableObject> releaseCandidates = new List<IPinnableObject>();
                    UnifiedPtr[] transferPtr = new UnifiedPtr[queue.items.Count];

                    // Collects the objects that unmarshalling reports as created; they are copied
                    // in a following round.
                    TransferQueue followUpQueue = new TransferQueue(); 
                    while (true) {
                        int j = 0;
                        foreach (TransferItem titem in queue.items)
                        {
                            lenArray[j] = titem.dstBytes;
                            transferPtr[j++] = titem.obj.GetUnifiedPointer(source);
                        }
                        engine.MultiCopyDeviceToHost(source.PrimaryDevice, transferPtr, engine.ManagedMemoryMgr.Wrap(span.Array, null), lenArray, alignment, stream);

                        foreach (TransferItem titem in queue.items)
                        {
                            IPinnableObject member = titem.obj;
                            long dstBytes = titem.dstBytes;
                            // Unmarshalling may fill createCandidates and releaseCandidates; both
                            // are handled after every member of this round is done.
                            member.UnmarshalFromBuffer(src, span, dstOffset, stream, createCandidates, releaseCandidates);
                            dstOffset += dstBytes; dstOffset = Utils.AlignOffset(dstOffset, alignment);
                        }

                        if (createCandidates.Count > 0) {
                            if (!followUpQueue.IsInitialized)
                                followUpQueue.items = new List<TransferItem>();

                            foreach(IPinnableObject obj in createCandidates) {
                                long dstBytes, srcBytes;
                                obj.QueryMarshalSize((int)target, out dstBytes);
                                obj.QueryMarshalSize(src, out srcBytes);
                                if (dstBytes == 0 || srcBytes == 0) continue;  // No transfer needed if one of the marshaled objects has no size.

                                // New objects get target storage before they are queued, so that
                                // their pointers are valid in the next round.
                                if (!obj.IsAllocated(target)) obj.AcquireDeviceResources(target);
                                followUpQueue.items.Add(new TransferItem { obj = obj, dstBytes = dstBytes });
                                followUpQueue.totalSrcBytes = Utils.AlignOffset(followUpQueue.totalSrcBytes + srcBytes, alignment);
                                followUpQueue.totalDstBytes = Utils.AlignOffset(followUpQueue.totalDstBytes + dstBytes, alignment);

                                obj.Release();
                            }
                            createCandidates.Clear();
                        }

                        // Candidates are released after the whole round, not while members are
                        // still being unmarshalled.
                        if(releaseCandidates.Count > 0) {
                            foreach(var releaseObj in releaseCandidates)
                                releaseObj.Release();
                            releaseCandidates.Clear();
                        }

                        // Swaps in the follow-up batch and resizes the arrays, the buffer and the
                        // offset for it. The loop ends after a round that creates no objects.
                        if (followUpQueue.IsInitialized) { queue = followUpQueue; followUpQueue.Uninitialize(); transferPtr = new UnifiedPtr[queue.items.Count]; lenArray = new long[queue.items.Count]; span.Array = new byte[Math.Max(queue.totalSrcBytes, queue.totalDstBytes)]; dstOffset = 0; }
                        else break;
                    }
                    
                }
                else
                {
                    // Step #1 : move data Source -> Managed
                    // Step #2 : deserialize and allocate buffers on managed memory
                    // Step #3 : move data Managed -> Target

                    UnifiedPtr[] srcTransferPtr = new UnifiedPtr[queue.items.Count];
                    // Device to device goes through host memory: the data is read from the source,
                    // unmarshalled into managed storage, re-marshalled for the target and written.
                    UnifiedPtr[] dstTransferPtr = new UnifiedPtr[queue.items.Count];
                    var managedPool = DeviceMemoryPool.Managed;

                    List<IPinnableObject> releaseCandidates = new List<IPinnableObject>();

                    int j = 0;
                    foreach (TransferItem titem in queue.items)
                    {
                        lenArray[j] = titem.dstBytes;
                        srcTransferPtr[j++] = titem.obj.GetUnifiedPointer(source);
                    }
                    // Brings the source device data into the host buffer in one multi-copy.
                    engine.MultiCopyDeviceToHost(source.PrimaryDevice, srcTransferPtr, engine.ManagedMemoryMgr.Wrap(span.Array, null), lenArray, alignment, stream);

                    foreach (TransferItem titem in queue.items)
                    {
                        IPinnableObject member = titem.obj;
                        long dstBytes = titem.dstBytes;
                        // Each member needs managed storage before it can be unmarshalled into it.
                        member.AcquireDeviceResources(managedPool);
                        member.UnmarshalFromBuffer(src, span, dstOffset, stream, createCandidates, releaseCandidates);
                        dstOffset += dstBytes; dstOffset = Utils.AlignOffset(dstOffset, alignment);
                    }

                    foreach (IPinnableObject obj in releaseCandidates)
                        obj.Release();

                    // The offsets restart because the same buffer is reused for the target layout.
                    j = 0; dstOffset = 0;
                    foreach (TransferItem titem in queue.items)
                    {
                        IPinnableObject member = titem.obj;
                        long dstBytes = titem.dstBytes;
                        member.MarshalToBuffer(target.id_first, span, dstOffset, stream);
                        dstTransferPtr[j] = member.GetUnifiedPointer(target);
                        lenArray[j] = dstBytes;

                        dstOffset += dstBytes; dstOffset = Utils.AlignOffset(dstOffset, alignment); ++j;
                    }

                    // This write goes straight to the target device's MultiCopyFromHost instead of
                    // through the engine.
                    target.PrimaryDevice.MultiCopyFromHost(engine.ManagedMemoryMgr.Wrap(span.Array, null), dstTransferPtr, lenArray, alignment, stream);
                }
            }
        }

        public void TransferTo(DeviceMemoryPool target, IExecutionStream stream, bool nocopy)
        {
            // LocalTransferTo already recurses into direct children; this loop also runs it on
            // every descendant.
            LocalTransferTo(target, stream, nocopy);
            foreach (HyGraph g in AllSubGraphs)
                g.LocalTransferTo(target, stream, nocopy);
        }

        /// <summary>
        /// Performs the garbage collection process.
        /// </summary>
        internal void GarbageCollection()
        {
            // Does nothing when a collection is already running or the graph has no members, so
            // calling Release on an empty graph does nothing.
            if ((statusFlags & StatusFlags.IsPerformingGC) > 0 || members.Count == 0) return;

            statusFlags |= StatusFlags.IsPerformingGC;

            // Release Subgraphs
            foreach(HyGraph subgraph in subgraphs)
            {
                // Each child is detached before it is released, so a collection it starts treats
                // it as a top-level graph.
                subgraph.parentGraph = null;
                subgraph.Release();
            }
            subgraphs.Clear();

            // Dispose objects
            int count = 0;
            // Iterates over a snapshot, so the members set may change during the loop without
            // breaking it.
            foreach(IPinnableObject p in members.ToArray())
            {
                // Members that are still referenced, or already disposed, are not disposed again.
                if (p.ExternalRefCount <= 0 && !p.IsDisposed)
                {
                    p.Dispose(false);
                    count++;
                }
            }
            // Removal depends only on the reference count, so already disposed members with no
            // references also leave the set, while referenced members stay.
            members.RemoveWhere(p => p.ExternalRefCount <= 0);

            // The flag is cleared, so later RemoveMember calls remove members from the set again.
            statusFlags &= ~StatusFlags.IsPerformingGC;

            ComputationEngine.Log(LogMsg.Object, "oid {0}: garbage collection - {1} object(s) disposed.", oid , count);
        }

        /// <summary>
        /// Sets only this graph's own pin flag for each index the target covers; readWriteMode is
        /// not used.
        /// </summary>
        public void OnPinnedStateChanged(DeviceMemoryPool target, bool pinned, bool readWriteMode)
        {
            foreach (int i in target)
            {
                data[i].isPinned = pinned;
            }
        }

        /// <summary>
        /// Marks the target indices dirty here and in every descendant; other indices and the
        /// outdated flags are not touched.
        /// </summary>
        public void MarkDirty(DeviceMemoryPool target)
        {
            foreach (int i in target)
                data[i].isAnyDirty = true;

            foreach(var subg in AllSubGraphs)
                foreach (int i in target)
                    subg.data[i].isAnyDirty = true;
        }

        private bool IsAnyDirtyExcept(DeviceMemoryPool target)
        {
            // True if any index outside target has dirty data in this graph's own flags.
            bool res = false;
            for (int i = 0; i < data.Length; ++i)
                if (!target.Contains(i) && data[i].isAnyDirty) { res = true; break; }
            return res;
        }
        

        /// <summary>
        /// Clears the outdated flag at the target indices here and in every descendant.
        /// </summary>
        public void MarkUptodate(DeviceMemoryPool target)
        {
            foreach (int i in target)
                data[i].isAnyOutdated = false;

            foreach (var subg in AllSubGraphs)
                foreach (int i in target)
                    subg.data[i].isAnyOutdated = false;
        }

        public void SetPinnedState(DeviceMemoryPool target, bool pinned, ReadWriteModes readWriteMode, IExecutionStream stream)
        {
            // Only the single index from the cast is pinned, unlike OnPinnedStateChanged, which
            // covers every index of the target.
            int index = (int)target;
            data[index].isPinned = pinned;

            // A copy is made only when access is requested and needed. Pin.IsNoCopy turns the
            // transfer into allocation only.
            if (readWriteMode != ReadWriteModes.None && IsTransferNeeded(target))
                this.TransferTo(target, stream, Pin.IsNoCopy(readWriteMode));

        }


        /// <summary>
        /// Determines whether any underlying object of the graph is dirty (modified).
        /// </summary>
        public bool IsAnyDirty(DeviceMemoryPool target)
        {
            // Combines this graph with its descendants but not its parents.
            return IsAnyDirty((int)target);
        }

        private bool IsAnyDirty(int index)
        {
            return data[index].isAnyDirty || AllSubGraphs.Any((g) => g.data[index].isAnyDirty);
        }

        /// <summary>
        /// Determines whether the graph is consistent - e.g. are there objects in the hierarchy that are outdated.
        /// </summary>
        public bool IsAnyOutdated(DeviceMemoryPool target)
        {
            // Combines this graph with its descendants but not its parents.
            return IsAnyOutdated((int)target);
        }

        private bool IsAnyOutdated(int index)
        {
            return data[index].isAnyOutdated || AllSubGraphs.Any((g) => g.data[index].isAnyOutdated);
        }

        public bool IsAnyNonallocated(DeviceMemoryPool target)
        {
            // Combines this graph with its descendants but not its parents.
            return IsAnyNonAllocated((int)target);
        }

        private bool IsAnyNonAllocated(int index)
        {
            return data[index].isAnyNonAllocated || AllSubGraphs.Any((g) => g.data[index].isAnyNonAllocated);
        }

        bool IPinnable.IsAllocated(DeviceMemoryPool target)
        {
            // Allocated means no member in the subtree is missing storage at that index.
            return !IsAnyNonallocated(target);
        }

        public bool IsPinned()
        {
            bool res = false;
            // The loop stops at the first pinned index; each step OR-s in IsPinned(i) before
            // advancing i.
            for (int i = 0; i < data.Length && !res; res |= IsPinned(i), ++i) ;
            return res;
        }

        public bool IsPinned(DeviceMemoryPool target)
        {
            return IsPinned((int)target);
        }

        private bool IsPinned(int index)
        {
            // A pin on this graph, any ancestor or any descendant counts, so pinning one graph in
            // a chain affects every graph along it.
            return data[index].isPinned || AllParentGraphs.Any((g) => g.data[index].isPinned) || AllSubGraphs.Any((g) => g.data[index].isPinned);
        }

        internal bool IsLocallyPinned(int index)
        {
            // Only this graph's own flag, with no walk through the hierarchy.
            return data[index].isPinned;
        }

        public Pin Pin
        {
            get;
            set;
        }

        int IPinnable.GetOid()
        {
            return this.oid;
        }

        /// <summary>
        /// Adds a member to the graph - this member is newly created and has no prior graph affiliation.
        /// </summary>
        public void AddMember(IPinnableObject obj)
        {
            // The member joins the graph, and its external references count toward this graph's
            // collection threshold.
            obj.Graph = this;
            obj.InternalAddref();
            AddExternalRefs(obj.ExternalRefCount);
            MemoryResource.DeviceSpecificData[] objData = obj.MemResource.data;
            for(int i = 0; i < data.Length; ++i)
            {
                // The flags are OR-ed in, so adding members never clears a graph flag. For
                // example, a member dirty at index 1 and unallocated at 0 sets isAnyDirty[1] and
                // isAnyNonAllocated[0].
                data[i].isAnyDirty |= objData[i].isDirty;
                data[i].isAnyNonAllocated |= !objData[i].isAllocated;
                data[i].isAnyOutdated |= !objData[i].isUp2date;
            }
            
            members.Add(obj);
        }

        public void RemoveMember(IPinnableObject obj)
        {
            // Can bring the count to zero without starting a collection, since only Release does
            // that.
            AddExternalRefs(-obj.ExternalRefCount);
            obj.Graph = null;
            MemoryResource.DeviceSpecificData[] objData = obj.MemResource.data;
            for (int i = 0; i < data.Length; ++i)
            {
                // The member gets the graph-wide flags, not the ones it had when added.
                objData[i].isDirty = data[i].isAnyDirty;
                objData[i].isUp2date = !data[i].isAnyOutdated;
            }

            // During a collection the set is left alone; GarbageCollection's RemoveWhere removes
            // the member afterwards.
            if((this.statusFlags & StatusFlags.IsPerformingGC) == 0) {
                members.Remove(obj);
            }
            // Disposed when InternalReleaseRef returns true, which pairs with the InternalAddref
            // in AddMember.
            if(obj.InternalReleaseRef()) obj.Dispose(false);
        }

        private void AddSubGraph(HyGraph b)
        {
            // Links the child to this graph in both directions and gives it the reference its
            // parent holds.
            b.parentGraph = this;
            subgraphs.Add(b);
            b.Addref();
        }

        public static bool IsDisjoint(HyGraph a, HyGraph b)
        {
            // Two graphs are disjoint when their ancestor chains, each including the graph itself,
            // share no graph, which means they are in different trees.
            return !a.AllParentGraphs.Prepend(a).Intersect(b.AllParentGraphs.Prepend(b)).Any();
        }

        private static bool IsDescendant(HyGraph a, HyGraph b)
        {
            // True when b is a strict ancestor of a.
            return a.AllParentGraphs.Contains(b);
        }

        /// <summary>
        /// Connects a linked object with this graph. A free object becomes a member; an object in
        /// another tree brings its whole tree in as a subgraph; objects higher up or in sibling
        /// graphs only cause a synchronization.
        /// </summary>
        public void LinkTo(IPinnableObject from, IPinnableObject to, IExecutionStream stream)
        {
            if(to.Graph == null) {
                // Object created on this graph or
                // Object that has no affiliation to a graph yet

                if(this.IsPinned()) DeferredExecution(); // implicit and costly merge with GraphScheduler

                // The index that holds this graph's data; a free object is moved there before it
                // joins, so its flags match the graph's.
                DeviceMemoryPool localOwner = this.GetLocalDataOwner();
                if (to.IsTransferNeeded(localOwner)) {
                    // If we have a locally marked up-to-date object we have to transfer it
                    // i.e. if the transfer is local - in this special case it is only
                    // necessary to execute a synchronous a -> a memory transfer.
                    to.TransferTo(localOwner, stream, false);
                }

                AddMember(to);
                
            } else {
                if (to.Graph == this)
                {
                    // Nothing to do

                }
                else if(IsDisjoint(this, (HyGraph)to.Graph)) {
                    // We add a new subgraph i.e. two previously remote objects will be connected.
                    // 1) Search the highest graph in the hierarchy not containing 'this'.
                    // 2) Add the just searched graph to the hierarchy.

                    if (this.IsPinned() || to.IsPinned()) DeferredExecution(); // implicit and costly merge with GraphScheduler

                    // Climbs to the top of the other tree so that the whole tree becomes one
                    // subgraph and the two trees merge.
                    HyGraph searched_hg = (HyGraph)to.Graph;
                    while (searched_hg.parentGraph != null) searched_hg = searched_hg.parentGraph;

                    // add sub-graph
                    AddSubGraph(searched_hg);
                    
                }
                else if (IsDescendant((HyGraph)to.Graph, this))
                {
                    // Nothing to do

                }
                else if (IsDescendant(this, (HyGraph)to.Graph))
                {
                    // The object belongs to a parent graph in the hierarchy.
                    DeferredExecution();
                    
                }
                else
                {
                    // Sibling graphs case
                    DeferredExecution();

                }

            }

        }

        public void UnlinkTo(IPinnableObject from, IPinnableObject to, IExecutionStream stream)
        {
        }

        /// <summary>
        /// Allocates only this graph's own members and leaves the graph flags unchanged.
        /// </summary>
        public void AcquireDeviceResourcesForDevice(ComputationEngine engine, IComputationDevice device, int index)
        {
            foreach(IPinnableObject member in members)
                member.AcquireDeviceResourcesForDevice(engine, device, index);
        }

        /// <summary>
        /// A graph adopts no external memory: its members are initialized one by one.
        /// </summary>
        void IPinnable.InitializeDeviceResourcesForDeviceFromPtr(ComputationEngine engine, IComputationDevice device, int index, UnifiedPtr ptr)
        {
            throw new NotSupportedException("A graph cannot be initialized from a single device pointer!");
        }

        /// <summary>
        /// The marshalled graph is the sequence of its members, each starting on an aligned
        /// offset (the layout used by the transfer queues).
        /// </summary>
        void IPinnable.QueryMarshalSize(int dstResId, out long numBytes)
        {
            // The size is the aligned sum of member sizes in enumeration order. MarshalToBuffer
            // and UnmarshalFromBuffer advance their offsets the same way, so the layouts agree
            // while the set is unchanged.
            numBytes = 0;
            foreach (IPinnableObject member in members)
            {
                long bytes;
                member.QueryMarshalSize(dstResId, out bytes);
                numBytes = Utils.AlignOffset(numBytes + bytes, alignment);
            }
        }

        void IPinnable.MarshalToBuffer(int dstResId, MemorySpan<byte> buffer, long offset, IExecutionStream stream)
        {
            foreach (IPinnableObject member in members)
            {
                long bytes;
                member.QueryMarshalSize(dstResId, out bytes);
                // Each member writes at the current offset; the offset then advances by that
                // member's aligned size.
                member.MarshalToBuffer(dstResId, buffer, offset, stream);
                offset = Utils.AlignOffset(offset + bytes, alignment);
            }
        }

        void IPinnable.UnmarshalFromBuffer(int srcResId, MemorySpan<byte> buffer, long offset, IExecutionStream stream,
            HashSet<IPinnableObject> createList, List<IPinnableObject> releaseList)
        {
            // Iterates over a snapshot, so changes to the members set during unmarshalling do not
            // break the loop.
            foreach (IPinnableObject member in members.ToArray())
            {
                long bytes;
                // The offset advances by the source-side size, since the buffer holds data in the
                // source layout.
                member.QueryMarshalSize(srcResId, out bytes);
                member.UnmarshalFromBuffer(srcResId, buffer, offset, stream, createList, releaseList);
                offset = Utils.AlignOffset(offset + bytes, alignment);
            }
        }

        public bool IsDisposed
        {
            // Reflects only Delete having run, not whether the members are disposed.
            get { return (statusFlags & StatusFlags.IsDisposed) > 0; }
        }

        public override string ToString()
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.Append("[graph] ");
            for(int i = 0; i < data.Length; ++i)
            {
                // Writes one four-character group per index: A when allocated, U when current, '*'
                // when not dirty, P when pinned, and '-' otherwise. For example, an allocated,
                // outdated, clean and pinned index prints "A-*P".
                strBuilder.AppendFormat("{0}{1}{2}{3} ", 
                    !data[i].isAnyNonAllocated ? 'A' : '-', 
                    !data[i].isAnyOutdated ? 'U' : '-',
                    !data[i].isAnyDirty ? '*' : '-',
                    data[i].isPinned ? 'P' : '-');
            }
            return strBuilder.ToString();
        }
    }
}
