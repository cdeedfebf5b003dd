/*
 * Defines the tunable figures of an analytic GPU cost model: per-operation latencies in cycles,
 * unit counts, warp size, occupancy limits and clock rate. It also holds a small
 * per-multiprocessor state that counts busy units per unit kind, plus a record of a timed period
 * with a start, a length and a count.
 */
namespace Quasar.Compiler.Analytics
{
    public class GPUModelParams
    {
        public int ReadGlobalCoalescedLatency = 188;
        public int WriteGlobalCoalescedLatency = 188;

        /// <summary>
        /// These uncoalesced global latencies have no initializer; the constructor sets each one to
        /// four times its coalesced value, so the defaults are 188 * 4 = 752 cycles.
        /// </summary>
        public int ReadGlobalLatency;
        public int WriteGlobalLatency;

        public int ReadSharedLatency = 82;
        public int WriteSharedLatency = 82;

        public int ReadTextureLatency = 100;
        public int WriteTextureLatency = 100;

        public int FloatArithmeticLatency = 4;
        public int IntegerArithmeticLatency = 4;

        public int FloatFunctionLatency = 20;
        public int IntegerFunctionLatency = 10;

        public int LoopLatency = 100;

        public int ReadRegisterLatency = 1;

        public int BarrierLatency = 256;

        /// <summary>
        /// This is stored as an int, so it must stay below int.MaxValue (2147483647); 1590000000
        /// fits, but any clock above about 2.147 GHz would overflow.
        /// </summary>
        public int ClockFrequency = 1590000000; //hz

        public int MemUnits = 16;
        public int SharedMemUnits = 8;
        public int TextureUnits = 16;
        public int FloatALUUnits = 4;
        public int IntegerALUUnits = 4;
        public int FloatFunctionUnits = 2;
        public int IntegerFunctionUnits = 32;

        public int WarpSize = 32;

        public int MaxRegisters = 65536;

        public int NumMultiprocessors = 40;
        public int MaxThreadsPerBlock = 1024;
        public int MaxThreadsPerSM = 2048;
        public int MaxBlocksPerSM = 16;
        public int MaxSharedMemPerBlock = 32768;
        public int MaxSharedMemPerSM = 65536;

        public int MaxInstructionQueueSize = 1;
        public int IssueCycles = 1;

        /// <summary>
        /// Field initializers run before this body, so the coalesced latencies are already 188 when
        /// they are multiplied. Changing a coalesced latency after construction does not update the
        /// derived uncoalesced latency.
        /// </summary>
        public GPUModelParams()
        {
            ReadGlobalLatency = ReadGlobalCoalescedLatency * 4;
            WriteGlobalLatency = WriteGlobalCoalescedLatency * 4;
        }
    }

    public class GPUSimulationState
    {
        public GPUModelParams @params;

        //State per multiprocessor
        public int[] inUse = new int[UNIT_COUNT];

        /// <summary>
        /// Indices 0 through 6 select slots in inUse, and UNIT_COUNT must stay one past the last
        /// index so that every kind has a slot.
        /// </summary>
        public const int FLOAT_ALU = 0;
        public const int INT_ALU = 1;
        public const int MEM_UNIT = 2;
        public const int TEX_UNIT = 3;
        public const int SHARED_MEM_UNIT = 4;
        public const int FLOAT_FUNC_UNIT = 5;
        public const int INT_FUNC_UNIT = 6;
        public const int UNIT_COUNT = 7;
        
        public GPUSimulationState(GPUModelParams @params)
        {
            // Only the reference is kept, so several states built from one parameter object share
            // its values.
            this.@params = @params;
        }
    }

    public class PeriodInfo
    {
        public int startTime;
        public int deltaTime;
        public int counts;

        public PeriodInfo(int startTime, int deltaTime, int counts)
        {
            this.startTime = startTime;
            this.deltaTime = deltaTime;
            this.counts = counts;
        }
    }
}
