/*
 * Collects GPU activity from the CUDA profiling tools interface (CUPTI) and merges it with the
 * timeline events that the host runtime reports. The host-side overrides of the GpuProfilingEnd*
 * methods store per-launch, per-transfer and per-synchronization data and mark the host-created
 * timeline events as ignored. CUPTI hands filled buffers to BufferCompleted, which passes each
 * record to LogActivity; that method adds device-timed events by calling the base methods
 * directly, and driver API records assign each correlation id a sequence slot. Close flushes
 * CUPTI, drops the ignored events, sorts the rest by time and copies the stored host data onto the
 * matching device events in slot order.
 */
using System;
using System.Collections.Generic;
using Quasar;
using Quasar.Computations;
using GASS.CUDA;
using GASS.CUDA.Types;
using CUctx_st = CUPTI.CUctx_st;
using System.Runtime.InteropServices;


namespace Quasar.Profiler
{

	
	/// <summary>
	/// A GPU profiler that utilizes the CUPTI API to capture device activity.
	/// </summary>
	public sealed class CUPTIEventProfiler : ExtendedProfiler
	{
		private const ulong CUPTI_TIMESTAMP_UNKNOWN = 0;
		/// <summary>
		/// Sentinel that a synchronization record uses in its CudaEventId or StreamId field when
		/// that field does not apply; LogActivity then falls back to the CPU stream or to the other
		/// stream.
		/// </summary>
		private const uint CUPTI_SYNCHRONIZATION_INVALID_VALUE = 0xffffffff;
           
		/// <summary>
		/// Version codes as returned by ProfilerUtils.GetCUPTIVersion; CheckCUDAVersion and
		/// GetCUptiActivityKernel compare cuptiVer against these constants.
		/// </summary>
		public const uint CUPTIVER_CUDA_4 = 1;
		public const uint CUPTIVER_CUDA_4_1 = 2;
		public const uint CUPTIVER_CUDA_5 = 3;
		public const uint CUPTIVER_CUDA_5_5 = 4;
		public const uint CUPTIVER_CUDA_6 = 5;
		public const uint CUPTIVER_CUDA_6_5 = 6;
		public const uint CUPTIVER_CUDA_7 = 8;
		public const uint CUPTIVER_CUDA_8 = 9;
		public const uint CUPTIVER_CUDA_9 = 10;
		public const uint CUPTIVER_CUDA_9_1 = 11;
		public const uint CUPTIVER_CUDA_10_0 = 12;
		public const uint CUPTIVER_CUDA_10_2 = 13;

		/// <summary>
		/// Usable size of each activity buffer handed to CUPTI; BufferRequested allocates ALIGN
		/// extra bytes so the returned pointer can be moved up to an 8-byte boundary.
		/// </summary>
		private const int BUF_SIZE = 131072;
		private const int ALIGN = 8;

		//profile data related:
		[NonSerialized]
		private CUPTI.CUptiBuffersCallbackCompleteFunc funcBufferCompletedRef;
		/// <summary>
		/// Both callback delegates are kept in fields so they stay referenced for as long as native
		/// code may call them; a delegate held only by a local could be collected while CUPTI still
		/// holds its function pointer.
		/// </summary>
		[NonSerialized]
		private CUPTI.CUptiBuffersCallbackRequestFunc funcBufferRequestedRef;

		[NonSerialized]
		private ulong timeStampStart = 0;
		/// <summary>
		/// Index of the CPU computation device in computationDeviceData, set by SetDevices; it is
		/// the source or target of host transfers and the device used for events with no known
		/// stream.
		/// </summary>
		[NonSerialized]
		private int cpuDeviceId = 0;
		/// <summary>
		/// Maps a CUPTI device ordinal to an index in computationDeviceData. For example, devices
		/// [CPU, GPU, GPU] give [1, 2], so a record with DeviceId 1 is placed on computation device
		/// 2.
		/// </summary>
		[NonSerialized]
		private int[] gpuDeviceId = null;
		/// <summary>
		/// Running range of CUDA stream ids seen by GetDeviceStreamId; 999 is a starting value that
		/// the first real stream id below it replaces.
		/// </summary>
		[NonSerialized]
		private int maxStreamId = 0;
		[NonSerialized]
		private int minStreamId = 999;

		/// <summary>
		/// Name of the most recent host-reported kernel launch; each memory transfer recorded from
		/// the host side stores a copy of it.
		/// </summary>
		[NonSerialized]
		private string lastKernelName = null;

		/// <summary>
		/// Per-kernel metadata keyed by kernel name. Entries come from host launches (real module
		/// name, threeDims) or from CUPTI kernel records ("(unknown)" module plus register and
		/// memory sizes), whichever arrives first.
		/// </summary>
		private class KernelData
		{
			public string moduleName;
			public string kernelName;
			public int numRegisters;
			public int localSizeBytes;
			public int sharedSizeBytes;
			public bool threeDims;
		};

		[NonSerialized]
		private Dictionary<string, KernelData> kernelData = new Dictionary<string, KernelData>();

		/// <summary>
		/// Correlation id of each driver-API kernel launch mapped to its arrival index (0, 1, 2,
		/// ...). In Close each index becomes a slot that receives the next entry of
		/// kernelEventData.
		/// </summary>
		[NonSerialized]
		private Dictionary<uint, int> kernelEventOrder = new Dictionary<uint, int>();
		/// <summary>
		/// Host-side launch data in the order the runtime reported it; Close pairs entry j with the
		/// j-th filled slot of kernelEventOrder.
		/// </summary>
		[NonSerialized]
		private List<KernelLaunchData> kernelEventData = new List<KernelLaunchData>();
		/// <summary>
		/// Same role as kernelEventOrder, for driver-API memcpy calls, paired with memTransferData.
		/// </summary>
		[NonSerialized]
		private Dictionary<uint, int> memTransferEventOrder = new Dictionary<uint, int>();
		/// <summary>
		/// Same role as kernelEventOrder, for event and context synchronize calls, paired with
		/// synchronizationData.
		/// </summary>
		[NonSerialized]
		private Dictionary<uint, int> synchronizationEventOrder = new Dictionary<uint, int>();

		[NonSerialized]
		private List<MemTransferData> memTransferData = new List<MemTransferData>();
		[NonSerialized]
		private List<SynchronizeData> synchronizationData = new List<SynchronizeData>();


		/// <summary>
		/// CUPTI context id mapped to the index of that context as given by the engine;
		/// synchronization handling uses the result as an index into gpuDeviceId.
		/// </summary>
		[NonSerialized]
		private Dictionary<uint, uint> deviceLookup = new Dictionary<uint, uint>();
		/// <summary>
		/// Filled from CUDA_EVENT records so a later synchronization record can find the context
		/// and stream on which its event was recorded.
		/// </summary>
		[NonSerialized]
		private Dictionary<uint, CudaEventData> cudaEventLookup = new Dictionary<uint, CudaEventData>();
		/// <summary>
		/// Timeline positions of host-created events that Close removes. The compaction there only
		/// matches them when they are added in ascending order without repeats.
		/// </summary>
		[NonSerialized]
		private List<int> ignoredEventIds = new List<int>();

		/// <summary>
		/// Context and stream of one CUDA event, as taken from a CUDA_EVENT activity record.
		/// </summary>
		private struct CudaEventData
		{
			public uint contextId;
			public uint streamId;
		};

		/// <summary>
		/// Host-side details of one kernel launch, copied onto the matching CUPTI kernel event in
		/// Close.
		/// </summary>
		private struct KernelLaunchData
		{
			public float occupancy;
			public int hostEventId;
			public DependencyInfo[] dependencies;
		};

		/// <summary>
		/// Host-side details of one memory transfer. Close only uses the entry when
		/// memTransferBytes equals the byte count of the CUPTI event; isGPUPeer2PeerCopy starts the
		/// search for a second transfer to pair with it.
		/// </summary>
		private struct MemTransferData
		{
			public string lastKernelName;
			public long memTransferBytes;
			public int hostEventId;
			public bool isGPUPeer2PeerCopy;
			public DependencyInfo[] dependencies;
		};

		/// <summary>
		/// Host-side details of one synchronization; Close writes operationName into the kernelName
		/// field of the matched event.
		/// </summary>
		private struct SynchronizeData
		{
			public int hostEventId;
			public string operationName;
			public long timeIssued;
		};


		/// <summary>
		/// One CUPTI context handle per engine context, kept so Close can turn tracing off for each
		/// of them.
		/// </summary>
		[NonSerialized]
		private CUctx_st[] contexts = null;
		[NonSerialized]
		private uint cuptiVer = 0;

		/// <summary>
		/// Parameterless constructor; the field initializers still create the empty collections.
		/// </summary>
		private CUPTIEventProfiler()
		{
		}

		public unsafe CUPTIEventProfiler(IComputationEngine engine)
			: base(engine)
		{
			minStreamId = 999;
			kernelData = new Dictionary<string, KernelData>();

			kernelEventOrder = new Dictionary<uint, int>();
			kernelEventData = new List<KernelLaunchData>();
			memTransferEventOrder = new Dictionary<uint, int>();
			synchronizationEventOrder = new Dictionary<uint, int>();

			memTransferData = new List<MemTransferData>();
			synchronizationData = new List<SynchronizeData>();


			deviceLookup = new Dictionary<uint, uint>();
			cudaEventLookup = new Dictionary<uint, CudaEventData>();
			ignoredEventIds = new List<int>();

			object cudaObj;

			// Profiling needs a CUDA context; without the CUDAContext property the profiler cannot
			// be built at all.
			if (!engine.QueryProperty(EngineProperties.CUDAContext, 0, out cudaObj))
				throw new ApplicationException("CUPTI profiler can only be used for CUDA enabled devices");


			cuptiVer = ProfilerUtils.GetCUPTIVersion();

			GASS.CUDA.CUDA cuda = (GASS.CUDA.CUDA)cudaObj;
			// The CUDA version is encoded as major * 100 + minor, so CUDA 9.1 becomes 901 and is
			// checked against the minimum for the loaded CUPTI version.
			if (!CheckCUDAVersion(cuda.Version.Major * 100 + cuda.Version.Minor))
				throw new ApplicationException(String.Format("The CUDA profiling tools interface (CUPTI " +
					"v{2}) is more recent than the installed " +
					"CUDA version {0}.{1}. Both are not compatible.",
					cuda.Version.Major, cuda.Version.Minor, cuptiVer));


			// Callbacks are registered before tracing is enabled, so CUPTI already has a way to
			// obtain buffers when it produces the first records.
			funcBufferCompletedRef = BufferCompleted;
			funcBufferRequestedRef = BufferRequested;

			// register callbacks
			Verify(CUPTI.CUptiActivity.CuptiActivityRegisterCallbacks(funcBufferRequestedRef, funcBufferCompletedRef));

			// Falls back to a single context when the engine does not report CUDANumContexts.
			int numContexts = 1;

			object numContextsObj;
			if (engine.QueryProperty(EngineProperties.CUDANumContexts, 0, out numContextsObj))
			{
				numContexts = (int)numContextsObj;
			}

			contexts = new CUctx_st[numContexts];
			for (int i = 0; i < numContexts; i++)
			{
				object cuContextObj;
				engine.QueryProperty(EngineProperties.CUDAContextHandle, i, out cuContextObj);
				CUctx_st cupti_context = GetCUctxStHandle((CUcontext)cuContextObj);

				// Starts at the loop index; CuptiGetContextId then replaces it with CUPTI's own id
				// for this context.
				uint contextId = (uint)i;
				Verify(CUPTI.CUptiActivity.CuptiGetContextId(cupti_context, ref contextId));
				// Lets a synchronization record's ContextId be turned back into the engine's
				// context index i.
				deviceLookup[contextId] = (uint)i;
				contexts[i] = cupti_context;
				EnableActivityTracing(cupti_context);
			}

			// All later CUPTI times are made relative to this timestamp by ConvertTime, so it has
			// to be taken once tracing is enabled and before records are converted.
			Verify(CUPTI.CUptiActivity.CuptiGetTimestamp(ref timeStampStart));
			this.EventTimer = new CUPTIEventTimer(timeStampStart);

			// Until SetDevices runs, this zero-filled array maps every CUPTI device ordinal to
			// computation device 0.
			if (gpuDeviceId == null)
				gpuDeviceId = new int[cuda.Devices.Length];
		}

		public static void GlobalInit()
		{
		}

		/// <summary>
		/// Turns on every activity kind that LogActivity handles, including DRIVER records, which
		/// supply the correlation ids used for matching in Close.
		/// </summary>
		private void EnableActivityTracing(CUctx_st context)
		{
			Verify(CUPTI.CUptiActivity.CuptiActivityEnable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_KERNEL));
			Verify(CUPTI.CUptiActivity.CuptiActivityEnable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_MEMCPY));
			Verify(CUPTI.CUptiActivity.CuptiActivityEnable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_MEMCPY2));
			Verify(CUPTI.CUptiActivity.CuptiActivityEnable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_MEMSET));
			Verify(CUPTI.CUptiActivity.CuptiActivityEnable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_SYNCHRONIZATION));
			Verify(CUPTI.CUptiActivity.CuptiActivityEnable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_CUDA_EVENT));
			Verify(CUPTI.CUptiActivity.CuptiActivityEnable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_OVERHEAD));
			Verify(CUPTI.CUptiActivity.CuptiActivityEnable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_DRIVER));
		}

		/// <summary>
		/// Turns off the same activity kinds that EnableActivityTracing turns on.
		/// </summary>
		private void DisableActivityTracing(CUctx_st context)
		{
			Verify(CUPTI.CUptiActivity.CuptiActivityDisable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_KERNEL));
			Verify(CUPTI.CUptiActivity.CuptiActivityDisable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_MEMCPY));
			Verify(CUPTI.CUptiActivity.CuptiActivityDisable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_MEMCPY2));
			Verify(CUPTI.CUptiActivity.CuptiActivityDisable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_MEMSET));
			Verify(CUPTI.CUptiActivity.CuptiActivityDisable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_SYNCHRONIZATION));
			Verify(CUPTI.CUptiActivity.CuptiActivityDisable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_CUDA_EVENT));
			Verify(CUPTI.CUptiActivity.CuptiActivityDisable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_OVERHEAD));
			Verify(CUPTI.CUptiActivity.CuptiActivityDisable(CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_DRIVER));
		}

		/// <summary>
		/// Wraps the raw driver context pointer in the CUPTI binding type that CUPTI calls expect.
		/// </summary>
		private unsafe CUctx_st GetCUctxStHandle(CUcontext ctx)
		{
			return new CUctx_st(ctx.Pointer.ToPointer());
		}

		/// <summary>
		/// Returns false only when the CUDA version (major * 100 + minor) is below the minimum for
		/// a known CUPTI version; for example, CUPTIVER_CUDA_6_5 needs 605, so CUDA 6.0 (600) fails
		/// and the constructor throws. Codes without a case, including the 10.x ones, stay
		/// compatible.
		/// </summary>
		private bool CheckCUDAVersion(int cudaVer)
		{
			bool isCompatible = true;

			switch (cuptiVer)
			{
			case CUPTIVER_CUDA_4:
				isCompatible = cudaVer >= 400;
				break;
			case CUPTIVER_CUDA_4_1:
				isCompatible = cudaVer >= 401;
				break;
			case CUPTIVER_CUDA_5:
				isCompatible = cudaVer >= 500;
				break;
			case CUPTIVER_CUDA_5_5:
				isCompatible = cudaVer >= 505;
				break;
			case CUPTIVER_CUDA_6:
				isCompatible = cudaVer >= 600;
				break;
			case CUPTIVER_CUDA_6_5:
				isCompatible = cudaVer >= 605;
				break;
			case CUPTIVER_CUDA_7:
				isCompatible = cudaVer >= 700;
				break;
			case CUPTIVER_CUDA_8:
				isCompatible = cudaVer >= 800;
				break;
			case CUPTIVER_CUDA_9:
				isCompatible = cudaVer >= 900;
				break;
			case CUPTIVER_CUDA_9_1:
				isCompatible = cudaVer >= 901;
				break;
			}

			return isCompatible;
		}

		/// <summary>
		/// Rebuilds the device mappings once the base class has stored computationDeviceData. Only
		/// the first unit of each device is checked, and with several CPU devices the last one
		/// becomes cpuDeviceId.
		/// </summary>
		public override void SetDevices(IEnumerable<ProfilerComputationDevice> devices)
		{
			base.SetDevices(devices);

			System.Collections.Generic.List<int> cudaDeviceIdList = new System.Collections.Generic.List<int>();

			for (int i = 0; i < computationDeviceData.Length; i++)
			{
				ProfilerComputationDevice devInfo = computationDeviceData[i];

				if ((devInfo.units[0].targetPlatform & PlatformTargets.CPU) > 0)
					cpuDeviceId = i;

				if ((devInfo.units[0].targetPlatform & PlatformTargets.NVidia_CUDA) > 0)
				{
					cudaDeviceIdList.Add(i);
				}

			}

			// The order is kept, so CUDA device n in CUPTI records corresponds to the n-th
			// CUDA-capable computation device.
			this.gpuDeviceId = cudaDeviceIdList.ToArray();
		}

		/// <summary>
		/// Runs once; the closed flag stops a second call from processing the timeline again.
		/// </summary>
		public override void Close()
		{
			if (closed)
				return;


			// Forces CUPTI to return all pending buffers through BufferCompleted, so every record
			// has been logged before the timeline is processed.
			Verify(CUPTI.CUptiActivity.CuptiActivityFlushAll((uint)int.MaxValue));

			// Disable activities before finishing profiling

			if (contexts != null)
			{
				for (int i = 0; i < contexts.Length; i++)
				{
					DisableActivityTracing(contexts[i]);
				}
			}

			// filter out events related to synchronization and memory copying

			int trgPos = 0;
			// In-place compaction: srcPos walks the timeline and trgPos marks the next kept slot.
			// An element is dropped when srcPos equals the next ignored id, or when its
			// commandType is None. For example, ignored ids [1, 3] over five events keep positions
			// 0, 2 and 4.
			int ignoredPos = 0;
			for (int srcPos = 0; srcPos < this.gpuTimelineData.Count; srcPos++)
			{
				// move 'srcPos' element to location 'trgPos'
				if (srcPos != trgPos)
					this.gpuTimelineData[trgPos] = this.gpuTimelineData[srcPos];

				// Works because ignoredEventIds is ascending: one pointer moving forward is enough
				// to find each id.
				if (ignoredPos < ignoredEventIds.Count && srcPos == ignoredEventIds[ignoredPos])
				{
					ignoredPos++;
				}
				else
				{
					if (gpuTimelineData[trgPos].commandType != GPUCommandTypes.None)
					{
						trgPos++;
					}
				}
			}

			// Cuts off the tail left behind by dropped elements.
			if (trgPos < this.gpuTimelineData.Count)
				this.gpuTimelineData.RemoveRange(trgPos, this.gpuTimelineData.Count - trgPos);

			// sort gpu event by time

			this.gpuTimelineData.Sort(delegate (ExtendedProfiler.ProfilerGPUEvent a, ExtendedProfiler.ProfilerGPUEvent b)
			{
				// Sorting by start time puts CUPTI events, which arrive buffer by buffer, into
				// chronological order before matching.
				return a.timeStamp.CompareTo(b.timeStamp);
			});

			// index each of the event types

			int ih;
			string lastKernelName = null;
			// Each array has one slot per order index. A slot holds the timeline position plus
			// one, so 0 means the slot is still unmatched.
			int[] memTransferEvents = new int[memTransferEventOrder.Count];
			int[] kernelEvents = new int[kernelEventOrder.Count];
			int[] synchronizationEvents = new int[synchronizationEventOrder.Count];



			// retrieve last kernel name for memory transfers
			for (ih = 0; ih < this.gpuTimelineData.Count; ih++)
			{
				ExtendedProfiler.ProfilerGPUEvent evt = this.gpuTimelineData[ih];

				// Compares only the low eight bits of the command type, so flag bits set above
				// them do not change the match.
				if (((int)evt.commandType & 0xff) == (int)GPUCommandTypes.KernelLaunch)
				{
					if (!this.isHyperionProfile || IsGPUStream(evt.streamId))
					{
						// Kernels whose names were never reported by the host keep the "(unknown)"
						// module given in LogActivity; removing their correlation id leaves their
						// slot empty, so no host data is handed to them.
						if (evt.moduleName == "(unknown)")
							kernelEventOrder.Remove((uint)evt.hostEventId);
						else
							lastKernelName = evt.kernelName;
					}
				}
			}

            // Match memory transfer and kernels with existing user events
            for (ih = 0; ih < this.gpuTimelineData.Count; ih++)
            {
                int matchingId;
                ExtendedProfiler.ProfilerGPUEvent evt = this.gpuTimelineData[ih];

				if (((int)evt.commandType & 0xff) == (int)GPUCommandTypes.KernelLaunch)
				{
					if (!this.isHyperionProfile || IsGPUStream(evt.streamId))
					{
						// The correlation id pushed in LogActivity is looked up here as the
						// event's hostEventId. If a kernel slot is hit again, the later event
						// wins.
						if (kernelEventOrder.TryGetValue((uint)evt.hostEventId, out matchingId))
						{
							kernelEvents[matchingId] = ih + 1;
							continue;
						}
					}
				}
                if (IsMemoryTransfer(evt.commandType))
                {
                    if (!this.isHyperionProfile || IsGPUStream(evt.streamId))
                    {
                        // Memory and synchronization slots take only the first event found, so a
                        // later event with the same correlation id stays unmatched.
                        if (memTransferEventOrder.TryGetValue((uint)evt.hostEventId, out matchingId))
                        {
                            if (memTransferEvents[matchingId] == 0)
                            {
                                memTransferEvents[matchingId] = ih + 1;
                                continue;
                            }
                        }
                    }
                }
                if (IsDeviceSynchronization(evt.commandType))
                {
                    if (!this.isHyperionProfile || IsGPUStream(evt.streamId))
                    {
                        if (synchronizationEventOrder.TryGetValue((uint)evt.hostEventId, out matchingId))
                        {
                            if (synchronizationEvents[matchingId] == 0)
                            {
                                synchronizationEvents[matchingId] = ih + 1;
                            }
                        }
                    }
                }
            }

			// insert missing data

			int j = 0;

			// Host data is handed out in order: the j-th stored launch goes to the j-th filled
			// slot. A filled slot left over after the host data runs out gets hostEventId 0.
			for (ih = 0; ih < kernelEvents.Length; ih++)
			{
				if (kernelEvents[ih] > 0)
				{
					ExtendedProfiler.ProfilerGPUEvent tmp = this.gpuTimelineData[kernelEvents[ih] - 1];

					if (j < kernelEventData.Count)
					{
						KernelLaunchData launchData = kernelEventData[j++];
						tmp.hostEventId = launchData.hostEventId;
						tmp.occupancy = launchData.occupancy;
						tmp.dependencies = launchData.dependencies;
					}
					else
					{
						tmp.hostEventId = 0;
					}
					// ProfilerGPUEvent is written back because tmp is a copy taken from the list.
					this.gpuTimelineData[kernelEvents[ih] - 1] = tmp;
				}
			}
			j = 0;
			for (ih = 0; ih < synchronizationEvents.Length; ih++)
			{
				if (synchronizationEvents[ih] > 0)
				{
					ExtendedProfiler.ProfilerGPUEvent tmp = this.gpuTimelineData[synchronizationEvents[ih] - 1];

					if (j < synchronizationData.Count)
					{
						SynchronizeData launchData = synchronizationData[j++];
						tmp.hostEventId = launchData.hostEventId;
						tmp.kernelName = launchData.operationName;
					}
					else
					{
						tmp.hostEventId = 0;
					}
					this.gpuTimelineData[synchronizationEvents[ih] - 1] = tmp;
				}
			}

			j = 0;
			// Transfers are paired by position and size. A host entry is used only when its byte
			// count equals the event's. An entry with 0 bytes is skipped and the event stays
			// unassigned. On any other mismatch j stays put, so that entry is tried again on the
			// next event.
			for (ih = 0; ih < memTransferEvents.Length; ih++)
			{
				if (memTransferEvents[ih] > 0)
				{
					ExtendedProfiler.ProfilerGPUEvent tmp = this.gpuTimelineData[memTransferEvents[ih] - 1];

					// The correlation id is saved before it is cleared, so the second half of a
					// peer copy can be recognised by the same id.
					int oldHostEventId = tmp.hostEventId;

					tmp.hostEventId = 0;

					if (j < memTransferData.Count)
					{
						MemTransferData transferData = memTransferData[j];
						if (transferData.memTransferBytes == tmp.memTransferBytes)
						{
							tmp.hostEventId = transferData.hostEventId;
							tmp.dependencies = transferData.dependencies;

							if (transferData.isGPUPeer2PeerCopy)
							{
								// Looks at most 16 events past this one (n starts at its position
								// plus one) for a device-to-device transfer of the same size and
								// correlation id that starts where this one ends, on the CPU
								// device. Both halves then get the host data and the Peer flag.
								for (int n = memTransferEvents[ih]; n < this.gpuTimelineData.Count && n < memTransferEvents[ih] + 16; n++)
								{
									ExtendedProfiler.ProfilerGPUEvent evt = this.gpuTimelineData[n];
									// match with second part of memcpy2
									if (evt.commandType == GPUCommandTypes.MemoryTransferDeviceToDevice && evt.memTransferBytes == tmp.memTransferBytes && evt.hostEventId == oldHostEventId &&
										this.GetDeviceIdFrom(evt) == this.GetDeviceIdTo(tmp) && this.GetDeviceIdTo(tmp) == this.cpuDeviceId)
									{
										evt.hostEventId = transferData.hostEventId;
										evt.dependencies = transferData.dependencies;

										evt.commandType |= GPUCommandTypes.Peer;
										tmp.commandType |= GPUCommandTypes.Peer;

										this.gpuTimelineData[n] = evt;

										break;
									}
								}
							}
							j++;
						}
						else if (transferData.memTransferBytes == 0L)
						{ 
							j++; // synchronization event
						}
					}


					this.gpuTimelineData[memTransferEvents[ih] - 1] = tmp;
				}
			}

			// Pauses for a quarter of a second and runs the runtime message loop before the base
			// class finishes closing.
			System.Threading.Thread.Sleep(250);

			Quasar.RuntimeSystem.HandleMessageLoop(true);

			base.Close();
		}

		/// <summary>
		/// Uses the base class result when it is valid. Otherwise it falls back to the sizes cached
		/// from CUPTI kernel records, with the thread limit taken from the first CUDA device, or
		/// 1024 when no device data has been set.
		/// </summary>
		protected override ExtendedProfiler.ProfilerKernelFunctionInfo GetKernelInfo(ExtendedProfiler.ProfilerGPUEvent evt)
		{
			ExtendedProfiler.ProfilerKernelFunctionInfo result = base.GetKernelInfo(evt);

			KernelData kernelData;

			if (!result.IsValid && this.kernelData.TryGetValue(evt.kernelName, out kernelData))
			{
				return new ExtendedProfiler.ProfilerKernelFunctionInfo()
				{
					localSizeBytes = kernelData.localSizeBytes,
					numRegisters = kernelData.numRegisters,
					sharedSizeBytes = kernelData.sharedSizeBytes,
					maxThreadsPerBlock = this.computationDeviceData != null ? 
						this.computationDeviceData[gpuDeviceId[0]].units[0].caps.maxThreadsPerBlock : 
						1024
				};
			}
			else
			{
				return result;
			}

		}

		/// <summary>
		/// Callback function to log activities.
		/// </summary>
		/// <param name="record">Record of activity api structure before copied into <record>.</param>
		private unsafe void LogActivity(CUPTI.CUptiActivity record)
		{
			// Each handled kind is wrapped in its typed view over the same native record pointer.
			// Device-timed events are added through base methods so this class's overrides, which
			// would store them as host data and ignore them, are bypassed.
			switch (record.Kind)
			{
				case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_MEMCPY:
					{
						DeviceStreamId eventStreamId;

						CUPTI.CUptiActivityMemcpy activityMemcpy = new CUPTI.CUptiActivityMemcpy(record.__Instance.ToPointer());

						CUPTI.CUptiActivityMemcpyKind kind = (CUPTI.CUptiActivityMemcpyKind)(activityMemcpy.CopyKind);

						GPUCommandTypes commandType;
						String kind_str;
						switch (kind)
						{
							// Array and device kinds are all treated as device-to-device. In
							// Hyperion profiles, host transfers are also labelled device-to-device
							// and the actual endpoints are passed as deviceIdFrom and deviceIdTo
							// instead.
							case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_DTOD:
								kind_str = "memcpy_DtoD";
								commandType = GPUCommandTypes.MemoryTransferDeviceToDevice;
								break;
							case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_ATOA:
								kind_str = "memcpy_AtoA";
								commandType = GPUCommandTypes.MemoryTransferDeviceToDevice;
								break;
							case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_ATOD:
								kind_str = "memcpy_AtoD";
								commandType = GPUCommandTypes.MemoryTransferDeviceToDevice;
								break;
							case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_ATOH:
								kind_str = "memcpy_AtoH";
								commandType = isHyperionProfile ? GPUCommandTypes.MemoryTransferDeviceToDevice : GPUCommandTypes.MemoryTransferDeviceToHost;
								break;
							case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_DTOA:
								kind_str = "memcpy_DtoA";
								commandType = GPUCommandTypes.MemoryTransferDeviceToDevice;
								break;
							case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_DTOH:
								kind_str = "memcpy_DtoH";
								commandType = isHyperionProfile ? GPUCommandTypes.MemoryTransferDeviceToDevice : GPUCommandTypes.MemoryTransferDeviceToHost;
								break;
							case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_HTOD:
								kind_str = "memcpy_HtoD";
								commandType = isHyperionProfile ? GPUCommandTypes.MemoryTransferDeviceToDevice : GPUCommandTypes.MemoryTransferHostToDevice;
								break;
							case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_HTOA:
								kind_str = "memcpy_HtoA";
								commandType = isHyperionProfile ? GPUCommandTypes.MemoryTransferDeviceToDevice : GPUCommandTypes.MemoryTransferHostToDevice;
								break;
							case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_PTOP:
								kind_str = "memcpy_PtoP";
								commandType = GPUCommandTypes.MemoryTransferDeviceToDevice;
								break;
							default: // ignore 
								commandType = GPUCommandTypes.None;
								kind_str = "memcpy";
								break;
						}

						// Copy kinds mapped to None add no timeline event.
						if (commandType != GPUCommandTypes.None)
						{
							CUPTI.CUptiActivityFlag flags = (CUPTI.CUptiActivityFlag)activityMemcpy.Flags;

							// DeviceId is a CUDA ordinal and goes through gpuDeviceId to reach the
							// computation device index.
							eventStreamId = GetDeviceStreamId(gpuDeviceId[activityMemcpy.DeviceId], activityMemcpy.StreamId);

							// assume host synchronously records host event
							PushHostEventId((int)activityMemcpy.CorrelationId);

							int eventId;

							// The push and pop around the event bracket its creation, so the
							// correlation id is available for Close's hostEventId lookups.
							GpuProfilingStart(out eventId);

							if ((flags & CUPTI.CUptiActivityFlag.CUPTI_ACTIVITY_FLAG_MEMCPY_ASYNC) > 0)
								commandType |= GPUCommandTypes.Async;

							if (!this.isHyperionProfile)
							{
								base.GpuProfilingEndMemoryOperation(eventId, commandType, eventStreamId, (long)activityMemcpy.Bytes, 0, kind_str, null);
							}
							else
							{

								int deviceIdFrom;
								int deviceIdTo;

								// Endpoints for the Hyperion overload: device and array copies
								// stay on one GPU, DtoH and AtoH go to the CPU device, HtoD and
								// HtoA come from it, and PtoP is recorded on the source GPU for
								// both ends.
								switch (kind)
								{
									case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_DTOD:
									case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_DTOA:
									case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_ATOD:
									case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_ATOA:
										deviceIdFrom = this.gpuDeviceId[activityMemcpy.DeviceId];
										deviceIdTo = deviceIdFrom;
										break;
									case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_DTOH:
									case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_ATOH:
										deviceIdFrom = this.gpuDeviceId[activityMemcpy.DeviceId];
										deviceIdTo = this.cpuDeviceId;
										break;
									case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_HTOD:
									case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_HTOA:
										deviceIdFrom = this.cpuDeviceId;
										deviceIdTo = this.gpuDeviceId[activityMemcpy.DeviceId];
										break;
									case CUPTI.CUptiActivityMemcpyKind.CUPTI_ACTIVITY_MEMCPY_KIND_PTOP: // this is actually device to device copy
										deviceIdFrom = this.gpuDeviceId[activityMemcpy.DeviceId];
										deviceIdTo = this.gpuDeviceId[activityMemcpy.DeviceId];
										break;
									default:
										deviceIdFrom = 0;
										deviceIdTo = 0;
										break;
								}

								base.GpuProfilingEndMemoryOperation(eventId, commandType, eventStreamId, deviceIdFrom, deviceIdTo,
									(long)activityMemcpy.Bytes, 0, kind_str, new DependencyInfo[0]);
							}

							// CUPTI start and end times replace the host timing of the new event.
							GpuProfilingSetEventTimes(eventId, ConvertTime(activityMemcpy.Start), ConvertTime(activityMemcpy.End));

							PopHostEventId();
						}
					}
					break;
				case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_MEMSET:
					{
						// Memset records are read but add no timeline event.
						CUPTI.CUptiActivityMemset activityMemSet = new CUPTI.CUptiActivityMemset(record.__Instance.ToPointer());
					}
					break;
				case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_MEMCPY2:
					{
						// The same applies to MEMCPY2 records: they are read but add no event.
						CUPTI.CUptiActivityMemcpy2 activityMemCopy2 = new CUPTI.CUptiActivityMemcpy2(record.__Instance.ToPointer());
						// these records are ignored
					}
					break;
				case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_KERNEL:
				case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_CONCURRENT_KERNEL:
					{
						CUPTI.CUptiActivityKernel4 activityKernel = GetCUptiActivityKernel(record.__Instance.ToPointer());

						{
							DeviceStreamId eventStreamId = GetDeviceStreamId(gpuDeviceId[activityKernel.DeviceId], activityKernel.StreamId);

							// Shared memory reported for the launch is the dynamic part plus the
							// static part.
							int dynSharedMemBytes = activityKernel.DynamicSharedMemory + activityKernel.StaticSharedMemory;

							string moduleName = "(unknown)";
							string kernelName = activityKernel.Name;

							KernelData kernelData;

							// The CUPTI name has to match the name used by the host launch for the
							// module name to be filled in; otherwise a new "(unknown)" entry is
							// cached with register and memory sizes from the record.
							if (this.kernelData.TryGetValue(kernelName, out kernelData))
							{
								// extend with CUBIN file info
								moduleName = kernelData.moduleName;
								kernelName = kernelData.kernelName;
							}
							else
							{
								kernelData = new KernelData()
								{
									kernelName = kernelName,
									moduleName = moduleName,
									localSizeBytes = (int)activityKernel.LocalMemoryPerThread,
									numRegisters = activityKernel.RegistersPerThread,
									sharedSizeBytes = activityKernel.SharedMemoryConfig + activityKernel.StaticSharedMemory
								};
								this.kernelData[kernelName] = kernelData;
							}

							// assume host synchronously records host event
							PushHostEventId((int)activityKernel.CorrelationId);

							int eventId;

							GpuProfilingStart(out eventId);

							// Plain KERNEL records are synchronous launches, and CONCURRENT_KERNEL
							// records get the Async flag. Dimensions go in as Z, Y, X when the
							// kernel was registered as three-dimensional, and as Y, X, Z
							// otherwise. Occupancy is fixed at 100.
							base.GpuProfilingEndKernelLaunch(eventId, record.Kind == CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_KERNEL ?
								GPUCommandTypes.KernelLaunch : GPUCommandTypes.KernelLaunch | GPUCommandTypes.Async,
								eventStreamId, dynSharedMemBytes, kernelData.threeDims ? new int[] {
									activityKernel.GridZ, activityKernel.GridY, activityKernel.GridX,
									activityKernel.BlockZ, activityKernel.BlockY, activityKernel.BlockX } : new int[] {
									activityKernel.GridY, activityKernel.GridX, activityKernel.GridZ,
									activityKernel.BlockY, activityKernel.BlockX, activityKernel.BlockZ },
								kernelData.threeDims, 100.0f, moduleName, kernelData.kernelName, null);

							GpuProfilingSetEventTimes(eventId, ConvertTime(activityKernel.Start), ConvertTime(activityKernel.End));

							PopHostEventId();
						}
					}
					break;
				case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_SYNCHRONIZATION:
					{
						CUPTI.CUptiActivitySynchronization activitySynchronization = new CUPTI.CUptiActivitySynchronization(record.__Instance.ToPointer());
						string sync_str;

						// Only context, event and stream synchronization produce an event; other
						// types return with nothing recorded.
						switch (activitySynchronization.Type)
						{
							case CUPTI.CUptiActivitySynchronizationType.CUPTI_ACTIVITY_SYNCHRONIZATION_TYPE_CONTEXT_SYNCHRONIZE:
								sync_str = "device";
								break;
							case CUPTI.CUptiActivitySynchronizationType.CUPTI_ACTIVITY_SYNCHRONIZATION_TYPE_EVENT_SYNCHRONIZE:
								sync_str = "event";
								break;
							case CUPTI.CUptiActivitySynchronizationType.CUPTI_ACTIVITY_SYNCHRONIZATION_TYPE_STREAM_SYNCHRONIZE:
								sync_str = "stream";
								break;
							default:
								return;

						}

						uint deviceId;

						// An unknown context falls back to context index 0.
						if (!this.deviceLookup.TryGetValue(activitySynchronization.ContextId, out deviceId))
							deviceId = 0;

						uint eventDeviceId;
						CudaEventData eventData;

						DeviceStreamId eventStreamIdClosest;
						// Stream which event was issued on
						if (activitySynchronization.CudaEventId != CUPTI_SYNCHRONIZATION_INVALID_VALUE &&
							this.cudaEventLookup.TryGetValue(activitySynchronization.CudaEventId, out eventData) &&
							this.deviceLookup.TryGetValue(eventData.contextId, out eventDeviceId))
						{
							eventStreamIdClosest = GetDeviceStreamId(this.gpuDeviceId[eventDeviceId], eventData.streamId);
						}
						else // timestamp event
						{
							eventStreamIdClosest = GetDeviceStreamId(this.cpuDeviceId, 0);
						}

						DeviceStreamId eventStreamIdWait;
						// Stream being waited upon
						if (activitySynchronization.StreamId != CUPTI_SYNCHRONIZATION_INVALID_VALUE)
						{
							eventStreamIdWait = GetDeviceStreamId(this.gpuDeviceId[deviceId], activitySynchronization.StreamId);
						}
						else
						{
							eventStreamIdWait = eventStreamIdClosest;
						}

						// assume host synchronously records host event
						PushHostEventId((int)activitySynchronization.CorrelationId);

						int eventId;

						GpuProfilingStart(out eventId);

						// Only stream synchronization is flagged Async; context and event
						// synchronization are recorded as blocking.
						base.GpuProfilingEndSynchronization(eventId,
							activitySynchronization.Type != CUPTI.CUptiActivitySynchronizationType.CUPTI_ACTIVITY_SYNCHRONIZATION_TYPE_STREAM_SYNCHRONIZE ?
								GPUCommandTypes.DeviceSynchronization : GPUCommandTypes.DeviceSynchronization | GPUCommandTypes.Async,
							eventStreamIdClosest, eventStreamIdWait, sync_str);

						GpuProfilingSetEventTimes(eventId, ConvertTime(activitySynchronization.Start), ConvertTime(activitySynchronization.End));

						PopHostEventId();
					}
					break;
				case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_DRIVER:
					{
						CUPTI.CUptiActivityAPI apiRecord = new CUPTI.CUptiActivityAPI(record.__Instance.ToPointer());
						// Every driver API call also adds an APICall event. Launch, memcpy and
						// synchronize calls are additionally given the next sequence number in
						// their order map, keyed by correlation id, which Close uses for pairing.
						CUPTI.CUpti_driver_api_trace_cbid_enum apiKind = (CUPTI.CUpti_driver_api_trace_cbid_enum)(int)apiRecord.Cbid;
						switch (apiKind)
						{
							//kernel launch events
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuLaunchKernel:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuLaunch:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuLaunchGrid:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuLaunchKernel_ptsz:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuLaunchGridAsync:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuLaunchCooperativeKernel:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuLaunchCooperativeKernel_ptsz:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuLaunchCooperativeKernelMultiDevice:
								kernelEventOrder[apiRecord.CorrelationId] = kernelEventOrder.Count;
								break;
							// implicit memory transfers
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyHtoD:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cu64MemcpyHtoD:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoH:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cu64MemcpyDtoH:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoD:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cu64MemcpyDtoD:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyHtoDAsync:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cu64MemcpyHtoDAsync:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoHAsync:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cu64MemcpyDtoHAsync:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoDAsync:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cu64MemcpyDtoDAsync:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyHtoD_v2:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyHtoDAsync_v2:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoH_v2:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoHAsync_v2:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoD_v2:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoDAsync_v2:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyPeer:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuMemcpyPeerAsync:
								memTransferEventOrder[apiRecord.CorrelationId] = memTransferEventOrder.Count;
								break;
							//synchronization events
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuEventSynchronize:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuCtxSynchronize:
								synchronizationEventOrder[apiRecord.CorrelationId] = synchronizationEventOrder.Count;
								break;
							//event management calls
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuEventCreate:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuEventRecord:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuEventQuery:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuEventDestroy:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuEventElapsedTime:
							case CUPTI.CUpti_driver_api_trace_cbid_enum.CUPTI_DRIVER_TRACE_CBID_cuEventDestroy_v2:
							default:
								break;
						}

						// Here the pushed host id is the current length of timelineData, not the
						// correlation id.
						PushHostEventId(timelineData.Count);
						int eventId = 0;

						GpuProfilingStart(out eventId);

						// Removes the 24-character enum prefix, so
						// CUPTI_DRIVER_TRACE_CBID_cuLaunchKernel becomes "cuLaunchKernel".
						string apiTypeName = apiKind.ToString().Substring(24);

						base.GpuProfilingEndKernelLaunch(eventId, GPUCommandTypes.APICall, DeviceStreamId.DeviceSyncStream, 0, null, 0.0F,
							"CUDA driver API", apiTypeName, null);

						GpuProfilingSetEventTimes(eventId, ConvertTime(apiRecord.Start), ConvertTime(apiRecord.End));

						PopHostEventId();
					}
					break;

				case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_OVERHEAD:
					{
						int eventId;

						CUPTI.CUptiActivityOverhead activityOverHead = new CUPTI.CUptiActivityOverhead(record.__Instance.ToPointer());
						string overHead_str;

						// Overhead kinds without a case return before any event is added; the
						// others become synchronization events on the device sync stream.
						switch (activityOverHead.OverheadKind)
						{
							default:
								return;
							case CUPTI.CUptiActivityOverheadKind.CUPTI_ACTIVITY_OVERHEAD_DRIVER_COMPILER: // dynamic JIT compiling
								overHead_str = "driver_compiler_overhead";
								break;
							case CUPTI.CUptiActivityOverheadKind.CUPTI_ACTIVITY_OVERHEAD_CUPTI_BUFFER_FLUSH: // buffer flushing
								overHead_str = "buffer_flush_overhead";
								break;
							case CUPTI.CUptiActivityOverheadKind.CUPTI_ACTIVITY_OVERHEAD_CUPTI_RESOURCE: // buffer allocation/setup
								overHead_str = "resource_overhead";
								break;
							case CUPTI.CUptiActivityOverheadKind.CUPTI_ACTIVITY_OVERHEAD_CUPTI_INSTRUMENTATION: // probing
								overHead_str = "instrumentation_overhead";
								break;
						}

						GpuProfilingStart(out eventId);
						base.GpuProfilingEndSynchronization(eventId, GPUCommandTypes.DeviceSynchronization,
							DeviceStreamId.DeviceSyncStream, DeviceStreamId.DeviceSyncStream, overHead_str);
					}
					break;

				case CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_CUDA_EVENT:
					{
						CUPTI.CUptiActivityCudaEvent cudaEvent = new CUPTI.CUptiActivityCudaEvent(record.__Instance.ToPointer());

						CudaEventData cudaEventData;
						cudaEventData.contextId = cudaEvent.ContextId;
						cudaEventData.streamId = cudaEvent.StreamId;

						// A later record with the same event id replaces the earlier context and
						// stream.
						this.cudaEventLookup[cudaEvent.EventId] = cudaEventData;

						break;
					}
				default:
					break;
			}
		}

		/// <summary>
		/// CUPTI versions from CUPTIVER_CUDA_9 on read the record with the Kernel4 layout. Older
		/// ones read it as Kernel3 and copy the fields into a Kernel4, so LogActivity works with a
		/// single type.
		/// </summary>
		private unsafe CUPTI.CUptiActivityKernel4 GetCUptiActivityKernel(void* ptr)
		{
			if (this.cuptiVer >= CUPTIVER_CUDA_9)
			{
				// extract traditional way
				return new CUPTI.CUptiActivityKernel4(ptr);
			}
			else
			{
				CUPTI.CUptiActivityKernel3 oldActivityKernel = new CUPTI.CUptiActivityKernel3(ptr);
				CUPTI.CUptiActivityKernel4 newActivityKernel = new CUPTI.CUptiActivityKernel4()
				{
					BlockX = oldActivityKernel.BlockX,
					BlockY = oldActivityKernel.BlockY,
					BlockZ = oldActivityKernel.BlockZ,
					GridId = oldActivityKernel.GridId,
					GridX = oldActivityKernel.GridX,
					GridY = oldActivityKernel.GridY,
					GridZ = oldActivityKernel.GridZ,
	
					Completed = oldActivityKernel.Completed,
					ContextId = oldActivityKernel.ContextId,
					CorrelationId = oldActivityKernel.CorrelationId,
					DeviceId = oldActivityKernel.DeviceId,
					DynamicSharedMemory = oldActivityKernel.DynamicSharedMemory,
					End = oldActivityKernel.End,
					Kind = oldActivityKernel.Kind,
					LocalMemoryPerThread = oldActivityKernel.LocalMemoryPerThread,
					LocalMemoryTotal = oldActivityKernel.LocalMemoryTotal,
					Name = oldActivityKernel.Name,
					PartitionedGlobalCacheExecuted = oldActivityKernel.PartitionedGlobalCacheExecuted,
					PartitionedGlobalCacheRequested = oldActivityKernel.PartitionedGlobalCacheRequested,
					RegistersPerThread = oldActivityKernel.RegistersPerThread,
					SharedMemoryConfig = oldActivityKernel.SharedMemoryConfig,
					Start = oldActivityKernel.Start,
					StaticSharedMemory = oldActivityKernel.StaticSharedMemory,
					StreamId = oldActivityKernel.StreamId,				   
				};

				return newActivityKernel;
			}
		}

		/// <summary>
		/// Also tracks the smallest and largest stream ids seen. Outside Hyperion the id is 2 +
		/// streamId, so stream 7 becomes 9. In Hyperion profiles, an exact device and stream match
		/// in streamData is tried first, then the device's first entry; the result is 3 + index, so
		/// index 1 becomes 4. If neither matches, the device sync stream is used.
		/// </summary>
		private DeviceStreamId GetDeviceStreamId(int deviceId, uint streamId)
		{
			if (streamId > maxStreamId)
				maxStreamId = (int)streamId;
			if (streamId < minStreamId)
				minStreamId = (int)streamId;

			if (!isHyperionProfile)
				return (DeviceStreamId)(2 + streamId);

			int streamArrayId = Array.FindIndex<ProfilerStreamInfo>(streamData, s => (s.deviceId == deviceId && s.streamId == streamId));
			if (streamArrayId < 0)
				streamArrayId = Array.FindIndex<ProfilerStreamInfo>(streamData, s => (s.deviceId == deviceId));

			if (streamArrayId < 0)
				return DeviceStreamId.DeviceSyncStream;

			return (DeviceStreamId)(3 + streamArrayId);
		}

		/// <summary>
		/// Converts a CUPTI timestamp to a time relative to the start of profiling.
		/// </summary>
		/// <param name="start">A start timestamp returned by CUPTI.</param>
		/// <returns>The relative time, in units of 100 ns.</returns>
		private long ConvertTime(ulong start)
		{
			// The difference is taken in nanoseconds and divided by 100; for example, 2,500 ns
			// after timeStampStart gives 25.
			return (long)(start - this.timeStampStart) / 100L;
		}

		private static void Verify(CUPTI.CUptiResult result)
		{
			ProfilerUtils.Verify(result);
		}

		protected override QEventTimer CreateEventTimer()
		{
			return new QEventTimer();
		}

		/// <summary>
		/// Buffer request callback.
		/// </summary>
		/// <param name="buffer">Pointer to pointer to memory block.</param>
		/// <param name="size">Size of memory block.</param>
		/// <param name="maxNumRecords">Maximum number of activity API records available in the buffer.</param>
		private unsafe void BufferRequested(byte** buffer, ulong* size, ulong* maxNumRecords)
		{
			// Allocates ALIGN extra bytes. Rounding raw + 8 down to a multiple of 8 always moves
			// the pointer forward by 1 to 8 bytes, so the byte just before it lies inside the
			// allocation and the full BUF_SIZE still fits.
			System.IntPtr rawBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(BUF_SIZE + ALIGN);
			System.IntPtr alignedBuffer = new System.IntPtr((rawBuffer.ToInt64() + ALIGN) & (-ALIGN));

			((byte*)alignedBuffer.ToPointer() + -1)[0] = (byte)(alignedBuffer.ToInt64() - rawBuffer.ToInt64());

			*buffer = (byte*)alignedBuffer.ToPointer();
			*size = BUF_SIZE;
			*maxNumRecords = 0;
		}

		/// <summary>
		/// Buffer complete callback.
		/// </summary>
		/// <param name="context">CCctx_st's pointer number allocated by CUPTI.</param>
		/// <param name="streamId">Id number of CUDA stream on which CUPTI collects the activities.</param>
		/// <param name="alignedPtr">The memory block pointer allocated by <BufferRequested>.</param>
		/// <param name="size">The memory block size.</param>
		/// <param name="validSize">The memory block size which contains valid activity record.</param>
		private unsafe void BufferCompleted(System.IntPtr context, uint streamId, byte* alignedPtr, ulong size, ulong validSize)
		{
			CUPTI.CUptiResult result;
			CUPTI.CUptiActivity record = null;

			if (validSize > 0)
			{
				// Reads records until CUPTI reports MAX_LIMIT_REACHED, which marks the end of the
				// valid data; any other error goes to Verify and also ends the loop.
				do
				{
					result = CUPTI.CUptiActivity.CuptiActivityGetNextRecord(alignedPtr, validSize, ref record);
					if (result == CUPTI.CUptiResult.CUPTI_SUCCESS)
					{
						LogActivity(record);
					}
					else if (result == CUPTI.CUptiResult.CUPTI_ERROR_MAX_LIMIT_REACHED)
					{
						break;
					}
					else
					{
						Verify(result);
						break;
					}
				} while (true);

				ulong dropped = 0;
				CUctx_st contextTyped = new CUctx_st(context.ToPointer());
				// Reports records CUPTI had to drop for this context and stream, for example when
				// buffers were not supplied fast enough.
				Verify(CUPTI.CUptiActivity.CuptiActivityGetNumDroppedRecords(contextTyped, streamId, ref dropped));

				if (dropped != 0)
				{
					System.Console.WriteLine("Dropped {0} activity records", dropped);
				}
			}

			// Runs even when the buffer held no valid data. It recovers the original AllocHGlobal
			// address from the offset byte, because freeing the aligned pointer would not match
			// the allocation.
			int offset = (alignedPtr + -1)[0];
			System.IntPtr bufferStart = new System.IntPtr(alignedPtr - offset);

			System.Runtime.InteropServices.Marshal.FreeHGlobal(bufferStart);
		}

		private void IgnoreGPUEvent(int id)
		{
			ignoredEventIds.Add(id);
		}

		/// <summary>
		/// Registers the kernel's module, name and threeDims flag under its name the first time it
		/// is launched, so later CUPTI records with that name get the module name and dimension
		/// order.
		/// </summary>
		public override void GpuProfilingBeginKernelLaunch(int id, string kernelName, string moduleName, 
			int[] launchDims, int sharedMemBytes, bool threeDims)
		{
			KernelData kernelData;

			string kernelId = lastKernelName = kernelName;

			if (!this.kernelData.TryGetValue(kernelId, out kernelData))
			{
				kernelData = new KernelData()
				{
					moduleName = moduleName,
					kernelName = kernelName,
					threeDims = threeDims
				};
				this.kernelData[kernelId] = kernelData;
			}
		}

		public override void GpuProfilingEndKernelLaunch(int id, GPUCommandTypes commandType, 
			DeviceStreamId streamId, int sharedMemBytes, int[] launchDims, bool threeDims, float occupancy, 
			string moduleName, string kernelName, DependencyInfo[] dependencies)
		{
			// This overload stores host data for every stream and hides the host event; the other
			// overload first checks for a GPU stream.
			kernelEventData.Add(new KernelLaunchData()
			{
				hostEventId = this.gpuTimelineData[id].hostEventId,
				occupancy = occupancy,
				dependencies = dependencies
			});

			IgnoreGPUEvent(id);
		}

		public override void GpuProfilingEndSynchronization(int id, GPUCommandTypes commandType,
			DeviceStreamId streamIdFrom, DeviceStreamId streamIdTo, string operationName)
		{
			// ignore global Hyperion scheduling event
			if (operationName == "glob_sched")
			{
				// A "glob_sched" event goes straight to the base class and stays on the timeline;
				// every other synchronization is stored for matching and hidden.
				base.GpuProfilingEndSynchronization(id, commandType, streamIdFrom, streamIdTo, operationName);
				return;
			}

			synchronizationData.Add(new SynchronizeData()
			{
				hostEventId = this.gpuTimelineData[id].hostEventId,
				operationName = operationName,
				timeIssued = this.gpuTimelineData[id].timeStamp
			});

			IgnoreGPUEvent(id);
		}

		public override void GpuProfilingEndKernelLaunch(int id, GPUCommandTypes commandType, 
			DeviceStreamId streamId, int sharedMemBytes, int[] launchDims, float occupancy, string moduleName, 
			string kernelName, DependencyInfo[] dependencies)
		{
			// only account for computations related to GPU devices
			if (!IsGPUStream(streamId))
			{
				base.GpuProfilingEndKernelLaunch(id, commandType, streamId, sharedMemBytes, launchDims, occupancy, moduleName, kernelName, dependencies);
				return;
			}

			KernelData kernelData;

			string kernelId = lastKernelName = kernelName;

			if (!this.kernelData.TryGetValue(kernelId, out kernelData))
			{
				kernelData = new KernelData()
				{
					moduleName = moduleName,
					kernelName = kernelName,
				};
				this.kernelData[kernelId] = kernelData;
			}

			kernelEventData.Add(new KernelLaunchData()
			{
				hostEventId = this.gpuTimelineData[id].hostEventId,
				occupancy = occupancy,
				dependencies = dependencies
			});

			IgnoreGPUEvent(id);
		}

		private static bool IsMemoryTransfer(GPUCommandTypes commandType)
		{
			// Masks to the low eight bits so that flagged variants, such as async transfers, still
			// count as memory transfers.
			return ((int)commandType & 0xff) == (int)GPUCommandTypes.MemoryTransferDeviceToDevice ||
				((int)commandType & 0xff) == (int)GPUCommandTypes.MemoryTransferDeviceToHost ||
				((int)commandType & 0xff) == (int)GPUCommandTypes.MemoryTransferHostToDevice;
		}

		private static bool IsDeviceSynchronization(GPUCommandTypes commandType)
		{
			return ((int)commandType & 0xff) == (int)GPUCommandTypes.DeviceSynchronization;
		}

		public override void GpuProfilingEndMemoryOperation(int id, GPUCommandTypes commandType,
			DeviceStreamId streamId, long memTransferBytes, long address, string operationName, DependencyInfo[] dependencies)
		{
			// Non-transfer operations are kept as ordinary timeline events; transfers are stored
			// with their byte count and hidden until Close matches them.
			if (!IsMemoryTransfer(commandType))
			{
				base.GpuProfilingEndMemoryOperation(id, commandType, streamId, memTransferBytes, address, operationName, dependencies);
				return;
			}

			// do not manage memory copying

			memTransferData.Add(new MemTransferData()
			{
				hostEventId = this.gpuTimelineData[id].hostEventId,
				lastKernelName = lastKernelName,
				memTransferBytes = memTransferBytes,
				dependencies = dependencies
			});

			IgnoreGPUEvent(id);
		}

		public override void GpuProfilingEndMemoryOperation(int id, GPUCommandTypes commandType,
			DeviceStreamId streamId, int deviceIdFrom, int deviceIdTo, long memTransferBytes, long address, string operationName, DependencyInfo[] dependencies)
		{
			// only account for computations related to GPU devices
			if (!IsMemoryTransfer(commandType) || !IsGPUStream(streamId))
			{
				base.GpuProfilingEndMemoryOperation(id, commandType, streamId, deviceIdFrom, deviceIdTo, memTransferBytes, address, operationName, dependencies);
				return;
			}

			// A copy counts as peer-to-peer only when both ends are distinct non-CPU devices; for
			// example, with cpuDeviceId 0, a copy from 1 to 2 qualifies and a copy from 0 to 1
			// does not.
			bool isPeer2PeerCopy = (deviceIdFrom != deviceIdTo) && (deviceIdFrom != this.cpuDeviceId) && (deviceIdTo != this.cpuDeviceId);

			// do not manage memory copying

			memTransferData.Add(new MemTransferData()
			{
				hostEventId = this.gpuTimelineData[id].hostEventId,
				lastKernelName = lastKernelName,
				memTransferBytes = memTransferBytes,
				isGPUPeer2PeerCopy = isPeer2PeerCopy,
				dependencies = dependencies
			});

			IgnoreGPUEvent(id);
		}

		public override SummaryInformation CollectGlobalSummary()
		{
			SummaryInformation result = base.CollectGlobalSummary();
			// Marks the summary as coming from the CUPTI backend, on top of what the base class
			// gathers.
			result.profilingBackend = ProfilingBackends.CUPTIProfiler;
			return result;
		}

		public override bool QueryCaps(ProfilerCapabilities caps)
		{
			if (base.QueryCaps(caps))
				return true;

			// Adds CUDA tools profiling to the capabilities the base class already reports.
			return caps == ProfilerCapabilities.CUDAToolsProfiling;
        }
    }
}
