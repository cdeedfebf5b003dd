#define HYPERION_LOG

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Quasar.Interpreter;
using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Computations.Math;
using Quasar.Compiler.Expressions;
using Quasar.Utils;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.LoadBalancer;
using Quasar.Computations.Runtime;
using Quasar.HyperionEngine.Interfaces;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.Gateways;
using Quasar.TypeSystem;
using Quasar.Profiler;
using Quasar.HyperionEngine.MemoryMgr;
using Quasar.HyperionEngine.MemoryResourceMgr;
using static Quasar.Computations.CoreUtils;
using Quasar.HyperionEngine.Devices.CUDA;
using Quasar.HyperionEngine.Devices;
using Quasar.HyperionEngine.Devices.Managed;
using Quasar.HyperionEngine.Devices.CPU;
using Quasar.HyperionEngine.Devices.OpenCL;

namespace Quasar.HyperionEngine
{
	public sealed partial class ComputationEngine : IComputationEngine, IComputationEngine_v2, IDisposable
	{
		public const int VECX_THRESHOLD = 512;
		private const string IndexOutOfRangeMessage = "Index was outside the bounds of the array";

		IComputationDevice[] devices;
		MatrixFactory matrixFactory;
		readonly Dictionary<string, ModuleInfo> modules = new Dictionary<string, ModuleInfo>();
		readonly IMemoryMgr[] memoryMgrs;
		private RuntimeSettings runtimeSettings;
		private EvaluationStack stack;
		private RuntimeReductionEngine rre;
		private RuntimeAPI runtimeAPI;
		readonly int[,] binary_op_lut;
		readonly Type fltType;
		readonly Type complexFltType;
		private ILoadBalancer kernelLoadBalancer;
		private ILoadBalancer fastLoadBalancer;
		private bool inFastMode;
		private DeviceMemoryPool cpuDevPool;
		private DeviceMemoryPool[] cudaDevPool;
		private DeviceMemoryPool[] clDevPool;
		private DeviceMemoryPool[] accDevPool;
		private DeviceMemoryPool managedDevPool;
		private DynKernelMemoryMgr dynKernelMemoryMgr;
		private FFTGateway fftGateway;
		private PlatformTargets platformTargets;
		private readonly GlobalSchedulingQueue globalSchedulingQueue;
		readonly TypeCache typeCache = new TypeCache();
		private readonly bool[] is_std_binary_operator = new bool[55];
		private bool allowKernelReordering = true;
		private SyncGridBlockDimensioning syncGridBlockDimensioning = new SyncGridBlockDimensioning();
		internal ProfilerBase profiler;
		private static int _logCount;
		private int _oidCount;
		private static LogMsg _logMsgFilter;
		private static string _logFileName;
		public static string logTarget;

		/// <summary>
		/// Get the <see cref="ComputationEngine"/> object which works with the current thread.
		/// </summary>
		public static ComputationEngine Current
		{
			get
			{
				return RuntimeSystem.GetThreadPoolObj<ComputationEngine>((int)RuntimeSystem.WifInfo.CURRENT_COMPUTATION_ENGINE);
			}
			internal set
			{
                RuntimeSystem.SetThreadPoolObj((int)RuntimeSystem.WifInfo.CURRENT_COMPUTATION_ENGINE, value);
			}
		}

        internal DeviceMemoryPool CpuDevPool { get { return cpuDevPool; } }
        internal DeviceMemoryPool CudaDevPool
        {
            get
            {
                switch (cudaDevPool.Length)
                {
                    case 0:
                        return null;
                    case 1:
                        return cudaDevPool[0];
                    default:
                        SchedulingParams schedParams;
                        kernelLoadBalancer.GetParameters(out schedParams);
                        if (schedParams.gpuPreference.HasValue && schedParams.gpuPreference.Value >= 0 && schedParams.gpuPreference.Value < accDevPool.Length && accDevPool[schedParams.gpuPreference.Value].PrimaryDevice is CuDevice)
                        {
                            return accDevPool[schedParams.gpuPreference.Value];
                        }
                        return cudaDevPool[0];
                }
            }
        }
        internal DeviceMemoryPool ClDevPool
        {
            get
            {
                switch (clDevPool.Length)
                {
                    case 0:
                        return null;
                    case 1:
                        return clDevPool[0];
                    default:
                        SchedulingParams schedParams;
                        kernelLoadBalancer.GetParameters(out schedParams);
                        if (schedParams.gpuPreference.HasValue && schedParams.gpuPreference.Value >= 0 && schedParams.gpuPreference.Value < accDevPool.Length && accDevPool[schedParams.gpuPreference.Value].PrimaryDevice is ClDevice)
                        {
                            return accDevPool[schedParams.gpuPreference.Value];
                        }
                        return clDevPool[0];
                }
            }
        }
        internal DeviceMemoryPool AcceleratorDevPool
        {
            get
            {
                switch (accDevPool.Length)
                {
                    case 0:
                        return null;
                    case 1:
                        return accDevPool[0];
                    default:
                        SchedulingParams schedParams;
                        kernelLoadBalancer.GetParameters(out schedParams);
                        if (schedParams.gpuPreference.HasValue && schedParams.gpuPreference.Value >= 0 && schedParams.gpuPreference.Value < accDevPool.Length)
                        {
                            return accDevPool[schedParams.gpuPreference.Value];
                        }
                        return accDevPool[0];
                }
            }
        }
        internal DeviceMemoryPool GetCudaDevPool(int index)
        {
            if (index < 0 || index >= cudaDevPool.Length)
            {
                return CudaDevPool;
            }
            else
            {
                return cudaDevPool[index];
            }
        }
        internal DeviceMemoryPool GetClDevPool(int index)
        {
            if (index < 0 || index >= clDevPool.Length)
            {
                return ClDevPool;
            }
            else
            {
                return clDevPool[index];
            }
        }
        internal DeviceMemoryPool GetAcceleratorDevPool(int index)
        {
            if (index < 0 || index >= accDevPool.Length)
            {
                return AcceleratorDevPool;
            }
            else
            {
                return accDevPool[index];
            }
        }

        internal GlobalSchedulingQueue GlobalSchedulingQueue
        {
            get { return globalSchedulingQueue; }
        }

        private void RRE_OnAddExternalFunction(string name, TypedMethodInfo methodInfo, ref QLambdaExpression lambda)
        {
            if (methodInfo.flags.HasFlag(TypedMethodFlags.SupportsReorderedScheduling))
            {
                QLambdaExpression oldLambda = lambda;

                var indicesPinnable = Enumerable.Range(0, methodInfo.inArgs.Length).Where(index => methodInfo.inArgs[index].type.typeSpec == QValue.Types.QVT_MATRIX || methodInfo.inArgs[index].type.typeSpec == QValue.Types.QVT_COMPLEXMATRIX).ToArray();
                var readWriteModes = indicesPinnable.Map(index => methodInfo.inArgs[index]).Map(arg => (ReadWriteModes)((((arg.type.access_modifier & AccessModifiers.@out) != 0) ? ReadWriteModes.None : ReadWriteModes.Read) | (((arg.type.access_modifier & AccessModifiers.@const) != 0) ? ReadWriteModes.None : ReadWriteModes.Write)));

                QLambdaDelegate lambdaDelegate = args =>
                    {
                        var cmwArgs = indicesPinnable.Map(index => args[index]);
                        foreach (var cmwarg in args) cmwarg.Retain();
                        globalSchedulingQueue.Add(new ReorderableCommand(this, cmwArgs, readWriteModes, () =>
                            {
                                stack.PushContext();
                                oldLambda.Invoke(args);
                                foreach (var cmwarg in args) cmwarg.Dispose();
                                stack.PopContextIgnoreReturn();
                                return QValue.Empty;
                            }));
                    };
                lambda = new QLambdaExpression(oldLambda.functionDescriptor, lambdaDelegate, oldLambda.closure);
            }
        }
        private bool RRE_OnFunctionReductionCallback(QFunctionKey function, QLambdaExpression lambda, QValue[] qv_args, BuiltinFunctionDescriptor anyBuiltinFunction)
        {
            if ((lambda.functionDescriptor.builtinFunction?.type & BuiltInFunctionFlags.HasSideEffects) > 0) return false;

            if (anyBuiltinFunction != null)
            {
                if ((anyBuiltinFunction.type & BuiltInFunctionFlags.Parallelizable) > 0 && (anyBuiltinFunction.type & BuiltInFunctionFlags.IsLinspaceFunction) == 0)
                {
                    return IsVecXResult(qv_args);
                }
                else if((anyBuiltinFunction.type & (BuiltInFunctionFlags.VectorizableResult | BuiltInFunctionFlags.IsLinspaceFunction)) > 0)
                {
                    return IsVecXResult(new[] { qv_args.Last() });
                }
                else if(function.name == "eye")
                {
                    return false;
                }
                else return IsVecXProcessingOperation(qv_args);
            }
            else return false;
        }

        private bool IsVecXResult(QValue[] qv_args)
        {
            if (qv_args.Length == 1 && qv_args[0].type == QValue.Types.QVT_MATRIX)
            {
                var varg = (HyMatrix)qv_args[0].value;
                return varg.Prod() <= VECX_THRESHOLD;
            }
            else
            {
                /// NOTE: This is the general case
                int prod = 1;
                for (int i = 0; i < qv_args.Length; i++)
                {
                    if (qv_args[i].type == QValue.Types.QVT_SCALAR)
                    {
                        prod *= qv_args[i].ToInt32();
                    }
                    else return false;
                }
                return prod <= VECX_THRESHOLD;
            }
        }
        private bool IsVecXProcessingOperation(QValue[] qv_args)
        {
            for (int i = 0; i < qv_args.Length; i++)
            {
                switch (qv_args[i].type)
                {
                    case QValue.Types.QVT_MATRIX:
                        HyMatrix hymtx = (HyMatrix)qv_args[i].value;
                        if (hymtx.numel > VECX_THRESHOLD || this.IsManagedTransferNeeded(hymtx)) return false;
                        break;
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        HyComplexMatrix hycmtx = (HyComplexMatrix)qv_args[i].value;
                        if (hycmtx.numel > VECX_THRESHOLD || this.IsManagedTransferNeeded(hycmtx)) return false;
                        break;
                }
            }
            return true;
        }
        
        internal IComputationDevice GetDeviceByAllocationFlags(AllocationFlags flags)
        {
            return this.devices[0];
        }

        /// <summary>
        /// Returns the list of underlying computation devices used by the ComputationEngine.
        /// </summary>
        public IComputationDevice[] Devices
        {
            get
            {
                return this.devices;
            }
        }
        internal IMemoryMgr[] MemoryMgrs
        {
            get
            {
                return this.memoryMgrs;
            }
        }
        internal ManagedMemoryMgr ManagedMemoryMgr
        {
            get
            {
                return (ManagedMemoryMgr)this.memoryMgrs[0];
            }
        }
        internal ManagedDevice ManagedDevice
        {
            get
            {
                return (ManagedDevice)this.devices[0];
            }
        }
        /// <summary>
        /// Gets a textual identifier of the current computation engine.
        /// </summary>
        /// <remarks>
        /// HyperionEngine supports multiple underlying computation devices. Therefore, a concatenation of the names of the computation
        /// devices is returned.
        /// </remarks>
        public string Name
        {
            get
            {
                StringBuilder sb = new StringBuilder(this.devices[1].Name);
                for (int i = 2; i < this.devices.Length; i++)
                {
                    sb.Append('+');
                    sb.Append(this.devices[i].Name);
                }
                return sb.ToString();
            }
        }

		/// <summary>
		/// Returns the evaluation stack of the ComputationEngine.
		/// </summary>
		public IEvaluationStack EvaluationStack
		{
			get { return stack; }
		}

		/// <summary>
		/// Returns the matrix factory of the ComputationEngine.
		/// </summary>
		public IMatrixFactory MatrixFactory
		{
			get { return matrixFactory; }
		}
        public TypeEnvironment TypeEnvironment { get { return runtimeSettings.TypeEnvironment; } }

        public Type FltType { get { return fltType; } }

        public Type ComplexFltType { get { return complexFltType; } }

		/// <summary>
		/// Creates a new ComputationEngine instance with the supplied settings.
		/// </summary>
		/// <param name="runtimeSettings">
		/// The runtime settings of the <see cref="ComputationEngine"/>.
		/// </param>
		/// <param name="_devices">
		/// The underlying computation devices to be used by the <see cref="ComputationEngine"/>.
		/// </param>
		public ComputationEngine(RuntimeSettings runtimeSettings, params IComputationDevice[] _devices)
		{
            this.devices = _devices.Prepend(new ManagedDevice()).ToArray();
            this.matrixFactory = new MatrixFactory(this);
            this.runtimeSettings = runtimeSettings;
            this.stack = new EvaluationStack(this);
            this.rre = new RuntimeReductionEngine(RRE_OnFunctionReductionCallback);
            this.runtimeAPI = new RuntimeControl(this);
            this.fltType = runtimeSettings.TypeEnvironment.NativeScalarType;
            this.complexFltType = runtimeSettings.TypeEnvironment.NativeComplexType;
            this.dynKernelMemoryMgr = new DynKernelMemoryMgr(devices, runtimeSettings.KernelDynamicMemory, runtimeSettings.KernelDynamicMemoryMaxBlocksize);

            runtimeSettings.TypeEnvironment.matrixType = typeof(HyMatrix);
            runtimeSettings.TypeEnvironment.complexMatrixType = typeof(HyComplexMatrix);

			ComputationEngine.Current = this;
			StartLogging(runtimeSettings.LogFile);

            is_std_binary_operator[(int)(OperatorCode.operator_add)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_subtract)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_mtimes)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_times)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_rdivide)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_compare_eq)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_compare_ne)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_compare_lt)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_compare_le)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_compare_gt)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_compare_ge)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_or)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_and)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_pow)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_mpow)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_mrdivide)] = true;
            is_std_binary_operator[(int)(OperatorCode.operator_index1)] = true; // apply-index

			// Construct operator_times lookup table
			this.binary_op_lut = new int[28, 28]; // number of qvalue types determines the table size
			this.binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = 1;
			this.binary_op_lut[(int)QValue.Types.QVT_MATRIX, (int)QValue.Types.QVT_SCALAR] = 2;
			this.binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_MATRIX] = 3;
			this.binary_op_lut[(int)QValue.Types.QVT_MATRIX, (int)QValue.Types.QVT_MATRIX] = 4;
			this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_COMPLEXSCALAR] = 5;
			this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXMATRIX, (int)QValue.Types.QVT_COMPLEXSCALAR] = 6;
			this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_COMPLEXMATRIX] = 7;
			this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXMATRIX, (int)QValue.Types.QVT_COMPLEXMATRIX] = 8;
			this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_SCALAR] = 9;
			this.binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_COMPLEXSCALAR] = 10;
			this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXMATRIX, (int)QValue.Types.QVT_SCALAR] = 11;
			this.binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_COMPLEXMATRIX] = 12;
			this.binary_op_lut[(int)QValue.Types.QVT_MATRIX, (int)QValue.Types.QVT_COMPLEXSCALAR] = 13;
			this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_MATRIX] = 14;
			this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXMATRIX, (int)QValue.Types.QVT_MATRIX] = 15;
			this.binary_op_lut[(int)QValue.Types.QVT_MATRIX, (int)QValue.Types.QVT_COMPLEXMATRIX] = 16;
			this.binary_op_lut[(int)QValue.Types.QVT_CELLMATRIX, (int)QValue.Types.QVT_CELLMATRIX] = 17;
			this.binary_op_lut[(int)QValue.Types.QVT_STRING, (int)QValue.Types.QVT_STRING] = 18;
			this.binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_CELLMATRIX] = 19;
			this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_CELLMATRIX] = 19;
			this.binary_op_lut[(int)QValue.Types.QVT_CELLMATRIX, (int)QValue.Types.QVT_SCALAR] = 20;
			this.binary_op_lut[(int)QValue.Types.QVT_CELLMATRIX, (int)QValue.Types.QVT_COMPLEXSCALAR] = 20;
			this.binary_op_lut[(int)QValue.Types.QVT_UNTYPEDOBJECT, (int)QValue.Types.QVT_UNTYPEDOBJECT] = 21;
            this.binary_op_lut[(int)QValue.Types.QVT_UNTYPEDOBJECT, (int)QValue.Types.QVT_TYPEDOBJECT] = 21;
            this.binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_TYPEDOBJECT] = 21;
            this.binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_UNTYPEDOBJECT] = 21;
            this.binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_TYPEDOBJECT] = 21;
			this.binary_op_lut[(int)QValue.Types.QVT_ENUMVALUE, (int)QValue.Types.QVT_ENUMVALUE] = 22;
			this.binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_TYPEDOBJECT] = 23;
			this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_TYPEDOBJECT] = 23;
            this.binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_TYPEDOBJECT] = 23;
            this.binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_TYPEDOBJECT] = 23;
            this.binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_SCALAR] = 24;
			this.binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_COMPLEXSCALAR] = 24;
            this.binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_SCALAR] = 24;
            this.binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_COMPLEXSCALAR] = 24;

            this.memoryMgrs = this.devices.SelectMany(device => device.GetMemoryManagers()).Distinct().ToArray();
            for (int i = 0; i < memoryMgrs.Length; i++)
            {
                this.memoryMgrs[i].Id = i;
            }
#if HYPERION_LOG
            if(_logMsgFilter != LogMsg.None)
            {
                for (int i = 0; i < memoryMgrs.Length; i++)
                {
                    Log(LogMsg.All, "Memory mgr {0}: {1}, {2}", i, memoryMgrs[i].PrimaryDevice.Name, memoryMgrs[i].Pool);
                }
            }
#endif
            this.managedDevPool = new DeviceMemoryPool(devices[0], MemoryPool.Managed, 0);
            var cpuDevice = this.devices.OfType<CpuDevice>().FirstOrDefault();
            cpuDevPool = cpuDevice != null ? GetDeviceMemoryPool(cpuDevice, MemoryPool.Device) : null;
            var cudaDevices = this.devices.OfType<CuDevice>().ToArray();
            cudaDevPool = cudaDevices.Length > 0 ? cudaDevices.Map(cudaDevice => GetDeviceMemoryPool(cudaDevice, MemoryPool.Device)) : new DeviceMemoryPool[0];
            var clDevices = this.devices.OfType<ClDevice>().ToArray();
            clDevPool = clDevices.Length > 0 ? clDevices.Map(clDevice => GetDeviceMemoryPool(clDevice, MemoryPool.Device)) : new DeviceMemoryPool[0];

			int deviceOrdinal = 0;
            for (int i = 0; i < devices.Length; i++)
            {
                devices[i].DeviceContext.Initialize(devices[i], this.dynKernelMemoryMgr, true, i, ref deviceOrdinal);
            }

			allowKernelReordering &= (cudaDevices.Length + clDevices.Length) > 0;
			if (allowKernelReordering)
			{
				this.globalSchedulingQueue = new GlobalSchedulingQueue(this);
			}

            if (_devices.Length == 1)
			{
                this.kernelLoadBalancer = new StaticKernelScheduler(this, this.devices.Last().Units.First());
			}
			else
			{
                this.kernelLoadBalancer = new SimpleLoadBalancer(this);
			}
            this.fastLoadBalancer = new StaticKernelScheduler(this, cpuDevice.Units.First());
            if (this.kernelLoadBalancer is SimpleLoadBalancer)
            {
                this.accDevPool = ((SimpleLoadBalancer)this.kernelLoadBalancer).gpuUnits.Map(accUnit => GetDeviceMemoryPool(accUnit.Device, MemoryPool.Device));
            }
            else this.accDevPool = new DeviceMemoryPool[0];

			CoreLibrary.RegisterFunctions(this, runtimeSettings.TypeEnvironment, true);
            
            platformTargets = PlatformTargets.None;
            foreach (var unit in this.devices.SelectMany(d => d.Units))
            {
                platformTargets |= unit.TargetPlatform;
            }

            RegisterBuiltinFunction("max_block_size", new function_varargs(max_block_size), 0);
            RegisterBuiltinFunction("opt_block_size", new function_varargs(opt_block_size), 0);
            RegisterBuiltinFunction("opt_block_cnt", new function_varargs(opt_block_cnt), 0);
            RegisterBuiltinFunction("parallel_do", new function_varargs(ParallelDo), BuiltInFunctionFlags.HasSideEffects | BuiltInFunctionFlags.HigherOrder);
            RegisterBuiltinFunction("serial_do", new function_varargs(SerialDo), BuiltInFunctionFlags.HasSideEffects | BuiltInFunctionFlags.HigherOrder);

            this.fftGateway = new FFTGateway(this, this.devices.Select(device => { PropertyVal<IFFTProvider> val = new PropertyVal<IFFTProvider>(); device.QueryProperty(DeviceProperties.SupportsFFTAccelerator, val); return val.val; }).Where(p => p != null).ToArray());

            rre.Remove(new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, "shuffledims")) { children = new[] { new ExpressionTreeNode((QValue)0), new ExpressionTreeNode((QValue)0) } });
            
            RegisterBuiltinFunction("fft1", new function_1arg(fft1), 0);
            RegisterBuiltinFunction("fft2", new function_1arg(fft2), 0);
            RegisterBuiltinFunction("fft3", new function_1arg(fft3), 0);
            RegisterBuiltinFunction("ifft1", new function_1arg(ifft1), 0);
            RegisterBuiltinFunction("ifft2", new function_1arg(ifft2), 0);
            RegisterBuiltinFunction("ifft3", new function_1arg(ifft3), 0);
            RegisterBuiltinFunction("irealfft1", new function_1arg(irealfft1), 0);
            RegisterBuiltinFunction("irealfft2", new function_1arg(irealfft2), 0);
            RegisterBuiltinFunction("irealfft3", new function_1arg(irealfft3), 0);

            RegisterBuiltinFunction("gpu_count", new function_varargs(gpu_count), 0);
            if (globalSchedulingQueue != null)
            {
                rre.OnAddExternalFunction += this.RRE_OnAddExternalFunction;
            }
		}
	}
}
