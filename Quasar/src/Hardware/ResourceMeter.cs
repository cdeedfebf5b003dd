/*
 * Describes one measurable quantity of a device; isEnabled decides whether the owning monitor
 * provider reports it.
 */
namespace Quasar.Hardware
{
    public class ResourceMeter
    {
        public ResourceTypes resourceType;
        public ResourceCategory resourceCategory;

        public IResourceMonitorProvider monitor;

        public string deviceName;
        public string meterName;
        public string unit;

        public double minValue;
        public double maxValue;

        public bool isInteger;

        public int globalId;
        public bool isEnabled;

        /// <summary>
        /// The base version always returns false with a default value; subclasses can override it
        /// to read a single value.
        /// </summary>
        internal virtual bool ReadoutSingle(out ResourceMeterValue value)
        {
            value = new ResourceMeterValue();
            return false;
        }
    }
}
