/*
 * Offers two CPU meters: average processor utilisation, taken from one "% Processor Time"
 * performance counter per logical processor, and used system memory reported by CpuMgr. Subscribe
 * and Unsubscribe only toggle a meter's isEnabled flag, and Readout yields values only for enabled
 * meters. A failed counter read drops the utilisation value from that readout without raising an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Quasar.Computations.CPU;

namespace Quasar.Hardware
{
    public class CPUResourceMonitorProvider : IResourceMonitorProvider
    {
        private ResourceMeter cpuUtilization = new ResourceMeter();
        private ResourceMeter cpuMemUsage = new ResourceMeter();

        /// <summary>
        /// One counter for each logical processor, with instance names "0" to "ProcessorCount-1".
        /// </summary>
        private PerformanceCounter[] cpuCounters = new PerformanceCounter[Environment.ProcessorCount];

        public CPUResourceMonitorProvider()
        {
            for (int i = 0; i < cpuCounters.Length; i++)
            {
                cpuCounters[i] = new PerformanceCounter
                {
                    CategoryName = "Processor",
                    CounterName = "% Processor Time",
                    InstanceName = i.ToString()
                };
            }

            cpuUtilization = new ResourceMeter
            {
                monitor = this,
                deviceName = CpuMgr.ProcessorName,
                resourceType = ResourceTypes.CPU,
                resourceCategory = ResourceCategory.Utilization,
                meterName = "Utilization",
                unit = "%"
            };

            cpuMemUsage = new ResourceMeter 
            {
                monitor = this,
                deviceName = CpuMgr.ProcessorName,
                resourceType = ResourceTypes.CPU,
                resourceCategory = ResourceCategory.UsedMemory,
                meterName = "Used memory",
                unit = "GB"
            };
        }

        public IEnumerable<ResourceMeter> EnumerateMeters()
        {
            yield return cpuUtilization;
            yield return cpuMemUsage;
        }

        /// <summary>
        /// An iterator: the counters are sampled only when the result is enumerated, and again on
        /// each new enumeration.
        /// </summary>
        public IEnumerable<ResourceMeterValue> Readout()
        {
            if (cpuUtilization.isEnabled)
            {
                ResourceMeterValue value = new ResourceMeterValue();

                var success = false;

                try
                {
                    float cpuLoad = 0f;

                    for (int i = 0; i < cpuCounters.Length; i++)
                    {
                        // The loop sums the per-processor percentages before averaging; example:
                        // four processors reading 10, 20, 30 and 40 give 25.
                        // PerformanceCounter.NextValue returns 0 on the first call of a counter,
                        // so the first readout reports 0.
                        cpuLoad += cpuCounters[i].NextValue();
                    }


                    value.Meter = cpuUtilization;
                    value.Value = cpuLoad / cpuCounters.Length;

                    success = true;
                }
                catch (Exception)
                { success = false; }

                if (success)
                    yield return value;
            }

            if (cpuMemUsage.isEnabled)
            {
                ResourceMeterValue value = new ResourceMeterValue();
                value.Meter = cpuMemUsage;
                // Divides by 1,000,000,000 so the value matches the meter's "GB" unit.
                value.Value = CpuMgr.GetUsedSystemMemory() / 1000000000L;
                yield return value;
            }
        }


        public void Subscribe(ResourceMeter meter)
        {
            meter.isEnabled = true;
        }

        public void Unsubscribe(ResourceMeter meter)
        {
            meter.isEnabled = false;
        }

        public void Dispose()
        {
        }
    }
}
