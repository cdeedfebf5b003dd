using System.IO;
using System.Linq;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Profiler;
using Xunit;

namespace Quasar.Tests
{
    public class ProfilerTests
    {
        /// <summary>
        /// A profile without an engine, timed by a plain event timer.
        /// </summary>
        private class TestProfiler : ExtendedProfiler
        {
            public TestProfiler()
            {
                EventTimer = new QEventTimer();
                EventTimer.StartClock();
            }
        }

        private static ExtendedProfiler Record(int iterations)
        {
            var profiler = new TestProfiler();
            var program = new CompiledProgram() { source_filename = "test.q", module_name = "test", line_count = 10 };
            for (int i = 0; i < iterations; i++)
            {
                int hostId, gpuId, copyId, cpuId;
                profiler.ProfilingStart(out hostId);
                profiler.GpuProfilingStart(out gpuId);
                profiler.GpuProfilingEndKernelLaunch(gpuId, GPUCommandTypes.KernelLaunch, DeviceStreamId.DefaultStream, 0,
                    new[] { 4, 1, 1, 64, 1, 1 }, false, 50f, "test", "kernel_a", null);
                profiler.GpuProfilingStart(out copyId);
                profiler.GpuProfilingEndMemoryOperation(copyId, GPUCommandTypes.MemoryTransferHostToDevice, DeviceStreamId.DefaultStream,
                    4096, 0x1000, "h2d", new[] { new DependencyInfo(3, ReadWriteModes.Read) });
                profiler.CpuProfilingStart(out cpuId);
                profiler.CpuProfilingEndKernelLaunch(cpuId, CPUCommandTypes.KernelLaunch, 8, new[] { 8, 1, 1 }, "test", "cpu_kernel");
                profiler.ProfilingEnd(hostId, program, (short) (1 + i % 5), i);
            }
            profiler.Close();
            return profiler;
        }

        [Fact]
        public void SaveAndLoadRoundTripsTheTimeline()
        {
            var profile = Record(3);
            string file = Path.GetTempFileName();
            try
            {
                profile.Save(file);
                var loaded = ExtendedProfiler.Load(file);

                Assert.Equal(profile.TimelineData.Count, loaded.TimelineData.Count);
                Assert.Equal(6, loaded.GpuTimelineData.Count);
                Assert.Equal(3, loaded.CpuTimelineData.Count);
                Assert.Equal("kernel_a", loaded.GpuTimelineData[0].kernelName);
                Assert.Equal(profile.GpuTimelineData[0].duration, loaded.GpuTimelineData[0].duration);
                Assert.Equal(new[] { 4, 1, 1, 64, 1, 1 }, loaded.GpuTimelineData[0].launchDims);
                Assert.Equal(3, loaded.GpuTimelineData[1].dependencies[0].oid);
                Assert.Equal("test.q", loaded.TimelineData[0].program.source_filename);
                Assert.Equal(profile.SerializeToByteArray(), loaded.SerializeToByteArray());
                Assert.Equal(3, loaded.CollectGlobalSummary().numGPUKernelCalls);
                Assert.Equal(3 * 4096L, loaded.CollectGlobalSummary().totalTransferBytesCPU2GPU);

                var kernel = loaded.CollectKernelSummary().First(e => e.isGPULaunch);
                Assert.Equal("kernel_a", kernel.gpuBottleneckEvent.kernelName);
                Assert.Equal(3, kernel.numLaunches);
                // one entry per program line
                var transfers = loaded.CollectMemTransferSummary().ToArray();
                Assert.Equal(3, transfers.Length);
                Assert.Equal(3, transfers.Sum(t => t.numMemTransfers));
                Assert.All(transfers, t => Assert.Equal(ExtendedProfiler.MemTransferTypes.HostToDevice, t.memTransferType));
                Assert.Equal(new[] { 3 }, transfers[0].oids);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ComparisonReportListsBothProfiles()
        {
            var profiles = new[] { Record(2), Record(4) }.Select(p =>
            {
                using (var stream = new MemoryStream(p.SerializeToByteArray()))
                    return ExtendedProfiler.DeserializeFromStream(stream);
            }).ToArray();

            var output = new StringWriter();
            ExtendedProfiler.PrintComparisonReport(profiles, output);
            string report = output.ToString();

            Assert.Contains("GPU kernel calls", report);
            Assert.Contains("+100%", report);
            Assert.Contains("test.kernel_a", report);

            var kernels = ExtendedProfiler.CollectKernelComparisonSummary(profiles, 10).Where(e => e.isGPULaunch).ToArray();
            Assert.Single(kernels);
            Assert.Equal(new[] { 2, 4 }, kernels[0].numLaunches);
            var lines = ExtendedProfiler.CollectLineLevelComparison(profiles, e => e.numCalls > 0).ToArray();
            Assert.Equal(4, lines.Length);
            Assert.All(lines, l => Assert.Equal(2, l.timeElapsedCPU.Length));
        }

        /// <summary>
        /// A host event nested in another one passes its totals up when it closes, also when it is
        /// the last event of the profile.
        /// </summary>
        [Fact]
        public void ANestedLastHostEventAddsItsTransfersToTheEnclosingEvent()
        {
            var profiler = new TestProfiler();
            var program = new CompiledProgram() { source_filename = "test.q", module_name = "test", line_count = 10 };
            int outerId, innerId, copyId;
            profiler.ProfilingStart(out outerId);
            profiler.ProfilingStart(out innerId);
            profiler.GpuProfilingStart(out copyId);
            profiler.GpuProfilingEndMemoryOperation(copyId, GPUCommandTypes.MemoryTransferHostToDevice, DeviceStreamId.DefaultStream,
                4096, 0x1000, "h2d", new[] { new DependencyInfo(3, ReadWriteModes.Read) });
            System.Threading.Thread.Sleep(5);
            profiler.ProfilingEnd(innerId, program, 2, 1);
            profiler.ProfilingEnd(outerId, program, 1, 0);
            profiler.Close();

            Assert.Equal(4096L, profiler.TimelineData[innerId].transferBytesCPU2GPU);
            Assert.Equal(4096L, profiler.TimelineData[outerId].transferBytesCPU2GPU);
        }

        [Fact]
        public void LoadRejectsOtherFiles()
        {
            using (var stream = new MemoryStream(new byte[] { 1, 2, 3 }))
                Assert.Throws<InvalidDataException>(() => ExtendedProfiler.DeserializeFromStream(stream));
        }

        /// <summary>
        /// `--accuracy` records a kernel's matrix output (its norms take the element-wise power);
        /// `--compare` of two .qacc files shows where they differ.
        /// </summary>
        [Fact]
        public void AccuracyProfilesOfAMatrixKernelAreCompared()
        {
            string dir = Programs.NewDir();
            const string program = "function [] = __kernel__ scale_kernel(A : mat, f : scalar, pos : ivec2)\n    A[pos] = A[pos] * f + pos[0]{0}\nend\n" +
                "A = ones(64,64)\nparallel_do(size(A), A, 2, scale_kernel)\n";
            // two versions of one program p.q (the profiles are matched by module and line)
            foreach (string version in new[] { "a", "b" })
            {
                Directory.CreateDirectory(Path.Combine(dir, version));
                File.WriteAllText(Path.Combine(dir, version, "p.q"), program.Replace("{0}", version == "a" ? "" : " + 0.5"));
                Assert.Contains("Writing accuracy profiling output to ../" + version + ".qacc", Programs.Quasar("--accuracy=../" + version + ".qacc p.q", Path.Combine(dir, version)));
            }
            string report = Programs.Quasar("--compare=a.qacc,b.qacc", dir);
            Directory.Delete(dir, true);
            Assert.Contains("output argument 'A' is different", report);
            Assert.Contains("MIN: 2 MAX: 65 L1: 137216 L2: 5994496", report);
            Assert.Contains("vs MIN: 2.5 MAX: 65.5 L1: 139264 L2: 6132736", report);
        }
    }
}
