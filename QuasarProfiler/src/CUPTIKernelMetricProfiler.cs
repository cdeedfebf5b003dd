/*
 * Collects CUPTI kernel metrics and instruction-level execution counts for kernels that run
 * through a computation engine. The constructor registers activity-buffer callbacks and, by
 * default, runtime-API launch callbacks, so each kernel launch reaches
 * GpuProfilingBeginKernelLaunch at API entry and GpuProfilingEndKernelLaunch at exit. The begin
 * hook uses the profiling mode to decide whether a launch is the first one to measure for its key.
 * If so, it starts EventCollectionCoroutine, an iterator that later begin and end hooks step once
 * per MoveNext around the kernel run, until it stores MetricValue entries per LaunchDims. Filled
 * activity buffers are parsed by LogActivity into shared source-line, function-name and per-PC
 * tables, which the IKernelMetricProfiler members later push into an ExtendedProfiler. Close
 * flushes pending activity, unsubscribes and disposes the timer.
 */
using GASS.CUDA;
using GASS.CUDA.Types;
using Quasar.Computations;
using Quasar.Compiler;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Quasar.Profiler
{
    public partial class CUPTIKernelMetricProfiler : ProfilerBase, IKernelMetricProfiler
    {
        /// <summary>
        /// When true, the constructor subscribes to launch callbacks and Close unsubscribes; both
        /// read this flag, so changing it after construction leaves Close out of step with the
        /// constructor.
        /// </summary>
        protected bool useSubscriptionInterface = true;
        /// <summary>
        /// In ProfileKernelByName and ProfileKernelsByLaunchDims modes this is the name launches
        /// are matched against; GpuProfilingBeginKernelLaunch overwrites it with the name of each
        /// launch it starts measuring.
        /// </summary>
        protected string kernelName;

        /// <summary>
        /// Final metric results, one dictionary per measured launch key, stored under
        /// collectionLaunchDims near the end of EventCollectionCoroutine;
        /// ProfileKernelsByLaunchDims also uses key presence to tell whether a launch was already
        /// measured.
        /// </summary>
        protected readonly Dictionary<LaunchDims, Dictionary<string, MetricValue>> metricValuesPerLaunchDims =
            new Dictionary<LaunchDims, Dictionary<string, MetricValue>>();

        /// <summary>
        /// Maps a source-locator id to file, line and accumulated execution counts; entries are
        /// created by SOURCE_LOCATOR activity records, and INSTRUCTION_EXECUTION records only add
        /// to ids already present.
        /// </summary>
        protected readonly Dictionary<uint, SourceLineInfo> sourceLineInfo = new Dictionary<uint, SourceLineInfo>();

        /// <summary>
        /// Maps a CUPTI function id to its name, filled from FUNCTION activity records and used to
        /// attribute instruction executions to a kernel name.
        /// </summary>
        protected readonly Dictionary<uint, String> functionLookup = new Dictionary<uint, String>();
        /// <summary>
        /// Executed instruction records per kernel name: pc offset and execution count.
        /// </summary>
        protected readonly Dictionary<string, List<KeyValuePair<uint, uint>>> pcExecutions = new Dictionary<string, List<KeyValuePair<uint, uint>>>();
        // Contains the instrumented kernels, so the constructs will only be loaded once.
        // Used for ProfileKernelsByLaunchDims and ModuleByNameAndDims profiling mode.
        protected readonly HashSet<LaunchDims> isFunctionInstrumented = new HashSet<LaunchDims>();
        /// <summary>
        /// Set when the coroutine starts; GpuProfilingEndKernelLaunch acts only while it is set and
        /// clears it once the coroutine needs no more passes.
        /// </summary>
        protected bool isTracing;
        /// <summary>
        /// Holds the last MoveNext result of eventCollection; while true, matching begin and end
        /// hooks keep stepping the coroutine.
        /// </summary>
        protected bool requireMorePasses = false;
        /// <summary>
        /// Backing field of MetricNames, holding only names that the current device reported.
        /// </summary>
        protected string[] metricNames;

        protected uint cuptiVer;
        protected CUDA cuda;
        protected MetricData metricData;
        /// <summary>
        /// One CUPTI context wrapper per engine CUDA context, sized from CUDANumContexts, or one
        /// when the engine reports no count.
        /// </summary>
        protected CUPTI.CUctx_st[] contexts;
        /// <summary>
        /// The running collection coroutine; each MoveNext runs to the next yield, and a true
        /// result means it waits for another hook call before it continues.
        /// </summary>
        protected System.Collections.Generic.IEnumerator<bool> eventCollection;
        /// <summary>
        /// Launch key of the kernel being measured, used in the trace message and as the key for
        /// the stored results.
        /// </summary>
        protected LaunchDims collectionLaunchDims;
        /// <summary>
        /// Duration passed to CUPTI for metric derivation and reported as kernel_duration after
        /// multiplying by 1e-9, so 2500000 becomes 0.0025; it is set from
        /// KernelDurationPerLaunchDim or KernelDurationPerKernelName before the coroutine starts.
        /// </summary>
        protected long kernelDuration;
        protected string moduleName;
        protected KernelMetricProfilingModes profilingMode;
        protected CUPTI.CUptiSubscriber_st subscriber;
        protected QEventTimer eventTimer;
        protected const bool singleCallOnly = true;

        /* Buffering related variables - event mode. */
        protected CUPTI.CUptiBuffersCallbackCompleteFunc funcBufferCompletedRef;

        protected CUPTI.CUptiBuffersCallbackRequestFunc funcBufferRequestedRef;
        /// <summary>
        /// Kept in a field for the same reason: CUPTI calls it on every enabled launch after
        /// subscription.
        /// </summary>
        private CUPTI.CUptiCallbackFunc funcCudaAPICallback;
        /// <summary>
        /// Launch keys to profile; the first entry also supplies module, dimensions and shared
        /// memory for launches seen through the CUPTI callback, which provides only the symbol
        /// name.
        /// </summary>
        protected LaunchDims[] kernelLaunchDims;
        /// <summary>
        /// Each activity buffer given to CUPTI has BUF_SIZE usable bytes; ALIGN extra bytes are
        /// allocated so its start can be rounded up to an 8-byte boundary, leaving room for a
        /// one-byte offset just before it.
        /// </summary>
        private const int BUF_SIZE = 32*1024;
        private const int ALIGN = 8;

        /// <summary>
        /// Per source-locator counters; because this is a struct, an update must read the entry,
        /// change the copy and write it back to the dictionary, as LogActivity and the constructor
        /// do.
        /// </summary>
        public struct SourceLineInfo
        {
            public string fileName;
            public uint lineNumber;
            public ulong notPredOffThreadsExecuted;
            public ulong threadsExecuted;
            public uint executed;
            public string kernelName;
        }
        /// <summary>
        /// Event state for one coroutine run: eventIdArray and eventValueArray are parallel arrays
        /// sized to the total event count of all requested metrics, and eventIdx counts the slots
        /// CollectMetrics has filled so far.
        /// </summary>
        protected class MetricData
        {
            public CUdevice device;
            public CUPTI.CUptiEventGroupSet eventGroups;
            public int eventIdx;
            public int numEvents;
            public uint[] eventIdArray;
            public ulong[] eventValueArray;
        }

        /// <summary>
        /// Attaches to the engine, wraps its CUDA contexts, registers the CUPTI buffer callbacks
        /// and optionally the launch callback, and starts an event timer from the current CUPTI
        /// timestamp. The empty MetricNames assignment works before cuda is set only because
        /// FilterMetricNames returns early for an empty array; the non-empty speed-of-light names
        /// at the end depend on cuda.
        /// </summary>
        public unsafe CUPTIKernelMetricProfiler(IComputationEngine engine, KernelMetricProfilingModes profilingMode, string kernelName = null, string moduleName = null)
        {
            engine.AttachProfiler(this);

            this.kernelName = kernelName;
            this.moduleName = moduleName;
            this.profilingMode = profilingMode;
            // Starts with empty arrays so callbacks and lookups that run before the caller assigns
            // these see zero entries.
            kernelLaunchDims = new LaunchDims[0];
            KernelDurationPerLaunchDim = new long[0];
            KernelCalls = new long[0];
            MetricNames = new string[0];

            /* Get the CUPTI version. */
            cuptiVer = ProfilerUtils.GetCUPTIVersion();

            /* Setup the CUDA context */
            object cudaObj;
            // The engine's CUDA object supplies the device, the current context and the
            // synchronization used by every later step.
            engine.QueryProperty(EngineProperties.CUDAContext, 0, out cudaObj);
            cuda = (CUDA)cudaObj;

            var nContexts = 1;
            object contextCount;
            if (engine.QueryProperty(EngineProperties.CUDANumContexts, 0, out contextCount))
                nContexts = (int)contextCount;
            contexts = new CUPTI.CUctx_st[nContexts];
            for (var i = 0; i < nContexts; ++i)
                unsafe
                {
                    object context;
                    engine.QueryProperty(EngineProperties.CUDAContextHandle, i, out context);
                    // Each engine context handle is wrapped in the CUPTI binding type.
                    contexts[i] = GetCUctxStHandle((CUcontext) (context));
                }

            // Assigns the delegates to fields before registering them, so their references outlive
            // this call.
            funcBufferCompletedRef = BufferCompleted;
            funcBufferRequestedRef = BufferRequested;

            // From here on, CUPTI obtains buffers through BufferRequested and returns filled ones
            // to BufferCompleted.
            Verify(CUPTI.CUptiActivity.CuptiActivityRegisterCallbacks(funcBufferRequestedRef, funcBufferCompletedRef));

            /* Clear the metric collections. */
            foreach (var key in sourceLineInfo.Keys.ToArray())
            {
                // Keeps file and line but zeroes the counters and kernel attribution; the struct
                // entry is copied, reset and written back.
                SourceLineInfo entry = sourceLineInfo[key];
                entry.executed = 0;
                entry.notPredOffThreadsExecuted = 0;
                entry.threadsExecuted = 0;
                entry.kernelName = null;
                sourceLineInfo[key] = entry;
            }

            if (useSubscriptionInterface)
            {
                /* Set up the callback. */
                subscriber = null;
                // Only the cudaLaunch and cudaLaunchKernel runtime callbacks are enabled, so
                // cudaAPICallback sees kernel launches only, once at API entry and once at exit.
                funcCudaAPICallback = cudaAPICallback;

                Verify(CUPTI.cupti_callbacks.CuptiSubscribe(ref subscriber, funcCudaAPICallback, IntPtr.Zero));
                Verify(CUPTI.cupti_callbacks.CuptiEnableCallback(1, subscriber, CUPTI.CUptiCallbackDomain.CUPTI_CB_DOMAIN_RUNTIME_API, (uint) CUPTI.CUpti_runtime_api_trace_cbid_enum.CUPTI_RUNTIME_TRACE_CBID_cudaLaunch_v3020));
                Verify(CUPTI.cupti_callbacks.CuptiEnableCallback(1, subscriber, CUPTI.CUptiCallbackDomain.CUPTI_CB_DOMAIN_RUNTIME_API, (uint) CUPTI.CUpti_runtime_api_trace_cbid_enum.CUPTI_RUNTIME_TRACE_CBID_cudaLaunchKernel_v7000));
            }

            // The CUPTI timestamp taken here becomes the base of the event timer; assigning
            // through EventTimer disposes any previous timer.
            ulong timestamp = 0;
            Verify(CUPTI.CUptiActivity.CuptiGetTimestamp(ref timestamp));
            EventTimer = new CUPTIEventTimer(timestamp);

            // Speed of Light analysis
            if (profilingMode == KernelMetricProfilingModes.ProfileSpeedOfLight)
                MetricNames = new[]
                {
                    "sm__sol_pct", "gpu__compute_memory_sol_pct", "achieved_occupancy", "sm_efficiency"
                };
        }

        /// <summary>
        /// Bridges CUPTI runtime-API callbacks to the profiler hooks. At API entry it synchronizes
        /// the context so earlier GPU work is finished, then calls GpuProfilingBeginKernelLaunch;
        /// at exit it calls GpuProfilingEndKernelLaunch with the same values. Module, dimensions
        /// and shared memory come from the first KernelLaunchDims entry, or are null, six zeros and
        /// 0 when none is set.
        /// </summary>
        unsafe void cudaAPICallback(IntPtr userdata, CUPTI.CUptiCallbackDomain domain, uint cbid,
            IntPtr cbdata)
        {
            var pCbData = new CUPTI.CUptiCallbackData((void*) cbdata, false);
            if (domain == CUPTI.CUptiCallbackDomain.CUPTI_CB_DOMAIN_RUNTIME_API)
            {
                /* Only log kernel launching */
                switch ((CUPTI.CUpti_runtime_api_trace_cbid_enum) cbid)
                {
                    case CUPTI.CUpti_runtime_api_trace_cbid_enum.CUPTI_RUNTIME_TRACE_CBID_cudaLaunchKernel_v7000:
                    case CUPTI.CUpti_runtime_api_trace_cbid_enum.CUPTI_RUNTIME_TRACE_CBID_cudaLaunch_v3020:
                        // The callback's symbol name is the only launch detail taken from CUPTI,
                        // and it is what the mode checks match against.
                        var kernelName = pCbData.SymbolName;
                        var moduleName = kernelLaunchDims != null && kernelLaunchDims.Length > 0 ? kernelLaunchDims[0].moduleName : null;
                        var launchDims = kernelLaunchDims != null && kernelLaunchDims.Length > 0
                            ? kernelLaunchDims[0].launchDims
                            : new[] {0, 0, 0, 0, 0, 0};
                        var sharedMemBytes = kernelLaunchDims != null && kernelLaunchDims.Length > 0 ? kernelLaunchDims[0].sharedMemBytes : 0;

                        if (pCbData.CallbackSite == CUPTI.CUptiApiCallbackSite.CUPTI_API_ENTER)
                        {
                            cuda.SynchronizeContext();
                            GpuProfilingBeginKernelLaunch(0, kernelName, moduleName, launchDims, sharedMemBytes,
                                false);
                        }
                        else if (pCbData.CallbackSite == CUPTI.CUptiApiCallbackSite.CUPTI_API_EXIT)
                            GpuProfilingEndKernelLaunch(0, GPUCommandTypes.KernelLaunch, DeviceStreamId.DefaultStream,
                                sharedMemBytes,
                                launchDims, false, 0, moduleName, kernelName, null);
                        break;
                }
            }
        }

        /// <summary>
        /// Assigned names are reduced to those the current device reports, in the caller's order
        /// and without duplicates; for example, assigning {"a","b","a"} on a device that knows only
        /// "a" stores {"a"}.
        /// </summary>
        public string[] MetricNames
        {
            get { return metricNames; }
            set { metricNames = FilterMetricNames(value).ToArray(); }
        }

        /// <summary>
        /// Dispatches one activity record by kind. Source locators create SourceLineInfo entries
        /// and function records fill functionLookup. An instruction execution adds its counts to
        /// its source line and appends a (PC offset, executed) pair under the kernel name. An
        /// execution that arrives before its locator is not counted, and one that arrives before
        /// its function is not attributed to a kernel.
        /// </summary>
        unsafe void LogActivity(CUPTI.CUptiActivity activity)
        {
            switch (activity.Kind)
            {
                case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_SOURCE_LOCATOR:
                    CUPTI.CUptiActivitySourceLocator sourceLocator = new CUPTI.CUptiActivitySourceLocator((void*) activity.__Instance, false);
                    // A new locator record replaces any earlier entry for the same id, so its
                    // counters restart at zero.
                    sourceLineInfo[sourceLocator.Id] = new SourceLineInfo
                    {
                        fileName = sourceLocator.FileName,
                        lineNumber = sourceLocator.LineNumber
                    };
                    break;
                case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_INSTRUCTION_EXECUTION:
                    CUPTI.CUptiActivityInstructionExecution instructionExecutionInfo =
                        new CUPTI.CUptiActivityInstructionExecution((void*) activity.__Instance, false);
                    SourceLineInfo sli;
                    if (sourceLineInfo.TryGetValue(instructionExecutionInfo.SourceLocatorId, out sli))
                    {
                        sli.executed += instructionExecutionInfo.Executed;
                        sli.threadsExecuted += instructionExecutionInfo.ThreadsExecuted;
                        sli.notPredOffThreadsExecuted += instructionExecutionInfo.NotPredOffThreadsExecuted;
                        // Sets kernelName to the looked-up name, or to null when the function id
                        // is unknown; a null name skips the per-PC list below.
                        functionLookup.TryGetValue(instructionExecutionInfo.FunctionId, out sli.kernelName);
                        sourceLineInfo[instructionExecutionInfo.SourceLocatorId] = sli;
                        if (sli.kernelName != null)
                        {
                            List<KeyValuePair<uint, uint>> entries;
                            // A list is created on first use for each kernel; pairs from every
                            // traced launch accumulate in arrival order.
                            if (!pcExecutions.TryGetValue(sli.kernelName, out entries))
                                pcExecutions[sli.kernelName] = entries = new List<KeyValuePair<uint, uint>>();
                            entries.Add(new KeyValuePair<uint, uint>(instructionExecutionInfo.PcOffset, instructionExecutionInfo.Executed));
                        }
                    }
                    break;
                // Correlation records are accepted and ignored.
                case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_INSTRUCTION_CORRELATION:
                    break;
                case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_FUNCTION:
                    CUPTI.CUptiActivityFunction functionInfo = new CUPTI.CUptiActivityFunction((void*) activity.__Instance, false);
                    functionLookup[functionInfo.Id] = functionInfo.Name;
                    break;
            }
        }

        /// <summary>
        /// Enumerates every metric the current device supports, reads each one's name, and returns
        /// the requested names found in that list. An empty request returns at once without
        /// touching the device, which the constructor relies on before cuda is assigned.
        /// </summary>
        IEnumerable<string> FilterMetricNames(string[] metricNames)
        {
            if (metricNames.Length == 0) return Enumerable.Empty<string>();

            var device = cuda.CurrentDevice.Handle.Pointer;
            var numMetrics = 0u;
            var deviceName = new byte[512];
            CUDADriver.cuDeviceGetName(deviceName, deviceName.Length, cuda.CurrentDevice.Handle);
            string devName = Encoding.ASCII.GetString(deviceName);
            var ctemp = CUPTI.cupti_metrics.CuptiDeviceGetNumMetrics(device, ref numMetrics);
            // An invalid-device result on compute capability above 7.2 (major above 7, or major 7
            // with minor above 2) becomes an explanatory exception; any other result, including
            // invalid-device on lower capabilities, goes to Verify next.
            if (ctemp == CUPTI.CUptiResult.CUPTI_ERROR_INVALID_DEVICE) // see https://devtalk.nvidia.com/default/topic/1007000/cuda-programming-and-performance/unable-to-get-number-attributes-of-device/post/5133105/#5133105
            {
                if (cuda.CurrentDevice.ComputeCapability.Major > 7 ||
                    (cuda.CurrentDevice.ComputeCapability.Major == 7 && cuda.CurrentDevice.ComputeCapability.Minor > 2))
                    throw new ApplicationException(
                        "Unfortunately, Volta type GPUs (or higher) don't support CUPTI kernel metric profiling anymore!");
            }

            Verify(ctemp);

            // arraySize is given in bytes, 4 per id, and CUPTI writes the ids starting at the
            // first element.
            uint[] metricIds = new uint[numMetrics];
            ulong arraySize = sizeof(uint) * numMetrics;
            Verify(CUPTI.cupti_metrics.CuptiDeviceEnumMetrics(device, ref arraySize, ref metricIds[0]));

            List<string> deviceMetricNames = new List<string>();
            for (int n = 0; n < numMetrics; ++n)
                deviceMetricNames.Add(GetMetricStringAttribute(metricIds[n],
                    CUPTI.CUptiMetricAttribute.CUPTI_METRIC_ATTR_NAME));
            return metricNames.Intersect(deviceMetricNames);
        }

        /// <summary>
        /// Wraps the raw context pointer in the CUPTI binding type that the CUPTI calls expect.
        /// </summary>
        static unsafe CUPTI.CUctx_st GetCUctxStHandle(CUcontext ctx)
        {
            return new CUPTI.CUctx_st((void*) ctx.Pointer, false);
        }

        #region Common profiler functions

        /// <summary>
        /// Waits for the GPU and flushes all activity buffers, so BufferCompleted handles the
        /// remaining records before the launch subscription is removed. If a coroutine is still
        /// pending and its last yield was true, it is stepped once more and dropped; otherwise a
        /// warning reports too few passes. The timer is disposed last.
        /// </summary>
        public override void Close()
        {
            cuda.SynchronizeContext();
            Verify(CUPTI.CUptiActivity.CuptiActivityFlushAll(0));
            if (useSubscriptionInterface)
                Verify(CUPTI.cupti_callbacks.CuptiUnsubscribe(subscriber));
            if (eventCollection != null)
            {
                if (eventCollection.Current)
                {
                    eventCollection.MoveNext();
                    eventCollection = null;
                }
                // Further checks
                if (eventCollection != null) Console.WriteLine("Warning: not enough kernel passes to collect the metrics");
            }
            eventTimer?.Dispose();
            eventTimer = null;
        }

        #endregion

        #region Collecting and reading of metrics

        /// <summary>
        /// Measures metrics for one kernel launch as a coroutine. The first MoveNext enables
        /// instruction tracing, resolves metric ids, creates and enables the event groups, and
        /// yields true just before the kernel runs. The next step, called from the end hook, reads
        /// the counters and yields true. The one after that, from the next matching begin hook,
        /// derives MetricValue entries under collectionLaunchDims and yields false.
        /// </summary>
        public System.Collections.Generic.IEnumerator<bool> EventCollectionCoroutine()
        {
            /* use the CC for this function */
            var ctx = GetCUctxStHandle(cuda.CurrentContext);

            // Tracing is marked active before the first pause so that the end hook after this
            // launch advances the coroutine.
            isTracing = true;
            var replayModeActive = true;
            // Instruction-execution records produced between here and the end hook, which disables
            // them, feed LogActivity's per-line and per-PC counts.
            Verify(CUPTI.CUptiActivity.CuptiActivityEnable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_INSTRUCTION_EXECUTION));
            Console.WriteLine("Start tracing '{0}' with launch parameters blkcnt={1} blkdim={2}", kernelName,
                this.collectionLaunchDims.GridSizeString, this.collectionLaunchDims.BlockSizeString);

            // Preparing all CUPTI required objects for collecting metrics
            var device = cuda.CurrentDevice.Handle.Pointer;

            if (metricNames.Length > 0)
            {
                /* Setup for metric collection */
                /* Set up the kernel replay mode */

                if (replayModeActive)
                    Verify(CUPTI.cupti_events.CuptiEnableKernelReplayMode(ctx));

                var metricIds = new uint[metricNames.Length];
                var numEvents = new uint[metricNames.Length];
                // Each name is resolved to its device metric id and to the number of events the
                // metric is derived from.
                for (var n = 0u; n < metricNames.Length; ++n)
                {
                    Verify(CUPTI.cupti_metrics.CuptiMetricGetIdFromName(device, metricNames[n], ref metricIds[n]));
                    Verify(CUPTI.cupti_metrics.CuptiMetricGetNumEvents(metricIds[n], ref numEvents[n]));
                }

                /* Prepare the metric data */
                metricData = new MetricData();
                metricData.device = cuda.CurrentDevice.Handle;
                // Total event slots across all metrics: three metrics needing 2, 1 and 4 events
                // give 7 slots, which CollectMetrics fills in order through eventIdx.
                metricData.numEvents = numEvents.Select(e => (int) e).Sum();
                metricData.eventIdArray = new uint[metricData.numEvents];
                metricData.eventValueArray = new ulong[metricData.numEvents];
                metricData.eventIdx = 0;

                /* Get the needed event groups to be collected. */
                CUPTI.CUptiEventGroupSets passData = null;
                // CUPTI groups the events of all metrics into one or more sets, each collectable
                // in one pass; the size argument is in bytes, 4 per metric id.
                Verify(CUPTI.cupti_metrics.CuptiMetricCreateEventGroupSets(ctx, sizeof(uint) * (ulong) metricIds.Length,
                    ref metricIds[0], ref passData));

                if (!replayModeActive)
                {
                    /* do multiple passes, enable only the event groups of the pass. */
                    /* Get the number of passes required (>=1). */
                    Console.WriteLine("Passes required: " + passData.NumSets);
                    for (var pass = 0; pass < passData.NumSets; ++pass)
                    {
                        metricData.eventGroups = GetEventGroups(passData, pass);

                        cuda.SynchronizeContext();

                        /* Set collection mode */
                        Verify(
                            CUPTI.cupti_events.CuptiSetEventCollectionMode(ctx,
                                CUPTI.CUptiEventCollectionMode.CUPTI_EVENT_COLLECTION_MODE_KERNEL));

                        for (var i = 0; i < metricData.eventGroups.NumEventGroups; ++i)
                        {
                            var group = GetEventGroup(metricData.eventGroups, i);
                            
                            SetEventGroupAttribute(group, CUPTI.CUptiEventGroupAttribute.CUPTI_EVENT_GROUP_ATTR_PROFILE_ALL_DOMAIN_INSTANCES, (uint) 1);

                            Verify(CUPTI.cupti_events.CuptiEventGroupEnable(group));
                        }

                        yield return EnterPass(true);
                        {
                            /* Read and save event counter values. */
                            cuda.SynchronizeContext();
                            CollectMetrics(device);
                            yield return LeavePass(true);
                        }
                    }
                }
                else
                {
                    /* collect all events in one kernel launch, using kernel replay. */
                    cuda.SynchronizeContext();
                    // With kernel replay, the groups of every set are enabled together, so a
                    // single launch covers all passes.
                    for (var pass = 0; pass < passData.NumSets; ++pass)
                    {
                        metricData.eventGroups = GetEventGroups(passData, pass);
                        for (var i = 0; i < metricData.eventGroups.NumEventGroups; ++i)
                        {
                            var group = GetEventGroup(metricData.eventGroups, i);

                            // Counts are requested from all instances of the event domain so that
                            // CollectMetrics can sum them.
                            SetEventGroupAttribute(group, CUPTI.CUptiEventGroupAttribute.CUPTI_EVENT_GROUP_ATTR_PROFILE_ALL_DOMAIN_INSTANCES, (uint) 1);

                            Verify(CUPTI.cupti_events.CuptiEventGroupEnable(group));
                        }
                    }

                    // Pauses before the kernel launch; the next step comes from
                    // GpuProfilingEndKernelLaunch after the kernel has run.
                    yield return EnterPass(true);

                    // Counters are read set by set into the shared arrays; CollectMetrics disables
                    // each set's groups after reading them.
                    for (var pass = 0; pass < passData.NumSets; ++pass)
                    {
                        metricData.eventGroups = GetEventGroups(passData, pass);
                        CollectMetrics(device);
                    }
                    // Pauses again; the next matching begin hook resumes here to compute the
                    // metric values.
                    yield return LeavePass(true);
                }

                // Replay mode is turned off before values are derived; the result dictionary for
                // collectionLaunchDims is then replaced, so a repeated collection for the same key
                // keeps only its latest values.
                if (replayModeActive)
                    Verify(CUPTI.cupti_events.CuptiDisableKernelReplayMode(ctx));

                // Knowing the kernel duration, we are now able to calculate the throughput and utilization
                // Those values will be assigned to the variable metricValues.
                var metricValues = metricValuesPerLaunchDims[this.collectionLaunchDims] = new Dictionary<string, MetricValue>() {};

                // Additional measured metrics
                metricValues["kernel_duration"] = new MetricValue
                {
                    kind = CUPTI.CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_DOUBLE, shortDescription = "Kernel duration",
                    longDescription = "The kernel function execution time", value = kernelDuration*1e-9
                };

                // Creating the metric values (combining all the required information)
                for (var mi = 0; mi < metricIds.Length; mi++)
                {
                    // CUPTI derives each metric from the collected event ids, the normalized
                    // counts and kernelDuration; the byte sizes cover the eventIdx filled slots,
                    // at 4 bytes per id and 8 per value. A metric CUPTI cannot compute is left out
                    // of the result without failing the run.
                    var value = new CUPTI.CUptiMetricValue();

                    var res = CUPTI.cupti_metrics.CuptiMetricGetValue(device, metricIds[mi],
                        (ulong)(metricData.eventIdx*sizeof(uint)),
                        ref metricData.eventIdArray[0],
                        (ulong)(metricData.eventIdx*sizeof(ulong)),
                        ref metricData.eventValueArray[0],
                        (ulong) kernelDuration,
                        ref value);

                    if (res == CUPTI.CUptiResult.CUPTI_SUCCESS)
                    {
                        var name = GetMetricStringAttribute(metricIds[mi],
                            CUPTI.CUptiMetricAttribute.CUPTI_METRIC_ATTR_NAME);
                        // The value kind and the descriptions come from CUPTI metric attributes;
                        // the kind selects which member of the CUPTI value union is stored, and
                        // any unlisted kind leaves value unset.
                        var metric = new MetricValue
                        {
                            kind =
                                (CUPTI.CUptiMetricValueKind)
                                    GetMetricAttribute<uint>(metricIds[mi],
                                        CUPTI.CUptiMetricAttribute.CUPTI_METRIC_ATTR_VALUE_KIND),
                            shortDescription =
                                GetMetricStringAttribute(metricIds[mi],
                                    CUPTI.CUptiMetricAttribute.CUPTI_METRIC_ATTR_SHORT_DESCRIPTION),
                            longDescription =
                                GetMetricStringAttribute(metricIds[mi],
                                    CUPTI.CUptiMetricAttribute.CUPTI_METRIC_ATTR_LONG_DESCRIPTION)
                        };
                        switch (metric.kind)
                        {
                            case CUPTI.CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_DOUBLE:
                                metric.value = value.MetricValueDouble;
                                break;
                            case CUPTI.CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_UINT64:
                                metric.value = value.MetricValueUint64;
                                break;
                            case CUPTI.CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_INT64:
                                metric.value = value.MetricValueInt64;
                                break;
                            case CUPTI.CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_PERCENT:
                                metric.value = value.MetricValuePercent;
                                break;
                            case CUPTI.CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_THROUGHPUT:
                                metric.value = value.MetricValueThroughput;
                                break;
                            case CUPTI.CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_UTILIZATION_LEVEL:
                                metric.value = value.MetricValueUtilizationLevel;
                                break;
                        }
                        metricValues[name] = metric;
                    }
                }
            }
            else
            {
                // Without metrics, the coroutine still makes both pauses, so the hooks step it the
                // same way, but it stores nothing in metricValuesPerLaunchDims.
                yield return EnterPass(true);
                yield return LeavePass(true);
            }

            // The final false tells the hooks that no more passes are needed.
            yield return false;
        }

        /// <summary>
        /// For every group in the current set, reads each event, sums its values over the profiled
        /// instances, scales the sum to the domain's total instance count, and appends the id and
        /// value to metricData at eventIdx. An event whose read fails is skipped, so fewer slots
        /// than reserved may be filled. Afterwards every group of the set is disabled.
        /// </summary>
        void CollectMetrics(int device)
        {
            /* for each group, read the event values from the group and record in metricData */
            for (var i = 0; i < metricData.eventGroups.NumEventGroups; ++i)
            {
                var group = GetEventGroup(metricData.eventGroups, i);

                // Get the domain ID of the eventGroup
                uint domainId = GetEventGroupAttribute<uint>(group, CUPTI.CUptiEventGroupAttribute.CUPTI_EVENT_GROUP_ATTR_EVENT_DOMAIN_ID);
                uint domainInstanceCount = (uint)GetEventDomainAttribute<uint>(device, domainId, CUPTI.CUptiEventDomainAttribute.CUPTI_EVENT_DOMAIN_ATTR_TOTAL_INSTANCE_COUNT);
                uint instanceCount = GetEventGroupAttribute<uint>(group, CUPTI.CUptiEventGroupAttribute.CUPTI_EVENT_GROUP_ATTR_INSTANCE_COUNT);
                uint numEventIds = GetEventGroupAttribute<uint>(group, CUPTI.CUptiEventGroupAttribute.CUPTI_EVENT_GROUP_ATTR_NUM_EVENTS);
                var eventIds = new uint[numEventIds];
                GetEventGroupAttribute(group, CUPTI.CUptiEventGroupAttribute.CUPTI_EVENT_GROUP_ATTR_EVENTS, eventIds);

                /* readout the counter values */
                var eventValueBuffer = new ulong[instanceCount];
                // The buffer size is in bytes, 8 per instance; CUPTI writes one value per profiled
                // instance into eventValueBuffer.
                var bufferSize = (ulong) (sizeof(ulong)*instanceCount);

                for (var j = 0; j < numEventIds; ++j)
                    if (
                        CUPTI.cupti_events.CuptiEventGroupReadEvent(group, CUPTI.CUptiReadEventFlags.CUPTI_EVENT_READ_FLAG_NONE,
                            eventIds[j],
                            ref bufferSize, ref eventValueBuffer[0]) == CUPTI.CUptiResult.CUPTI_SUCCESS)
                    {
                        ulong eventValueSum = 0;
                        for (uint inst = 0; inst < instanceCount; inst++)
                        {
                            eventValueSum += eventValueBuffer[inst];
                        }
                        // Scales the sum from the profiled instances to all instances in the
                        // domain: a sum of 1000 over 4 profiled instances in a domain of 8 gives
                        // 1000*8/4 = 2000. With all instances profiled the factor is 1, and the
                        // integer division truncates.
                        var normalized = (eventValueSum*domainInstanceCount)/
                                         instanceCount;

                        metricData.eventIdArray[metricData.eventIdx] = eventIds[j];
                        metricData.eventValueArray[metricData.eventIdx] = (ulong) normalized;
                        metricData.eventIdx++;
                    }
            }

            /* Disable event groups */
            for (var i = 0; i < metricData.eventGroups.NumEventGroups; ++i)
            {
                var group = GetEventGroup(metricData.eventGroups, i);
                Verify(CUPTI.cupti_events.CuptiEventGroupDisable(group));
            }
        }

        /// <summary>
        /// Reads a fixed-size metric attribute by pinning a boxed default T and letting CUPTI write
        /// into it; the same boxed object is then unboxed, so the returned value is the one CUPTI
        /// wrote. size starts at the byte size of T.
        /// </summary>
        static T GetMetricAttribute<T>(uint metric, CUPTI.CUptiMetricAttribute attr) where T : struct
        {
            ulong size = (ulong) Marshal.SizeOf(typeof (T));
            GCHandle buffer = GCHandle.Alloc(new T(), GCHandleType.Pinned);
            Verify(CUPTI.cupti_metrics.CuptiMetricGetAttribute(metric, attr, ref size, buffer.AddrOfPinnedObject()));
            T val = (T) buffer.Target;
            buffer.Free();
            return val;
        }

        /// <summary>
        /// Pins a boxed copy of value for the duration of the call and passes its address together
        /// with the byte size of T.
        /// </summary>
        static void SetEventGroupAttribute<T>(IntPtr eventGroup, CUPTI.CUptiEventGroupAttribute attr, T value)
            where T : struct
        {
            GCHandle host = GCHandle.Alloc(value, GCHandleType.Pinned);
            Verify(CUPTI.cupti_events.CuptiEventGroupSetAttribute(eventGroup, attr,
                (ulong) Marshal.SizeOf(typeof (T)), host.AddrOfPinnedObject()));
            host.Free();
        }

        /// <summary>
        /// Same pinning pattern as GetMetricAttribute; T must match the native size of the
        /// attribute, such as uint for counts and ids.
        /// </summary>
        static T GetEventGroupAttribute<T>(IntPtr eventGroup, CUPTI.CUptiEventGroupAttribute attr) where T : struct
        {
            ulong size = (ulong) Marshal.SizeOf(typeof (T));
            T val = new T();
            GCHandle buffer = GCHandle.Alloc(val, GCHandleType.Pinned);
            Verify(CUPTI.cupti_events.CuptiEventGroupGetAttribute(eventGroup, attr, ref size, buffer.AddrOfPinnedObject()));
            val = (T) buffer.Target;
            buffer.Free();
            return val;
        }

        /// <summary>
        /// Array overload: CUPTI writes directly into the pinned caller array, whose byte size is
        /// the element size times its length, for example 4*n for n uint event ids.
        /// </summary>
        static void GetEventGroupAttribute<T>(IntPtr eventGroup, CUPTI.CUptiEventGroupAttribute attr, T[] array)
            where T : struct
        {
            ulong size = (ulong) (Marshal.SizeOf(typeof (T))*array.Length);
            GCHandle buffer = GCHandle.Alloc(array, GCHandleType.Pinned);
            Verify(CUPTI.cupti_events.CuptiEventGroupGetAttribute(eventGroup, attr, ref size,
                buffer.AddrOfPinnedObject()));
            buffer.Free();
        }

        /// <summary>
        /// Reads a device event-domain attribute with the same pin, write and unbox pattern, used
        /// here for the total instance count of a domain.
        /// </summary>
        static T GetEventDomainAttribute<T>(int device, uint groupDomain, CUPTI.CUptiEventDomainAttribute attr)
            where T : struct
        {
            ulong size = (ulong) Marshal.SizeOf(typeof (T));
            GCHandle buffer = GCHandle.Alloc(new T(), GCHandleType.Pinned);
            Verify(CUPTI.cupti_events.CuptiDeviceGetEventDomainAttribute(device, groupDomain, attr, ref size,
                buffer.AddrOfPinnedObject()));
            T val = (T) buffer.Target;
            buffer.Free();
            return val;
        }

        /// <summary>
        /// Returns the set at index pass by stepping through the native array of CUptiEventGroupSet
        /// structs by the marshaled struct size; pass must be below NumSets.
        /// </summary>
        static unsafe CUPTI.CUptiEventGroupSet GetEventGroups(CUPTI.CUptiEventGroupSets passData, int pass)
        {
            // pass is 0 based
            int offset = Marshal.SizeOf(typeof (CUPTI.CUptiEventGroupSet.__Internal));
            return new CUPTI.CUptiEventGroupSet((void*) new IntPtr(passData.Sets.__Instance.ToInt64() + pass*offset),
                false);
        }

        /// <summary>
        /// Reads the pointer at position index in the native event-group array, stepping by pointer
        /// size; on 64-bit, index 2 is read at byte offset 16.
        /// </summary>
        static IntPtr GetEventGroup(CUPTI.CUptiEventGroupSet set, int index)
        {
            var eventGroupPtr = new IntPtr(set.EventGroups.ToInt64() + index*Marshal.SizeOf(typeof (IntPtr)));
            return Marshal.ReadIntPtr(eventGroupPtr);
        }

        /// <summary>
        /// Returns its argument unchanged; together with LeavePass it marks where the coroutine
        /// pauses before and after the kernel run.
        /// </summary>
        private bool EnterPass(bool result)
        {
            return result;
        }

        private bool LeavePass(bool result)
        {
            return result;
        }

        #endregion

        /// <summary>
        /// Uses the profiling mode to decide whether a launch is one to measure.
        /// ProfileKernelByName matches the name, also with "__prime" appended;
        /// ProfileKernelsByLaunchDims matches the name and requires ld to be in KernelLaunchDims;
        /// ProfileKernelsInModule matches the module name; ProfileSpeedOfLight accepts every
        /// launch. Any other mode gives false.
        /// </summary>
        bool IsCollectingMetricsForKernel(string kernelName, string moduleName, LaunchDims ld)
        {
            bool isCollectingMetricsForKernel = false;

            // check if we should collect the metrics for this kernel
            switch (profilingMode)
            {
                case KernelMetricProfilingModes.ProfileKernelByName:
                    isCollectingMetricsForKernel = this.kernelName == kernelName ||
                                                   this.kernelName + "__prime" == kernelName;
                    break;
                case KernelMetricProfilingModes.ProfileKernelsByLaunchDims:
                    isCollectingMetricsForKernel = this.kernelName == kernelName && KernelLaunchDims.Contains(ld);
                    // Check for swapped launchDims because of a column-vs-row-major mismatch
                    if (!isCollectingMetricsForKernel && this.kernelName == kernelName &&
                        kernelLaunchDims.Contains(new LaunchDims(ld.moduleName, kernelName,
                            new int[6]
                            {
                                ld.launchDims[2], ld.launchDims[1], ld.launchDims[0],
                                ld.launchDims[5], ld.launchDims[4], ld.launchDims[3]
                            }, ld.sharedMemBytes)))
                    {
                    }

                    break;
                case KernelMetricProfilingModes.ProfileKernelsInModule:
                    isCollectingMetricsForKernel = this.moduleName == moduleName;
                    break;
                case KernelMetricProfilingModes.ProfileSpeedOfLight:
                    isCollectingMetricsForKernel = true;
                    break;
            }
            return isCollectingMetricsForKernel;
        }

        /// <summary>
        /// Decides whether this launch starts a new collection. In ProfileKernelsByLaunchDims a
        /// launch qualifies only if ld has no stored results; in the other modes the key is rebuilt
        /// from module and kernel name alone, so different dimensions of one kernel count as one
        /// key. In every mode a key already in isFunctionInstrumented is refused and a new one is
        /// recorded, so each key is instrumented at most once.
        /// </summary>
        bool IsFirstCall(string kernelName, string moduleName, LaunchDims ld)
        {
            var isFirstCall = false;
            // Check if it's the first kernel launch
            switch (profilingMode)
            {
                case KernelMetricProfilingModes.ProfileKernelByName:
                    isFirstCall = true;
                    ld =
                        new LaunchDims(moduleName, kernelName); // just use whatever collection launch dims are at hand
                    break;
                case KernelMetricProfilingModes.ProfileKernelsByLaunchDims:
                    isFirstCall = !metricValuesPerLaunchDims.ContainsKey(ld);
                    break;
                case KernelMetricProfilingModes.ProfileKernelsInModule:
                case KernelMetricProfilingModes.ProfileSpeedOfLight:
                    isFirstCall = true;
                    ld = new LaunchDims(moduleName, kernelName);
                    break;
            }

            if (isFirstCall)
            {
                if (isFunctionInstrumented.Contains(ld))
                {
                    isFirstCall = false;
                    return isFirstCall;
                }
                isFunctionInstrumented.Add(ld);
            }

            return isFirstCall;
        }

        #region GPU Profiling functions

        /// <summary>
        /// For a launch chosen for measurement, the first call for its key records the kernel and
        /// launch key, looks up the duration, creates the coroutine and runs it to its first pause.
        /// Later matching launches only step a coroutine that still needs passes.
        /// </summary>
        public override void GpuProfilingBeginKernelLaunch(int id, string name, string declaringModule, int[] launchDims,
            int sharedMemBytes, bool threeDims)
        {
            var ld = new LaunchDims(declaringModule, name, launchDims, sharedMemBytes);

            if (IsCollectingMetricsForKernel(name, declaringModule, ld))
            {
                if (IsFirstCall(name, declaringModule, ld))
                {
                    kernelName = name;
                    collectionLaunchDims = ld; // required for metric collection

                    switch (profilingMode)
                    {
                        case KernelMetricProfilingModes.ProfileKernelsByLaunchDims:
                            // The duration is taken at the position of ld in KernelLaunchDims;
                            // when ld is absent, IndexOf returns -1 and Math.Max maps it to 0, so
                            // an unlisted launch uses the first entry's duration.
                            kernelDuration =
                                KernelDurationPerLaunchDim[Math.Max(0, Array.IndexOf(KernelLaunchDims, ld))];
                            break;
                        case KernelMetricProfilingModes.ProfileKernelByName:
                        case KernelMetricProfilingModes.ProfileKernelsInModule:
                            // Without a recorded duration for the name, the launch is skipped;
                            // IsFirstCall has already recorded its key, so the same key is not
                            // tried again.
                            if (!(KernelDurationPerKernelName?.TryGetValue(name, out kernelDuration) ?? false))
                                return; // something went wrong, we should leave it.
                            break;
                        case KernelMetricProfilingModes.ProfileSpeedOfLight:
                            // Speed-of-light runs continue without a recorded duration and keep
                            // whatever value kernelDuration already holds.
                            KernelDurationPerKernelName?.TryGetValue(name, out kernelDuration);
                            break;
                    }

                    eventCollection = EventCollectionCoroutine();
                    // Runs the coroutine up to its pause just before the kernel; true means it
                    // expects the end hook next.
                    requireMorePasses = eventCollection.MoveNext();
                }
                else if (requireMorePasses)
                    requireMorePasses = eventCollection.MoveNext();
            }
        }

        /// <summary>
        /// After a traced, matching launch, waits for the GPU, stops instruction tracing and steps
        /// the coroutine. Once it reports no more passes, the coroutine and the tracing flag are
        /// cleared so that a later first call can start a new collection.
        /// </summary>
        public override void GpuProfilingEndKernelLaunch(int id, GPUCommandTypes commandType,
            DeviceStreamId streamId, int sharedMemBytes, int[] launchDims, bool threeDims, float occupancy,
            string moduleName, string kernelName, DependencyInfo[] dependencies)
        {
            LaunchDims ld = new LaunchDims(moduleName, kernelName, launchDims, sharedMemBytes);
            if (isTracing && IsCollectingMetricsForKernel(kernelName, moduleName, ld))
            {
                cuda.SynchronizeContext();
                Verify(CUPTI.CUptiActivity.CuptiActivityDisable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_INSTRUCTION_EXECUTION));

                if (requireMorePasses)
                {
                    requireMorePasses = eventCollection.MoveNext();
                }
                if (!requireMorePasses)
                {
                    eventCollection = null;
                    isTracing = false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Every CUPTI result goes through ProfilerUtils.Verify.
        /// </summary>
        static void Verify(CUPTI.CUptiResult result)
        {
            ProfilerUtils.Verify(result);
        }

        #region IKernelMetricProfiler

        /// <summary>
        /// Returns null when no collection finished for exactly this key.
        /// </summary>
        public IDictionary<string, MetricValue> GetMetricValues(LaunchDims launchDims)
        {
            Dictionary<string, MetricValue> values;
            if (metricValuesPerLaunchDims.TryGetValue(launchDims, out values)) return values;
            return null;
        }

        /// <summary>
        /// Returns the first stored result set; LINQ First throws InvalidOperationException when
        /// nothing has been collected yet.
        /// </summary>
        public IDictionary<string, MetricValue> GetAnyMetricValues()
        {
            return metricValuesPerLaunchDims.First().Value;
        }

        /// <summary>
        /// Passes each kernel's accumulated (PC offset, execution count) list, together with
        /// KernelLaunchDims, to ProfilerUtils.StorePcLevelInfo.
        /// </summary>
        public void UpdateLineLevelProgramProfilingInformation(ExtendedProfiler extendedProfiler)
        {
            foreach (var pair in pcExecutions)
                ProfilerUtils.StorePcLevelInfo(extendedProfiler, kernelLaunchDims, pair.Key, pair.Value);
        }

        /// <summary>
        /// Copies the four speed-of-light metrics of each stored key into that kernel's info,
        /// capping each value at 100. If a name is missing from the stored values, for example
        /// because FilterMetricNames dropped it on this device, the dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public void UpdateSpeedOfLightData(ExtendedProfiler extendedProfiler)
        {
            foreach (LaunchDims ld in metricValuesPerLaunchDims.Keys)
            {
                var kernelInfo = extendedProfiler.GetKernelFunctionInfo(ld.moduleName, ld.kernelName);
                var metricValues = metricValuesPerLaunchDims[ld];
                kernelInfo.computeSpeedOfLight = Math.Min(100, Convert.ToDouble(metricValues["sm__sol_pct"].value));
                kernelInfo.memorySpeedOfLight = Math.Min(100, Convert.ToDouble(metricValues["gpu__compute_memory_sol_pct"].value));
                kernelInfo.achievedOccupancy = Math.Min(100, Convert.ToDouble(metricValues["achieved_occupancy"].value));
                kernelInfo.achievedSMEfficiency = Math.Min(100, Convert.ToDouble(metricValues["sm_efficiency"].value));
                extendedProfiler.SetKernelFunctionInfo(ld.moduleName, ld.kernelName, kernelInfo);
            }
        }

        /// <summary>
        /// Assigning explicit launch keys switches ProfileKernelByName to
        /// ProfileKernelsByLaunchDims, so launches are then matched on their dimensions as well.
        /// </summary>
        public LaunchDims[] KernelLaunchDims
        {
            get { return kernelLaunchDims; }
            set {
                kernelLaunchDims = value;
                if(profilingMode == KernelMetricProfilingModes.ProfileKernelByName)
                    profilingMode = KernelMetricProfilingModes.ProfileKernelsByLaunchDims;
            }
        }

        public long[] KernelDurationPerLaunchDim { get; set; }

        public Dictionary<string, long> KernelDurationPerKernelName { get; set; }

        public string KernelName
        {
            get { return kernelName; }
        }

        public long[] KernelCalls { get; set; }

        public KernelMetricProfilingModes ProfilingMode
        {
            get { return profilingMode; }
        }

        public bool SupportsCustomMetrics
        {
            get { return false; }
        }

        #endregion

        /// <summary>
        /// Adds CUDA kernel-level profiling to the capabilities the base class reports.
        /// </summary>
        public override bool QueryCaps(ProfilerCapabilities caps)
        {
            return base.QueryCaps(caps) || caps == ProfilerCapabilities.CUDAKernelLevelProfiling;
        }

        /// <summary>
        /// Assigning a timer disposes the previous one first; Close also disposes and clears it.
        /// </summary>
        public override QEventTimer EventTimer
        {
            get { return eventTimer; }
            set
            {
                eventTimer?.Dispose();
                eventTimer = value;
            }
        }

        #region Callbacks

        /// <summary>
        /// Allocates BUF_SIZE+ALIGN bytes of unmanaged memory, hands CUPTI an 8-byte-aligned
        /// pointer inside it, and stores the distance back to the allocation start in the byte just
        /// before that pointer. Adding ALIGN before masking always leaves a gap of 1 to 8 bytes: a
        /// block at 0x1000 gives 0x1008 with offset 8, and one at 0x1003 gives 0x1008 with offset
        /// 5. A maxNumRecords of 0 lets CUPTI fill as many records as fit.
        /// </summary>
        private unsafe void BufferRequested(byte** buffer, ulong *size, ulong *maxNumRecords)
        {
            var memoryInBytes = Marshal.AllocHGlobal(BUF_SIZE + ALIGN);
            IntPtr alignedMemoryInBytes = (IntPtr)((memoryInBytes.ToInt64() + ALIGN) & (~(ALIGN - 1)));

            *((byte*)alignedMemoryInBytes - 1) = checked((byte)(alignedMemoryInBytes.ToInt64() - memoryInBytes.ToInt64()));
            *buffer = (byte*) alignedMemoryInBytes;

            *size = BUF_SIZE;
            *maxNumRecords = 0;
        }

        /// <summary>
        /// Passes each record in the valid part of the buffer to LogActivity until CUPTI reports
        /// the end, then reports any records dropped for that context and stream. Finally it frees
        /// the block allocated in BufferRequested, using the offset byte stored before the buffer;
        /// this free also runs when validSize is 0.
        /// </summary>
        private unsafe void BufferCompleted(IntPtr context, uint streamId, byte* pBuffer, ulong size,
            ulong validSize)
        {
            CUPTI.CUptiResult status;
            CUPTI.CUptiActivity pActivity = null;

            if (validSize > 0)
            {
                do
                {
                    status = CUPTI.CUptiActivity.CuptiActivityGetNextRecord(pBuffer, validSize, ref pActivity);
                    if (status == CUPTI.CUptiResult.CUPTI_SUCCESS)
                    {
                        LogActivity(pActivity);
                    }
                    else if (status == CUPTI.CUptiResult.CUPTI_ERROR_MAX_LIMIT_REACHED)
                    {
                        // MAX_LIMIT_REACHED marks the end of the valid records, not an error.
                        break;
                    }
                    else
                    {
                        Verify(status);
                        break;
                    }
                } while (true);

                /* report any records dropped from the queue */
                UInt64 dropped = 0;
                CUPTI.CUctx_st ctx = new CUPTI.CUctx_st((void*) context, false);
                Verify(CUPTI.CUptiActivity.CuptiActivityGetNumDroppedRecords(ctx, streamId, ref dropped));
                if (dropped != 0)
                {
                    Console.WriteLine("Dropped {0} activity records", dropped);
                }
            }

            // Recovers the allocation start: an offset byte of 5 before 0x1008 yields 0x1003, the
            // pointer AllocHGlobal returned in BufferRequested.
            Int32 bufferOffsetFromMemoryStart = (Int32) (*((byte*) pBuffer - 1));
            IntPtr memoryStartInBytes = (IntPtr)((void*)((IntPtr)pBuffer - bufferOffsetFromMemoryStart));

            // Rescue the address where the buffer started as an IntPtr
            Marshal.FreeHGlobal(memoryStartInBytes);
        }


        #endregion
    }
}
