/*
 * Times GPU work either with a pair of CUDA events or with the base timer alone, depending on the
 * mode fixed at construction, and creates the events only in CUDAEvent mode.
 */
using GASS.CUDA.Types;
using GASS.CUDA;

namespace Quasar.Computations.CUDA
{
	public class CuEventTimer : QEventTimer
	{
		protected CUevent start;
		protected CUevent stop;
		protected Modes mode;
		protected CuEngine engine;

		public enum Modes { CUDAEvent, Watch }

		public CuEventTimer(Modes mode, CuEngine engine) 
		{
			this.mode = mode;
			this.engine = engine;
			if (mode == CuEventTimer.Modes.CUDAEvent)
			{
				start = CuMgr.cuda.CreateEvent();
				stop = CuMgr.cuda.CreateEvent();
			}
		}

		public override void StartClock() 
		{
			switch(mode) 
			{
				case Modes.CUDAEvent:
					CuMgr.cuda.RecordEvent(start);
					base.StartClock();
					break;
                case Modes.Watch:
                    base.StartClock();
                    break;
 			}
		}

		public override long GetElapsedTicks() 
		{
			switch(mode) 
			{
				// Records the stop event and waits on it, then scales the event time by 10000,
				// from milliseconds to 100 ns ticks. That value is returned only when it exceeds
				// 10000 ticks (1 ms); shorter spans use the base timer's ticks.
				case Modes.CUDAEvent:
					CuMgr.cuda.RecordEvent(stop);
					CuMgr.cuda.SynchronizeEvent(stop);

					long taux = (long) (10000 * CuMgr.cuda.ElapsedTime(start,stop));
					long wtime = base.GetElapsedTicks();

					if(taux > 10000) return taux;
					else return wtime;

				case Modes.Watch:
					// Synchronizes the engine first, so queued device work is included in the wall
					// time.
					if(engine != null) engine.Synchronize();
					return base.GetElapsedTicks();
			}
			return 0;
		}

		/// <summary>
		/// The stream overloads touch only the events, not the base timer, and they rely on
		/// CUDAEvent mode, the only mode that creates events.
		/// </summary>
		public void StartClock(CuStream stream)
        {
            if (stream == null) CuMgr.cuda.RecordEvent(start); else CuMgr.cuda.RecordEvent(start, (CUstream)stream);
        }

		public long GetElapsedTicks(CuStream stream)
		{
			if (stream == null)
				CuMgr.cuda.RecordEvent(stop);
			else
				CuMgr.cuda.RecordEvent(stop, (CUstream)stream);
			CuMgr.cuda.SynchronizeEvent(stop);

			return (long) (10000 * CuMgr.cuda.ElapsedTime(start,stop));
		}

		public override void Dispose()
		{
			base.Dispose();
			// Without an engine the events are destroyed through CuMgr.cuda; with an engine, they
			// are destroyed only while the engine's cuda object is non-null.
			if (mode == CuEventTimer.Modes.CUDAEvent && engine == null)
			{
				CuMgr.cuda.DestroyEvent(start);
				CuMgr.cuda.DestroyEvent(stop);
			}
			else if (mode == CuEventTimer.Modes.CUDAEvent && engine.cuda != null)
			{
				engine.cuda.DestroyEvent(start);
				engine.cuda.DestroyEvent(stop);
			}
		}
	}
}
