/*
 * Takes an engine, arguments, read/write modes and a delegate; only LaunchImmediately returns a
 * QValue.
 */
using System;

namespace Quasar.Computations
{
    public interface IGlobalSchedulingQueue
    {
        void Schedule(IComputationEngine engine, QValue[] args, ReadWriteModes[] rwModes, Func<QValue> @delegate);
        QValue LaunchImmediately(IComputationEngine engine, QValue[] args, ReadWriteModes[] rwModes, Func<QValue> @delegate);
    }
}
