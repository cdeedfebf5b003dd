/*
 * Declares the state of a CUDA kernel code generator as fields and constants only, with no
 * methods, so no call order is set here. The fields include emission buffers, argument and
 * variable tables, feature flags for kernel capabilities, complexity weights and the name prefixes
 * and return-type strings used in generated code. Most collections are created per instance. The
 * statement list, argument lists and variable table start null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler.CodeFactory;

namespace Quasar.Compiler.Backends.CUDA
{
    /// <summary>
    /// A CUDA Kernel Code Generator
    /// </summary>
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        protected const int FLOATN_MAXSIZE = 64;

        /// <summary>
        /// Starts at zero for each new generator, so label numbering restarts per instance.
        /// </summary>
        protected int labelRefCounter = 0;

        /// <summary>
        /// Readonly only fixes the reference. The stack's contents can still be pushed and popped,
        /// and the field can never be null.
        /// </summary>
        readonly Stack<LoopInfo> loopStack = new Stack<LoopInfo>();

        protected const string CLOSUREVAR_NAME = "_clvar";

        protected TextWriter stdOut;
        protected FunctionWriter writer;
        protected MemoryStream outputStream;
        protected long outputStream_length;
        protected List<Statement> statements;
        protected List<Variable> inArgs;
        protected List<Variable> outArgs;
        /// <summary>
        /// Unlike referencedLabels and the other initialized dictionaries below, this table stays
        /// null until it is assigned.
        /// </summary>
        protected Dictionary<KRefId, Variable> variables;
        protected int var_counter;
        protected TextWriter fileWriter;
        protected CompiledProgram program;
        protected Dictionary<string, FunctionDescriptor> userFunctions;
        protected Dictionary<QFunctionKey, BuiltinFunctionDescriptor> builtinFunctions;
        protected Dictionary<int, int> referencedLabels = new Dictionary<int, int>();
        protected Dictionary<FunctionTypeInfo, string> userFunctionTypes = new Dictionary<FunctionTypeInfo, string>();
        protected Dictionary<string, QTypeInfo> userTypes = new Dictionary<string, QTypeInfo>();

        /// <summary>
        /// Static and readonly, so every instance shares one compiled pattern. It matches a dollar
        /// sign followed by one or more digits: in "a=$1+$12" it finds "$1" and "$12". It does not
        /// match a lone "$".
        /// </summary>
        protected static readonly Regex replacementRegex = new Regex("\\$\\d+");
        protected Variable constMemOffset = null;
        /// <summary>
        /// Public and mutable, so a caller can change the suffixes before generation. The class
        /// suffix starts empty, and the function suffix starts as "_inner".
        /// </summary>
        public string classSuffix = "";
        public string functionSuffix = "_inner";
        protected int localAddress = 0;
        protected LineNumberRange debugLineNumber;
        protected bool useSharedMem = false;
        protected bool useDynamicMem = false;
        protected bool useBlockSynchronization = false;
        protected bool useRegularGridSynchronization = false;
        protected bool useCTGridSynchronization = false;
        protected bool useCTMultiGridSynchronization = false;
        protected bool hasSharedZeros = false;
        protected bool useExceptionHandling = false;
        protected bool useDynamicParallelism = false;
        protected bool useCooperativeThreading = false;
        protected bool useTensorCore = false;
        internal bool useHostAPI = false;
        internal bool generateStandaloneBinary = false;
        internal bool generateLocalLibrary = false;
        internal bool supportsCrossModuleCalls = false;
        protected bool labelForLoops = false;

        /// <summary>
        /// The weights are ordinal. Synchronization (10) outweighs an indirect call (9), which
        /// outweighs a direct call or a backward jump (8). Fixed-sized matrices and ten statements
        /// both weigh 2.
        /// </summary>
        protected const int COMPLEXITY_BRANCHES = 1;
        protected const int COMPLEXITY_TEN_STATEMENTS = 2;
        protected const int COMPLEXITY_DYNAMIC_MEMORY = 3;
        protected const int COMPLEXITY_FIXED_SIZED_MATRICES = 2;
        protected const int COMPLEXITY_JUMP_BACK = 8;
        protected const int COMPLEXITY_DIRECT_CALL = 8;
        protected const int COMPLEXITY_INDIRECT_CALL = 9;
        protected const int COMPLEXITY_SYNCHRONIZATION = 10;


        protected Expression sharedMemOffset;
        protected CompilerSettings compilerSettings;

        protected bool streamClosed = false;
        protected bool emitParallelFor = false;
        protected bool printLineNumberInfo = false;
        protected bool enableHumanReadableCode = false;
        protected bool noPrimeFunction = false;
        protected bool numBlocksPowOfTwo = false;


        /// <summary>
        /// Starts at -1, below any nonnegative line number, so it can never equal a real line on
        /// the first comparison.
        /// </summary>
        protected int lastLineNumberPrinted = -1;

        protected CodeAttribute emitParallelForAttribute = null;
        protected TypeEnvironment typeEnvironment;
        protected FunctionTypes functionType;
        protected FunctionTypeInfo functionSignature;
        protected TypedObjectInfo closureVars;
        protected string functionName = null;
        protected string contextName = null;
        protected FunctionFlags functionFlags;
        protected int kernelDims;
        protected int functionComplexity = 0;
        
        protected KernelMemoryModels currentMemoryModel;
        protected PlatformTargets platformTarget;

        protected List<string> firstPrivateVariables = new List<string>();
        protected List<string> tempVariables = new List<string>();
        protected List<List<string>> allPrivateVariables = new List<List<string>>();

        protected bool generate16bitSurfWrites = false;
        protected bool backendSupportsDollarSign = true;
        /// <summary>
        /// Nullable, so null means no value is set for the bound. That is different from a value of
        /// zero.
        /// </summary>
        protected int? cudaKernelMaxThreadsPerBlock = null;
        protected int? cudaKernelMinBlocksPerSm = null;

        /// <summary>
        /// These prefixes are instance fields, not constants, so each generator can override them.
        /// The shared-memory and constant-memory names below are fixed constants.
        /// </summary>
        protected string LOCAL_VAR = "_ell_";
        protected string ARG_VAR = "_argl_";
        protected string FIELD_VAR = "_fl_";

        protected const string SHARED_MEM = "_L_shmem";
        protected const string CONST_MEM = "_constmem";
        /// <summary>
        /// Return-type prefixes for the CPU and CUDA variants; GPUCODE marks the CUDA version as
        /// device code. A CPU kernel is exported, since CpuEngine looks it up by its symbol name.
        /// </summary>
        internal string kernelReturnTypeCPU = "extern \"C\" EXPORT void";
        internal string kernelReturnTypeCUDA = "static GPUCODE void";
        /// <summary>
        /// A CPU device function is declared static, so it has internal linkage and is not
        /// exported, unlike the kernel variant above.
        /// </summary>
        internal string deviceReturnTypeCPU = "static void";
        /// <summary>
        /// Both CUDA return types, for kernels and for device functions, use the same string.
        /// </summary>
        internal string deviceReturnTypeCUDA = "static GPUCODE void";

        protected const bool UNALIGNED_SAFE = true;
    }
}
