/*
 * Measures elapsed time with a Stopwatch started by StartClock, and carries a reference count
 * whose Release calls the virtual Dispose when it drops to zero.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Reflection.Emit;

using Quasar.Interpreter;

namespace Quasar.Computations
{
    public class QEventTimer : IRefCountable, IDisposable
    {
        protected System.Diagnostics.Stopwatch stopwatch;

        public QEventTimer()
        {

        }

        public virtual void StartClock()
        {
            stopwatch = System.Diagnostics.Stopwatch.StartNew();
        }

        /// <summary>
        /// Requires StartClock first, since the stopwatch only exists after it; the value is in
        /// TimeSpan ticks of 100 nanoseconds.
        /// </summary>
        public virtual long GetElapsedTicks()
        {
            return stopwatch.Elapsed.Ticks;
        }

        /*** IDisposable and IRefcountable ***/

        protected int ref_count = 1;

        public void Addref()
        {
            ref_count++;
        }

        public void Release()
        {
            if (--ref_count == 0)
            {
                Dispose();
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
