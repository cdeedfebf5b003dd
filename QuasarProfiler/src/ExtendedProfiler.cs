/*
 * Records timed host, GPU and CPU events while programs run and, on Close, rolls them into
 * per-line program statistics and kernel details. Each Start method appends an entry and returns
 * its list index as the id, and the matching End method rebuilds that entry with its duration and
 * details. GPU and CPU events store timelineData_id as their host event id. Close uses that id to
 * credit GPU time, occupancy and transfer totals to the host event, then pushes those totals up to
 * enclosing host events. The GPU and CPU lists are locked on the lists themselves, while the host
 * list is not locked. Predicates classify events as transfers, allocations or synchronizations,
 * and the Hyperion variants look up device platforms through device ids packed into each event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Quasar;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Hardware;

using GASS.CUDA;

namespace Quasar.Profiler
{
    public partial class ExtendedProfiler : ProfilerBase, IDisposable, IHyperionProfiler, Quasar.Remoting.ITransferable
    {
        /// <summary>
        /// Builds empty event stores, starts the event timer and attaches to the engine when one is
        /// given, records device limits, and may start a resource monitor. With a null engine
        /// eventTimer stays unset, so every timing method needs a non-null engine.
        /// </summary>
        public ExtendedProfiler(IComputationEngine computationEngine)
        {
            this.computationEngine = computationEngine;

            data = new Dictionary<CompiledProgram, ProgramProfileInformation>();
            timelineData = new List<ProfilerHostEvent>();

            gpuTimelineData = new List<ProfilerGPUEvent>();
            cpuTimelineData = new List<ProfilerCPUEvent>();
            kernelFunctions = new Dictionary<KernelFunctionName, ProfilerKernelFunctionInfo>();

            deviceMetricMeasurements = new List<DeviceMetricMeasurement>();
            deviceMetricData = new List<DeviceMetricMeter>();

            hostEventIdStack = new Stack<int>();

            if (computationEngine != null)
            {
                // The clock is started before the engine is given this profiler, so the timer is
                // already running when the engine can report events.
                eventTimer = CreateEventTimer();
                eventTimer.StartClock();
            }

            if (computationEngine != null)
                computationEngine.AttachProfiler(this);

            // A null engine is not a CuEngine, so it takes the CPU branch. For a CuEngine the
            // limits come from the global CuMgr.Engine, not from the passed engine.
            isCUDA = computationEngine is Quasar.Computations.CUDA.CuEngine;
            if (isCUDA)
            {
                var deviceInfo = new CUDADeviceInformation();
                var engine = Quasar.Computations.CUDA.CuMgr.Engine;
                deviceInfo.totalMemory = engine.TotalMemory;
                deviceInfo.maxRegistersPerBlock = engine.MaxRegistersPerBlock;
                deviceInfo.maxSharedMemoryPerBlock = engine.MaxSharedMemoryPerBlock;
                deviceInfo.maxSharedMemoryPerStreamingProcessor = engine.MaxSharedMemoryPerStreamingProcessor;
                deviceInfo.maxThreadsPerBlock = engine.MaxThreadsPerBlock;
                deviceInfo.maxWarpsPerStreamingProcessor = engine.MaxWarpsPerStreamingProcessor;
                deviceInfo.numStreamingProcessors = engine.NumStreamingProcessors;
                deviceInfo.maxBlocksPerStreamingProcessor = engine.MaxBlocksPerStreamingProcessor;
                deviceInfo.warpSize = engine.WarpSize;
                deviceInfo.maxConstMemory = engine.MaxConstantMemory;

                this.deviceInfo = deviceInfo;
            }
            else
                deviceInfo = new CPUDeviceInformation();

            if (computationEngine != null)
                deviceInfo.deviceName = computationEngine.Name;
            // Preallocates the lists so early recording does not reallocate; they still grow past
            // these sizes.
            timelineData.Capacity = 65536;
            gpuTimelineData.Capacity = 4096;
            cpuTimelineData.Capacity = 4096;

            // Ticks refreshes its cached value only when it is called from this thread, the one
            // that built the profiler.
            profilingThread = Thread.CurrentThread;


            // enable resource monitoring
            if (computationEngine != null && computationEngine.RuntimeSettings.DeviceMetricProfiling && !string.IsNullOrEmpty(computationEngine.RuntimeSettings.DeviceMetrics))
            {
                // Names are split on ';' or ',' and kept only if they match a ResourceCategory
                // name exactly. Enum.IsDefined is case-sensitive and nothing trims the names, so
                // an entry with a space after the comma is dropped, and unknown names are dropped
                // silently.
                var metricCategories = computationEngine.RuntimeSettings.DeviceMetrics
                    .Split(';', ',').Where(m => Enum.IsDefined(typeof(ResourceCategory), m))
                    .Select(m => (ResourceCategory) Enum.Parse(typeof(ResourceCategory), m));

                // The monitor writes into the shared measurement and meter lists and uses Ticks as
                // its clock, so its samples sit on the same timeline as the events. If it calls
                // Ticks from another thread, it gets the value last cached by the profiling
                // thread.
                resourceMonitorProfiler = new ResourceMonitorProfiler(
                    deviceMetricMeasurements, 
                    deviceMetricData, 
                    Ticks, // uses the event timer to calc relative tick values
                    new HashSet<ResourceCategory>(metricCategories),
                    50);

                resourceMonitorProfiler.Start();                
            }
        }



        /// <summary>
        /// When concurrent kernel execution is off, the engine supplies the timer; when it is on, a
        /// plain QEventTimer is used. Subclasses can override this choice.
        /// </summary>
        protected virtual QEventTimer CreateEventTimer()
        {
            if (!computationEngine.RuntimeSettings.EnableConcurrentKernelExecution)
                return computationEngine.CreateEventTimer();
            else
                return new QEventTimer();
        }

        /// <summary>
        /// The id is the entry's index in timelineData. It stays pushed on the host id stack until
        /// ProfilingEnd pops it.
        /// </summary>
        public override void ProfilingStart(out int id)
        {
            if (isCUDA)
            {
                // On CUDA, the engine's completed events are polled before the new host timestamp
                // is taken.
                Quasar.Computations.CUDA.CuCommand.PollCompletedEvents(computationEngine as Quasar.Computations.CUDA.CuEngine);
            }
            id = timelineData.Count;
            PushHostEventId(id);
            timelineData.Add(new ProfilerHostEvent() { timeStamp = eventTimer.GetElapsedTicks() });
        }

        /// <summary>
        /// Finds the start time by id, so the id must be one returned by ProfilingStart. The entry
        /// is rebuilt with only timing, program, line and ip, so the GPU and transfer fields stay
        /// at their defaults until Close fills them.
        /// </summary>
        public override void ProfilingEnd(int id, Quasar.Compiler.CompiledProgram program, short lineNumber, int ip)
        {
            var startTime = timelineData[id].timeStamp;
            var endTime = eventTimer.GetElapsedTicks();
            var timeElapsed = endTime - startTime;

            timelineData[id] = new ProfilerHostEvent()
            {
                timeStamp = startTime,
                duration = timeElapsed,
                program = program,
                lineNumber = lineNumber,
                ip = ip
            };

            // The pop removes the top id whatever the id argument is, so End calls must come in
            // the reverse order of their Start calls to keep the stack matched.
            PopHostEventId();
        }

        /// <summary>
        /// Stores the current host event id and the start time. The returned index is what the End
        /// and SetEventTimes calls use, and the lock keeps reading Count and appending together
        /// when several threads start events.
        /// </summary>
        public override void GpuProfilingStart(out int id)
        {
            lock (gpuTimelineData)
            {
                id = gpuTimelineData.Count;
                gpuTimelineData.Add(new ProfilerGPUEvent() { hostEventId = timelineData_id, timeStamp = eventTimer.GetElapsedTicks() });
            }
        }

        


        /// <summary>
        /// Replaces the pending entry with the finished kernel launch. nThreads is the product of
        /// launchDims entries 3, 4 and 5, so launchDims needs at least six entries. threeDims is
        /// not stored.
        /// </summary>
        public override void GpuProfilingEndKernelLaunch(int id, GPUCommandTypes commandType, DeviceStreamId streamId, int sharedMemBytes, int[] launchDims, bool threeDims, float occupancy, string moduleName, string kernelName, DependencyInfo[] dependencies)
        {
            lock(gpuTimelineData)
            {
                var startTime = gpuTimelineData[id].timeStamp;
                var endTime = eventTimer.GetElapsedTicks();
                var timeElapsed = endTime - startTime;

                // For example, launchDims entries 3 to 5 of 8, 8 and 4 give nThreads 256;
                // hostEventId is carried over from the start entry.
                gpuTimelineData[id] = new ProfilerGPUEvent() { 
                    hostEventId = gpuTimelineData[id].hostEventId, 
                    timeStamp = startTime, 
                    duration = timeElapsed, 
                    commandType = commandType, 
                    streamId = streamId,
                    sharedMemBytes = sharedMemBytes,
                    nThreads = launchDims[3] * launchDims[4] * launchDims[5],
                    occupancy = occupancy,
                    moduleName = moduleName,
                    kernelName = kernelName,
                    launchDims = launchDims,
                    dependencies = dependencies
                };
            }
        }

        /// <summary>
        /// A memory operation counts as one thread at occupancy 100 with no module name. The
        /// operation name goes into kernelName, where the allocation and free checks later match it
        /// by prefix.
        /// </summary>
        public override void GpuProfilingEndMemoryOperation(int id, GPUCommandTypes commandType, DeviceStreamId streamId, long memTransferBytes, long address, string operationName, DependencyInfo[] dependencies)
        {
            lock (gpuTimelineData)
            {
                var startTime = gpuTimelineData[id].timeStamp;
                var endTime = eventTimer.GetElapsedTicks();
                var timeElapsed = endTime - startTime;

                gpuTimelineData[id] = new ProfilerGPUEvent()
                {
                    hostEventId = gpuTimelineData[id].hostEventId,
                    timeStamp = startTime,
                    duration = timeElapsed,
                    commandType = commandType,
                    streamId = streamId,
                    nThreads = 1,
                    memTransferBytes = memTransferBytes,
                    occupancy = 100.0f,
                    address = address,
                    moduleName = string.Empty,
                    kernelName = operationName,
                    dependencies = dependencies
                };
            }
        }

        /// <summary>
        /// A synchronization is filed under the target stream, and both stream ids are packed into
        /// memTransferBytes as from &lt;&lt; 16 | to. From 2 and to 5 give 131077. No dependencies
        /// are kept.
        /// </summary>
        public override void GpuProfilingEndSynchronization(int id, GPUCommandTypes commandType, DeviceStreamId streamIdFrom, DeviceStreamId streamIdTo, string operationName)
        {
            lock (gpuTimelineData)
            {
                var startTime = gpuTimelineData[id].timeStamp;
                var endTime = eventTimer.GetElapsedTicks();
                var timeElapsed = endTime - startTime;

                gpuTimelineData[id] = new ProfilerGPUEvent()
                {
                    hostEventId = gpuTimelineData[id].hostEventId,
                    timeStamp = startTime,
                    duration = timeElapsed,
                    commandType = commandType,
                    streamId = streamIdTo,
                    memTransferBytes = ((int)streamIdFrom << 16) | (int)streamIdTo,
                    occupancy = 100.0f,
                    moduleName = string.Empty,
                    kernelName = operationName
                };
            }
        }

        /// <summary>
        /// Overwrites the start time and duration with the times the caller supplies and copies
        /// every other listed field. Any field added to ProfilerGPUEvent but not listed here is
        /// reset to its default.
        /// </summary>
        public override void GpuProfilingSetEventTimes(int id, long startTime, long endTime)
        {
            lock (gpuTimelineData)
            {
                var e = gpuTimelineData[id];

                gpuTimelineData[id] = new ProfilerGPUEvent()
                {
                    address = e.address,
                    commandType = e.commandType,
                    hostEventId = e.hostEventId,
                    timeStamp = startTime,
                    duration = endTime - startTime,
                    kernelName = e.kernelName,
                    launchDims = e.launchDims,
                    memTransferBytes = e.memTransferBytes,
                    moduleName = e.moduleName,
                    nThreads = e.nThreads,
                    occupancy = e.occupancy,
                    sharedMemBytes = e.sharedMemBytes,
                    streamId = e.streamId,
                    dependencies = e.dependencies,
                    deviceIdData = e.deviceIdData
                };
            }
        }

        /// <summary>
        /// Returns the stored start time and start plus duration. An id at or past the end of the
        /// list gives zeros instead of throwing. This read does not take the list lock.
        /// </summary>
        public override void GpuProfilingGetEventTimes(int id, out long startTime, out long endTime)
        {
            if (id >= gpuTimelineData.Count)
            {
                endTime = startTime = 0;
                return;
            }

            var evt = gpuTimelineData[id];
            startTime = evt.timeStamp;
            endTime = startTime+evt.duration;
        }


        /// <summary>
        /// Same pattern as GpuProfilingStart, on the CPU list with its own lock.
        /// </summary>
        public override void CpuProfilingStart(out int id)
        {
            lock (cpuTimelineData)
            {
                id = cpuTimelineData.Count;
                cpuTimelineData.Add(new ProfilerCPUEvent() { hostEventId = timelineData_id, timeStamp = eventTimer.GetElapsedTicks() });
            }
        }

        public override void GpuProfilingBeginKernelLaunch(int id, string name, string declaringModule, int[] launchDims, int sharedMemBytes, bool threeDims)
        {
        }


        /// <summary>
        /// Like the GPU kernel end, except that the caller passes nThreads directly and no
        /// occupancy or stream is recorded.
        /// </summary>
        public override void CpuProfilingEndKernelLaunch(int id, CPUCommandTypes commandType, int nThreads, int[] launchDims, string moduleName, string kernelName) 
        {
            lock(cpuTimelineData)
            {
                var startTime = cpuTimelineData[id].timeStamp;
                var endTime = eventTimer.GetElapsedTicks();
                var timeElapsed = endTime - startTime;

                cpuTimelineData[id] = new ProfilerCPUEvent()
                {
                    hostEventId = cpuTimelineData[id].hostEventId,
                    timeStamp = startTime, 
                    duration = timeElapsed, 
                    commandType = commandType,
                    nThreads = nThreads,
                    launchDims = launchDims,
                    moduleName = moduleName,
                    kernelName = kernelName
                };
            }
        }

        /// <summary>
        /// The native address is stored as a long through ToInt64.
        /// </summary>
        public override void CpuProfilingEndMemoryOperation(int id, CPUCommandTypes commandType, long memTransferBytes, IntPtr address, string transferName)
        {
            lock(cpuTimelineData)
            {
                var startTime = cpuTimelineData[id].timeStamp;
                var endTime = eventTimer.GetElapsedTicks();
                var timeElapsed = endTime - startTime;

                cpuTimelineData[id] = new ProfilerCPUEvent()
                {
                    hostEventId = cpuTimelineData[id].hostEventId,
                    timeStamp = startTime,
                    duration = timeElapsed,
                    commandType = commandType,
                    memTransferBytes = memTransferBytes,
                    nThreads = 1,
                    address = address.ToInt64(),
                    moduleName = string.Empty,
                    kernelName = transferName
                };
            }
        }

        /// <summary>
        /// A call operation counts as one thread; the module and function names go into the module
        /// and kernel name fields.
        /// </summary>
        public override void CpuProfilingEndCallOperation(int id, CPUCommandTypes commandType, string moduleName, string functionName)
        {
            lock (cpuTimelineData)
            {
                var startTime = cpuTimelineData[id].timeStamp;
                var endTime = eventTimer.GetElapsedTicks();
                var timeElapsed = endTime - startTime;

                cpuTimelineData[id] = new ProfilerCPUEvent()
                {
                    hostEventId = cpuTimelineData[id].hostEventId,
                    timeStamp = startTime,
                    duration = timeElapsed,
                    commandType = commandType,
                    nThreads = 1,
                    moduleName = moduleName,
                    kernelName = functionName
                };
            }
        }

        /// <summary>
        /// Reports line-level, device-level and memory profiling only; every other capability
        /// returns false.
        /// </summary>
        public override bool QueryCaps(ProfilerCapabilities caps)
        {
            return
                caps == ProfilerCapabilities.LinenumberLevelProfiling ||
                caps == ProfilerCapabilities.DeviceLevelProfiling ||
                caps == ProfilerCapabilities.MemoryProfiling;
        }

        /// <summary>
        /// Only the profiling thread reads the timer. Other threads get the value cached by that
        /// thread's last call.
        /// </summary>
        public override long Ticks()
        {
            if(System.Threading.Thread.CurrentThread==profilingThread)
                curTicks = eventTimer.GetElapsedTicks();
            return curTicks;
        }
        
        /// <summary>
        /// Finishes the profile. It disposes the monitor, folds GPU events into their host events
        /// and pushes totals up through nested host events. It then builds per-line program
        /// statistics, waits for the engine and collects kernel attributes. closed is set only
        /// after the last step.
        /// </summary>
        public override void Close()
        {
            if (closed)
                return;

            int j = 0;


            // close resource monitor profiler
            if (resourceMonitorProfiler != null)
            {
                // The monitor is disposed and the field cleared, so a repeat call skips this step.
                resourceMonitorProfiler.Dispose();
            }
            resourceMonitorProfiler = null;

            //
            // Update host event list with GPU event data
            // 
            Func<ProfilerGPUEvent, bool> isCPU2GPUTransfer = x => isHyperionProfile ? IsHyperionCPU2GPUTransfer(x) : IsCPU2GPUTransfer(x);
            Func<ProfilerGPUEvent, bool> isGPU2CPUTransfer = x => isHyperionProfile ? IsHyperionGPU2CPUTransfer(x) : IsGPU2CPUTransfer(x);
            Func<ProfilerGPUEvent, bool> isGPU2GPUTransfer = x => isHyperionProfile ? IsHyperionGPU2GPUTransfer(x) : IsGPU2GPUTransfer(x);
            Func<ProfilerGPUEvent, bool> isPeer2PeerTransfer = x => isHyperionProfile ? IsHyperionPeer2PeerTransfer(x) : false;


            // Each GPU event adds its duration to its host event's gpuTime, lowers the min
            // occupancy and raises the max, and adds bytes and scaled time to each transfer
            // category it matches. The Hyperion device-aware tests are used when isHyperionProfile
            // is set. Without it, peer-to-peer is never counted. Times are scaled by 1e-4, as are
            // the per-line totals below.
            foreach (var evt in gpuTimelineData)
            {
                // GPU events whose host id lies past the end of the host list are skipped.
                if (evt.hostEventId>=timelineData.Count) 
                    continue;

                var hostEvt = timelineData[evt.hostEventId];
                // The host entry is rebuilt field by field. A field added to ProfilerHostEvent
                // must be copied here and in the nesting merge below, or it is reset.
                timelineData[evt.hostEventId] = new ProfilerHostEvent() { 
                    duration = hostEvt.duration, 
                    lineNumber = hostEvt.lineNumber, 
                    program = hostEvt.program, 
                    timeStamp = hostEvt.timeStamp,
                    gpuTime = hostEvt.gpuTime + evt.duration,

                    occupancy = AccumOccupancy(hostEvt.occupancy, evt.occupancy, Accumulator.Min),
                    maxOccupancy = AccumOccupancy(hostEvt.maxOccupancy, evt.occupancy, Accumulator.Max),
                    ip = hostEvt.ip,

                    transferBytesCPU2GPU = hostEvt.transferBytesCPU2GPU + (isCPU2GPUTransfer(evt) ? evt.memTransferBytes : 0L),
                    transferBytesGPU2CPU = hostEvt.transferBytesGPU2CPU + (isGPU2CPUTransfer(evt) ? evt.memTransferBytes : 0L),
                    transferBytesGPU2GPU = hostEvt.transferBytesGPU2GPU + (isGPU2GPUTransfer(evt) ? evt.memTransferBytes : 0L),
                    transferBytesPeer2Peer = hostEvt.transferBytesPeer2Peer + (isPeer2PeerTransfer(evt) ? evt.memTransferBytes : 0L),
                    transferTimeCPU2GPU = hostEvt.transferTimeCPU2GPU + (isCPU2GPUTransfer(evt) ? evt.duration*1e-4 : 0.0),
                    transferTimeGPU2CPU = hostEvt.transferTimeGPU2CPU + (isGPU2CPUTransfer(evt) ? evt.duration*1e-4 : 0.0),
                    transferTimeGPU2GPU = hostEvt.transferTimeGPU2GPU + (isGPU2GPUTransfer(evt) ? evt.duration*1e-4 : 0.0),
                    transferTimePeer2Peer = hostEvt.transferTimePeer2Peer + (isPeer2PeerTransfer(evt) ? evt.duration*1e-4 : 0.0),
                };

            }

            // Determine nested host events and propagate GPU statistics upwards

            var evtParents = new List<long>();      // time when parent event ends
            // For each slot, evtParents holds the end time of an open host event, or -1 for a free
            // slot, and evtParentsHostEvent holds that event's index. A new event takes the first
            // free slot, or a new slot if none is free.
            var evtParentsHostEvent = new List<int>();  // parent index in timeline data

            // Host events are visited in the order ProfilingStart appended them. The loop keeps
            // running past the last event while any slot is open, so every open event is still
            // closed and merged.
            for (int i = 0; i < timelineData.Count || evtParents.Exists(m => m >= 0); i++)
            {
                // Past the last event, the open slots are closed one at a time, last slot first.
                bool flush = i >= timelineData.Count;
                var s = flush ? new ProfilerHostEvent() : timelineData[i];
                int nestedIndex = -1;
                // In flush mode only the highest open slot closes on each pass, so inner events
                // merge before outer ones. With A, B and C open in slots 0, 1 and 2, C merges into
                // B, then B, now holding C, merges into A, then A closes with no parent.
                int lastOpen = flush ? evtParents.FindLastIndex(m => m >= 0) : -1;
                
                for (int j2 = 0; j2 < evtParents.Count; j2++)
                {
                        
                    // Trace: A opens at 0 and ends at 100 in slot 0, and B opens at 10 and ends at
                    // 30 in slot 1. When C starts at 50, slot 0 is still open, so nestedIndex
                    // becomes 0. Slot 1's end of 30 is at most 50, so slot 1 closes and B's totals
                    // go to A, and C reuses slot 1. An end equal to the next start counts as
                    // closed.
                    if (flush ? j2 == lastOpen : evtParents[j2] <= s.timeStamp)        // non-nested access reached
                    {
                           
                        evtParents[j2] = -1;
                
                        // nestedIndex is the last slot before j2 found still open on this pass, so
                        // a closing slot adds to that slot, not to slots closed earlier on the
                        // same pass. Only gpuTime and the transfer totals are summed; the parent
                        // keeps its own occupancy and duration.
                        if (nestedIndex >= 0)   // evtParents[j2] has ended
                        {
                            var evtParent = timelineData[evtParentsHostEvent[nestedIndex]];
                            var nestedParent = timelineData[evtParentsHostEvent[j2]];

                            timelineData[evtParentsHostEvent[nestedIndex]] = new ProfilerHostEvent()
                            {
                                duration = evtParent.duration,
                                lineNumber = evtParent.lineNumber,
                                program = evtParent.program,
                                timeStamp = evtParent.timeStamp,
                                gpuTime = evtParent.gpuTime + nestedParent.gpuTime,

                                occupancy = evtParent.occupancy,
                                maxOccupancy = evtParent.maxOccupancy,
                                ip = evtParent.ip,

                                transferBytesCPU2GPU = evtParent.transferBytesCPU2GPU + nestedParent.transferBytesCPU2GPU,
                                transferBytesGPU2CPU = evtParent.transferBytesGPU2CPU + nestedParent.transferBytesGPU2CPU,
                                transferBytesGPU2GPU = evtParent.transferBytesGPU2GPU + nestedParent.transferBytesGPU2GPU,
                                transferBytesPeer2Peer = evtParent.transferBytesPeer2Peer + nestedParent.transferBytesPeer2Peer,
                                transferTimeCPU2GPU = evtParent.transferTimeCPU2GPU + nestedParent.transferTimeCPU2GPU,
                                transferTimeGPU2CPU = evtParent.transferTimeGPU2CPU + nestedParent.transferTimeGPU2CPU,
                                transferTimeGPU2GPU = evtParent.transferTimeGPU2GPU + nestedParent.transferTimeGPU2GPU,
                                transferTimePeer2Peer = evtParent.transferTimePeer2Peer + nestedParent.transferTimePeer2Peer                                
                            };
                        }
                           
                    }
                    else if (evtParents[j2] >= 0)
                    {
                        nestedIndex = j2;
                    }                                                                            
                }

                // find empty slot and insert  
                if (flush)
                    continue;
                var availableIndex = evtParents.FindIndex(m => m < 0);
                if (availableIndex < 0)
                {
                    availableIndex = evtParents.Count;
                    evtParents.Add(-1);
                    evtParentsHostEvent.Add(-1);
                }

                // The stored end time is timeStamp plus duration, in the same ticks as the
                // timestamps compared above.
                evtParents[availableIndex] = s.timeStamp + s.duration;  
                evtParentsHostEvent[availableIndex] = i;

            }
            



            //
            //  Assembly profile information
            //            
            foreach (var evt in timelineData)
            {

                // Per-program arrays are indexed by line number and are created the first time a
                // program appears. Parents already hold their nested events' GPU and transfer
                // totals, so a line's GPU time includes that of events nested inside it.
                ProgramProfileInformation profiledata;
                if (!data.TryGetValue(evt.program, out profiledata))
                {
                    profiledata = new ProgramProfileInformation(evt.program);
                    data[evt.program] = profiledata;
                }
                    

                profiledata.timeElapsedCPU[evt.lineNumber] += evt.duration * 1e-4;
                profiledata.timeElapsedGPU[evt.lineNumber] += evt.gpuTime * 1e-4;
                // gpuCalls counts host events that got any GPU time, including time merged in from
                // nested events.
                profiledata.gpuCalls[evt.lineNumber] += evt.gpuTime > 0?1u:0u;
                // An occupancy of 0 means no value, so the first nonzero occupancy passes through
                // unchanged.
                profiledata.minOccupancy[evt.lineNumber] = AccumOccupancy(evt.occupancy, profiledata.minOccupancy[evt.lineNumber], Accumulator.Min);
                profiledata.maxOccupancy[evt.lineNumber] = AccumOccupancy(evt.occupancy, profiledata.maxOccupancy[evt.lineNumber], Accumulator.Max);
                profiledata.transferBytesCPU2GPU[evt.lineNumber] += evt.transferBytesCPU2GPU;
                profiledata.transferBytesGPU2CPU[evt.lineNumber] += evt.transferBytesGPU2CPU;
                profiledata.transferBytesGPU2GPU[evt.lineNumber] += evt.transferBytesGPU2GPU;
                profiledata.transferBytesPeer2Peer[evt.lineNumber] += evt.transferBytesPeer2Peer;

                profiledata.transferTimeCPU2GPU[evt.lineNumber] += evt.transferTimeCPU2GPU;
                profiledata.transferTimeGPU2CPU[evt.lineNumber] += evt.transferTimeGPU2CPU;
                profiledata.transferTimeGPU2GPU[evt.lineNumber] += evt.transferTimeGPU2GPU;
                profiledata.transferTimePeer2Peer[evt.lineNumber] += evt.transferTimePeer2Peer;

                if (j != evt.lineNumber)
                {
                    profiledata.numCalls[evt.lineNumber]++;
                    j = evt.lineNumber;
                }

                        

            }            



            // wait until all GPU work has been completed
            try
            {
                // Waits for the engine before reading kernel attributes. If Synchronize throws,
                // Close returns here without kernel info and without setting closed.
                if(computationEngine != null)
                    computationEngine.Synchronize();
            }
            catch (Exception)
            {
                return;
            }



            //
            // Get kernel function information for later use
            //

            foreach (var evt in gpuTimelineData)
            {
                // Only kernel launches are kept, one entry per module and kernel name pair. The
                // first launch seen supplies the source file and line.
                if ((evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.KernelLaunch)
                {
                    var key = new KernelFunctionName(evt.moduleName, evt.kernelName);
                    if (!kernelFunctions.ContainsKey(key))
                    {
                        ProfilerKernelFunctionInfo info = new ProfilerKernelFunctionInfo();
                        // Launches from the $AutoTuner module get an empty info, with no attribute
                        // lookup.
                        if (evt.moduleName != "$AutoTuner")
                            info = GetKernelInfo(evt);
                        // The source location is taken only when the host id is in range and the
                        // host event has a program.
                        if (evt.hostEventId >= 0 && evt.hostEventId < timelineData.Count && timelineData[evt.hostEventId].program != null)
                        {
                            info.sourceFilename = timelineData[evt.hostEventId].program.source_filename;
                            info.lineNumber = timelineData[evt.hostEventId].lineNumber;
                        }
                        kernelFunctions[key] = info;
                    }
                }
            }


            closed = true;
        }

        /// <summary>
        /// Reads kernel attributes from CUDA for a CUDA engine, or from the Hyperion engine when
        /// isHyperionProfile is set, and otherwise returns an empty info. It never returns null,
        /// because a failed lookup falls back to a new empty info.
        /// </summary>
        protected virtual ProfilerKernelFunctionInfo GetKernelInfo(ProfilerGPUEvent evt)
        {

            ProfilerKernelFunctionInfo result = null;
            if (isCUDA)
            {
                Quasar.Computations.CUDA.CuEngine.FunctionInfo functionInfo;
                // If the CUDA engine is missing or does not know this module and kernel, result
                // stays null and the fallback below applies.
                if (Quasar.Computations.CUDA.CuMgr.Engine == null || !Quasar.Computations.CUDA.CuMgr.Engine.TryGetModuleFunction(evt.moduleName, evt.kernelName, out functionInfo))
                {
                }
                else
                {
                    var engine = Quasar.Computations.CUDA.CuMgr.cuda;
                    result = new ProfilerKernelFunctionInfo();
                    result.maxThreadsPerBlock = engine.GetFunctionAttribute(functionInfo.functionPtr, CUFunctionAttribute.CU_FUNC_ATTRIBUTE_MAX_THREADS_PER_BLOCK);
                    result.numRegisters = engine.GetFunctionAttribute(functionInfo.functionPtr, CUFunctionAttribute.CU_FUNC_ATTRIBUTE_NUM_REGS);
                    result.constSizeBytes = engine.GetFunctionAttribute(functionInfo.functionPtr, CUFunctionAttribute.CU_FUNC_ATTRIBUTE_CONST_SIZE_BYTES);
                    result.localSizeBytes = engine.GetFunctionAttribute(functionInfo.functionPtr, CUFunctionAttribute.CU_FUNC_ATTRIBUTE_LOCAL_SIZE_BYTES);
                    result.sharedSizeBytes = engine.GetFunctionAttribute(functionInfo.functionPtr, CUFunctionAttribute.CU_FUNC_ATTRIBUTE_SHARED_SIZE_BYTES);
                }
            }
            else if(isHyperionProfile)
            {
                result = HyperionGetKernelInfo(evt.streamId, evt.moduleName, evt.kernelName);
            }

            result = result ?? new ProfilerKernelFunctionInfo();

            return result;
        }

        

        /// <summary>
        /// Maps the stream to its stream data, finds the kernel on that stream's device, and reads
        /// its thread and register limits for the device's first unit. The const, local and shared
        /// sizes stay at their defaults.
        /// </summary>
        private ProfilerKernelFunctionInfo HyperionGetKernelInfo(DeviceStreamId deviceStreamId, string moduleName, string kernelName)
        {
            // The default stream and UserStream1 both map to index 0; later user streams map to
            // their offset from UserStream1.
            var streamInfo = streamData[deviceStreamId == DeviceStreamId.DefaultStream ? 0 : deviceStreamId - DeviceStreamId.UserStream1];
            // This direct cast gives null only for a null engine; an engine of any other type
            // throws here.
            HyperionEngine.ComputationEngine hyperionEngine = (HyperionEngine.ComputationEngine) computationEngine;
            if (hyperionEngine == null)
                return new ProfilerKernelFunctionInfo();

            // The Devices index is the stream's deviceId plus one.
            var unit = hyperionEngine.Devices[1 + streamInfo.deviceId];
            HyperionEngine.IComputeKernel kernel = hyperionEngine.FindKernel(unit, moduleName, kernelName, false);
            HyperionEngine.IComputationUnit subunit = unit.Units.First();

            if (kernel == null)
                return new ProfilerKernelFunctionInfo();

            return new ProfilerKernelFunctionInfo() {
                // const, local, shared : dynamic/static extra mem
                maxThreadsPerBlock = kernel.GetMaxThreadsPerBlock(subunit),
                numRegisters = kernel.GetNumRegisters(subunit)
            };
        }

        /// <summary>
        /// Combines two occupancy values, treating zero as absent. (0, 45) gives 45; (30, 45) gives
        /// 30 for Min and 45 for Max; (0, 0) gives 0.
        /// </summary>
        public static float AccumOccupancy(float p1, float p2, ExtendedProfiler.Accumulator accumulator)
        {
            if (p1 == 0.0f) return p2;
            if (p2 == 0.0f) return p1;
            return accumulator == Accumulator.Min ? Math.Min(p1, p2) : Math.Max(p1, p2);
        }

        /// <summary>
        /// Builds one entry per line of each program, with its call count and CPU and GPU time. The
        /// filter is applied before sorting, and the first 20 entries are returned in
        /// ProfilerEntry's own sort order.
        /// </summary>
        public IEnumerable<ProfilerEntry> CollectLineLevelSummary(Predicate<ProfilerEntry> filter)
        {
            List<ProfilerEntry> result = new List<ProfilerEntry>();
            

            foreach (var program in data.Keys)
            {
                var programInfo = data[program];

                // Line numbers come from the array position and are cast to short.
                result.AddRange(programInfo.numCalls
                    .Select((t, i) => new ProfilerEntry()
                    {
                        program = program,
                        lineNumber = (short) i,
                        numCalls = t,
                        timeElapsedCPU = programInfo.timeElapsedCPU[i],
                        timeElapsedGPU = programInfo.timeElapsedGPU[i],
                    }).Where(entry => filter(entry)));
            }

            result.Sort();
            return result.Take(20);
        }

        /// <summary>
        /// A stream id becomes a streamData index through its offset from UserStream1. Ids below
        /// UserStream1, or past the end of streamData, return false.
        /// </summary>
        public bool IsCPUStream(DeviceStreamId evtstreamId)
        {
            var idx = evtstreamId - DeviceStreamId.UserStream1;
            if (idx >= 0 && idx < streamData.Length && streamData[idx].computationUnit.caps.deviceType == ProfilerComputationUnit.UnitTypes.CPU)
                return true;
            return false;
        }

        /// <summary>
        /// Accelerator units count as GPU streams here.
        /// </summary>
        public bool IsGPUStream(DeviceStreamId evtstreamId)
        {
            var idx = evtstreamId - DeviceStreamId.UserStream1;
            if (idx >= 0 && idx < streamData.Length)
            {
                if (streamData[idx].computationUnit.caps.deviceType == ProfilerComputationUnit.UnitTypes.GPU ||
                    streamData[idx].computationUnit.caps.deviceType == ProfilerComputationUnit.UnitTypes.Accelerator)
                    return true;
            }
            return false;
        }



        /// <summary>
        /// Checks the destination device's first unit for the CPU platform flag.
        /// </summary>
        private bool IsCPUAlloc(ProfilerGPUEvent evt)
        {
            int idTo = GetDeviceIdTo(evt);
            return (computationDeviceData[idTo].units[0].targetPlatform & PlatformTargets.CPU) > 0;            
        }

        /// <summary>
        /// Matches the three transfer directions after masking commandType with
        /// GPUCommandTypes.Mask.
        /// </summary>
        public static bool IsMemoryTransfer(ProfilerGPUEvent evt)
        {
            return (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferDeviceToDevice ||
                (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferDeviceToHost ||
                (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferHostToDevice;
        }

        /// <summary>
        /// kernelName is read only for MemoryMgr events, and for those it must be non-null.
        /// </summary>
        public static bool IsMemoryAllocation(ProfilerGPUEvent evt)
        {
            return (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryMgr && evt.kernelName.StartsWith("mem_alloc");
        }

        public static bool IsDeviceSynchronization(ProfilerGPUEvent evt)
        {
            return (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.DeviceSynchronization;
        }

        /// <summary>
        /// Device synchronizations named "device" or "event" count as global.
        /// </summary>
        public static bool IsGlobalDeviceSynchronization(ProfilerGPUEvent evt)
        {
            return IsDeviceSynchronization(evt) && (evt.kernelName == "device" || evt.kernelName == "event");
        }

        public static bool IsCUDAAPICall(ProfilerGPUEvent evt)
        {
            return (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.APICall;
        }

        /// <summary>
        /// The Hyperion allocation and free checks look at the destination device's first unit. A
        /// CUDA or OpenCL platform flag counts as GPU, and the CPU flag counts as CPU.
        /// </summary>
        public bool IsHyperionGPUMemoryAllocation(ProfilerGPUEvent evt)
        {
            int idTo = GetDeviceIdTo(evt);
            return idTo >= 0 && IsMemoryAllocation(evt) && (computationDeviceData[idTo].units[0].targetPlatform & (PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_OpenCL | PlatformTargets.AMD_OpenCL)) > 0;
        }
        public bool IsHyperionCPUMemoryAllocation(ProfilerGPUEvent evt)
        {
            int idTo = GetDeviceIdTo(evt);
            return idTo >= 0 && IsMemoryAllocation(evt) && (computationDeviceData[idTo].units[0].targetPlatform & (PlatformTargets.CPU))>0;
        }

        public static bool IsMemoryFree(ProfilerGPUEvent evt)
        {
            return (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryMgr && evt.kernelName.StartsWith("mem_free");
        }

        public static bool IsZeroMemory(ProfilerGPUEvent evt)
        {
            return (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.ZeroMemory;
        }

        public bool IsHyperionGPUMemoryFree(ProfilerGPUEvent evt)
        {
            int idTo = GetDeviceIdTo(evt);
            return idTo >= 0 && IsMemoryFree(evt) && (computationDeviceData[idTo].units[0].targetPlatform & (PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_OpenCL | PlatformTargets.AMD_OpenCL))!=0;
        }
        public bool IsHyperionCPUMemoryFree(ProfilerGPUEvent evt)
        {
            int idTo = GetDeviceIdTo(evt);
            return idTo >= 0 && IsMemoryFree(evt) && (computationDeviceData[idTo].units[0].targetPlatform & (PlatformTargets.CPU))>0;
        }
        
        /// <summary>
        /// These CPU event overloads apply the same prefix tests to CPUCommandTypes.MemoryMgr.
        /// </summary>
        public static bool IsMemoryAllocation(ProfilerCPUEvent evt)
        {
            return (evt.commandType & CPUCommandTypes.Mask) == CPUCommandTypes.MemoryMgr && evt.kernelName.StartsWith("mem_alloc");
        }
        public static bool IsMemoryFree(ProfilerCPUEvent evt)
        {
            return (evt.commandType & CPUCommandTypes.Mask) == CPUCommandTypes.MemoryMgr && evt.kernelName.StartsWith("mem_free");
        }

        /// <summary>
        /// The non-Hyperion transfer tests rely on the command kind alone.
        /// </summary>
        public static bool IsCPU2GPUTransfer(ProfilerGPUEvent evt)
        {
            return (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferHostToDevice;
        }

        public static bool IsGPU2CPUTransfer(ProfilerGPUEvent evt)
        {
            return (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferDeviceToHost;
        }

        public static bool IsGPU2GPUTransfer(ProfilerGPUEvent evt)
        {
            return (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferDeviceToDevice;
        }

        /// <summary>
        /// deviceIdData packs the source device id in the high 16 bits and the destination id in
        /// the low 16. 0x00020003 gives source 2 and destination 3.
        /// </summary>
        protected int GetDeviceIdFrom(ProfilerGPUEvent evt)
        {
            // The shift keeps the sign, so a negative deviceIdData gives a negative source id,
            // which the Hyperion checks reject.
            return evt.deviceIdData >> 16;
        }

        protected int GetDeviceIdTo(ProfilerGPUEvent evt)
        {
            return evt.deviceIdData &0xFFFF;
        }

        /// <summary>
        /// There is no range check, so the id must be a valid index into computationDeviceData.
        /// </summary>
        public ProfilerComputationDevice GetDeviceFrom(ProfilerGPUEvent evt)
        {
            var idFrom = GetDeviceIdFrom(evt);
            
            return computationDeviceData[idFrom];
        }

        public ProfilerComputationDevice GetDeviceTo(ProfilerGPUEvent evt)
        {
            var idTo = GetDeviceIdTo(evt);
            
            return computationDeviceData[idTo];
        }

        /// <summary>
        /// Counts a host-to-device or device-to-device command as CPU to GPU when the source
        /// device's first unit targets the CPU and the destination's first unit targets CUDA or
        /// OpenCL. A device-to-device copy from a CPU device to a GPU device therefore lands here.
        /// </summary>
        public bool IsHyperionCPU2GPUTransfer(ProfilerGPUEvent evt)
        {
            var idFrom = GetDeviceIdFrom(evt);
            var idTo = GetDeviceIdTo(evt);

            return idFrom >= 0 && idTo >= 0 &&
                ((evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferHostToDevice || (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferDeviceToDevice) &&
                (computationDeviceData[idFrom].units[0].targetPlatform & PlatformTargets.CPU) > 0 &&
                (computationDeviceData[idTo].units[0].targetPlatform 
                & (PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_OpenCL | PlatformTargets.AMD_OpenCL) )> 0;
        }

        /// <summary>
        /// Mirrors the CPU to GPU test: the source must have a GPU platform and the destination the
        /// CPU flag.
        /// </summary>
        public bool IsHyperionGPU2CPUTransfer(ProfilerGPUEvent evt)
        {
            var idFrom = GetDeviceIdFrom(evt);
            var idTo = GetDeviceIdTo(evt);
            return idFrom >= 0 && idTo >= 0 &&
                ((evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferDeviceToHost || (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferDeviceToDevice) &&
                (computationDeviceData[idFrom].units[0].targetPlatform 
                & (PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_OpenCL | PlatformTargets.AMD_OpenCL) )> 0 &&
                (computationDeviceData[idTo].units[0].targetPlatform & PlatformTargets.CPU) > 0;
        }

        /// <summary>
        /// Requires the source and destination to be the same device with a GPU platform. Copies
        /// between two different GPU devices are not counted as GPU to GPU here.
        /// </summary>
        public bool IsHyperionGPU2GPUTransfer(ProfilerGPUEvent evt)
        {
            var idFrom = GetDeviceIdFrom(evt);
            var idTo = GetDeviceIdTo(evt);
            return idFrom >= 0 && idTo >= 0 && (idFrom == idTo &&
                (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferDeviceToDevice &&
                (computationDeviceData[idFrom].units[0].targetPlatform 
                & (PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_OpenCL | PlatformTargets.AMD_OpenCL) ) >0 &&
                (computationDeviceData[idTo].units[0].targetPlatform
                & (PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_OpenCL | PlatformTargets.AMD_OpenCL)) > 0);
        }
    }

}
