/*
 * Describes hardware resource monitoring through resource kinds, measured categories and a
 * disposable provider. The provider lists meters, subscribes and unsubscribes them, and reads out
 * values as meter-value pairs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Quasar.Hardware
{
    public enum ResourceTypes
    {
        CPU = 0,
        GPU = 1,
        Disk = 2,
        Network = 3,
    }

    /// <summary>
    /// Each Description attribute holds display text that can differ from the member name; for
    /// example, Power shows as Power draw and Global as Global memory throughput.
    /// </summary>
    public enum ResourceCategory
    {
        [Description("Utilization")]
        Utilization = 0,
        [Description("Temperature")]
        Temperature = 1,
        [Description("Available memory")]
        AvailableMemory = 2,
        [Description("Used memory")]
        UsedMemory = 3,
        [Description("Fan speed")]
        FanSpeed = 4,
        [Description("Power draw")]
        Power = 5,
        [Description("Global memory throughput")]
        Global = 6,
        [Description("Device limits (occupancy)")]
        DeviceLimit = 7,
        [Description("Warp divergence")]
        WarpDivergence = 8,
        [Description("Cache hit rates")]
        Cache = 9,
    }

    public struct ResourceMeterValue
    {
        public ResourceMeter Meter;
        public double Value;
    }

    public interface IResourceMonitorProvider : IDisposable
    {
        IEnumerable<ResourceMeter> EnumerateMeters();
        void Subscribe(ResourceMeter meter);
        void Unsubscribe(ResourceMeter meter);
        IEnumerable<ResourceMeterValue> Readout();
    }
}
