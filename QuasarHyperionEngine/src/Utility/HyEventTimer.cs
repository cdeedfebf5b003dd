using Quasar.Computations;

namespace Quasar.HyperionEngine.Utility
{
    /// <summary>
    /// Event timer of the Hyperion engine. Elapsed time is wall-clock time after the work queued
    /// so far has completed: on the device last set with <see cref="SetCurrentDevice"/>, or on
    /// the whole engine when no device was set.
    /// </summary>
    public sealed class HyEventTimer : QEventTimer
    {
        private readonly ComputationEngine engine;
        private IComputationDevice currentDevice;

        public HyEventTimer(ComputationEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// Selects the device whose work the next measurement waits for.
        /// </summary>
        public void SetCurrentDevice(IComputationDevice device)
        {
            currentDevice = device;
        }

        public override long GetElapsedTicks()
        {
            if (currentDevice != null)
                currentDevice.SynchronizeHost();
            else
                engine.Synchronize();
            return base.GetElapsedTicks();
        }
    }
}
