/*
 * Keeps allocation and scheduling hints set through RuntimeAPI calls and hands them to later
 * allocation and scheduling code. alloc and sched parse named string arguments into parameter
 * objects and push them onto separate stacks. GetAllocationParams and GetSchedulingParams pop the
 * newest entry or fall back to a shared default, so each hint is consumed by one later query.
 * transfer moves pinnable objects between system and device memory when the requested side lacks a
 * current copy, and GetAllocationFlags turns one popped allocation hint into AllocationFlags.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Quasar.Computations.CPU;
using Quasar.Computations.Runtime;

namespace Quasar.Computations.CUDA
{
    public class CuRuntimeAPI : RuntimeAPI
    {
        [Obfuscation(Exclude = true)]
        public enum Target
        {
            @default,
            cpu,
            gpu
        }

        public enum Types
        {
            auto,
            pinnedhostmem,
            texturemem,
            unifiedmem,
        }

        public enum SchedulingModes
        {
            cpu,
            gpu,
            fpga,
            dynamic,
            auto
        }

        public class AllocationParams
        {
            public Target target;
            public Types type;
        }

        public class SchedulingParams
        {
            public SchedulingModes mode;
            public int dimensionsThreshold;
            public int complexityThreshold;
        }

        readonly Stack<AllocationParams> allocationAttributes = new Stack<AllocationParams>();
        readonly Stack<SchedulingParams> schedulingAttributes = new Stack<SchedulingParams>();
        private CuEngine engine;

        readonly AllocationParams defaultAllocationParams = new AllocationParams();
        /// <summary>
        /// A fresh SchedulingParams has mode cpu, the first enum member, so the default instance
        /// sets auto explicitly.
        /// </summary>
        readonly SchedulingParams defaultSchedulingParams = new SchedulingParams() { mode=SchedulingModes.auto };
       
        public CuRuntimeAPI(CuEngine engine)
        {
            this.engine = engine;
        }

        #region RuntimeAPI members
        public override void alloc(params QValue[] args)
        {
            AllocationParams allocParams = new AllocationParams();

            // The first parsed value is the argument named mode, which selects the Target.
            QValue[] result = ParseArgs(args, "mode", "type");
            if (result[0].type == QValue.Types.QVT_STRING)
            {
                string targetStr = (string)result[0].value;
                switch (targetStr)
                {
                    case "default": allocParams.target = Target.@default; break;
                    case "cpu": allocParams.target = Target.cpu; break;
                    case "gpu": allocParams.target = Target.gpu; break;
                    // Other names go to Enum.Parse, which matches member names case-sensitively or
                    // numeric strings, and throws ArgumentException otherwise.
                    default: allocParams.target = (Target)Enum.Parse(typeof(Target), targetStr); break;
                }
            }
            if (result[1].type == QValue.Types.QVT_STRING)
            {
                string typeStr = (string)result[1].value;
                switch (typeStr)
                {
                    case "auto": allocParams.type = Types.auto; break;
                    case "pinnedhostmem":
                        // Pinned host memory is refused up front when the engine settings disable
                        // it.
                        if (!engine.settings.EnableCUDAPinnedHostMemory)
                            throw new ApplicationException("Pinned host memory allocation failed, because the runtime setting for pinned host memory is currently disabled! " +
                                "Set RUNTIME_CUDA_ENABLEPINNEDHOSTMEM in Quasar.Runtime.config.xml to true to enable pinned host memory.");
                        allocParams.type = Types.pinnedhostmem; 
                        break;
                    case "texturemem": allocParams.type = Types.texturemem; break;
                    case "unifiedmem": allocParams.type = Types.unifiedmem; break;
                    default: allocParams.type = (Types)Enum.Parse(typeof(Types), typeStr); break;
                }
            }

            // Pushed even when neither argument is a string, leaving target at default and type at
            // auto.
            allocationAttributes.Push(allocParams);
        }

        public override void transfer(params QValue[] args)
        {
            QValue[] result = ParseArgs(args, "vars");
            QValue[] result1 = ParseArgs(args, "target");
            
            // A non-string target leaves every object where it is, and target default moves
            // nothing either.
            if (result1[0].type == QValue.Types.QVT_STRING)
            {
                Target target = (Target)Enum.Parse(typeof(Target), ((string)result1[0].value));
                foreach (var item in result)
                {
                    IPinnableObject obj = item.value as IPinnableObject;
                    if (obj != null)
                    {
                        CuMemFlags tflags = obj.MemFlags;
                        if (target == Target.cpu)
                        { 
                            // Data goes to system memory when it is absent there or the device
                            // copy is newer; e.g. flags InDeviceMemory with DirtyInDevMem trigger
                            // a transfer.
                            if ((tflags&CuMemFlags.InSystemMemory)==0 || (tflags&CuMemFlags.DirtyInDevMem) != 0)
                                obj.TransferToSystemMemory(null);
                        }
                        else if (target == Target.gpu)
                        {
                            // The gpu case mirrors this, using the device flags and DirtyInSysMem.
                            if ((tflags & CuMemFlags.InDeviceMemory)==0 || (tflags & CuMemFlags.DirtyInSysMem) != 0)
                                obj.TransferToDeviceMemory(null, false);
                        }
                    }
                }
            }
        }

        public override void sched(params QValue[] args)
        {
            SchedulingParams schedParams = new SchedulingParams();

            QValue[] result = ParseArgs(args, "mode");
            if (result[0].type == QValue.Types.QVT_STRING)
            {
                // Unlike alloc, nothing is pushed when mode isn't a string, and both thresholds
                // stay at zero.
                schedParams.mode = (SchedulingModes)Enum.Parse(typeof(SchedulingModes), (string)result[0].value);
                schedulingAttributes.Push(schedParams);
            }
        }

        public override void remoting_support(params QValue[] args)
        {            
            base.remoting_support(args);
        }
        #endregion
        public AllocationParams GetAllocationParams()
        {
            // The default instance is shared, so any change a caller makes to it carries over to
            // all later defaults.
            if (allocationAttributes.Count == 0)
                return defaultAllocationParams;
            else
            {
                // Popping is last-in first-out: after alloc with gpu and then cpu, the first query
                // returns cpu and the next returns gpu.
                return allocationAttributes.Pop();
            }
        }

        public SchedulingParams GetSchedulingParams()
        {
            if (schedulingAttributes.Count == 0)
                return defaultSchedulingParams;
            else
            {               
                return schedulingAttributes.Pop();
            }
        }

        public AllocationFlags GetAllocationFlags()
        {
            AllocationFlags flags = AllocationFlags.None;
            // Each call consumes one pushed allocation hint.
            AllocationParams allocParams = GetAllocationParams();

            if (allocParams != null)
            {
                // Type auto adds no type flag and target default adds no force flag; pinnedhostmem
                // with gpu yields PinnedHostMem | ForceGPUTarget.
                if (allocParams.type == CuRuntimeAPI.Types.pinnedhostmem)
                    flags |= AllocationFlags.PinnedHostMem;
                else if (allocParams.type == CuRuntimeAPI.Types.texturemem)
                    flags |= AllocationFlags.TextureMem;
                else if (allocParams.type == CuRuntimeAPI.Types.unifiedmem)
                    flags |= AllocationFlags.UnifiedMem;

                if (allocParams.target == CuRuntimeAPI.Target.cpu)
                    flags |= AllocationFlags.ForceCPUTarget;
                else if (allocParams.target == CuRuntimeAPI.Target.gpu)
                    flags |= AllocationFlags.ForceGPUTarget;
            }

            return flags;
        }
        
        
    }
}
