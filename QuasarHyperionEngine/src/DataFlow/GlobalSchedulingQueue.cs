/*
 * Holds commands in an ordered linked list until a flush, or until pending work on given objects
 * is needed. At that point it simulates timing per accelerator unit and assigns a unit to each
 * command. It may pull later commands forward to fill idle gaps, then re-sorts by simulated start
 * time and launches the commands in list order. Add indexes each command under every object id it
 * touches, and TrackDependencies walks that index to find the transitive set that
 * IssueAllDependencies schedules. The lastWrite and lastRead maps persist across flushes and are
 * shared by scheduling, gap filling and Remove.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.Computations;
using Quasar.Profiler;
using Quasar.Compiler;
using System.Diagnostics;

namespace Quasar.HyperionEngine.DataFlow
{
    /// <summary>
    /// This class implements a centralized "out-of-order" queuing and multi-GPU scheduling engine, 
    /// as a replacement for the previously used per-unit greedy "out-of-order" scheduling engine. 
    /// It is able to pick up independent paths of execution automatically, without CUDA streams, 
    /// and also do a better job at scheduling/prefetching in a multi-GPU setting.
    /// </summary>
    class GlobalSchedulingQueue : IDisposable, IGlobalSchedulingQueue
    {
        private ComputationEngine engine;

        /// <summary>
        /// Commands in issue order; the order field of successive nodes rises by one, which
        /// MoveDown and Add rely on.
        /// </summary>
        private LinkedList<ReorderableCommand> queue = new LinkedList<ReorderableCommand>();

        // queue will (attempt) to flush when the queue reaches this size:
        private int maxCommandQueueSize = 1 << 14;

        /// <summary>
        /// Maps an object id to every queued node that lists that object as a dependency, so
        /// lookups by object need no scan of the queue.
        /// </summary>
        private HashSetDictionary<int, LinkedListNode<ReorderableCommand>> multiDictionary;

        /// <summary>
        /// Number of accelerator memory pools found; GPU indexes everywhere below are positions
        /// 0..numGPUs-1 in gpuDevMemPools and bit positions in SchedulingMask.
        /// </summary>
        private int numGPUs;
        private int idCounter = 0;

        private DeviceMemoryPool[] gpuDevMemPools;
        private DeviceMemoryPool cpuDevMemPool;

        /// <summary>
        /// Object id to the most recent node that wrote it; entries survive a flush unless Remove
        /// finds they still point at the removed node.
        /// </summary>
        private Dictionary<int, LinkedListNode<ReorderableCommand>> lastWrite = new Dictionary<int, LinkedListNode<ReorderableCommand>>();
        /// <summary>
        /// Object id to the most recent node that read it, kept the same way as lastWrite.
        /// </summary>
        private Dictionary<int, LinkedListNode<ReorderableCommand>> lastRead = new Dictionary<int, LinkedListNode<ReorderableCommand>>();
        /// <summary>
        /// Simulated time at which each GPU index becomes free; every command occupies its GPU for
        /// one time unit.
        /// </summary>
        private double[] nextAvailTime;

        /// <summary>
        /// True only while ScheduleAndIssue launches commands; reset in a finally block so an
        /// exception in Launch cannot leave it set.
        /// </summary>
        private bool isIssuing;

        public GlobalSchedulingQueue(ComputationEngine engine)
        {
            this.engine = engine;

            List<DeviceMemoryPool> gpuDevMemPoolTmp = new List<DeviceMemoryPool>();
            // Adds one pool per qualifying unit, so two qualifying units on one device give two
            // entries pointing at that device's pool.
            foreach (IComputationUnit unit in engine.Devices.SelectMany(device => device.Units))
            {
                PropertyVal<UnitTypes> t = new PropertyVal<UnitTypes>();
                unit.QueryProperty(UnitProperties.UnitType, t);
                // As in the load balancer, a CPU unit that is not the native CPU (OpenCL on the
                // CPU) counts as an accelerator.
                if (t.val == UnitTypes.GPU ||
                        t.val == UnitTypes.Accelerator || (t.val == UnitTypes.CPU && !(unit is Devices.CPU.CpuComputationUnit)))
                {
                    gpuDevMemPoolTmp.Add(engine.GetDeviceMemoryPool(unit.Device, MemoryPool.Device));
                }
            }
            numGPUs = gpuDevMemPoolTmp.Count;
            nextAvailTime = new double[numGPUs];
            gpuDevMemPools = gpuDevMemPoolTmp.ToArray();

            cpuDevMemPool = engine.CpuDevPool;

            multiDictionary = new HashSetDictionary<int, LinkedListNode<ReorderableCommand>>(new ReorderableCommand.Comparer());
        }

        /// <summary>
        /// Appends a command, numbering it and indexing its dependencies; a full queue is flushed
        /// first, so the new command waits for the next flush.
        /// </summary>
        public void Add(ReorderableCommand cmd)
        {
            /// Wait a second - the scheduler's decision to launch an operation should 
            /// be atomic, so this should never really happen... To imagine a scenario 
            /// where Add gets called in re-entrancy, one would have to imagine that a 
            /// user-defined function somehow calls back into the scheduler, which in 
            /// general should not happen, since a function's scheduling opportunities 
            /// are exhausted long before its instructions are finally issued to the 
            /// engine (the only externally-called method on ComputationEngine).
            if (isIssuing)
            {
                // While issuing, the command is not queued at all; it runs at once and its result
                // is disposed.
                cmd.Launch(false).Dispose();
                return;
            }

            cmd.id = ++idCounter;
            // Order continues from the last queued node, or starts at 0 on an empty queue; after a
            // flush the queue is empty, so numbering restarts at 0.
            cmd.order = queue.Last?.Value.order + 1 ?? 0;
            if (queue.Count >= maxCommandQueueSize)
                IssueAll();
                  
            // Indexing happens after IssueAll, so the flushed commands' entries are already gone
            // and only the new node is registered.
            LinkedListNode<ReorderableCommand> listItem = queue.AddLast(cmd);
            foreach (var dep in cmd.dependencies)
            {
                multiDictionary.Add(dep.Key.GetOid(), listItem);
            }
        }

        /// <summary>
        /// Unlinks a node and drops every index entry for it; lastRead and lastWrite are cleared
        /// only when they still reference this exact node, so a later command's entry for the same
        /// object stays.
        /// </summary>
        private void Remove(LinkedListNode<ReorderableCommand> cmd)
        {
            foreach (var dep in cmd.Value.dependencies)
            {
                int deviceMemObjId = dep.Key.GetOid();             
                multiDictionary.Remove(deviceMemObjId, cmd);
                LinkedListNode<ReorderableCommand> dictEntry;
                if (lastRead.TryGetValue(deviceMemObjId, out dictEntry) && object.ReferenceEquals(dictEntry, cmd))
                {
                    lastRead.Remove(deviceMemObjId);
                }
                if (lastWrite.TryGetValue(deviceMemObjId, out dictEntry) && object.ReferenceEquals(dictEntry, cmd))
                {
                    lastWrite.Remove(deviceMemObjId);
                }
            }
            queue.Remove(cmd);
        }

        public int Count { get { return queue.Count; } }

        /// <summary>
        /// Moves node to directly before newPos, keeping orders contiguous. node must lie after
        /// newPos, because the loop walks Next from newPos until it meets node. Example: newPos, x,
        /// y have orders 5, 6, 7 and node has 8; they become 6, 7, 8 and node takes 5.
        /// </summary>
        private void MoveDown(LinkedListNode<ReorderableCommand> node, LinkedListNode<ReorderableCommand> newPos)
        {
            for (var iter = newPos; iter != node; iter = iter.Next)
            {
                iter.Value.order++;
            }
            queue.Remove(node);
            node.Value.order = newPos.Value.order - 1;
            queue.AddBefore(newPos, node);
        }

        /// <summary>
        /// Records node as the latest writer and/or reader of each dependency by its mode bits; a
        /// mode with both bits updates both maps.
        /// </summary>
        private static void UpdateLastReadWrite(Dictionary<int, LinkedListNode<ReorderableCommand>> lastWrite,
                Dictionary<int, LinkedListNode<ReorderableCommand>> lastRead, LinkedListNode<ReorderableCommand> node)
        {
            foreach (KeyValuePair<IPinnable, ReadWriteModes> dep in node.Value.dependencies)
            {
                if (((int)dep.Value & (int)ReadWriteModes.Write) > 0)
                    lastWrite[dep.Key.GetOid()] = node;
                if (((int)dep.Value & (int)ReadWriteModes.Read) > 0)
                    lastRead[dep.Key.GetOid()] = node;
            }
        }

        /// <summary>
        /// Finds the earliest node before which a command with deps may stand without passing a
        /// conflict. Starting at the head, for any access it moves past the last writer of each
        /// object, and for a write it also moves past the last reader. Both the committed maps and
        /// the maps of skipped candidates are checked, and the latest of these successors by order
        /// is returned.
        /// </summary>
        private LinkedListNode<ReorderableCommand> GetEarliestInsertionPos(Dictionary<int, LinkedListNode<ReorderableCommand>> lastWrite,
                Dictionary<int, LinkedListNode<ReorderableCommand>> lastRead, Dictionary<int, LinkedListNode<ReorderableCommand>> lastWrite2,
                        Dictionary<int, LinkedListNode<ReorderableCommand>> lastRead2, Dictionary<IPinnable, ReadWriteModes> deps)
        {
            LinkedListNode<ReorderableCommand> insertPos = this.queue.First;
            foreach (KeyValuePair<IPinnable, ReadWriteModes> dep in deps)
            {
                LinkedListNode<ReorderableCommand> next;
                if (((int)dep.Value & (int)ReadWriteModes.ReadWrite) > 0 && lastWrite.TryGetValue(dep.Key.GetOid(), out next))
                {
                    if (insertPos == null || next.Next?.Value.order > insertPos.Value.order)
                        insertPos = next.Next;
                }
                if (((int)dep.Value & (int)ReadWriteModes.Write) > 0 && lastRead.TryGetValue(dep.Key.GetOid(), out next))
                {
                    if (insertPos == null || next.Next?.Value.order > insertPos.Value.order)
                        insertPos = next.Next;
                }
                if (((int)dep.Value & (int)ReadWriteModes.ReadWrite) > 0 && lastWrite2.TryGetValue(dep.Key.GetOid(), out next))
                {
                    if (insertPos == null || next.Next?.Value.order > insertPos.Value.order)
                        insertPos = next.Next;
                }
                if (((int)dep.Value & (int)ReadWriteModes.Write) > 0 && lastRead2.TryGetValue(dep.Key.GetOid(), out next))
                {
                    if (insertPos == null || next.Next?.Value.order > insertPos.Value.order)
                        insertPos = next.Next;
                }
            }
            return insertPos;
        }

        private delegate IEnumerable<LinkedListNode<ReorderableCommand>> GetEnumeratorDelegate(object state, bool removeSafeIterator);

        /// <summary>
        /// Walks the queue node by node. With removeSafeIterator the successor is taken before
        /// yielding, so the caller may remove the yielded node; otherwise it is taken after, so a
        /// node moved before the current one is not visited again.
        /// </summary>
        private IEnumerable<LinkedListNode<ReorderableCommand>> GetEnumerator(object state, bool removeSafeIterator)
        {
            LinkedListNode<ReorderableCommand> next = null;
            var linkedList = this.queue;
            LinkedListNode<ReorderableCommand> node = linkedList.First;
            while (node != null)
            {
                if (removeSafeIterator)
                    next = node.Next;
                yield return node;
                if (!removeSafeIterator)
                    next = node.Next;
                node = next;
            }
        }

        public void IssueAll()
        {
            for (int i = 0; i < numGPUs; i++)
            {
                 // Folds every simulated time into a range of about plus or minus 32768 by IEEE
                 // remainder with 65536.
                 nextAvailTime[i] = Math.IEEERemainder(nextAvailTime[i], (1 << 16));
            }
            ScheduleAndIssue(null, GetEnumerator, true);
        }

        private static int issueAllCnt = 0;
        private static double totalGapCount = 0.0;
        private static int gapFillCount = 0;
        /// <summary>
        /// Runs three passes over the commands given by getEnumerator: simulate timing and assign a
        /// GPU to each, optionally moving later commands forward into idle gaps; re-sort the list
        /// by simulated start time; then remove and launch each command in list order.
        /// </summary>
        private void ScheduleAndIssue(object state, GetEnumeratorDelegate getEnumerator, bool fillSyncGaps)
        {
            double[] finishTime = new double[numGPUs];
            double[] transferCost = new double[numGPUs];
            double[] paddedFinishTime = new double[numGPUs];

            LinkedListNode<ReorderableCommand> next = this.queue.First;
            int sel;
            double maxGap = 0;
            nextAvailTime = new double[numGPUs];
            issueAllCnt++;

            // The non-safe enumerator is used so that nodes moved in front of cur by gap filling
            // are skipped, since they already have a GPU and times.
            foreach (LinkedListNode<ReorderableCommand> cur in getEnumerator(state, false) )
            { 
                // Starts at the latest simulated end time among the last writers of cur's
                // dependencies, which may come from this pass or from an earlier one.
                double maxDependency = 0.0;     
                foreach( KeyValuePair<IPinnable, ReadWriteModes> dep in cur.Value.dependencies)
                {
                    if (lastWrite.TryGetValue(dep.Key.GetOid(), out next))
                    {
                        maxDependency = Math.Max(maxDependency, next.Value.issueEndTime);
                    }
                }

                // Commands with no timed writer, no manual assignment and no read dependency start
                // a new independent path, so they are placed by GPU free time alone.
                if (maxDependency == 0.0 && !cur.Value.manualGpuAssignment &&
                        cur.Value.dependencies.All(d => (d.Value & ReadWriteModes.Read) == 0))
                {
                    // Process independent paths greedily - "in-order" for low issue latency:
                    for (int i = 0; i < numGPUs; i++)
                    {
                        transferCost[i] = 0.0;
                        finishTime[i] = nextAvailTime[i];           
                    }
                    sel = ArgMin(finishTime);

                    // Check a couple levels deep to see if there are any unmanaged (CPU) dependencies...
                    // This only works if all write (generating) branches separate write and execution
                    // commands, where the write commands are run on the assigned GPU.
                    // Also, this doesn't assign first levels with unmanaged dependencies, since those don't
                    // pass the check above.
                    HashSet<int> deps = new HashSet<int>(cur.Value.dependencies.Select(dep => dep.Key.GetOid()));
                    // Examines at most 256 following commands; if none shares an object with cur,
                    // the GPU that frees first stays selected.
                    const int lookAhead = 1 << 8;
                    int i1 = 0;
                    for (var iter = cur.Next; iter != null && i1 < lookAhead; iter = iter.Next, i1++)
                    {
                        if (iter.Value.dependencies.Any(dep => deps.Contains(dep.Key.GetOid())))
                        {
                            // Assign the GPU with earliest finish time including the transfer cost for the first dependent command we can find.
                            for (int i = 0; i < numGPUs; i++)
                            {
                                // Prefers the GPU where the first consumer of cur's objects would
                                // need the least transfer time, placing producer and consumer
                                // together.
                                paddedFinishTime[i] = nextAvailTime[i] + EstimateTransferCost(iter.Value, i);
                            }
                            sel = ArgMin(paddedFinishTime);
                            break;
                        }
                    }
                }
                else if (!cur.Value.manualGpuAssignment)
                {
                    // Each GPU's finish is the later of the dependency time and its free time,
                    // plus the transfer cost there; ties go to the lowest index.
                    for (int i = 0; i < numGPUs; i++)
                    {
                        transferCost[i] = EstimateTransferCost(cur.Value, i);
                        finishTime[i] = Math.Max(maxDependency, nextAvailTime[i]);
                        finishTime[i] = finishTime[i] + transferCost[i];
                    }
                    sel = ArgMin(finishTime);
                }
                else
                {
                    sel = cur.Value.gpuAssignment;
                    if (sel >= numGPUs)
                        sel %= numGPUs; // To emulate multi-GPU execution mode
                    transferCost[sel] = EstimateTransferCost(cur.Value, sel);
                    finishTime[sel] = Math.Max(maxDependency, nextAvailTime[sel]);
                    finishTime[sel] = finishTime[sel] + transferCost[sel];
                }

                // With a transfer, the start is held back until every GPU is free plus the
                // transfer cost. Example: free times [3, 7], GPU 0 chosen, transfer 0.5: finish
                // 3.5 becomes max(3.5, 7.5) = 7.5.
                maxDependency = finishTime[sel];
                if (transferCost[sel] > 0)
                    maxDependency = Math.Max(maxDependency, nextAvailTime.Max() + transferCost[sel]);

                double curGap = 0.0;
                if (transferCost[sel] == 0.0)
                {
                    // An idle interval counts as a gap only when it is at least one time unit
                    // long.
                    if (maxDependency >= nextAvailTime[sel] + 1.0)
                    {
                        curGap = maxDependency - nextAvailTime[sel];
                        maxGap = Math.Max(maxGap, curGap);
                    }

                }
                else
                {
                    // Nobody gets to start before the maximum finish time of any other GPU:
                    for (int i = 0; i < numGPUs; i++)
                    {
                        // Continuing the example, GPU 0 idles 7.5 - 3 = 4.5 and GPU 1 only 0.5,
                        // which is under 1.0 and ignored, so curGap is 4.5.
                        if (maxDependency >= nextAvailTime[i] + 1.0)
                        {
                            curGap = Math.Max(curGap, maxDependency - nextAvailTime[i]);
                        }
                    }
                    maxGap = Math.Max(maxGap, curGap);
                }

                UpdateLastReadWrite(lastWrite, lastRead, cur);
                totalGapCount += curGap;

                // A transfer might be able to move up in the ordering and "fill the gaps" if enough legal commands are available:
                if (fillSyncGaps && curGap > 1.0 && !cur.Value.manualGpuAssignment)
                {                  
                    // Gap filling targets the GPU that frees first, where the idle interval is.
                    int gapGpuIndex = ArgMin(nextAvailTime);
                    int cnt = 0;
                    const int limit = 1 << 8; // Look ahead in the queue for suitable commands to fill the gaps
                    // Latest writers and readers among candidates that were scanned but not moved;
                    // later candidates may not jump ahead of them.
                    Dictionary<int, LinkedListNode<ReorderableCommand>> lastWrite2 = new Dictionary<int, LinkedListNode<ReorderableCommand>>();
                    Dictionary<int, LinkedListNode<ReorderableCommand>> lastRead2 = new Dictionary<int, LinkedListNode<ReorderableCommand>>();
                    
                    double maxFinishTime = nextAvailTime.Max();
                    double nextFinishTime = maxFinishTime;                  
                    // The scan ends after 256 candidates, at the end of the queue, or once the
                    // filled time comes within one unit of covering the gap.
                    for (var iter = cur.Next; iter != null && nextFinishTime < maxFinishTime + curGap - 1.0 && cnt < limit; iter = next, cnt++)
                    {
                        next = iter.Next;
                        LinkedListNode<ReorderableCommand> insertPos = GetEarliestInsertionPos(lastWrite, lastRead, lastWrite2, 
                            lastRead2, iter.Value.dependencies);

                        // A candidate moves only if it conflicts with nothing up to cur and at
                        // most one of its dependencies is pinned to other GPUs without being
                        // write-only, so at most one input needs a transfer.
                        if (insertPos.Value.order <= cur.Value.order && iter.Value.dependencies.Count(dep => dep.Value == ReadWriteModes.Write || dep.Key.SchedulingMask == 0 ||
                                (dep.Key.SchedulingMask & (1 << gapGpuIndex)) > 0) >= iter.Value.dependencies.Count - 1)
                        {
                            // The candidate now comes before cur, so it is recorded first and cur
                            // is recorded again to stay the latest user of shared objects.
                            UpdateLastReadWrite(lastWrite, lastRead, iter);
                            MoveDown(iter, cur);
                            UpdateLastReadWrite(lastWrite, lastRead, cur);
                            iter.Value.AssignGPU(gapGpuIndex);
                            double tmpCost = EstimateTransferCost(iter.Value, gapGpuIndex);
                            // Filled commands follow one another on the gap GPU, each waiting for
                            // its own transfer and taking one unit.
                            iter.Value.issueStartTime = nextFinishTime + tmpCost;
                            iter.Value.issueEndTime = iter.Value.issueStartTime + 1;
                            nextFinishTime = iter.Value.issueEndTime;
                            gapFillCount++;
                        }
                        else
                        {
                            UpdateLastReadWrite(lastWrite2, lastRead2, iter);
                        }
                    }
                    maxDependency = Math.Max(maxDependency, nextFinishTime);
                    // Every GPU is advanced by the time the gap GPU gained through filling, and
                    // the gap GPU is then set to the latest free time of all GPUs.
                    double toAdded = nextFinishTime - nextAvailTime[gapGpuIndex];
                    
                    for (int i = 0; i < numGPUs; i++)
                    {
                        nextAvailTime[i] += toAdded;
                    }
                    nextAvailTime[gapGpuIndex] = nextAvailTime.Max();
                   
                }

                cur.Value.AssignGPU(sel);

                // The command starts at maxDependency, occupies one unit, and its GPU becomes free
                // when it ends.
                cur.Value.issueStartTime = maxDependency;
                cur.Value.issueEndTime = cur.Value.issueStartTime + 1;
                nextAvailTime[sel] = cur.Value.issueEndTime;
            }
             
            // Re-sort due to command moves
            foreach (var sorted in getEnumerator(state, true))
            {
                // Walks back past every earlier node whose start time is not earlier, then moves
                // the node in front of them, giving an insertion sort by start time.
                if (sorted.Previous != null)
                {
                    LinkedListNode<ReorderableCommand> iter = sorted;
                    while (iter.Previous != null && iter.Previous.Value.issueStartTime >= sorted.Value.issueStartTime)
                        iter = iter.Previous;
                    if (!object.ReferenceEquals(iter.Value, sorted.Value) && iter.Value.issueStartTime >= sorted.Value.issueStartTime)
                        MoveDown(sorted, iter);
                }
            }

            try
            {
                isIssuing = true;
                foreach (LinkedListNode<ReorderableCommand> cmd in getEnumerator(state, true))
                {  
                    ReorderableCommand cpy = cmd.Value;
                    // Skips nodes that are no longer in the list, since an array passed as state
                    // may still hold them.
                    if (cmd.List != null)
                    {         
                        // Removal comes before Launch so the index no longer holds the command
                        // when it runs.
                        Remove(cmd);
                        cpy.Launch(false).Dispose();
                    }
                }
            }
            finally
            {
                isIssuing = false;
            }
        }

        /// <summary>
        /// Sums marshal sizes of read dependencies pinned to some GPU but not to gpuIndex; a mask
        /// of 0 costs nothing. Example: two such reads of 1,000,000 bytes each give 2,000,000 *
        /// 1.25e-6 + 2 * 0.25 = 3.0.
        /// </summary>
        private double EstimateTransferCost(ReorderableCommand cmd, int gpuIndex)
        {
            // emulating GPU transfer cost: 1.25e-6 per byte,
            // and per transfer we add 0.25 latency

            long totalBytes = 0;
            int cnt = 0;
            foreach (var dep in cmd.dependencies)
            {
                IPinnable pinnable = dep.Key;
                ReadWriteModes rwMode = dep.Value;
                if ((rwMode & ReadWriteModes.Read) > 0 && pinnable.SchedulingMask > 0 && (pinnable.SchedulingMask & (1 << gpuIndex)) == 0)
                {
                    // we require a transfer, that is we need to copy data onto the GPU
                    long size;
                    pinnable.QueryMarshalSize((int)gpuDevMemPools[gpuIndex], out size);
                    totalBytes += size;
                    cnt++;
                }
            }
            return totalBytes * 1.25e-6 + cnt * 0.25;
        }

        /// <summary>
        /// Returns the first index holding the smallest value, so ties favour lower indexes; the
        /// array must have at least one entry.
        /// </summary>
        private static int ArgMin(double[] cost)
        {
            int selInd = 0;
            double minEst = cost[selInd];
            for (int i = 1; i < cost.Length; i++)
            {
                if (minEst > cost[i])
                {
                    minEst = cost[i];
                    selInd = i;
                }
            }
            return selInd;
        }

        public bool HasDependencies(IPinnable pinnable)
        {
            // True when any queued command lists the object.
            return multiDictionary.Lookup(pinnable.GetOid()).Any();
        }

        /// <summary>
        /// Builds the transitive set of queued commands linked to the objects: find commands
        /// touching them, take every object those commands touch, repeat until AddRange reports
        /// nothing new, then sort by order.
        /// </summary>
        private IEnumerable<LinkedListNode<ReorderableCommand>> TrackDependenciesGoldMethod(IEnumerable<IPinnable> set)
        {
            HashSet<IPinnable> pinnables = new HashSet<IPinnable>(set, new PinnableComparer());
            HashSet<LinkedListNode<ReorderableCommand>> cmds = new HashSet<LinkedListNode<ReorderableCommand>>();

            while (true)
            {
                var newCmds = pinnables.SelectMany(p => multiDictionary.Lookup(p.GetOid())).ToArray();
                if (!cmds.AddRange(newCmds))
                    break;
                pinnables.Clear();
                pinnables.AddRange(newCmds.SelectMany(cmd => cmd.Value.dependencies.Keys));             
            }

            return cmds.OrderBy(cmd => cmd.Value.order);
        }

        /// <summary>
        /// Computes the same transitive set as the method above with per-command marked flags
        /// instead of a node set, returning matching nodes in list order.
        /// </summary>
        public LinkedListNode<ReorderableCommand>[] TrackDependencies(IEnumerable<IPinnable> enumerable)
        {
            LinkedListNode<ReorderableCommand> first = null;
            LinkedListNode<ReorderableCommand> last = null;

            PinnableComparer cmp = new PinnableComparer();
            FastHashSet<IPinnable> pinnables = new FastHashSet<IPinnable>(enumerable, cmp);
            bool allMarked = false;
            int cnt = 0;
            
            while (!allMarked)
            {
                FastHashSet<IPinnable> newPinnables = new FastHashSet<IPinnable>(cmp);

                allMarked = true;
                foreach (IPinnable p in pinnables)
                {
                    foreach (LinkedListNode<ReorderableCommand> cmd in multiDictionary.Lookup(p.GetOid()))
                    {
                        // When the covered range widens to an earlier node, marks between it and
                        // the old first are cleared, since they may be left over from an earlier
                        // call; the new node is cleared too and then marked below.
                        if (first == null || first.Value.order > cmd.Value.order)
                        {
                            if (first != null)
                            {
                                for (var iter = cmd; iter != first; iter = iter.Next)
                                    iter.Value.marked = false;
                            }
                            first = cmd;
                        }
                        if (last == null || last.Value.order < cmd.Value.order)
                        {
                            if (last != null)
                            {
                                // Same clearing when the range widens to a later node, from just
                                // after the old last up to and including the new one.
                                for (var iter = last.Next; iter != cmd.Next; iter = iter.Next)
                                    iter.Value.marked = false;
                            }
                            last = cmd;
                        }
                        // Only a newly marked command adds its objects to the next round, so the
                        // loop ends once a full round marks nothing.
                        if (!cmd.Value.marked)
                        {
                            newPinnables.AddRange(cmd.Value.dependencies.Keys);
                            allMarked = false;
                            cnt++;
                            cmd.Value.marked = true;
                        }
                    }
                }
                pinnables = newPinnables;
            }

            var ret = new LinkedListNode<ReorderableCommand>[cnt];
            if (cnt > 0)
            {
                LinkedListNode<ReorderableCommand> next;
                int j = 0;
                // Collects the marked nodes in list order between first and last; cnt matches how
                // many were marked during this call.
                for (var iter = first; iter != last.Next && iter != null; iter = next)
                {
                    next = iter.Next;
                    if (iter.Value.marked)
                        ret[j++] = iter;
                }
            }

            return ret;
        }

        /// <summary>
        /// Schedules and launches only the commands tied to the objects, without gap filling, and
        /// returns the gpuAssignment the last of them held before scheduling, or 0 when none or
        /// while already issuing.
        /// </summary>
        public int IssueAllDependencies(IEnumerable<IPinnable> pinnable, ReadWriteModes rwMode)
        {
            if (isIssuing)
                return 0;

            var toIssue = TrackDependencies(pinnable);
            // The state is the array from TrackDependencies, returned unchanged for every pass, so
            // removals during launch do not disturb the iteration.
            GetEnumeratorDelegate enumDelegate = (object state, bool removeSafeIterator) => (IEnumerable<LinkedListNode<ReorderableCommand>>)state;
            if (toIssue.Length > 0)
            {
                int lastGpu = toIssue.Last().Value.gpuAssignment;
                int sid = 0;
                IHyperionProfiler profiler = engine.profiler as IHyperionProfiler;
                if (profiler != null)
                    engine.profiler.GpuProfilingStart(out sid);
                ScheduleAndIssue(toIssue, enumDelegate, false);
                if (profiler != null)
                    profiler.GpuProfilingEndMemoryOperation(sid, GPUCommandTypes.MemoryTransferDeviceToHost, DeviceStreamId.MemoryMgtStream, GetDeviceId(cpuDevMemPool.PrimaryDevice),
                        GetDeviceId(gpuDevMemPools[lastGpu % numGPUs].PrimaryDevice), 0, 0, "global_sched",
                        pinnable.Select(p => new DependencyInfo(p.GetOid(), rwMode)).ToArray());

                return lastGpu;
            }
            return 0;
        }

        private static int GetDeviceId(IComputationDevice device)
        {
            // Shifts ids down by one and clamps at zero: 2 gives 1, while 0 and 1 both give 0.
            return Math.Max(0, device.DeviceContext.deviceId - 1); // Cpu device id is 0
        }

        /// <summary>
        /// Prints statistics from static counters shared by all instances, then disposes any
        /// commands left in the queue without launching them.
        /// </summary>
        public void Dispose()
        {;
            Console.WriteLine($"IssueAll called {issueAllCnt} times, gap fill success rate: {(double)gapFillCount / Math.Max(1, totalGapCount)* 100.0:0.0}% (total {totalGapCount})"); 

            if (queue.Count > 0)
            {
                Console.WriteLine($"{queue.Count} commands still in queue");
                foreach (var item in queue)
                {
                    item.Dispose();
                }
                queue.Clear();
            }
        }

        /// <summary>
        /// Wraps the call in a command and queues it through Add, so it runs at the next flush or
        /// at once while issuing.
        /// </summary>
        void IGlobalSchedulingQueue.Schedule(IComputationEngine engine, QValue[] args, ReadWriteModes[] rwModes, Func<QValue> @delegate)
        {
            this.Add(new ReorderableCommand((ComputationEngine)engine, args, rwModes, @delegate));
        }

        QValue IGlobalSchedulingQueue.LaunchImmediately(IComputationEngine engine, QValue[] args, ReadWriteModes[] rwModes, Func<QValue> @delegate)
        {
            // Bypasses the queue: launches at once and disposes the command after returning its
            // result.
            using (var cmd = new ReorderableCommand((ComputationEngine)engine, args, rwModes, @delegate))
                return cmd.Launch(true);
        }
    }
}
