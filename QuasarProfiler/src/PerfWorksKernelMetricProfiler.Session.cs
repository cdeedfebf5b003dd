using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using CUPTI;
using Quasar.Utils;

namespace Quasar.Profiler
{
	public partial class PerfWorksKernelMetricProfiler
	{
		/// <summary>
		/// Builds the configuration image that programs the counters of the chip for the
		/// requested metrics (one pass group).
		/// </summary>
		private void GetConfigImage(string chipName, string[] metricNames, out MemorySpan<byte> configImage)
		{
			NVPA_MetricsContext metricsContext = CreateMetricsContext(chipName);
			NVPA_RawMetricsConfig rawMetricsConfig = null;
			try
			{
				NVPA_RawMetricRequest[] rawMetricRequests;
				List<string> metricDependencies;
				GetRawMetricRequests(metricsContext, metricNames, out rawMetricRequests, out metricDependencies, false);

				using (var createParams = new NVPW_RawMetricsConfigCreateParams())
				{
					createParams.ActivityKind = NVPA_ActivityKind.NVPA_ACTIVITY_KIND_PROFILER;
					createParams.PChipName = chipName;
					Verify(nvperf_host.NVPW_RawMetricsConfigCreate(createParams));
					rawMetricsConfig = createParams.PRawMetricsConfig;
				}

				using (var beginParams = new NVPW_RawMetricsConfigBeginPassGroupParams())
				{
					beginParams.StructSize = (ulong) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigBeginPassGroupParams.__Internal));
					beginParams.PRawMetricsConfig = rawMetricsConfig;
					Verify(nvperf_host.NVPW_RawMetricsConfigBeginPassGroup(beginParams));
				}

				var requestPointers = GetRawMetricRequests(rawMetricRequests);
				var requestsHandle = GCHandle.Alloc(requestPointers, GCHandleType.Pinned);
				try
				{
					using (var addParams = new NVPW_RawMetricsConfigAddMetricsParams())
					{
						addParams.StructSize = (ulong) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigAddMetricsParams.__Internal));
						addParams.PRawMetricsConfig = rawMetricsConfig;
						addParams.PRawMetricRequests = requestsHandle.AddrOfPinnedObject();
						addParams.NumMetricRequests = (ulong) rawMetricRequests.Length;
						Verify(nvperf_host.NVPW_RawMetricsConfigAddMetrics(addParams));
					}
				}
				finally
				{
					requestsHandle.Free();
				}

				using (var endParams = new NVPW_RawMetricsConfigEndPassGroupParams())
				{
					endParams.StructSize = (ulong) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigEndPassGroupParams.__Internal));
					endParams.PRawMetricsConfig = rawMetricsConfig;
					Verify(nvperf_host.NVPW_RawMetricsConfigEndPassGroup(endParams));
				}

				using (var generateParams = new NVPW_RawMetricsConfigGenerateConfigImageParams())
				{
					generateParams.StructSize = (ulong) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal));
					generateParams.PRawMetricsConfig = rawMetricsConfig;
					Verify(nvperf_host.NVPW_RawMetricsConfigGenerateConfigImage(generateParams));
				}

				// the first call asks for the size, the second one copies the image
				using (var imageParams = new NVPW_RawMetricsConfigGetConfigImageParams())
				{
					imageParams.StructSize = (ulong) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigGetConfigImageParams.__Internal));
					imageParams.PRawMetricsConfig = rawMetricsConfig;
					imageParams.BytesAllocated = 0;
					imageParams.PBuffer = IntPtr.Zero;
					Verify(nvperf_host.NVPW_RawMetricsConfigGetConfigImage(imageParams));

					configImage = new MemorySpan<byte>(new byte[imageParams.BytesCopied]);
					imageParams.BytesAllocated = (ulong) configImage.Length;
					imageParams.PBuffer = configImage.Pointer;
					Verify(nvperf_host.NVPW_RawMetricsConfigGetConfigImage(imageParams));
				}
			}
			finally
			{
				if (rawMetricsConfig != null)
				{
					using (var destroyParams = new NVPW_RawMetricsConfigDestroyParams())
					{
						destroyParams.StructSize = (ulong) Marshal.SizeOf(typeof(NVPW_RawMetricsConfigDestroyParams.__Internal));
						destroyParams.PRawMetricsConfig = rawMetricsConfig;
						nvperf_host.NVPW_RawMetricsConfigDestroy(destroyParams);
					}
				}
				DestroyMetricsContext(metricsContext);
			}
		}

		/// <summary>
		/// Builds the prefix of the counter data image: the layout of the counters that the
		/// requested metrics are evaluated from.
		/// </summary>
		private unsafe void GetCounterDataPrefixImage(string chipName, string[] metricNames, out byte[] counterDataImagePrefix)
		{
			NVPA_MetricsContext metricsContext = CreateMetricsContext(chipName);
			NVPA_CounterDataBuilder builder = null;
			try
			{
				NVPA_RawMetricRequest[] rawMetricRequests;
				List<string> metricDependencies;
				GetRawMetricRequests(metricsContext, metricNames, out rawMetricRequests, out metricDependencies, false);

				using (var createParams = new NVPW_CounterDataBuilderCreateParams())
				{
					createParams.PChipName = chipName;
					Verify(nvperf_host.NVPW_CounterDataBuilderCreate(createParams));
					builder = createParams.PCounterDataBuilder;
				}

				var requestPointers = GetRawMetricRequests(rawMetricRequests);
				var requestsHandle = GCHandle.Alloc(requestPointers, GCHandleType.Pinned);
				try
				{
					using (var addParams = new NVPW_CounterDataBuilderAddMetricsParams())
					{
						addParams.PCounterDataBuilder = builder;
						addParams.PRawMetricRequests = requestsHandle.AddrOfPinnedObject();
						addParams.NumMetricRequests = (ulong) rawMetricRequests.Length;
						Verify(nvperf_host.NVPW_CounterDataBuilderAddMetrics(addParams));
					}
				}
				finally
				{
					requestsHandle.Free();
				}

				using (var prefixParams = new NVPW_CounterDataBuilderGetCounterDataPrefixParams())
				{
					prefixParams.PCounterDataBuilder = builder;
					prefixParams.BytesAllocated = 0;
					prefixParams.PBuffer = null;
					Verify(nvperf_host.NVPW_CounterDataBuilderGetCounterDataPrefix(prefixParams));

					counterDataImagePrefix = new byte[prefixParams.BytesCopied];
					fixed (byte* buffer = counterDataImagePrefix)
					{
						prefixParams.BytesAllocated = (ulong) counterDataImagePrefix.Length;
						prefixParams.PBuffer = buffer;
						Verify(nvperf_host.NVPW_CounterDataBuilderGetCounterDataPrefix(prefixParams));
					}
				}
			}
			finally
			{
				if (builder != null)
				{
					using (var destroyParams = new NVPW_CounterDataBuilderDestroyParams())
					{
						destroyParams.PCounterDataBuilder = builder;
						nvperf_host.NVPW_CounterDataBuilderDestroy(destroyParams);
					}
				}
				DestroyMetricsContext(metricsContext);
			}
		}

		/// <summary>
		/// Allocates and initializes the counter data image (one range) and its scratch buffer.
		/// </summary>
		private unsafe void CreateCounterDataImage(byte[] counterDataImagePrefix, out MemorySpan<byte> counterDataImage, out MemorySpan<byte> counterDataScratchBuffer)
		{
			fixed (byte* prefix = counterDataImagePrefix)
			using (var options = new CUptiProfilerCounterDataImageOptions())
			{
				options.PCounterDataPrefix = prefix;
				options.CounterDataPrefixSize = (ulong) counterDataImagePrefix.Length;
				options.MaxNumRanges = 1;
				options.MaxNumRangeTreeNodes = 1;
				options.MaxRangeNameLength = 64;
				ulong sizeofOptions = (ulong) Marshal.SizeOf(typeof(CUptiProfilerCounterDataImageOptions.__Internal));

				using (var sizeParams = new CUptiProfilerCounterDataImageCalculateSizeParams())
				{
					sizeParams.SizeofCounterDataImageOptions = sizeofOptions;
					sizeParams.POptions = options.__Instance;
					Verify(cupti_profiler_target.CuptiProfilerCounterDataImageCalculateSize(sizeParams));
					counterDataImage = new MemorySpan<byte>(new byte[sizeParams.CounterDataImageSize]);
				}

				using (var initParams = new CUptiProfilerCounterDataImageInitializeParams())
				{
					initParams.SizeofCounterDataImageOptions = sizeofOptions;
					initParams.POptions = options.__Instance;
					initParams.CounterDataImageSize = (ulong) counterDataImage.Length;
					initParams.PCounterDataImage = (byte*) counterDataImage.Pointer;
					Verify(cupti_profiler_target.CuptiProfilerCounterDataImageInitialize(initParams));
				}
			}

			using (var scratchSizeParams = new CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams())
			{
				scratchSizeParams.StructSize = (ulong) Marshal.SizeOf(typeof(CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams.__Internal));
				scratchSizeParams.CounterDataImageSize = (ulong) counterDataImage.Length;
				scratchSizeParams.PCounterDataImage = counterDataImage.Pointer;
				Verify(cupti_profiler_target.CuptiProfilerCounterDataImageCalculateScratchBufferSize(scratchSizeParams));
				counterDataScratchBuffer = new MemorySpan<byte>(new byte[scratchSizeParams.CounterDataScratchBufferSize]);
			}

			using (var scratchParams = new CUptiProfilerCounterDataImageInitializeScratchBufferParams())
			{
				scratchParams.StructSize = (ulong) Marshal.SizeOf(typeof(CUptiProfilerCounterDataImageInitializeScratchBufferParams.__Internal));
				scratchParams.CounterDataImageSize = (ulong) counterDataImage.Length;
				scratchParams.PCounterDataImage = counterDataImage.Pointer;
				scratchParams.CounterDataScratchBufferSize = (ulong) counterDataScratchBuffer.Length;
				scratchParams.PCounterDataScratchBuffer = counterDataScratchBuffer.Pointer;
				Verify(cupti_profiler_target.CuptiProfilerCounterDataImageInitializeScratchBuffer(scratchParams));
			}
		}

		/// <summary>
		/// Starts the profiler session on the current context: kernel replay, one range per
		/// kernel launch, collected into the counter data image.
		/// </summary>
		private void InitializeProfilingSession()
		{
			using (var beginSessionParams = new CUptiProfilerBeginSessionParams())
			{
				beginSessionParams.StructSize = (ulong) Marshal.SizeOf(typeof(CUptiProfilerBeginSessionParams.__Internal));
				beginSessionParams.PPriv = IntPtr.Zero;
				beginSessionParams.Ctx = null;
				beginSessionParams.CounterDataImageSize = (ulong) counterDataImage.Length;
				beginSessionParams.PCounterDataImage = counterDataImage.Pointer;
				beginSessionParams.CounterDataScratchBufferSize = (ulong) counterDataScratchBuffer.Length;
				beginSessionParams.PCounterDataScratchBuffer = counterDataScratchBuffer.Pointer;
				beginSessionParams.Range = CUptiProfilerRange.CUPTI_AutoRange;
				beginSessionParams.ReplayMode = CUptiProfilerReplayMode.CUPTI_KernelReplay;
				beginSessionParams.MaxRangesPerPass = 1;
				beginSessionParams.MaxLaunchesPerPass = 1;
				Verify(cupti_profiler_target.CuptiProfilerBeginSession(beginSessionParams));
			}
			profilingSessionInitialized = true;
		}

		/// <summary>
		/// Evaluates the requested metrics on the collected range of the counter data image and
		/// adds them to metricValues (as doubles).
		/// </summary>
		private unsafe void CollectMetrics(int device, Dictionary<string, MetricValue> metricValues)
		{
			if (metricNames.Length == 0)
				return;

			NVPA_MetricsContext metricsContext = CreateMetricsContext(chipName);
			IntPtr[] namePointers = new IntPtr[metricNames.Length];
			try
			{
				using (var setCounterDataParams = new NVPW_MetricsContextSetCounterDataParams())
				{
					setCounterDataParams.PMetricsContext = metricsContext;
					setCounterDataParams.PCounterDataImage = (byte*) counterDataImage.Pointer;
					setCounterDataParams.RangeIndex = 0;
					setCounterDataParams.Isolated = 1;
					Verify(nvperf_host.NVPW_MetricsContextSetCounterData(setCounterDataParams));
				}

				for (int i = 0; i < metricNames.Length; i++)
					namePointers[i] = Marshal.StringToHGlobalAnsi(metricNames[i]);
				double[] values = new double[metricNames.Length];

				fixed (IntPtr* names = namePointers)
				fixed (double* valuePtr = values)
				using (var evaluateParams = new NVPW_MetricsContextEvaluateToGpuValuesParams())
				{
					evaluateParams.PMetricsContext = metricsContext;
					evaluateParams.NumMetrics = (ulong) metricNames.Length;
					evaluateParams.PpMetricNames = new IntPtr(names);
					evaluateParams.PMetricValues = new IntPtr(valuePtr);
					Verify(nvperf_host.NVPW_MetricsContextEvaluateToGpuValues(evaluateParams));
				}

				for (int i = 0; i < metricNames.Length; i++)
				{
					metricValues[metricNames[i]] = new MetricValue()
					{
						kind = CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_DOUBLE,
						shortDescription = metricNames[i],
						longDescription = metricNames[i],
						value = values[i]
					};
				}
			}
			finally
			{
				foreach (IntPtr ptr in namePointers)
					if (ptr != IntPtr.Zero)
						Marshal.FreeHGlobal(ptr);
				DestroyMetricsContext(metricsContext);
			}
		}

		private static NVPA_MetricsContext CreateMetricsContext(string chipName)
		{
			using (var createParams = new NVPW_CUDA_MetricsContextCreateParams())
			{
				createParams.PChipName = chipName;
				Verify(nvperf_cuda_host.NVPW_CUDA_MetricsContextCreate(createParams));
				return createParams.PMetricsContext;
			}
		}

		private static void DestroyMetricsContext(NVPA_MetricsContext metricsContext)
		{
			using (var destroyParams = new NVPW_MetricsContextDestroyParams())
			{
				destroyParams.StructSize = (ulong) Marshal.SizeOf(typeof(NVPW_MetricsContextDestroyParams.__Internal));
				destroyParams.PMetricsContext = metricsContext;
				nvperf_host.NVPW_MetricsContextDestroy(destroyParams);
			}
		}
	}
}
