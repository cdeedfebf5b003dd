using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Quasar.Hardware;

namespace Quasar.Profiler
{
	/// <summary>
	/// Samples the resource meters of the machine (CPU, and NVIDIA GPUs where the driver is
	/// present) on a background thread. Each meter of a requested category gets one entry in the
	/// meter list; each sample is added to the measurement list with the index of its meter and a
	/// timestamp from the profiler's clock.
	/// </summary>
	public class ResourceMonitorProfiler : IDisposable
	{
		private readonly List<ExtendedProfiler.DeviceMetricMeasurement> measurements;
		private readonly Func<long> ticks;
		private readonly int intervalMs;
		private readonly List<IResourceMonitorProvider> providers = new List<IResourceMonitorProvider>();
		private readonly Dictionary<ResourceMeter, int> meterIds = new Dictionary<ResourceMeter, int>();
		private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
		private Thread thread;

		public ResourceMonitorProfiler(List<ExtendedProfiler.DeviceMetricMeasurement> measurements,
			List<ExtendedProfiler.DeviceMetricMeter> meters, Func<long> ticks, HashSet<ResourceCategory> categories, int intervalMs)
		{
			this.measurements = measurements;
			this.ticks = ticks;
			this.intervalMs = intervalMs;

			foreach (Func<IResourceMonitorProvider> create in new Func<IResourceMonitorProvider>[] {
				() => new CPUResourceMonitorProvider(), () => new NVIDIAResourceMonitorProvider() })
			{
				IResourceMonitorProvider provider;
				try
				{
					provider = create();
				}
				catch (Exception)
				{
					// the provider's device or driver is not present
					continue;
				}
				providers.Add(provider);
				foreach (var meter in provider.EnumerateMeters().Where(m => categories.Contains(m.resourceCategory)))
				{
					meterIds[meter] = meters.Count;
					meters.Add(new ExtendedProfiler.DeviceMetricMeter()
					{
						deviceName = meter.deviceName,
						meterName = meter.meterName,
						unit = meter.unit,
						minValue = meter.minValue,
						maxValue = meter.maxValue
					});
					provider.Subscribe(meter);
				}
			}
		}

		/// <summary>
		/// Starts sampling every intervalMs milliseconds until Dispose.
		/// </summary>
		public void Start()
		{
			thread = new Thread(Run) { IsBackground = true, Name = "ResourceMonitorProfiler" };
			thread.Start();
		}

		private void Run()
		{
			do
			{
				Sample();
			} while (!stopEvent.WaitOne(intervalMs));
		}

		private void Sample()
		{
			foreach (var provider in providers)
			{
				IEnumerable<ResourceMeterValue> values;
				try
				{
					values = provider.Readout().ToList();
				}
				catch (Exception)
				{
					continue;
				}
				long timeStamp = ticks();
				lock (measurements)
				{
					foreach (var value in values)
					{
						int meterId;
						if (value.Meter != null && meterIds.TryGetValue(value.Meter, out meterId))
							measurements.Add(new ExtendedProfiler.DeviceMetricMeasurement() { meterId = meterId, timeStamp = timeStamp, value = value.Value });
					}
				}
			}
		}

		/// <summary>
		/// Stops the sampling thread and releases the providers.
		/// </summary>
		public void Dispose()
		{
			stopEvent.Set();
			if (thread != null)
				thread.Join();
			thread = null;
			foreach (var provider in providers)
				provider.Dispose();
			providers.Clear();
		}
	}
}
