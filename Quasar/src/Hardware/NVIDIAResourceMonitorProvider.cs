/*
 * Exposes per-GPU utilization, temperature and used-memory meters read through NVAPI and the CUDA
 * driver. The constructor enumerates the physical GPUs once and builds three meters for each. Only
 * meters whose isEnabled flag has been set through Subscribe are sampled. Readout queries the
 * driver synchronously on the caller's thread, one call per enabled meter, each time its result is
 * enumerated, so no background thread or shared cache is involved.
 */
using System;
using System.Collections.Generic;

namespace Quasar.Hardware
{
    public class NVIDIAResourceMonitorProvider : IResourceMonitorProvider, IDisposable
    {
        /// <summary>
        /// Utilization meter for one GPU; the usages buffer is set up once here and refilled in
        /// place by every readout.
        /// </summary>
        private class UsageMeter : ResourceMeter
        {
            public NVAPI.PhysicalGpuHandle gpuHandle;
            public NVAPI.Usages usages = new NVAPI.Usages();

            public UsageMeter(IResourceMonitorProvider monitor, NVAPI.PhysicalGpuHandle gpuHandle)
            {
                this.monitor = monitor;
                resourceType = ResourceTypes.GPU;
                resourceCategory = ResourceCategory.Utilization;
                usages.Version = NVAPI.GPU_USAGES_VER;
                usages.Usage = new uint[33];
                usages.Usage[0] = (1 << 16) + 132;
                this.gpuHandle = gpuHandle;
                NVAPI.NvAPI_GPU_GetFullName(gpuHandle, out deviceName);
                meterName = "Utilization";
                unit = "%";
            }

            internal override bool ReadoutSingle(out ResourceMeterValue value)
            {
                NVAPI.GPU_GetUsages(gpuHandle, ref usages);
                value = new ResourceMeterValue();
                value.Meter = this;
                value.Value = usages.Usage[2];
                return true;
            }
        }

        /// <summary>
        /// Temperature meter for one GPU; thermalSettings is reused across reads, with its version
        /// tag set once in the constructor.
        /// </summary>
        private class TemperatureMeter : ResourceMeter
        {
            public NVAPI.PhysicalGpuHandle gpuHandle;
            public NVAPI.GPUThermalSettings thermalSettings = new NVAPI.GPUThermalSettings();

            public TemperatureMeter(IResourceMonitorProvider monitor, NVAPI.PhysicalGpuHandle gpuHandle)
            {
                this.monitor = monitor;
                resourceType = ResourceTypes.GPU;
                resourceCategory = ResourceCategory.Temperature;
                this.gpuHandle = gpuHandle;
                thermalSettings.Version = NVAPI.GPU_THERMAL_SETTINGS_VER;
                NVAPI.NvAPI_GPU_GetFullName(gpuHandle, out deviceName);
                meterName = "Temperature";
                unit = "°C";
            }

            internal override bool ReadoutSingle(out ResourceMeterValue value)
            {
                NVAPI.GPU_GetThermalSettings(gpuHandle, 0, ref thermalSettings);
                value = new ResourceMeterValue();
                value.Meter = this;
                // Takes the first sensor whose controller is not NONE; if every sensor reports
                // NONE, nothing is assigned and Value keeps whatever new ResourceMeterValue() gave
                // it.
                foreach (NVAPI.Sensor sensor in thermalSettings.Sensor)
                    if (sensor.Controller != NVAPI.ThermalController.NONE)
                    {
                        value.Value = sensor.CurrentTemp;
                        break;
                    }
                return true;
            }
        }

        /// <summary>
        /// Used-memory meter; the value is read through the CUDA driver's cuMemGetInfo_v2, not
        /// through NVAPI.
        /// </summary>
        private class UsedMemoryMeter : ResourceMeter
        {
            public NVAPI.MemoryInfo memInfo;
            public NVAPI.PhysicalGpuHandle gpuHandle;
            public int gpuIndex;

            public UsedMemoryMeter(IResourceMonitorProvider monitor, NVAPI.PhysicalGpuHandle gpuHandle, int gpuIndex)
            {
                this.monitor = monitor;
                resourceType = ResourceTypes.GPU;
                resourceCategory = ResourceCategory.UsedMemory;
                meterName = "Memory usage";
                unit = "GB";
                this.gpuIndex = gpuIndex;
                this.gpuHandle = gpuHandle;
                NVAPI.NvAPI_GPU_GetFullName(gpuHandle, out deviceName);
                memInfo.Version = NVAPI.GPU_MEMORY_INFO_VER;
            }

            internal override bool ReadoutSingle(out ResourceMeterValue value)
            {
                var cuda = Computations.CUDA.CuMgr.cuda;

                value = new ResourceMeterValue();
                value.Meter = this;
                // The driver is queried only once CuMgr.cuda exists; otherwise Value is left unset
                // and true is still returned.
                if (Computations.CUDA.CuMgr.cuda != null)
                {
                    GASS.Types.SizeT free = new GASS.Types.SizeT(),
                        total = new GASS.Types.SizeT();
                    GASS.CUDA.CUDADriver.cuMemGetInfo_v2(ref free, ref total);
                    // Converts used bytes to decimal gigabytes: total 8e9 and free 6e9 bytes give
                    // (8e9 - 6e9) / 1e9 = 2.0.
                    value.Value = ((ulong)total - (ulong)free) / (1e9);
                }
                return true;
            }
        }

        /// <summary>
        /// Holds three meters per detected GPU, in enumeration order; stays empty when NVAPI is
        /// unavailable.
        /// </summary>
        private List<ResourceMeter> meters = new List<ResourceMeter>();

        public NVIDIAResourceMonitorProvider()
        {
            if (NVAPI.IsAvailable)
            {
                // The handle array has room for 16 GPUs; EnumPhysicalGPUs reports how many entries
                // it filled.
                NVAPI.PhysicalGpuHandle[] handles = new NVAPI.PhysicalGpuHandle[16];
                int numGPUs;
                NVAPI.EnumPhysicalGPUs(handles, out numGPUs);
                for (int i = 0; i < numGPUs; i++)
                {
                    meters.Add(new UsageMeter(this, handles[i]));
                    meters.Add(new TemperatureMeter(this, handles[i]));
                    meters.Add(new UsedMemoryMeter(this, handles[i], i));
                }
            }
        }

        public IEnumerable<ResourceMeter> EnumerateMeters()
        {
            return meters;
        }

        /// <summary>
        /// Lazy iterator: each enumeration re-reads every enabled meter, and the Boolean returned
        /// by ReadoutSingle is ignored.
        /// </summary>
        public IEnumerable<ResourceMeterValue> Readout()
        {
            foreach (var meter in meters)
                if (meter.isEnabled)
                {
                    ResourceMeterValue v;
                    meter.ReadoutSingle(out v);
                    yield return v;
                }
        }

        /// <summary>
        /// Subscribe and Unsubscribe only set or clear isEnabled, so repeated calls are not
        /// counted.
        /// </summary>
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
