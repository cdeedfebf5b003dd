/*
 * Rebuilds the profiler timeline page from an ExtendedProfiler snapshot. Host events are packed
 * into nested "Recursion level" tracks first, and each event's track and block position is
 * recorded so that CPU runtime calls and GPU stream events placed afterwards can link back to the
 * host event that issued them. GPU streams get sub-tracks and dependency links, and utilization
 * plots, memory-usage curves and device-metric curves are added. All times are shifted by the
 * earliest host timestamp, so the view starts at zero. The block color palette and the kernel
 * filter menu are rebuilt, and a validator checks typed GPU event indices against GpuTimelineData.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.IO;

using Mono.Unix;

using Gtk;
using Cairo;

using Quasar.Profiler;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Runtime.GUI;
using Misc = Quasar.Runtime.GUI.Misc;


namespace Quasar.Redshift.GUI
{
	public sealed partial class ProfilerPad : IDockPad
	{
		private partial class ProfileTimelinePage : ProfilerPage
		{
			#region Events

			/// <summary>
			/// The order of the phases matters: host events must be laid out first, because the CPU
			/// and GPU passes read trackIds and blockIds through each event's hostEventId.
			/// </summary>
			protected override void Profiler_Update(ExtendedProfiler profiler)
			{
				tree.Clear();

				// Every block time below subtracts minTime, so the earliest host event is drawn at
				// time 0.
				long minTime = profiler.TimelineData.DefaultIfEmpty().Min(t => t.timeStamp);

				// For example, host events at 100 (duration 50) and 180 (duration 40) give minTime
				// 100 and maxTime 220 - 100 = 120.
				maxTime = profiler.TimelineData.DefaultIfEmpty().Max(t => t.timeStamp + t.duration) - minTime;

				bool gpuDataFound = false;

				// There is one entry per recursion level, holding the end time of the last event
				// placed on that level, or -1 when the level is free.
				List<long> availableForStack = new List<long>();

				List<Track> cpuStacks = new List<Track>();

				var kernelIds = new Dictionary<CompiledProgram, int>();

				// These map each host event index to the level it was placed on and its index in
				// that level's block list, so later blocks can refer back to it.
				int[] trackIds = new int[profiler.TimelineData.Count];
				int[] blockIds = new int[profiler.TimelineData.Count];

				foreach (var fun in profiler.Data.Keys)
				{
					// Each program key gets a consecutive index in enumeration order; it is used
					// only to spread block colors.
					kernelIds[fun] = kernelIds.Count;
				}

				// This is filled in the GPU pass with the index of the first allocation event seen
				// for each oid.
				oidLookup = new Dictionary<int, int>();


				cpuTrack = CreateTrack("Icon.CPU.png", "CPU", HEADER_HEIGHT, true);

				for (int i = 0; i < profiler.TimelineData.Count; i++)
				{
					var evt = profiler.TimelineData[i];

					// A level is freed when its last event ended at or before this start. With
					// level 0 busy until 150, an event at 150 reuses level 0, while one at 120 is
					// nested on level 1.
					for(int k = 0; k < availableForStack.Count; k++)
					{
						if(availableForStack[k] <= evt.timeStamp)
						{
							availableForStack[k] = -1;
						}
					}

					// The lowest free level is taken; if none is free, a new level and its track
					// are appended.
					int stack_id = availableForStack.FindIndex((m) => m < 0);

					if(stack_id < 0)
					{
						stack_id = availableForStack.Count;

						availableForStack.Add(-1);

						cpuStacks.Add(CreateTrack(cpuTrack, "Icon.Thread.CPU.png", string.Format(Catalog.GetString("Recursion level {0}"), stack_id + 1), 20, false));
					}


					trackIds[i] = stack_id;
					// The block count before the Add is the index this block gets in its track.
					blockIds[i] = cpuStacks[stack_id].blocks.Count;

					availableForStack[stack_id] = evt.timeStamp + evt.duration;

					// The color scales the program index into 0..999; with 4 programs the colors
					// are 0, 250, 500 and 750.
					cpuStacks[stack_id].blocks.Add(new Block()
						{
							timeStamp = evt.timeStamp - minTime,
							ip = evt.ip,
							duration = evt.duration,
							program = evt.program,
							lineNumber = evt.lineNumber,
							colorIndex = kernelIds[evt.program]*1000 / kernelIds.Count
						});
				}

				// These three tracks receive CPU-side runtime events, sorted by command type
				// below.
				Track streamTrack1 = CreateTrack(cpuTrack, "Icon.Thread.GPU.png", Catalog.GetString("Runtime function calls"), 20, false);
				Track streamTrack2 = CreateTrack (cpuTrack, "Icon.Memory.png", Catalog.GetString("Memory management"), 20, false);
				Track streamTrack3 = CreateTrack (cpuTrack, "Icon.Thread.GPU.png", Catalog.GetString("Default stream"), 20, false);

				cpuStacks.Add(streamTrack2);
				cpuStacks.Add(streamTrack3);
			
				for (int i = 0; i < profiler.CpuTimelineData.Count; i++) {
					var evt = profiler.CpuTimelineData [i];

					long startTime = evt.timeStamp - minTime;
					long duration = evt.duration;

					List<Block> blocks;

					// Copies and sets go to the default stream track, memory management goes to
					// the memory track, and library calls and device syncs go to the runtime calls
					// track; any other type is skipped.
					if (evt.commandType == CPUCommandTypes.MemoryCopy || evt.commandType == CPUCommandTypes.MemorySet) {
						blocks = streamTrack3.blocks;
					} else if (evt.commandType == CPUCommandTypes.MemoryMgr) {
						blocks = streamTrack2.blocks;

						// Memory management events under 4096 bytes are not drawn.
						if (evt.memTransferBytes < 4096) {
							continue;
						}
					} else if (evt.commandType == CPUCommandTypes.LibraryFunctionCall || evt.commandType == CPUCommandTypes.DeviceSynchronization) {
						blocks = streamTrack1.blocks;
					} else {					
						continue;
					}

					if (blocks.Count > 0) {

						// When the new block overlaps the previous one, its start is pushed to the
						// previous end and its duration shortened. For example, a previous end of
						// 500 with a new start of 480 and duration 50 gives start 500 and duration
						// 30; with duration 10 the result would be -10, so it becomes 1.
						if (blocks.Last ().endTime > startTime) {
							long d = blocks.Last ().endTime - startTime;

							startTime += d;
							duration -= d;

							if (duration < 0) {
								duration = 1;
							}
						}
					}
						
					int hostEventId = evt.hostEventId;
					int color = 0;
					GPUCommandTypes commandType = 0;

					// An out-of-range host event id is clamped to the last host event.
					if (hostEventId >= trackIds.Length) {
						hostEventId = trackIds.Length - 1;
					}

					// This picks the palette index and the GPU command type stored on the block
					// for each CPU category.
					switch (evt.commandType) {
					case CPUCommandTypes.MemoryCopy:
						color = 0;
						commandType = GPUCommandTypes.KernelLaunch;
						break;
					case CPUCommandTypes.MemorySet:
						color = 0;
						commandType = GPUCommandTypes.ZeroMemory;
						break;
					case CPUCommandTypes.MemoryMgr:
						color = 5120;
						commandType = GPUCommandTypes.MemoryMgr;
						break;
					case CPUCommandTypes.LibraryFunctionCall:
					case CPUCommandTypes.DeviceSynchronization:
						color = 3072;
						commandType = GPUCommandTypes.None;
						break;
					}

					// The host event supplies the program, line and ip, so the block points back
					// to the issuing source.
					var refEvt = profiler.TimelineData [hostEventId];

					blocks.Add (new Block () {
						timeStamp = startTime,
						duration = duration,
						commandType = commandType,
						memTransferBytes = evt.memTransferBytes,
						moduleName = evt.moduleName,
						kernelName = evt.kernelName,
						unmangledKernelName = evt.kernelName != null ? CxxDemangler.CxxDemangler.Demangle (evt.kernelName, true) : null,
						refTrackId = trackIds [hostEventId],
						refBlockId = blockIds [hostEventId],
						colorIndex = color,
						program = refEvt.program,
						occupancy = 100,
						lineNumber = refEvt.lineNumber,
						ip = refEvt.ip,
						launchDims = evt.launchDims,
						eventIndex = i
					});
				}

				if (profiler.GpuTimelineData.Count > 0) {
					if (!profiler.IsHyperionProfile) {
						gpuTrack = CreateTrack("Icon.GPU.CUDA.png", "GPU", HEADER_HEIGHT, true);
					} else {
						gpuTrack = CreateTrack("Icon.GPU.Hyperion.png", "Hyperion runtime engine", HEADER_HEIGHT, true);
					}
					gpuTrack.trackType = TrackType.GPU;

					// streamsCount is the highest stream id, not a count. trackCounts is indexed
					// by stream id, including 0.
					int streamsCount = profiler.GpuTimelineData.Max(evt => (int)evt.streamId);
				
					int[] trackCounts = new int[streamsCount + 1];
					foreach (var evt in profiler.GpuTimelineData) {
						++trackCounts [(int)evt.streamId];
					}

					// From here on, cpuStacks holds one entry per GPU stream id from 1 upward, so
					// the stream-to-index mapping below is trackIndex = streamId - 1.
					cpuStacks.Clear();

					for (int i = 1; i <= streamsCount; i++) {
						string name;

						var iconId = "Icon.Thread.GPU.png";

						Track track;

						switch ((DeviceStreamId)i) {
						case DeviceStreamId.MemoryMgtStream:
							name = Catalog.GetString("Memory management");

							iconId = "Icon.Memory.png";
							break;
						case DeviceStreamId.DefaultStream:
							name = Catalog.GetString("CUDA Default stream");

							// Hyperion profiles get no default-stream track, which shifts later
							// streams down one slot; this is compensated where trackIndex is
							// decremented.
							if (profiler.IsHyperionProfile)
								continue;

							break;
						default:

							if (!profiler.IsHyperionProfile) {
								// Stream id 3 is labelled "CUDA Stream 1". In Hyperion profiles,
								// stream id 3 reads StreamData[0].
								name = string.Format (Catalog.GetString ("CUDA Stream {0}"), i - 2);
							} else if (i - 3 < profiler.StreamData.Length) {
								var sInfo = profiler.StreamData [i - 3];

								name = string.Format ("{0} stream {1}", sInfo.computationUnit.name.ToString ().Replace ("_", " "), sInfo.streamId + 1);
							} else {
								name = "Unknown stream";
							}

							break;
						}

						// A stream with no events still gets a Track object built without
						// CreateTrack, so that the index positions in cpuStacks stay aligned.
						if (trackCounts [i] > 0) {
							track = CreateTrack (gpuTrack, iconId, name, 20, false);
						} else {
							track = new Track (null, null, 20, false);
						}

						cpuStacks.Add (track);

						// The four children are created in a fixed order that subEvtType below
						// indexes: 0 Driver API, 1 Device synchronization, 2 Memory transfers, 3
						// Compute.
						if (i != 0 && i != (int)DeviceStreamId.MemoryMgtStream) {
							//subtracks for normal streams
							track.IsHeader = true;
						
							CreateTrack (track, null, "Driver API", 20, false);
							CreateTrack (track, null, "Device synchronization", 20, false);
							CreateTrack (track, null, "Memory transfers", 20, false);
							CreateTrack (track, null, "Compute", 20, false);
						}
					}


					// Maps each oid to the track and block position of the last event that wrote
					// it, so later events that use that oid can draw links to it.
					var eventDependencyMap = new Dictionary<int, DependencyRefs>();
					// Each (module, kernel) pair gets a sequential id starting at 1, used for its
					// color.
					var kernels = new Dictionary<KeyValuePair<string, string>, int>();

					if (cpuStacks.Count > 0) {
						for (int i = 0; i < profiler.GpuTimelineData.Count; i++) {
							var evt = profiler.GpuTimelineData [i];

							int trackIndex = (int)evt.streamId - 1;

							long startTime = evt.timeStamp - minTime;
							long duration = evt.duration;

							// This matches the missing default-stream slot in Hyperion profiles.
							if (profiler.IsHyperionProfile && (int)evt.streamId > 2) {
								trackIndex--;
							}

							if (evt.streamId == 0) {
								//memory data should be aligned to default stream timeline
								trackIndex = 1;
							}

							var blocks = cpuStacks [trackIndex].blocks;

							if (blocks.Count > 0) {

								// Unlike the CPU pass, the previous block is trimmed to end at the
								// new start, keeping at least 1. For example, a block at 100 with
								// duration 50 and a new start of 130 leaves a duration of 30. The
								// modified copy is written back into the list.
								if (blocks.Last ().endTime > startTime) {
									var lastBlock = blocks [blocks.Count - 1];
									lastBlock.duration = Math.Max (1, lastBlock.duration - (lastBlock.endTime - startTime));

									blocks [blocks.Count - 1] = lastBlock;
								}
							}

							int hostEventId = evt.hostEventId;
							int color = 0;
							int subEvtType = -1;

							if (hostEventId >= trackIds.Length) {
								hostEventId = trackIds.Length - 1;
							}

							// Mask strips flag bits such as Peer before the type is matched.
							switch (evt.commandType & GPUCommandTypes.Mask) {
							case GPUCommandTypes.KernelLaunch:

								var qName = new KeyValuePair<string, string> (evt.moduleName, evt.kernelName);

								if (!kernels.TryGetValue (qName, out color)) {
									color = kernels.Count + 1;

									kernels [qName] = color;
								}

								// The ten low bits are reversed, so consecutive kernel ids get
								// distant hues: id 1 becomes 512, id 2 becomes 256, and id 3
								// becomes 768.
								color = color % 1024;

								color = ((color & (1 << 0)) << 9) |
								((color & (1 << 1)) << 7) |
								((color & (1 << 2)) << 5) |
								((color & (1 << 3)) << 3) |
								((color & (1 << 4)) << 1) |
								((color & (1 << 5)) >> 1) |
								((color & (1 << 6)) >> 3) |
								((color & (1 << 7)) >> 5) |
								((color & (1 << 8)) >> 7) |
								((color & (1 << 9)) >> 9);

								subEvtType = 3;
								break;
							case GPUCommandTypes.MemoryTransferDeviceToDevice:
								// The Peer flag switches the color from 1024 to 4096.
								color = ((int)evt.commandType & (int)GPUCommandTypes.Peer)== 0 ? 1024 : 4096;
								subEvtType = 2;
								break;
							case GPUCommandTypes.ZeroMemory:
								color = 2048;
								subEvtType = 2;
								break;
							case GPUCommandTypes.MemoryFree:
								color = 3072;
								subEvtType = 2;
								break;
							case GPUCommandTypes.DeviceSynchronization:
								color = 4096;
								subEvtType = 1;
								break;
							// Memory management has no sub-track, since subEvtType stays -1. Its
							// color of 5120 still lets it join dependency tracking below.
							case GPUCommandTypes.MemoryMgr:
								color = 5120;

								if (ExtendedProfiler.IsMemoryAllocation (evt) && evt.dependencies != null && evt.dependencies.Length==1) {
									var oid = evt.dependencies [0].oid;

									if (!oidLookup.ContainsKey(oid)) {
										oidLookup [oid] = i;
									}
								}

								break;
							case GPUCommandTypes.Sync:
								color = 1024;
								subEvtType = 0;
								break;
							}

							var refEvt = profiler.TimelineData [hostEventId];
												
							var block = new Block () {
								timeStamp = startTime,
								duration = duration,
								commandType = evt.commandType,
								streamId = evt.streamId,
								memTransferBytes = evt.memTransferBytes,
								occupancy = evt.occupancy,
								moduleName = evt.moduleName,
								kernelName = evt.kernelName,
								unmangledKernelName = evt.kernelName != null ? CxxDemangler.CxxDemangler.Demangle (evt.kernelName, true) : null,
								refTrackId = trackIds [hostEventId],
								refBlockId = blockIds [hostEventId],
								colorIndex = color,
								program = refEvt.program,
								lineNumber = refEvt.lineNumber,
								ip = refEvt.ip,
								launchDims = evt.launchDims,
								memTransferType = profiler.GetMemTransferType(evt),
								dependencies = evt.dependencies,
								eventIndex = i
							};

							// Dependency tracking covers events placed in a sub-track and events
							// with color 4096 or above.
							if (subEvtType >= 0 || color >= 4096) {
								if (!Compiler.Utils.IsNullOrEmpty (evt.dependencies)) {
									var deps = new List<DependencyRefs> ();

									foreach (var dep in evt.dependencies) {
										DependencyRefs p;

										// Producers are looked up before this event registers
										// itself, so an event never links to itself.
										if (eventDependencyMap.TryGetValue (dep.oid, out p)) {
											deps.Add (p);
										}
									}

									block.dependencyRefs = deps.ToArray ();

									DependencyRefs refs;

									// refs point to the position this block is about to take: the
									// current block count of the target child track, or of the
									// stream track.
									if (subEvtType >= 0) {
										refs = new DependencyRefs (cpuStacks [trackIndex].children[subEvtType], cpuStacks [trackIndex].children[subEvtType].blocks.Count);
									} else {
										refs = new DependencyRefs (cpuStacks [trackIndex], cpuStacks [trackIndex].blocks.Count);
									}

									foreach (var dep in evt.dependencies) {
										//if write or undefined
										if (((int)dep.readWriteMode & (int)ReadWriteModes.Write) > 0 || dep.readWriteMode == 0) {
											//memory creation or computation
											eventDependencyMap [dep.oid] = refs;
										}
									}
								}
							}

							// The same block is stored in the stream track and, when subEvtType is
							// set, in its child track too.
							blocks.Add (block);

							if (subEvtType >= 0) {
								cpuStacks [trackIndex].children [subEvtType].blocks.Add (block);
							}
						}
					}

					// Overlapping events are merged into busy intervals in GpuTimelineData order,
					// with occupancy summed up to 100. For example, A at 100–200 (occupancy 30)
					// and B at 150–250 (occupancy 50) give one interval 100–250 at 80; an event at
					// 300 then emits that block and starts a new interval.
					if (!profiler.IsHyperionProfile) {
						var plot = CreateTrack(gpuTrack, "Icon.Plot.png", Catalog.GetString("GPU Utilization"), 20, false);
						plot.displayType = Track.DisplayTypes.DiscontinuousLine;
						cpuStacks.Add (plot);

						long prev_start = 0, prev_end = 0;
						float prev_util = 0;

						foreach (var p in profiler.GpuTimelineData) {
							if (ExtendedProfiler.IsDeviceSynchronization (p)) {
								continue;
							}

							// Only stream ids from DefaultStream through 10 count toward
							// utilization.
							if (p.streamId >= DeviceStreamId.DefaultStream && (int)p.streamId <= 10) {

								if (!gpuDataFound) {
									gpuDataFound = true;

									prev_start = p.timeStamp;
									prev_end = p.timeStamp + p.duration;
									prev_util = p.occupancy;
								} else if (p.timeStamp > prev_end) {
									plot.blocks.Add (new Block () { commandType = 0, streamId = DeviceStreamId.DefaultStream, timeStamp = prev_start - minTime, duration = prev_end - prev_start, occupancy = prev_util });
								
									prev_start = p.timeStamp;
									prev_end = p.timeStamp + p.duration;
								} else {
									if (gpuDataFound) {
										prev_end = Math.Max (prev_end, p.timeStamp + p.duration);
										prev_util = Math.Min (prev_util + p.occupancy, 100f); //not accurate, whatever
									}
								}
							}
						}

						if (gpuDataFound) {
							plot.blocks.Add (new Block () { commandType = 0, streamId = DeviceStreamId.DefaultStream, timeStamp = prev_start - minTime, duration = prev_end - prev_start });	
						}
					} else {
						// Hyperion profiles get one plot per computation device, and events are
						// assigned to a device through StreamData[streamId - 3].deviceId.
						var streams = profiler.StreamData;

						for (int d = 0; d < profiler.ComputationDeviceData.Length; d++) {
							var device = profiler.ComputationDeviceData[d];

							var plot = CreateTrack(gpuTrack, "Icon.Plot.png", string.Format(Catalog.GetString("{0} Utilization"), device.name), 20, false);
							plot.displayType = Track.DisplayTypes.DiscontinuousLine;
							cpuStacks.Add (plot);

							long prev_start = 0, prev_end = 0;
							float prev_util = 100f;

							foreach (var p in profiler.GpuTimelineData) {
								int streamId = (int)p.streamId - 3;

								if (streamId >= 0 && streamId < streams.Length) {
									if (streams[streamId].deviceId == d) {
										//on this device
										if (!gpuDataFound) {
											gpuDataFound = true;

											prev_start = p.timeStamp;
											prev_end = p.timeStamp + p.duration;
											// An occupancy of 0 is treated as full utilization.
											prev_util = p.occupancy == 0 ? 100f : p.occupancy;
										} else if (p.timeStamp > prev_end) {
											plot.blocks.Add (new Block () { commandType = 0, streamId = DeviceStreamId.DefaultStream, timeStamp = prev_start - minTime, duration = prev_end - prev_start, occupancy = prev_util });

											prev_start = p.timeStamp;
											prev_end = p.timeStamp + p.duration;
										} else {
											if (gpuDataFound) {
												prev_end = Math.Max (prev_end, p.timeStamp + p.duration);
												prev_util = Math.Min (prev_util + p.occupancy, 100f); //not accurate, whatever
											}
										}
									}
								}
							}
				
							if (gpuDataFound) {
								plot.blocks.Add (new Block () { commandType = 0, streamId = DeviceStreamId.DefaultStream, timeStamp = prev_start - minTime, duration = prev_end - prev_start });	
							}
						}
					}
				}

				// The 6144 palette entries run hue from 360 down to 0: c = 0 has hue 360, c = 3072
				// has about 180, and c = 6143 has 0. Every colorIndex assigned above falls in this
				// range. Each entry has four shades, and the selected shades are brighter.
				block_colors = new Color[6144, 4];
				selected_block_colors = new Color[6144, 4];

				for (int c = 0; c < 6144; c++) {
					double hue = 360d - c * 360d / 6143d;

					block_colors [c, 0] = CairoExtensions.ColorFromHsb (hue, 1d, 0.5);
					block_colors [c, 1] = CairoExtensions.ColorFromHsb (hue, 1d, 0.4);
					block_colors [c, 2] = CairoExtensions.ColorFromHsb (hue, 1d, 0.3);
					block_colors [c, 3] = CairoExtensions.ColorFromHsb (hue, 1d, 0.4);

					selected_block_colors [c, 0] = CairoExtensions.ColorFromHsb (hue, 1d, 0.9);
					selected_block_colors [c, 1] = CairoExtensions.ColorFromHsb (hue, 1d, 0.8);
					selected_block_colors [c, 2] = CairoExtensions.ColorFromHsb (hue, 1d, 0.7);
					selected_block_colors [c, 3] = CairoExtensions.ColorFromHsb (hue, 1d, 0.8);
				}

				var memUsageTrack = CreateTrack ("Icon.Memory.png", Catalog.GetString("Memory usage"), HEADER_HEIGHT, true);

				if (!profiler.IsHyperionProfile) {
					var cpuTrack = CreateTrack (memUsageTrack, "Icon.CPU.png", "CPU", 48, false);
					cpuTrack.displayType = Track.DisplayTypes.Curve;
					cpuStacks.Add (cpuTrack);

					long memUsage = 0, maxMemUsage = 0;

					// The curve starts with a zero point at time 0.
					cpuTrack.blocks.Add (new Block () { commandType = 0, timeStamp = 0, occupancy = 0 });

					foreach (var p in profiler.CpuTimelineData) {
						// Only allocations emit points; frees reduce the running sum, which shows
						// at the next allocation. For example, alloc 100, free 40, alloc 20 give
						// points 100 and 80, with maxVal 100.
						if (p.commandType == CPUCommandTypes.MemoryMgr && ExtendedProfiler.IsMemoryAllocation (p)) {
							memUsage += p.memTransferBytes;
							maxMemUsage = Math.Max (maxMemUsage, memUsage);

							cpuTrack.blocks.Add (new Block () { commandType = 0, timeStamp = p.timeStamp - minTime, occupancy = memUsage * 1f });
						} else if (p.commandType == CPUCommandTypes.MemoryMgr && ExtendedProfiler.IsMemoryFree (p)) {
							memUsage -= p.memTransferBytes;
						}
					}

					cpuTrack.maxVal = maxMemUsage;

					// The GPU memory curve is built only when the utilization pass found GPU
					// events.
					if (gpuDataFound) {
						cpuTrack = CreateTrack (memUsageTrack, "Icon.GPU.CUDA.png", "GPU", 48, false);
						cpuTrack.displayType = Track.DisplayTypes.Curve;
						cpuStacks.Add (cpuTrack);

						memUsage = maxMemUsage = 0;

						cpuTrack.blocks.Add (new Block () { commandType = 0, timeStamp = 0, occupancy = 0 });

						foreach (var p in profiler.GpuTimelineData) {
							if (p.commandType == GPUCommandTypes.MemoryMgr && ExtendedProfiler.IsMemoryAllocation (p)) {
								memUsage += p.memTransferBytes;
								maxMemUsage = Math.Max (maxMemUsage, memUsage);

								cpuTrack.blocks.Add (new Block () { commandType = 0, timeStamp = p.timeStamp - minTime, occupancy = memUsage * 1f });
							} else if (p.commandType == GPUCommandTypes.MemoryMgr && ExtendedProfiler.IsMemoryFree (p)) {
								memUsage -= p.memTransferBytes;
							}
						}

						cpuTrack.maxVal = maxMemUsage;
					}
				} else {
					for (int d = 0; d < profiler.ComputationDeviceData.Length; d++) {
						var device = profiler.ComputationDeviceData [d];

						var track = CreateTrack (memUsageTrack, "Icon.Memory.png", string.Format (Catalog.GetString("{0} mem usage"), device.name), HEADER_HEIGHT, false);
						track.displayType = Track.DisplayTypes.Curve;
						cpuStacks.Add (track);

						long memUsage = 0, maxMemUsage = 0;

						track.blocks.Add (new Block () { commandType = 0, timeStamp = 0, occupancy = 0 });

						foreach (var p in profiler.GpuTimelineData) {
							if (p.commandType == GPUCommandTypes.MemoryMgr && ExtendedProfiler.IsMemoryAllocation (p) && p.deviceIdData == d) {
								memUsage += p.memTransferBytes;
								maxMemUsage = Math.Max (maxMemUsage, memUsage);

								track.blocks.Add (new Block () { commandType = 0, timeStamp = p.timeStamp - minTime, occupancy = memUsage * 1f });
							} else if (p.commandType == GPUCommandTypes.MemoryMgr && ExtendedProfiler.IsMemoryFree (p) && p.deviceIdData == d) {
								memUsage -= p.memTransferBytes;

								// In Hyperion profiles the per-device usage is kept from going
								// below zero.
								memUsage = Math.Max (0, memUsage);
							}
						}

						track.maxVal = maxMemUsage;
					}
				}


				// Each meter gets one curve track, and measurements are routed by meterId as a
				// position in meterTracks, so meterId must match the order of DeviceMetricData.
				if (profiler.DeviceMetricData.Count > 0) {
					var metrics = CreateTrack("Icon.Memory.png", "Device metrics", 20, true); 
					cpuStacks.Add (metrics);

					var meterTracks = new List<Track> ();

					foreach (var meterInfo in profiler.DeviceMetricData) {
						var mtrack = CreateTrack(metrics, "Icon.Memory.png", string.Format("{0} [{1}]", meterInfo.meterName, meterInfo.unit), 48, false); 

						mtrack.displayType = Track.DisplayTypes.Curve;
						mtrack.minVal = meterInfo.minValue;
						mtrack.maxVal = meterInfo.maxValue;
						mtrack.unit = meterInfo.unit;

						meterTracks.Add (mtrack);
					}

					cpuStacks.AddRange (meterTracks);

					foreach (var metric in profiler.DeviceMetricMeasurements) {
						meterTracks [metric.meterId].blocks.Add (new Block () { commandType = 0, timeStamp = metric.timeStamp - minTime, occupancy = (float)metric.value });
					}
				}
			
				treeView.ExpandAll ();
				// The size handler is called directly so the new track set is laid out at once.
				glWidget_SizeAllocated (this, new SizeAllocatedArgs());

				//kernel filter setup
				var kernelList = profiler.EnumKernelFunctions ().ToArray();

				Gtk.ToggleAction[] filterToggleActions = new Gtk.ToggleAction[kernelList.Length];

				// Every kernel starts enabled, and each toggle action writes its kernel's entry
				// back here.
				kernelFilterEnabled.Clear();

				foreach (var name in kernelList) {
					kernelFilterEnabled [name] = true;
				}

				Gtk.MenuItem item;

				kernelFilter.Menu.Clear ();

				item = kernelFilter.Menu.AppendItem (new Gtk.MenuItem (Catalog.GetString ("All")));
				// The All and None handlers set every toggle action, and each action's Toggled
				// handler then updates kernelFilterEnabled. The array is filled in the loop below
				// before the menu is shown.
				item.Activated += (a, b) => {
					foreach(var act in filterToggleActions) {
						act.Active = true;
					}
				};

				item = kernelFilter.Menu.AppendItem (new Gtk.MenuItem (Catalog.GetString ("None")));
				item.Activated += (a, b) => {
					foreach (var act in filterToggleActions) {
						act.Active = false;
					}
				};

				kernelFilter.Menu.AppendSeparator ();

				for (int i = 0; i < filterToggleActions.Length; i++) {
					var fun = kernelList [i];

					// Underscores are doubled so GTK shows them literally instead of treating them
					// as mnemonic markers.
					var action = kernelFilter.Menu.AppendToggleAction (fun.KernelName, Misc.ShortenName(CxxDemangler.CxxDemangler.Demangle (fun.KernelName, true), 80).Replace("_", "__"), null, null);
					action.Active = true;
					// fun and action are declared inside the loop, so each handler captures its
					// own kernel.
					action.Toggled += (a, b) => {
						kernelFilterEnabled [fun] = action.Active;
						glWidget.QueueDraw ();
					};

					filterToggleActions [i] = action;
				}

				kernelFilter.Menu.ShowAll ();

				// Connectors are switched off for Hyperion profiles and are never switched on
				// here.
				ShowConnectors.Active &= !profiler.IsHyperionProfile;
			}

			/// <summary>
			/// Returns true with a null errorMsg only for an integer within 0 to
			/// GpuTimelineData.Count - 1; otherwise it returns false with a message.
			/// </summary>
			private bool GPUEventIndexValidator(string value, out string errorMsg)
			{
				int id;

				if(!int.TryParse(value, out id))
				{
					errorMsg = "GPU event index must be integer!";
					return false;
				}

				if(id<0 || id>=profiler.GpuTimelineData.Count)
				{
					errorMsg = string.Format("GPU event index must be in range 0-{0}!", profiler.GpuTimelineData.Count-1);
					return false;
				}
				
				errorMsg = null;
				return true;
			}

			#endregion
		}
	}
}
