/*
 * Measures GPU time between two CUDA events recorded on a given stream, or on the default stream
 * when the stream argument is null. StartClock records the first event. GetElapsedTicks records
 * the second event itself, blocks until it completes and returns the gap in ticks, so StopClock
 * need not be called first. Each method selects the device before touching its events.
 */
using GASS.CUDA;
using GASS.CUDA.Types;

namespace Quasar.HyperionEngine.Devices.CUDA
{
    /// <inheritdoc/>
    internal sealed class CuEvent : IWaitEvent
    {
        private CUevent start;
        private CUevent stop;
        private CuDevice device;

        public CuEvent(CuDevice device)
        {
            this.device = device;
            device.Select();
            start = device.cuda.CreateEvent();
            stop = device.cuda.CreateEvent();
        }

        public void StartClock(IExecutionStream stream)
        {
            device.Select();
            if (stream == null)
            {
                device.cuda.RecordEvent(start);
            }
            else
            {
                device.cuda.RecordEvent(start, ((CuExecutionStream)stream));
            }
        }

        public long GetElapsedTicks(IExecutionStream stream)
        {
            device.Select();
            StopClock(stream);            
            device.cuda.SynchronizeEvent(stop);
            // ElapsedTime gives milliseconds as a float, and multiplying by 10000 gives
            // 100-nanosecond ticks, so 1.5 ms becomes 15000.
            return (long)(10000.0f * device.cuda.ElapsedTime(start, stop));
        }

        public void StopClock(IExecutionStream stream)
        {
            device.Select();
            if (stream == null)
            {
                device.cuda.RecordEvent(stop);
            }
            else
            {
                device.cuda.RecordEvent(stop, ((CuExecutionStream)stream));
            }
        }

        public void Dispose()
        {
            // When the device's CUDA handle is null, nothing is destroyed.
            if (device.cuda != null)
            {
                device.Select();
                device.cuda.DestroyEvent(start);
                device.cuda.DestroyEvent(stop);
            }
        }
    }
}
