using GASS.CUDA.Types;
using GASS.CUDA;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using CUPTI;

using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Utils;
using System.Runtime.InteropServices;

namespace Quasar.Profiler
{
	using static ProfilerUtils;
	

	public partial class PerfWorksKernelMetricProfiler : ProfilerBase, IKernelMetricProfiler
	{

		protected static int profilerInitializedCount = 0;


		public unsafe PerfWorksKernelMetricProfiler(IComputationEngine engine,
			KernelMetricProfilingModes profilingMode,
			string kernelName = null,
			string moduleName = null)
		{
			engine.AttachProfiler(this);

			this.engine = engine;
			this.kernelName = kernelName;
			this.moduleName = moduleName;
			this.profilingMode = profilingMode;
			this.kernelLaunchDims = new LaunchDims[0];
			this.KernelDurationPerLaunchDim = new long[0];
			this.KernelCalls = new long[0];

			cuptiVer = GetCUPTIVersion();
			// Versions below 12 lack the profiler and PerfWorks entry points used below.
			if (cuptiVer < 12)
			{
				throw new ApplicationException("PerfWorks kernel metric profiler requires CUDA version 10.0 or higher!");
			}


			// Get GASS context
			engine.QueryProperty(EngineProperties.CUDAContext, 0, out object cudaObj);
			cuda = (CUDA)cudaObj;

			// Get V2 contexts
			int enumDevsCount = 1;
			// If the engine does not report a context count, a single context is assumed.
			if (engine.QueryProperty(EngineProperties.CUDANumContexts, 0, out object devCountObj))
				enumDevsCount = (int)devCountObj;
			this.contexts = new CUctx_st[enumDevsCount];
			for (int i = 0; i < enumDevsCount; ++i)
			{
				engine.QueryProperty(EngineProperties.CUDAContext, i, out object ctxObj);
				contexts[i] = GetCUctxStHandle((CUcontext)ctxObj);
			}


			// Initialize profiler
			InitializeCuPTI();
			chipName = GetChipName(0);

			// Set up activity buffers
			this.funcBufferCompletedRef = BufferCompleted;
			this.funcBufferRequestedRef = BufferRequested;
			Verify(CUptiActivity.CuptiActivityRegisterCallbacks(this.funcBufferRequestedRef, this.funcBufferCompletedRef));

			// Reset created activity objects
			foreach (var pc in sourceLineInfo.Keys.ToArray())
			{
				var value = sourceLineInfo[pc];
				value.executed = 0;
				value.notPredOffThreadsExecuted = 0;
				value.threadsExecuted = 0;
				value.kernelName = null;
				sourceLineInfo[pc] = value;
			}


			// Register activity tracing on all device contexts
			for (int i = 0; i < enumDevsCount; ++i)
				EnableActivityTracing(contexts[i]);


			// Enable CUPTI Driver API subscription interface if necessary
			if (useSubscriptionInterface)
			{
				subscriber = null;
				this.funcCudaAPICallback = cudaAPICallback;
				Verify(cupti_callbacks.CuptiSubscribe(ref subscriber, this.funcCudaAPICallback, IntPtr.Zero));
				Verify(cupti_callbacks.CuptiEnableCallback(1, subscriber, CUPTI.CUptiCallbackDomain.CUPTI_CB_DOMAIN_RUNTIME_API, (uint)CUPTI.CUpti_runtime_api_trace_cbid_enum.CUPTI_RUNTIME_TRACE_CBID_cudaLaunch_v3020));
				Verify(cupti_callbacks.CuptiEnableCallback(1, subscriber, CUPTI.CUptiCallbackDomain.CUPTI_CB_DOMAIN_RUNTIME_API, (uint)CUPTI.CUpti_runtime_api_trace_cbid_enum.CUPTI_RUNTIME_TRACE_CBID_cudaLaunchKernel_v7000));
			}


			// Initialize event timer for timestamp readings
			ulong ctimestampNs = 0;
			Verify(CUptiActivity.CuptiGetTimestamp(ref ctimestampNs));
			this.EventTimer = new CUPTIEventTimer(ctimestampNs);


			// Speed-of-light mode presets the metric list. Assigning MetricNames builds the config
			// and counter images, so this must run after InitializeCuPTI and chipName are set.
			// UpdateSpeedOfLightData later looks these names up by the exact same strings.
			if (this.profilingMode == KernelMetricProfilingModes.ProfileSpeedOfLight)
			{
				this.MetricNames = new string[]
				{
					// Utilization metrics: 
					"sm__throughput.avg.pct_of_peak_sustained_elapsed",
					"gpu__compute_memory_throughput.avg.pct_of_peak_sustained_elapsed",
					// Occupancy metrics: 
					"smsp__cycles_active.avg.pct_of_peak_sustained_elapsed",
					"sm__warps_active.avg.pct_of_peak_sustained_active",
					// Achieved throughput metric:
					"smsp__sass_thread_inst_executed_op_fadd_pred_on.sum",
					"smsp__sass_thread_inst_executed_op_ffma_pred_on.sum",
					"smsp__sass_thread_inst_executed_op_fmul_pred_on.sum",
					"smsp__sass_thread_inst_executed_op_hadd_pred_on.sum",
					"smsp__sass_thread_inst_executed_op_hfma_pred_on.sum",
					"smsp__sass_thread_inst_executed_op_hmul_pred_on.sum",
					"smsp__sass_thread_inst_executed_op_dadd_pred_on.sum",
					"smsp__sass_thread_inst_executed_op_dfma_pred_on.sum",
					"smsp__sass_thread_inst_executed_op_dmul_pred_on.sum",
				};
			}
		}

		/// <summary>
		/// Initializes the CuPTI library and verifies that it is not already initialized.
		/// </summary>
		/// <exception cref="ApplicationException">The loaded CuPTI library is outdated.</exception>
		public static void InitializeCuPTI()
		{
			// Reference count shared by every instance. Only the first call actually initializes
			// CUPTI, and DeinitializeCuPTI undoes it only when the count drops back to zero. The
			// count is raised even if initialization throws, so a failed instance still has to be
			// balanced by a deinitialize.
			if (profilerInitializedCount++ == 0)
			{
				try
				{
					// Initialize
					using (var profilerInitializeParams = new CUptiProfilerInitializeParams())
					{
						profilerInitializeParams.StructSize = (uint) Marshal.SizeOf(typeof(CUptiProfilerInitializeParams.__Internal));
						profilerInitializeParams.PPriv = IntPtr.Zero;
						Verify(cupti_profiler_target.CuptiProfilerInitialize(profilerInitializeParams));
					}
				}
				catch (EntryPointNotFoundException)
				{
					RuntimeSystem.Platforms platform = RuntimeSystem.Platform;
					throw new ApplicationException("The cupti." + (platform == RuntimeSystem.Platforms.Unix ? ".so" : (platform == RuntimeSystem.Platforms.MacOS ? ".dylib" : ".dll")) + " loaded by the application (see module info in about screen) needs to be updated to match cuPTI bundled with CUDA.");
				}
			}
		}

		/// <summary>
		/// Deinitializes the CuPTI library and verifies that it is initialized.
		/// </summary>
		public static void DeinitializeCuPTI()
		{
			// Mirrors InitializeCuPTI, so each call must pair with exactly one earlier initialize.
			// An extra call drives the count negative and later initializations are then skipped.
			if (--profilerInitializedCount == 0)
			{
				try
				{
					using (var profilerDeinitializeParams = new CUptiProfilerDeInitializeParams())
					{
						profilerDeinitializeParams.StructSize = (uint) Marshal.SizeOf(typeof(CUptiProfilerDeInitializeParams.__Internal));
						profilerDeinitializeParams.PPriv = IntPtr.Zero;
						Verify(cupti_profiler_target.CuptiProfilerDeInitialize(profilerDeinitializeParams));
					}
				}
				catch (EntryPointNotFoundException)
				{
				}
			}
		}

		/// <summary>
		/// Gets the chip name of the GPU device by ordinal.
		/// </summary>
		/// <param name="ordinal">The GPU device ordinal.</param>
		/// <returns>The chip name.</returns>
		public static string GetChipName(int ordinal)
		{
			using (var getChipNameParams = new CUptiDeviceGetChipNameParams())
			{
				getChipNameParams.StructSize = (uint) Marshal.SizeOf(typeof(CUptiDeviceGetChipNameParams.__Internal));
				getChipNameParams.DeviceIndex = (ulong)ordinal;
				getChipNameParams.PPriv = IntPtr.Zero;

				Verify(cupti_target.CuptiDeviceGetChipName(getChipNameParams));

				return getChipNameParams.PChipName;
			}
		}


		unsafe void cudaAPICallback(IntPtr userdata, CUptiCallbackDomain domain, uint cbid, IntPtr cbdata)
		{
			CUptiCallbackData cbInfo = new CUptiCallbackData(cbdata.ToPointer(), false);

			if (domain == CUptiCallbackDomain.CUPTI_CB_DOMAIN_RUNTIME_API)
			{
				switch ((CUpti_runtime_api_trace_cbid_enum)cbid)
				{
					case CUpti_runtime_api_trace_cbid_enum.CUPTI_RUNTIME_TRACE_CBID_cudaLaunchKernel_v7000:
					case CUpti_runtime_api_trace_cbid_enum.CUPTI_RUNTIME_TRACE_CBID_cudaLaunch_v3020:
						string name = cbInfo.SymbolName;
						// Launch dimensions come from the first entry of kernelLaunchDims, not
						// from the actual call. When no dimensions were set, a zeroed six-element
						// array is used.
						string moduleName = kernelLaunchDims == null || kernelLaunchDims.Length == 0 ? null : kernelLaunchDims[0].moduleName;
						int[] launchDims = kernelLaunchDims == null || kernelLaunchDims.Length == 0 ? new int[6] : kernelLaunchDims[0].launchDims;
						int shmBytes = kernelLaunchDims == null || kernelLaunchDims.Length == 0 ? 0 : kernelLaunchDims[0].sharedMemBytes;

						// Begin and end profiling hooks are driven from the runtime API enter and
						// exit sites, so the begin and end hooks always bracket a single launch.
						if (cbInfo.CallbackSite == CUptiApiCallbackSite.CUPTI_API_ENTER)
						{
							GpuProfilingBeginKernelLaunch(0, name, moduleName, launchDims, 
								shmBytes, false);
						}
						else if (cbInfo.CallbackSite == CUptiApiCallbackSite.CUPTI_API_EXIT)
						{
							GpuProfilingEndKernelLaunch(0, GPUCommandTypes.KernelLaunch, DeviceStreamId.DefaultStream, 
								shmBytes, launchDims, false, 0, moduleName, name, null);
						}

						break;
				}
			}
		}


		void EnableActivityTracing(CUctx_st context)
		{
			
		}

		void DisableActivityTracing(CUctx_st context)
		{
			
		}


		public static void InitializeProfilerHost()
		{
			NVPW_InitializeHostParams initializeHostParams = new NVPW_InitializeHostParams();
			initializeHostParams.StructSize = (ulong)Marshal.SizeOf(typeof(NVPW_InitializeHostParams.__Internal));
			initializeHostParams.PPriv = IntPtr.Zero;

			Verify(nvperf_host.NVPW_InitializeHost(initializeHostParams));
		}

		/// <summary>
		/// Order matters: the counter data prefix depends on the metric names, and the counter data
		/// image and scratch buffer are built from that prefix before the session starts.
		/// </summary>
		private void SetupMetrics()
		{
			GetConfigImage(chipName, metricNames, out configImage);
			GetCounterDataPrefixImage(chipName, metricNames, out counterDataImagePrefix);
			CreateCounterDataImage(counterDataImagePrefix, out counterDataImage, out counterDataScratchBuffer);
			InitializeProfilingSession();
		}

		/// <summary>
		/// Creates an array of raw metric requests (unevaluated ratios) for a given nvperf context (like cupti counters,
		/// but nvperf metrics can depend on one or more raw metrics and even other metrics to be calculated). The resulting
		/// list contains the full list of metrics to collect, starting from the top level base metrics and ending with the requested metric.
		/// </summary>
		/// <param name="metricsContext">The metrics context from which the list is created.</param>
		/// <param name="metricNames">An array of strings of the metric names.</param>
		/// <param name="rawMetricRequests">Returns an array of raw metric requests created for the metrics context.</param>
		/// <param name="metricDependencies">Returns the raw metric dependencies of all requested metrics.</param>
		/// <param name="storeMetricNamePtrs">A flag determining if metric name pointers should be stored for further use. Should only be set in calls when setting the ProfilerMetricName property.</param>
		private void GetRawMetricRequests(NVPA_MetricsContext metricsContext, string[] metricNames, out NVPA_RawMetricRequest[] rawMetricRequests,  out List<string> metricDependencies, bool storeMetricNamePtrs)
		{
			string reqName;
			bool isolated = true;
			bool keepInstances = false;
			rawMetricRequests = null;
			metricDependencies = new List<string>(); // List of recursive dependencies of all metrics
			
			// A fresh pointer buffer is created for each call that stores name pointers.
			// FilterMetricNames disposes it again after filtering.
			if(storeMetricNamePtrs)
				metricNamePtrs = new MemorySpan<IntPtr>(new IntPtr[metricNames.Length]);

			// Create and manually marshal structs
			for (int i = 0; i < metricNames.Length; i++)
			{
				// Parsing of metric names must be done before querying the specific metric
				ParseMetricNameString(metricNames[i], out reqName, ref isolated, ref keepInstances);

				// The name pointer also needs to be fixed in place, if requested
				if (storeMetricNamePtrs)
					metricNamePtrs[i] = Marshal.StringToHGlobalAnsi(reqName);

				// This overrides whatever the suffix parse set. The requests built below always
				// set KeepInstances to 1 regardless.
				keepInstances = true;

				NVPA_Status status;
				using (NVPW_MetricsContextGetMetricPropertiesBeginParams getPropertiesBeginParams = new NVPW_MetricsContextGetMetricPropertiesBeginParams())
				{
					getPropertiesBeginParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_MetricsContextGetMetricPropertiesBeginParams.__Internal));
					getPropertiesBeginParams.PMetricsContext = metricsContext;
					getPropertiesBeginParams.PMetricName = reqName;
					getPropertiesBeginParams.PpRawMetricDependencies = IntPtr.Zero;
					getPropertiesBeginParams.GpuBurstRate = 0;
					getPropertiesBeginParams.GpuSustainedRate = 0;
					getPropertiesBeginParams.PPriv = IntPtr.Zero;

					// A plain error status is reported as an unsupported metric by its original
					// name, suffix included. Any other failure goes to the generic Verify.
					if ((status = nvperf_host.NVPW_MetricsContextGetMetricPropertiesBegin(getPropertiesBeginParams))
						== NVPA_Status.NVPA_STATUS_ERROR)
					{
						throw new ApplicationException($"The metric \"{metricNames[i]}\" is not supported by the profiling tool.");
					}
					Verify(status);

					// Check for recursive dependency chain of subordinates. This chain ends in the real raw metrics (not extended).
					// The more results, the more the metric depends on.
					IntPtr nextDependency = getPropertiesBeginParams.PpRawMetricDependencies;
					// Walks a null-terminated array of native string pointers. Dependencies are
					// appended without removing duplicates, so two metrics that share a raw
					// counter produce two requests.
					while (Marshal.ReadIntPtr(nextDependency) != IntPtr.Zero)
					{
						var name = Marshal.ReadIntPtr(nextDependency);
						metricDependencies.Add(Marshal.PtrToStringAnsi(name));
						nextDependency = new IntPtr(nextDependency.ToInt64() + IntPtr.Size);
					}

					using (NVPW_MetricsContextGetMetricPropertiesEndParams getPropertiesEndParams = new NVPW_MetricsContextGetMetricPropertiesEndParams())
					{
						getPropertiesEndParams.PPriv = IntPtr.Zero;
						getPropertiesEndParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_MetricsContextGetMetricBaseNamesEndParams.__Internal));
						getPropertiesEndParams.PMetricsContext = metricsContext;

						// Make sure to clean up allocated strings from the NVPW_MetricsContextGetMetricPropertiesBegin function
						Verify(nvperf_host.NVPW_MetricsContextGetMetricPropertiesEnd(getPropertiesEndParams));
					}
				}
			}

			// One request is built per raw dependency, not per requested metric. Isolated takes
			// the value from the last parsed name only.
			rawMetricRequests = new NVPA_RawMetricRequest[metricDependencies.Count];
			for (int i = 0; i < rawMetricRequests.Length; i++)
			{
				var req = new NVPA_RawMetricRequest();
				// Fixed native struct size in bytes. It must match the layout the nvperf library
				// expects.
				req.StructSize = 26;
				req.Isolated = (byte)Convert.ToByte(isolated);
				req.KeepInstances = (byte)1;
				req.PPriv = IntPtr.Zero;
				req.PMetricName = metricDependencies[i];
				
				rawMetricRequests[i] = req;
			}
		}

		/// <summary>
		/// Parses for flags in a NVPA raw metric request.
		/// </summary>
		/// <param name="metricName">The name of the raw metric</param>
		/// <param name="reqName"></param>
		/// <param name="isolated"></param>
		/// <param name="keepInstances"></param>
		private static void ParseMetricNameString(string metricName, out string reqName, ref bool isolated, ref bool keepInstances)
		{
			// Parse the string form of the metric request
			keepInstances = false;
			isolated = true;
			// Suffix grammar: a trailing "+" is stripped first, then one of "$" or "&". "&" clears
			// isolated. Example: "x&+" gives "x" with keepInstances set and isolated cleared,
			// while "x+&" leaves "x+" with isolated cleared.
			if (metricName.EndsWith("+"))
			{
				keepInstances = true;
				metricName = metricName.Substring(0, metricName.Length - 1);
			}
			if (metricName.EndsWith("$"))
				metricName = metricName.Substring(0, metricName.Length - 1);
			else if (metricName.EndsWith("&"))
			{
				metricName = metricName.Substring(0, metricName.Length - 1);
				isolated = false;
			}
			reqName = metricName;
		}

		/// <summary>
		/// Gets the raw metrics request pointers from a set of raw metric requests.
		/// </summary>
		/// <param name="rawMetricRequests">The raw metric requests from which the pointers should be extracted.</param>
		/// <returns></returns>
		private static unsafe NVPA_RawMetricRequest.__Internal[] GetRawMetricRequests(NVPA_RawMetricRequest[] rawMetricRequests) =>
			CoreUtils.Map(rawMetricRequests, (req => *(NVPA_RawMetricRequest.__Internal*)req.__Instance.ToPointer()));


		public string[] MetricNames
		{
			get
			{
				return metricNames;
			}

			// Host initialization and metric setup run only before a profiling session exists.
			// Once a session is running, a new value only changes the list.
			set
			{
				if (!profilingSessionInitialized)
					InitializeProfilerHost();

				// ToArray forces the iterator to run now, so its cleanup in the finally block runs
				// before SetupMetrics is called.
				this.metricNames = FilterMetricNames(value).ToArray();

				if(!profilingSessionInitialized)
					SetupMetrics();
			}
		}


		unsafe void LogActivity(CUptiActivity activity) // Logs the activities
		{
			switch (activity.Kind)
			{
				case CUptiActivityKind.CUPTI_ACTIVITY_KIND_SOURCE_LOCATOR:
					CUptiActivitySourceLocator sourceLocator = new CUptiActivitySourceLocator(activity.__Instance.ToPointer(), false);
					sourceLineInfo[sourceLocator.Id] = new SourceLineInfo()
					{
						fileName = sourceLocator.FileName,
						lineNumber = sourceLocator.LineNumber
					};
					break;
				case CUptiActivityKind.CUPTI_ACTIVITY_KIND_INSTRUCTION_EXECUTION:
					CUptiActivityInstructionExecution instruction = new CUptiActivityInstructionExecution(activity.__Instance.ToPointer(), false);

					// Increment all profiling values for the given program counter for the given source line
					if(sourceLineInfo.TryGetValue(instruction.SourceLocatorId, out var sourceInfo))
					{
						sourceInfo.executed += instruction.Executed;
						sourceInfo.threadsExecuted += instruction.ThreadsExecuted;
						sourceInfo.notPredOffThreadsExecuted += instruction.NotPredOffThreadsExecuted;

						// An unknown function id leaves functionInfo null, which clears the kernel
						// name on this line and skips the per-PC entry.
						functionLookup.TryGetValue(instruction.FunctionId, out var functionInfo);
						sourceInfo.kernelName = functionInfo == null ? null : functionInfo.kernelName;

						// SourceLineInfo is a struct, so the updated copy has to be written back
						// or the increments are lost.
						sourceLineInfo[instruction.SourceLocatorId] = sourceInfo; // Write structured back to dict

						// Add this entry
						if (functionInfo != null)
						{
							functionInfo.pcEntries.Add(new PCProfilingInfo()
							{
								pc = instruction.PcOffset,
								executed = instruction.Executed,
								nonPredOffThreadsExecuted = instruction.NotPredOffThreadsExecuted,
								threadsExecuted = instruction.ThreadsExecuted
							});
						}
					}

					break;
				case CUptiActivityKind.CUPTI_ACTIVITY_KIND_FUNCTION:
					CUptiActivityFunction function = new CUptiActivityFunction(activity.__Instance.ToPointer(), false);

					// Create a new function profiling object in the dictionary
					functionLookup[function.Id] = new FunctionProfilingInfo(function.Name);

					break;
				default:
					break;
			}
		}


		public struct SourceLineInfo
		{
			public string fileName;
			public uint lineNumber;
			public ulong notPredOffThreadsExecuted;
			public ulong threadsExecuted;
			public uint executed;
			public string kernelName;
		}

		public class FunctionProfilingInfo
		{
			public string kernelName;
			public List<PCProfilingInfo> pcEntries = new List<PCProfilingInfo>();

			public FunctionProfilingInfo(string kernelName)
			{
				this.kernelName = kernelName;
			}
		}

		public struct PCProfilingInfo
		{
			public uint pc;
			public uint executed;
			public ulong nonPredOffThreadsExecuted, threadsExecuted;
		}


		/// <summary>
		/// Filters a set of metric names and returns only the entries that are unique to the sampler's available tools.
		/// </summary>
		/// <param name="metricNames">The metric names to filter</param>
		/// <returns>The filtered set of metric names unique to this sampler</returns>
		private IEnumerable<string> FilterMetricNames(string[] metricNames)
		{
			NVPW_CUDA_MetricsContextCreateParams metricsContextCreateParams = new NVPW_CUDA_MetricsContextCreateParams();
			metricsContextCreateParams.PPriv = IntPtr.Zero;
			metricsContextCreateParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_CUDA_MetricsContextCreateParams.__Internal));
			metricsContextCreateParams.PChipName = chipName;

			Verify(nvperf_cuda_host.NVPW_CUDA_MetricsContextCreate(metricsContextCreateParams));

			NVPA_MetricsContext metricsContext = metricsContextCreateParams.PMetricsContext;
	
			NVPA_RawMetricsConfig rawMetricsConfig;
			using (NVPW_RawMetricsConfigCreateParams rawMetricsConfigCreateParams = new NVPW_RawMetricsConfigCreateParams())
			{
				rawMetricsConfigCreateParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigCreateParams.__Internal));
				rawMetricsConfigCreateParams.PPriv = IntPtr.Zero;
				rawMetricsConfigCreateParams.ActivityKind = NVPA_ActivityKind.NVPA_ACTIVITY_KIND_PROFILER;
				rawMetricsConfigCreateParams.PChipName = chipName;

				Verify(nvperf_host.NVPW_RawMetricsConfigCreate(rawMetricsConfigCreateParams));

				rawMetricsConfig = rawMetricsConfigCreateParams.PRawMetricsConfig;
			}

			try
			{
				NVPA_RawMetricRequest[] rawMetricRequests;
				List<string> metricStrings;
				using (NVPW_RawMetricsConfigBeginPassGroupParams beginPassGroupParams = new NVPW_RawMetricsConfigBeginPassGroupParams())
				{
					beginPassGroupParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigBeginPassGroupParams.__Internal));
					beginPassGroupParams.PRawMetricsConfig = rawMetricsConfig;

					// Create the raw metric requests for the CUPTI collector
					GetRawMetricRequests(metricsContext, metricNames, out rawMetricRequests, out metricStrings, true);

					// The pinned handle holds the copied request array in place while nvperf reads
					// it.
					var rawMetricRequestPointers = GetRawMetricRequests(rawMetricRequests);
					var rawMetricRequestsHandle = GCHandle.Alloc(rawMetricRequestPointers, GCHandleType.Pinned);
					Verify(nvperf_host.NVPW_RawMetricsConfigBeginPassGroup(beginPassGroupParams));

					using (NVPW_RawMetricsConfigAddMetricsParams addMetricsParams = new NVPW_RawMetricsConfigAddMetricsParams())
					{
						addMetricsParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigAddMetricsParams.__Internal));
						addMetricsParams.PRawMetricsConfig = rawMetricsConfig;
						addMetricsParams.PRawMetricRequests = rawMetricRequestsHandle.AddrOfPinnedObject();

						addMetricsParams.NumMetricRequests = (uint)metricStrings.Count;

						Verify(nvperf_host.NVPW_RawMetricsConfigAddMetrics(addMetricsParams));
					}
				}
				using (NVPW_RawMetricsConfigEndPassGroupParams endPassGroupParams = new NVPW_RawMetricsConfigEndPassGroupParams())
				{
					endPassGroupParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigEndPassGroupParams.__Internal));
					endPassGroupParams.PRawMetricsConfig = rawMetricsConfig;

					Verify(nvperf_host.NVPW_RawMetricsConfigEndPassGroup(endPassGroupParams));
				}
				using (NVPW_RawMetricsConfigGenerateConfigImageParams generateConfigImageParams = new NVPW_RawMetricsConfigGenerateConfigImageParams())
				{
					generateConfigImageParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal));
					generateConfigImageParams.PRawMetricsConfig = rawMetricsConfig;

					Verify(nvperf_host.NVPW_RawMetricsConfigGenerateConfigImage(generateConfigImageParams));
				}
	
				// Check if dependency recursion on metric requirements divided the requests into multiple passes 
				// (only applies to non-sampling metrics)
				ulong numConfigImagesRequired;
				using (NVPW_RawMetricsConfigGetNumPassesParams getNumPassesParams = new NVPW_RawMetricsConfigGetNumPassesParams())
				{
					getNumPassesParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigGetNumPassesParams.__Internal));
					getNumPassesParams.PRawMetricsConfig = rawMetricsConfig;

					Verify(nvperf_host.NVPW_RawMetricsConfigGetNumPasses(getNumPassesParams));

					numConfigImagesRequired = getNumPassesParams.NumPipelinedPasses + getNumPassesParams.NumIsolatedPasses;
					// When more than one pass is needed, the possibility query is issued, but its
					// result is not consumed.
					if (numConfigImagesRequired > 1)
					{
						using (NVPW_RawMetricsConfigIsAddMetricsPossibleParams isAddMetricsPossibleParams = new NVPW_RawMetricsConfigIsAddMetricsPossibleParams())
						{
							isAddMetricsPossibleParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigIsAddMetricsPossibleParams.__Internal));
							isAddMetricsPossibleParams.PRawMetricsConfig = rawMetricsConfig;
							var rawMetricRequestPointers = GetRawMetricRequests(rawMetricRequests);
							var rawMetricRequestsHandle = GCHandle.Alloc(rawMetricRequestPointers, GCHandleType.Pinned);
							isAddMetricsPossibleParams.PRawMetricRequests = rawMetricRequestsHandle.AddrOfPinnedObject();
							isAddMetricsPossibleParams.NumMetricRequests = (ulong)metricStrings.Count;
							isAddMetricsPossibleParams.IsPossible = 0;

							Verify(nvperf_host.NVPW_RawMetricsConfigIsAddMetricsPossible(isAddMetricsPossibleParams));
						}
					}
				}


				// Query the counter properties of the GPU device
				using (var getSupportedMetricsParams = new NVPW_MetricsContextGetCounterPropertiesParams())
				{
					getSupportedMetricsParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_MetricsContextGetCounterPropertiesParams.__Internal));
					getSupportedMetricsParams.PMetricsContext = metricsContext;
					nvperf_host.NVPW_MetricsContextGetCounterProperties(getSupportedMetricsParams);
				}


				// Create a set of supported metric names from the metrics listed for this chip and the raw metric dependencies indicated in the PerfWorks API
				var supportedMetricSet = new HashSet<string>(metricStrings.Concat(GetMetricNames(chipName)));


				// Filter for actually supported metrics
				IEnumerable<string> metricsToUse = metricNames.Where(m =>
				{
					bool iso = true, keep = false;
					ParseMetricNameString(m, out string baseName, ref iso, ref keep);
					return supportedMetricSet.Contains(baseName);
				});

				// Diagnositic messages
				HashSet<string> metricsNotCollected = new HashSet<string>(metricNames.Except(metricsToUse));
				if(metricsNotCollected.Count > 0)
					Console.WriteLine($"The following metrics could not be collected or was not supported by this profiler: {string.Join(", ", metricsNotCollected)}");
			

				// Clean up the buffer of string pointers allocated in the beginning (for the name of the requested metrics)
				if (metricNamePtrs != null)
				{
					metricNamePtrs.Dispose();
					metricNamePtrs = null;
				}

				// Yields the kept metrics in their requested order, with their suffixes preserved.
				foreach (var metric in metricsToUse)
					yield return metric;
			}
			finally
			{
				// Clean up everything
				using (var rawMetricsDestroyParams = new NVPW_RawMetricsConfigDestroyParams())
				{
					rawMetricsDestroyParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigDestroyParams.__Internal));
					rawMetricsDestroyParams.PPriv = IntPtr.Zero;
					rawMetricsDestroyParams.PRawMetricsConfig = rawMetricsConfig;

					Verify(nvperf_host.NVPW_RawMetricsConfigDestroy(rawMetricsDestroyParams));
				}
				using (var metricsContextDestroyParams = new NVPW_MetricsContextDestroyParams())
				{
					metricsContextDestroyParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_MetricsContextDestroyParams.__Internal));
					metricsContextDestroyParams.PPriv = IntPtr.Zero;
					metricsContextDestroyParams.PMetricsContext = metricsContext;

					Verify(nvperf_host.NVPW_MetricsContextDestroy(metricsContextDestroyParams));
				}
				metricsContextCreateParams.Dispose();
			}
		}


		public override void Close()
		{
			// The context is synchronized first so that pending kernels finish and their activity
			// records reach the buffers before the flush.
			cuda.SynchronizeContext();

			// Flush single left-over record
			Verify(CUptiActivity.CuptiActivityFlushAll(0));

			// Remove activity registration
			for (int i = 0; i < contexts.Length; ++i)
				DisableActivityTracing(contexts[i]);

			// Close down cupti callback interface
			if(useSubscriptionInterface)
				Verify(cupti_callbacks.CuptiUnsubscribe(subscriber));



			// Close down all profiling event collection coroutines if not all was complete
			if (this.eventCollection != null)
			{
				// If the coroutine is paused at a step that returned true, one more step is taken.
				// If it still cannot finish, the warning below reports the unfinished collection.
				if (this.eventCollection.Current)
				{
					this.eventCollection.MoveNext();
					this.eventCollection = null;
				}

				if (this.eventCollection != null)
					Console.WriteLine("Warning: not enough kernel passes to collect the metrics");
			}



			// If a session was initialized, call deinit on finish
			if (profilingSessionInitialized)
			{
				using (CUptiProfilerEndSessionParams endSessionParams = new CUptiProfilerEndSessionParams())
				{
					endSessionParams.StructSize = (uint)Marshal.SizeOf(typeof(CUptiProfilerEndSessionParams.__Internal));
					endSessionParams.PPriv = IntPtr.Zero;
					endSessionParams.Ctx = null;

					Verify(cupti_profiler_target.CuptiProfilerEndSession(endSessionParams));
				}
					

				profilingSessionInitialized = false;
			}


			// Deinitialize CUPTI
			DeinitializeCuPTI();

			eventTimer?.Dispose();
			eventTimer = null;


			counterDataImage?.Dispose();
			counterDataImage = null;
			counterDataScratchBuffer?.Dispose();
			counterDataScratchBuffer = null;
			configImage?.Dispose();
			configImage = null;

			if (metricNamePtrs != null)
			{
				metricNamePtrs.Dispose();
				metricNamePtrs = null;
			}
		}


		
		/// <summary>
		/// A coroutine advanced by the kernel launch hooks. Each yield true waits for the next
		/// begin or end of a matching kernel launch, and yield false signals that collection is
		/// done. Metric passes come first, then a separate instruction-execution trace.
		/// </summary>
		public IEnumerator<bool> EventCollectionCoroutine()
		{
			// Start kernel profiling
			isTracing = true;

			Console.WriteLine("Start tracing '{0}' with launch parameters blkcnt={1} blkdim={2}", kernelName,
				collectionLaunchDims.GridSizeString, collectionLaunchDims.BlockSizeString);

			int device = cuda.CurrentDevice.Handle.Pointer;

			//  Only collect metrics, if required
			if (this.metricNames.Length > 0)
			{
				// Perform multiple passes
				var setConfigParams = new CUptiProfilerSetConfigParams();
				// Fixed native struct size in bytes, which must match the CUPTI layout. The same
				// applies to the other literal StructSize values here.
				setConfigParams.StructSize = 56;
				setConfigParams.PPriv = IntPtr.Zero;
				setConfigParams.Ctx = null;
				// Uses a single nesting level at level 1, so one range covers the whole profiled
				// launch.
				setConfigParams.MinNestingLevel = 1;
				setConfigParams.NumNestingLevels = 1;
				setConfigParams.TargetNestingLevel = 0;
				setConfigParams.PassIndex = 0;

				SetConfig(setConfigParams);

				var enableProfilingParams = new CUptiProfilerEnableProfilingParams();
				enableProfilingParams.StructSize = (uint)Marshal.SizeOf(typeof(CUptiProfilerEnableProfilingParams.__Internal));
				enableProfilingParams.PPriv = IntPtr.Zero;
				enableProfilingParams.Ctx = null;

				var disableProfilingParams = new CUptiProfilerDisableProfilingParams();
				disableProfilingParams.StructSize = (uint)Marshal.SizeOf(typeof(CUptiProfilerDisableProfilingParams.__Internal));
				disableProfilingParams.PPriv = IntPtr.Zero;
				disableProfilingParams.Ctx = null;

				// Without replay, every pass needs its own kernel execution, so the loop yields
				// once per launch hook until CUPTI reports that all passes have been submitted.
				if (!enableReplay)
				{
					setConfigParams.PassIndex = 0;

					Verify(cupti_profiler_target.CuptiProfilerSetConfig(setConfigParams));


					// Need to wrap in a begin pass/end pass session, as each pass contains one set of counters
					var beginPassParams = new CUptiProfilerBeginPassParams();
					beginPassParams.StructSize = (uint)Marshal.SizeOf(typeof(CUptiProfilerBeginPassParams.__Internal));
					beginPassParams.Ctx = null;
					beginPassParams.PPriv = IntPtr.Zero;

					var endPassParams = new CUptiProfilerEndPassParams();
					endPassParams.StructSize = 24;
					endPassParams.Ctx = null;
					endPassParams.PPriv = IntPtr.Zero;
					endPassParams.AllPassesSubmitted = 0;
					endPassParams.PassIndex = 0;
					endPassParams.TargetNestingLevel = setConfigParams.TargetNestingLevel;

					// Multiple passes, result gathering loop:
					// In each iteration, we will profile 1 pass.
					do
					{
						Verify(cupti_profiler_target.CuptiProfilerBeginPass(beginPassParams));

						// Re-enabling profiling for each pass is required for accurate results
						Verify(cupti_profiler_target.CuptiProfilerEnableProfiling(enableProfilingParams));

						// Pauses until the launch ends, so profiling covers exactly one kernel
						// execution.
						yield return true;

						Verify(cupti_profiler_target.CuptiProfilerDisableProfiling(disableProfilingParams));

						yield return true;

						Verify(cupti_profiler_target.CuptiProfilerEndPass(endPassParams));

					} while (endPassParams.AllPassesSubmitted == 0);



					using (var flushCounterDataParams = new CUptiProfilerFlushCounterDataParams())
					{
						flushCounterDataParams.StructSize = 24;
						flushCounterDataParams.PPriv = IntPtr.Zero;
						flushCounterDataParams.Ctx = null;
						flushCounterDataParams.NumRangesDropped = 0;
						flushCounterDataParams.NumTraceBytesDropped = 0;

						Verify(cupti_profiler_target.CuptiProfilerFlushCounterData(flushCounterDataParams));
					}

					beginPassParams.Dispose();
					endPassParams.Dispose();
				}
				else
				{
					// With replay, CUPTI repeats the kernel itself, so a single enabled launch
					// gathers every pass.
					setConfigParams.PassIndex = 0;

					Verify(cupti_profiler_target.CuptiProfilerSetConfig(setConfigParams));

					Verify(cupti_profiler_target.CuptiProfilerEnableProfiling(enableProfilingParams));

					// Trace user kernel code
					yield return true;

					Verify(cupti_profiler_target.CuptiProfilerDisableProfiling(disableProfilingParams));


					using (var flushCounterDataParams = new CUptiProfilerFlushCounterDataParams())
					{
						flushCounterDataParams.StructSize = 24;
						flushCounterDataParams.PPriv = IntPtr.Zero;
						flushCounterDataParams.Ctx = null;
						flushCounterDataParams.NumRangesDropped = 0;
						flushCounterDataParams.NumTraceBytesDropped = 0;

						Verify(cupti_profiler_target.CuptiProfilerFlushCounterData(flushCounterDataParams));
					}
				}

				enableProfilingParams.Dispose();
				disableProfilingParams.Dispose();
				setConfigParams.Dispose();



				// Unset config
				using (var unsetConfigParams = new CUptiProfilerUnsetConfigParams())
				{
					unsetConfigParams.StructSize = (uint)Marshal.SizeOf(typeof(CUptiProfilerUnsetConfigParams.__Internal));
					unsetConfigParams.PPriv = IntPtr.Zero;
					unsetConfigParams.Ctx = null;

					Verify(cupti_profiler_target.CuptiProfilerUnsetConfig(unsetConfigParams));
				}
				


				// Result generation and printing loop
				var metricValues = metricValuesPerLaunchDims[collectionLaunchDims] = new Dictionary<string, MetricValue>();
				// Written into the result dictionary before CollectMetrics runs.
				metricValues["kernel_duration"] = new MetricValue()
				{
					kind = CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_DOUBLE,
					shortDescription = "Kernel duration",
					longDescription = "The kernel function execution time", 
					value = kernelDuration * 1e-9 // Measured in ns
				};


				// Gather all metric values
				CollectMetrics(device, metricValues);
			}
			else
				yield return true;



			// Call back coroutine to collect instruction traces
			yield return true;


			// Collect instruction execution activities
			// Trigger profiling management in cupti callback
			instructionTracingMode = true;

			// Onload the activity, which is profiled in the subfunction
			Verify(CUptiActivity.CuptiActivityEnable(CUptiActivityKind.CUPTI_ACTIVITY_KIND_INSTRUCTION_EXECUTION));

			yield return true;

			// Remove activity
			Verify(CUptiActivity.CuptiActivityDisable(CUptiActivityKind.CUPTI_ACTIVITY_KIND_INSTRUCTION_EXECUTION));

			instructionTracingMode = false;

			yield return false;
		}

		/// <summary>
		/// Sets the specified config image for a profiler set config parameters structure
		/// </summary>
		/// <param name="setConfigParams">The set config parameters</param>
		private unsafe void SetConfig(CUptiProfilerSetConfigParams setConfigParams)
		{
			// Set the config image etc for the set config struct
			setConfigParams.ConfigSize = (ulong) configImage.Length;
			setConfigParams.PConfig = (byte*) configImage.Pointer.ToPointer();
		}

		/// <summary>
		/// Determines whether a kernel with the specified name and declaring module name should be traced
		/// according to what metrics were requested on this profiler.
		/// </summary>
		/// <param name="kernelName">The name of the kernel to check</param>
		/// <param name="moduleName">The module name containing the kernel </param>
		/// <param name="ld"></param>
		/// <returns>True if the kernel invocation should be collected.</returns>
		private bool IsCollectingMetricsForKernel(string kernelName, string moduleName, LaunchDims ld)
		{
			bool traceKernelMetrics = false;

			switch (profilingMode)
			{
				case KernelMetricProfilingModes.ProfileKernelByName:
					// The "__prime" variant of the named kernel also matches.
					traceKernelMetrics = this.kernelName == kernelName || this.kernelName + "__prime" == kernelName;
					break;
				case KernelMetricProfilingModes.ProfileKernelsByLaunchDims:
					traceKernelMetrics =
						this.kernelName == kernelName && this.KernelLaunchDims.Contains(ld);
					break;
				case KernelMetricProfilingModes.ProfileKernelsInModule:
					traceKernelMetrics = this.moduleName == moduleName;
					break;
				case KernelMetricProfilingModes.ProfileSpeedOfLight:
					// Every kernel matches in this mode.
					traceKernelMetrics = true; // Profile all (as all kernels will be fused into a single giant kernel)
					break;
			}

			return traceKernelMetrics;
		}

		/// <summary>
		/// Determines if this is the first invocation we want to record data from the kernel.
		/// </summary>
		/// <param name="kernelName"></param>
		/// <param name="moduleName"></param>
		/// <param name="ld"></param>
		/// <returns></returns>
		private bool IsFirstCall(string kernelName, string moduleName, LaunchDims ld)
		{
			bool first = false;

			switch (profilingMode)
			{
				case KernelMetricProfilingModes.ProfileKernelByName:
					// For kernel pattern matching, any instance during execution works
					first = true;
					// Only the module and kernel name form the key here, so for a given name every
					// launch size counts as one kernel and is profiled once.
					ld = new LaunchDims(moduleName, kernelName);
					break;
				case KernelMetricProfilingModes.ProfileKernelsByLaunchDims:
					// Each distinct launch size is profiled once, until results for it exist.
					first = !metricValuesPerLaunchDims.ContainsKey(ld);
					break;
				case KernelMetricProfilingModes.ProfileKernelsInModule:
				case KernelMetricProfilingModes.ProfileSpeedOfLight:
					first = true;
					ld = new LaunchDims(moduleName, kernelName);
					break;
				default:
					break;
			}

			if (first)
			{
				// isFunctionInstrumented is never cleared, so each key starts collection at most
				// once for this profiler's lifetime.
				if (isFunctionInstrumented.Contains(ld))
					return false;
				else
					isFunctionInstrumented.Add(ld);
			}

			return first;
		}

		public override void GpuProfilingBeginKernelLaunch(int id, string name, string declaringModule, int[] launchDims, int sharedMemBytes, bool threeDims)
		{
			var ld = new LaunchDims(declaringModule, name, launchDims, sharedMemBytes);

			if (IsCollectingMetricsForKernel(name, declaringModule, ld))
			{
				// Only profile our specific order of kernel passes as we are only required to gather total profiling data by pass etc.
				if (IsFirstCall(name, declaringModule, ld))
				{
					kernelName = name;
					this.collectionLaunchDims = ld;

					switch (profilingMode)
					{
						case KernelMetricProfilingModes.ProfileKernelsByLaunchDims:
							// Try to fetch kernel timing for this launch
							kernelDuration = this.KernelDurationPerLaunchDim[Math.Max(0, Array.IndexOf(this.KernelLaunchDims, ld))];
							break;
						case KernelMetricProfilingModes.ProfileKernelByName:
						case KernelMetricProfilingModes.ProfileKernelsInModule:
							// For 'avg' metrics, use the time measured for this kernel instead
							if (this.KernelDurationPerKernelName?.TryGetValue(name, out kernelDuration) != true)
								return;
							break;
						case KernelMetricProfilingModes.ProfileSpeedOfLight:
							// We need to use the same bounds for the same kernel if called from multiple locations, 
							// thus always use the time measured from profiling mode "ProfileKernelsInModule"
							this.KernelDurationPerKernelName?.TryGetValue(name, out kernelDuration);
							break;
					}

					eventCollection = EventCollectionCoroutine();
					// Runs the coroutine up to its first yield, which for metric collection
					// enables profiling right before the launch proceeds.
					requireMorePasses = eventCollection.MoveNext();
				}
				else if (requireMorePasses)
					requireMorePasses = eventCollection.MoveNext();
			}
		}

		public override void GpuProfilingEndKernelLaunch(int id, GPUCommandTypes commandType, DeviceStreamId streamId, 
			int sharedMemBytes, int[] launchDims, bool threeDims, float occupancy, string moduleName, string kernelName,
			DependencyInfo[] dependencies)
		{
			var ld = new LaunchDims(moduleName, kernelName, launchDims, sharedMemBytes);

			if (isTracing && IsCollectingMetricsForKernel(kernelName, moduleName, ld))
			{
				// Each begin and end hook advances the coroutine by one step, which pairs the
				// enable and disable calls with a single launch.
				if (requireMorePasses)
					requireMorePasses = this.eventCollection.MoveNext();

				// No more passes to do - break out of loop
				if (!requireMorePasses)
				{
					this.eventCollection = null;
					isTracing = false;
				}
			}
		}

		
		public IDictionary<string, MetricValue> GetMetricValues(LaunchDims launchDims)
		{
			if (metricValuesPerLaunchDims.TryGetValue(launchDims, out var values))
				return values;
			return null;
		}


		public void UpdateLineLevelProgramProfilingInformation(ExtendedProfiler extendedProfiler)
		{
			foreach (var function in functionLookup.Values)
				ProfilerUtils.StorePcLevelInfo(extendedProfiler, kernelLaunchDims, function.kernelName,
					function.pcEntries.Select(e => new KeyValuePair<uint, uint>(e.pc, e.executed)));
		}

		public void UpdateSpeedOfLightData(ExtendedProfiler extendedProfiler)
		{
			// Make sure we have all the required data (but for any, as we can only assume that this kernel is the same for any ld)
			foreach (var ld in metricValuesPerLaunchDims.Keys)
			{
				var kernelInfo = extendedProfiler.GetKernelFunctionInfo(ld.moduleName, ld.kernelName);
				var metricValues = metricValuesPerLaunchDims[ld];

				if (kernelInfo == null) continue;

				// Percentages are capped at 100. The dictionary indexer throws if a speed-of-light
				// metric was filtered out as unsupported.
				kernelInfo.computeSpeedOfLight = Math.Min(100, Convert.ToDouble(metricValues["sm__throughput.avg.pct_of_peak_sustained_elapsed"].value));
				kernelInfo.memorySpeedOfLight = Math.Min(100, Convert.ToDouble(metricValues["gpu__compute_memory_throughput.avg.pct_of_peak_sustained_elapsed"].value));
				kernelInfo.achievedOccupancy = Math.Min(100, Convert.ToDouble(metricValues["smsp__cycles_active.avg.pct_of_peak_sustained_elapsed"].value));
				kernelInfo.achievedSMEfficiency = Math.Min(100, Convert.ToDouble(metricValues["sm__warps_active.avg.pct_of_peak_sustained_active"].value));
				// Counts are summed as raw executed instructions. An FMA is counted once here, not
				// as two operations.
				kernelInfo.singlePrecisionFlops =
					Convert.ToInt64(metricValues["smsp__sass_thread_inst_executed_op_fadd_pred_on.sum"].value)
					+ Convert.ToInt64(metricValues["smsp__sass_thread_inst_executed_op_ffma_pred_on.sum"].value)
					+ Convert.ToInt64(metricValues["smsp__sass_thread_inst_executed_op_fmul_pred_on.sum"].value);
				kernelInfo.halfPrecisionFlops =
					Convert.ToInt64(metricValues["smsp__sass_thread_inst_executed_op_hadd_pred_on.sum"].value)
					+ Convert.ToInt64(metricValues["smsp__sass_thread_inst_executed_op_hfma_pred_on.sum"].value)
					+ Convert.ToInt64(metricValues["smsp__sass_thread_inst_executed_op_hmul_pred_on.sum"].value);
				kernelInfo.doublePrecisionFlops =
					Convert.ToInt64(metricValues["smsp__sass_thread_inst_executed_op_dadd_pred_on.sum"].value)
					+ Convert.ToInt64(metricValues["smsp__sass_thread_inst_executed_op_dfma_pred_on.sum"].value)
					+ Convert.ToInt64(metricValues["smsp__sass_thread_inst_executed_op_dmul_pred_on.sum"].value);

				extendedProfiler.SetKernelFunctionInfo(ld.moduleName, ld.kernelName, kernelInfo);
			}
		}

		public IDictionary<string, MetricValue> GetAnyMetricValues()
		{
			// Throws if no metrics have been collected yet.
			return metricValuesPerLaunchDims.First().Value;
		}


		public LaunchDims[] KernelLaunchDims
		{
			get => this.kernelLaunchDims;
			set
			{
				this.kernelLaunchDims = value;

				// Setting launch dimensions switches name-based profiling to per-launch-size
				// profiling. Other modes are left unchanged.
				if (profilingMode == KernelMetricProfilingModes.ProfileKernelByName)
					profilingMode = KernelMetricProfilingModes.ProfileKernelsByLaunchDims;
			}
		}

		public long[] KernelDurationPerLaunchDim
		{
			get;
			set;
		}

		public Dictionary<string, long> KernelDurationPerKernelName
		{
			get;
			set;
		}

		public string KernelName
		{
			get => kernelName;
		}

		public long[] KernelCalls
		{
			get;
			set;
		}

		public string ChipName
		{
			get => chipName;
		}

		public KernelMetricProfilingModes ProfilingMode
		{
			get => profilingMode;
		}

		public bool SupportsCustomMetrics
		{
			get => true;
		}

		public override bool QueryCaps(ProfilerCapabilities caps)
		{
			return base.QueryCaps(caps) || caps == ProfilerCapabilities.CUDAKernelLevelProfiling;
		}

		public override QEventTimer EventTimer
		{
			get => eventTimer;
			set
			{
				eventTimer?.Dispose();
				eventTimer = value;
			}
		}


		/// <summary>
		/// Queries for metric names supported by CUPTI for the given chipName
		/// </summary>
		/// <param name="chipName"></param>
		/// <returns></returns>
		public static string[] GetMetricNames(string chipName)
		{
			NVPW_CUDA_MetricsContextCreateParams metricsContextCreateParams = new NVPW_CUDA_MetricsContextCreateParams();

			// Create MetricsContext
			metricsContextCreateParams.PPriv = IntPtr.Zero;
			metricsContextCreateParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_CUDA_MetricsContextCreateParams.__Internal));
			metricsContextCreateParams.PChipName = chipName;
			Verify(nvperf_cuda_host.NVPW_CUDA_MetricsContextCreate(metricsContextCreateParams));
			NVPA_MetricsContext metricsContext = metricsContextCreateParams.PMetricsContext;


			NVPW_MetricsContextGetMetricNamesBeginParams getMetricNamesBeginParams = new NVPW_MetricsContextGetMetricNamesBeginParams();
			var structSize = (uint) Marshal.SizeOf(typeof(NVPW_MetricsContextGetMetricNamesBeginParams.__Internal));
			getMetricNamesBeginParams.StructSize = structSize;
			getMetricNamesBeginParams.HidePctOfPeakSubMetrics = 0;
			getMetricNamesBeginParams.HidePctOfPeakSubMetricsOnThroughputs = 0;
			getMetricNamesBeginParams.HidePeakSubMetrics = 0;
			getMetricNamesBeginParams.HidePerCycleSubMetrics = 0;
			getMetricNamesBeginParams.NumMetrics = 0;
			getMetricNamesBeginParams.PMetricsContext = metricsContext;
			getMetricNamesBeginParams.PpMetricNames = IntPtr.Zero;
			getMetricNamesBeginParams.PPriv = IntPtr.Zero;
			Verify(nvperf_host.NVPW_MetricsContextGetMetricNamesBegin(getMetricNamesBeginParams));


			// Copy all metric names and clean up query objects
			string[] names = new string[getMetricNamesBeginParams.NumMetrics];

			try
			{
				for (int i = 0; i < names.Length; i++)
				{
					// Reads the i-th entry of the native string pointer array. The strings are
					// copied before the End call releases them.
					IntPtr elem = new IntPtr(getMetricNamesBeginParams.PpMetricNames.ToInt64() + (i * IntPtr.Size));
					IntPtr name = Marshal.ReadIntPtr(elem);
					names[i] = Marshal.PtrToStringAnsi(name);
				}
			}
			finally
			{
				using (NVPW_MetricsContextGetMetricNamesEndParams getMetricNamesEndParams = new NVPW_MetricsContextGetMetricNamesEndParams())
				{
					getMetricNamesEndParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_MetricsContextGetMetricNamesEndParams.__Internal));
					getMetricNamesEndParams.PMetricsContext = metricsContext;
					getMetricNamesEndParams.PPriv = IntPtr.Zero;
					Verify(nvperf_host.NVPW_MetricsContextGetMetricNamesEnd(getMetricNamesEndParams));
				}

				using (var destroyParams = new NVPW_MetricsContextDestroyParams())
				{
					destroyParams.StructSize = (uint) Marshal.SizeOf(typeof(NVPW_MetricsContextDestroyParams.__Internal));
					destroyParams.PMetricsContext = metricsContext;
					destroyParams.PPriv = IntPtr.Zero;
					Verify(nvperf_host.NVPW_MetricsContextDestroy(destroyParams));
				}

				// Runs in finally, so the native name list and the metrics context are released
				// even if copying throws.
				getMetricNamesBeginParams?.Dispose();
			}

			return names;
		}






		unsafe void BufferRequested(byte** buffer, ulong* size, ulong* maxNumRecords)
		{
			// ALIGN extra bytes guarantee that BUF_SIZE usable bytes remain after rounding up,
			// since the offset is never more than ALIGN.
			IntPtr rawBuffer = Marshal.AllocHGlobal(BUF_SIZE + ALIGN);
			// Rounds the raw allocation up to the next 8-byte boundary, always moving forward by 1
			// to 8 bytes so there is room for a marker byte just before the returned pointer.
			// Example: raw 0x1003 gives 0x1008 (offset 5); raw 0x1000 gives 0x1008 (offset 8).
			IntPtr buf = new IntPtr((rawBuffer.ToInt64() + ALIGN) & ~(ALIGN - 1));
			*((byte*)buf - 1) = ((byte)(buf.ToInt64() - rawBuffer.ToInt64()));
			*buffer = (byte*)buf.ToPointer();
			*size = BUF_SIZE;
			*maxNumRecords = 0;
		}

		unsafe void BufferCompleted(IntPtr context, uint streamId, byte* alignedPtr, ulong size, ulong validSize)
		{
			// Fetch each activity record
			if (validSize > 0)
			{
				CUptiActivity record = null;
				// Loops until CUPTI reports CUPTI_ERROR_MAX_LIMIT_REACHED, which marks the end of
				// the valid records in this buffer. Any other failure code goes to Verify, and the
				// break only runs if Verify returns.
				do
				{
					// Extract result from next record
					var result = CUptiActivity.CuptiActivityGetNextRecord(alignedPtr, validSize, ref record);
					if (result == CUptiResult.CUPTI_SUCCESS)
						LogActivity(record);
					else if (result == CUptiResult.CUPTI_ERROR_MAX_LIMIT_REACHED)
						break;
					else
					{
						Verify(result);
						break;
					}

				} while (true);

				// Output dropped record count (if any) for this context and streamId to help detect dropped records.
				ulong dropped = 0;
				var ctx = new CUctx_st(context.ToPointer(), false);
				Verify(CUptiActivity.CuptiActivityGetNumDroppedRecords(ctx, streamId, ref dropped));
				if (dropped != 0)
					Console.WriteLine("Dropped {0} activity records", dropped);
			}

			// Free activity buffer
			IntPtr free = new IntPtr((byte*)alignedPtr - *((byte*)alignedPtr - 1));
			// The buffer is freed even when validSize is zero, because each buffer handed out by
			// BufferRequested comes back here exactly once.
			Marshal.FreeHGlobal(free);
		}


	

		// General purpose wrapper which checks return codes for issues
		[System.Diagnostics.DebuggerStepThrough]
		static void Verify(CUptiResult result)
		{
			ProfilerUtils.Verify(result);
		}

		// General purpose wrapper which checks return codes for issues
		[System.Diagnostics.DebuggerStepThrough]
		static void Verify(NVPA_Status status)
		{
			if (status != NVPA_Status.NVPA_STATUS_SUCCESS)
				throw new ApplicationException(status.ToString());
		}

		static unsafe CUctx_st GetCUctxStHandle(CUcontext ctx) =>
			new CUctx_st(ctx.Pointer.ToPointer(), false);

		protected string kernelName;
		protected readonly HashSet<LaunchDims> isFunctionInstrumented = new HashSet<LaunchDims>();
		protected bool isTracing;
		protected bool requireMorePasses = false;

		protected uint cuptiVer;
		protected CUDA cuda;
		/// <summary>
		/// An array of contexts for the V2 API.
		/// </summary>
		protected CUctx_st[] contexts;

		protected IEnumerator<bool> eventCollection;
		protected LaunchDims collectionLaunchDims; // Launch dimension of the collection which is to finish (not required for averaged metrics)
		protected long kernelDuration;

		// Metric data gathering
		protected readonly Dictionary<LaunchDims, Dictionary<string, MetricValue>> metricValuesPerLaunchDims = new Dictionary<LaunchDims, Dictionary<string, MetricValue>>();

		protected string[] metricNames = new string[0];

		// Profiling mode
		protected string moduleName;
		protected string chipName;
		protected KernelMetricProfilingModes profilingMode;
		protected bool profilingSessionInitialized = false;

		protected bool instructionTracingMode;
		protected bool useSubscriptionInterface = true;

		// Subscriber to the CUPTI Profiling events (passed into callback function)
		protected CUptiSubscriber_st subscriber;

		protected bool enableReplay = true;
		protected readonly Dictionary<uint, SourceLineInfo> sourceLineInfo = new Dictionary<uint, SourceLineInfo>();
		protected readonly Dictionary<uint, FunctionProfilingInfo> functionLookup = new Dictionary<uint, FunctionProfilingInfo>();

		protected QEventTimer eventTimer;

		protected IComputationEngine engine;
		protected MemorySpan<byte> configImage, counterDataImage, counterDataScratchBuffer;
		protected byte[] counterDataImagePrefix;
		const int numRanges = 1;
		protected MemorySpan<IntPtr> metricNamePtrs;
		protected const bool singleCallOnly = true;


		// Callback function handlers which must be stored locally (gc may delete)
		protected CUPTI.CUptiBuffersCallbackCompleteFunc funcBufferCompletedRef;
		protected CUPTI.CUptiBuffersCallbackRequestFunc funcBufferRequestedRef;
		CUptiCallbackFunc funcCudaAPICallback;

		protected LaunchDims[] kernelLaunchDims;

		const int BUF_SIZE = 32 * 1024;
		const int ALIGN = 8;


		
	}
}
