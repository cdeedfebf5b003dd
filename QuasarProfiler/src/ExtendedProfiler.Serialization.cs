using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Utils.Compress;

namespace Quasar.Profiler
{
    public partial class ExtendedProfiler
    {
        /// <summary>
        /// Identifies a profile file (.qprof); the number after it is the format version.
        /// </summary>
        private const string FileSignature = "QPROF";
        private const int FileVersion = 1;

        #region Save and load

        /// <summary>
        /// Writes the profile (timelines, devices, kernel information, device metrics and line
        /// totals) to a file.
        /// </summary>
        public void Save(string fileName)
        {
            using (var stream = File.Create(fileName))
                SerializeToStream(stream);
        }

        /// <summary>
        /// Reads a profile written by Save. The programs of the profile are restored by file
        /// name, module name and line count.
        /// </summary>
        public static ExtendedProfiler Load(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                return DeserializeFromStream(stream);
        }

        /// <summary>
        /// Writes the profile to a stream.
        /// </summary>
        public void Save(Stream stream)
        {
            SerializeToStream(stream);
        }

        /// <summary>
        /// Writes the profile to a file, reporting the bytes written to the progress object that
        /// progressFactory returns for the total size (null: no reporting). A progress object may
        /// throw to cancel.
        /// </summary>
        public void Save(string fileName, Func<long, ICodeProgress> progressFactory)
        {
            byte[] bytes = SerializeToByteArray();
            ICodeProgress progress = progressFactory != null ? progressFactory(bytes.Length) : null;
            using (var stream = File.Create(fileName))
            {
                for (int pos = 0; pos < bytes.Length; pos += ProgressChunkSize)
                {
                    stream.Write(bytes, pos, Math.Min(ProgressChunkSize, bytes.Length - pos));
                    if (progress != null)
                        progress.SetProgress(pos, pos);
                }
            }
        }

        /// <summary>
        /// Reads a profile written by Save, reporting the bytes read to progress (may be null).
        /// </summary>
        public static ExtendedProfiler Load(string fileName, ICodeProgress progress)
        {
            using (var stream = File.OpenRead(fileName))
                return Load(stream, progress);
        }

        /// <summary>
        /// Reads a profile written by Save from a stream, reporting the bytes read to progress
        /// (may be null). A progress object may throw to cancel.
        /// </summary>
        public static ExtendedProfiler Load(Stream stream, ICodeProgress progress)
        {
            if (progress == null)
                return DeserializeFromStream(stream);
            var buffer = new MemoryStream();
            var chunk = new byte[ProgressChunkSize];
            int n;
            while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                buffer.Write(chunk, 0, n);
                progress.SetProgress(buffer.Length, buffer.Length);
            }
            buffer.Position = 0;
            return DeserializeFromStream(buffer);
        }

        private const int ProgressChunkSize = 1 << 16;

        public byte[] SerializeToByteArray()
        {
            using (var stream = new MemoryStream())
            {
                SerializeToStream(stream);
                return stream.ToArray();
            }
        }

        public void SerializeToStream(Stream stream)
        {
            var w = new BinaryWriter(stream, System.Text.Encoding.UTF8);
            w.Write(FileSignature);
            w.Write(FileVersion);
            w.Write(isCUDA);
            w.Write(isHyperionProfile);
            w.Write(hyperionVersion);
            w.Write(closed);
            WriteDeviceInfo(w, deviceInfo);

            WriteArray(w, computationDeviceData, d =>
            {
                WriteString(w, d.name);
                WriteArray(w, d.units, u => WriteUnit(w, u));
            });
            WriteArray(w, streamData, s =>
            {
                w.Write(s.deviceId);
                w.Write(s.streamId);
                WriteUnit(w, s.computationUnit);
            });
            WriteArray(w, unitData, u => WriteUnit(w, u));

            // programs are written once and referred to by index
            var programs = timelineData.Select(e => e.program).Concat(data.Keys).Where(p => p != null).Distinct().ToList();
            var programIndex = new Dictionary<CompiledProgram, int>();
            for (int i = 0; i < programs.Count; i++)
                programIndex[programs[i]] = i;
            WriteArray(w, programs.ToArray(), p =>
            {
                WriteString(w, p.source_filename);
                WriteString(w, p.module_name);
                w.Write(p.line_count);
            });

            lock (timelineData)
                WriteArray(w, timelineData.ToArray(), e =>
                {
                    w.Write(e.timeStamp);
                    w.Write(e.duration);
                    w.Write(e.program == null ? -1 : programIndex[e.program]);
                    w.Write(e.lineNumber);
                    w.Write(e.ip);
                    w.Write(e.gpuTime);
                    w.Write(e.occupancy);
                    w.Write(e.maxOccupancy);
                    w.Write(e.transferBytesCPU2GPU);
                    w.Write(e.transferBytesGPU2CPU);
                    w.Write(e.transferBytesGPU2GPU);
                    w.Write(e.transferBytesPeer2Peer);
                    w.Write(e.transferTimeCPU2GPU);
                    w.Write(e.transferTimeGPU2CPU);
                    w.Write(e.transferTimeGPU2GPU);
                    w.Write(e.transferTimePeer2Peer);
                });

            lock (gpuTimelineData)
                WriteArray(w, gpuTimelineData.ToArray(), e =>
                {
                    w.Write(e.hostEventId);
                    w.Write(e.timeStamp);
                    w.Write(e.duration);
                    w.Write((int) e.commandType);
                    w.Write((int) e.streamId);
                    w.Write(e.sharedMemBytes);
                    w.Write(e.nThreads);
                    w.Write(e.occupancy);
                    WriteString(w, e.moduleName);
                    WriteString(w, e.kernelName);
                    WriteArray(w, e.launchDims, w.Write);
                    WriteArray(w, e.dependencies, d =>
                    {
                        w.Write(d.oid);
                        w.Write((int) d.readWriteMode);
                    });
                    w.Write(e.memTransferBytes);
                    w.Write(e.address);
                    w.Write(e.deviceIdData);
                });

            lock (cpuTimelineData)
                WriteArray(w, cpuTimelineData.ToArray(), e =>
                {
                    w.Write(e.hostEventId);
                    w.Write(e.timeStamp);
                    w.Write(e.duration);
                    w.Write((int) e.commandType);
                    w.Write(e.nThreads);
                    WriteArray(w, e.launchDims, w.Write);
                    WriteString(w, e.moduleName);
                    WriteString(w, e.kernelName);
                    w.Write(e.memTransferBytes);
                    w.Write(e.address);
                });

            WriteArray(w, kernelFunctions.ToArray(), k =>
            {
                WriteString(w, k.Key.moduleName);
                WriteString(w, k.Key.kernelName);
                var info = k.Value ?? new ProfilerKernelFunctionInfo();
                w.Write(info.maxThreadsPerBlock);
                w.Write(info.numRegisters);
                w.Write(info.constSizeBytes);
                w.Write(info.localSizeBytes);
                w.Write(info.sharedSizeBytes);
                w.Write(info.computeSpeedOfLight);
                w.Write(info.memorySpeedOfLight);
                w.Write(info.achievedOccupancy);
                w.Write(info.achievedSMEfficiency);
                w.Write(info.singlePrecisionFlops);
                w.Write(info.halfPrecisionFlops);
                w.Write(info.doublePrecisionFlops);
            });

            WriteArray(w, deviceMetricData.ToArray(), m =>
            {
                WriteString(w, m.deviceName);
                WriteString(w, m.meterName);
                WriteString(w, m.unit);
                w.Write(m.minValue);
                w.Write(m.maxValue);
            });
            lock (deviceMetricMeasurements)
                WriteArray(w, deviceMetricMeasurements.ToArray(), m =>
                {
                    w.Write(m.meterId);
                    w.Write(m.timeStamp);
                    w.Write(m.value);
                });

            WriteArray(w, data.Values.Where(p => p.program != null).ToArray(), p =>
            {
                w.Write(programIndex[p.program]);
                WriteArray(w, p.numCalls, w.Write);
                WriteArray(w, p.gpuCalls, w.Write);
                WriteArray(w, p.timeElapsedCPU, w.Write);
                WriteArray(w, p.timeElapsedGPU, w.Write);
                WriteArray(w, p.minOccupancy, w.Write);
                WriteArray(w, p.maxOccupancy, w.Write);
                WriteArray(w, p.transferBytesCPU2GPU, w.Write);
                WriteArray(w, p.transferBytesGPU2CPU, w.Write);
                WriteArray(w, p.transferBytesGPU2GPU, w.Write);
                WriteArray(w, p.transferBytesPeer2Peer, w.Write);
                WriteArray(w, p.transferTimeCPU2GPU, w.Write);
                WriteArray(w, p.transferTimeGPU2CPU, w.Write);
                WriteArray(w, p.transferTimeGPU2GPU, w.Write);
                WriteArray(w, p.transferTimePeer2Peer, w.Write);
            });
            w.Flush();
        }

        /// <summary>
        /// Reads a profile written by SerializeToStream.
        /// </summary>
        public static ExtendedProfiler DeserializeFromStream(Stream stream)
        {
            var r = new BinaryReader(stream, System.Text.Encoding.UTF8);
            string signature;
            try
            {
                signature = r.ReadString();
            }
            catch (EndOfStreamException)
            {
                signature = null;
            }
            if (signature != FileSignature)
                throw new InvalidDataException("Not a Quasar profile (.qprof) file.");
            int version = r.ReadInt32();
            if (version > FileVersion)
                throw new InvalidDataException(string.Format("Unsupported profile format version {0}.", version));

            var p = new ExtendedProfiler();
            p.isCUDA = r.ReadBoolean();
            p.isHyperionProfile = r.ReadBoolean();
            p.hyperionVersion = r.ReadInt32();
            p.closed = r.ReadBoolean();
            p.deviceInfo = ReadDeviceInfo(r);

            p.computationDeviceData = ReadArray(r, () => new ProfilerComputationDevice()
            {
                name = ReadString(r),
                units = ReadArray(r, () => ReadUnit(r))
            });
            p.streamData = ReadArray(r, () => new ProfilerStreamInfo()
            {
                deviceId = r.ReadInt32(),
                streamId = r.ReadInt32(),
                computationUnit = ReadUnit(r)
            });
            p.unitData = ReadArray(r, () => ReadUnit(r));

            var programs = ReadArray(r, () => new CompiledProgram()
            {
                source_filename = ReadString(r),
                module_name = ReadString(r),
                line_count = r.ReadInt32()
            }) ?? new CompiledProgram[0];
            Func<int, CompiledProgram> program = i => i >= 0 && i < programs.Length ? programs[i] : null;

            p.timelineData.AddRange(ReadArray(r, () => new ProfilerHostEvent()
            {
                timeStamp = r.ReadInt64(),
                duration = r.ReadInt64(),
                program = program(r.ReadInt32()),
                lineNumber = r.ReadInt16(),
                ip = r.ReadInt32(),
                gpuTime = r.ReadInt64(),
                occupancy = r.ReadSingle(),
                maxOccupancy = r.ReadSingle(),
                transferBytesCPU2GPU = r.ReadInt64(),
                transferBytesGPU2CPU = r.ReadInt64(),
                transferBytesGPU2GPU = r.ReadInt64(),
                transferBytesPeer2Peer = r.ReadInt64(),
                transferTimeCPU2GPU = r.ReadDouble(),
                transferTimeGPU2CPU = r.ReadDouble(),
                transferTimeGPU2GPU = r.ReadDouble(),
                transferTimePeer2Peer = r.ReadDouble()
            }) ?? new ProfilerHostEvent[0]);

            p.gpuTimelineData.AddRange(ReadArray(r, () => new ProfilerGPUEvent()
            {
                hostEventId = r.ReadInt32(),
                timeStamp = r.ReadInt64(),
                duration = r.ReadInt64(),
                commandType = (GPUCommandTypes) r.ReadInt32(),
                streamId = (DeviceStreamId) r.ReadInt32(),
                sharedMemBytes = r.ReadInt32(),
                nThreads = r.ReadInt32(),
                occupancy = r.ReadSingle(),
                moduleName = ReadString(r),
                kernelName = ReadString(r),
                launchDims = ReadArray(r, r.ReadInt32),
                dependencies = ReadArray(r, () => new DependencyInfo(r.ReadInt32(), (ReadWriteModes) r.ReadInt32())),
                memTransferBytes = r.ReadInt64(),
                address = r.ReadInt64(),
                deviceIdData = r.ReadInt32()
            }) ?? new ProfilerGPUEvent[0]);

            p.cpuTimelineData.AddRange(ReadArray(r, () => new ProfilerCPUEvent()
            {
                hostEventId = r.ReadInt32(),
                timeStamp = r.ReadInt64(),
                duration = r.ReadInt64(),
                commandType = (CPUCommandTypes) r.ReadInt32(),
                nThreads = r.ReadInt32(),
                launchDims = ReadArray(r, r.ReadInt32),
                moduleName = ReadString(r),
                kernelName = ReadString(r),
                memTransferBytes = r.ReadInt64(),
                address = r.ReadInt64()
            }) ?? new ProfilerCPUEvent[0]);

            int numKernels = r.ReadInt32();
            for (int i = 0; i < numKernels; i++)
            {
                var key = new KernelFunctionName(ReadString(r), ReadString(r));
                p.kernelFunctions[key] = new ProfilerKernelFunctionInfo()
                {
                    maxThreadsPerBlock = r.ReadInt32(),
                    numRegisters = r.ReadInt32(),
                    constSizeBytes = r.ReadInt32(),
                    localSizeBytes = r.ReadInt32(),
                    sharedSizeBytes = r.ReadInt32(),
                    computeSpeedOfLight = r.ReadDouble(),
                    memorySpeedOfLight = r.ReadDouble(),
                    achievedOccupancy = r.ReadDouble(),
                    achievedSMEfficiency = r.ReadDouble(),
                    singlePrecisionFlops = r.ReadInt64(),
                    halfPrecisionFlops = r.ReadInt64(),
                    doublePrecisionFlops = r.ReadInt64()
                };
            }

            p.deviceMetricData.AddRange(ReadArray(r, () => new DeviceMetricMeter()
            {
                deviceName = ReadString(r),
                meterName = ReadString(r),
                unit = ReadString(r),
                minValue = r.ReadDouble(),
                maxValue = r.ReadDouble()
            }) ?? new DeviceMetricMeter[0]);
            p.deviceMetricMeasurements.AddRange(ReadArray(r, () => new DeviceMetricMeasurement()
            {
                meterId = r.ReadInt32(),
                timeStamp = r.ReadInt64(),
                value = r.ReadDouble()
            }) ?? new DeviceMetricMeasurement[0]);

            int numPrograms = r.ReadInt32();
            for (int i = 0; i < numPrograms; i++)
            {
                var info = new ProgramProfileInformation(program(r.ReadInt32()), 0);
                info.numCalls = ReadArray(r, r.ReadUInt32);
                info.gpuCalls = ReadArray(r, r.ReadUInt32);
                info.timeElapsedCPU = ReadArray(r, r.ReadDouble);
                info.timeElapsedGPU = ReadArray(r, r.ReadDouble);
                info.minOccupancy = ReadArray(r, r.ReadSingle);
                info.maxOccupancy = ReadArray(r, r.ReadSingle);
                info.transferBytesCPU2GPU = ReadArray(r, r.ReadInt64);
                info.transferBytesGPU2CPU = ReadArray(r, r.ReadInt64);
                info.transferBytesGPU2GPU = ReadArray(r, r.ReadInt64);
                info.transferBytesPeer2Peer = ReadArray(r, r.ReadInt64);
                info.transferTimeCPU2GPU = ReadArray(r, r.ReadDouble);
                info.transferTimeGPU2CPU = ReadArray(r, r.ReadDouble);
                info.transferTimeGPU2GPU = ReadArray(r, r.ReadDouble);
                info.transferTimePeer2Peer = ReadArray(r, r.ReadDouble);
                if (info.program != null)
                    p.data[info.program] = info;
            }
            return p;
        }

        private static void WriteDeviceInfo(BinaryWriter w, DeviceInformation info)
        {
            var cuda = info as CUDADeviceInformation;
            w.Write((byte) (info == null ? 0 : cuda == null ? 1 : 2));
            if (info == null)
                return;
            WriteString(w, info.deviceName);
            if (cuda == null)
                return;
            w.Write(cuda.totalMemory);
            w.Write(cuda.maxRegistersPerBlock);
            w.Write(cuda.maxSharedMemoryPerBlock);
            w.Write(cuda.maxSharedMemoryPerStreamingProcessor);
            w.Write(cuda.maxThreadsPerBlock);
            w.Write(cuda.maxWarpsPerStreamingProcessor);
            w.Write(cuda.numStreamingProcessors);
            w.Write(cuda.maxBlocksPerStreamingProcessor);
            w.Write(cuda.warpSize);
            w.Write(cuda.maxConstMemory);
        }

        private static DeviceInformation ReadDeviceInfo(BinaryReader r)
        {
            byte kind = r.ReadByte();
            if (kind == 0)
                return null;
            string name = ReadString(r);
            if (kind == 1)
                return new CPUDeviceInformation() { deviceName = name };
            return new CUDADeviceInformation()
            {
                deviceName = name,
                totalMemory = r.ReadInt64(),
                maxRegistersPerBlock = r.ReadInt32(),
                maxSharedMemoryPerBlock = r.ReadInt32(),
                maxSharedMemoryPerStreamingProcessor = r.ReadInt32(),
                maxThreadsPerBlock = r.ReadInt32(),
                maxWarpsPerStreamingProcessor = r.ReadInt32(),
                numStreamingProcessors = r.ReadInt32(),
                maxBlocksPerStreamingProcessor = r.ReadInt32(),
                warpSize = r.ReadInt32(),
                maxConstMemory = r.ReadInt32()
            };
        }

        private static void WriteUnit(BinaryWriter w, ProfilerComputationUnit unit)
        {
            w.Write(unit != null);
            if (unit == null)
                return;
            WriteString(w, unit.name);
            w.Write((int) unit.targetPlatform);
            var caps = unit.caps;
            w.Write(caps != null);
            if (caps == null)
                return;
            w.Write((int) caps.deviceType);
            w.Write(caps.globalMemoryBytes);
            w.Write(caps.maxClockFrequency);
            WriteString(w, caps.driverName);
            WriteString(w, caps.driverVersion);
            WriteString(w, caps.vendorName);
            w.Write(caps.ptrSizeBytes);
            w.Write(caps.numParallelProcessors);
            WriteArray(w, caps.maxGridSize, w.Write);
            WriteArray(w, caps.maxBlockSize, w.Write);
            w.Write(caps.supportsHardwareImages);
            w.Write(caps.unifiedHostMemory);
            w.Write(caps.supportsDeviceFunctions);
            w.Write(caps.maxThreadsPerBlock);
            w.Write(caps.warpSize);
            w.Write(caps.maxWarpsPerStreamingProcessor);
            w.Write(caps.maxRegistersPerBlock);
            w.Write(caps.maxSharedMemoryPerBlock);
            w.Write(caps.maxBlocksPerStreamingProcessor);
        }

        private static ProfilerComputationUnit ReadUnit(BinaryReader r)
        {
            if (!r.ReadBoolean())
                return null;
            var unit = new ProfilerComputationUnit()
            {
                name = ReadString(r),
                targetPlatform = (PlatformTargets) r.ReadInt32()
            };
            if (!r.ReadBoolean())
                return unit;
            unit.caps = new ProfilerComputationUnit.Capabilities()
            {
                deviceType = (ProfilerComputationUnit.UnitTypes) r.ReadInt32(),
                globalMemoryBytes = r.ReadInt64(),
                maxClockFrequency = r.ReadInt64(),
                driverName = ReadString(r),
                driverVersion = ReadString(r),
                vendorName = ReadString(r),
                ptrSizeBytes = r.ReadInt32(),
                numParallelProcessors = r.ReadInt32(),
                maxGridSize = ReadArray(r, r.ReadInt32),
                maxBlockSize = ReadArray(r, r.ReadInt32),
                supportsHardwareImages = r.ReadBoolean(),
                unifiedHostMemory = r.ReadBoolean(),
                supportsDeviceFunctions = r.ReadBoolean(),
                maxThreadsPerBlock = r.ReadInt32(),
                warpSize = r.ReadInt32(),
                maxWarpsPerStreamingProcessor = r.ReadInt32(),
                maxRegistersPerBlock = r.ReadInt32(),
                maxSharedMemoryPerBlock = r.ReadInt32(),
                maxBlocksPerStreamingProcessor = r.ReadInt32()
            };
            return unit;
        }

        private static void WriteString(BinaryWriter w, string s)
        {
            w.Write(s != null);
            if (s != null)
                w.Write(s);
        }

        private static string ReadString(BinaryReader r)
        {
            return r.ReadBoolean() ? r.ReadString() : null;
        }

        /// <summary>
        /// An array is its length (-1 for null) followed by its elements.
        /// </summary>
        private static void WriteArray<T>(BinaryWriter w, T[] items, Action<T> write)
        {
            w.Write(items == null ? -1 : items.Length);
            if (items != null)
                foreach (var item in items)
                    write(item);
        }

        private static T[] ReadArray<T>(BinaryReader r, Func<T> read)
        {
            int count = r.ReadInt32();
            if (count < 0)
                return null;
            var items = new T[count];
            for (int i = 0; i < count; i++)
                items[i] = read();
            return items;
        }

        #endregion

        #region Comparison report

        /// <summary>
        /// Prints the global summaries of several profiles side by side, with the change of each
        /// figure relative to the first profile, followed by the kernels that take the most GPU
        /// time.
        /// </summary>
        public static void PrintComparisonReport(ExtendedProfiler[] profilers)
        {
            PrintComparisonReport(profilers, Console.Out);
        }

        public static void PrintComparisonReport(ExtendedProfiler[] profilers, TextWriter output)
        {
            if (profilers == null || profilers.Length == 0)
            {
                output.WriteLine("No profiles to compare.");
                return;
            }
            var summaries = profilers.Select(p => p.CollectGlobalSummary()).ToArray();

            output.WriteLine("Profile comparison ({0} profiles, times in ms)", profilers.Length);
            output.Write("{0,-36}", "");
            for (int i = 0; i < profilers.Length; i++)
                output.Write("{0,18}", "#" + (i + 1) + (i > 0 ? " (vs #1)" : ""));
            output.WriteLine();

            Action<string, Func<SummaryInformation, double>, bool> row = (label, value, isTime) =>
            {
                output.Write("{0,-36}", label);
                double reference = value(summaries[0]);
                for (int i = 0; i < summaries.Length; i++)
                {
                    double v = value(summaries[i]) * (isTime ? 1e-4 : 1.0);
                    string text = isTime ? v.ToString("0.###") : v.ToString("0");
                    if (i > 0 && reference != 0)
                        text += string.Format(" ({0:+0.#;-0.#;0}%)", (value(summaries[i]) - reference) * 100.0 / reference);
                    output.Write("{0,18}", text);
                }
                output.WriteLine();
            };

            row("Total execution time", s => s.totalExecutionTime, true);
            row("Total GPU time", s => s.totalGPUtime, true);
            row("GPU kernel calls", s => s.numGPUKernelCalls, false);
            row("GPU kernel time", s => s.totalGPUKernelCallTime, true);
            row("CPU kernel calls", s => s.numCPUKernelCalls, false);
            row("CPU kernel time", s => s.totalCPUKernelCallTime, true);
            row("Transfers CPU->GPU", s => s.numTransfersCPU2GPU, false);
            row("Transfer time CPU->GPU", s => s.totalTransferTimeCPU2GPU, true);
            row("Transfer bytes CPU->GPU", s => s.totalTransferBytesCPU2GPU, false);
            row("Transfers GPU->CPU", s => s.numTransfersGPU2CPU, false);
            row("Transfer time GPU->CPU", s => s.totalTransferTimeGPU2CPU, true);
            row("Transfer bytes GPU->CPU", s => s.totalTransferBytesGPU2CPU, false);
            row("Transfers GPU->GPU", s => s.numTransfersGPU2GPU, false);
            row("Transfer time GPU->GPU", s => s.totalTransferTimeGPU2GPU, true);
            row("GPU memory allocations", s => s.numGPUMemoryAllocations, false);
            row("Peak GPU memory (bytes)", s => s.maxGPUMemoryUsage, false);
            row("Synchronizations", s => s.numSyncs, false);
            row("Synchronization time", s => s.totalSyncTime, true);
            row("CUDA API calls", s => s.numCUDAAPICalls, false);
            row("CUDA API call time", s => s.totalCUDAAPICallTime, true);

            output.Write("{0,-36}", "GPU bottleneck kernel");
            foreach (var s in summaries)
                output.Write("{0,18}", s.gpuKernelBottleneckName ?? "-");
            output.WriteLine();

            // the kernels with the largest total GPU time over all profiles
            var kernelTimes = profilers.Select(p => p.gpuTimelineData.Where(IsKernelCall)
                .GroupBy(e => new KernelFunctionName(e.moduleName, e.kernelName))
                .ToDictionary(g => g.Key, g => g.Sum(e => e.duration))).ToArray();
            var topKernels = kernelTimes.SelectMany(k => k).GroupBy(k => k.Key)
                .OrderByDescending(g => g.Sum(k => k.Value)).Take(10).Select(g => g.Key).ToArray();
            if (topKernels.Length > 0)
            {
                output.WriteLine();
                output.WriteLine("GPU time per kernel (ms)");
                foreach (var kernel in topKernels)
                {
                    string name = kernel.ToString();
                    output.Write("{0,-36}", name.Length > 35 ? name.Substring(0, 35) : name);
                    long reference;
                    kernelTimes[0].TryGetValue(kernel, out reference);
                    for (int i = 0; i < kernelTimes.Length; i++)
                    {
                        long time;
                        kernelTimes[i].TryGetValue(kernel, out time);
                        string text = (time * 1e-4).ToString("0.###");
                        if (i > 0 && reference != 0)
                            text += string.Format(" ({0:+0.#;-0.#;0}%)", (time - reference) * 100.0 / reference);
                        output.Write("{0,18}", text);
                    }
                    output.WriteLine();
                }
            }
        }

        #endregion
    }
}
