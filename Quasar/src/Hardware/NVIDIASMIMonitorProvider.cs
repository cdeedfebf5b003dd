/*
 * Reports GPU temperature, power draw, fan speed, utilization, and used and free memory by running
 * the nvidia-smi command-line tool and parsing its text output. The meter list comes from
 * nvidia-smi -L and is kept in a static cache, alongside a static table of the latest values that
 * all instances share. The first Subscribe starts a background thread that runs nvidia-smi in
 * one-second loop mode and writes each CSV line into that table; Readout only copies from the
 * table. When the subscriber count reaches zero or the tool exits, the thread kills the process
 * and clears itself so a later Subscribe can start again.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Quasar.Hardware
{
    /*
     This resource monitor provider uses nvidia-smi.exe to read and parse nVidia gpu attributes.
    */
    public class NVIDIASMIMonitorProvider : IResourceMonitorProvider, IDisposable
    {
        /// <summary>
        /// Each value doubles as a column index into meterVals, so this order must match the order
        /// in which ThreadProc writes the parsed fields.
        /// </summary>
        public enum GlobalIDs
        {
            GPUTemperature = 0,
            PowerDraw = 1,
            FanSpeed = 2,
            GPUUtilization = 3,
            GPUUsedMemory = 4,
            GPUAvailableMemory = 5
        }

        /// <summary>
        /// devId selects the meterVals row and id selects the column that Readout returns for this
        /// meter.
        /// </summary>
        public class SMIMeter : ResourceMeter
        {
            public int devId;
            public GlobalIDs id;
        }

        /// <summary>
        /// Per instance; Subscribe and Unsubscribe change it with Interlocked, and the output
        /// callback and Dispose set it to zero; the monitoring loop runs only while it is positive.
        /// </summary>
        private int subscriberCount = 0;

        static private int numGPUs;
        static private string[] gpuNames;
        static private double[,] meterVals; //num gpus x max ids (see GlobalIDs)
        private Thread monitoringThread;

        private List<SMIMeter> resourceMeters;

        static private IEnumerable<SMIMeter> cachedMeters;

        private static Func<bool> acp;

        public NVIDIASMIMonitorProvider()
        {
            // Meters are built from InitMeters only while the static cache is empty; each instance
            // then copies the cached meters into its own list.
            if (cachedMeters == null)
                cachedMeters = new Utils.CachedEnumerable<SMIMeter>(InitMeters(), () => true);
            resourceMeters = new List<SMIMeter>(cachedMeters);
        }

        /// <summary>
        /// If Process.Start throws because the tool cannot be launched, InitMeters catches the
        /// exception and yields no meters.
        /// </summary>
        private System.Diagnostics.Process SpawnSMIProcess(string arguments)
        {
            var spi = new System.Diagnostics.ProcessStartInfo("nvidia-smi", arguments);
            spi.CreateNoWindow = true;
            spi.RedirectStandardOutput = true;
            spi.UseShellExecute = false;
            var process = System.Diagnostics.Process.Start(spi);
            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
            {
                Runtime.WinInterop.KillChildProcesses.Add(process);
            }
            return process;
        }

        public IEnumerable<ResourceMeter> EnumerateMeters()
        {
            return resourceMeters;
        }

        /// <summary>
        /// Runs nvidia-smi -L to completion, allocates the static gpuNames and meterVals, and
        /// yields up to six meters per listed GPU.
        /// </summary>
        private IEnumerable<SMIMeter> InitMeters()
        {
            System.Diagnostics.Process process;
            try
            {
                process = SpawnSMIProcess("-L");
            }
            catch (Exception)
            {
                yield break;
            }

            process.WaitForExit();
            string result = process.StandardOutput.ReadToEnd();
            // Matches lines of the form 'GPU <index>: <name> (UUID: GPU-<hex>)'; only names made
            // of word characters and spaces are accepted.
            var regex = new System.Text.RegularExpressions.Regex(@"^GPU (?<i>\d+): (?<n>[\w\s]+)\s\(UUID: GPU-[\da-f\-]+\)[\r\n]+", System.Text.RegularExpressions.RegexOptions.Multiline);
            var match = regex.Matches(result);

            numGPUs = match.Count;
            gpuNames = new string[numGPUs];
            // One row per matched GPU and one column per GlobalIDs value: GPUAvailableMemory is 5,
            // so there are 6 columns.
            meterVals = new double[numGPUs, (int)GlobalIDs.GPUAvailableMemory + 1];

            for (int i = 0; i < numGPUs; ++i)
            {
                int gpuIndex = int.Parse(match[i].Groups["i"].Value);
                string gpuName = match[i].Groups["n"].Value;
                // With several GPUs the list position is appended to keep names distinct, so the
                // second entry becomes '<name> (1)'.
                gpuName = numGPUs == 1 ? gpuName : string.Format("{0} ({1})", gpuName, i);
                gpuNames[i] = gpuName;

                // The table was just allocated, so each cell holds 0 rather than NaN and all six
                // meters are yielded for every GPU.
                if (!double.IsNaN(meterVals[gpuIndex, 0])) yield return new SMIMeter
                {
                    deviceName = gpuName,
                    id = GlobalIDs.GPUTemperature,
                    resourceCategory = ResourceCategory.Temperature,
                    resourceType = ResourceTypes.GPU,
                    isInteger = true,
                    minValue = 0,
                    maxValue = 120,
                    meterName = "Temperature",
                    unit = "°C",
                    monitor = this,
                    devId = i
                };
                if (!double.IsNaN(meterVals[gpuIndex, 1])) yield return new SMIMeter
                {
                    deviceName = gpuName,
                    id = GlobalIDs.PowerDraw,
                    resourceCategory = ResourceCategory.Power,
                    resourceType = ResourceTypes.GPU,
                    isInteger = true,
                    minValue = 0,
                    maxValue = 300,
                    meterName = "Power Draw",
                    unit = "W",
                    monitor = this,
                    devId = i
                };
                if (!double.IsNaN(meterVals[gpuIndex, 2])) yield return new SMIMeter
                {
                    deviceName = gpuName,
                    id = GlobalIDs.FanSpeed,
                    resourceCategory = ResourceCategory.FanSpeed,
                    resourceType = ResourceTypes.GPU,
                    isInteger = true,
                    minValue = 0,
                    maxValue = 100,
                    meterName = "Fan Speed",
                    unit = "%",
                    monitor = this,
                    devId = i
                };
                if (!double.IsNaN(meterVals[gpuIndex, 3])) yield return new SMIMeter
                {
                    deviceName = gpuName,
                    id = GlobalIDs.GPUUtilization,
                    resourceCategory = ResourceCategory.Utilization,
                    resourceType = ResourceTypes.GPU,
                    isInteger = true,
                    minValue = 0,
                    maxValue = 100,
                    meterName = "Utilization",
                    unit = "%",
                    monitor = this,
                    devId = i
                };
                if (!double.IsNaN(meterVals[gpuIndex, 4])) yield return new SMIMeter
                {
                    deviceName = gpuName,
                    id = GlobalIDs.GPUUsedMemory,
                    resourceCategory = ResourceCategory.UsedMemory,
                    resourceType = ResourceTypes.GPU,
                    isInteger = true,
                    minValue = 0,
                    maxValue = 16,
                    meterName = "Used Memory",
                    unit = "GB",
                    monitor = this,
                    devId = i
                };
                if (!double.IsNaN(meterVals[gpuIndex, 5])) yield return new SMIMeter
                {
                    deviceName = gpuName,
                    id = GlobalIDs.GPUAvailableMemory,
                    resourceCategory = ResourceCategory.AvailableMemory,
                    resourceType = ResourceTypes.GPU,
                    isInteger = true,
                    minValue = 0,
                    maxValue = 16,
                    meterName = "Available Memory",
                    unit = "GB",
                    monitor = this,
                    devId = i
                };
            }
        }

        /// <summary>
        /// Nothing is sampled here: each enabled meter gets the latest table value, which is 0
        /// until the monitoring thread stores its first line.
        /// </summary>
        public IEnumerable<ResourceMeterValue> Readout()
        {
            foreach (var meter in resourceMeters)
                if (meter.isEnabled)
                    yield return new ResourceMeterValue { Meter = meter, Value = meterVals[meter.devId, (int)meter.id] };
        }

        /// <summary>
        /// Only the 0→1 transition starts monitoring; calls are counted, so each Subscribe needs a
        /// matching Unsubscribe.
        /// </summary>
        public void Subscribe(ResourceMeter meter)
        {
            if (Interlocked.Increment(ref subscriberCount) == 1)
            {
                StartMonitoring();
            }
            meter.isEnabled = true;
        }

        public void Unsubscribe(ResourceMeter meter)
        {
            meter.isEnabled = false;
            // StopMonitoring is not needed for shutdown: the polling loop in ThreadProc sees the
            // zero count and ends within about 100 ms.
            if (Interlocked.Decrement(ref subscriberCount) == 0)
            {
                StopMonitoring();
            }
        }

        private void StartMonitoring()
        {
            // A new thread is created only when none is recorded; ThreadProc clears the field when
            // it ends, which allows a restart.
            if (monitoringThread == null)
            {
                monitoringThread = new Thread(ThreadProc);
                monitoringThread.Start();
            }
        }

        private void StopMonitoring()
        {
        }

        private void ThreadProc()
        {
            // '-l 1' makes nvidia-smi print one line per GPU every second until it is killed; the
            // fields after the index follow GlobalIDs order.
            var process = SpawnSMIProcess("--query-gpu=index,temperature.gpu,power.draw,fan.speed,utilization.gpu,memory.used,memory.free --format=csv,noheader -l 1");

            // en-US parsing reads the decimal point the same way whatever the machine's culture
            // is.
            var nfi = new System.Globalization.CultureInfo("en-US");
            System.Diagnostics.DataReceivedEventHandler ev = (object sender, System.Diagnostics.DataReceivedEventArgs e) =>
            {
                // A null line means the output stream closed; zeroing the count lets the polling
                // loop below exit.
                if (e.Data == null)
                {
                    subscriberCount = 0;
                    return;
                }

                try
                {
                    var sr = new System.IO.StringReader(e.Data);
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        var parts = line.Split(',');
                        int idx = int.Parse(parts[0]);
                        double temp, power, fan, util, usedMem, availMem;

                        if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Any, nfi, out temp))
                            temp = double.NaN;
                        // The last two characters, the unit, are dropped before parsing, so '45.30
                        // W' becomes '45.30'; text that does not parse becomes NaN.
                        if (!double.TryParse(parts[2].Substring(0, parts[2].Length - 2), System.Globalization.NumberStyles.Any, nfi, out power))
                            power = double.NaN;
                        if (!double.TryParse(parts[3].Substring(0, parts[3].Length - 2), System.Globalization.NumberStyles.Any, nfi, out fan))
                            fan = double.NaN;
                        if (!double.TryParse(parts[4].Substring(0, parts[4].Length - 2), System.Globalization.NumberStyles.Any, nfi, out util))
                            util = double.NaN;
                        // Memory fields end in ' MiB', so four characters are removed: '2048 MiB'
                        // becomes 2048.
                        if (!double.TryParse(parts[5].Substring(0, parts[5].Length - 4), System.Globalization.NumberStyles.Any, nfi, out usedMem))
                            usedMem = double.NaN;
                        if (!double.TryParse(parts[6].Substring(0, parts[6].Length - 4), System.Globalization.NumberStyles.Any, nfi, out availMem))
                            availMem = double.NaN;
                        // Converts MiB to decimal GB: 1024*1024/1e9 = 0.001048576, so 2048 MiB is
                        // stored as about 2.147.
                        const double MiB = 1024d * 1024d / 1e9;

                        // Lines whose index lies beyond the GPUs found by InitMeters are ignored;
                        // a malformed line throws before any write and is swallowed below, so the
                        // previous row stays intact.
                        if (idx < meterVals.GetLength(0))
                        {
                            meterVals[idx, 0] = temp;
                            meterVals[idx, 1] = power;
                            meterVals[idx, 2] = fan;
                            meterVals[idx, 3] = util;
                            meterVals[idx, 4] = usedMem * MiB;
                            meterVals[idx, 5] = availMem * MiB;
                        }
                    }
                }
                catch (Exception) { }
            };

            process.OutputDataReceived += ev;
            process.BeginOutputReadLine();

            while (subscriberCount > 0 && !process.HasExited)
                System.Threading.Thread.Sleep(100);
            // Kills a still-running nvidia-smi, then clears monitoringThread so the next first
            // Subscribe starts a fresh thread.
            if (!process.HasExited)
                process.Kill();

            monitoringThread = null;
        }

        public void Dispose()
        {
            // Zeroing the count makes a running monitoring loop exit and kill nvidia-smi.
            subscriberCount = 0;
        }
    }
}
