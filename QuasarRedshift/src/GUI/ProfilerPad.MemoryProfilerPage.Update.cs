/*
 * Rebuilds the memory profiler page from a profiler's CPU and GPU event timelines. Profiler_Update
 * replays both timelines to build running memory-usage curves, allocation lifetimes and a hotspot
 * list grouped by source location. It then finds the moment of peak GPU usage and calls
 * JumpToTimestamp. JumpToTimestamp rebuilds the set of live GPU allocations at a time, using the
 * snapshots array as a cache of allocation tables at evenly spaced event indices. Partition then
 * lays those allocations out as a treemap in the rectangles list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Gtk;
using Gdk;
using Cairo;
using Mono.TextEditor;

using OpenTK.Graphics.ES11;

using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Profiler;
using Quasar.Spectroscope;
using Quasar.Runtime.GUI;

namespace Quasar.Redshift.GUI
{
    public sealed partial class ProfilerPad: IDockPad
    {
        partial class MemoryProfilerPage: ProfilerPage
        {
            /// <summary>
            /// Rebuilds every derived value from the given profiler on each call, so nothing from
            /// an earlier profiler survives except the snapshot cache used by JumpToTimestamp.
            /// </summary>
            protected override void Profiler_Update (ExtendedProfiler profiler)
            {
                this.profiler = profiler;

                // Both curves get one point per allocation event, so they must be emptied before
                // the replay appends new points.
                cpuMemUsage.Clear ();
                gpuMemUsage.Clear ();

                // Lifetime maps are keyed by event index. The alloc-index maps go from an address
                // to the event index of the allocation still live there.
                var gpuLifetime = new Dictionary<long, long> ();
                var cpuLifetime = new Dictionary<long, long> ();
                var gpuAllocIndex = new Dictionary<long, int> ();
                var cpuAllocIndex = new Dictionary<long, int> ();

                var hotspots = new List<HotspotNode> ();
                long cpuMemUsed = 0;
                long maxMem = 0;
                int cpuEventIndex = 0;
                foreach (var evt in profiler.CpuTimelineData) {
                    if (ExtendedProfiler.IsMemoryAllocation (evt)) {
                        cpuMemUsed += evt.memTransferBytes;
                        maxMem = Math.Max (maxMem, cpuMemUsed);
                        cpuMemUsage.Add (new TimelinePoint (evt.timeStamp, cpuMemUsed));
                        // Storing the negated allocation time and later adding the free time
                        // leaves free minus alloc: an allocation at 100 freed at 350 ends as 250.
                        // An allocation never freed keeps a negative value, which also feeds the
                        // hotspot averages.
                        cpuLifetime [cpuEventIndex] = -evt.timeStamp;
                        // A second allocation at the same address before a free replaces this
                        // mapping, so the earlier allocation keeps its negative value.
                        cpuAllocIndex [evt.address] = cpuEventIndex;
                    } else if (ExtendedProfiler.IsMemoryFree (evt)) {
                        cpuMemUsed -= evt.memTransferBytes;
                        int allocIndex;
                        // A free with no recorded allocation still lowers the running total but
                        // touches no lifetime. Removing the address means a repeated free changes
                        // no lifetime.
                        if (cpuAllocIndex.TryGetValue (evt.address, out allocIndex)) {
                            cpuLifetime [allocIndex] += evt.timeStamp;
                            cpuAllocIndex.Remove (evt.address);
                        }
                    }
                    ++cpuEventIndex;
                }

                // The running total restarts at zero for the GPU curve, but maxMem is not reset,
                // so it ends as the larger of the CPU and GPU peaks, not their sum.
                cpuMemUsed = 0;
                int gpuEventIndex = 0;
                foreach (var evt in profiler.GpuTimelineData) {
                    if (ExtendedProfiler.IsMemoryAllocation (evt)) {
                        cpuMemUsed += evt.memTransferBytes;
                        maxMem = Math.Max (maxMem, cpuMemUsed);
                        gpuMemUsage.Add (new TimelinePoint (evt.timeStamp, cpuMemUsed));
                        gpuLifetime [gpuEventIndex] = -evt.timeStamp;
                        gpuAllocIndex [evt.address] = gpuEventIndex;
                    } else if (ExtendedProfiler.IsMemoryFree (evt)) {
                        cpuMemUsed -= evt.memTransferBytes;
                        int allocIndex;
                        if (gpuAllocIndex.TryGetValue (evt.address, out allocIndex)) {
                            gpuLifetime [allocIndex] += evt.timeStamp;
                            gpuAllocIndex.Remove (evt.address);
                        }
                    }
                    ++gpuEventIndex;
                }

                // Allocations whose host event id lies inside TimelineData are joined to that host
                // event, and GPU and CPU ones are grouped together by module name, line number and
                // ip. Each group becomes one node with summed bytes, a count, a mean lifetime
                // scaled by 0.0001 and the concatenated GPU dependency oids; CPU entries add none.
                // Nodes are sorted by memAllocated, largest first. The idx is captured before
                // filtering, so it matches the event index used as the lifetime key.
                hotspots.AddRange (profiler.GpuTimelineData
                    .Select ((evt, idx) => new { evt, idx })
                    .Where (e => ExtendedProfiler.IsMemoryAllocation (e.evt) && e.evt.hostEventId < profiler.TimelineData.Count)
                    .Select (e => new { e.evt, e.idx, hostEvent = profiler.TimelineData [e.evt.hostEventId] })
                    .Select (a => new { a.evt.memTransferBytes, moduleName = a.hostEvent.program.module_name, program = a.hostEvent.program, oid = a.evt.dependencies?.Map (d => d.oid) ?? new int[0], Key = Tuple.Create (a.hostEvent.program.module_name, a.hostEvent.lineNumber, a.hostEvent.ip), lifetime = gpuLifetime [a.idx] })
                    .Concat (profiler.CpuTimelineData
                        .Select ((evt, idx) => new { evt, idx })
                        .Where (e => ExtendedProfiler.IsMemoryAllocation (e.evt) && e.evt.hostEventId < profiler.TimelineData.Count)
                        .Select (e => new { e.evt, e.idx, hostEvent = profiler.TimelineData [e.evt.hostEventId] })
                        .Select (a => new { a.evt.memTransferBytes, moduleName = a.hostEvent.program.module_name, program = a.hostEvent.program, oid = new int[0], Key = Tuple.Create (a.hostEvent.program.module_name, a.hostEvent.lineNumber, a.hostEvent.ip), lifetime = cpuLifetime [a.idx] }))
                    .GroupBy (e => e.Key, e => e)
                    .Select (f => new { f, g = new HotspotNode (Gtk.Stock.Dnd, 0, f.Sum (x => x.memTransferBytes), f.Count (), "GPU", f.Average (x => x.lifetime) * 0.0001, f.Key.Item1, f.Key.Item2, f.Key.Item3, ConcatArrays(f.Select (x => x.oid)), string.Empty) })
                    .OrderByDescending (a => a.g.memAllocated)
                    .Select (a => a.g));

                maxMemUsage = maxMem;
                // The time axis ends at whichever timeline's last event is later.
                maxTime = Math.Max (profiler.GpuTimelineData.LastOrDefault ().timeStamp, profiler.CpuTimelineData.LastOrDefault ().timeStamp);

                // Search for the peak GPU memory usage
                long gpuMemUsed = 0, maxGpuMem = 0;
                // The strict greater-than keeps the first event that reaches the peak. If usage
                // never rises above zero, index 0 stays selected.
                var selectedEvent = 0;
                int index = 0;
                foreach (var evt in profiler.GpuTimelineData) {
                    if (ExtendedProfiler.IsMemoryAllocation (evt)) {
                        gpuMemUsed += evt.memTransferBytes;
                        if (gpuMemUsed > maxGpuMem) {
                            maxGpuMem = gpuMemUsed;
                            selectedEvent = index;
                        }
                    } else if (ExtendedProfiler.IsMemoryFree (evt)) {
                        gpuMemUsed -= evt.memTransferBytes;
                    }
                    ++index;
                }
                if (profiler.GpuTimelineData.Count > 0)
                    selectedTime = profiler.GpuTimelineData [selectedEvent].timeStamp;
                else
                    selectedTime = 0.0;
                JumpToTimestamp (profiler, (long)selectedTime);

                hotspotTree.Clear ();
                int counter = 0;
                // Only the first 32 nodes, the largest by memAllocated, go into the tree. Each is
                // numbered from 1 and given the text of its source line.
                foreach (var hotspot in hotspots.Take(32)) {
                    hotspot.index = ++counter;
                    hotspot.statement = ProfilerPad.GetCodeLineText (profiler.GetProgram (hotspot.moduleName), hotspot.lineNumber, hotspot.ip);
                    hotspotTree.AppendValues (hotspot);
                }
            }

            static int[] ConcatArrays(IEnumerable<int[]> enumerable)
            {
                // Sums the lengths first to size the result once, then copies the arrays in order,
                // so the sequence is enumerated twice.
                var totalLength = enumerable.Sum (el => el.Length);
                var result = new int[totalLength];
                var j = 0;
                foreach (var arr in enumerable)
                    foreach (var el in arr)
                        result [j++] = el;
                return result;
            }

            void JumpToTimestamp (ExtendedProfiler profiler, long selectedTime)
            {
                // With no GPU events there is nothing to lay out, and an empty timeline would also
                // make the interval division below fail.
                if (profiler.GpuTimelineData.Count == 0) {
                    rectangles.Clear ();
                    return;
                }
                var searchKey = new ExtendedProfiler.ProfilerGPUEvent { timeStamp = selectedTime };
                bool exactMatch;
                var nearestIndex = profiler.GpuTimelineData.BinarySearchNearest (searchKey, new ProfilerGPUEventTimeStampComparer (), out exactMatch);

                // Ceiling division spreads event indices over the snapshot slots: 1000 events and
                // 16 slots give an interval of 63, so index 500 maps to slot 7. Slot k caches the
                // live allocations before event k times the interval.
                var timeInterval = (profiler.GpuTimelineData.Count + snapshots.Length - 1) / snapshots.Length;
                var nearestTableIndex = nearestIndex / timeInterval;
                // Walks back to the nearest filled slot. Slot 0 may be empty too, and then replay
                // starts from an empty table at event 0.
                while (nearestTableIndex > 0 && snapshots [nearestTableIndex] == null)
                    nearestTableIndex--;

                Dictionary<long, MemoryAllocInfo> allocationTable;
                if (snapshots [nearestTableIndex] == null)
                    allocationTable = new Dictionary<long, MemoryAllocInfo> ();
                else
                    allocationTable = CopyDictionary (snapshots [nearestTableIndex]);

                for (int i = nearestTableIndex * timeInterval; i < profiler.GpuTimelineData.Count; ++i) {
                    // Empty slots passed on the way are filled with the state before event i is
                    // applied, so later jumps can start there.
                    if (i % timeInterval == 0 && snapshots [i / timeInterval] == null)
                        snapshots [i / timeInterval] = CopyDictionary (allocationTable);
                    var evt = profiler.GpuTimelineData [i];
                    if (ExtendedProfiler.IsMemoryAllocation (evt))
                        allocationTable [evt.address] = new MemoryAllocInfo () {
                            address = evt.address,
                            bytes = evt.memTransferBytes,
                            eventId = i
                        };
                    else if (ExtendedProfiler.IsMemoryFree (evt))
                        allocationTable.Remove (evt.address);

                    // The loop stops after applying the first event at or past the selected time,
                    // so that event is included in the table.
                    if (evt.timeStamp >= selectedTime)
                        break;
                }

                // Allocations keep the table's enumeration order and are not sorted. The prefix
                // sums let Partition get the byte total of any range in constant time.
                var allocationsBySize = new List<MemoryAllocInfo> (allocationTable.Values);
                var sizeCumulativeSum = allocationsBySize.Select (allocation => allocation.bytes).CumulativeSum ().ToArray ();
                var rootRectangle = new Rectangle (0.0, 0.0, 1.0, 1.0, 0);
                rectangles.Clear ();
                // For an empty table, last is -1, which Partition treats as nothing to draw.
                Partition (allocationsBySize, sizeCumulativeSum, 0, allocationsBySize.Count - 1, 0, rootRectangle);
            }

            static Dictionary<long, MemoryAllocInfo> CopyDictionary (Dictionary<long, MemoryAllocInfo> allocationTable)
            {
                return allocationTable.ToDictionary (item => item.Key, item => item.Value);
            }

            /// <summary>
            /// Recursively splits rect into a treemap where each allocation in list[first..last]
            /// gets area in proportion to its bytes. The cut direction alternates: 0 divides along
            /// X, anything else along Y.
            /// </summary>
            void Partition (List<MemoryAllocInfo> list, long[] cumsum, int first, int last, int splittingDirection, Rectangle rect)
            {
                if (last < 0)
                    return;
                // A single item becomes a leaf carrying its allocation info.
                if (first >= last) {
                    rect.memAllocInfo = list [first];
                    rectangles.Add (rect);
                    return;
                }

                // Subtracting the prefix sum before first gives the byte total of first..last.
                var range = cumsum [last] - (first > 0 ? cumsum [first - 1] : 0L);
                var halfRange = range / 2;
                var consumedRange = 0L;
                var i = first;
                // Stopping at last keeps at least one item on the second side. The first item is
                // always taken, which keeps the first side non-empty.
                while (i < last && (i == first || consumedRange < halfRange)) {
                    // Example: bytes 50, 30 and 20 give a range of 100 and a half of 50. The loop
                    // takes 50 and stops with i at 1, so the first side gets half the width and 30
                    // and 20 share the rest, cut along Y next.
                    consumedRange += list [i].bytes;
                    ++i;
                }

                Rectangle firstHalfRect, secondHalfRect;
                if (splittingDirection == 0) {
                    // The last constructor argument is the index of the first item on that side;
                    // the boundary sits at the consumed share of the span.
                    firstHalfRect = new Rectangle (rect.Xmin, rect.Ymin, rect.Xmin + (rect.Xmax - rect.Xmin) * consumedRange / range, rect.Ymax, first);
                    secondHalfRect = new Rectangle (firstHalfRect.Xmax, rect.Ymin, rect.Xmax, rect.Ymax, i);
                } else {
                    firstHalfRect = new Rectangle (rect.Xmin, rect.Ymin, rect.Xmax, rect.Ymin + (rect.Ymax - rect.Ymin) * consumedRange / range, first);
                    secondHalfRect = new Rectangle (rect.Xmin, firstHalfRect.Ymax, rect.Xmax, rect.Ymax, i);
                }

                // Each half recurses with the opposite direction, covering first..i-1 and i..last
                // with no gap or overlap.
                Partition (list, cumsum, first, i - 1, 1 - splittingDirection, firstHalfRect);
                Partition (list, cumsum, i, last, 1 - splittingDirection, secondHalfRect);
            }
        }
    }
}
