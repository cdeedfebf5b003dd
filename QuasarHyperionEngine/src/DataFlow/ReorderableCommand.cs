/*
 * Wraps one unit of work (a parallel-do, a serial-do or a delegate) together with the pinnable
 * objects it touches and their read/write modes. The constructors add a reference to each
 * argument, and to the lambda and its closure. They also snapshot the scheduler parameters and
 * profiler event current at creation, and build the dependency map. Launch issues the dependencies
 * to the global scheduling queue and may take its GPU from the result. It then runs the work under
 * the captured parameters, restores the previous ones, and disposes the command, which releases
 * the references taken at construction.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Quasar.HyperionEngine.DataFlow
{
    using Quasar.Computations;
    using Quasar.TypeSystem;
    using Quasar.HyperionEngine.Utility;
    using Quasar.Profiler;
    class ReorderableCommand : IDisposable
    {
        public enum CommandTypes
        {
            ParallelDo,
            SerialDo,
            Delegate
        }

        public CommandTypes commandType;
        public QValue[] args;
        public QLambdaExpression expr;
        public ComputationEngine engine;
        /// <summary>
        /// Each pinnable object the command touches, mapped to its access mode; for the lambda
        /// constructor, keys are compared by oid.
        /// </summary>
        public Dictionary<IPinnable, ReadWriteModes> dependencies;

        public bool isLaunched = false;
        /// <summary>
        /// GPU index used as the scheduler preference at launch; stays 0 unless set from the
        /// scheduler preference or by AssignGPU.
        /// </summary>
        public int gpuAssignment;
        public bool manualGpuAssignment = false;
        public double issueStartTime;
        public double issueEndTime;
        public int id;
        public int order = 0;
        public bool marked;
        public bool isDisposed = false;
        public int profilerHostEventId = 0;
        public SchedulingModes schedulingMode;


        protected Func<QValue> @delegate;

        public int[] Oids
        {
            // Oids of all dependency keys, in dictionary enumeration order.
            get { return this.dependencies.Keys.Select(k => k.GetOid()).ToArray(); }
        }

        /// <summary>
        /// Compares linked-list nodes by the id of the command they hold, so two nodes whose
        /// commands share an id count as equal.
        /// </summary>
        public class Comparer
            : EqualityComparer<LinkedListNode<ReorderableCommand>>
        {
            public Comparer() { }

            public override bool Equals(LinkedListNode<ReorderableCommand> x, LinkedListNode<ReorderableCommand> y)
            {
                return x.Value.id == y.Value.id;
            }

            public override int GetHashCode(LinkedListNode<ReorderableCommand> obj)
            {
                return obj.Value.id;
            }
        }

        public ReorderableCommand(
            ComputationEngine engine, 
            CommandTypes commandType,
            QLambdaExpression expr,
            QValue[] args
            )
        {
            this.engine = engine;
            this.expr = expr;
            this.args = args;
            this.commandType = commandType;

            // Each Addref here and below is balanced by a Release in Dispose, which Launch calls
            // in its finally block.
            for (int i = 0; i < args.Length; ++i)
                CoreLibrary.Addref(args[i]);

            this.SetupSchedulingParams();

            expr.Addref();

            if (expr.closure is IPinnable)
                ((IPinnable)expr.closure).Addref();

            this.dependencies = ExtractParallelDoDependencies(expr, args);

            if (this.engine.profiler != null)
                this.ProfilingAdjustments();
        }

        public ReorderableCommand(ComputationEngine engine, QValue[] args, ReadWriteModes[] rwModes, Func<QValue> @delegate)
        {
            this.engine = engine;
            this.@delegate = @delegate;
            this.commandType = CommandTypes.Delegate;
            this.args = args;

            for (int i = 0; i < args.Length; ++i)
                CoreLibrary.Addref(args[i]);

            this.SetupSchedulingParams();
            // Unlike the lambda constructor, this map uses default key equality. rwModes is
            // indexed in parallel with args, so it must be at least as long.
            this.dependencies = new Dictionary<IPinnable, ReadWriteModes>();
            for (int i = 0; i < args.Length; ++i)
            {
                var pinnableArg = args[i].value as IPinnable;
                // A non-pinnable argument, such as a scalar, has no dependency.
                if (pinnableArg != null)
                    this.dependencies[pinnableArg] = rwModes[i];
            }

            if (this.engine.profiler != null)
                this.ProfilingAdjustments();
        }

        private void SetupSchedulingParams()
        {
            SchedulingParams  param;
            // Captures the scheduler parameters current at creation, so the command keeps that
            // mode and GPU preference even if they change before it launches.
            this.engine.Scheduler.GetParameters(out param);
            this.schedulingMode = param.mode;
            if (param.gpuPreference != null)
            {
                // A non-null preference fixes the GPU; manualGpuAssignment then keeps Launch from
                // overriding it through AssignGPU.
                this.gpuAssignment = (int) param.gpuPreference;
                this.manualGpuAssignment = true;
            }
        }

        private void ProfilingAdjustments()
        {
            // Records the host event id now so that Launch can push it and attribute the execution
            // to the event current at creation; 0 when the profiler is not an IHyperionProfiler.
            this.profilerHostEventId = (this.engine.profiler as Quasar.Profiler.IHyperionProfiler)?.HostEventId ?? 0;
        }

        public QValue Launch(bool issueDependencies = true)
        {
            var retVal = QValue.Empty;


            this.isLaunched = true;

            // All dependency modes are OR'ed into one combined mode (Read and ReadWrite give
            // Read|ReadWrite). The returned GPU index is applied unless a GPU was set manually.
            if (issueDependencies && this.dependencies.Count > 0)
            {
                var gpu = this.engine.GlobalSchedulingQueue.IssueAllDependencies(this.dependencies.Keys,
                    this.dependencies.Values.Aggregate((x, y) => x | y));

                if (!this.manualGpuAssignment)
                    AssignGPU(gpu);
            }

            SchedulingParams param;
            // Saves the current scheduler parameters so the finally block can restore them after
            // the command has run under its own.
            this.engine.Scheduler.GetParameters(out param);

            this.engine.Scheduler.SetParameters(new SchedulingParams()
            {
                mode = this.schedulingMode,
                gpuPreference = this.gpuAssignment
            });

            var profiler = this.engine.profiler as Quasar.Profiler.IHyperionProfiler;
            profiler?.PushHostEventId(this.profilerHostEventId);

            try
            {
                switch (this.commandType)
                {
                    case CommandTypes.ParallelDo:
                        retVal = this.engine.AtomicParallelDo(this.args);
                        break;
                    case CommandTypes.SerialDo:
                        retVal = this.engine.AtomicSerialDo(this.args);
                        break;
                    case CommandTypes.Delegate:
                        retVal = @delegate();
                        break;
                }
            }
            finally
            {
                // Runs even when the work throws: it restores the saved parameters, releases the
                // references through Dispose, and pops the profiler event pushed above.
                this.engine.Scheduler.SetParameters(param);
                this.Dispose();
                profiler?.PopHostEventId();
            }

            return retVal;
        }

        /// <summary>
        /// Builds the map for a lambda command. The closure and its linked objects are read-only,
        /// args[0] is Read, and each following argument gets a mode from the matching input
        /// parameter's access modifiers. args must be non-empty, since args[0] is read
        /// unconditionally.
        /// </summary>
        private static Dictionary<IPinnable, ReadWriteModes> ExtractParallelDoDependencies(QLambdaExpression expr, QValue[] args)
        {
            var dependencies = new Dictionary<IPinnable, ReadWriteModes>(new PinnableComparer());
            var ad = expr.functionDescriptor;

            if (expr.closure != null)
            {
                var closure = (IPinnableObject)expr.closure;
                dependencies.Add(closure, ReadWriteModes.Read | ReadWriteModes.ReadOnly);
                foreach (var link in closure.EnumLinkedObjects())
                    dependencies[link] = ReadWriteModes.Read | ReadWriteModes.ReadOnly;
            }

            // The Read mode for args[0] replaces any mode the closure step gave the same object.
            var arg = args[0].value as IPinnableObject;
            if (arg != null)
                dependencies[arg] = ReadWriteModes.Read;

            // Pairs args[i + 1] with inArgs[i] and stops before the last element of args: with
            // four args, args[1] and args[2] are checked against inArgs[0] and inArgs[1].
            for (int i = 0; i < args.Length - 2; ++i)
            {
                var val = args[i + 1];
                var param = ad.inArgs[i];
                arg = val.value as IPinnableObject;
                if (arg != null)
                {
                    // Parameters outside global memory are read; 'ref parameters are read-write,
                    // others read-only. An earlier mode for the same object is merged in.
                    var mode = (((param.type.access_modifier & AccessModifiers.global) == 0) ? ReadWriteModes.Read : 0) |
                                (((param.type.access_modifier & AccessModifiers.@ref)     == 0) ? ReadWriteModes.ReadOnly : ReadWriteModes.ReadWrite);

                    ReadWriteModes currentMode;
                    if (dependencies.TryGetValue(arg, out currentMode))
                        mode |= currentMode;

                    dependencies[arg] = mode;
                    // Linked objects are set to Read|ReadOnly rather than merged with a mode they
                    // already have.
                    foreach (var link in arg.EnumLinkedObjects())
                        dependencies[link] = ReadWriteModes.Read | ReadWriteModes.ReadOnly;
                }
            }

            return dependencies;
        }

        /// <summary>
        /// Records the GPU and updates each dependency's scheduling mask. A mode without the Write
        /// flag ORs in the GPU's bit; a mode with it replaces the mask with that bit alone. For
        /// gpuIndex 2 the bit is 0b100, so a reader with mask 0b001 becomes 0b101 and a writer
        /// becomes 0b100.
        /// </summary>
        public void AssignGPU(int gpuIndex)
        {
            this.gpuAssignment = gpuIndex;

            foreach (var kvp in this.dependencies)
            {
                var pin = kvp.Key;
                var mode = kvp.Value;

                if ((mode & ReadWriteModes.Write) == 0)
                    pin.SchedulingMask |= ((uint) 1) << gpuIndex;
                else
                    pin.SchedulingMask = ((uint) 1) << gpuIndex;
            }
        }

        public void Dispose()
        {
            // Ensures the references are released only once, even if Dispose is called again after
            // Launch.
            if (this.isDisposed)
                return;
            this.isDisposed = true;

            foreach (var arg in this.args)
            {
                CoreLibrary.Release(arg);
            }

            // Delegate commands have no lambda, so only their arguments are released.
            if (this.expr != null)
            {
                this.expr.Release();

                if (this.expr.closure is IPinnable)
                    ((IPinnable)this.expr.closure).Release();
            }
        }

    }
}
