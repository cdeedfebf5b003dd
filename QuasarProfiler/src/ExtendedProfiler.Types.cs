using System;
using System.Collections.Generic;

using Quasar.Compiler;

namespace Quasar.Profiler
{
    public partial class ExtendedProfiler
    {
        /// <summary>
        /// One executed statement of the host program (line level).
        /// </summary>
        public struct ProfilerHostEvent
        {
            public long timeStamp;
            public long duration;
            public CompiledProgram program;
            public short lineNumber;
            public int ip;

            /// <summary>
            /// Accumulated over the device events that this statement issued (filled by Close).
            /// </summary>
            public long gpuTime;
            public float occupancy;
            public float maxOccupancy;
            public long transferBytesCPU2GPU;
            public long transferBytesGPU2CPU;
            public long transferBytesGPU2GPU;
            public long transferBytesPeer2Peer;
            public double transferTimeCPU2GPU;
            public double transferTimeGPU2CPU;
            public double transferTimeGPU2GPU;
            public double transferTimePeer2Peer;
        }

        /// <summary>
        /// One device command: a kernel launch, memory operation, synchronization or API call.
        /// </summary>
        public struct ProfilerGPUEvent
        {
            /// <summary>
            /// Index of the host event that issued the command; a value at or past the end of the
            /// host timeline means none.
            /// </summary>
            public int hostEventId;
            public long timeStamp;
            public long duration;
            public GPUCommandTypes commandType;
            public DeviceStreamId streamId;
            public int sharedMemBytes;
            public int nThreads;
            public float occupancy;
            public string moduleName;
            public string kernelName;
            public int[] launchDims;
            public DependencyInfo[] dependencies;
            public long memTransferBytes;
            public long address;

            /// <summary>
            /// Source device in the high 16 bits, target device in the low 16 bits.
            /// </summary>
            public int deviceIdData;
        }

        /// <summary>
        /// One command that ran on the CPU.
        /// </summary>
        public struct ProfilerCPUEvent
        {
            public int hostEventId;
            public long timeStamp;
            public long duration;
            public CPUCommandTypes commandType;
            public int nThreads;
            public int[] launchDims;
            public string moduleName;
            public string kernelName;
            public long memTransferBytes;
            public long address;
        }

        /// <summary>
        /// Resource usage of a kernel function as reported by the device, and the speed-of-light
        /// results of a kernel metric profiler.
        /// </summary>
        public class ProfilerKernelFunctionInfo
        {
            public int maxThreadsPerBlock;
            public int numRegisters;
            public int constSizeBytes;
            public int localSizeBytes;
            public int sharedSizeBytes;

            public double computeSpeedOfLight;
            public double memorySpeedOfLight;
            public double achievedOccupancy;
            public double achievedSMEfficiency;

            /// <summary>
            /// Executed floating point add, multiply and fused multiply-add instructions.
            /// </summary>
            public long singlePrecisionFlops;
            public long halfPrecisionFlops;
            public long doublePrecisionFlops;

            /// <summary>
            /// The source file and line of the program statement that launched the kernel (null
            /// and 0 when unknown).
            /// </summary>
            public string sourceFilename;
            public int lineNumber;

            /// <summary>
            /// Execution counts per instruction address, sorted by pc; null until a kernel
            /// analysis has sampled the kernel.
            /// </summary>
            public PcLevelProfilingInfo[] pcLevelInfo;

            /// <summary>
            /// False for the empty record given when the kernel could not be looked up.
            /// </summary>
            public bool IsValid
            {
                get { return maxThreadsPerBlock > 0 || numRegisters > 0; }
            }
        }

        /// <summary>
        /// How often the instruction at one address of a kernel was executed.
        /// </summary>
        public struct PcLevelProfilingInfo
        {
            public uint pc;
            public uint execCount;
        }

        /// <summary>
        /// Key of a kernel function: its module and name.
        /// </summary>
        public struct KernelFunctionName : IEquatable<KernelFunctionName>
        {
            public string moduleName;
            public string kernelName;

            public KernelFunctionName(string moduleName, string kernelName)
            {
                this.moduleName = moduleName;
                this.kernelName = kernelName;
            }

            public string ModuleName
            {
                get { return moduleName; }
            }

            public string KernelName
            {
                get { return kernelName; }
            }

            public bool Equals(KernelFunctionName other)
            {
                return moduleName == other.moduleName && kernelName == other.kernelName;
            }

            public override bool Equals(object obj)
            {
                return obj is KernelFunctionName && Equals((KernelFunctionName) obj);
            }

            public override int GetHashCode()
            {
                return (moduleName ?? "").GetHashCode() * 31 + (kernelName ?? "").GetHashCode();
            }

            public override string ToString()
            {
                return string.IsNullOrEmpty(moduleName) ? kernelName : moduleName + "." + kernelName;
            }
        }

        /// <summary>
        /// Per-line totals of one program (arrays indexed by line number).
        /// </summary>
        public class ProgramProfileInformation
        {
            public CompiledProgram program;
            public uint[] numCalls;
            public uint[] gpuCalls;
            public double[] timeElapsedCPU;
            public double[] timeElapsedGPU;
            public float[] minOccupancy;
            public float[] maxOccupancy;
            public long[] transferBytesCPU2GPU;
            public long[] transferBytesGPU2CPU;
            public long[] transferBytesGPU2GPU;
            public long[] transferBytesPeer2Peer;
            public double[] transferTimeCPU2GPU;
            public double[] transferTimeGPU2CPU;
            public double[] transferTimeGPU2GPU;
            public double[] transferTimePeer2Peer;

            /// <summary>
            /// One slot per line of the program (line numbers are 1-based); a program of unknown
            /// length gets a slot for every possible line number.
            /// </summary>
            public ProgramProfileInformation(CompiledProgram program)
                : this(program, program != null && program.line_count > 0 ? program.line_count + 1 : short.MaxValue + 1)
            {
            }

            public CompiledProgram Program
            {
                get { return program; }
            }

            /// <summary>
            /// The lines of the program that pass the filter, in line order.
            /// </summary>
            public IEnumerable<ProfilerEntry> List(Predicate<ProfilerEntry> filter)
            {
                for (int i = 0; i < numCalls.Length; i++)
                {
                    var entry = new ProfilerEntry()
                    {
                        program = program,
                        lineNumber = (short) i,
                        numCalls = numCalls[i],
                        timeElapsedCPU = timeElapsedCPU[i],
                        timeElapsedGPU = timeElapsedGPU[i]
                    };
                    if (filter == null || filter(entry))
                        yield return entry;
                }
            }

            public ProgramProfileInformation(CompiledProgram program, int numLines)
            {
                this.program = program;
                numCalls = new uint[numLines];
                gpuCalls = new uint[numLines];
                timeElapsedCPU = new double[numLines];
                timeElapsedGPU = new double[numLines];
                minOccupancy = new float[numLines];
                maxOccupancy = new float[numLines];
                transferBytesCPU2GPU = new long[numLines];
                transferBytesGPU2CPU = new long[numLines];
                transferBytesGPU2GPU = new long[numLines];
                transferBytesPeer2Peer = new long[numLines];
                transferTimeCPU2GPU = new double[numLines];
                transferTimeGPU2CPU = new double[numLines];
                transferTimeGPU2GPU = new double[numLines];
                transferTimePeer2Peer = new double[numLines];
            }
        }

        /// <summary>
        /// A line of the line level summary; entries sort from the most to the least expensive.
        /// </summary>
        public struct ProfilerEntry : IComparable<ProfilerEntry>
        {
            public CompiledProgram program;
            public short lineNumber;
            public uint numCalls;
            public double timeElapsedCPU;
            public double timeElapsedGPU;

            /// <summary>
            /// The share of the line's host time during which its device work ran (0 to 1).
            /// </summary>
            public double gpuUtilization
            {
                get { return timeElapsedCPU > 0 ? Math.Min(1.0, timeElapsedGPU / timeElapsedCPU) : 0.0; }
            }

            public int CompareTo(ProfilerEntry other)
            {
                return Math.Max(other.timeElapsedCPU, other.timeElapsedGPU).CompareTo(Math.Max(timeElapsedCPU, timeElapsedGPU));
            }
        }

        /// <summary>
        /// How two occupancy values are combined.
        /// </summary>
        public enum Accumulator
        {
            Min,
            Max
        }

        /// <summary>
        /// The profiler that produced a summary.
        /// </summary>
        public enum ProfilingBackends
        {
            Default,
            CUPTIProfiler
        }

        /// <summary>
        /// Totals over a whole profile (times in 100 ns ticks, sizes in bytes).
        /// </summary>
        public class SummaryInformation
        {
            public ProfilingBackends profilingBackend;

            public long totalExecutionTime;
            public long totalCPUtime;
            public long totalGPUtime;
            public double[] averageDeviceUtilization;
            public double[] averageGPUUtilization;

            public long maxGPUMemoryUsage;
            public long maxCPUMemoryUsage;
            public int numGPUMemoryAllocations;
            public int numCPUMemoryAllocations;
            public long totalGPUMemoryAllocationBytes;
            public long totalCPUMemoryAllocationBytes;
            public long totalGPUAllocationTime;
            public long totalCPUAllocationTime;

            public int numTransfersCPU2GPU;
            public long totalTransferTimeCPU2GPU;
            public long totalTransferBytesCPU2GPU;
            public long maxCPU2GPUTransferTime;
            public int numTransfersGPU2CPU;
            public long totalTransferTimeGPU2CPU;
            public long totalTransferBytesGPU2CPU;
            public long maxGPU2CPUTransferTime;
            public int numTransfersGPU2GPU;
            public long totalTransferTimeGPU2GPU;
            public long totalTransferBytesGPU2GPU;
            public long maxGPU2GPUTransferTime;
            public int numTransfersPeer2Peer;
            public long totalTransferTimePeer2Peer;
            public long totalTransferBytesPeer2Peer;
            public long maxPeer2PeerTransferTime;

            public int numGPUKernelCalls;
            public int numCPUKernelCalls;
            public long totalGPUKernelCallTime;
            public long totalCPUKernelCallTime;
            public long maxGPUKernelCallTime;
            public long maxCPUKernelCallTime;
            public string gpuKernelBottleneckName;
            public string cpuKernelBottleneckName;

            public long totalSyncTime;
            public int numSyncs;
            public long avgSyncTime;
            public long maxSyncTime;

            public long totalCUDAAPICallTime;
            public int numCUDAAPICalls;
            public long avgCUDAAPICallTime;
            public long maxCUDAAPICallTime;
        }

        /// <summary>
        /// The device that a profile was taken on.
        /// </summary>
        public class DeviceInformation
        {
            public string deviceName;
        }

        public class CPUDeviceInformation : DeviceInformation
        {
        }

        /// <summary>
        /// Limits of a CUDA device, for occupancy and resource reports.
        /// </summary>
        public class CUDADeviceInformation : DeviceInformation
        {
            public long totalMemory;
            public int maxRegistersPerBlock;
            public int maxSharedMemoryPerBlock;
            public int maxSharedMemoryPerStreamingProcessor;
            public int maxThreadsPerBlock;
            public int maxWarpsPerStreamingProcessor;
            public int numStreamingProcessors;
            public int maxBlocksPerStreamingProcessor;
            public int warpSize;
            public int maxConstMemory;
        }

        /// <summary>
        /// One sample of a device meter.
        /// </summary>
        public struct DeviceMetricMeasurement
        {
            /// <summary>
            /// Index of the meter in the profile's device metric list.
            /// </summary>
            public int meterId;
            public long timeStamp;
            public double value;
        }

        /// <summary>
        /// A device meter sampled during profiling.
        /// </summary>
        public class DeviceMetricMeter
        {
            public string deviceName;
            public string meterName;
            public string unit;
            public double minValue;
            public double maxValue;
        }
    }
}
