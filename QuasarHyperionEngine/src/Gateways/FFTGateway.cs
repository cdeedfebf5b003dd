/*
 * Routes forward and inverse FFT calls over complex and real matrices to a per-device provider
 * chosen by the engine's load balancer. The constructor merges the platform targets of every
 * provider and stores the providers in a table indexed by device id. Each call passes its
 * operation name, the input dims and both matrices to the scheduler, then forwards to the provider
 * of the selected unit's device. Disposal releases every stored provider that implements
 * IDisposable.
 */
using System;

using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.Interfaces;

namespace Quasar.HyperionEngine.Gateways
{
    /// <summary>
    /// Frequency domain convolution provider API.
    /// </summary>
    sealed class FFTGateway : IFFTProvider, IDisposable
    {
        private readonly ILoadBalancer               scheduler;
        /// <summary>
        /// Indexed by device id and sized to the engine's device count; slots with no provider stay
        /// null.
        /// </summary>
        private readonly IFFTProvider[]        providers;
        /// <summary>
        /// Union of every provider's Targets, handed to the scheduler to limit which units it may
        /// pick.
        /// </summary>
        private readonly PlatformTargets       targets;

        public FFTGateway(ComputationEngine engine, IFFTProvider[] providers)
        {
            scheduler = engine.Scheduler;
            this.providers = new IFFTProvider[engine.Devices.Length];
            targets = PlatformTargets.None;

            for (int p = 0; p < providers.Length; p++)
            {
                targets |= providers[p].Targets;
                // Provider p is stored at slot p + 1, so slot 0 stays null; e.g. two providers
                // fill slots 1 and 2, and a unit on device 0 finds no provider.
                this.providers[p + 1] = providers[p];
            }
        }
        
        public PlatformTargets Targets { get { return targets; } }

        /// <summary>
        /// Only the selected unit is used from the load-balancing call; its device id picks the
        /// provider, and a null slot raises InvalidOperationException naming the device.
        /// </summary>
        IFFTProvider InvokeScheduler(string opName, int [] dims, params QValue [] args)
        {
            IComputationUnit selectedUnit;
            scheduler.LoadBalanceKernelless(opName, args, dims, targets, out selectedUnit);

            int deviceId = selectedUnit.Device.DeviceContext.deviceId;
            if (providers[deviceId] != null)
                return providers[deviceId];

            throw new InvalidOperationException(String.Format("Could not find a suitable FFT provider for device '{0}'", selectedUnit.Device.Name));
        }

        public void fft1(HyComplexMatrix x, HyComplexMatrix y, int dir)
        {
            var provider = InvokeScheduler("fft1", x.dims, x, y);
            provider.fft1(x, y, dir);
        }

        public void fft2(HyComplexMatrix x, HyComplexMatrix y, int dir)
        {
            var provider = InvokeScheduler("fft2", x.dims, x, y);
            provider.fft2(x, y, dir);
        }

        public void fft3(HyComplexMatrix x, HyComplexMatrix y, int dir)
        {
            var provider = InvokeScheduler("fft3", x.dims, x, y);
            provider.fft3(x, y, dir);
        }

        public void fft1(HyMatrix x, HyComplexMatrix y)
        {
            var provider = InvokeScheduler("fft1", x.dims, x, y);
            provider.fft1(x, y);
        }

        public void fft2(HyMatrix x, HyComplexMatrix y)
        {
            var provider = InvokeScheduler("fft2", x.dims, x, y);
            provider.fft2(x, y);
        }

        public void fft3(HyMatrix x, HyComplexMatrix y)
        {
            var provider = InvokeScheduler("fft3", x.dims, x, y);
            provider.fft3(x, y);
        }

        public void ifft1(HyComplexMatrix x, HyMatrix y)
        {
            var provider = InvokeScheduler("ifft1", x.dims, x, y);
            provider.ifft1(x, y);
        }

        public void ifft2(HyComplexMatrix x, HyMatrix y)
        {
            var provider = InvokeScheduler("ifft2", x.dims, x, y);
            provider.ifft2(x, y);
        }

        public void ifft3(HyComplexMatrix x, HyMatrix y)
        {
            var provider = InvokeScheduler("fft3", x.dims, x, y);
            provider.ifft3(x, y);
        }

        #region IDisposable Members

        public void Dispose()
        {
            foreach (var conv in providers)
                if (conv != null)
                    (conv as IDisposable)?.Dispose();
        }

        #endregion
    }
}
