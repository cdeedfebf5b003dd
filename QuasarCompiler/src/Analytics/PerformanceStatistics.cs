/*
 * Enumerates the device actions and execution units that kernel cost is counted over, plus two
 * ways of predicting execution time. Also defines a record of launch settings, theoretical and
 * measured throughputs, utilization figures and timings.
 */
namespace Quasar.Compiler.Analytics
{
    /// <summary>
    /// Global reads and writes appear twice, in plain and coalesced forms, so the two access
    /// patterns are tallied apart.
    /// </summary>
    public enum Actions
    {
        ReadGlobal,
        WriteGlobal,
        ReadGlobalCoalesced,
        WriteGlobalCoalesced,
        ReadRegister,
        ReadShared,
        WriteShared,
        ReadTexture,
        WriteTexture,
        FloatArithmetic,
        IntArithmetic,
        FloatFunction,
        IntFunction,
        Barrier,
        Loop,
        /// <summary>
        /// Count is 15, one past Loop (14), so it equals the number of real actions and can size a
        /// per-action array.
        /// </summary>
        Count
    }

    public enum Units
    {
        Memory,
        SharedMemory,
        TextureMemory,
        FPU,
        ALU,
        FloatFunction,
        IntFunction,
        /// <summary>
        /// Count is 7, the number of units listed before it.
        /// </summary>
        Count
    }

    public enum ExecutionTimePredictionMethods
    {
        WarpFreeIgnoringDependencies,
        WarpFreeIncludeDependencies
    }

    /// <summary>
    /// A plain value type whose fields are all public and mutable, so assigning it copies every
    /// figure. Bandwidths, FLOPS and intOPS come in theor and measured pairs.
    /// </summary>
    public struct PerformanceStatistics
    {
        public int simulationTime;
        public int gridSize;
        public int numThreadsPerBlock;
        public int numRegisters;
        public int maxBlocks;
        public int kernelLength;
        public int maxWarps;
        public int numWarpsPerMP;
        public double theorBandWidth;
        public double measuredBandWidthRead;
        public double measuredBandWidthWrite;
        public double measuredFLOPS;
        public double theorFLOPS;
        public double theorSharedBandwidth;
        public double measuredSharedBandwidthRead;
        public double measuredSharedBandwidthWrite;
        public double theorTextureBandwidth;
        public double measuredTextureBandwidthRead;
        public double measuredTextureBandwidthWrite;
        public double measuredintOPS;
        public double theorintOPS;
        public double instructionThroughput;
        public double globalBandwidthUtilization;
        public double coalescedAccessRatio;
        public double sharedBandwidthUtilization;
        public double textureBandwidthUtilization;
        public double aluUtilization;
        public double fpuUtilization;
        public double memUnitUtilization;
        public int warmupDurationCycles;
        public int cooldownDurationCycles;
        public int numBarriers;
        public int barrierWaitTimeCycles;
        public double totalTime;
        public double totalTimeMicrosec;
        public double totalTimeMicrosecEstimated1;
        public double totalTimeMicrosecEstimated2;
        public double theorOccupancy;
        public double measuredOccupancy;
        public double warpDurationSec;
    }
}
