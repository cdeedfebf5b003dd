using System.Diagnostics;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Measures the time the memory managers spend in allocation and release.
    /// </summary>
    public sealed class StopWatch
    {
        private readonly Stopwatch watch = new Stopwatch();

        /// <summary>
        /// Starts (or resumes) the measurement.
        /// </summary>
        public void Start()
        {
            watch.Start();
        }

        /// <summary>
        /// Stops the measurement; Ticks keeps the time measured so far.
        /// </summary>
        public void Stop()
        {
            watch.Stop();
        }

        /// <summary>
        /// Measured time in 100-ns ticks (the unit of TimeSpan.Ticks).
        /// </summary>
        public long Ticks
        {
            get { return watch.Elapsed.Ticks; }
        }
    }
}
