/*
 * Builds the row models and helper types behind the profiler pad's tables and source lookups.
 * ProfilerSourceContext takes an instruction index and walks back through the compiled program to
 * find the enclosing function declaration. It then exposes that function as a read-only IContext
 * that reports the function's source line range. KernelNode and MemTransferNode each turn one
 * profiler summary entry into a fixed array of display strings indexed by their ID_ constants.
 * They also keep the raw numbers in fields, so their static compare methods can sort most columns
 * by value rather than by the displayed text. ProfileIdentifier names a profile by file name or by
 * profiler object, CodeProgressWrapper forwards ICodeProgress calls to a delegate, and
 * ProfilerNode holds the columns of a list-only tree view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.TextEditor;
using Gtk;
using Gdk;
using GLib;
using Quasar.Computations;
using CxxDemangler;
using Quasar.TypeSystem;
using Quasar.Compiler;
using Quasar.Interpreter;
using Quasar.Profiler;
using Quasar.Utils;
using Quasar.Compiler.Expressions;
using Mono.Unix;
using Quasar.Utils.Compress;
using Misc = Quasar.Runtime.GUI.Misc;


namespace Quasar.Redshift.GUI
{
    public sealed partial class ProfilerPad : IDockPad
    {
        partial class ProfilerSourceContext : IContext
        {
            /// <summary>
            /// The same cache is passed to every ParseFunctionDeclaration call made while the
            /// constructor scans for the enclosing function.
            /// </summary>
            private readonly TypeCache typeCache = new TypeCache();

            /// <summary>
            /// Finds the function that contains ip by scanning backwards from ip itself. A
            /// candidate is accepted only when all of these hold: it is a KW_FUNCTION keyword
            /// instruction, the instruction after it parses as a declaration, and ip is not past
            /// that function's last instruction. If no candidate is accepted, the context is
            /// global.
            /// </summary>
            public ProfilerSourceContext(CompiledProgram program, int ip)
            {
                int startIp = ip;
                FunctionDescriptor descriptor = null;

                // Each loop test runs in order and stops at the first failure, so parsing happens
                // only on function keywords. The assignment descriptor.ip = startIp + 3 sets the
                // body start before GetFunctionLastIp reads it. A nested or earlier function whose
                // last ip is below ip is rejected, and the scan continues to the next outer
                // candidate.
                while (startIp > 0
                   && (program.instructions[startIp].type != InstructionTypes.II_KEYWORD
                      || program.instructions[startIp].keyword != KeywordTypes.KW_FUNCTION
                      || (descriptor = ExpressionCompiler.ParseFunctionDeclaration(
                            (PostFixExpression)program.instructions[startIp + 1].data, program.module_name,
                            TypeResolver, typeCache, true)) == null
                      || ((descriptor.ip = startIp + 3) < 0 || ip > DirectInterpreter.GetFunctionLastIp(program, descriptor))))
                {
                    // Index 0 is never tested as a function start, because the loop stops as soon
                    // as startIp reaches 0.
                    --startIp;
                }

                // When no candidate was accepted, descriptor may still hold a parsed declaration
                // from the last rejected candidate, so it is discarded and the context is global.
                this.Descriptor = startIp > 0 ? descriptor : null;
                this.program = program;
                // Ip is stored as one more than the index that was passed in.
                this.Ip = ip + 1;
            }

            /// <summary>
            /// Resolves every type name as QTypeInfo.Unspecified and never as local. This lets a
            /// declaration be parsed for its shape without looking up any real type.
            /// </summary>
            private QTypeInfo TypeResolver(string typeName, TypeResolverFlags flags, out bool isLocal)
            {
                isLocal = false;
                return QTypeInfo.Unspecified;
            }

            public FunctionDescriptor Descriptor { get; private set; }

            public int Ip { get; private set; }

            /// <summary>
            /// A null Descriptor, set by the constructor when no enclosing function was found,
            /// marks the whole program as the context.
            /// </summary>
            public bool IsGlobalContext
            {
                get { return Descriptor == null; }
            }

            public string SourceFileName
            {
                get { return program.source_filename; }
            }

            /// <summary>
            /// The context holds no variables, so Count is zero and Keys below is empty.
            /// </summary>
            public int Count
            {
                get { return 0; }
            }

            public LineNumberRange LineNumber
            {
                get
                {
                    if (this.IsGlobalContext)
                    {
                        short fin = 1;
                        short fstart = program.instructions.Last().linenumber.end;
                        return new LineNumberRange(fin, fstart);
                    }

                    short start = program.instructions[this.Descriptor.ip].linenumber.start;
                    short end = program.instructions[DirectInterpreter.GetFunctionLastIp(program, this.Descriptor)].linenumber.end;
                    return new LineNumberRange(start, end);
                }
            }

            public string[] Keys
            {
                get { return new string[0]; }
            }

            /// <summary>
            /// Variable access is not supported on this context. Both get and set throw
            /// NotSupportedException, so callers must not treat it as a live scope.
            /// </summary>
            QValue IContext.this[string varName]
            {
                get
                {
                    throw new NotSupportedException();
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Adding or looking up variables throws InvalidOperationException rather than
            /// returning false, so TryGetValue cannot be used as a probe.
            /// </summary>
            public void Add(string name, QValue value)
            {
                throw new InvalidOperationException();
            }

            public bool TryGetValue(string varName, out QValue value)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Adapts a SetProgressDelegate to ICodeProgress by passing the input and output sizes
        /// straight through on each SetProgress call.
        /// </summary>
        class CodeProgressWrapper : ICodeProgress
        {
            private SetProgressDelegate setProgress;
            
            public CodeProgressWrapper(SetProgressDelegate setProgress)
            {
                this.setProgress = setProgress;
            }
            
            public void SetProgress(long inSize, long outSize)
            {
                setProgress(inSize, outSize);
            }
        }
        
        /// <summary>
        /// Identifies a profile either by a file name or by a profiler instance. Each constructor
        /// sets the other field to null.
        /// </summary>
        public struct ProfileIdentifier
        {
            public string fileName;
            public ProfilerBase profiler;

            public ProfileIdentifier(string fileName)
            {
                this.fileName = fileName;
                this.profiler = null;
            }

            public ProfileIdentifier(ProfilerBase profiler)
            {
                this.profiler = profiler;
                this.fileName = null;
            }

            /// <summary>
            /// These implicit conversions let callers pass a string, an ExtendedProfiler or an
            /// AccuracyProfiler wherever a ProfileIdentifier is expected.
            /// </summary>
            public static implicit operator ProfileIdentifier(string fileName)
            {
                return new ProfileIdentifier(fileName);
            }

            public static implicit operator ProfileIdentifier(ExtendedProfiler profiler)
            {
                return new ProfileIdentifier(profiler);
            }

            public static implicit operator ProfileIdentifier(AccuracyProfiler profiler)
            {
                return new ProfileIdentifier(profiler);
            }

            public bool FileNameSpecified
            {
                get { return fileName != null; }
            }

            /// <summary>
            /// These checks test the runtime type of profiler. A ProfilerBase that is neither
            /// subclass, or a null profiler, makes both of them false.
            /// </summary>
            public bool ProfilerSpecified
            {
                get { return profiler is ExtendedProfiler; }
            }

            public bool AccuracyProfilerSpecified
            {
                get { return profiler is AccuracyProfiler; }
            }
        }

        /// <summary>
        /// One row of the kernel summary table, built for either a GPU or a CPU launch. The values
        /// array holds the display text, and the readonly fields keep the numbers that
        /// CompareKernelNodes sorts on.
        /// </summary>
        public class KernelNode : TreeNode, IColumnText
        {
            /// <summary>
            /// Holds the display strings, indexed by the ID_ constants below and sized ID_COUNT.
            /// Some entries may contain Pango markup such as red spans and escaped text. Slots that
            /// a constructor never writes stay null.
            /// </summary>
            public string[] values;

            public readonly int priority;
            public readonly int numLaunches;
            public readonly long totalTime;
            public readonly bool gpuMode;
            public readonly long maxDuration, minDuration, avgDuration;
            public readonly int numThreads;
            /// <summary>
            /// Holds the occupancy percentage from RecalculateOccupancy. It stays 0 for CPU nodes
            /// and for GPU nodes without CUDA or valid kernel info.
            /// </summary>
            public readonly double occupancy;
            public readonly double maxBlockPerSM;
            /// <summary>
            /// Set to the theoretical thread count computed in the GPU constructor, and 0
            /// otherwise.
            /// </summary>
            public readonly int maxTheorThreads;

            /// <summary>
            /// Holds the single representative launch whose dimensions, shared memory and stream
            /// are shown in the row. The full list of launches is kept in gpuEvents or cpuEvents.
            /// </summary>
            public readonly ExtendedProfiler.ProfilerGPUEvent gpuBottleneckEvent;
            public readonly ExtendedProfiler.ProfilerKernelFunctionInfo kernelInfo;
            public readonly ExtendedProfiler.DeviceInformation deviceInfo;
            public readonly ExtendedProfiler.ProfilerCPUEvent cpuBottleneckEvent;

            public readonly ExtendedProfiler.ProfilerGPUEvent[] gpuEvents;
            public readonly ExtendedProfiler.ProfilerCPUEvent[] cpuEvents;

            public readonly double achievedOccupancy;
            public readonly double achievedSMEfficiency;

            public readonly double computeSpeedOfLight;
            public readonly double memorySpeedOfLight;

            public readonly long singleFlops;
            public readonly long doubleFlops;
            public readonly long halfFlops;

            /// <summary>
            /// These are the column indices into values and the keys used by CompareKernelNodes.
            /// Their order must match the view's column layout.
            /// </summary>
            public const int ID_PRIORITY = 0;
            public const int ID_MODULE = 1;
            public const int ID_KERNEL = 2;
            public const int ID_DEVICE = 3;
            public const int ID_LAUNCHES = 4;
            public const int ID_TOTAL_TIME = 5;
            public const int ID_AVG_DURATION = 6;
            public const int ID_MIN_DURATION = 7;
            public const int ID_MAX_DURATION = 8;
            public const int ID_THREADS = 9;
            public const int ID_GRIDSIZE = 10;
            public const int ID_BLOCKSIZE = 11;
            public const int ID_OCCUPANCY = 12;
            public const int ID_BOTTLENECK = 13;
            public const int ID_BLOCKLIMIT = 14;
            public const int ID_REGISTERS = 15;
            public const int ID_SHAREDMEMORY = 16;
            public const int ID_MAXBLOCKSPERSM = 17;
            public const int ID_THEORMAXTHREADS = 18;

            public const int ID_ACHIEVEDOCCUPANCY = 19;
            public const int ID_ACHIEVEDSMEFFICIENCY = 20;

            public const int ID_COMPUTESPEEDOFLIGHT = 21;
            public const int ID_MEMORYSPEEDOFLIGHT = 22;

            public const int ID_SINGLEFLOPS = 23;
            public const int ID_DOUBLEFLOPS = 24;
            public const int ID_HALFFLOPS = 25;
                
            /// <summary>
            /// ID_COUNT sizes the values array, so it must stay one past the highest column index.
            /// </summary>
            public const int ID_COUNT = 26;

            /// <summary>
            /// Node for a kernel launched on the GPU
            /// </summary>
            public KernelNode(int priority, int numLaunches, long totalTime, long avgTime, long minTime, long maxTime, ExtendedProfiler.ProfilerGPUEvent gpuBottleneckEvent, ExtendedProfiler.ProfilerGPUEvent[] gpuEvents, ExtendedProfiler.ProfilerKernelFunctionInfo kernelInfo, ExtendedProfiler.DeviceInformation deviceInfo, ExtendedProfiler profiler)
            {
                // A thread count of 0 in the event is replaced by 512, and that substitute is also
                // what the threads column shows.
                this.numThreads = (gpuBottleneckEvent.nThreads == 0) ? 512 : gpuBottleneckEvent.nThreads;

                this.priority = priority;
                this.numLaunches = numLaunches;
                this.totalTime = totalTime;
                this.gpuBottleneckEvent = gpuBottleneckEvent;
                this.gpuEvents = gpuEvents;
                this.kernelInfo = kernelInfo;
                this.deviceInfo = deviceInfo;
                this.gpuMode = true;
                this.maxDuration = maxTime;
                this.avgDuration = avgTime;
                this.minDuration = minTime;

                // The demangled kernel name is markup-escaped before it is stored, because the
                // cells are rendered as markup.
                string demangled = CxxDemangler.CxxDemangler.Demangle(gpuBottleneckEvent.kernelName, true);

                values = new string[ID_COUNT];
                values[ID_PRIORITY] = priority.ToString();
                values[ID_KERNEL] = GLib.Markup.EscapeText(demangled);
                values[ID_MODULE] = GLib.Markup.EscapeText(gpuBottleneckEvent.moduleName);
                values[ID_LAUNCHES] = numLaunches.ToString();
                values[ID_MIN_DURATION] = Misc.FormatTime(minDuration);
                values[ID_MAX_DURATION] = Misc.FormatTime(maxDuration);
                values[ID_AVG_DURATION] = Misc.FormatTime(avgDuration);
                values[ID_TOTAL_TIME] = Misc.FormatTime(totalTime);
                values[ID_THREADS] = numThreads.ToString();

                // Grid, block and occupancy text depend on valid kernel info. Without it all three
                // show "N/A".
                if (kernelInfo != null && kernelInfo.IsValid)
                {
                    // launchDims holds grid x, y, z at indices 0 to 2 and block x, y, z at indices
                    // 3 to 5.
                    values[ID_GRIDSIZE] = (gpuBottleneckEvent.launchDims != null)
                        ? string.Format("{0}x{1}x{2}", gpuBottleneckEvent.launchDims[0], gpuBottleneckEvent.launchDims[1], gpuBottleneckEvent.launchDims[2])
                        : Catalog.GetString("Unknown");

                    values[ID_BLOCKSIZE] = (gpuBottleneckEvent.launchDims != null)
                        ? string.Format("{0}x{1}x{2}", gpuBottleneckEvent.launchDims[3], gpuBottleneckEvent.launchDims[4], gpuBottleneckEvent.launchDims[5])
                        : Catalog.GetString("Unknown");

                    // This is a first occupancy text taken from the event. An occupancy of 20 or
                    // less is wrapped in a red span. It is overwritten further down when CUDA
                    // device info is available.
                    values[ID_OCCUPANCY] = string.Format((gpuBottleneckEvent.occupancy <= 20) ? "<span color=\"red\">{0:0.0}%</span>" : "{0:0.0}%", gpuBottleneckEvent.occupancy);
                }
                else
                {
                    values[ID_GRIDSIZE] = "N/A";
                    values[ID_BLOCKSIZE] = "N/A";
                    values[ID_OCCUPANCY] = "N/A";
                }

                // For a Hyperion profile, the device column shows the device name looked up for
                // the event's stream instead of the plain label "GPU".
                if (!profiler.IsHyperionProfile)
                {
                    this.values[ID_DEVICE] = "GPU";
                    
                }
                else
                {
                    this.values[ID_DEVICE] =
                        ProfilerPad.GetHyperionDeviceNameForStream(profiler, gpuBottleneckEvent.streamId);
                }

                // The block count is the product of the grid dimensions, for example 4 × 2 × 1 =
                // 8. When the dimensions are unknown it is int.MaxValue, so the test maxBlocks >=
                // numBlocks below cannot pass.
                int numBlocks = (gpuBottleneckEvent.launchDims != null)
                    ? (gpuBottleneckEvent.launchDims[0] * gpuBottleneckEvent.launchDims[1] * gpuBottleneckEvent.launchDims[2])
                    : int.MaxValue;

                ExtendedProfiler.CUDADeviceInformation cudaInfo = deviceInfo as ExtendedProfiler.CUDADeviceInformation;
                
                // Hyperion profiles replace the profile-wide device info with the CUDA info for
                // this event's stream.
                if (profiler.IsHyperionProfile)
                {
                    cudaInfo = ProfilerPad.GetHyperionCUDAInfoForStream(profiler, gpuBottleneckEvent.streamId);
                }
                
                // limitations and recalculations
                if (cudaInfo != null
                    && kernelInfo != null
                    && kernelInfo.IsValid)
                {
                    // Recomputes occupancy from shared memory, register count, threads per block
                    // and block count against the device limits. The result object feeds every
                    // column filled in this branch.
                    OccupancyParameters occupancy = RecalculateOccupancy(gpuBottleneckEvent.sharedMemBytes,
                        kernelInfo.numRegisters, numThreads, numBlocks, cudaInfo, kernelInfo);

                    this.occupancy = occupancy.occupancy;
                    this.values[ID_OCCUPANCY] = string.Format((occupancy.occupancy <= 20) ? "<span color=\"red\">{0:0.0}%</span>" : "{0:0.0}%", occupancy.occupancy);

                    // Bottlenecks are listed only below 100% occupancy. At 100% or more the column
                    // is empty.
                    if (this.occupancy < 100)
                    {
                        List<string> bottlenecks = new List<string>();

                        // Each limit counts as a bottleneck when the assigned warps are within 2
                        // of it. For example, with mpWarpLimit 64 and numWarpsAssigned 62, "Max
                        // warps" is added because 62 >= 62.
                        if (occupancy.numWarpsAssigned >= occupancy.mpWarpLimit - 2)
                            bottlenecks.Add(Catalog.GetString("Max warps"));

                        if (occupancy.numWarpsAssigned >= occupancy.numWarpsRequested - 2)
                            bottlenecks.Add(Catalog.GetString("Block size"));

                        if (occupancy.numWarpsAssigned >= occupancy.registerWarpLimit - 2)
                            bottlenecks.Add(Catalog.GetString("Registers"));

                        // Shared memory is named only when the launch actually uses some, so a
                        // zero limit comparison cannot flag it.
                        if (occupancy.numWarpsAssigned >= occupancy.sharedMemWarpLimit - 2 && occupancy.sharedMemBytes > 0)
                            bottlenecks.Add(Catalog.GetString("Shared mem"));

                        // An empty list produces an empty string, not "N/A".
                        this.values[ID_BOTTLENECK] = string.Join("; ", bottlenecks);
                    }
                    else this.values[ID_BOTTLENECK] = string.Empty;

                    // This block uses the same 100% gate as the bottleneck list. Here the limits
                    // are compared per block rather than per warp.
                    if (this.occupancy < 100)
                    {
                        List<string> limits = new List<string>();

                        if (occupancy.maxBlocksPerSM >= occupancy.blockLimitRegisters)
                            limits.Add(Catalog.GetString("Registers"));

                        if (occupancy.maxBlocksPerSM >= occupancy.blockLimitShared && occupancy.sharedMemBytes > 0)
                            limits.Add(Catalog.GetString("Shared mem"));

                        if (occupancy.maxBlocksPerSM >= occupancy.blockLimitWarps)
                            limits.Add(Catalog.GetString("Block size"));

                        // "Data dimensions" is added when the grid has no more blocks than could
                        // run, or when blocks per SM stay under the device's maximum. An unknown
                        // grid, where numBlocks is int.MaxValue, can still match through the
                        // second test.
                        if (occupancy.maxBlocks >= numBlocks ||
                            (occupancy.maxBlocksPerSM < cudaInfo.maxBlocksPerStreamingProcessor))
                            limits.Add(Catalog.GetString("Data dimensions"));

                        this.values[ID_BLOCKLIMIT] = string.Join("; ", limits);
                    }
                    else this.values[ID_BLOCKLIMIT] = string.Empty;

                    this.maxBlockPerSM = occupancy.maxBlocksPerSM;
                    // The theoretical thread count is warps × warp size × max blocks. For example,
                    // 8 warps × 32 × 4 blocks gives 1024.
                    this.maxTheorThreads = occupancy.numWarpsAssigned * cudaInfo.warpSize * occupancy.maxBlocks;

                    this.values[ID_REGISTERS] = kernelInfo.numRegisters.ToString();
                    // Shared memory shows as empty when the launch used none.
                    this.values[ID_SHAREDMEMORY] = (gpuBottleneckEvent.sharedMemBytes > 0)
                                                       ? Misc.FormatBytes(gpuBottleneckEvent.sharedMemBytes)
                                                       : string.Empty;
                    this.values[ID_MAXBLOCKSPERSM] = occupancy.maxBlocksPerSM.ToString("0.00");
                    this.values[ID_THEORMAXTHREADS] = this.maxTheorThreads.ToString();

                    // Each of these assignments stores the raw number in its readonly field, for
                    // sorting, and formats it for display in the same expression.
                    this.values[ID_ACHIEVEDOCCUPANCY] = string.Format("{0:0.0}%", (this.achievedOccupancy = kernelInfo.achievedOccupancy));
                    this.values[ID_ACHIEVEDSMEFFICIENCY] = string.Format("{0:0.0}%", (this.achievedSMEfficiency = kernelInfo.achievedSMEfficiency));

                    this.values[ID_COMPUTESPEEDOFLIGHT] = string.Format("{0:0.0}%", (this.computeSpeedOfLight = kernelInfo.computeSpeedOfLight));
                    this.values[ID_MEMORYSPEEDOFLIGHT] = string.Format("{0:0.0}%", (this.memorySpeedOfLight = kernelInfo.memorySpeedOfLight));

                    this.values[ID_SINGLEFLOPS] = Misc.FormatFLOPs(this.singleFlops = kernelInfo.singlePrecisionFlops, "Flop");
                    this.values[ID_DOUBLEFLOPS] = Misc.FormatFLOPs(this.doubleFlops = kernelInfo.doublePrecisionFlops, "Flop");
                    this.values[ID_HALFFLOPS] = Misc.FormatFLOPs(this.halfFlops = kernelInfo.halfPrecisionFlops, "Flop");
                }
                else
                {
                    // Without CUDA info or valid kernel info, the detail columns are blanked and
                    // occupancy becomes "N/A". The achieved occupancy, SM efficiency,
                    // speed-of-light and FLOP slots are left null.
                    this.values[ID_BOTTLENECK] = string.Empty;
                    this.values[ID_BLOCKLIMIT] = string.Empty;
                    this.values[ID_REGISTERS] = string.Empty;
                    this.values[ID_SHAREDMEMORY] = string.Empty;
                    this.values[ID_MAXBLOCKSPERSM] = string.Empty;
                    this.values[ID_THEORMAXTHREADS] = "N/A";
                    this.values[ID_OCCUPANCY] = "N/A";
                }
            }

            /// <summary>
            /// CPU launch row. It has no kernel info or device info, so the GPU-only columns are
            /// blanked, and the achieved and FLOP columns stay null.
            /// </summary>
            public KernelNode(int priority, int numLaunches, long totalTime, long avgTime, long minTime, long maxTime, ExtendedProfiler.ProfilerCPUEvent cpuEvent, ExtendedProfiler.ProfilerCPUEvent[] cpuEvents)
            {
                this.priority = priority;
                this.numLaunches = numLaunches;
                this.totalTime = totalTime;
                this.cpuBottleneckEvent = cpuEvent;
                this.cpuEvents = cpuEvents;
                this.gpuMode = false;
                // The maxDuration field comes from the representative event's duration, while the
                // displayed maximum below comes from maxTime.
                this.maxDuration = cpuEvent.duration;

                this.numThreads = cpuEvent.nThreads;

                values = new string[ID_COUNT];
                values[ID_PRIORITY] = priority.ToString();
                values[ID_KERNEL] = GLib.Markup.EscapeText(cpuEvent.kernelName);
                values[ID_MODULE] = GLib.Markup.EscapeText(cpuEvent.moduleName);
                values[ID_LAUNCHES] = numLaunches.ToString();
                values[ID_TOTAL_TIME] = Misc.FormatTime(totalTime);
                values[ID_MAX_DURATION] = Misc.FormatTime(maxTime);
                values[ID_AVG_DURATION] = Misc.FormatTime(avgTime);
                values[ID_MIN_DURATION] = Misc.FormatTime(minTime);
                values[ID_DEVICE] = "CPU";
                values[ID_THREADS] = cpuEvent.nThreads.ToString();
                values[ID_GRIDSIZE] = (cpuEvent.launchDims != null)
                    ? string.Format("{0}x{1}x{2}", cpuEvent.launchDims[0], cpuEvent.launchDims[1], cpuEvent.launchDims[2])
                    : "Unknown";
                values[ID_BLOCKSIZE] = (cpuEvent.launchDims != null)
                   ? string.Format("{0}x{1}x{2}", cpuEvent.launchDims[3], cpuEvent.launchDims[4], cpuEvent.launchDims[5])
                   : "Unknown";

                // These columns have no meaning for CPU launches and are shown empty. The
                // theoretical thread column alone reads "N/A".
                values[ID_OCCUPANCY] = string.Empty;
                values[ID_BOTTLENECK] = string.Empty;
                values[ID_BLOCKLIMIT] = string.Empty;
                values[ID_REGISTERS] = string.Empty;
                values[ID_SHAREDMEMORY] = string.Empty;
                values[ID_MAXBLOCKSPERSM] = string.Empty;
                values[ID_THEORMAXTHREADS] = "N/A";
            }

            /// <summary>
            /// Compare two KernelNodes by a specific column
            /// </summary>
            public static int CompareKernelNodes(KernelNode a, KernelNode b, int column)
            {
                // Returns a negative, zero or positive value in CompareTo style, for the column
                // index given.
                int ret = 0;

                // If either node is null, the result is 0 and the pair is treated as equal.
                if (a == null || b == null)
                {
                    return 0;
                }

                switch (column)
                {
                    case ID_PRIORITY:
                        ret = a.priority.CompareTo(b.priority);
                        break;
                    case ID_MODULE:
                    case ID_KERNEL:
                    case ID_DEVICE:
                    case ID_GRIDSIZE:
                    case ID_BLOCKSIZE:
                    case ID_BOTTLENECK:
                    case ID_BLOCKLIMIT:
                        // Text columns compare the stored display strings with string.CompareTo,
                        // markup included, so a red span or "N/A" changes the ordering.
                        ret = a.values[column].CompareTo(b.values[column]);
                        break;
                    case ID_THREADS:
                        ret = a.numThreads.CompareTo(b.numThreads);
                        break;
                    case ID_LAUNCHES:
                        ret = a.numLaunches.CompareTo(b.numLaunches);
                        break;
                    case ID_AVG_DURATION:
                        ret = a.avgDuration.CompareTo(b.avgDuration);
                        break;
                    case ID_MIN_DURATION:
                        ret = a.minDuration.CompareTo(b.minDuration);
                        break;
                    case ID_MAX_DURATION:
                        ret = a.maxDuration.CompareTo(b.maxDuration);
                        break;
                    case ID_TOTAL_TIME:
                        ret = a.totalTime.CompareTo(b.totalTime);
                        break;
                    case ID_OCCUPANCY:
                        ret = a.occupancy.CompareTo(b.occupancy);
                        break;
                    case ID_REGISTERS:
                        // If either node lacks kernel info, the comparison uses false < true, so a
                        // node without info sorts before a node with info. Two nodes without info
                        // compare equal.
                        if (a.kernelInfo == null || b.kernelInfo == null)
                            ret = (a.kernelInfo != null).CompareTo(b.kernelInfo != null);
                        else
                            ret = a.kernelInfo.numRegisters.CompareTo(b.kernelInfo.numRegisters);
                        break;
                    case ID_SHAREDMEMORY:
                        // This column sorts on the kernel info's sharedSizeBytes and uses the same
                        // null ordering as registers.
                        if (a.kernelInfo == null || b.kernelInfo == null)
                            ret = (a.kernelInfo != null).CompareTo(b.kernelInfo != null);
                        else
                            ret = a.kernelInfo.sharedSizeBytes.CompareTo(b.kernelInfo.sharedSizeBytes);
                        break;
                    case ID_MAXBLOCKSPERSM:
                        ret = a.maxBlockPerSM.CompareTo(b.maxBlockPerSM);
                        break;
                    case ID_THEORMAXTHREADS:
                        ret = a.maxTheorThreads.CompareTo(b.maxTheorThreads);
                        break;
                    case ID_ACHIEVEDOCCUPANCY:
                        ret = a.achievedOccupancy.CompareTo(b.achievedOccupancy);
                        break;
                    case ID_ACHIEVEDSMEFFICIENCY:
                        ret = a.achievedSMEfficiency.CompareTo(b.achievedSMEfficiency);
                        break;
                    case ID_COMPUTESPEEDOFLIGHT:
                        ret = a.computeSpeedOfLight.CompareTo(b.computeSpeedOfLight);
                        break;
                    case ID_MEMORYSPEEDOFLIGHT:
                        ret = a.memorySpeedOfLight.CompareTo(b.memorySpeedOfLight);
                        break;
                    case ID_SINGLEFLOPS:
                        ret = a.singleFlops.CompareTo(b.singleFlops);
                        break;
                    case ID_DOUBLEFLOPS:
                        ret = a.doubleFlops.CompareTo(b.doubleFlops);
                        break;
                    case ID_HALFFLOPS:
                        ret = a.halfFlops.CompareTo(b.halfFlops);
                        break;
                }

                // Any column not listed above, or an out-of-range index, leaves ret at 0.
                return ret;
            }

            /// <summary>
            /// Construct a node from a KernelSummaryEntry
            /// </summary>
            public static KernelNode ForKernelSummaryEntry(ExtendedProfiler.KernelSummaryEntry entry,
                ExtendedProfiler profiler, int index = 1)
            {
                // The entry's isGPULaunch flag picks the constructor. CPU entries ignore the
                // profiler, and GPU entries take the profiler's DeviceInfo. The optional index
                // becomes the row's priority.
                if (!entry.isGPULaunch)
                {
                    return new KernelNode(index, entry.numLaunches, entry.totalDuration, entry.avgDuration,
                                          entry.minDuration, entry.maxDuration, entry.cpuBottleneckEvent,
                                          entry.cpuEvents);
                }

                return new KernelNode(index, entry.numLaunches, entry.totalDuration, entry.avgDuration, entry.minDuration,
                                      entry.maxDuration, entry.gpuBottleneckEvent, entry.gpuEvents, entry.kernelInfo,
                                      profiler.DeviceInfo, profiler);
            }

            #region IColumnText implementation
            /// <summary>
            /// Returns the stored cell text. A slot that was never filled returns null, and an
            /// index outside 0 to ID_COUNT - 1 throws.
            /// </summary>
            string IColumnText.GetColumnText(int col)
            {
                return values[col];
            }
            #endregion
        }

        /// <summary>
        /// One row of the memory-transfer table, built from a MemTransferEntry. It keeps the raw
        /// values in fields for CompareNodes and the formatted text in values.
        /// </summary>
        internal class MemTransferNode : TreeNode, IColumnText
        {
            public int priority;
            /// <summary>
            /// Holds the display strings indexed by the ID_ constants below. All ID_COUNT slots are
            /// written by the constructor.
            /// </summary>
            public string[] values;

            public string moduleName;
            public int lineNumber;

            public ExtendedProfiler.MemTransferTypes memTransferType;
            public int numMemTransfers;

            public long totalTransferBytes;
            public long transferBytes;
            public long totalDuration;
            public long throughputBytesPerSec;

            public int deviceIdFrom;
            public int deviceIdTo;

            public long minDuration, avgDuration, maxDuration;

            public string codeLine;
            public string sourceFileName;
            public CompiledProgram program;
            public int ip;

            /// <summary>
            /// Holds the ids listed in the OIDs column. Only the first 15 are rendered.
            /// </summary>
            public int[] oids;

            public int firstGPUEventIndex;

            /// <summary>
            /// These are the column indices into values and the keys used by CompareNodes.
            /// ID_CODELINE also serves as the cap on rendered ids.
            /// </summary>
            public const int ID_PRIORITY = 0;
            public const int ID_PROGRAMNAME = 1;
            public const int ID_LINENUMBER = 2;
            public const int ID_MEMTRANSFERTYPE = 3;
            public const int ID_NUMMEMTRANSFERS = 4;
            public const int ID_TOTALTRANSFERBYTES = 5;
            public const int ID_TRANSFERBYTES = 6;
            public const int ID_TOTALDURATION = 7;
            public const int ID_THROUGHPUTBYTESPERSEC = 8;
            public const int ID_DEVICEFROM = 9;
            public const int ID_DEVICETO = 10;
            public const int ID_AVGDURATION = 11;
            public const int ID_MINDURATION = 12;
            public const int ID_MAXDURATION = 13;
            public const int ID_OIDS = 14;
            public const int ID_CODELINE = 15;
            public const int ID_COUNT = 16;
            
            /// <summary>
            /// Copies the entry into fields, derives the throughput, and formats every column. A
            /// null program yields "(Unknown)" for the module, a null file name and "N/A" for the
            /// line.
            /// </summary>
            public MemTransferNode(ExtendedProfiler profiler, int priority, ExtendedProfiler.MemTransferEntry entry)
            {
                this.priority = priority;
                // The module name is stored already markup-escaped, so sorting on that column
                // compares the escaped text.
                this.moduleName = GLib.Markup.EscapeText(entry.program?.module_name ?? "(Unknown)");
                this.sourceFileName = entry.program?.source_filename;
                this.program = entry.program;
                this.ip = entry.ip;
                this.lineNumber = entry.lineNumber;
                this.memTransferType = entry.memTransferType;
                this.numMemTransfers = entry.numMemTransfers;
                this.totalTransferBytes = entry.totalTransferBytes;
                this.transferBytes = entry.transferBytes;
                this.totalDuration = entry.totalDuration;
                // Throughput is total bytes divided by 1e-08 times the duration, with the duration
                // clamped to at least 1 to avoid dividing by zero. For example, 1000 bytes over
                // 500 gives 1000 / 5e-06 = 2e8. A duration of 0 is treated as 1.
                this.throughputBytesPerSec =
                    (long)
                        (entry.totalTransferBytes /
                            (1e-08 * Math.Max(1L, entry.totalDuration)));
                this.deviceIdFrom = entry.deviceIdFrom;
                this.deviceIdTo = entry.deviceIdTo;
                this.minDuration = entry.minDuration;
                this.avgDuration = entry.avgDuration;
                this.maxDuration = entry.maxDuration;
                // The source text comes from the program, line and ip. It is escaped only when
                // placed in the code-line cell.
                this.codeLine = ProfilerPad.GetCodeLineText(entry.program, entry.lineNumber, entry.ip);
                this.oids = entry.oids;
                this.firstGPUEventIndex = entry.firstGPUTimelineEvent;


                this.values = new string[ID_COUNT];
                // A negative priority leaves the priority cell blank.
                this.values[ID_PRIORITY] = priority < 0 ? string.Empty : priority.ToString();
                this.values[ID_PROGRAMNAME] = this.moduleName;
                this.values[ID_LINENUMBER] = entry.program == null ? "N/A" : lineNumber.ToString();
                this.values[ID_MEMTRANSFERTYPE] = memTransferType.GetDescription();
                this.values[ID_NUMMEMTRANSFERS] = numMemTransfers.ToString();
                this.values[ID_TOTALTRANSFERBYTES] = Misc.FormatBytes(totalTransferBytes);
                this.values[ID_TRANSFERBYTES] = Misc.FormatBytes(transferBytes);
                this.values[ID_TOTALDURATION] = Misc.FormatTime(totalDuration);
                this.values[ID_THROUGHPUTBYTESPERSEC] = Misc.FormatBytesPerSec(throughputBytesPerSec);

                // Outside Hyperion profiles, the endpoints come only from the transfer direction:
                // host is "CPU", device is "GPU", and any other type is "Unknown".
                if (!profiler.IsHyperionProfile)
                {
                    this.values[ID_DEVICEFROM] = memTransferType == ExtendedProfiler.MemTransferTypes.HostToDevice
                        ? "CPU"
                        : memTransferType == ExtendedProfiler.MemTransferTypes.HostToHost
                            ? "CPU"
                            : memTransferType == ExtendedProfiler.MemTransferTypes.DeviceToHost
                                ? "GPU"
                                : memTransferType == ExtendedProfiler.MemTransferTypes.DeviceToDevice
                                    ? "GPU"
                                    : "Unknown";

                    this.values[ID_DEVICETO] = memTransferType == ExtendedProfiler.MemTransferTypes.HostToDevice
                        ? "GPU"
                        : memTransferType == ExtendedProfiler.MemTransferTypes.HostToHost
                            ? "CPU"
                            : memTransferType == ExtendedProfiler.MemTransferTypes.DeviceToHost
                                ? "CPU"
                                : memTransferType == ExtendedProfiler.MemTransferTypes.DeviceToDevice
                                    ? "GPU"
                                    : "Unknown";
                }
                else
                {
                    // Hyperion profiles name the endpoints by indexing ComputationDeviceData with
                    // the entry's device ids, so those ids must be valid indices.
                    this.values[ID_DEVICEFROM] = profiler.ComputationDeviceData[deviceIdFrom].name;
                    this.values[ID_DEVICETO] = profiler.ComputationDeviceData[deviceIdTo].name;
                }

                this.values[ID_MINDURATION] = Misc.FormatTime(minDuration);
                this.values[ID_MAXDURATION] = Misc.FormatTime(maxDuration);
                this.values[ID_AVGDURATION] = Misc.FormatTime(avgDuration);
                // At most 15 ids are shown, each as blue underlined markup and joined by commas.
                // "..." is appended when there are more, so 20 ids show 15 followed by "...". A
                // null oids array gives an empty cell.
                this.values[ID_OIDS] = (oids != null)
                    ? string.Join(", ", oids.Take(ID_CODELINE).Select(oid => string.Format("<span color=\"blue\"><u>{0}</u></span>", oid))) + (oids.Length > ID_CODELINE ? "..." : string.Empty)
                    : string.Empty;
                // The code line is escaped and wrapped in tt markup for monospace display.
                this.values[ID_CODELINE] = string.Format("<tt>{0}</tt>", GLib.Markup.EscapeText(codeLine));
            }

            /// <summary>
            /// Sorts numeric columns on the raw fields. Only the program-name and transfer-type
            /// columns compare the display strings.
            /// </summary>
            public static int CompareNodes(MemTransferNode a, MemTransferNode b, int column)
            {
                int ret = 0;

                switch (column)
                {
                    case ID_PRIORITY:
                        ret = a.priority.CompareTo(b.priority);
                        break;
                    case ID_PROGRAMNAME:
                    case ID_MEMTRANSFERTYPE:
                        // The program-name cell holds escaped text, so the comparison runs on the
                        // escaped form.
                        ret = a.values[column].CompareTo(b.values[column]);
                        break;
                    case ID_LINENUMBER:
                        ret = a.lineNumber.CompareTo(b.lineNumber);
                        break;
                    case ID_NUMMEMTRANSFERS:
                        ret = a.numMemTransfers.CompareTo(b.numMemTransfers);
                        break;
                    case ID_TOTALTRANSFERBYTES:
                        ret = a.totalTransferBytes.CompareTo(b.totalTransferBytes);
                        break;
                    case ID_TRANSFERBYTES:
                        ret = a.transferBytes.CompareTo(b.transferBytes);
                        break;
                    case ID_TOTALDURATION:
                        ret = a.totalDuration.CompareTo(b.totalDuration);
                        break;
                    case ID_THROUGHPUTBYTESPERSEC:
                        ret = a.throughputBytesPerSec.CompareTo(b.throughputBytesPerSec);
                        break;
                    // The device columns sort by numeric device id, not by the displayed name.
                    case ID_DEVICEFROM:
                        ret = a.deviceIdFrom.CompareTo(b.deviceIdFrom);
                        break;
                    case ID_DEVICETO:
                        ret = a.deviceIdTo.CompareTo(b.deviceIdTo);
                        break;
                    case ID_MINDURATION:
                        ret = a.minDuration.CompareTo(b.minDuration);
                        break;
                    case ID_MAXDURATION:
                        ret = a.maxDuration.CompareTo(b.maxDuration);
                        break;
                    case ID_AVGDURATION:
                        ret = a.avgDuration.CompareTo(b.avgDuration);
                        break;
                    // The code-line column compares the unescaped source text rather than the
                    // markup cell.
                    case ID_CODELINE:
                        ret = a.codeLine.CompareTo(b.codeLine);
                        break;
                }

                // The OIDs column, and any other unlisted index, returns 0.
                return ret;
            }

            #region IColumnText implementation

            /// <summary>
            /// Returns the stored cell text for the column. An out-of-range index throws.
            /// </summary>
            string IColumnText.GetColumnText(int col)
            {
                return this.values[col];
            }

            #endregion
        }

        [Gtk.TreeNode(ListOnly = true)]
        partial class ProfilerNode : Gtk.TreeNode, IColumnText
        {
            /// <summary>
            /// These attributes map fields to view columns 0 through 9. The view reads them
            /// directly.
            /// </summary>
            [Gtk.TreeNodeValue(Column = 0)]
            public string iconName;

            [Gtk.TreeNodeValue(Column = 1)]
            public string index;

            [Gtk.TreeNodeValue(Column = 2)]
            public double durationMsCPU;

            [Gtk.TreeNodeValue(Column = 3)]
            public double durationMsGPU;

            [Gtk.TreeNodeValue(Column = 4)]
            public double gpuUtilization;

            [Gtk.TreeNodeValue(Column = 5)]
            public ulong numCalls;

            [Gtk.TreeNodeValue(Column = 6)]
            public double avgTimePerCallCPU;

            [Gtk.TreeNodeValue(Column = 7)]
            public double avgTimePerCallGPU;

            [Gtk.TreeNodeValue(Column = 8)]
            public int lineNumber;

            [Gtk.TreeNodeValue(Column = 9)]
            public string statement;

            /// <summary>
            /// fileName, IsHeader and headerName carry no column attribute, so the view never
            /// displays them.
            /// </summary>
            public string fileName;
            public bool IsHeader = false;
            public string headerName;

            /// <summary>
            /// Copies each argument into the matching field. IsHeader keeps its default of false
            /// and headerName stays null.
            /// </summary>
            public ProfilerNode(string iconName, string index, int lineNumber, double durationMsCPU, double durationMsGPU, double gpuUtilization, ulong numCalls, double avgTimePerCallCPU, double avgTimePerCallGPU, string statement, string fileName)
            {
                this.iconName = iconName;
                this.index = index;
                this.lineNumber = lineNumber;
                this.durationMsCPU = durationMsCPU;
                this.durationMsGPU = durationMsGPU;
                this.gpuUtilization = gpuUtilization;
                this.numCalls = numCalls;
                this.avgTimePerCallCPU = avgTimePerCallCPU;
                this.avgTimePerCallGPU = avgTimePerCallGPU;
                this.statement = statement;
                this.fileName = fileName;
            }
        }
    }
}
