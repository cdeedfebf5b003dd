using System;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.Computations.Runtime;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Runtime attributes of the Hyperion engine ({!alloc ...} and {!sched ...} in programs):
    /// allocation hints are queued and consumed one by one by the matrix factory, scheduling
    /// hints are handed to the engine's load balancer.
    /// </summary>
    public class RuntimeControl : RuntimeAPI
    {
        /// <summary>
        /// Where new matrices are placed.
        /// </summary>
        public enum Target
        {
            @default,
            cpu,
            gpu
        }

        public class AllocationParams
        {
            public Target target;
        }

        private readonly ComputationEngine engine;
        private readonly Stack<AllocationParams> allocationAttributes = new Stack<AllocationParams>();

        public RuntimeControl(ComputationEngine engine)
        {
            this.engine = engine;
        }

        #region RuntimeAPI members

        /// <summary>
        /// alloc(mode:="cpu"|"gpu"|"default"): places the next allocation.
        /// </summary>
        public override void alloc(params QValue[] args)
        {
            QValue[] result = ParseArgs(args, "mode");
            if (result[0].type == QValue.Types.QVT_STRING)
                allocationAttributes.Push(new AllocationParams { target = (Target)Enum.Parse(typeof(Target), (string)result[0].value) });
        }

        /// <summary>
        /// sched(mode:="auto"|"cpu"|"gpu", gpu:=index): sets the scheduling mode of kernels and
        /// optionally the preferred GPU.
        /// </summary>
        public override void sched(params QValue[] args)
        {
            QValue[] result = ParseArgs(args, "mode", "gpu");
            if (result[0].type != QValue.Types.QVT_STRING)
                return;
            var schedParams = new SchedulingParams { mode = (SchedulingModes)Enum.Parse(typeof(SchedulingModes), (string)result[0].value) };
            if (result[1].type == QValue.Types.QVT_SCALAR)
                schedParams.gpuPreference = Convert.ToInt32(result[1].value);
            engine.Scheduler.SetParameters(schedParams);
        }

        #endregion

        /// <summary>
        /// Pops the next allocation hint, so each hint applies to one allocation; null when no
        /// hint is queued.
        /// </summary>
        public AllocationParams GetAllocationParams()
        {
            return allocationAttributes.Count == 0 ? null : allocationAttributes.Pop();
        }
    }
}
