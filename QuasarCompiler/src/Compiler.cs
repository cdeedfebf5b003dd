using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.FunctionTransforms;
using Quasar.Compiler.Frontends.Cpp;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.KernelTransforms;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Interpreter;
using Quasar.TypeSystem;
using QValue = Quasar.Computations.QValue;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        Frontends.Cpp.TypeParser cppTypeParser;
        int closureCount = 0;

        /// <summary>
        /// The alphabet used when generating names. The last three characters repeat digits that
        /// are already in it, so those digits are slightly more likely to be picked.
        /// </summary>
        private const string characters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ012345678900";
        private readonly HashSet<string> generatedNames = new HashSet<string>();

        #region Transform logging
        KernelTransformBase KernelTransformRoot = null;
        ITransformLogger transformLogger = null;
        #endregion

        private Stack<InstructionNodes.Function> loggingStack = new Stack<InstructionNodes.Function>();
        private readonly ContextStack contexts = new ContextStack();
        private readonly EvaluationStack stack = new EvaluationStack();

        List<FunctionTransformBase> functionTransforms_PhaseII = null;
        List<FunctionTransformBase> functionTransforms_PhaseIII = null;
        CompilationPhases compilationPhase;
        bool[] streamTransformsApplied;

        /// <summary>
        /// Indexed by (int)StdInstructionCode. The array size, OperatorTypes.OP_COUNT, must stay larger than the
        /// largest code that is set in the constructor.
        /// </summary>
        bool[] is_std_binary_operator = new bool[(int)OperatorTypes.OP_COUNT];
        readonly QValue.Types[,] infer_std_binary_byte = new QValue.Types[28, 28];

        private Dictionary<InstructionNode, LoopMarker> markers = new Dictionary<InstructionNode, LoopMarker>();

        /// <summary>
        /// This dictionary keeps track of all lambda expressions defined in the code (used for lambda expression inlining).
        /// </summary>
        /// <value>The lambda function descriptors.</value>
        private Dictionary<Symbol, FunctionDescriptor> lambdaFunctionDescriptors = new Dictionary<Symbol, FunctionDescriptor>();



        internal Dictionary<object, FunctionOverloadInformation> overloadData = new Dictionary<object, FunctionOverloadInformation>();
        List<UnsureFunctionCallInformation> unsureFunctionCalls = new List<UnsureFunctionCallInformation>();
        Stack<int> unsureFunctionCallStack = new Stack<int>();

        public const string OPTPIPELINE_INITNAME = "<init>";

        public List<CompilerMessage> messages = new List<CompilerMessage>();
        Stack<OnShowInformationCallback> showInformationCallbacks = new Stack<OnShowInformationCallback>();
        internal Dictionary<string, InstructionList> moduleInstructions = new Dictionary<string, InstructionList>();

        private readonly Dictionary<QFunctionKey, BuiltinFunctionTypeInferenceDelegate> _builtinFunctionTypeInfCache
            = new Dictionary<QFunctionKey, BuiltinFunctionTypeInferenceDelegate>();

        #region Delegates

        /// <summary>
        /// Gets invoked when the current compilation stage changes.
        /// </summary>
        public event CompilationStageChangedDelegate CompilationStageChanged;

        /// <summary>
        /// Gets invoked when the individual compilation stages make progress (e.g. number of optimizations per second)
        /// </summary>
        public event CompilationProgressChangedDelegate CompilationProgressChanged;

        #endregion

#if QUASAR_REPEATED_DECLARATION
        public struct LoopMarker
        {
            public InstructionNode node;
            public InstructionList lastExpressionInitializationNode;

            public VariableInfo condition_dispatch;
            public VariableInfo loopcounter;
            public VariableInfo controlscope;
            public VariableInfo begin_node;

        }
#endif

        Context globalContext = null;
        bool isStubFile = false;
        BackEndTaskQueue backEndTaskQueue;

        public BasicBlock globalBasicBlock = null;

        readonly bool isContextstackOwner = false;

        CoreMetaFunctions coreMetaFunctions;

        private const bool enableTypeReconstruction = true;
        int anonymousObjectCounter;

        /// <summary>
        ///  Creates a compiler with a new global context and its own back-end task queue.
        /// </summary>
        /// <param name="nsettings"></param>
        /// <param name="stdOut"></param>
        public Compiler(CompilerSettings nsettings, TextWriter stdOut)
            : this(nsettings, (Context)null, stdOut, new BackEndTaskQueue(nsettings.EnableParallelBackendCompilation))
        {
            // The queue built by the chained constructor can still be null, so the progress
            // handler is only attached when a queue exists.
            if (backEndTaskQueue != null)
            {
                // Holds the compiler through a weak reference so the queue's progress handler does
                // not keep this compiler alive; once it has been collected, progress events are
                // dropped.
                var compilerRef = new WeakReference<Compiler>(this);
                backEndTaskQueue.OnProgress += (numTasksCompleted, numTotalTasks) => {
                    Compiler tmpCompiler;
                    if (compilerRef.TryGetTarget(out tmpCompiler))
                    {
                        // Progress is always reported under the BackendCompilation phase, with the
                        // completed and total task counts exactly as the queue supplied them.
                        tmpCompiler.CompilationProgressChanged?.Invoke(this, CompilationPhases.BackendCompilation, numTasksCompleted, numTotalTasks);
                    }
                };
            }
        }

        public Compiler(CompilerSettings nsettings, Context globalContext, TextWriter nstdOut, BackEndTaskQueue nbackEndTaskQueue)
        {
            this.settings = nsettings;
            this.backEndTaskQueue = nbackEndTaskQueue;
            this.stdOut = nstdOut;
            this.stack.contexts = contexts;
            isContextstackOwner = true;

            // The global context is only created and filled when none is passed in; a caller that
            // supplies one keeps its bindings and does not get nullptr or ":" added here.
            if (globalContext == null)
            {
                globalContext = new Context(this, new FunctionDescriptor() { name = GLOBAL_CONTEXT_NAME });
                contexts.Push(globalContext);
                // The global context is pushed before it is initialized and before nullptr and ":"
                // are bound to it, so the context stack is never empty while those steps run.
                DirectInterpreter.InitializeGlobalContext(globalContext, settings.typeEnvironment, (IComputationEngine)null);
                globalContext["nullptr"] = new VariableInfo("nullptr", new QValue(QValue.Types.QVT_UNTYPEDOBJECT,
                        (new TypedObjectInfo()).GetInstanceType()), null, globalContext);
                globalContext[":"] = new VariableInfo(":", ValueFromTypeInfo(new Quasar.TypeSystem.SliceTypeInfo()), null, globalContext);

                this.program.isTopLevel = true;
            }

            this.globalContext = globalContext;

            this.autoKernelGeneration = nsettings.AutoKernelGeneration;
            this.autoForLoopParallelization = nsettings.AutoForLoopParallelization;
            this.autoWhileRepeatLoopSerialization = nsettings.AutoWhileRepeatLoopSerialization;
            this.autoInlining = nsettings.LambdaExpressionInlining != LambdaExpressionInlining.Never;
            this.enableReductions = nsettings.PerformReductions;
            this.showReductions = nsettings.DisplayExpressionOptimizations;
            this.showReductionsForImportedModules = nsettings.DisplayExpressionOptimizationsInImportedModules;
            this.reductionSafetyLevel = nsettings.ReductionSafetyLevel;
            this.performOutOfBoundsChecks = nsettings.PerformOutOfBoundChecks;


            // A second context with the global name is pushed above the global one, so
            // LocalContext refers to this frame and not to the shared global context.
            this.contexts.Push(new Context(this, new FunctionDescriptor
            {
                name = GLOBAL_CONTEXT_NAME,
                functionType = TypeSystem.FunctionTypes.HostFunction
            }));
            // Gives the fresh local context a no-op current instruction, so code that reads
            // currentInstruction before any real instruction is compiled finds a non-null node.
            this.LocalContext.currentInstruction = InstructionNodes.CreateNop(LineNumberRange.Empty);

            // Logging is off when it is suppressed or when verbosity is None; in either case the
            // dummy logger is used, so transformLogger is never null.
            if (nsettings.SuppressTransformLogging || settings.TransformLogVerbosityLevel == TransformLogVerbosityLevel.None)
            {
                this.transformLogger = new Interactivity.DummyTransformLogger();
            }
            else
            {
                this.transformLogger = new Interactivity.TransformLogger();
            }

            // Kernel function generators are set up before the transforms, and both run after the
            // settings fields above are copied.
            SetupKernelFunctionGenerators();
            SetupTransforms();

            // Every operator listed here must have an instruction code below 55, the length of
            // is_std_binary_operator, or this assignment throws IndexOutOfRangeException.
            is_std_binary_operator[(int)StdInstructionCode.Add] = true;
            is_std_binary_operator[(int)StdInstructionCode.Subtract] = true;
            is_std_binary_operator[(int)StdInstructionCode.Multiply] = true;
            is_std_binary_operator[(int)StdInstructionCode.Divide] = true;
            is_std_binary_operator[(int)StdInstructionCode.Power] = true;
            is_std_binary_operator[(int)StdInstructionCode.Equal] = true;
            is_std_binary_operator[(int)StdInstructionCode.LessThan] = true;
            is_std_binary_operator[(int)StdInstructionCode.GreaterThan] = true;
            is_std_binary_operator[(int)StdInstructionCode.NotEqual] = true;
            is_std_binary_operator[(int)StdInstructionCode.LessThanOrEqual] = true;
            is_std_binary_operator[(int)StdInstructionCode.GreaterThanOrEqual] = true;
            is_std_binary_operator[(int)StdInstructionCode.Modulo] = true;
            is_std_binary_operator[(int)StdInstructionCode.And] = true;
            is_std_binary_operator[(int)StdInstructionCode.Or] = true;
            is_std_binary_operator[(int)StdInstructionCode.BitAnd] = true;
            is_std_binary_operator[(int)StdInstructionCode.BitOr] = true;
            is_std_binary_operator[(int)StdInstructionCode.BitShiftLeft] = true;
            is_std_binary_operator[(int)StdInstructionCode.BitShiftRight] = true;
            is_std_binary_operator[(int)StdInstructionCode.BitXOr] = true;
            is_std_binary_operator[(int)StdInstructionCode.BitUnsignedShiftRight] = true;

            // Result types for binary operators, indexed as [left type, right type]. Both operands
            // must be below 28, the table size. A pair that is never set keeps
            // default(QValue.Types), the enum member whose value is zero.
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            // When signed and unsigned operands of equal width are mixed, the result is unsigned.
            // For example, Uint8 with Int8 gives Uint8, and Int16 with Uint16 gives Uint16.
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;

            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;

            // When widths differ, the result takes the wider width and is unsigned if either
            // operand is unsigned. For example, Int8 with Int16 gives Int16, and Int8 with Uint16
            // gives Uint16.
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;

            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;

            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;

            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;

            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;

            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;

            // Mixing Bool and String gives Int8 here. The String/String entry set here is
            // overwritten by the later String/String row.
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_STRING] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_STRING, (int)QValue.Types.QVT_STRING] = QValue.Types.QVT_SCALAR;
            infer_std_binary_byte[(int)QValue.Types.QVT_STRING, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;

            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_SCALAR;

            // A pair that includes Object gives Object. Only the pairs with Int8 and with Object
            // itself are filled; every other type paired with Object keeps the default value.
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_UNTYPEDOBJECT] = QValue.Types.QVT_UNTYPEDOBJECT;
            infer_std_binary_byte[(int)QValue.Types.QVT_UNTYPEDOBJECT, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_UNTYPEDOBJECT;
            infer_std_binary_byte[(int)QValue.Types.QVT_UNTYPEDOBJECT, (int)QValue.Types.QVT_UNTYPEDOBJECT] = QValue.Types.QVT_UNTYPEDOBJECT;

            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_STRING] = QValue.Types.QVT_STRING;
            infer_std_binary_byte[(int)QValue.Types.QVT_STRING, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_STRING;
            // This assignment replaces the Int8 set earlier for String/String, so two strings give
            // String.
            infer_std_binary_byte[(int)QValue.Types.QVT_STRING, (int)QValue.Types.QVT_STRING] = QValue.Types.QVT_STRING;

            // A matrix with a matrix or a scalar gives a matrix (shapes are checked by
            // TypeInferenceForStdBinaryOperation).
            infer_std_binary_byte[(int)QValue.Types.QVT_MATRIX, (int)QValue.Types.QVT_MATRIX] = QValue.Types.QVT_MATRIX;
            infer_std_binary_byte[(int)QValue.Types.QVT_MATRIX, (int)QValue.Types.QVT_SCALAR] = QValue.Types.QVT_MATRIX;
            infer_std_binary_byte[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_MATRIX] = QValue.Types.QVT_MATRIX;
        }

        public Compiler(CompilerSettings settings, CompiledProgram.Pool pool, TextWriter stdOut)
            : this(settings, stdOut)
        {
            // A null pool leaves the default pool and the type cache unchanged.
            if (pool != null)
            {
                this.program.pool = pool;
                this.contexts.typeCache = pool.typeCache;
            }
        }

        public Compiler(CompilerSettings settings, CompiledProgram.Pool pool, CompiledProgram program, TextWriter stdOut, BackEndTaskQueue backEndTaskQueue)
            : this(settings, stdOut)

        {
            // The compiled state of the given program is copied into this compiler's own program
            // field by field. Each assignment copies a reference, so the collections are shared,
            // not duplicated.
            this.program.module_name = program.module_name;
            this.program.anonymousTypes = program.anonymousTypes;
            this.program.code_lines = program.code_lines;
            this.program.SetDependencies(program.Dependencies);
            this.program.importedDllLibraries = program.importedDllLibraries;
            this.program.instructions = program.instructions;
            this.program.instructionTypeInfo = program.instructionTypeInfo;
            this.program.kernelFunctions = program.kernelFunctions;
            this.program.line_count = program.line_count;
            this.program.module_path = program.module_path;
            this.program.nonOptimizedInstructionTypeInfo = program.nonOptimizedInstructionTypeInfo;
            this.program.pool = program.pool;
            this.program.reductions = program.reductions;
            this.program.source_filename = program.source_filename;
            this.program.symbolDefinitions = program.symbolDefinitions;
            this.program.timestamp_compiled = program.timestamp_compiled;
            this.program.compilation_successful = program.compilation_successful;
            this.program.isTopLevel = program.isTopLevel;
            this.program.attributes = program.attributes;
            // This resets the ownership flag that the chained constructor set to true.
            this.isContextstackOwner = false;
            // This overwrites the queue made by the chained constructor. The progress handler
            // stays attached to that earlier queue, not to this one.
            this.backEndTaskQueue = backEndTaskQueue;

            if (pool != null)
            {
                this.contexts.typeCache = pool.typeCache;
            }
        }

        private Compiler(CompiledProgram.Pool pool, CompilerSettings settings, ContextStack contextStack, Context globalContext, TextWriter stdOut, BackEndTaskQueue backEndTaskQueue,
            ExpressionOptimizer expOpt, CoreMetaFunctions coreMetaFunctions, Dictionary<Symbol, FunctionDescriptor> lambdaFunctionDescriptors,
            CustomFileLoaderDelegate customFileLoader, List<CompilerMessage> messages)
            : this(settings, globalContext, stdOut, backEndTaskQueue)
        {
            this.program.pool = pool;
            // The caller's context stack takes the place of the one this instance created. The
            // evaluation stack is then pointed at it again, because the chained constructor bound
            // the evaluation stack to the stack that has just been replaced.
            this.contexts = contextStack;
            this.isContextstackOwner = false;
            // This pushes a fresh local frame onto the shared stack so that this compiler's locals
            // sit above the caller's contexts.
            this.contexts.Push(new Context(this, new FunctionDescriptor
            {
                name = GLOBAL_CONTEXT_NAME,
                functionType = Quasar.TypeSystem.FunctionTypes.HostFunction
            }));
            this.LocalContext.currentInstruction = InstructionNodes.CreateNop(LineNumberRange.Empty);
            this.stack.contexts = contexts;
            this.expressionOptimizer = expOpt;
            this.coreMetaFunctions = coreMetaFunctions;
            // Lambda descriptors, messages, the optimizer and the meta functions are shared with
            // the parent compiler. Changes made through this instance are seen by the parent.
            this.lambdaFunctionDescriptors = lambdaFunctionDescriptors;;
            this.customFileLoader = customFileLoader;
            this.messages = messages;

            // The chained constructor has already chosen a logger from the same settings, and this
            // assignment replaces it with a new instance.
            if (settings.SuppressTransformLogging || settings.TransformLogVerbosityLevel == TransformLogVerbosityLevel.None)
            {
                this.transformLogger = new Interactivity.DummyTransformLogger();
            }
            else
            {
                this.transformLogger = new Interactivity.TransformLogger();
            }
        }

        int optimizeExpressionCallDepth = 0;

        internal KernelFunctionCompiler[] kernelFunctionCompilers = null;

        Quasar.Compiler.Expressions.ExpressionOptimizer expressionOptimizer;

        LineNumberRange linenumber;
        CompilerSettings settings;

        internal bool autoKernelGeneration = false;
        internal bool autoForLoopParallelization = false;
        internal bool autoWhileRepeatLoopSerialization = false;
        internal bool enableReductions = false;
        internal bool autoInlining = false;
        internal bool showReductions = false;
        bool showReductionsForImportedModules = false;
        bool performOutOfBoundsChecks;

        ReductionSafetyLevels reductionSafetyLevel;

        public CustomFileLoaderDelegate customFileLoader;
        bool strictBlockClosingNames = false;
        public TextWriter stdOut;
        

        readonly Regex sectionCommentRegex = new Regex(@"^\s*(Section\:|Function\:|Group\:)", RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// Accepts a letter, underscore or '$' followed by word characters. For example, "$a1" and
        /// "_x" match, while "1a" does not.
        /// </summary>
        readonly Regex nameRegex = new Regex(@"^[a-zA-Z_\$]\w*$", RegexOptions.Compiled);
        StringBuilder lastComment = new StringBuilder();

        readonly ControlStack cs = new ControlStack();

        public const string GLOBAL_CONTEXT_NAME = "$global$";
        public const string OPT_PREFIX = "opt__";

        public const string INTERNAL_PREFIX = "!";

        internal readonly SymbolCache symbolCache = new SymbolCache();

        InstructionList instructions = new InstructionList();

        CompiledProgram program = new CompiledProgram();

        internal string loopPrefix = "@c";
        int loopCounter = 0;
    }
}
