/*
 * Estimates GPU kernel performance by simulating, cycle by cycle, how the warps resident on one
 * multiprocessor dispatch and complete a flat list of Instruction records. KernelPerfGenerator
 * builds that list from a compiled function body and links each instruction to the ones whose
 * results it consumes. RunSimulation sizes the resident blocks and warps from GPUModelParams, then
 * replays the kernel for every warp under dependency, issue-window, unit-capacity and barrier
 * rules, and may cut the run short once warp start times repeat periodically. CalcStatistics turns
 * the per-cycle issue record into bandwidth, throughput, utilization and occupancy figures, scaled
 * by the detected period and by how many rounds of warps the workload needs, and PrintStatistics
 * writes them out. EstimateSingleWarpExecutionTime and EstimateSingleWarpWeights give cheaper
 * analytic estimates from the same per-action latencies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using Quasar.Utils;
using Math = System.Math;

namespace Quasar.Compiler.Analytics
{
    /// <summary>
    /// Holds no instance state; apart from the Tic/Toc stack, all simulation state lives in locals
    /// of RunSimulation and is passed explicitly to the helpers.
    /// </summary>
    public static class GPUSimulationModel
    {
        /// <summary>
        /// Simulates at most maxTime cycles and reports through stats. A numRegisters of 0, the
        /// default, means the count comes from CalcNumRegisters. At most one instruction is
        /// dispatched per cycle across all warps, and the loop stops early once every resident warp
        /// has completed every instruction, so the cycle count reached, not maxTime, is what
        /// CalcStatistics receives.
        /// </summary>
        public static void RunSimulation(Instruction[] kernel, int workitems, int blocksize, int sharedMemBytes, int maxTime, GPUModelParams @params, out PerformanceStatistics stats, int numRegisters = default(int))
        {
            if (numRegisters == 0)
                numRegisters = CalcNumRegisters(kernel);

            var numWarpsPerMP = @params.MaxThreadsPerSM / @params.WarpSize;
            // Despite its name this is a warp count per block: multiplied by WarpSize it gives
            // numThreadsPerBlock. It is the smallest of the warps one multiprocessor holds, the
            // warps in blocksize, a register bound of at least 1, and a shared-memory bound that a
            // sharedMemBytes of 0 removes. With MaxThreadsPerSM 2048, WarpSize 32 and blocksize
            // 256, it is min(64, 8, …) = 8 when the register and shared limits are larger.
            var numBlocksByThreads = Math.Min(numWarpsPerMP, Math.Min(blocksize / @params.WarpSize, Math.Min(System.Math.Max(1, @params.MaxRegisters / Math2.Ceiling(numRegisters * @params.WarpSize, 256)), sharedMemBytes != 0 ? @params.MaxSharedMemPerBlock * @params.WarpSize / sharedMemBytes : int.MaxValue)));
            var numThreadsPerBlock = numBlocksByThreads * @params.WarpSize;
            // Blocks that fit by register count. For example, MaxRegisters 65536 with 16 registers
            // and 256 threads per block gives 65536 / 4096 = 16.
            var numBlocksByRegisters = @params.MaxRegisters / (numRegisters * numThreadsPerBlock);
            // A sharedMemBytes of 0 yields int.MaxValue, so shared memory never becomes the
            // limiting term below.
            var numBlocksBySharedMem = sharedMemBytes != 0 ? @params.MaxSharedMemPerBlock / sharedMemBytes : int.MaxValue;

            // Rounds the block count up, so a partial block still counts: 1000 work items with
            // blocksize 256 give (1000 + 255) / 256 = 4.
            var gridSize = (workitems + blocksize - 1) / blocksize;
            // Resident blocks per multiprocessor, taken with Math2.Min over the thread, register,
            // shared-memory, hardware and grid limits. The first term is how many blocks of
            // numBlocksByThreads warps fit in the warp slots; with 64 slots and 8 warps per block
            // it is 8.
            var numBlocks = Math2.Min(numWarpsPerMP / numBlocksByThreads, numBlocksByRegisters, numBlocksBySharedMem,
                @params.MaxBlocksPerSM, gridSize);

            // Total warps in the workload, rounded down. With 1000 work items and WarpSize 32 it
            // is 31, so a trailing partial warp is not counted.
            var maxWarps = workitems / @params.WarpSize;
            var numWarps = numBlocksByThreads * numBlocks; // num active warps per MP

            // Rounds of resident warps needed to cover every warp on every multiprocessor. For
            // example, 32768 warps over 16 multiprocessors with 64 active warps each give
            // ceil(32768 / 1024) = 32. The cycle counts are multiplied by this in CalcStatistics.
            var timeMultiplier = Math.Ceiling((double)maxWarps/(double)(@params.NumMultiprocessors * numWarps));
            
            // One slot per cycle: since at most one instruction is dispatched per cycle, the
            // dispatch cycle doubles as the instruction's key in finish and barrierIns. An id of
            // -1 marks an idle cycle, which CalcStatistics tests for.
            var ins = new IssuedInstruction[maxTime];
            for (int i = 0; i < ins.Length; i++)
                ins[i].id = -1;
            
            // Both are indexed [warp, kernel position]. finished is set when an instruction is
            // dispatched, and issued is set when its latency has elapsed. Dependency checks
            // therefore test issued, while the dispatch search skips positions already marked
            // finished.
            var finished = new bool[numWarps, kernel.Length];
            var issued = new bool[numWarps, kernel.Length];
            // Completions per warp; a warp counts as done when this equals kernel.Length, which
            // UpdateWarpWindow tests.
            var finishedCnt = new int[numWarps];
            // Start of each warp's issue window, and dispatch only looks MaxInstructionQueueSize
            // positions ahead of it. It moves past the dispatched position when dispatch happens
            // exactly at it, and past any run of completed positions on each completion.
            var nextCmdInWarp = new int[numWarps];
            // barriers counts the barrier completions each warp has reached. barrierIns keeps the
            // dispatch cycle of that warp's latest barrier, so the barrier's duration can be
            // written once the whole block is released.
            var barriers = new int[numWarps];
            var barrierIns = new int[numWarps];
            // Completions still outstanding; the time loop ends when it reaches 0. Period
            // detection subtracts the instructions of the warps it drops.
            var maxCmds = numWarps * kernel.Length;

            // Maps a completion cycle to the dispatch cycles of the instructions that end in it.
            var finish = new MultiDictionary<int, int>();
            // Per-unit busy counters shared by RegisterResource, on dispatch, and
            // UnregisterResource, on completion.
            var state = new GPUSimulationState(@params);
            
            // Summed per-instruction throughput cost of one warp, truncated to int when passed to
            // EstimatePeriod as its minExecution threshold.
            var expectedLatency = kernel.Sum(instr => GetExpectedLatency(instr, @params));

            // Cycle at which each warp dispatched kernel position 0. Its length keeps the original
            // warp count even after period detection shrinks numWarps.
            var issueTime = new int[numWarps];
            int time;
            // Only warps in [warpIdMin, warpIdMax] are searched for work. Starting at [0, 1] makes
            // warps begin one after another: warpIdMax grows only when the newest warp dispatches
            // something, and warpIdMin advances when the oldest warps finish.
            int warpIdMin = 0;
            int warpIdMax = 1;
            // These stay -1 until EstimatePeriod succeeds. warpInterval then stays 0, and no
            // PeriodInfo is passed on.
            int repTimeStart = -1, repTimeDelta = -1, repTime = -1;
            int warpInterval = 0;
            for (time = 0; time < maxTime; time++)
            {
                List<int> completedInstructions;
                // Completions are handled before the dispatch search, so a unit freed or a
                // dependency satisfied in this cycle can be used by an instruction dispatched in
                // the same cycle.
                if (finish.TryGetValue(time, out completedInstructions))  // remove completed instructions
                {
                    finish.Remove(time);
                    foreach (var key in completedInstructions)
                    {
                        var date = ins[key];
                        // A barrier's own latency only marks the warp's arrival; it does not
                        // complete until every warp of the block has arrived.
                        if (kernel[date.id].action == Actions.Barrier) // barrier
                        {
                            barriers[date.warpId]++;
                            barrierIns[date.warpId] = key;
                            // The warps of one block are the contiguous run of numBlocksByThreads
                            // ids containing this warp. With 4 warps per block, warp 6 belongs to
                            // warps 4 to 7.
                            var barrierWarpIdMin = date.warpId - (date.warpId % numBlocksByThreads);
                            var barrierWarpIdMax = barrierWarpIdMin + numBlocksByThreads;
                            bool allWarpsAtTheBarrier = true;
                            for (int warpId = barrierWarpIdMin; warpId < barrierWarpIdMax; warpId++)
                                allWarpsAtTheBarrier &= barriers[warpId] >= barriers[date.warpId];
                            if (allWarpsAtTheBarrier)
                            {
                                // One completion per warp of the block is taken off the
                                // outstanding count at once.
                                maxCmds -= numBlocksByThreads;
                                for (int warpId = barrierWarpIdMin; warpId < barrierWarpIdMax; warpId++)
                                {
                                    var barrierInstId = barrierIns[warpId];
                                    // Duration runs from each warp's own barrier dispatch to the
                                    // release cycle, so it includes the waiting time.
                                    ins[barrierInstId].duration = time - barrierInstId;
                                    // Marks the arriving warp's barrier position (date.id) as
                                    // completed for every warp of the block, which lets
                                    // instructions waiting on it proceed.
                                    issued[warpId, date.id] = true;
                                    finishedCnt[warpId]++;
                                    int cmdInWarpId = nextCmdInWarp[warpId];
                                    // Skips over positions already completed, so the window start
                                    // lands on the first unfinished instruction.
                                    while (cmdInWarpId < kernel.Length && issued[warpId, cmdInWarpId])
                                        cmdInWarpId++;
                                    nextCmdInWarp[warpId] = cmdInWarpId;
                                    UpdateWarpWindow(kernel, numWarps, finishedCnt, date, cmdInWarpId, ref warpIdMin);
                                }
                                // Repeats the window check for the warp whose arrival released the
                                // block.
                                UpdateWarpWindow(kernel, numWarps, finishedCnt, date, nextCmdInWarp[date.warpId], ref warpIdMin);
                            }
                        }
                        else
                        {
                            // Ordinary completion: the result becomes available to dependents, and
                            // the duration is measured from the dispatch cycle, which is the key.
                            issued[date.warpId, date.id] = true;
                            finishedCnt[date.warpId]++;
                            ins[key].duration = time - key;
                            // Returns the unit slot that RegisterResource took when this
                            // instruction was dispatched.
                            UnregisterResource(state, kernel[date.id]);
                            maxCmds--;
                            int cmdInWarpId = nextCmdInWarp[date.warpId];
                            while (cmdInWarpId < kernel.Length && issued[date.warpId, cmdInWarpId])
                                cmdInWarpId++;
                            nextCmdInWarp[date.warpId] = cmdInWarpId;
                            UpdateWarpWindow(kernel, numWarps, finishedCnt, date, cmdInWarpId, ref warpIdMin);
                        }
                    }
                }

                // all commands are finished
                if (maxCmds == 0)
                    break;

                // find new command to execute and new warp to start
                int cmdInWarp = -1;
                int warpId2;
                // Searches warps from warpIdMin up to the smaller of warpIdMax and numWarps - 1.
                // It takes the first position, within each warp's queue window, that is not yet
                // dispatched, whose dependencies have completed and whose unit has a free slot. A
                // later position may therefore go ahead of a blocked earlier one in the same warp.
                for (warpId2 = warpIdMin; warpId2 < numWarps && (warpId2 <= warpIdMax) && cmdInWarp == -1; warpId2++)
                {
                    var cmdInWarpIdMin = nextCmdInWarp[warpId2];
                    for (int cmd = cmdInWarpIdMin;
                        cmd < kernel.Length && (cmd < cmdInWarpIdMin + @params.MaxInstructionQueueSize);
                        cmd++)
                    {
                        // Only depIds[0] through depIds[7] are tested. Each is checked against
                        // issued, meaning completed, not merely dispatched.
                        if (!finished[warpId2, cmd] && (kernel[cmd].depIds.Length < 1 || issued[warpId2, kernel[cmd].depIds[0]]) // check dependencies
                            && ((kernel[cmd].depIds.Length < 2) || issued[warpId2, kernel[cmd].depIds[1]])
                            && ((kernel[cmd].depIds.Length < 3) || issued[warpId2, kernel[cmd].depIds[2]])
                            && ((kernel[cmd].depIds.Length < 4) || issued[warpId2, kernel[cmd].depIds[3]])
                            && ((kernel[cmd].depIds.Length < 5) || issued[warpId2, kernel[cmd].depIds[4]])
                            && ((kernel[cmd].depIds.Length < 6) || issued[warpId2, kernel[cmd].depIds[5]])
                            && ((kernel[cmd].depIds.Length < 7) || issued[warpId2, kernel[cmd].depIds[6]])
                            && ((kernel[cmd].depIds.Length < 8) || issued[warpId2, kernel[cmd].depIds[7]]))
                        {
                            // check resource restrictions 
                            int r;
                            // On success RegisterResource takes a unit slot as a side effect, so
                            // it is called only after the dependency test passes. On failure
                            // nothing is taken and the search moves on to the next position.
                            if (!RegisterResource(state, kernel[cmd], out r)) continue;
                            cmdInWarp = cmd;
                            break;
                        }
                    }
                    // Breaking here skips the outer loop's increment, so warpId2 still names the
                    // warp that owns cmdInWarp.
                    if (cmdInWarp != -1)
                        break;
                }
                // Nothing could be dispatched; the cycle stays idle with id -1.
                if (cmdInWarp == -1)
                    continue;
                if (cmdInWarp == nextCmdInWarp[warpId2])
                    nextCmdInWarp[warpId2]++;
                // Dispatch by the newest warp opens the next warp, but the window never reaches
                // beyond warpIdMin + numWarpsPerMP - 1. For example, with warpIdMin 0 and 64
                // slots, a dispatch by warp 1 gives min(63, 2) = 2.
                if (warpId2 >= warpIdMax)
                    warpIdMax = Math.Min(warpIdMin + numWarpsPerMP - 1, warpId2 + 1);
                
                finished[warpId2, cmdInWarp] = true;

                ins[time] = new IssuedInstruction(cmdInWarp, warpId2);
                // GetLatency already includes IssueCycles, so the completion cycle is the dispatch
                // cycle plus latency plus issue cost.
                finish.Add(time + GetLatency(kernel[cmdInWarp], @params), time);
                // store warp time
                if (cmdInWarp == 0)
                {
                    // Records the warp's start cycle, which EstimatePeriod compares across warps.
                    issueTime[warpId2] = time;

                    // executions times are being checked for equity spacing, this implies a periodic pattern
                    if (warpId2 > 0 && repTime < 0)
                    {
                        // Tried only until a period is found and only once at least two warps have
                        // started. repTime comes back as a number of warps, and repTimeDelta as
                        // the cycles those warps span.
                        repTime = EstimatePeriod(issueTime, warpId2, (int)expectedLatency, out repTimeDelta);
                        if (repTime >= 0)
                        {
                            // Keeps simulating just enough extra warps that the rest form whole
                            // periods, and drops those from the run. With numWarps 64, warpId2 20
                            // and repTime 8: i = 20 + 44 % 8 = 24, 40 warps are dropped,
                            // warpInterval = 40 / 8 + 1 = 6, and numWarps becomes 24.
                            int i = warpId2 + (numWarps - warpId2) % repTime;
                            maxCmds -= (numWarps - i) * kernel.Length;
                            // Cycle at which the detected repeating span began; CalcStatistics
                            // weights cycles in [repTimeStart, repTimeStart + repTimeDelta) by
                            // warpInterval.
                            repTimeStart = time - repTimeDelta;
                            warpInterval = (numWarps - i) / repTime + 1;
                            // Lowering numWarps bounds the later dispatch search and
                            // UpdateWarpWindow, while the arrays keep their original size.
                            numWarps = i;
                        }
                    }
                }
            }
            // The arguments do not match CalcStatistics' parameter names. maxWarps receives the
            // original active warp count (issueTime.Length), and numWarpsPerMP receives numWarps
            // after any period cut. maxBlocks receives numBlocks, and gridSize receives workitems
            // / numThreadsPerBlock rounded down.
            CalcStatistics(kernel, ins, time, issueTime.Length, numRegisters, numThreadsPerBlock, numWarps, numBlocks, (workitems/numThreadsPerBlock), timeMultiplier, warpInterval <= 0 ? (PeriodInfo)null : new PeriodInfo(repTimeStart, repTimeDelta, warpInterval), @params,
                out stats);
        }

        /// <summary>
        /// Advances warpIdMin past every fully completed warp, but only when the warp that just
        /// reached kernel end is the current warpIdMin. For example, if warp 1 finishes first
        /// nothing moves; when warp 0 then finishes, both are skipped and warpIdMin becomes 2.
        /// </summary>
        static void UpdateWarpWindow(Instruction[] kernel, int numWarpsPerMP, int[] finishedCnt, IssuedInstruction ins, int ipWarpId, ref int warpIdMin)
        {
            if (ipWarpId == kernel.Length && ins.warpId == warpIdMin)
            {
                while (warpIdMin < numWarpsPerMP && finishedCnt[warpIdMin] == kernel.Length)
                    warpIdMin++;
            }
        }

        /// <summary>
        /// Gives the register inputs and outputs each action uses. CalcNumRegisters reads only
        /// numOutputs, and any action not listed reports 0 for both.
        /// </summary>
        static void CalcInputOutputs(Instruction ins, out int numInputs, out int numOutputs)
        {
            numInputs = 0;
            numOutputs = 0;
            switch (ins.action)
            {
                case Actions.FloatArithmetic:
                case Actions.IntArithmetic:
                    numInputs = 2;
                    numOutputs = 1;
                    break;
                case Actions.IntFunction:
                    numInputs = 1;
                    numOutputs = 1;
                    break;
                case Actions.FloatFunction:
                    numInputs = 1;
                    numOutputs = 1;
                    break;
                case Actions.ReadGlobal:
                case Actions.ReadGlobalCoalesced:
                case Actions.ReadShared:
                case Actions.ReadTexture:
                    numOutputs = 1;
                    break;
                case Actions.WriteGlobal:
                case Actions.WriteGlobalCoalesced:
                case Actions.WriteShared:
                case Actions.WriteTexture:
                    numInputs = 1;
                    break;
            }
        }

        /// <summary>
        /// Estimates registers per thread with a linear scan: each result occupies a register from
        /// its producing instruction until its last consumer. Example: two ReadGlobal (0, 1), a
        /// FloatArithmetic (2) on both, and a WriteGlobal (3) on 2. Positions 0 and 1 take two
        /// registers; at 2 both are freed and one is reused for the result; at 3 it is freed, and
        /// WriteGlobal has no output. The peak, 2, is returned.
        /// </summary>
        static int CalcNumRegisters(Instruction[] kernel)
        {
            // For each instruction, the last position that consumes its result. It stays 0 when
            // nothing consumes it, so such a register is never matched again and stays allocated
            // to the end.
            var regLastUses = new int[kernel.Length];
            for (int i = 0; i < kernel.Length; i++)
            {
                var ins = kernel[i];
                foreach (var dep in ins.depIds)
                    regLastUses[dep] = i;
            }
            
            var registers = new System.Collections.Generic.List<int>();
            for (int insId = 0; insId < kernel.Length; insId++)
            {
                var ins = kernel[insId];

                // de-allocate previous registers
                for (int i = 0; i < registers.Count; i++) 
                {
                    // Freeing happens before the outputs are allocated, so an instruction's result
                    // can reuse the register of an input whose last use is this instruction.
                    if (registers[i] >= 0 && insId == regLastUses[registers[i]])
                        registers[i] = -1; // mark as unallocated
                }
                int noInputs, noOutputs;
                CalcInputOutputs(ins, out noInputs, out noOutputs);
                for (int i = 0; i < noOutputs; i++)
                    AllocRegister(registers, insId);
            }

            // The list length equals the peak of simultaneously live registers, because freed
            // entries are reused before the list grows.
            return Math.Max(1, registers.Count); // every thread has at least 1 register in use
        }

        /// <summary>
        /// First-fit: reuses the lowest slot marked -1, otherwise appends; the tag is the producing
        /// instruction's position.
        /// </summary>
        static void AllocRegister(System.Collections.Generic.List<int> registers, int tag)
        {
            for (int i = 0; i < registers.Count; i++)
            {
                if (registers[i] == -1) // allocate existing free register
                {
                    registers[i] = tag;
                    return;
                }
            }
            registers.Add(tag);
        }

        /// <summary>
        /// Looks for a warp count p such that the gaps between consecutive warp start cycles repeat
        /// every p warps, working back from the newest warp. Example with starts every 10 cycles,
        /// warpId 7 and minExecution 2: p = 1 and p = 2 are not above 2. At i = 4, p = 3, all gaps
        /// match, so deltaTime = issueTime[4] - issueTime[1] = 30 and 3 is returned.
        /// </summary>
        static int EstimatePeriod(int[] issueTime, int warpId, int minExecution, out int deltaTime)
        {
            var range = issueTime[warpId] - issueTime[warpId - 1];
            for (int i = warpId - 1; i > 0; i--)
            {
                var subrange = issueTime[i] - issueTime[i - 1];
                var possibleRepTime = warpId - i;
                if (range == subrange && possibleRepTime > minExecution &&
                    2 * i - warpId > 0 &&
                    range == (issueTime[i - possibleRepTime] - issueTime[i - possibleRepTime - 1]))
                {
                    // check equally spaced time patterns
                    bool allSpaced = true;
                    // starting from the begining up until i verify that time[j] - time[j-1] == time[j+sp] - time[j+sp-1]
                    for (int j = i - possibleRepTime; j < i && allSpaced != false; j++)
                        allSpaced &= (issueTime[j] - issueTime[j - 1] == issueTime[j + possibleRepTime] - issueTime[j + possibleRepTime - 1]);
                    if (allSpaced)
                    {
                        // Cycles covered by one period of possibleRepTime warps.
                        deltaTime = issueTime[i] - issueTime[i - possibleRepTime];
                        return possibleRepTime;
                    }
                }
            }
            // -1 for both outputs signals that no period was found; RunSimulation then keeps
            // simulating every warp.
            deltaTime = -1;
            return -1;
        }

        /// <summary>
        /// Claims one slot of the functional unit the action uses when that unit's in-use count is
        /// below its configured capacity. resourceId is set to the unit's index even when the unit
        /// is full, which lets callers find out when it frees.
        /// </summary>
        static bool RegisterResource(GPUSimulationState state, Instruction cmd, out int resourceId)
        {
            resourceId = -1;
            switch (cmd.action)
            {
                case Actions.FloatArithmetic:
                    resourceId = GPUSimulationState.FLOAT_ALU;
                    if (state.inUse[GPUSimulationState.FLOAT_ALU] < state.@params.FloatALUUnits)
                    {
                        state.inUse[GPUSimulationState.FLOAT_ALU]++;
                        return true;
                    }
                    break;
                case Actions.IntArithmetic:
                    resourceId = GPUSimulationState.INT_ALU;
                    if (state.inUse[GPUSimulationState.INT_ALU] < state.@params.IntegerALUUnits)
                    {
                        state.inUse[GPUSimulationState.INT_ALU]++;
                        return true;
                    }
                    break;
                case Actions.ReadGlobal:
                case Actions.WriteGlobal:
                case Actions.ReadGlobalCoalesced:
                case Actions.WriteGlobalCoalesced:
                    resourceId = GPUSimulationState.MEM_UNIT;
                    if (state.inUse[GPUSimulationState.MEM_UNIT] < state.@params.MemUnits)
                    {
                        state.inUse[GPUSimulationState.MEM_UNIT]++;
                        return true;
                    }
                    break;
                case Actions.ReadShared:
                case Actions.WriteShared:
                    resourceId = GPUSimulationState.SHARED_MEM_UNIT;
                    if (state.inUse[GPUSimulationState.SHARED_MEM_UNIT] < state.@params.SharedMemUnits)
                    {
                        state.inUse[GPUSimulationState.SHARED_MEM_UNIT]++;
                        return true;
                    }
                    break;
                case Actions.ReadTexture:
                case Actions.WriteTexture:
                    resourceId = GPUSimulationState.TEX_UNIT;
                    if (state.inUse[GPUSimulationState.TEX_UNIT] < state.@params.TextureUnits)
                    {
                        state.inUse[GPUSimulationState.TEX_UNIT]++;
                        return true;
                    }
                    break;
                case Actions.IntFunction:
                    resourceId = GPUSimulationState.INT_FUNC_UNIT;
                    if (state.inUse[GPUSimulationState.INT_FUNC_UNIT] < state.@params.IntegerFunctionUnits)
                    {
                        state.inUse[GPUSimulationState.INT_FUNC_UNIT]++;
                        return true;
                    }
                    break;
                case Actions.FloatFunction:
                    resourceId = GPUSimulationState.FLOAT_FUNC_UNIT;
                    if (state.inUse[GPUSimulationState.FLOAT_FUNC_UNIT] < state.@params.FloatFunctionUnits)
                    {
                        state.inUse[GPUSimulationState.FLOAT_FUNC_UNIT]++;
                        return true;
                    }
                    break;
                default:
                    // Actions without a unit, such as Barrier, ReadRegister and Loop, always
                    // succeed and leave resourceId at -1.
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Must mirror RegisterResource's action-to-unit mapping exactly, otherwise the busy
        /// counters drift and units appear permanently full or over capacity.
        /// </summary>
        static void UnregisterResource(GPUSimulationState state, Instruction cmd)
        {
            switch (cmd.action)
            {
                case Actions.FloatArithmetic:
                    state.inUse[GPUSimulationState.FLOAT_ALU]--;
                    break;
                case Actions.IntArithmetic:
                    state.inUse[GPUSimulationState.INT_ALU]--;
                    break;
                case Actions.ReadGlobal:
                case Actions.WriteGlobal:
                case Actions.ReadGlobalCoalesced:
                case Actions.WriteGlobalCoalesced:
                    state.inUse[GPUSimulationState.MEM_UNIT]--;
                    break;
                case Actions.ReadShared:
                case Actions.WriteShared:
                    state.inUse[GPUSimulationState.SHARED_MEM_UNIT]--;
                    break;
                case Actions.ReadTexture:
                case Actions.WriteTexture:
                    state.inUse[GPUSimulationState.TEX_UNIT]--;
                    break;
                case Actions.IntFunction:
                    state.inUse[GPUSimulationState.INT_FUNC_UNIT]--;
                    break;
                case Actions.FloatFunction:
                    state.inUse[GPUSimulationState.FLOAT_FUNC_UNIT]--;
                    break;
            }
        }

        /// <summary>
        /// Walks the issue record once, accumulating weighted counts per action, per-cycle
        /// in-flight instructions per unit, and each warp's active span. From these it derives
        /// rates in GB/sec and G-ops per second against theoretical peaks, together with
        /// utilizations, occupancy and total time in microseconds.
        /// </summary>
        static void CalcStatistics(Instruction[] kernel, IssuedInstruction[] ins, int time, int maxWarps, int numRegisters, int numThreadsPerBlock, int numWarpsPerMP, int maxBlocks, int gridSize, double timeMultiplier, PeriodInfo periodInfo, GPUModelParams @params, out PerformanceStatistics stats)
        {
            int totalInstructions = 0;
            long nWriteBytes = 0, nReadBytes = 0;
            long nSharedWriteBytes = 0, nSharedReadBytes = 0;
            long nTextureWriteBytes = 0, nTextureReadBytes = 0;
            long nFlops = 0, nintOps = 0;

            int numAccesses = 0, coalescedAccesses = 0;

            int warmupTime = 0, cooldownTime = 0;

            int numBarriers = 0;
            int totalBarrierTime = 0;

            var instCounts = new int[(int)Units.Count][];
            for (int i = 0; i < instCounts.Length; i++)
                instCounts[i] = new int[time];

            var minTime = new int[maxWarps];
            var maxTime = new int[maxWarps];

            for (int curTime = 0; curTime < time; curTime++)
            {
                // Each cycle normally counts once. Cycles inside the detected period count
                // periodInfo.counts times, which stands in for the warps that were not simulated.
                int nMultiWarp = 1;
                if (periodInfo != null)
                {
                    if (curTime < periodInfo.startTime)
                    {
                        // Ends as the last idle cycle before the period starts.
                        if (ins[curTime].id < 0)
                            warmupTime = curTime;
                    }
                    else if (curTime < periodInfo.startTime + periodInfo.deltaTime)
                        nMultiWarp = periodInfo.counts;
                    else if (ins[curTime].id < 0 && cooldownTime == 0)
                        cooldownTime = time - curTime;
                }
                // When periodInfo is null, the later cooldown branch is never reached, and warmup
                // and cooldown stay 0.
                if (ins[curTime].id >= 0)
                {
                    totalInstructions += nMultiWarp;
                    var cmd = kernel[ins[curTime].id];
                    var dur = ins[curTime].duration;
                    var warpId = ins[curTime].warpId;
                    switch (cmd.action)
                    {
                        case Actions.ReadGlobal:
                            // Byte counts grow by a fixed per-thread amount times WarpSize for
                            // each weighted warp access; numAccesses counts only uncoalesced
                            // global accesses.
                            nReadBytes += 4 * nMultiWarp * @params.WarpSize;
                            numAccesses += nMultiWarp;
                            break;
                        case Actions.WriteGlobal:
                            nWriteBytes += 4 * nMultiWarp * @params.WarpSize;
                            numAccesses += nMultiWarp;
                            break;
                        case Actions.ReadShared:
                            nSharedReadBytes += 4 * nMultiWarp * @params.WarpSize;
                            break;
                        case Actions.WriteShared:
                            nSharedWriteBytes += 4 * nMultiWarp * @params.WarpSize;
                            break;
                        case Actions.ReadGlobalCoalesced:
                            nReadBytes += 4 * nMultiWarp * @params.WarpSize;
                            coalescedAccesses += nMultiWarp;
                            break;
                        case Actions.WriteGlobalCoalesced:
                            nWriteBytes += 4 * nMultiWarp * @params.WarpSize;
                            coalescedAccesses += nMultiWarp;
                            break;
                        case Actions.ReadTexture:
                            nTextureReadBytes += 4 * nMultiWarp * @params.WarpSize;
                            break;
                        case Actions.WriteTexture:
                            nTextureWriteBytes += 4 * nMultiWarp * @params.WarpSize;
                            break;
                        case Actions.FloatArithmetic:
                            nFlops += nMultiWarp;
                            break;
                        case Actions.IntArithmetic:
                            nintOps += nMultiWarp;
                            break;
                        case Actions.Barrier:
                            numBarriers += nMultiWarp;
                            totalBarrierTime += dur * nMultiWarp;
                            break;
                    }
                    // Difference array: +1 at dispatch and -1 at completion, which becomes the
                    // in-flight count after CalcCumsum. An instruction dispatched at cycle 3 with
                    // duration 4 shows as 1 during cycles 3 to 6. Instructions completing at or
                    // past the last cycle, and actions that map to Units.Count, are left out.
                    var unit = GetUnit(cmd);
                    if (curTime + dur < time && ((int) unit) < (int)Units.Count)
                    {
                        instCounts[(int) unit][curTime]++;
                        instCounts[(int) unit][curTime + dur] --;
                    }
                    
                    // A warp's span runs from its first dispatch to its latest completion, clamped
                    // to the last simulated cycle; a stored 0 is treated as not yet set.
                    if (minTime[warpId] == 0)
                        minTime[warpId] = curTime;                    
                    maxTime[warpId] = Math.Min(time - 1, curTime + dur);
                }

            }

            // Turns each unit's difference array into in-flight counts per cycle.
            for (int i = 0; i < instCounts.GetLength(0); i++)
                CalcCumsum(instCounts[i]);

            double efficiencyMemUnit, efficiencyTexUnit, efficiencyALU, efficiencyFPU;
            if (periodInfo == null)
            {
                efficiencyMemUnit = Utils_II.AverageOrDefault(instCounts[(int) Units.Memory]);
                efficiencyTexUnit = Utils_II.AverageOrDefault(instCounts[(int) Units.TextureMemory]);
                efficiencyALU = Utils_II.AverageOrDefault(instCounts[(int) Units.ALU]);
                efficiencyFPU = Utils_II.AverageOrDefault(instCounts[(int) Units.FPU]);
            }
            else
            {
                // With a period, only the periodic window is averaged, leaving out the warmup and
                // cooldown phases.
                efficiencyMemUnit = Utils_II.AverageOrDefault(instCounts[(int)Units.Memory].Skip(periodInfo.startTime).Take(periodInfo.deltaTime));
                efficiencyTexUnit = Utils_II.AverageOrDefault(instCounts[(int)Units.TextureMemory].Skip(periodInfo.startTime).Take(periodInfo.deltaTime));
                efficiencyALU = Utils_II.AverageOrDefault(instCounts[(int)Units.ALU].Skip(periodInfo.startTime).Take(periodInfo.deltaTime));
                efficiencyFPU = Utils_II.AverageOrDefault(instCounts[(int)Units.FPU].Skip(periodInfo.startTime).Take(periodInfo.deltaTime));
            }

            // Same difference-array technique over warp spans: after the prefix sum, each cycle
            // holds the number of live warps, and its maximum drives measuredOccupancy. The size
            // is at least 1 so a zero-cycle run still indexes cycle 0.
            var liveWarps = new int[Math.Max(1, time)];
            foreach (var warp in minTime)
                liveWarps[warp]++;
            foreach (var warp in maxTime)
                liveWarps[warp]--;
            CalcCumsum(liveWarps);
            double maxLiveWarps = liveWarps.Max();

            // Adds back the cycles of the periods that were skipped, deltaTime per repetition.
            int totalTime = time;
            if (periodInfo != null)
                totalTime += periodInfo.deltaTime*periodInfo.counts;
            double warpDuration = totalTime/(double)@params.ClockFrequency; // [s]
            
            int numWarpsPerBlock = numThreadsPerBlock/@params.WarpSize;
            int maxWarpsPerMP = @params.MaxThreadsPerSM/@params.WarpSize;

            // Theoretical rates assume each multiprocessor finishes one warp operation every
            // latency / units cycles, scaled by clock, WarpSize and NumMultiprocessors. Measured
            // rates scale the simulated multiprocessor's totals by maxBlocks and divide by
            // totalTime in seconds; 1e-9 matches the GB/sec and G-ops labels in PrintStatistics.
            // instructionThroughput is the percentage of cycles with a dispatch, e.g. 500 over
            // 1000 cycles gives 50. coalescedAccessRatio uses integer division, so 1 coalesced out
            // of 3 gives 33.
            stats = new PerformanceStatistics()
            {
                warpDurationSec = warpDuration,
                simulationTime = time,
                gridSize = gridSize,
                numThreadsPerBlock = numThreadsPerBlock,
                numRegisters = numRegisters,
                maxBlocks = maxBlocks,
                kernelLength = kernel.Length,
                maxWarps = maxWarps,
                numWarpsPerMP = numWarpsPerMP,

                warmupDurationCycles = warmupTime,
                cooldownDurationCycles = cooldownTime,

                numBarriers = numBarriers,
                barrierWaitTimeCycles = totalBarrierTime,

                theorBandWidth = 4.0e-9*@params.ClockFrequency*@params.WarpSize*
                          @params.NumMultiprocessors/((double) @params.ReadGlobalCoalescedLatency/(double) @params.MemUnits),
                measuredBandWidthRead = 1.0e-9*nReadBytes*maxBlocks/(totalTime/(double) @params.ClockFrequency),
                measuredBandWidthWrite = 1.0e-9*nWriteBytes*maxBlocks/(totalTime/(double) @params.ClockFrequency),


                measuredFLOPS = 1.0e-9*nFlops*maxBlocks/(totalTime/(double) @params.ClockFrequency),
                theorFLOPS = 1.0e-9*@params.ClockFrequency*@params.WarpSize*@params.NumMultiprocessors/
                          ((double) @params.FloatArithmeticLatency/(double) @params.FloatALUUnits),


                theorSharedBandwidth = 4.0e-9*@params.ClockFrequency*@params.WarpSize*@params.NumMultiprocessors/
                                       ((double)@params.ReadSharedLatency/(double) @params.SharedMemUnits),
                measuredSharedBandwidthRead = 1.0e-9 * nSharedReadBytes * maxBlocks / (totalTime / (double)@params.ClockFrequency),
                measuredSharedBandwidthWrite = 1.0e-9 * nSharedWriteBytes * maxBlocks / (totalTime / (double)@params.ClockFrequency),

                theorTextureBandwidth = 4.0e-9 * @params.ClockFrequency * @params.WarpSize * @params.NumMultiprocessors /
                                    ((double)@params.ReadTextureLatency / (double)@params.TextureUnits),
                measuredTextureBandwidthRead = 1.0e-9 * nTextureReadBytes * maxBlocks / (totalTime / (double)@params.ClockFrequency),
                measuredTextureBandwidthWrite = 1.0e-9 * nTextureWriteBytes * maxBlocks / (totalTime / (double)@params.ClockFrequency),

                measuredintOPS = 1.0e-9 * nintOps * maxBlocks / (totalTime / (double)@params.ClockFrequency),
                theorintOPS = 1.0e-9 * @params.ClockFrequency * @params.WarpSize * @params.NumMultiprocessors /
                          ((double)@params.IntegerArithmeticLatency / (double)@params.IntegerALUUnits),

                instructionThroughput = Math.Floor(totalInstructions*100.0/totalTime),

                coalescedAccessRatio = (coalescedAccesses*100/ Math.Max(1, numAccesses + coalescedAccesses)),

                aluUtilization = efficiencyALU*100.0/@params.IntegerALUUnits,
                fpuUtilization = efficiencyFPU*100.0/@params.FloatALUUnits, 
                memUnitUtilization = efficiencyMemUnit*100.0/@params.MemUnits,

                totalTimeMicrosec = 1.0e6 * timeMultiplier * totalTime / @params.ClockFrequency,
                totalTimeMicrosecEstimated1 = 1.0e6 * timeMultiplier * EstimateSingleWarpExecutionTime(kernel, @params, ExecutionTimePredictionMethods.WarpFreeIgnoringDependencies) * maxWarps /
                                              @params.ClockFrequency,
                totalTimeMicrosecEstimated2 =  1.0e6 * timeMultiplier * EstimateSingleWarpExecutionTime(kernel, @params, ExecutionTimePredictionMethods.WarpFreeIncludeDependencies) * maxWarps / @params.ClockFrequency,

                theorOccupancy = (numWarpsPerBlock * maxBlocks * 100.0 / maxWarpsPerMP),
                measuredOccupancy = (maxLiveWarps * 100.0 / maxWarpsPerMP)
            };

            // Measured bandwidth as a percentage of theoretical, read and write combined; these
            // need the initializer above to have run first.
            stats.globalBandwidthUtilization = (stats.measuredBandWidthRead + stats.measuredBandWidthWrite) * 100.0 / stats.theorBandWidth;
            stats.sharedBandwidthUtilization = (stats.measuredSharedBandwidthRead + stats.measuredSharedBandwidthWrite) * 100.0 / stats.theorSharedBandwidth;
            stats.textureBandwidthUtilization = (stats.measuredTextureBandwidthRead + stats.measuredTextureBandwidthWrite) * 100.0 / stats.theorTextureBandwidth;
        }

        /// <summary>
        /// Writes one labelled line per figure. Warmup and cooldown are converted from cycles to
        /// microseconds with ClockFrequency, and CPI divides total cycles by kernelLength ×
        /// maxWarps.
        /// </summary>
        public static void PrintStatistics(System.IO.TextWriter writer, ref PerformanceStatistics stats, GPUModelParams @params)
        {
            writer.WriteLine("Simulated time steps: {0}", stats.simulationTime);
            writer.WriteLine("Grid size: {0}, num threads/block: {1}", stats.gridSize, stats.numThreadsPerBlock);
            writer.WriteLine("Number of registers: {0}, max blocks/SM: {1}", stats.numRegisters, stats.maxBlocks);
            writer.WriteLine("Instruction throughput: {0:0.#}%", stats.instructionThroughput);
            writer.WriteLine();
            writer.WriteLine("Global read bandwidth: {0:0.###} GB/sec (theoretical {1:0.###} GB/sec)", stats.measuredBandWidthRead, stats.theorBandWidth);
            writer.WriteLine("Global write bandwidth: {0:0.###} GB/sec (theoretical {1:0.###} GB/sec)", stats.measuredBandWidthWrite, stats.theorBandWidth);
            writer.WriteLine("Global bandwidth utilization: {0:0.#}%", stats.globalBandwidthUtilization);
            writer.WriteLine("Global memory: Coalesced accesses ratio: {0:0.#}%", stats.coalescedAccessRatio);

            writer.WriteLine();
            writer.WriteLine("Shared read bandwidth: {0:0.###} GB/sec (theoretical {1:0.###} GB/sec)", stats.measuredSharedBandwidthRead, stats.theorSharedBandwidth);
            writer.WriteLine("Shared write bandwidth: {0:0.###} GB/sec (theoretical {1:0.###} GB/sec)", stats.measuredSharedBandwidthWrite, stats.theorSharedBandwidth);
            writer.WriteLine("Shared bandwidth utilization: {0:0.#}%", stats.sharedBandwidthUtilization);

            writer.WriteLine();
            writer.WriteLine("Texture read bandwidth: {0:0.###} GB/sec (theoretical {1:0.###} GB/sec)", stats.measuredTextureBandwidthRead, stats.theorTextureBandwidth);
            writer.WriteLine("Texture write bandwidth: {0:0.###} GB/sec (theoretical {1:0.###} GB/sec)", stats.measuredTextureBandwidthWrite, stats.theorTextureBandwidth);
            writer.WriteLine("Texture bandwidth utilization: {0:0.#}%", stats.textureBandwidthUtilization);

            writer.WriteLine();
            writer.WriteLine("FLOPS: {0:0.###} GFLOP/sec (theoretical {1:0.###} GFLOP/sec)", stats.measuredFLOPS, stats.theorFLOPS);
            writer.WriteLine("intOPS: {0:0.###} GOP/sec (theoretical {1:0.###} GOP/sec)", stats.measuredintOPS, stats.theorintOPS);

            writer.WriteLine("ALU utilization: {0:0.#}%, FPU utilization: {1:0.#}%, Mem unit utilization: {2:0.#}%",
                stats.aluUtilization, stats.fpuUtilization, stats.memUnitUtilization);
            // regime is the percentage of total time that is neither warmup nor cooldown.
            writer.WriteLine("Warmup time={0} µsec, cooldown time={1} µsec, regime={2:0.0}%", 1.0e6 * stats.warmupDurationCycles / @params.ClockFrequency, 1.0e6 * stats.cooldownDurationCycles / @params.ClockFrequency,
                100.0 - (stats.warmupDurationCycles + stats.cooldownDurationCycles) * 100 / stats.totalTime);
            // Barrier wait time is shown relative to numBarriers × BarrierLatency, so 100% means
            // barriers took no longer than their bare latency.
            writer.WriteLine("Barriers={0}, average wait time/latency={1:0.0}%, total barrier time={2:0.#} µsec", stats.numBarriers, stats.barrierWaitTimeCycles*100.0 / (stats.numBarriers * @params.BarrierLatency), 1.0e6 * stats.barrierWaitTimeCycles / ((double)stats.numThreadsPerBlock * (double)@params.ClockFrequency));
            writer.WriteLine("Average cycli/ins (CPI): {0:0.0}", (double)stats.totalTime/(stats.kernelLength*stats.maxWarps));

            writer.WriteLine("Occupancy: theoretical {0:0.0}%  actual {1:0.0}%", stats.theorOccupancy, stats.measuredOccupancy); 
            writer.WriteLine("Time={0} µsec (estimated={1} µsec {2} µsec)", stats.totalTimeMicrosec,
                             stats.totalTimeMicrosecEstimated1, stats.totalTimeMicrosecEstimated2);
        }

         /// <summary>
         /// In-place running sum: [1, 0, -1, 2] becomes [1, 1, 0, 2].
         /// </summary>
         static void CalcCumsum(int[] v)
        {
            int sum = 0;
            for (int i = 0; i < v.Length; i++)
                v[i] = (sum += v[i]);
        }

        /// <summary>
        /// Maps an instruction to its corresponding functional unit
        /// </summary>
        /// <param name="ins"></param>
        /// <returns></returns>
        static Units GetUnit(Instruction ins)
        {
            // Units.Count doubles as "no unit". Barrier, ReadRegister, Loop and IntFunction keep
            // it, and CalcStatistics skips them in its per-unit counts.
            var unit = Units.Count;
            switch (ins.action)
            {
                case Actions.ReadGlobal:
                case Actions.WriteGlobal:
                case Actions.ReadGlobalCoalesced:
                case Actions.WriteGlobalCoalesced:
                    unit = Units.Memory;
                    break;
                case Actions.FloatArithmetic:
                    unit = Units.FPU;
                    break;
                case Actions.ReadShared:
                case Actions.WriteShared:
                    unit = Units.SharedMemory;
                    break;
                case Actions.ReadTexture:
                case Actions.WriteTexture:
                    unit = Units.TextureMemory;
                    break;
                case Actions.IntArithmetic:
                    unit = Units.ALU;
                    break;
                case Actions.FloatFunction:
                    unit = Units.FloatFunction;
                    break;
            }
            return unit;
        }

        /// <summary>
        /// Cycles from dispatch to completion used by RunSimulation; any action not listed throws
        /// NotImplementedException.
        /// </summary>
        static int GetLatency(Instruction ins, GPUModelParams @params)
        {
            int latency;
            switch (ins.action)
            {
                case Actions.ReadGlobal:
                    latency = @params.ReadGlobalLatency;
                    break;
                case Actions.WriteGlobal:
                    latency = @params.WriteGlobalLatency;
                    break;
                case Actions.ReadGlobalCoalesced:
                    latency = @params.ReadGlobalCoalescedLatency;
                    break;
                case Actions.WriteGlobalCoalesced:
                    latency = @params.WriteGlobalCoalescedLatency;
                    break;
                case Actions.FloatArithmetic:
                    latency = @params.FloatArithmeticLatency;
                    break;
                case Actions.Barrier:
                    latency = @params.BarrierLatency;
                    break;
                case Actions.ReadShared:
                    latency = @params.ReadSharedLatency;
                    break;
                case Actions.WriteShared:
                    latency = @params.WriteSharedLatency;
                    break;
                case Actions.IntArithmetic:
                    latency = @params.IntegerArithmeticLatency;
                    break;
                case Actions.ReadRegister:
                    latency = @params.ReadRegisterLatency;
                    break;
                case Actions.ReadTexture:
                    latency = @params.ReadTextureLatency;
                    break;
                case Actions.WriteTexture:
                    latency = @params.WriteTextureLatency;
                    break;
                case Actions.IntFunction:
                    latency = @params.IntegerFunctionLatency;
                    break;
                case Actions.FloatFunction:
                    latency = @params.FloatFunctionLatency;
                    break;
                case Actions.Loop:
                    latency = @params.LoopLatency;
                    break;
                default:
                    throw new NotImplementedException();
            }
            // IssueCycles is added for every action, including Barrier and Loop.
            return latency + @params.IssueCycles;
        }

        /// <summary>
        /// Throughput-style cost per instruction: the latency divided by the number of units that
        /// can run it in parallel, plus IssueCycles spread over WarpSize. For example,
        /// FloatArithmeticLatency 24 over 8 FloatALUUnits, with IssueCycles 4 and WarpSize 32,
        /// gives 3 + 0.125 = 3.125. ReadRegister and Loop are not divided.
        /// </summary>
        static double GetExpectedLatency(Instruction ins, GPUModelParams @params)
        {
            double latency = 10000;
            switch (ins.action)
            {
                case Actions.ReadGlobal:
                    latency = (double) @params.ReadGlobalLatency/(double) @params.MemUnits;
                    break;
                case Actions.WriteGlobal:
                    latency = (double) @params.WriteGlobalLatency/(double) @params.MemUnits;
                    break;
                case Actions.ReadGlobalCoalesced:
                    latency = (double) @params.ReadGlobalCoalescedLatency/(double) @params.MemUnits;
                    break;
                case Actions.WriteGlobalCoalesced:
                    latency = (double) @params.WriteGlobalCoalescedLatency/(double) @params.MemUnits;
                    break;
                case Actions.FloatArithmetic:
                    latency = (double) @params.FloatArithmeticLatency/(double) @params.FloatALUUnits;
                    break;
                case Actions.Barrier:
                    // Barrier latency is divided by WarpSize rather than by a unit count.
                    latency = (double) @params.BarrierLatency/(double) @params.WarpSize;
                    break;
                case Actions.ReadShared:
                    latency = (double) @params.ReadSharedLatency/(double) @params.SharedMemUnits;
                    break;
                case Actions.WriteShared:
                    latency = (double) @params.WriteSharedLatency/(double) @params.SharedMemUnits;
                    break;
                case Actions.IntArithmetic:
                    latency = (double) @params.IntegerArithmeticLatency/(double) @params.IntegerALUUnits;
                    break;
                case Actions.ReadRegister:
                    latency = @params.ReadRegisterLatency;
                    break;
                case Actions.ReadTexture:
                    latency = (double) @params.ReadTextureLatency/(double) @params.TextureUnits;
                    break;
                case Actions.WriteTexture:
                    latency = (double) @params.WriteTextureLatency/(double) @params.TextureUnits;
                    break;
                case Actions.IntFunction:
                    latency = (double) @params.IntegerFunctionLatency/(double) @params.IntegerFunctionUnits;
                    break;
                case Actions.FloatFunction:
                    latency = (double) @params.FloatFunctionLatency/(double) @params.FloatFunctionUnits;
                    break;
                case Actions.Loop:
                    latency = @params.LoopLatency;
                    break;
                default:
                    throw new NotImplementedException();
            }
            return latency + 1.0*@params.IssueCycles / @params.WarpSize;
        }

        /// <summary>
        /// Analytic single-warp time used for totalTimeMicrosecEstimated1 and
        /// totalTimeMicrosecEstimated2. Both methods keep a per-unit time at which the unit's last
        /// instruction ends, so instructions on the same unit queue while different units overlap.
        /// Unit capacity comes from the same RegisterResource/UnregisterResource counters the
        /// simulation uses.
        /// </summary>
        static double EstimateSingleWarpExecutionTime(Instruction[] kernel, GPUModelParams @params, ExecutionTimePredictionMethods method)
        {
            double executionTime;
            switch (method)
            {
                case ExecutionTimePredictionMethods.WarpFreeIgnoringDependencies:
                    var state = new GPUSimulationState(@params);
                    var lastUseofResource = new double[(int) Units.Count];
                    var finish = new System.Collections.Generic.SortedList<double, Instruction>();
                    double lastTime = 0;
                    // Processes the kernel in order and ignores depIds. An instruction with a unit
                    // ends latency after that unit's previous end, while one without a unit ends
                    // latency after the previous instruction's end. The result is the end time of
                    // the last instruction processed.
                    for (int idx = 0; idx < kernel.Length; idx++)
                    {
                        var ins = kernel[idx];
                        double latency = GetExpectedLatency(ins, @params);
                        double endTime;

                        bool mustCheckAgain = false;
                        int resourceId;
                        bool canIssue = RegisterResource(state, ins, out resourceId);
                        if (canIssue)
                        {
                            if (resourceId >= 0)
                            {
                                // finish is keyed by end time, so completions are released in time
                                // order.
                                endTime = lastUseofResource[resourceId] + latency;
                                finish[endTime] = ins;
                                lastUseofResource[resourceId] = endTime;
                            }
                            else
                                endTime = lastTime + latency;
                        }
                        else if (resourceId >= 0)
                        {
                            // stall
                            endTime = lastUseofResource[resourceId];
                            // The unit is full: time jumps to the unit's last end, completions up
                            // to then are released, and the same idx is tried again.
                            mustCheckAgain = true;
                        }
                        else
                            endTime = lastTime + latency;

                        // remove all instructions that have been completed until now
                        while (finish.Count > 0)
                        {
                            // Releases units whose work ends before the current instruction does,
                            // or by the time a stalled instruction retries.
                            var startTime = finish.First().Key;
                            if (startTime < endTime || (mustCheckAgain && startTime == endTime))
                            {
                                UnregisterResource(state, finish[startTime]);
                                finish.Remove(startTime);
                            }
                            else
                                break;
                        }
                        lastTime = endTime;

                        // Steps idx back so the loop's increment retries the stalled instruction.
                        if (mustCheckAgain)
                            idx--;
                    }
                    executionTime = lastTime;
                    break;
                case ExecutionTimePredictionMethods.WarpFreeIncludeDependencies:
                    var state2 = new GPUSimulationState(@params);
                    var lastUseofResource2 = new double[(int) Units.Count];
                    var finish2 = new System.Collections.Generic.SortedList<double, Instruction>();
                    lastTime = 0;

                    // Every instruction is processed WarpSize times in a row: i / WarpSize selects
                    // the instruction, and the final time is divided by WarpSize.
                    var startTimes = new double[kernel.Length*@params.WarpSize];
                    var endTimes = new double[kernel.Length*@params.WarpSize];
                    for (int i = 0; i < kernel.Length * @params.WarpSize; i++)
                    {
                        var inst = kernel[i / @params.WarpSize];
                        double startTime;
                        // Starts no earlier than the latest endTimes entry among depIds; with no
                        // dependencies it starts at lastTime.
                        if (inst.depIds.Length > 0)
                            startTime = inst.depIds.Max(dep => endTimes[dep]);
                        else
                            startTime = lastTime;

                        double endTime;
                        bool mayStall;
                        do
                        {
                            mayStall = false;

                            // remove all instructions that have been completed until now
                            while (finish2.Count > 0)
                            {
                                var finishTime = finish2.First().Key;
                                // Releases units whose work ended by startTime. On a stall retry
                                // startTime has moved to the unit's last end, so completions up to
                                // that point are released before the next attempt.
                                if (finishTime <= startTime)
                                {
                                    UnregisterResource(state2, finish2[finishTime]);
                                    finish2.Remove(finishTime);
                                }
                                else
                                    break;
                            }

                            // issue new command
                            // check if the command can be issued !
                            double latency = GetExpectedLatency(inst, @params);
                            int resourceId;
                            bool canIssue = RegisterResource(state2, inst, out resourceId);
                            if (canIssue)
                            {
                                if (resourceId >= 0)
                                {
                                    // With a unit, the start waits for both the dependencies and
                                    // the unit's previous end.
                                    startTime = Math.Max(startTime, lastUseofResource2[resourceId]);
                                    endTime = startTime + latency;
                                    finish2[endTime] = inst;
                                    lastUseofResource2[resourceId] = endTime;
                                }
                                else
                                {
                                    startTime = Math.Max(startTime, lastTime);
                                    endTime = startTime + latency;
                                }
                            }
                            else if (resourceId >= 0)
                            {
                                // Unit full: start and end are moved past the unit's last end, and
                                // the loop repeats after releasing completions up to that start.
                                startTime = Math.Max(startTime, lastUseofResource2[resourceId]);
                                endTime = startTime + latency;
                                mayStall = true;
                            }
                            else
                            {
                                startTime = Math.Max(startTime, lastTime);
                                endTime = lastTime + latency;
                            }
                            // lastTime tracks the latest end seen so far, not the end of the
                            // instruction just processed.
                            lastTime = Math.Max(lastTime, endTime);
                        } while (mayStall);

                        // store estimated instruction times
                        startTimes[i] = startTime;
                        endTimes[i] = endTime;
                    }

                    executionTime = lastTime / @params.WarpSize;
                    break;
                default:
                    throw new NotSupportedException();
            }
            return executionTime;
        }

        /// <summary>
        /// Returns an estimated single-warp time, and in weights how many instructions of each
        /// action, indexed by its integer value, make up that estimate. When dependencies are
        /// ignored, the time is the plain sum of GetExpectedLatency over the kernel and weights
        /// counts every instruction. When they are included, instructions without depIds run back
        /// to back from 0, each dependent one starts at its latest dependency's end, and weights
        /// hold the action counts along the chain that ends last.
        /// </summary>
        public static double EstimateSingleWarpWeights(Instruction[] kernel, GPUModelParams @params, ExecutionTimePredictionMethods method, out int[] weights)
        {
            double executionTime = 0;
            weights = new int[15];
            switch (method)
            {
                case ExecutionTimePredictionMethods.WarpFreeIgnoringDependencies:
                    for (int i = 0; i < kernel.Length; i++)
                    {
                        var inst = kernel[i];
                        double latency = GetExpectedLatency(inst, @params);
                        executionTime += latency;
                        weights[(int)inst.action]++;
                    }
                    break;
                case ExecutionTimePredictionMethods.WarpFreeIncludeDependencies:
                    var W = new int[kernel.Length, 15];
                    var issueTime = new double[kernel.Length];
                    var endTime = new double[kernel.Length];

                    double lastTime = 0;
                    // First pass: dependency-free instructions are laid end to end from time 0.
                    // W[i] receives running totals over those instructions, so two leading
                    // ReadGlobal give W[1] a ReadGlobal count of 2.
                    for (int i = 0; i < kernel.Length; i++)
                    {
                        var inst = kernel[i];
                        double latency = GetExpectedLatency(inst, @params);
                        if (inst.depIds.Length == 0)
                        {
                            weights[(int)inst.action]++;
                            for (int e = 0; e < 15; e++)
                            {
                                // accumulate weights at instruction i
                                W[i, e] = weights[e];
                            }
                            issueTime[i] = lastTime;
                            endTime[i] = (lastTime += latency);

                        }
                    }

                    // Second pass in position order: a dependent instruction reads endTime of its
                    // dependencies, which must already be set, either by the first pass or as
                    // earlier dependent positions.
                    for (int i = 0; i < kernel.Length; i++)
                    {
                        var inst = kernel[i];
                        double latency = GetExpectedLatency(inst, @params);
                        if (inst.depIds.Length > 0)
                        {
                            issueTime[i] = inst.depIds.Select(dep => endTime[dep]).Max();
                            endTime[i] = issueTime[i] + latency;
                            // The first dependency whose end equals this start is the critical
                            // predecessor. Its counts are copied and this action added, so a
                            // FloatArithmetic on dependencies ending at 5 and 10 copies the row of
                            // the one ending at 10 and adds one FloatArithmetic.
                            var maxDep = Array.FindIndex(inst.depIds, dep => endTime[dep] == issueTime[i]);
                            for (int e = 0; e < 15; e++)
                                W[i, e] = W[inst.depIds[maxDep], e]; // copy maximum level dep
                            W[i, (int)inst.action]++; // increase this one
                        }
                    }

                    // The latest end is the estimate, and the first instruction reaching it
                    // supplies weights. When FindIndex finds none, weights keep the first-pass
                    // counts.
                    executionTime = endTime.MaxOrDefault();
                    var maxDepID = Array.FindIndex(endTime, t => t == executionTime); // choose first warp as pattern
                    var nInMaxPath = endTime.Count(t => t == executionTime);
                    if (maxDepID >= 0)
                    {
                        for (int i = 0; i < 15; i++)
                            weights[i] = W[maxDepID, i];
                    }

                    double checkExecTime = 0;
                    for (int i = 0; i < 15; i++)
                        checkExecTime += GetExpectedLatency(new Instruction() {action = (Actions)i}, @params) *
                                         weights[i];
                    break;
            }
            return executionTime;
        }

        /// <summary>
        /// Start timestamps kept on a stack so Tic/Toc pairs can nest; each Toc pairs with the most
        /// recent unmatched Tic. The stack is static, so every caller shares it.
        /// </summary>
        static System.Collections.Generic.Stack<long> ticks = new System.Collections.Generic.Stack<long>();
        public static void Tic()
        {
            ticks.Push(DateTime.UtcNow.Ticks);
        }

        public static void Toc(string operationName)
        {
            if (ticks.Count == 0)
                throw new System.InvalidOperationException("Tic Toc Tic Toc ... Toc ... Toc: Did you forget tic?");
            // DateTime ticks are 100-nanosecond units, so dividing the difference by 10000 gives
            // milliseconds.
            float time = ((DateTime.UtcNow.Ticks - ticks.Pop()))/10000f;
            Console.WriteLine("{0}: {1} ms",operationName, time);
        }

        /// <summary>
        /// Translates a function body into the flat Instruction list that RunSimulation replays.
        /// Each modelled operation is appended with an id equal to its list position, and its
        /// depIds name the instructions that produced its operands, found through valueInfo.
        /// Constant-bound for loops are unrolled by copying, while/repeat loops get only a Loop
        /// marker, and the KW_SYNCTHREADS keyword becomes a Barrier.
        /// </summary>
        public class KernelPerfGenerator
        {
            Compiler compiler;

            /// <summary>
            /// Maps an expression node to the id of the instruction that produced its value,
            /// compared through ReferenceExpressionTreeNodeEqualityComparer. It is cleared for each
            /// statement, so dependencies only link instructions created for the same statement.
            /// </summary>
            Dictionary<ExpressionTreeNode, ValueInfo> valueInfo = new Dictionary<ExpressionTreeNode, ValueInfo>(new ReferenceExpressionTreeNodeEqualityComparer());

            public KernelPerfGenerator(Compiler compiler)
            {
                this.compiler = compiler;
            }

            /// <summary>
            /// Ids of the arguments that already produced an instruction, with duplicates removed;
            /// arguments with no entry, such as constants, add nothing.
            /// </summary>
            int[] FindDependencies(ExpressionTreeNode[] args)
            {
                ValueInfo info;
                List<int> deps = new List<int>();
                foreach (var arg in args)
                {
                    if (valueInfo.TryGetValue(arg, out info))
                        deps.Add(info.id);
                }
                return deps.Distinct().ToArray();
            }

            /// <summary>
            /// Single-argument form that returns null when the node produced no instruction;
            /// callers turn that into -1.
            /// </summary>
            int? FindDependency(ExpressionTreeNode args)
            {
                ValueInfo info;
                if (valueInfo.TryGetValue(args, out info))
                    return info.id;
                return null;
            }

            /// <summary>
            /// The new id is the list count before adding, so it equals the instruction's position.
            /// A node that is added again points valueInfo at its newest instruction.
            /// </summary>
            int Add(List<Instruction> list, ExpressionTreeNode node, int[] deps, Actions action)
            {
                var id = list.Count;
                list.Add(new Instruction(id, deps, action));
                valueInfo[node] = new ValueInfo(id);
                return id;
            }

            /// <summary>
            /// Two-dependency form; callers pass -1 for an operand that produced no instruction.
            /// </summary>
            int Add(List<Instruction> list, ExpressionTreeNode node, int depId1, int depId2, Actions action)
            {

                var id = list.Count;
                list.Add(new Instruction(id, depId1, depId2, action));
                valueInfo[node] = new ValueInfo(id);
                return id;
            }

            struct ValueInfo
            {
                public int id;

                public ValueInfo(int id)
                {
                    this.id = id;
                }
            }

            /// <summary>
            /// Returns null when the count cannot be known at this point; the caller then treats
            /// the loop as one iteration.
            /// </summary>
            int? GetForLoopIterationCount(ForLoop forLoop)
            {
                var typelessComparer = new TypelessExpressionTreeNodeEqualityComparer();
                // An upper bound equal, ignoring types, to $datadims minus 1 is counted as a
                // single iteration.
                if (typelessComparer.Equals(forLoop.upperboundNode, ExpressionTreeNodeUtils.MakeVariableRef("$datadims").Subtract(ExpressionTreeNodeUtils.MakeConstant(1), null)))
                    return 1;

                int from, to;
                int step = 1;
                // A missing stepValue leaves step at 1, and a step of 0 gives null. From 0 to 9
                // gives (9 - 0 + 1) / 1 = 10 iterations; with step 2 it gives 11 / 2 = 5, namely
                // 0, 2, 4, 6 and 8.
                if (forLoop.lowerboundNode.IsConstantInt(out from) && forLoop.upperboundNode.IsConstantInt(out to) &&
                    forLoop.stepValue?.IsConstantInt(out step) != false && step != 0)
                    return (to - from + step)/step;
                return null;
            }

            void GenerateCodeForInstruction(List<Instruction> list, InstructionNode ins, InstructionNodes.Function function, List<int> cnt)
            {
                int[] deps;
                // Only the statement that opens a for loop triggers unrolling; the body's
                // statements are generated recursively right here. Afterwards the opening
                // statement still goes through the keyword and expression handling below.
                if (ins.ControlStructure?.Type == ControlStructureTypes.ForLoop && object.ReferenceEquals(ins, ins.ControlStructure.first))
                {
                    var forLoop = (ForLoop)ins.ControlStructure;

                    int noIterations = GetForLoopIterationCount(forLoop) ?? 1;
                    var begLoop = list.Count;
                    // A Loop marker without dependencies opens each copy of the loop body.
                    list.Add(new Instruction(list.Count, new int[0], Actions.Loop));

                    forLoop.Body.Range.ForEach(ins2 => GenerateCodeForInstruction(list, ins2, function, cnt));
                    var endLoop = list.Count;
                    // Appends entries begLoop to endLoop - 1, marker included, noIterations - 1
                    // more times. The appended entries keep the ids and depIds of the first
                    // iteration, so 3 iterations of a 4-entry block add 8 entries whose ids still
                    // name positions begLoop to begLoop + 3.
                    for (int i = 1; i < noIterations; i++) // copy commands from 2nd iteration up to the last
                    {
                        for (int j = begLoop; j < endLoop; j++)
                            list.Add(list[j]);
                    }
                }
                // handle loops
                else if (ins.ControlStructure?.Type == ControlStructureTypes.WhileLoop ||
                    ins.ControlStructure?.Type == ControlStructureTypes.RepeatLoop)
                {
                    // While and repeat loops get only the marker; their body is not repeated,
                    // whatever the trip count.
                    if (object.ReferenceEquals(ins, ins.ControlStructure.first))
                        list.Add(new Instruction(list.Count, new int[0], Actions.Loop));
                }
                
                switch (ins.Type)
                {
                    case InstructionTypes.II_KEYWORD:
                        var keyword = (InstructionNodes.Keyword) ins;
                        if (keyword.keyword == KeywordTypes.KW_SYNCTHREADS)
                            list.Add(new Instruction(list.Count, new int[0], Actions.Barrier));
                        break;
                }


                
                // Statements without an expression return here and add nothing to cnt.
                if (ins.Expr == null)
                    return;

                // Clearing here means an operand computed in an earlier statement is not found as
                // a dependency.
                valueInfo.Clear();          
                ins.Expr.UnconvertToRNF();

                // Nodes are visited in ParentFirst order. A node's dependencies are found only for
                // operands that already have a valueInfo entry when the node is reached.
                foreach (var node in ins.Expr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ParentFirst))
                {
                    switch (node.symbol.type)
                    {
                        // Handle variables
                        case SymbolTypes.Variable:
                            // A scalar read on the right-hand side of an assignment costs one
                            // register read without dependencies; writes to scalar variables emit
                            // nothing.
                            if (node.IsInAssignmentRHS() && Utils_II.IsScalar(node.TypeInfo))
                            {
                                // scalar variable read
                                Add(list, node, new int[0], Actions.ReadRegister);
                            }
                            break;
                        case SymbolTypes.ArrayIndexer:
                            // Indexed reads on the right-hand side that are not vector expressions
                            // are modelled by ArrayRead, with the indexer's children as the
                            // indices.
                            if (node.IsInAssignmentRHS() && !node.IsVectorExpr())
                            {
                                var varName = node.GetVariableName();
                                ArrayRead(function, list, varName, node, node.children);
                            }
                            break;
                            // Handle other nodes
                        case SymbolTypes.Operator:
                            
                            // Among assignments, only those whose target is an indexed array
                            // element emit an instruction here.
                            if (node.symbol.IsAssignmentOperator())
                            {
                                var left = node.children[0];
                                var right = node.children[1];
                                switch (left.symbol.type)
                                {
                                    case SymbolTypes.ArrayIndexer:
                                        var arrayName = left.GetVariableName();
                                        ArrayWrite(function, list, arrayName, node, left.children, right);
                                        break;
                                }
                            }
                            else if (node.symbol.IsOperator(OperatorTypes.OP_ADD) || node.symbol.IsOperator(OperatorTypes.OP_SUB) ||
                                node.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) || node.symbol.IsOperator(OperatorTypes.OP_DIVIDE))
                            {
                                // Integer-typed results go to the integer ALU, and all other
                                // results go to the float unit.
                                if ((node.TypeInfo.flags & QTypeInfo.Flags.Integer) == 0)
                                {
                                    deps = FindDependencies(node.children);
                                    Add(list, node, deps, Actions.FloatArithmetic);
                                }
                                else
                                {
                                    deps = FindDependencies(node.children);
                                    Add(list, node, deps, Actions.IntArithmetic);
                                }
                            }
                            break;
                        // Handle builtin functions
                        case SymbolTypes.Function:
                            // $putchk, $putsafe and $putunchk on a plain variable are array
                            // writes: the first child names the array, the last child is the
                            // stored value, and the children between them are the indices.
                            // Otherwise the node falls through to the checks that follow.
                            if (node.IsFunction("$putchk") || node.IsFunction("$putsafe") || node.IsFunction("$putunchk"))
                            {                                
                                if (node.children[0].IsVariableRef())
                                {
                                    ArrayWrite(function, list, node.children[0].GetVariableName(), node, node.children.Subarray(1, node.children.Length - 2), node.children.Last());
                                    break;
                                }
                            }
                            if (node.IsFunction("$getchk") || node.IsFunction("$getsafe") || node.IsFunction("$getunchk"))
                            {                                
                                if (node.children[0].IsVariableRef())
                                {
                                    // For the $get forms, every child after the first is an index.
                                    ArrayRead(function, list, node.children[0].GetVariableName(), node, node.children.Subarray(1, node.children.Length - 1));
                                    break;
                                }
                            }
                            // shared(...) or shared_zeros(...) assigned to a variable emits no
                            // instruction. It flags the variable as SharedMem, so that later
                            // accesses to it, when it is a matrix type, become shared reads and
                            // writes.
                            if (node.IsFunction("shared") || node.IsFunction("shared_zeros"))
                            {
                                if (node.parent != null)
                                {
                                    if (node.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                                    {
                                        if (node.parent.children[0].symbol.type == SymbolTypes.Variable
                                            || node.parent.children[0].symbol.type == SymbolTypes.Referencer)
                                        {
                                            var varName = node.parent.children[0].GetVariableName();
                                            function.localVariables[varName].flags |= Compiler.VariableInfo.Flags.SharedMem;
                                            break;
                                        }
                                    }                                    
                                }
                            }
                            // Looked up by name and argument count; an unknown function emits
                            // nothing.
                            var builtin = compiler.LookupBuiltinFunction(node.GetFunctionName(), node.children.Length);
                            if (builtin != null)
                            {
                                // size, numel and ndims are modelled as a register read without
                                // dependencies.
                                if (builtin.name == "size" || builtin.name == "numel" || builtin.name == "ndims")
                                {
                                    Add(list, node, new int[0], Actions.ReadRegister);
                                    break;
                                }
                                else if (builtin.name == "assert") 
                                {
                                    // do nothing with asserts
                                    break;
                                }
                                deps = FindDependencies(node.children);
                                // Builtins with an integer result and those whose arguments are all integral use
                                // the integer function unit.
                                if ((builtin.flags & BuiltInFunctionResultFlags.IntegerResult) > 0 || node.children.All(c => c.TypeInfo.flags.HasFlag(QTypeInfo.Flags.Integer)))
                                    Add(list, node, deps, Actions.IntFunction);
                                else
                                    Add(list, node, deps, Actions.FloatFunction);
                                break;
                            }
                            break;
                    }
                }
                // Records the running instruction count after each statement, including statements
                // generated recursively inside unrolled loops.
                cnt.Add(list.Count);
            }

            /// <summary>
            /// Generates instructions for every statement in the function body, in range order.
            /// </summary>
            public Instruction[] Generate(InstructionNodes.Function function, CodeBlock cb)
            {
                var list = new List<Instruction>();
                var cnt = new List<int>();

                try
                {
                    cb.PushRange(function.Body);
                    foreach (var ins in cb.Range)
                        GenerateCodeForInstruction(list, ins, function, cnt);
                }
                finally 
                {                    
                    // The range pushed onto cb is popped even when generation throws, so cb's
                    // range stack is left as it was found.
                    cb.PopRange();
                }

                return list.ToArray();
            }

            /// <summary>
            /// Emits integer instructions for address arithmetic and returns the id that the access
            /// should depend on, or -1 when nothing produced the index. A single index of fixed
            /// length n becomes a chain of n - 1 operations; for n = 3 that is two. With k indices,
            /// k - 1 operations fold each index into the running offset, so three indices give two.
            /// </summary>
            int ArrayIndexCalculation(List<Instruction> list, ExpressionTreeNode node, ExpressionTreeNode[] indices)
            {
                // For a single index with a fixed length, each operation depends on the previous
                // one, starting from the index's own producer or -1.
                if (indices.Length == 1 && indices[0].TypeInfo.typeLength.HasValue)
                {
                    var n = indices[0].TypeInfo.typeLength.Value;
                    int indexReg = FindDependency(indices[0]) ?? -1;
                    // pretend a calculation, we don't model constants in time !
                    for (int i = 0; i < n-1; i++)
                        indexReg = Add(list, node, indexReg, -1/*modeled as a register*/, Actions.IntArithmetic);

                    return indexReg;
                }

                // With a single index that has no fixed length, no instruction is emitted, and the
                // index's producer, or -1, is returned.
                int offset = FindDependency(indices[0]) ?? -1;
                for (int i = 1; i < indices.Length; i++)
                {                    
                    int indexReg = FindDependency(indices[i]) ?? -1;
                    offset = Add(list, node, offset, indexReg, Actions.IntArithmetic);
                }
                return offset;
            }
            
            /// <summary>
            /// A name not found among the function's locals yields a fresh VariableInfo of
            /// unspecified type, which is not stored.
            /// </summary>
            Compiler.VariableInfo GetLocalVariable(InstructionNodes.Function function, string varName)
            {
                Compiler.VariableInfo varInfo;
                if (function.localVariables.TryGetValue(varName, out varInfo))
                    return varInfo;
                var typeInfo = QTypeInfo.Unspecified;
                return new Compiler.VariableInfo(varName, typeInfo, (InstructionNode)null, (Compiler.Context)null);
            }

            /// <summary>
            /// Models one array store. Its dependencies are the instructions that produced the
            /// value and the node, plus the offset from ArrayIndexCalculation when there is one.
            /// </summary>
            void ArrayWrite(InstructionNodes.Function function, List<Instruction> list, string arrayName, ExpressionTreeNode node,
                             ExpressionTreeNode[] indices, ExpressionTreeNode rhs)
            {
                var varInfo = GetLocalVariable(function, arrayName);
                QTypeInfo typeInfo = varInfo.TypeInfo;
                bool sharedMem = varInfo.flags.HasFlag(Compiler.VariableInfo.Flags.SharedMem);
                bool notMatrix = !Utils_II.IsMatrixType(typeInfo);

                // Targets whose type has a fixed typeLength emit no store instruction.
                if (!typeInfo.typeLength.HasValue)
                {
                    int offset = ArrayIndexCalculation(list, node, indices);
                    int[] val = FindDependencies(new ExpressionTreeNode[] { rhs, node });
                    // A non-matrix type is always a coalesced global write. Only matrix types
                    // distinguish shared memory, via the SharedMem flag, from uncoalesced global
                    // memory.
                    Add(list, node, offset >= 0 ? Utils_II.Append(val, offset) : val,
                        notMatrix ? Actions.WriteGlobalCoalesced : (sharedMem ? Actions.WriteShared : Actions.WriteGlobal));
                }
            }


            /// <summary>
            /// Models one array load, choosing its action by the same rules as ArrayWrite.
            /// </summary>
            void ArrayRead(InstructionNodes.Function function, List<Instruction> list, string arrayName, ExpressionTreeNode node,
                            ExpressionTreeNode[] indices)
            {
                var varInfo = GetLocalVariable(function, arrayName);
                QTypeInfo typeInfo = varInfo.TypeInfo;
                int[] deps = FindDependencies(indices);
                bool sharedMem = varInfo.flags.HasFlag(Compiler.VariableInfo.Flags.SharedMem);
                bool notMatrix = !Utils_II.IsMatrixType(typeInfo);
                // Types without a fixed length load from memory and depend only on the computed
                // offset. Fixed-length types are modelled as a register read that depends on the
                // index producers.
                if (!typeInfo.typeLength.HasValue)
                {
                    int offset = ArrayIndexCalculation(list, node, indices);
                    Add(list, node, offset >= 0 ? new[] { offset } : new int[0],
                        notMatrix ? Actions.ReadGlobalCoalesced : (sharedMem ? Actions.ReadShared : Actions.ReadGlobal));
                }
                else
                {
                    Add(list, node, deps, Actions.ReadRegister);
                }
            }
        }
    }
}
