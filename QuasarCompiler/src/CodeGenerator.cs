/*
 * Translates one compiled module's instruction list into calls on a pluggable backend, while
 * keeping a stack of scopes that map names to VariableInfo entries. Compile can seed the root
 * scope with predefined constants, built-in type names and the runtime import. It then pushes a
 * module-level global scope, emits anonymous classes, numbers every instruction in ipLookup and
 * hands the whole range to EmitCodeForInstructionRange. That method first pre-scans the range to
 * declare imports, types, functions, catch variables and assigned variables. It then emits either
 * flat code with numbered branches or, for backends that support it, nested control structures.
 * Expressions go out as postfix symbol runs through PushExpression, and source-module imports
 * recurse through a nested CodeGenerator that shares this stack and module list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using static Quasar.Compiler.InstructionNodes;
using System.Reflection;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Switch = Quasar.Compiler.CodeFactory.ControlFlow.Switch;

using Backend = Quasar.Compiler.ICodeGeneratorBackend;
using Quasar.Compiler.Logic;
using System.Runtime.Remoting;
using Quasar.Utils;

namespace Quasar.Compiler
{
    public partial class CodeGenerator
    {
        /// <summary>
        /// Kind of scope a Context stands for. Only Global is tested directly (IsGlobalContext),
        /// and the import keyword is rejected unless the innermost scope has this kind.
        /// </summary>
        public enum ContextTypes
        {
            Global,
            Function,
            LambdaExpression,
            ClassDef
        }

        /// <summary>
        /// Role of a named entry. Cleanup uses it to skip releasing output arguments, external
        /// functions, constants and type names. The function kinds decide how
        /// IsLocalVarGlobalFunction and EmitFunctionDefinition treat the name.
        /// </summary>
        public enum VariableTypes
        {
            Variable,
            Constant,
            InputArgument,
            OutputArgument,
            Function,
            KernelFunction,
            DeviceFunction,
            ExternalFunction,
            TypeName
        }

        /// <summary>
        /// Combined with |= on VariableInfo.flags; several flags can be set on one entry at once.
        /// </summary>
        [Flags]
        public enum VariableFlags
        {
            None = 0,
            /// <summary>
            /// Marks a function that must be emitted through EmitLocalFunctionDefinition instead of
            /// as a global function. Causes include being nested, capturing outer variables, being
            /// reassigned, having a second definition, or having more than 16 inputs.
            /// </summary>
            UseLambdaExpression = 0x1,
            LazyExpression = 0x2,
            /// <summary>
            /// Set on the per-function copies of captured variables, so that Cleanup leaves them
            /// alone.
            /// </summary>
            IsClosureVariable = 0x4,
            /// <summary>
            /// Set whenever an entry is defined while the innermost scope is a Global context;
            /// closure copies inherit it from the variable they mirror.
            /// </summary>
            IsGlobalVariable = 0x8,
            IsImportedType = 0x10,
            IsEnumType = 0x20
        }

        /// <summary>
        /// One named symbol in a scope: its role, type and flags. For user functions it also holds
        /// the chosen descriptor (fd) and the Context used for the body; for imported managed
        /// methods it holds the bound method (efd).
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{name}:{typeInfo}")]
        public class VariableInfo
        {
            public string name;
            public string module_name;
            public bool temporary;
            public bool builtinType;
            /// <summary>
            /// Filled in by EmitFunctionDefinition from the comment metadata right before the
            /// definition, followed by the function's meta description on a new line.
            /// </summary>
            public string userComment;
            public VariableTypes type;
            public VariableFlags flags = VariableFlags.None;
            public QTypeInfo typeInfo;
            /// <summary>
            /// For user functions, the descriptor chosen in the pre-scan; its ip is the instruction
            /// index of the definition that EmitFunctionDefinition will actually emit.
            /// </summary>
            public FunctionDescriptor fd;
            public TypedMethodInfo efd;
            /// <summary>
            /// Body scope of a function, first created during the pre-scan and replaced with a
            /// fresh one when the body is emitted.
            /// </summary>
            public Context context;

            public VariableInfo(CodeGenerator codeGen, VariableTypes type, string name, string module_name, QTypeInfo typeInfo, VariableFlags flags)
            {
                this.type = type;
                this.name = name;
                // A null module name falls back to the module being compiled, so this path needs
                // Compile to have set codeGen.program first.
                this.module_name = module_name ?? codeGen.program.module_name;
                this.typeInfo = typeInfo;
                this.flags = flags;

                // For example, a name such as "@c3" is flagged temporary, while "c3" is not.
                if (name.StartsWith("@c"))
                    this.temporary = true;
            }

            /// <summary>
            /// A symbol is a global function only when all four tests pass: no UseLambdaExpression
            /// flag, a descriptor, a HostFunction descriptor, and a plain Function role. Kernel and
            /// device descriptors therefore never qualify. The descriptor is a parameter so callers
            /// can test a descriptor other than the stored one.
            /// </summary>
            public bool IsGlobalFunction(FunctionDescriptor fd)
            {
                return !this.flags.HasFlag(VariableFlags.UseLambdaExpression) && fd != null && fd.functionType == FunctionTypes.HostFunction && this.type == VariableTypes.Function;
            }

            public bool IsGlobalFunction()
            {
                return this.IsGlobalFunction(fd);
            }
        };

        /// <summary>
        /// Record of a module known to this generator. It is kept in the shared modules list and
        /// looked up by moduleName when the same module is imported again.
        /// </summary>
        public class ModuleInfo
        {
            public CompiledProgram program;
            /// <summary>
            /// Variables the module contributes to an importing scope. A later import of the same
            /// module adds them again instead of recompiling it.
            /// </summary>
            public List<VariableInfo> globals = new List<VariableInfo>();

            public string fullFileName;
            public string moduleName;

            /// <summary>
            /// Set for managed libraries. assemblyTypes then lists the public types that expose a
            /// static public run method with two parameters.
            /// </summary>
            public bool isAssembly;
            public List<System.Type> assemblyTypes;
            public System.Reflection.Assembly assembly;

            /// <summary>
            /// When it contains IgnoreInSymbolSearch, later re-imports do not copy globals into the
            /// importing scope.
            /// </summary>
            public ModuleImportOptions importOptions;

            public ModuleTypes moduleType;
        }

        /// <summary>
        /// A single scope: a dictionary from name to entry. Function bodies also carry the
        /// descriptor being emitted, and depth counts nesting, one more than the enclosing scope.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{name}")]
        public class Context : Dictionary<string, VariableInfo>
        {
            public FunctionDescriptor fd;
            public int ip;
            public ContextTypes type;
            public readonly string name;
            public int depth;
            public Context(ContextTypes type, string contextName)
            {
                this.type = type;
                this.name = contextName;
            }

            /// <summary>
            /// Stores through the indexer rather than Dictionary.Add(key, value), so an entry with
            /// the same name is replaced instead of raising a duplicate-key error. Returning vi
            /// allows it to be used inline.
            /// </summary>
            public VariableInfo Add(VariableInfo vi)
            {
                base[vi.name] = vi;
                return vi;
            }

            public override string ToString()
            {
                return this.name;
            }

            public bool IsGlobalContext
            {
                get { return type == ContextTypes.Global; }
            }
        }

        /// <summary>
        /// Opaque handle that the backend returns from BeginCodeBlock. Every emit call passes it
        /// back, and each BeginCodeBlock here is paired with an EndCodeBlock.
        /// </summary>
        public class CodeBlock { }

        /// <summary>
        /// Matches FindVar's signature, so the backend's context factory can resolve names through
        /// the whole scope stack.
        /// </summary>
        public delegate VariableInfo FindVarDelegate(string varName, out Context containingContext, bool throwErrorIfNotFound = true);

        private readonly Backend backend;
        private readonly Compiler compiler;
        private readonly TypeEnvironment typeEnvironment;
        /// <summary>
        /// Receives class types from ReadClassDefinition and EmitAnonymousClassDefinition, and is
        /// handed to QTypeInfo.Parse so later type strings resolve to the same instances.
        /// </summary>
        private readonly TypeCache typeCache = new TypeCache();
        private CompiledProgram program;
        /// <summary>
        /// Shared by reference with sub-generators during source-module imports, so modules
        /// compiled by a nested generator are found by FindModule here.
        /// </summary>
        private List<ModuleInfo> modules = new List<ModuleInfo>();
        /// <summary>
        /// Innermost scope on top. Stack enumeration and ToArray yield the top first, so index 0 is
        /// the innermost scope and Last() is the root.
        /// </summary>
        private readonly ContextStack contexts;

        private InstructionList instructionList;
        /// <summary>
        /// Position of every instruction of the current module in list order. It supplies
        /// code-block positions and branch targets, and Compile rebuilds it before emitting.
        /// </summary>
        private Dictionary<InstructionNode, int> ipLookup = new Dictionary<InstructionNode, int>();

        /// <summary>
        /// Derived from the module name in Compile and copied into sub-generators; exposed through
        /// RandomId.
        /// </summary>
        private int randomId = 0;
        /// <summary>
        /// Position of the instruction being processed. PushExpression uses it to name the source
        /// line when an expression fails, and it gives closure types their position.
        /// </summary>
        private int ip;
        private const bool overrideLateBinding = false;
        /// <summary>
        /// Used only to simplify reduction where-clauses. Its checker reports $ftype("__host__") as
        /// unsatisfiable, so guards that depend on that fold away.
        /// </summary>
        private TruthValueSystem globalTVS;

        /// <summary>
        /// Every closure type created so far. GenerateClosureType searches it so that identical
        /// field lists share one type.
        /// </summary>
        private List<TypedObjectInfo> closureTypes = new List<TypedObjectInfo>();
        /// <summary>
        /// Pre-incremented, so the first closure type is named closure1, the next closure2, and so
        /// on.
        /// </summary>
        private int _closureCnt;
        /// <summary>
        /// Maps the instruction at which a try or catch block ends to the nodes that opened blocks
        /// ending there. EmitCodeForInstruction closes them when it reaches that instruction.
        /// </summary>
        private MultiDictionary<InstructionNode, InstructionNode> tryCatchEnds = new MultiDictionary<InstructionNode, InstructionNode>();

        /// <summary>
        /// Starts a new scope stack whose root is a Global context named "[Global]".
        /// </summary>
        public CodeGenerator(Compiler compiler, Backend backend, CodeGeneratorTarget target)
            : this(compiler, backend, target, null)
        { }

        /// <summary>
        /// A supplied stack is used as is, with no new root. Sub-generators for imported source
        /// modules receive the importer's stack this way, and their Compile pushes the sub-module's
        /// scope on top of it.
        /// </summary>
        protected CodeGenerator(Compiler compiler, Backend backend, CodeGeneratorTarget target,
            ContextStack contexts)
        {
            this.compiler = compiler;
            this.backend = backend;
            this.Target = target;
            this.typeEnvironment = compiler.Settings.typeEnvironment;

            globalTVS = new TruthValueSystem(new InternalValidityChecker(), null, null);

            if (contexts == null)
            {
                this.contexts = new ContextStack();
                // Compile recognises this root through contexts.Last() when deciding whether to
                // seed the predefined names.
                PushContext(backend.CreateContext(ContextTypes.Global, FindVar, "[Global]"));
            }
            else
                this.contexts = contexts;

            // Lets the backend ask for an expression to be pushed. The request is forwarded with
            // one expected result and outside any lambda expression.
            backend.PushExpression += (CodeBlock cb, PostFixExpression expr, PostFixExpressionTypeInfo exprTypeInfo) => PushExpression(cb, expr, exprTypeInfo, 1, false);
        }

        public CodeGeneratorTarget Target { get; private set; }

        /// <summary>
        /// Pop hides the base method but only forwards to it.
        /// </summary>
        protected class ContextStack : Stack<Context>
        {
            public ContextStack()
                : base()
            { }

            public new Context Pop()
            {
                return base.Pop();
            }
        }

        /// <summary>
        /// Order matters: program and randomId are set first, the module is registered, the backend
        /// is started, the scopes are prepared, code is emitted, and the backend is optimized and
        /// finished before the result is returned.
        /// </summary>
        public ModuleInfo Compile(CompiledProgram program, ModuleTypes moduleType)
        {
            this.program = program;
            // The mask keeps the low 24 bits of the hash, so the id is never negative.
            this.randomId = program.module_name.GetHashCode() & 0xffffff;

            modules.Add(backend.CreateModule(program.ModuleImportInfo));

            backend.BeginCodeGeneration(program, this, this.typeEnvironment);

            // True only when the root is the sole scope on the stack. The predefined constants,
            // built-in type names and the runtime module import are then written straight into the
            // root.
            if (LocalContext == contexts.Last())
            {
                
                // Predefined names are Constant entries, so Cleanup never releases them.
                LocalContext["pi"] = backend.DefineVariable(VariableTypes.Constant, "pi", QTypeInfo.Scalar);
                LocalContext["true"] = backend.DefineVariable(VariableTypes.Constant, "true", QTypeInfo.Scalar);
                LocalContext["false"] = backend.DefineVariable(VariableTypes.Constant, "false", QTypeInfo.Scalar);
                LocalContext["eps"] = backend.DefineVariable(VariableTypes.Constant, "eps", QTypeInfo.Scalar);
                LocalContext["nan"] = backend.DefineVariable(VariableTypes.Constant, "nan", QTypeInfo.Scalar);
                LocalContext["posinfty"] = backend.DefineVariable(VariableTypes.Constant, "posinfty", QTypeInfo.Scalar);
                LocalContext["neginfty"] = backend.DefineVariable(VariableTypes.Constant, "neginfty", QTypeInfo.Scalar);
                LocalContext["null"] = backend.DefineVariable(VariableTypes.Constant, "null", new QTypeInfo(QValue.Types.QVT_STRING));
                LocalContext["nullptr"] = backend.DefineVariable(VariableTypes.Constant, "nullptr", new QTypeInfo(QValue.Types.QVT_CELLMATRIX));
                LocalContext["_"] = backend.DefineVariable(VariableTypes.Constant, "_", QTypeInfo.Unspecified);
                LocalContext["gpu"] = backend.DefineVariable(VariableTypes.Constant, "gpu", QTypeInfo.String);
                LocalContext["cpu"] = backend.DefineVariable(VariableTypes.Constant, "cpu", QTypeInfo.String);
                LocalContext["auto"] = backend.DefineVariable(VariableTypes.Constant, "auto", QTypeInfo.String);

                // "$rt" is a constant whose type carries a typed-object definition with the
                // runtime API class as its container type, so member accesses on it can be typed.
                LocalContext["$rt"] = backend.DefineVariable(VariableTypes.Constant, "$rt", new QTypeInfo(QValue.Types.QVT_STRING) { typedObjectDef = new TypedObjectInfo("qruntime", "$core") { containerType = typeof(Quasar.Computations.Runtime.RuntimeAPI) } });

                // + other predefined datatypes
                foreach (var type in QTypeInfo.InternalTypeNames)
                    LocalContext[type] = backend.DefineBuiltinType(type);

                {
                    // The runtime import is emitted in its own code block at position 0, before
                    // any module instruction.
                    var cb = backend.BeginCodeBlock(LocalContext, 0);
                    ImportModule(cb, Quasar.RuntimeSystem.ModuleImportInfo, ModuleImportOptions.None);
                    backend.EndCodeBlock(cb);
                }
            }

            // Everything the module declares lands in this scope above the root. ImportModule
            // relies on that when it copies a sub-module's names out of the sub-generator's
            // LocalContext.
            PushContext(backend.CreateContext(ContextTypes.Global, FindVar, program.module_name));

            // emit type definitions of anonymous classes
            if (program.anonymousTypes.Count > 0)
            {
                var cb = backend.BeginCodeBlock(LocalContext, 0);
                foreach (var type in program.anonymousTypes)
                    EmitAnonymousClassDefinition(cb, type.GetTypedObjectInfo());
                backend.EndCodeBlock(cb);
            }

            // Failures are held back so that Optimize and EmitGlueCode still run on whatever was
            // emitted before the exception is rethrown.
            Exception error = null;
            InstructionNode lastInstruction = null;
            try
            {
                int ip = 0;
                // This local ip only numbers instructions; the ip field is set later, per
                // instruction, during emission.
                this.instructionList = compiler.moduleInstructions[program.module_name];

                // Compute the IP of the node
                this.ipLookup.Clear();
                // With three instructions a, b, c this gives a→0, b→1, c→2. Branch targets and
                // code-block positions come from these numbers.
                foreach (var ins in instructionList)
                    this.ipLookup[ins] = ip++;

                ClosureMergingPass(instructionList);

                // lastInstruction is passed by reference and follows the instruction being
                // processed, so after a failure it points to where emission stopped.
                EmitCodeForInstructionRange(this.instructionList.All, ref lastInstruction);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            this.backend.Optimize(LocalContext);
            this.backend.EmitGlueCode();

            if (error != null)
            {
                // A failure with a known instruction is reported as "<module>.q line N: <source
                // line>" followed by the original message. Without one, the original exception is
                // rethrown.
                if (lastInstruction != null)
                {
                    var lineNumber = lastInstruction.LineNumber;
                    throw new GenericCompilerException($"{program.module_name}.q line {lineNumber}: {program.GetCodeLine(lineNumber)}\n" + error.Message);
                }
                else
                    throw error;
            }

            // The backend builds the ModuleInfo that ImportModule stores and then extends with the
            // module's globals.
            return this.backend.EndCodeGeneration();
        }

        private void ClosureMergingPass(InstructionList list)
        {

        }

        public CompilerSettings CompilerSettings
        {
            get { return compiler.Settings; }
        }

        public Compiler Compiler
        {
            get { return compiler; }
        }

        internal void PushContext(Context ctx)
        {
            contexts.Push(ctx);
        }

        internal int RandomId
        {
            get { return randomId; }
        }

        /// <summary>
        /// With a code block, the backend optimizes the scope before it is removed. The null form
        /// is used for temporary pops around imports, generic aliases and closure assignments, and
        /// skips the optimization.
        /// </summary>
        internal Context PopContext(CodeBlock cb)
        {
            if (cb != null)
                backend.Optimize(LocalContext);

            var lastCtx = contexts.Pop();

            return lastCtx;
        }

        /// <summary>
        /// Only entries that pass the predicate are released: not output arguments, external
        /// functions, constants, type names or closure copies. Plain variables, input arguments and
        /// functions therefore qualify.
        /// </summary>
        internal void Cleanup(CodeBlock cb)
        {
            backend.EmitCleanup(cb, (vi) => { return vi.type != VariableTypes.OutputArgument &&  vi.type != VariableTypes.ExternalFunction && vi.type != VariableTypes.Constant && vi.type != VariableTypes.TypeName && !vi.flags.HasFlag(VariableFlags.IsClosureVariable); });
        }

        /// <summary>
        /// Peek throws when the stack is empty, so LocalContext requires at least one pushed scope.
        /// </summary>
        internal Context LocalContext
        {
            get { return contexts.Peek(); }
        }

        internal bool IsGlobalContext()
        {
            return LocalContext.IsGlobalContext;
        }

        /// <summary>
        /// Searches the innermost scope first and then the outer scopes, from inner to outer.
        /// isLocal reports whether the match is near the top of the stack. A name not found
        /// anywhere resolves to Unspecified with isLocal false.
        /// </summary>
        private QTypeInfo TypeResolver(string typeName, TypeResolverFlags flags, out bool isLocal)
        {
            VariableInfo info;

            // search local context first
            bool found = true;
            if (!contexts.Peek().TryGetValue(typeName, out info))
            {
                found = false;
                isLocal = false;

                // search all contexts from inner to outer
                var array = contexts.ToArray();
                for (int i = 1; i < array.Length; i++)
                    if (array[i].TryGetValue(typeName, out info))
                    {
                        found = true;
                        // For a stack [function, module, root], a match in the module scope (i =
                        // 1) is local, while a match in the root (i = 2) is not.
                        isLocal = i <= 1;
                        break;
                    }
            }
            else
                isLocal = contexts.Count <= 2;

            if (!found)
                return QTypeInfo.Unspecified;

            var qt = info.typeInfo;

            // check, whether type is encapsulated within a constant
            if (qt.typeSpec == QValue.Types.QVT_TYPEINFO && qt.constantValue.HasValue)
            {
                var cv = qt.constantValue.Value;
                if (cv.value is QTypeInfo)
                    qt = (QTypeInfo)qt.constantValue.Value.value;
            }

            // A function type stored as a type value is returned with a function type spec. The
            // copy keeps the stored entry unchanged.
            if (qt.typeSpec == QValue.Types.QVT_TYPEINFO && qt is FunctionTypeInfo)
            {
                // return function type
                qt = qt.Copy();
                qt.typeSpec = QValue.Types.QVT_FUNCTION;
            }

            return qt;
        }

        /// <summary>
        /// Variant for callers that do not need to know which instruction was processed last.
        /// </summary>
        internal void EmitCodeForInstructionRange(InstructionRange range)
        {
            InstructionNode outIns = null;
            EmitCodeForInstructionRange(range, ref outIns);
        }

        /// <summary>
        /// Works in two phases over the range. A pre-scan declares imports, types, functions, catch
        /// variables and assigned variables in the current scope. Then code is emitted, either as
        /// flat instructions with branches or as nested control structures, depending on the
        /// backend.
        /// </summary>
        internal void EmitCodeForInstructionRange(InstructionRange range, ref InstructionNode ins)
        {
            // ins is a ref parameter, so the caller sees the last instruction reached, which
            // Compile uses for error reporting.
            ins = range.First;
            CodeBlock cb;

            // first, pass through all function definitions at the beginning and define the functions.
            // since functions bodies are only executed when called, only definitions (which include
            // only the function prototypes) are require.
            while (ins != range.End)
            {
                // The ip field follows the scan, so code blocks opened and closure types created
                // during the pre-scan carry this instruction's position.
                ip = ipLookup[ins];
                if (ins.IsImport())
                {
                    var strExpr = (PostFixExpression)ins.Expr;

                    if (!this.IsGlobalContext())
                        throw new GenericCompilerException("import keyword is only allowed on the global context!");

                    cb = backend.BeginCodeBlock(this.LocalContext, this.ip - 1);
                    // Resolves each imported module and raises an error if one cannot be found.
                    // Each resolved module goes through ImportModule inside this code block.
                    ExpressionCompiler.ParseImportExpression(strExpr, ExpressionCompiler.ModuleImportParseFlags.ResolveModule | ExpressionCompiler.ModuleImportParseFlags.ThrowExceptionIfNotFound, program, (moduleImportInfo, options) => ImportModule(cb, moduleImportInfo, options));

                    // Drops any main function the import brought into the current scope.
                    LocalContext.Remove("main");

                    backend.EndCodeBlock(cb);
                }
                else if (ins.IsTypeDef())
                {
                    var typeDef = (TypeDef)ins;
                    var descriptor = typeDef.descriptor;
                    VariableInfo vi;

                    // Only the first definition of a type name in this scope is recorded; later
                    // TypeDefs with the same name are passed over.
                    if (!LocalContext.TryGetValue(typeDef.descriptor.name, out vi))
                    {
                        QTypeInfo qt;
                        if (descriptor.isAlias)
                        {
                            if (descriptor.genericTypeParams == null)
                                qt = QTypeInfo.Parse(descriptor.aliasName, TypeResolver, typeCache);
                            else
                                qt = typeDef.TypeInfo ?? QTypeInfo.Unspecified;
                        }
                        else if (descriptor.isEnum)
                        {
                            qt = ((EnumTypeInfo)typeDef.TypeInfo).GetInstanceType();
                            // Setting ins to the node before ExitJump makes the ins = ins.Next at
                            // the end of the loop land on ExitJump, which skips the enum body.
                            ins = typeDef.ExitJump.Previous;
                        }
                        else
                        {
                            // ReadClassDefinition reads the field declarations and caches the
                            // class type. The body is then skipped in the same way as an enum
                            // body.
                            qt = ReadClassDefinition(typeDef);
                            ins = typeDef.ExitJump.Previous;
                        }

                        // The type is stored wrapped as a type value, which TypeResolver unwraps,
                        // so later type strings naming it resolve to the class, enum or alias.
                        vi = backend.DefineVariable(VariableTypes.Variable, descriptor.name, EncapsulateTypeInfo(qt));
                        vi.flags |= LocalContext.type == CodeGenerator.ContextTypes.Global ? VariableFlags.IsGlobalVariable : 0;
                        LocalContext.Add(vi);
                    }
                }
                else if (ins.IsFunction())
                {
                    var func = (Function)ins;
                    // The descriptor is cloned so that setting ip and closureVars and merging
                    // kernel data do not change the descriptor held by the instruction.
                    var funcDesc = (FunctionDescriptor)func.descriptor.Clone();
                    var varName = funcDesc.refSymbol;

                    var varType = funcDesc.functionType == FunctionTypes.KernelFunction ? VariableTypes.KernelFunction : funcDesc.functionType == FunctionTypes.DeviceFunction ? VariableTypes.DeviceFunction : VariableTypes.Function;

                    VariableInfo vi;
                    // The first definition of a name in this scope creates its entry. A name that
                    // already exists, from an assignment or an earlier definition, goes to the
                    // else branch and is forced to the lambda form.
                    if (!LocalContext.TryGetValue(funcDesc.name, out vi)) // func is used for the first time
                    {
                        // store func as variable in current context
                        vi = backend.DefineVariable(varType, funcDesc.name, funcDesc.typeInfo);
                        vi.fd = funcDesc;
                        vi.fd.ip = ip;
                        vi.flags |= LocalContext.type == CodeGenerator.ContextTypes.Global ? VariableFlags.IsGlobalVariable : 0;

                        // if this function has no inherited variables, then create new context
                        // else try make the closure accessible from the parent context
                        vi.context = backend.CreateContext(ContextTypes.Function, null, funcDesc.name);
                        vi.context.depth = LocalContext.depth + 1;
                        LocalContext.Add(vi);
                        
                        // Captured variables come from the instruction's own descriptor, but the
                        // closure type is written into the clone stored in vi.fd.
                        this.SetupClosureType(func.descriptor.closureVars, funcDesc);

                        // The lambda form is chosen when the function is not main and either it is
                        // not in a global scope, or it captures a variable that is neither one of
                        // its out arguments nor a global function here. The lambda form is also
                        // chosen for any non-kernel function with more than 16 inputs. For
                        // example, a global f that captures a plain variable x is emitted as a
                        // lambda.
                        if ((!this.IsGlobalContext() || Utils_II.HasClosureVariables(funcDesc) && !funcDesc.closureVars.fields.Keys.All(v => funcDesc.outArgs.Any(arg => arg.name == v) || IsLocalVarGlobalFunction(v))) && funcDesc.name != "main" || (funcDesc.functionType != FunctionTypes.KernelFunction && funcDesc.inArgs.Length > 16))
                            vi.flags |= VariableFlags.UseLambdaExpression;
                    }
                    else
                    {
                        // The name existed before this definition, for example as an assigned
                        // variable, so a body scope is created if it lacks one.
                        if (vi.context == null)
                        {
                            vi.context = backend.CreateContext(ContextTypes.Function, null, funcDesc.name);
                            vi.context.depth = LocalContext.depth + 1;
                        }

                        // A descriptor already stored for the name is kept, so the first
                        // definition stays the one recorded. Otherwise this definition's clone is
                        // stored together with its position and closure type.
                        if (vi.fd != null)
                            funcDesc = vi.fd;
                        else
                        {
                            vi.fd = funcDesc;
                            vi.fd.ip = ip;
                            SetupClosureType(func.descriptor.closureVars, funcDesc);
                        }

                        vi.flags |= VariableFlags.UseLambdaExpression;
                    }

                    // Kernel and device definitions take data that the program recorded under the
                    // same reference symbol. Platform targets and the called-from flags are OR-ed
                    // in, shared memory size and complexity level take the larger value, and the
                    // symbol name is copied over.
                    if (funcDesc.functionType == FunctionTypes.KernelFunction || funcDesc.functionType == FunctionTypes.DeviceFunction)
                    {
                        FunctionDescriptor kernelFd;
                        if (program.kernelFunctions.TryGetValue(varName, out kernelFd))
                        {
                            funcDesc.platformTargets |= kernelFd.platformTargets;
                            funcDesc.sharedMemSize = Math.Max(funcDesc.sharedMemSize, kernelFd.sharedMemSize);
                            funcDesc.complexity_level = Math.Max(funcDesc.complexity_level, kernelFd.complexity_level);
                            funcDesc.flags |= kernelFd.flags & (FunctionFlags.CalledFromGPU | FunctionFlags.CalledFromCPU);
                            funcDesc.symbol_name = kernelFd.symbol_name;
                        }
                    }

                    // The function body is skipped in the pre-scan; it is emitted later by
                    // EmitFunctionDefinition.
                    ins = func.ExitJump.Previous;
                }
                else if (ins.IsKeyword(KeywordTypes.KW_CATCH))
                {
                    var @catch = (InstructionNodes.Catch)ins;
                    QTypeInfo exprType;
                    // The catch argument is defined in the current scope with its declared type
                    // before emission, so code in the catch block can refer to it.
                    var arg = @catch.GetArgument(TypeResolver, typeCache, out exprType);
                    var vi = backend.DefineVariable(VariableTypes.Variable, arg.name, arg.type);
                    vi.flags |= LocalContext.type == CodeGenerator.ContextTypes.Global ? VariableFlags.IsGlobalVariable : 0;
                    LocalContext[arg.name] = vi;
                }
                else if (ins is InstructionNodes.Expression)
                    ins.Expr.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, node =>
                    {
                        if (node.symbol.IsAssignmentOperator())
                        {
                            IEnumerable<ExpressionTreeNode> variables;
                            // Three left-hand forms are handled: a plain variable, a declaration
                            // (turned into a reference carrying the assignment's type), and a
                            // referencer whose leaf variable or declaration children are all
                            // targets. Any other left-hand side is skipped.
                            if (node.children[0].IsLeaf && node.children[0].IsVariableRef())
                                variables = node.children[0].ToEnumerable();
                            else if (node.children[0].IsLeaf && node.children[0].IsVariableDecl())
                                variables = ExpressionTreeNodeUtils.MakeVariableRef(((VariableDeclaration)node.children[0].symbol.value).variableName, node.TypeInfo).ToEnumerable();
                            else if (node.children[0].IsReferencer())
                                variables = node.children[0].children
                                    .Where(child => child.IsLeaf && (child.symbol.type == SymbolTypes.Variable || child.symbol.type == SymbolTypes.VariableDecl));
                            else
                                return true;

                            // for each variable that is referenced, define a copy, if it does not exist in the current context.
                            foreach (var refNode in variables)
                            {
                                var varName = refNode.GetVariableName();
                                // The ref modifier is removed, so assigning through a reference
                                // does not make the defined variable itself a reference.
                                var typeInfo = refNode.TypeInfo.RemoveAccessModifier(Quasar.TypeSystem.AccessModifiers.@ref);

                                VariableInfo vi;
                                if (!LocalContext.TryGetValue(varName, out vi))
                                {
                                    vi = backend.DefineVariable(VariableTypes.Variable, varName, typeInfo);
                                    vi.flags |= LocalContext.type == CodeGenerator.ContextTypes.Global ? VariableFlags.IsGlobalVariable : 0;
                                    LocalContext[varName] = vi;
                                }
                                else if (!vi.typeInfo.Equals(typeInfo) && vi.type != VariableTypes.InputArgument && vi.type != VariableTypes.OutputArgument)
                                {
                                    vi.typeInfo = QTypeInfo.Unspecified;
                                    vi.type = VariableTypes.Variable;

                                    if (!(typeInfo is FunctionTypeInfo) || vi.fd == null || ((FunctionTypeInfo)typeInfo).inArgTypes.Length != vi.fd.inArgs.Length)
                                        vi.fd = null;
                                }
                                else if (vi.type == VariableTypes.Function)
                                {
                                    // the variable is overwritten ==> mark as non-global function. Global functions can only be read but not written.
                                    vi.flags |= VariableFlags.UseLambdaExpression;
                                }
                            }
                        }
                        else if (node.IsFunction("parallel_do") || node.IsFunction("serial_do"))
                        {
                            // For parallel_do and serial_do, the last child is the function and
                            // the first child is not one of its arguments. The children match
                            // when there are at least two more children than the function's type
                            // has inputs: closure variables promoted to arguments come last.
                            if (node.children.Length >= 2)
                            {
                                FunctionTypeInfo fti;
                                if ((fti = node.children.Last().TypeInfo as FunctionTypeInfo) != null)
                                {
                                    // For example, a function with two inputs called through
                                    // parallel_do needs at least four children: the leading child,
                                    // the two arguments, and the function itself.
                                    if (node.children.Length >= fti.inArgTypes.Length + 2)
                                    {
                                        // is matrix capable
                                        for (int i = 0; i < fti.inArgTypes.Length; i++)
                                        {
                                            var inType = fti.inArgTypes[i];
                                            // A fixed-length vector input that is not passed by
                                            // reference makes the matching argument variable lose
                                            // its fixed length. The type is copied first so that
                                            // other holders of the same type instance are not
                                            // changed.
                                            if (inType.IsFixedLengthVectorType() && !inType.access_modifier.HasFlag(Quasar.TypeSystem.AccessModifiers.@ref))
                                            {
                                                string varName;
                                                VariableInfo vi;
                                                // i + 1 skips the leading child, which is not one of
                                                // the function's arguments.
                                                if (node.children[i + 1].IsVariableRef(out varName) && LocalContext.TryGetValue(varName, out vi))
                                                {
                                                    vi.typeInfo = vi.typeInfo.Copy();
                                                    vi.typeInfo.typeLength = null;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        return true;
                    });

                ins = ins.Next;
            }

            // A backend that does not report this property gets the default false and therefore
            // the flat path.
            var hlBackend = GetBackendProperty<bool>(CodeGeneratorProperties.SupportsHighlevelControlFlow);

            // Flat path: each instruction is emitted in list order, and jumps become branches to
            // the positions held in ipLookup.
            if (!hlBackend)
            {
                // emit LL-code of remaining instructions
                ins = range.First;
                while (ins != range.End)
                {
                    // EmitCodeForInstruction can move ins forward past function, type and macro
                    // bodies; the following Next then continues after the skipped block.
                    EmitCodeForInstruction(ref ins);
                    ins = ins.Next;
                }
            }
            else
            {   // emit high-level code of remaining instructions
                // The analyzer attaches a ControlStructure to the instructions. The range given to
                // it runs through Last rather than End.
                ControlFlowAnalyzer.Analyze(new InstructionRange(range.First, range.Last));
                // Returning false from the visitor stops the generic walk from descending into a
                // structure the visitor has already emitted itself.
                ControlStructure.VisitorDelegate<ControlStructure> visitor = null; // declare first for recursive anonymous method
                visitor = node =>
                {
                    switch (node.Type)
                    {
                        case ControlStructureTypes.InstructionBlock:
                            // Instructions owned by this block, or by a plain container, are
                            // emitted directly. An instruction owned by a nested structure hands
                            // that structure to the visitor recursively.
                            for (var ins2 = node.Range.First; ins2 != node.Range.End; ins2 = ins2.Next)
                            {
                                // Structured output makes most local jumps implicit. Only jumps
                                // that encode break or continue produce a backend keyword; all
                                // other jumps emit nothing.
                                if (ins2.Type != InstructionTypes.II_JUMP_LOCAL)
                                {
                                    if (ins2.ControlStructure == node || ins2.ControlStructure.Type == ControlStructureTypes.Container)
                                        EmitCodeForInstruction(ref ins2);
                                    else
                                        visitor(ins2.ControlStructure);
                                }
                                else
                                {
                                    KeywordTypes keyword;
                                    int numContinueOrBreak;

                                    if (((InstructionNodes.JumpAlways)ins2).IsBreakOrContinue(out keyword, out numContinueOrBreak))
                                    {
                                        if (numContinueOrBreak > 1)
                                            throw new GenericCompilerException("Multi-level break/continue statement is currently not supported by the code generator!");

                                        cb = backend.BeginCodeBlock(LocalContext, ip);
                                        backend.EmitKeyword(cb, keyword);
                                        backend.EndCodeBlock(cb);
                                    }
                                }
                            }
                            break;
                        case ControlStructureTypes.If:
                            {
                                var _if = (If)node;
                                // For each if/elseif/else block, its condition is pushed and the
                                // block opened, then its container is emitted. A single
                                // EndControlStructureBlock closes the whole chain after the last
                                // block.
                                foreach (var block in _if)
                                {
                                    // ip is moved to each block's test instruction, so errors and
                                    // code-block positions refer to that condition.
                                    this.ip = ipLookup[block.TestInstruction];

                                    cb = backend.BeginCodeBlock(LocalContext, ip);
                                    PushExpression(cb, block.Condition, 1, false);
                                    backend.BeginControlStructureBlock(block.Type, cb);
                                    backend.EndCodeBlock(cb);

                                    block.Container.Visit(ControlStructure.VisitingStrategy.ParentFirst, visitor, visitInstructionBlocks: true);
                                }

                                cb = backend.BeginCodeBlock(LocalContext, ip);
                                backend.EndControlStructureBlock(ControlStructures.If, cb);
                                backend.EndCodeBlock(cb);

                                return false;
                            }
                        // A repeat loop opens with no condition. The condition is pushed just
                        // before the end marker, so it is tested after the body.
                        case ControlStructureTypes.RepeatLoop:
                            {
                                var repeatLoop = (RepeatLoop)node;

                                this.ip = ipLookup[repeatLoop.first];
                                cb = backend.BeginCodeBlock(LocalContext, ip);
                                backend.BeginControlStructureBlock(ControlStructures.Repeat, cb);
                                backend.EndCodeBlock(cb);

                                repeatLoop.Body.Visit(ControlStructure.VisitingStrategy.ParentFirst, visitor, visitInstructionBlocks: true);

                                cb = backend.BeginCodeBlock(LocalContext, ip);
                                PushExpression(cb, repeatLoop.Condition, 1, false);
                                backend.EndControlStructureBlock(ControlStructures.Repeat, cb);
                                backend.EndCodeBlock(cb);

                                return false;
                            }
                        // A while loop pushes its condition before opening the block, so the
                        // condition comes first.
                        case ControlStructureTypes.WhileLoop:
                            {
                                var whileLoop = (WhileLoop)node;

                                this.ip = ipLookup[whileLoop.first];
                                cb = backend.BeginCodeBlock(LocalContext, ip);
                                PushExpression(cb, whileLoop.Condition, 1, false);
                                backend.BeginControlStructureBlock(ControlStructures.While, cb);
                                backend.EndCodeBlock(cb);

                                whileLoop.Body.Visit(ControlStructure.VisitingStrategy.ParentFirst, visitor, visitInstructionBlocks: true);

                                cb = backend.BeginCodeBlock(LocalContext, ip);
                                backend.EndControlStructureBlock(ControlStructures.While, cb);
                                backend.EndCodeBlock(cb);

                                return false;
                            }
                        case ControlStructureTypes.ForLoop:
                            {
                                var forLoop = (ForLoop)node;

                                this.ip = ipLookup[forLoop.first];
                                cb = backend.BeginCodeBlock(LocalContext, ip);
                                // The backend receives the lower bound, upper bound and step in
                                // that order, then a reference to the iterator variable. A missing
                                // step is pushed as the Int constant 1.
                                PushExpression(cb, forLoop.lowerboundNode, 1, false);
                                PushExpression(cb, forLoop.upperboundNode, 1, false);
                                if (forLoop.stepValue != null)
                                    PushExpression(cb, forLoop.stepValue, 1, false);
                                else
                                    backend.PushSymbol(cb, new Symbol(1), QTypeInfo.Int);

                                backend.PushReference(cb, new Symbol(SymbolTypes.Variable, forLoop.iteratorNode.GetVariableName()));
                                backend.BeginControlStructureBlock(ControlStructures.For, cb);
                                backend.EndCodeBlock(cb);

                                forLoop.Body.Visit(ControlStructure.VisitingStrategy.ParentFirst, visitor, visitInstructionBlocks: true);

                                cb = backend.BeginCodeBlock(LocalContext, ip);
                                backend.EndControlStructureBlock(ControlStructures.For, cb);
                                backend.EndCodeBlock(cb);

                                return false;
                            }
                        case ControlStructureTypes.Switch:
                            {
                                // create a switch table with case values and pointers to the case blocks
                                var @switch = (Switch)node;

                                // push expression on top of stack
                                cb = backend.BeginCodeBlock(LocalContext, ip);
                                // The switch condition is pushed first, so the case table built
                                // below lies above it on the stack.
                                PushExpression(cb, @switch.Condition, 1, false);

                                // push switch table, where each entry is a table with offsets to the case containers
                                foreach (var symbols in @switch.Select(@case => @case.Symbols))
                                {
                                    // Each case's values are gathered into a cell. For cases {1,
                                    // 2} and {3}, the pushes are 1, 2 → cell(2), then 3 → cell(1),
                                    // and the next call wraps both cells in cell(2).
                                    foreach (var sym in symbols)
                                        backend.PushSymbol(cb, sym, QTypeInfo.Int);
                                    backend.PushCellConstructor(cb, symbols.Length, QTypeInfo.Unspecified);
                                }
               
                                // then default case
                                backend.PushCellConstructor(cb, @switch.Count(), QTypeInfo.Unspecified);
                                
                                backend.BeginControlStructureBlock(ControlStructures.Switch, cb);
                                backend.EndCodeBlock(cb);

                                // i is the flattened index of a case's first value: 0 for the {1,
                                // 2} case and 2 for the {3} case. It is pushed together with the
                                // case's value count.
                                int i = 0;
                                foreach (var @case in @switch)
                                {
                                    cb = backend.BeginCodeBlock(LocalContext, ip);
                                    backend.PushSymbol(cb, new Symbol(i), QTypeInfo.Int);
                                    backend.PushSymbol(cb, new Symbol(@case.Symbols.Length), QTypeInfo.Int);
                                    backend.BeginControlStructureBlock(ControlStructures.SwitchCase, cb);
                                    backend.EndCodeBlock(cb);

                                    @case.Container.Visit(ControlStructure.VisitingStrategy.ParentFirst, visitor, visitInstructionBlocks: true);

                                    cb = backend.BeginCodeBlock(LocalContext, ip);
                                    backend.EndControlStructureBlock(ControlStructures.SwitchCase, cb);
                                    backend.EndCodeBlock(cb);

                                    i += @case.Symbols.Length;
                                }

                                cb = backend.BeginCodeBlock(LocalContext, ip);
                                backend.EndControlStructureBlock(ControlStructures.Switch, cb);
                                backend.EndCodeBlock(cb);

                                return false;
                            }
                    }

                    return true;
                };

                // The walk starts at the structure that owns the last instruction of the range.
                range.Last.ControlStructure.Visit(ControlStructure.VisitingStrategy.ParentFirst, visitor, visitInstructionBlocks: true);
            }

            // An empty code block is opened and closed at the position of range.End, so that
            // instruction index gets a block even though nothing is emitted for it.
            if (range.End != null)
            {
                cb = backend.BeginCodeBlock(LocalContext, ipLookup[range.End]);
                backend.EndCodeBlock(cb);
            }
        }

        /// <summary>
        /// Looks only in the innermost scope. It is true for a function, kernel or device entry
        /// without the lambda flag, and true for any kernel entry regardless of that flag.
        /// </summary>
        private bool IsLocalVarGlobalFunction(string varName)
        {
            VariableInfo vi;
            if (!LocalContext.TryGetValue(varName, out vi))
                return false;

            return (vi.type == VariableTypes.Function || vi.type == VariableTypes.KernelFunction || vi.type == VariableTypes.DeviceFunction) && vi.flags.HasFlag(VariableFlags.UseLambdaExpression) == false
                        || vi.type == VariableTypes.KernelFunction;
        }

        /// <summary>
        /// Emits a single instruction in the flat path. ins is passed by reference because
        /// function, type, macro and keyword handling can move it to the end of a block.
        /// </summary>
        private void EmitCodeForInstruction(ref InstructionNode ins)
        {
            ip = ipLookup[ins];
            CodeBlock cb;
            List<InstructionNode> catchNodes;
            // Try and catch blocks that end at this instruction are closed before it is emitted,
            // in reverse order of registration, so the block opened last is closed first.
            if ((tryCatchEnds.TryGetValue(ins, out catchNodes)))
            {
                foreach (var catchNode in Enumerable.Reverse(catchNodes))
                {
                    cb = backend.BeginCodeBlock(LocalContext, ip);
                    if (catchNode.Type == InstructionTypes.II_TRY)
                    {
                        backend.EndControlStructureBlock(ControlStructures.Try, cb);
                    }
                    else
                    {
                        // The catch end receives 0 when the catch's exit jump leads directly to
                        // another catch, and 1 otherwise.
                        backend.PushSymbol(cb, new Symbol(((InstructionNodes.Catch)catchNode).ExitJump is InstructionNodes.Catch ? 0 : 1), QTypeInfo.Int);
                        backend.EndControlStructureBlock(ControlStructures.Catch, cb);
                    }
                    backend.EndCodeBlock(cb);
                }
            }

            switch (ins.Type)
            {
                case InstructionTypes.II_EXPRESSION:
                    {
                        cb = backend.BeginCodeBlock(LocalContext, ip);
                        // Zero expected results marks the expression as a statement whose value is
                        // discarded.
                        PushExpression(cb, ins.Expr, 0, false);
                        backend.EndCodeBlock(cb);
                        break;
                    }
                case InstructionTypes.II_JUMP_FALSE:
                    {
                        cb = backend.BeginCodeBlock(LocalContext, ip);
                        PushExpression(cb, ins.Expr, 1, false);
                        backend.ConvertToBoolean(cb);
                        // The condition is converted to a boolean, and the branch goes to the
                        // position of the jump target when it is false.
                        backend.EmitBranchIfFalse(cb, ipLookup[((InstructionNodes.JumpIfFalse)ins).JumpTarget]);
                        backend.EndCodeBlock(cb);
                        break;
                    }
                case InstructionTypes.II_JUMP_LOCAL:
                    {
                        cb = backend.BeginCodeBlock(LocalContext, ip);
                        backend.EmitBranch(cb, ipLookup[((InstructionNodes.JumpAlways)ins).JumpTarget]);
                        backend.EndCodeBlock(cb);
                        break;
                    }
                case InstructionTypes.II_KEYWORD:
                    {
                        cb = backend.BeginCodeBlock(LocalContext, ip);
                        EmitKeyword(cb, ref ins);
                        backend.EndCodeBlock(cb);
                        break;
                    }
                case InstructionTypes.II_SWITCH:
                    {
                        cb = backend.BeginCodeBlock(LocalContext, ip);
                        EmitSwitch(cb, (InstructionNodes.Switch)ins);
                        backend.EndCodeBlock(cb);
                        break;
                    }
                case InstructionTypes.II_METADATA:
                    {
                        cb = backend.BeginCodeBlock(LocalContext, ip);
                        // Comment metadata right before a function produces no output here;
                        // EmitFunctionDefinition stores it as the function's userComment instead.
                        if (ins.Next != null && ins.Next.IsFunction())
                        {
                            // user comments of functions are added at the beginning of the labeled scope
                        }
                        else
                        {
                            var metadataNode = (InstructionNodes.CommentMetadata)ins;
                            backend.EmitComment(cb, metadataNode.text, true);
                        }
                        backend.EndCodeBlock(cb);
                        break;
                    }
                case InstructionTypes.II_TRY:
                    {
                        cb = backend.BeginCodeBlock(LocalContext, ip);
                        backend.BeginControlStructureBlock(ControlStructures.Try, cb);
                        backend.EndCodeBlock(cb);
                        // The try is registered under its catch node, so the try block is closed
                        // when emission reaches that catch instruction.
                        tryCatchEnds.Add(((InstructionNodes.Try)ins).Catch, ins);
                        break;
                    }
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds a new closure type at fd.ip and fills it with the function's captured variables.
        /// Types come from its out arguments where names match, otherwise from the current
        /// definition found by FindVar.
        /// </summary>
        private void SetupClosureType(TypedObjectInfo closureVars, FunctionDescriptor fd)
        {
            fd.closureVars = this.GenerateClosureType(fd.ip);
            if (closureVars.fields.Count > 0)
            {
                // inherit only variables, which are not arguments to the function
                Dictionary<string, QTypeInfo> inArgs = new Dictionary<string, QTypeInfo>();
                // Out arguments of host functions act as known types for captured names, so those
                // fields are not looked up through the scopes.
                if (fd.functionType == FunctionTypes.HostFunction)
                {
                    foreach (var arg in fd.outArgs)
                        inArgs[arg.name] = arg.type;
                }

                foreach (var field in closureVars.fields.Values)
                {
                    QTypeInfo fieldType;
                    if (!inArgs.TryGetValue(field.name, out fieldType))
                    {
                        Context fromCtx;
                        // FindVar raises an error here if a captured variable is not defined in
                        // any scope.
                        var vi = this.FindVar(field.name, out fromCtx);
                        fieldType = vi.typeInfo.Copy();
                    }

                    // We cannot access addresses of variables between GPU and CPU (this will apply even when 'unified memory addressing' will be available), 
                    // in such cases we expect type confusion problems where local host variables may be passed to GPU function by reference and then 
                    // written back to host memory location, which is - since this is a different variable - outside the scope of the function ('crossing the case' scenario).

                    if (fieldType.typeSpec == QValue.Types.QVT_CELLMATRIX)
                    {
                        // A cell captured into a closure holds no reference data; no type flag records it.
                        fieldType.flags |= QTypeInfo.Flags.None;
                    }

                    // Type-valued captures are left out of the closure type.
                    if (fieldType.typeSpec == QValue.Types.QVT_TYPEINFO)
                        continue;

                    fd.closureVars.AddField(new TypedFieldInfo(field.name, fieldType, field.flags));
                }
            }
            else if (fd.functionType == FunctionTypes.HostFunction)
            {
                // A host function with no captured variables still gets one closure field per out
                // argument, flagged VariableLengthArray.
                foreach (var arg in fd.outArgs)
                    fd.closureVars.AddField(new TypedFieldInfo(arg.name, arg.type, TypedFieldFlags.VariableLengthArray));
            }
        }

        /// <summary>
        /// Converts the tree to its postfix form and its matching type information, then uses the
        /// main overload.
        /// </summary>
        private void PushExpression(CodeBlock cb, ExpressionTreeNode node, int numResultsExpected, bool inLambdaExpression)
        {
            PushExpression(cb, (PostFixExpression)node, (PostFixExpressionTypeInfo)node, numResultsExpected, inLambdaExpression);
        }

        /// <summary>
        /// Works in two passes over the postfix symbols. The first simulates the operand stack to
        /// find which symbols must be pushed as references. The second makes the backend call for
        /// each symbol. numResultsExpected and inLambdaExpression are not read in this body.
        /// </summary>
        internal void PushExpression(CodeBlock cb, PostFixExpression expression, PostFixExpressionTypeInfo expressionTypeInfo, int numResultsExpected, bool inLambdaExpression)
        {
            // The expression's source text goes out as a comment before its code.
            backend.EmitComment(cb, expression.ToString());

            if (expressionTypeInfo == null)
                expressionTypeInfo = new PostFixExpressionTypeInfo(expression);

            if (expression.symbols.Length > 1 && expression.symbols[0].type == SymbolTypes.Variable && (string)expression.symbols[0].value == "#pragma")
                return; // commands with undefined variable #pragma need no code generated to be pushed onto the stack!
            try
            {
                // detect, whether "address of"-operator should be used to push a symbol with the 'notimpl' operator applied.
                var useAddressOf = new bool[expression.symbols.Length];

                // resolve postfix expression indices to symbols
                var symbolIndexStack = new Stack<int>();
                for (int i = 0; i < expression.symbols.Length; i++)
                {
                    var symbol = expression.symbols[i];

                    switch (symbol.type)
                    {
                        // literal values
                        case SymbolTypes.String:
                        case SymbolTypes.Scalar:
                        case SymbolTypes.Variable:
                        case SymbolTypes.VariableDecl:
                        case SymbolTypes.TypeName:
                        case SymbolTypes.TypeCheck:
                            symbolIndexStack.Push(i);
                            break;

                        // operator
                        case SymbolTypes.Operator:
                            switch ((OperatorTypes)symbol.value)
                            {
                                case OperatorTypes.OP_LAMBDADEFSTART:
                                    {
                                        // extract lambda expression and push onto stack
                                        int startIndex;
                                        int endIndex;
                                        int num_results;
                                        // The whole lambda is skipped by jumping i to its end
                                        // marker, and it leaves one computed value on the stack.
                                        PostFixExpressionParser.ExtractLambdaExpressionEndMarker(expression, i, out startIndex, out endIndex, out num_results);
                                        i = endIndex;
                                        symbolIndexStack.Push(-1); // push size of vector
                                        break;
                                    }
                                case OperatorTypes.OP_COMPAREEXCHANGE:
                                    // Compare-exchange has one extra operand, which is dropped
                                    // before it is handled like a cast.
                                    symbolIndexStack.Pop(); // no initial value
                                    goto case OperatorTypes.OP_CAST;

                                case OperatorTypes.OP_ASSIGN:    // x := 1
                                case OperatorTypes.OP_DEF_ASSIGN:
                                case OperatorTypes.OP_CAST:
                                    {
                                        // The right operand is popped first and the left-hand
                                        // target second; only the target can be marked.
                                        int idx2 = symbolIndexStack.Pop();
                                        int idx = symbolIndexStack.Pop();

                                        // set attribute: operator was of form :=[&xyz]
                                        if (idx >= 0)
                                            useAddressOf[idx] = true;

                                        symbolIndexStack.Push(-1);
                                        break;
                                    }
                                case OperatorTypes.OP_LOG_AND:
                                case OperatorTypes.OP_LOG_OR:
                                    symbolIndexStack.Pop();
                                    symbolIndexStack.Pop();
                                    symbolIndexStack.Push(-1);
                                    break;
                                default:
                                    // The popped operands leave target holding the first, leftmost
                                    // operand. For "a b +=", b (1) and then a (0) are popped, so a
                                    // is marked when the operator is atomic.
                                    int target = -1;
                                    for (int k = PostFixExpression.GetNumOperands((OperatorTypes)symbol.value); k > 0; k--)
                                        target = symbolIndexStack.Pop();
                                    // the in-place operators (x += 1, a.b += 1, v[i] += 1) write to their first operand
                                    if (target >= 0 && Utils_II.IsAtomicOperator((OperatorTypes)symbol.value))
                                        useAddressOf[target] = true;
                                    symbolIndexStack.Push(-1);
                                    break;
                            }
                            break;

                        // functions
                        case SymbolTypes.Function:
                        case SymbolTypes.ArrayIndexer:
                            {
                                // remove arguments from stack, except filter arguments
                                string module_name = (string)symbol.value;
                                // An empty module name stands for a matrix constructor or block
                                // result, which yields a plain value. Otherwise the indexing
                                // result keeps its own index, so an assignment can mark it as a
                                // reference.
                                if (module_name.Length == 0)
                                {
                                    for (int n = symbol.num_args; n > 0; n--)
                                        symbolIndexStack.Pop();
                                    symbolIndexStack.Push(-1);
                                }
                                else
                                {
                                    // arguments for external function descriptor
                                    for (int n = symbol.num_args; n > 0; n--)
                                        symbolIndexStack.Pop();
                                    symbolIndexStack.Push(i);
                                }
                                break;
                            }
                        case SymbolTypes.MemberFunction:
                        case SymbolTypes.Function2ndLevelEval:
                        case SymbolTypes.Array2ndLevelIndexer:
                            // One operand more than num_args is popped, which accounts for the
                            // object or callee the call is applied to.
                            for (int n = symbol.num_args + 1; n > 0; n--)
                                symbolIndexStack.Pop();
                            symbolIndexStack.Push(i);
                            break;
                        case SymbolTypes.CellArrayConstructor:
                            // matrix constructor has to remove the arguments from the symbolIndexStack even a vectorization/multidim array encoding has taken
                            // place before. The input for the vectorized version is determined from the postFix expression by analyzing the maximum stack 
                            // size of the expression.
                            for (int n = symbol.num_args; n > 0; n--)
                                symbolIndexStack.Pop();
                            symbolIndexStack.Push(-1);
                            break;
                        case SymbolTypes.MemberReference:
                            // invokes a Dot operator, explicitly defined for object references
                            {
                                int n = symbol.num_args;

                                symbolIndexStack.Pop(); // TypeName argument
                                for (; n > 0; n--)
                                    symbolIndexStack.Pop();
                                symbolIndexStack.Push(i); // a.b = x assigns to it
                                break;
                            }
                            for (int n = symbol.num_args; n > 0; n--)
                                symbolIndexStack.Pop();
                            symbolIndexStack.Push(-1);
                            break;
                        case SymbolTypes.Referencer:
                            // A referencer marks every one of its operands and itself as
                            // references.
                            for (int n = symbol.num_args; n > 0; n--)
                            {
                                int idx = symbolIndexStack.Pop();
                                if (idx >= 0)
                                    useAddressOf[idx] = true;
                            }
                            symbolIndexStack.Push(-1);
                            useAddressOf[i] = true;
                            break;
                    }
                }

                // push symbols
                for (int i = 0; i < expression.symbols.Length; i++)
                {
                    var symbol = expression.symbols[i];
                    // Types line up with symbols by index; a missing type becomes Unspecified.
                    var exprType = expressionTypeInfo.items[i] ?? QTypeInfo.Unspecified;

                    switch (symbol.type)
                    {
                        // literal values / symbols
                        case SymbolTypes.Scalar:
                        case SymbolTypes.String:
                        case SymbolTypes.Variable:
                            // push symbol or reference depending on preceding address-operator
                            if (useAddressOf[i])
                                backend.PushReference(cb, symbol);
                            else
                                backend.PushSymbol(cb, symbol, exprType);
                            break;

                        // variable declaration
                        case SymbolTypes.VariableDecl:
                            {
                                var varDecl = (VariableDeclaration)symbol.value;
                                // A declaration is pushed like the plain variable it declares and
                                // follows the same value-or-reference choice.
                                symbol = new Symbol(SymbolTypes.Variable, varDecl.variableName);
                                goto case SymbolTypes.Scalar;
                            }

                        // operator
                        case SymbolTypes.Operator:
                            switch ((OperatorTypes)symbol.value)
                            {
                                case OperatorTypes.OP_LAMBDADEFSTART:
                                    // i is passed by reference and ends on the lambda's end
                                    // marker, so the loop resumes after the lambda body.
                                    PushLambdaExpression(cb, expression, expressionTypeInfo, ref i, exprType);
                                    break;
                                case OperatorTypes.OP_LOG_AND:
                                case OperatorTypes.OP_LOG_OR:
                                    // The operands after an && or || operator form a lazy
                                    // sub-expression, and the loop continues after it.
                                    PushLazyExpression(cb, expression, expressionTypeInfo, ref i, exprType);
                                    break;

                                case OperatorTypes.OP_DEF_ASSIGN:
                                    // use default assignment operator on second level.
                                    backend.PushOperator(cb, (OperatorTypes)symbol.value, QTypeInfo.Unspecified);
                                    // When the symbol before is a lambda start, the backend also
                                    // receives a second-level call with no arguments, followed by
                                    // the end of a lazy expression.
                                    if (expression.symbols[i - 1].IsOperator(OperatorTypes.OP_LAMBDADEFSTART))
                                    {
                                        backend.PushFunction2ndLevelCall(cb, 0, exprType);
                                        backend.EndLazyExpression(cb);
                                    }
                                    break;

                                case OperatorTypes.OP_ASSIGN:
                                    // x := y syntax uses default assignment operator ':=', since alternative
                                    // ':=' for given primitive datatypes is implemented in 'quasar/core.q'.
                                    backend.EmitAssignment(cb, true, exprType);
                                    break;
                                case OperatorTypes.OP_CAST:
                                    backend.PushOperator(cb, (OperatorTypes)symbol.value, exprType);
                                    break;

                                default:
                                    // only the assigning and exchanging operators work in place
                                    if (Utils_II.IsAtomicOperator((OperatorTypes)symbol.value))
                                        backend.PushAtomicOperation(cb, (OperatorTypes)symbol.value, exprType);
                                    else
                                        backend.PushOperator(cb, (OperatorTypes)symbol.value, exprType);
                                    break;
                            }
                            break;

                        // functions
                        case SymbolTypes.ArrayIndexer:
                            string module_name = (string)symbol.value;
                            // Without a module name the symbol is a matrix constructor of num_args
                            // elements; otherwise it is an indexer that carries the reference flag
                            // from the first pass.
                            if (module_name.Length == 0)
                                backend.PushMatrixConstructor(cb, symbol.num_args, exprType);
                            else
                                // arguments for this function call are: call "module:functionName", num_args, refArgs...
                                backend.PushArrayIndexer(cb, module_name, symbol.num_args, useAddressOf[i], symbol, exprType);
                            break;
                        case SymbolTypes.Array2ndLevelIndexer:
                            // arguments for [] operator: [], num_args, arg0, arg1, ..., argn
                            backend.PushArray2ndLevelIndexer(cb, symbol.num_args, useAddressOf[i], symbol, exprType);
                            break;
                        case SymbolTypes.Function:
                            // A function symbol with an empty name collects num_args values into a
                            // block result instead of making a call.
                            if (!String.IsNullOrEmpty((string)symbol.value))
                                backend.PushFunctionCall(cb, (string)symbol.value, symbol.num_args, exprType);
                            else
                                backend.PushBlockResult(cb, symbol.num_args, exprType);
                            break;
                        case SymbolTypes.Function2ndLevelEval:
                            // constructor for matrix datatype: stack input has to be vector of scalar references
                            backend.PushFunction2ndLevelCall(cb, symbol.num_args, exprType);                // pop args and put result onto stack
                            break;
                        case SymbolTypes.CellArrayConstructor:
                            backend.PushCellConstructor(cb, symbol.num_args, exprType);
                            break;
                        case SymbolTypes.MemberReference:
                            // Dot operator defined for object references
                            backend.PushMemberReference(cb, (string)symbol.value, symbol.num_args, useAddressOf[i], symbol, exprType);
                            break;
                        case SymbolTypes.MemberFunction:
                            backend.PushMemberFunctionCall(cb, (string)symbol.value, symbol.num_args, exprType);
                            break;
                        case SymbolTypes.Referencer:
                            if (useAddressOf[i])
                                backend.PushReference(cb, symbol);
                            else
                                throw new InvalidOperationException();
                            break;

                        // push type name
                        case SymbolTypes.TypeName:
                            var typeName = (string)symbol.value;

                            // search in context for type
                            var qt = QTypeInfo.Parse(typeName, TypeResolver);
                            if (qt != null)
                            {
                                backend.PushTypeName(cb, qt, false);
                            }
                            else
                            {
                                backend.PushDynamicTypeName(cb, typeName);
                            }                     

                            break;
                        case SymbolTypes.TypeCheck:
                            // A type check symbol produces no backend call.
                            var tc = (TypeCheck)symbol.value;
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a compiler error that names the source line of the
                // instruction at ip.
                var sb = new StringBuilder();
                sb.AppendFormat("line {0}: ", instructionList.ElementAtOrDefault(ip).LineNumber);
                sb.Append(ex.Message);
                throw new GenericCompilerException(sb.ToString());
            }
        }

        /// <summary>
        /// Pushes a lambda body together with its closure type. Closure data is reused from the
        /// compiler's descriptor for this symbol when one exists. Otherwise the captured variables
        /// are collected here and renamed lambda0, lambda1, and so on. i is moved to the lambda's
        /// end marker.
        /// </summary>
        private void PushLambdaExpression(CodeBlock cb,
            PostFixExpression expression, PostFixExpressionTypeInfo expressionTypeInfo,
            ref int i,
            QTypeInfo sType)
        {
            var existingFd = compiler.GetFunctionDescriptor(expression.symbols[i]);
            var fd = ExpressionCompiler.ParseLambdaExpression(expression, program.module_name, i, TypeResolver, typeCache);
            fd.closureVars = existingFd != null ? existingFd.closureVars : null;

            // see if we can move these vars into function scope
            // or else create closure
            Dictionary<string, string> varRenaming = null;
            if (fd.closureVars == null)
            {
                ExpressionTreeNode exprTree = ExpressionTree.Build(expression, expressionTypeInfo, TypeResolver, typeCache);
                Context cur;
                List<TypedFieldInfo> closureFields = new List<TypedFieldInfo>();
                varRenaming = new Dictionary<string, string>();
                // Only variable accesses in the body, the last child of the tree, are examined;
                // the lambda's own parameters are skipped.
                foreach (var varAcc in Quasar.Compiler.CodeFactory.CodeBlock.EnumVariableAccesses(exprTree.children.Last(), null))
                {
                    var varName = varAcc.GetVariableName();

                    // variable is parameter of function
                    if (fd.inArgs.Any(arg => arg.name == varName))
                        continue;

                    var vi = FindVar(varName, out cur, false);
                    // A found name is captured when the access is not a call, or when it calls a
                    // non-global function from a scope that has a descriptor. Calls to global
                    // functions and to names in scopes without a descriptor are not captured.
                    // Plain reads are captured wherever the name is found.
                    if (vi != null && (varAcc.symbol.type != SymbolTypes.Function || (!vi.IsGlobalFunction() && cur.fd != null)))
                    {
                        // variable exists in parent scope and is not a global function => add to closure
                        if (!varRenaming.ContainsKey(vi.name))
                        {
                            // add to renaming list if not already exists
                            // to avoid naming conflicts create a unique variable name like lambda0, lambda1, ...
                            var newVarName = "lambda" + varRenaming.Count;
                            varRenaming.Add(vi.name, newVarName);

                            // add closure type
                            closureFields.Add(new TypedFieldInfo(newVarName, vi.typeInfo));
                        }
                    }
                }

                // A closure type with exactly the same ordered fields is reused instead of being
                // created again.
                fd.closureVars = GenerateClosureType(this.ip, closureFields);

                // rename variables in lambda expression, if closure is used
                if (varRenaming.Count > 0)
                {
                    // Renaming is applied to the tree, and the tree then replaces the expression
                    // and type information given to the backend.
                    Quasar.Compiler.CodeFactory.CodeBlock.SubstituteVariables(varRenaming, exprTree.children.Last());

                    expression = (PostFixExpression)exprTree;
                    expressionTypeInfo = (PostFixExpressionTypeInfo)exprTree;
                }
            }

            var cellSType = sType as FixedCellTypeInfo;
            if (cellSType != null)
            {
                // A fixed cell result type with two element types gives out arguments out1 and
                // out2 with those types.
                fd.outArgs = cellSType.elemTypes
                    .Select((type, index) => new ArgumentDecl("out" + (index + 1), type)).ToArray();
                fd.typeInfo.outArgTypes = cellSType.elemTypes;
            }

            // The renaming is inverted before it is passed, so the backend maps each closure name
            // back to the original, for example lambda0 → x.
            backend.PushLambdaExpression(cb, fd, expression, expressionTypeInfo, sType, varRenaming != null ? varRenaming.ToDictionary(kv => kv.Value, kv => kv.Key) : null);
            i = fd.end_marker;
        }

        private void PushLazyExpression(CodeBlock cb,
            PostFixExpression expression, PostFixExpressionTypeInfo expressionTypeInfo,
            ref int i,
            QTypeInfo sType)
        {
            int endIdx;
            // The slice starts just after the operator at i + 1, with size argument endIdx - 1 -
            // i. For i = 4 and endIdx = 9 that is four symbols.
            PostFixExpressionParser.ExtractLazyExprEndMarker(expression, i, out endIdx);

            var lazyTypeInfo = new PostFixExpressionTypeInfo(
                expressionTypeInfo.items.Subarray(i + 1, endIdx - 1 - i),
                expression.symbols.Subarray(i + 1, endIdx - 1 - i));

            backend.PushLazyExpression(cb, lazyTypeInfo.expression, lazyTypeInfo, sType);

            // The loop resumes after the lazy expression's end marker.
            i = endIdx;
        }

        private void EmitSwitch(CodeBlock cb, InstructionNodes.Switch @switch)
        {
            // Each case value is paired with the position of its jump target; the backend then
            // receives the expression and the case table.
            var cases = @switch.cases.Select(@case => new Case() { value = @case.Value, jump = new LocalJump() { offset = ipLookup[@case.JumpTarget] } }).ToArray();
            PushExpression(cb, @switch.Expr, 1, false);
            backend.EmitSwitch(cb, cases);
        }

        private void EmitKeyword(CodeBlock cb, ref InstructionNode ins)
        {
            var keyIns = (InstructionNodes.Keyword)ins;
            switch (keyIns.keyword)
            {
                // system i/o
                case KeywordTypes.KW_PRINT:
                    // Int32.MaxValue as the expected count lets print and error take every value
                    // the expression produces.
                    PushExpression(cb, ins.Expr, Int32.MaxValue, false);
                    backend.EmitBuiltinFunctionCall(cb, "print");
                    break;
                case KeywordTypes.KW_ERROR:
                    PushExpression(cb, ins.Expr, Int32.MaxValue, false);
                    backend.EmitBuiltinFunctionCall(cb, "error");
                    break;

                case KeywordTypes.KW_FUNCTION:
                    EmitFunctionDefinition(cb, ref ins);
                    break;

                case KeywordTypes.KW_USING:
                    break;
                case KeywordTypes.KW_RETURN:
                case KeywordTypes.KW_SYNCTHREADS:
                // These keywords need no operands and go straight to the backend.
                case KeywordTypes.KW_BREAK: case KeywordTypes.KW_CONTINUE:
                    backend.EmitKeyword(cb, keyIns.keyword);
                    break;
                case KeywordTypes.KW_REDUCTION:
                    {
                        var red = (InstructionNodes.Reduction)ins;
                        // A deep copy is taken because the access modifiers of its variables are
                        // removed below.
                        var searchExpr = red.SearchExpr.DeepCopy();
                        var replExpr = red.ReplacementExpr;
                        var whereClause = red.WhereClause;

                        // Reductions whose search expression depends on a generic parametric type
                        // produce no code.
                        if (!IsGeneralizedParametricReduction(searchExpr))
                        {
                            // This local ip shadows the field. It indexes the built lambda trees
                            // and starts at 0, their lambda start symbol.
                            var ip = 0;
                            foreach (var kvp in searchExpr.variables.ToArray())
                                searchExpr.variables[kvp.Key] = kvp.Value.RemoveAccessModifier(~default(Quasar.TypeSystem.AccessModifiers));
                            // Declared type parameters are not lambda inputs; only the remaining
                            // search variables are.
                            var inputParams = red.TypeParameters != null ? new OrderedDictionary<string, QTypeInfo>(searchExpr.variables.Where(p => red.TypeParameters.All(q => q.name != p.Key))) : searchExpr.variables;

                            if (whereClause != null)
                            {
                                // simplify replacement rule by constant propagation
                                whereClause = globalTVS.SimplifyExpression(whereClause);

                                // A guard that simplifies to true is dropped, so the reduction is
                                // emitted without a condition.
                                if (TruthValueSystem.IsTrue(whereClause) == Validity.Valid) // always true, remove guard
                                    whereClause = null;
                                else
                                {
                                    // A guard that can never be true ends the case early, so this
                                    // reduction emits nothing.
                                    if (TruthValueSystem.IsFalse(whereClause) == Validity.Valid) // expression that can never be true: avoid code bloat
                                        break;

                                    // add condition check after all input parameters have been matched
                                    var cond = new ExpressionTreeNode(new Symbol(SymbolTypes.Operator, OperatorTypes.OP_LOG_AND));
                                    var children = new List<ExpressionTreeNode>();
                                    // The guard tree holds a lambda start, one declaration per
                                    // input, a grouping node when the input count is not one, and
                                    // the simplified where clause.
                                    children.Add(new ExpressionTreeNode(new Symbol(SymbolTypes.Operator, OperatorTypes.OP_LAMBDADEFSTART)));
                                    foreach (var kvp in inputParams)
                                        children.Add(new ExpressionTreeNode(new Symbol(SymbolTypes.VariableDecl, new VariableDeclaration(kvp.Key, kvp.Value.ToString()))));
                                    if (inputParams.Count != 1)
                                        children.Add(new ExpressionTreeNode(new Symbol(SymbolTypes.Function, string.Empty, inputParams.Count)));
                                    children.Add(whereClause);
                                    cond.children = children.ToArray();

                                    PushLambdaExpression(cb, (PostFixExpression)cond, (PostFixExpressionTypeInfo)cond, ref ip, GetLambdaTypeInfo(inputParams, whereClause.TypeInfo));
                                }
                            }

                            // build expression tree of the form 
                            // \(v_1, ..., v_n) -> replExpr = notimpl(v_1, ..., v_n) replExpr
                            var fun = new ExpressionTreeNode(new Symbol(SymbolTypes.Operator, OperatorTypes.OP_LAMBDADEFSTART));
                            {
                                var children = new List<ExpressionTreeNode>();
                                children.Add(new ExpressionTreeNode(new Symbol(SymbolTypes.Operator, OperatorTypes.OP_LAMBDADEFSTART)));
                                foreach (var kvp in inputParams)
                                    children.Add(new ExpressionTreeNode(new Symbol(SymbolTypes.VariableDecl, new VariableDeclaration(kvp.Key, kvp.Value.ToString()))));
                                if (inputParams.Count != 1)
                                    children.Add(new ExpressionTreeNode(new Symbol(SymbolTypes.Function, string.Empty, inputParams.Count)));
                                children.Add(replExpr);
                                fun.children = children.ToArray();
                            }

                            // optimize lambda expression call: if this lambda expression has no closure and the resulting expression is a function call
                            // with the very same argument order, then simply push function call on stack.
                            ip = 0;
                            int index = 0;
                            string varName;
                            Context ctx;
                            // If the replacement just calls a known function with exactly the
                            // search variables in the same order, only that function's name is
                            // pushed. A search over (a, b) replaced by g(a, b) pushes g itself
                            // instead of a wrapping lambda.
                            if ((fun.children.Last().IsFunction(out varName) && fun.children.Last().children.Length == red.SearchExpr.variables.Count && fun.children.Last().children.All(v => v.IsVariableRefWithName(red.SearchExpr.variables.Keys.ElementAt(index++))) && FindVar(varName, out ctx, false) != null))
                                PushExpression(cb, ExpressionTreeNodeUtils.MakeVariableRef(fun.children.Last().GetFunctionName()), 1, false);
                            else
                                PushLambdaExpression(cb, (PostFixExpression)fun, (PostFixExpressionTypeInfo)fun, ref ip, GetLambdaTypeInfo(inputParams, replExpr.TypeInfo));

                            // The flag tells the backend whether a guard lambda was pushed before
                            // the replacement.
                            backend.EmitReduction(cb, searchExpr.ToString(true, true), searchExpr, whereClause != null);

                            // The search expression is also registered with the runtime reduction
                            // engine of the expression optimizer's CPU engine.
                            this.Compiler.ExpressionOptimizer.cpuEngine.RuntimeReductionEngine.Add(searchExpr, new QLambdaExpression(new Action(() => { })), new QLambdaExpression(new Action(() => { })));
                        }
                        break;
                    }
                case KeywordTypes.KW_END: // the terminator after the last instruction
                case KeywordTypes.KW_NOP:
                    // can be ignored
                    break;
                case KeywordTypes.KW_STOP:
                    backend.EmitStop(cb);
                    break;
                case KeywordTypes.KW_MEMFENCE:
                    backend.EmitSynchronize(cb);
                    break;
                case KeywordTypes.KW_IMPORT:
                    // imports are processed while scanning the instruction range
                    break;
                case KeywordTypes.KW_TYPE:
                    {
                        // Emits the alias, enum or class, then assigns the resulting type, wrapped
                        // as a type value, to the type's name.
                        var typeDef = (InstructionNodes.TypeDef)ins;
                        var typeDesc = typeDef.descriptor;

                        QTypeInfo classType;
                        if (typeDesc.isAlias)
                        {
                            if (typeDesc.genericTypeParams == null)
                            {
                                backend.EmitComment(cb, string.Format("type {0} : {1}", typeDesc.name, typeDesc.aliasName));
                                classType = QTypeInfo.Parse(typeDesc.aliasName, TypeResolver, typeCache);
                            }
                            else
                            {
                                backend.EmitComment(cb, string.Format("type {0}[{2}] : {1}", typeDesc.name, typeDesc.aliasName, string.Join(",", typeDesc.genericTypeParams.Select(p => p.ToString()))));
                                // A generic alias binds each type parameter to a variable before
                                // the alias type is built.
                                classType = EmitGenericTypeAlias(cb, typeDesc);
                            }
                        }
                        else if (typeDesc.isEnum)
                        {
                            classType = EmitEnumDefinition(cb, typeDef);
                            ins = typeDef.ExitJump.Previous; // skip type block
                        }
                        else
                        {
                            classType = EmitClassDefinition(cb, typeDef);
                            ins = typeDef.ExitJump.Previous; // skip type block
                        }

                        // Stack order for the assignment: a reference to the name, then the type
                        // value, then the assignment.
                        backend.PushReference(cb, new Symbol(SymbolTypes.Variable, typeDesc.name));
                        backend.PushTypeName(cb, classType, false, true);
                        backend.EmitAssignment(cb, false, EncapsulateTypeInfo(classType));
                        break;
                    }

                case KeywordTypes.KW_MACRO:
                    {
                        var macro = (InstructionNodes.Macro)keyIns;
                        // A macro body produces no code; ins is moved to the node before the
                        // macro's exit jump.
                        ins = macro.ExitJump.Previous;
                        break;
                    }
                case KeywordTypes.KW_CATCH:
                    {
                        var @catch = (InstructionNodes.Catch)keyIns;
                        QTypeInfo exprType;
                        var arg = @catch.GetArgument(TypeResolver, typeCache, out exprType);
                        // A reference to the catch variable is pushed before the catch block
                        // opens, and the block is registered to close at the catch's exit jump.
                        backend.PushReference(cb, new Symbol(SymbolTypes.Variable, arg.name));
                        backend.BeginControlStructureBlock(ControlStructures.Catch, cb);
                        tryCatchEnds.Add(@catch.ExitJump, ins);
                        break;
                    }
                case KeywordTypes.KW_SWITCH:
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// A fixed cell result type expands into one output per element; any other result type
        /// gives a single output.
        /// </summary>
        private static QTypeInfo GetLambdaTypeInfo(OrderedDictionary<string, QTypeInfo> inputParams, QTypeInfo resultType)
        {
            return new FunctionTypeInfo()
            {
                inArgTypes = inputParams.Values.ToArray(),
                outArgTypes = resultType is FixedCellTypeInfo ? ((FixedCellTypeInfo)resultType).elemTypes : new QTypeInfo[] { resultType }
            };
        }

        /// <summary>
        /// Wraps a type as a type value that carries the original as its constant. TypeResolver and
        /// ReadClassDefinition unwrap this form.
        /// </summary>
        private static QTypeInfo EncapsulateTypeInfo(QTypeInfo typeInfo)
        {
            var qt = typeInfo.Copy();
            qt.typeSpec = QValue.Types.QVT_TYPEINFO;
            qt.constantValue = typeInfo; // encapsulate typeInfo in constant
            return qt;
        }

        private ModuleInfo FindModule(string module_name)
        {
            return modules.FirstOrDefault(mod => mod.moduleName == module_name);
        }

        /// <summary>
        /// Reports true when a member function is applied to a call of a variable that is one of
        /// the node's declared variables. The visitor returns false once that is found, which stops
        /// further descent.
        /// </summary>
        private static bool IsGeneralizedParametricReduction(ExpressionTreeNode searchExpr)
        {
            var isParametric = false;
            // detect any reference to a parametric type variable from a compound function call, 
            // we do not follow function calls with a generalized parametric types in reduction expressions.
            searchExpr.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, node =>
            {
                if (node.symbol.type == SymbolTypes.MemberFunction &&
                    node.children[0].symbol.type == SymbolTypes.Function &&
                    node.children[0].children[0].symbol.type == SymbolTypes.Variable &&
                    node.variables.ContainsKey((string)node.children[0].children[0].symbol.value))
                    isParametric = true;
                return !isParametric;
            });
            return isParametric;
        }

        /// <summary>
        /// A temporary ClassDef scope holds the type parameters while the alias is parsed, so their
        /// names resolve. It is popped without optimization even when parsing fails.
        /// </summary>
        private QTypeInfo EmitGenericTypeAlias(CodeBlock cb, Quasar.Computations.TypeDescriptor typeDescriptor)
        {
            var context = backend.CreateContext(ContextTypes.ClassDef, null, "typealias");
            PushContext(context);
            try
            {
                foreach (var typeParam in typeDescriptor.genericTypeParams)
                {
                    var paramType = EncapsulateTypeInfo(typeParam);
                    context.Add(backend.DefineVariable(VariableTypes.TypeName, typeParam.name, paramType));

                    backend.PushReference(cb, new Symbol(SymbolTypes.Variable, typeParam.name));
                    backend.PushTypeParameter(cb, typeParam);
                    backend.EmitAssignment(cb, false, paramType);
                }

                return new GenericTypeAlias(QTypeInfo.Parse(typeDescriptor.aliasName, TypeResolver), typeDescriptor.genericTypeParams);
            }
            finally
            {
                PopContext(null);
            }
        }

        /// <summary>
        /// Builds the class type from the TypeDef's field declarations, applying the dynamic and
        /// immutable flags and inheriting from the parent class if there is one. The type is cached
        /// under its name.
        /// </summary>
        private QTypeInfo ReadClassDefinition(InstructionNodes.TypeDef typeDef)
        {
            var typeDescriptor = typeDef.descriptor;
            var classDef = new TypedObjectInfo(program.module_name, typeDescriptor.name, ipLookup[typeDef]) { genericTypeParams = typeDescriptor.genericTypeParams };
            if (typeDescriptor.isDynamic) 
                classDef.flags |= TypedObjectInfo.TypedObjectFlags.Dynamic;
            var classDefTypeInfo = classDef.GetInstanceType();
            if (!typeDescriptor.isMutable)
                classDef.flags |= TypedObjectInfo.TypedObjectFlags.Immutable;


            // resolver function that replaces class type by typeRecursive
            TypeResolverDelegate typeRes = (string typeName, TypeResolverFlags flags, out bool isLocal) =>
            {
                if (typeName == classDef.name)
                {
                    isLocal = true;
                    return classDefTypeInfo;
                }
                else
                {
                    if (typeDescriptor.genericTypeParams != null)
                    {
                        TypeParameter typeParam;
                        if ((typeParam = typeDescriptor.genericTypeParams.FirstOrDefault(p => p.name == typeName)) != null)
                        {
                            isLocal = true;
                            return typeParam;
                        }
                    }

                    return TypeResolver(typeName, flags, out isLocal);
                }
            };

            if (typeDescriptor.parentClassName != null)
            {
                var parentDef = QTypeInfo.Parse(typeDescriptor.parentClassName, TypeResolver, typeCache).typedObjectDef;
                // The parent name must resolve to a type with a typed-object definition; anything
                // else raises an error.
                if (parentDef == null) throw new GenericCompilerException("Class expected for inheritance!");
                classDef.InheritFrom(parentDef);
            }

            for (var ins = typeDef.Next; ins != typeDef.ExitJump; ins = ins.Next)
            {
                var expr = (PostFixExpression)ins.Expr;
                // Every instruction in the body must be a single declaration of the form "name :
                // type"; any other form raises an error.
                if (expr == null || expr.symbols.Length != 1 || expr.symbols[0].type != SymbolTypes.VariableDecl)
                    throw new GenericCompilerException("Syntax error: expected: \"var : type\"!");

                var varDecl = (VariableDeclaration)expr.symbols[0].value;
                var qt = QTypeInfo.Parse(varDecl.typeString, typeRes, typeCache);
                // A field type written as a constant type value is converted to the type that
                // value describes.
                if (qt.typeSpec == QValue.Types.QVT_TYPEINFO && qt.constantValue.HasValue)
                    qt = Compiler.TypeInfoFromValue(qt.constantValue.Value);

                classDef.AddField(new TypedFieldInfo(varDecl.variableName, qt));
            }

            // insert type name into type cache
            typeCache.Cache(classDef.name, classDefTypeInfo);

            return classDefTypeInfo;
        }

        private QTypeInfo EmitClassDefinition(CodeBlock cb, InstructionNodes.TypeDef typeDef)
        {
            bool isLocal;
            // Uses the entry the pre-scan stored under the class name; TypeResolver unwraps it to
            // the class type.
            var classDef = TypeResolver(typeDef.descriptor.name, default(TypeResolverFlags), out isLocal);
            backend.EmitClassDefinition(cb, classDef);
            return classDef;
        }

        private QTypeInfo EmitAnonymousClassDefinition(CodeBlock cb, TypedObjectInfo classDef)
        {
            // A reference to the class name is pushed first, so the final assignment binds the
            // type value to that name.
            backend.PushReference(cb, new Symbol(SymbolTypes.Variable, classDef.name));
            var classDefTypeInfo = classDef.GetInstanceType();
            backend.EmitClassDefinition(cb, classDefTypeInfo);
            // insert type name into type cache
            typeCache.Cache(classDef.name, classDefTypeInfo);

            backend.EmitAssignment(cb, false, EncapsulateTypeInfo(classDefTypeInfo));

            return classDefTypeInfo;
        }

        private QTypeInfo EmitEnumDefinition(CodeBlock cb, InstructionNodes.TypeDef typeDef)
        {
            backend.EmitEnumDefinition(cb, (EnumTypeInfo)typeDef.TypeInfo);
            return ((EnumTypeInfo)typeDef.TypeInfo).GetInstanceType();
        }

        /// <summary>
        /// Yields successive definitions linked through ExitJump for as long as the name stays the
        /// same. For a chain f, f, g it yields both f definitions and stops at g.
        /// </summary>
        private IEnumerable<InstructionNodes.Function> EnumTargetFunctions(InstructionNodes.Function func)
        {
            var funcName = func.Name;
            while (func?.Name == funcName)
            {
                yield return func;
                func = func.ExitJump as InstructionNodes.Function;
            }
        }

        /// <summary>
        /// Emits one function definition chosen by the pre-scan or by kernel registration. It sets
        /// up the closure type, a fresh body scope with arguments and captured variables, and a
        /// global or local definition.
        /// </summary>
        private void EmitFunctionDefinition(CodeBlock cb, ref InstructionNode ins)
        {
            var func = (InstructionNodes.Function)ins;
            VariableInfo existingVar;
            // A function with no entry in the current scope produces no output here.
            if (!LocalContext.TryGetValue(func.Name, out existingVar))
                return;
            var fn = func.descriptor;
            // Host functions use the closure type of the descriptor stored on the variable when
            // there is one; other functions use their own.
            var enclosureType = fn.functionType == FunctionTypes.HostFunction ? (existingVar.fd ?? fn).closureVars : fn.closureVars;
            if (ins.Previous != null && ins.Previous.Type == InstructionTypes.II_METADATA)
            {
                var comment = (InstructionNodes.CommentMetadata)ins.Previous;
                existingVar.userComment = comment.text;

                // get meta description from function
                string metadescription = func.MetaDescription;
                if (metadescription.Length > 0)
                {
                    existingVar.userComment += "\n" + metadescription;
                }
            }

            try
            {
                var reprocessMultiplatformSupport = GetBackendProperty<bool>(CodeGeneratorProperties.ReprocessMultiplatformFunctions);

                // get last function definition only, but register all variables (the definition will be filled with each match)
                if (!reprocessMultiplatformSupport && existingVar.fd != null && this.ipLookup[func] != existingVar.fd.ip ||
                    reprocessMultiplatformSupport && existingVar.fd != null && existingVar.fd.functionType == FunctionTypes.KernelFunction && existingVar.fd.platformTargets == PlatformTargets.None)
                    return;

                if (reprocessMultiplatformSupport)
                {
                    // reprocess OpenCL functions
                    if (fn.functionType == FunctionTypes.KernelFunction && !program.kernelFunctions.ContainsKey(fn.refSymbol))
                        return;

                    if (fn.functionType == FunctionTypes.DeviceFunction && !program.kernelFunctions.ContainsKey(fn.refSymbol) && (fn.flags & (FunctionFlags.CalledFromGPU | FunctionFlags.CalledFromCPU)) == FunctionFlags.None)
                    {
                        return;
                    }
                }
                else if (fn.functionType == FunctionTypes.KernelFunction || fn.functionType == FunctionTypes.DeviceFunction)
                {
                    // emit code for function that was accessed from outside the GPU
                    fn = EnumTargetFunctions(func).Select(f => f.descriptor).FirstOrDefault(f => program.kernelFunctions.ContainsKey(f.refSymbol));
                    if (fn == null)
                        return;
                }

                // A closure type definition is emitted only for functions with captured variables
                // that use the lambda form or are kernel or device functions, and only when that
                // type belongs to this module.
                if (Utils_II.HasClosureVariables(fn))
                {
                    if (existingVar.flags.HasFlag(VariableFlags.UseLambdaExpression) || fn.functionType == FunctionTypes.KernelFunction || fn.functionType == FunctionTypes.DeviceFunction)
                    {
                        if (enclosureType.module_name == program.module_name)
                        {
                            if (fn.functionType == FunctionTypes.KernelFunction || fn.functionType == FunctionTypes.DeviceFunction)
                            {
                                // Kernel and device functions start from their own closure fields.
                                // They take fixed matrix sizes from the stored descriptor's field
                                // types and drop fields whose stored type is a type value.
                                enclosureType = fn.closureVars.Copy();
                                foreach (var varName in existingVar.fd.closureVars.fields.Keys)
                                {
                                    if (existingVar.fd.closureVars[varName].type.fixedMatrixSize != null)
                                        enclosureType[varName].type = existingVar.fd.closureVars[varName].type.Copy();
                                    if (existingVar.fd.closureVars[varName].type.typeSpec == QValue.Types.QVT_TYPEINFO)
                                    {
                                        // remove generic types
                                        enclosureType.fields.Remove(varName);
                                    }
                                }
                            }
                            else
                                enclosureType = existingVar.fd.closureVars.Copy();

                            enclosureType.name = enclosureType.name = fn.closureVars.name;
                            backend.EmitClosureTypeDefinition(cb, enclosureType);
                        }
                    }
                }

                // create new context
                var localContext = existingVar.context = backend.CreateContext(ContextTypes.Function, FindVar, fn.name);
                localContext.depth = LocalContext.depth + 1;
                localContext.fd = fn;
                PushContext(localContext); // this context will be POPed by 'yield break'

                // copy arguments into local context
                fn.inArgs.ForEach(arg => localContext.Add(backend.DefineVariable(VariableTypes.InputArgument, arg.name, arg.type)));
                fn.outArgs.Where(arg => !String.IsNullOrEmpty(arg.name)).ForEach(arg => localContext.Add(backend.DefineVariable(VariableTypes.OutputArgument, arg.name, arg.type)));
                fn.typeArgs.ForEach(typeParam => localContext.Add(backend.DefineVariable(VariableTypes.Variable, typeParam.name, typeParam)));

                // Functions that pass the global-function test are emitted as globals. Any other
                // function releases its existing value and is emitted as a local definition.
                if (existingVar.IsGlobalFunction(fn))
                {
                    backend.EmitGlobalFunctionDefinition(cb, existingVar, fn, localContext, func);
                }
                else
                {
                    // if variable has previously created context, e.g. inherited variables, it has become a local variable
                    backend.EmitVariableRelease(cb, existingVar);

                    // push closure variables back on the stack
                    if (enclosureType?.fields.Count > 0)
                    {
                        // The body scope is removed briefly while the closure assignment is
                        // emitted, so captured names resolve to the outer variables, and is then
                        // pushed back.
                        this.PopContext(null);
                        backend.EmitClosureVarAssignment(cb, enclosureType, null);
                        this.PushContext(localContext);
                    }

                    if (enclosureType?.fields.Count > 0)
                    {
                        enclosureType.fields.Values.ForEach((fieldInfo, index) =>
                        {
                            Context ctx;
                            var existingFieldVar = FindVar(fieldInfo.name, out ctx, false);
                            // Each captured variable gets a copy in the body scope. The copy keeps
                            // the outer role and descriptor, is flagged as a closure variable, and
                            // keeps the outer global flag.
                            var vi = backend.DefineVariable(existingFieldVar.type, fieldInfo.name, fieldInfo.type);

                            vi.flags = VariableFlags.IsClosureVariable | (existingFieldVar.flags & VariableFlags.IsGlobalVariable);
                            vi.fd = existingFieldVar != null ? existingFieldVar.fd : null; // also pass the function descriptor, since closure variables may hold functions!
                            localContext.Add(vi);
                        });
                    }

                    backend.EmitLocalFunctionDefinition(cb, existingVar, fn, localContext, func);
                }

                // The entry's role follows the emitted descriptor for kernel and device functions.
                switch (fn.functionType)
                {
                    case FunctionTypes.DeviceFunction:
                        existingVar.type = VariableTypes.DeviceFunction;
                        break;
                    case FunctionTypes.KernelFunction:
                        existingVar.type = VariableTypes.KernelFunction;
                        break;
                }
            }
            finally
            {
                // Once the try block is entered, ins always moves to the node before the exit
                // jump, even after an early return, so the body is not emitted again as ordinary
                // instructions.
                ins = func.ExitJump.Previous;
            }
        }

        private static bool IsGlobalFunction(VariableInfo vi, FunctionDescriptor fd)
        {
            return !vi.flags.HasFlag(VariableFlags.UseLambdaExpression) && fd != null && fd.functionType == FunctionTypes.HostFunction && vi.type == VariableTypes.Function;
        }

        /// <summary>
        /// Imports a module once and re-exports its globals on later imports. Source modules are
        /// compiled by a nested generator, native libraries are only referenced, and managed
        /// libraries are loaded by reflection into a scope of their own.
        /// </summary>
        private void ImportModule(CodeBlock cb, ModuleImportInfo moduleImportInfo, ModuleImportOptions options)
        {
            var moduleName = moduleImportInfo.moduleName;
            ModuleInfo module = FindModule(moduleName);
            if (module != null) // module has already been imported
            {
                // A repeated import copies the module's recorded globals into the current scope,
                // unless the module was imported with IgnoreInSymbolSearch, and then emits the
                // import again.
                if (!module.importOptions.HasFlag(ModuleImportOptions.IgnoreInSymbolSearch))
                    // add global variables to current execution context
                    // some information may be lost during this import!
                    module.globals.ForEach(vi => LocalContext.Add(vi));

                backend.EmitImport(cb, module);
                return;
            }

            var file_name = moduleImportInfo.moduleFileName;
            var ext = Path.GetExtension(file_name).ToLower();
            switch (moduleImportInfo.type)
            {
                case ModuleTypes.SourceCodeModule:
                    {
                        // modules are compiled separately
                        Context innerMostContext;
                        // The importer's innermost scope is removed while the sub-module compiles
                        // and is pushed back in finally. The sub-generator shares this stack, and
                        // its Compile pushes the sub-module's scope, which then sits below the
                        // restored scope.
                        innerMostContext = PopContext(null);
                        try
                        {
                            var moduleType = ext == ".q" ? ModuleTypes.SourceCodeModule : ModuleTypes.SourceCodeModule;
                            var pool = program.pool;
                            var subModuleProgram = pool[moduleName];
                            // The sub-module's compiler comes from the first compiler context
                            // whose descriptor names that module as its declaring module; First
                            // raises an error if there is none.
                            var subCompiler = compiler.Contexts.First(ctx => ctx.fd.declaring_module == moduleName).compiler;
                            var subCodeGen = new CodeGenerator(subCompiler, backend.CreateNew(subCompiler), Target, contexts);

                            // With a custom output file and a C++ backend, the sub-module writes
                            // moduleName.cpp next to the importer's output file, and the file name
                            // is printed.
                            if (backend.CustomOutputSourceCodeFileNameSet && subCodeGen.backend is Quasar.Compiler.Backends.Cpp.HLCppBackend)
                            {
                                subCodeGen.backend.OutputSourceCodeFileName = Path.Combine(Path.GetDirectoryName(backend.OutputSourceCodeFileName), moduleName + ".cpp");
                                Console.WriteLine("Generating: " + subCodeGen.backend.OutputSourceCodeFileName);
                            }

                            // Sharing the id and the module list keeps modules compiled by the
                            // sub-generator visible to this generator.
                            subCodeGen.randomId = randomId;
                            subCodeGen.modules = modules;
                            module = subCodeGen.Compile(subModuleProgram, moduleType);

                            // Each non-builtin name from the sub-module's scope is duplicated by
                            // the backend, recorded as a module global, and added to the
                            // importer's scope.
                            foreach (var name in subCodeGen.LocalContext.Keys)
                            {
                                var vi = subCodeGen.LocalContext[name];
                                if (vi.builtinType)
                                    continue;
                                var mvi = backend.DuplicateVariable(subCodeGen, vi);
                                module.globals.Add(mvi);
                                innerMostContext.Add(mvi);
                            }

                            // do not import main function into current program
                            LocalContext.Remove("main");

                            backend.EmitImport(cb, module);
                            backend.EmitRun(cb, module);
                            // The sub-module's own Compile registered an entry under this name
                            // when it started, so earlier entries are removed and replaced by the
                            // finished module.
                            modules.RemoveAll(m => m.moduleName == moduleName);
                            modules.Add(module);
                        }
                        finally
                        {
                            PushContext(innerMostContext);
                        }
                        break;
                    }

                case ModuleTypes.NativeLibrary:
                    backend.EmitImport(cb, backend.CreateModule(moduleImportInfo));
                    break;
                case ModuleTypes.ManagedLibrary:
                    // The importer's scope is popped while a new Global scope for the library is
                    // pushed. The DllImporter callbacks define the library's functions and values
                    // in that new scope.
                    Context tmp;
                    tmp = PopContext(null);
                    try
                    {
                        module = backend.CreateModule(moduleImportInfo);
                        module.isAssembly = true;
                        module.importOptions = options;
                        module.assemblyTypes = new List<Type>();

                        PushContext(backend.CreateContext(ContextTypes.Global, FindVar, moduleName));
                        var asm = Quasar.Computations.Runtime.ExternalInterface.ImportDllModule(file_name, new DllImporter(this, module), false, true);
                        module.assembly = asm;

                        foreach (var asm_type in asm.GetTypes().Where(type => type.IsPublic))
                        {
                            // Only public types with a static public run method taking two
                            // parameters are recorded, and each of them receives an import and a
                            // run call.
                            var main = asm_type.GetMethod("run", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
                            if (main == null || main.GetParameters().Length != 2) continue;

                            module.assemblyTypes.Add(asm_type);
                            backend.EmitImport(cb, module);
                            backend.EmitRun(cb, asm_type);
                        }

                        modules.Add(module);

                        // Only when the options equal IgnoreInSymbolSearch exactly is the
                        // library's scope popped again; otherwise it stays on the stack below the
                        // restored scope.
                        if (options == ModuleImportOptions.IgnoreInSymbolSearch) PopContext(null);
                    }
                    finally
                    {
                        PushContext(tmp);
                    }
                    break;

                default:
                    throw new NotSupportedException("Unsupported file extension for 'import' keyword!");
            }
        }


        // search for name in all contexts from inner to outer.
        // variables from outer contexts will yield function closures.
        private VariableInfo FindVar(string varName, out Context containingContext, bool throwErrorIfNotFound = true)
        {
            // The first match wins, so inner names hide outer ones. With throwErrorIfNotFound
            // false, a missing name returns null with a null context.
            foreach (var ctx in contexts.ToArray())
                if (ctx.ContainsKey(varName))
                {
                    containingContext = ctx;
                    return ctx[varName];
                }

            // not found
            if (throwErrorIfNotFound)
                throw new GenericCompilerException("Variable not defined: '" + varName + "'!");

            containingContext = null;
            return null;
        }

        /// <summary>
        /// Reuses an existing closure type whose fields match the given list in order, by name and
        /// type. Without a field list it always creates a new, empty type named closureN at the
        /// given position.
        /// </summary>
        private TypedObjectInfo GenerateClosureType(int ip, List<TypedFieldInfo> fields = null)
        {
            TypedObjectInfo closureType = null;
            if (fields != null)
                // check, if previous closure type is structurally equivalent to current closure type
                closureType = closureTypes.FirstOrDefault(p => p.fields.Values.SequenceEqual(fields, new TypedFieldEqualityComparer()));

            if (closureType == null)
            {
                // create new closure type
                closureType = new TypedObjectInfo(program.module_name, String.Format("closure{0}", ++_closureCnt), ip);
                closureTypes.Add(closureType);

                // copy field definitions
                if (fields != null)
                    foreach (var field in fields)
                        closureType.AddField(field);
            }

            return closureType;
        }

        public List<ModuleInfo> Modules
        {
            get { return modules; }
        }

        /// <summary>
        /// Execution is handed entirely to the backend.
        /// </summary>
        public void Run(IComputationEngine computationEngine, RunFlags flags = RunFlags.None)
        {
            backend.RunGeneratedProgram(computationEngine, flags);
        }

        /// <summary>
        /// A property the backend does not report gives default(T), which is false for bool.
        /// </summary>
        private T GetBackendProperty<T>(CodeGeneratorProperties property)
        {
            object value;
            if (backend.GetProperty(property, out value))
                return (T)value;
            return default(T);
        }

        /// <summary>
        /// Two fields are equal when their names and types match. The hash XORs the name and type
        /// hashes, so equal fields hash alike.
        /// </summary>
        private sealed class TypedFieldEqualityComparer : IEqualityComparer<TypedFieldInfo>
        {
            public bool Equals(TypedFieldInfo x, TypedFieldInfo y)
            {
                return x.name == y.name && x.type.Equals(y.type);
            }

            public int GetHashCode(TypedFieldInfo obj)
            {
                return obj.name.GetHashCode() ^ obj.type.GetHashCode();
            }
        }

        internal Stack<Context> Contexts
        {
            get { return contexts; }
        }

        /// <summary>
        /// Dictionary indexing throws for a node that is not in the current module's instruction
        /// list.
        /// </summary>
        internal int LookupIP(InstructionNode node)
        {
            return ipLookup[node];
        }

        /// <summary>
        /// Receives callbacks while a managed library is loaded. It writes into the scope that was
        /// innermost when it was constructed, which ImportModule has just pushed for the library,
        /// and records each definition as a module global.
        /// </summary>
        private sealed class DllImporter : Quasar.Computations.Runtime.IModuleImportInterface
        {
            private readonly CodeGenerator codeGen;
            private readonly ModuleInfo module;
            private readonly Context LocalContext;
            private readonly Backend backend;

            public DllImporter(CodeGenerator codeGen, ModuleInfo moduleInfo)
            {
                this.codeGen = codeGen;
                this.module = moduleInfo;
                this.LocalContext = codeGen.LocalContext;
                this.backend = codeGen.backend;
            }

            public void OnFunctionImport(string name, TypedMethodInfo methodInfo, string moduleFileName, bool isOverloaded)
            {
                var declaringTypeName = methodInfo.boundMethod.DeclaringType.FullName;
                // An imported method becomes an ExternalFunction entry whose module name is the
                // full name of the method's declaring type and whose bound method is kept in efd.
                var vi = backend.DefineVariable(VariableTypes.ExternalFunction, name, declaringTypeName, QTypeInfo.Unspecified, VariableFlags.None);
                vi.efd = methodInfo;
                LocalContext[name] = vi;
                module.globals.Add(vi);
            }

            public void OnVariableImport(string name, QValue value, QTypeInfo type)
            {
                VariableInfo vi;
                // Imported type values become TypeName entries flagged IsImportedType, whose type
                // holds the imported value. Every other value becomes a Constant of the reported
                // type.
                if (value.type == QValue.Types.QVT_TYPEINFO)
                    vi = backend.DefineVariable(VariableTypes.TypeName, name, module.moduleName, new QTypeInfo(QValue.Types.QVT_TYPEINFO, value), VariableFlags.IsImportedType);
                else
                    vi = backend.DefineVariable(VariableTypes.Constant, name, module.moduleName, type, VariableFlags.None);

                LocalContext[name] = vi;
                module.globals.Add(vi);
            }

            public void OnClassImport(TypedObjectInfo objectInfo)
            {
            }

            public void OnMethodImport(TypedObjectInfo objectInfo, TypedMethodInfo methodInfo, MethodInfo dotNetMethod)
            {
            }

            public void OnFieldImport(TypedObjectInfo objectInfo, TypedFieldInfo fieldInfo, MemberInfo dotNetField)
            {
            }

            public bool FindType(string typeName, out QTypeInfo typeInfo)
            {
                // Type names from the library are resolved through the generator's scopes and type
                // cache.
                typeInfo = QTypeInfo.Parse(typeName, codeGen.TypeResolver, codeGen.typeCache);
                return typeInfo != null;
            }

            T Quasar.Computations.Runtime.IModuleImportInterface.QueryObject<T>()
            {
                return default(T);
            }

            void Quasar.Computations.Runtime.IModuleImportInterface.OnBeginModule(Type type)
            {
            }

            void Quasar.Computations.Runtime.IModuleImportInterface.OnEndModule()
            {
            }
        }

        /// <summary>
        /// Adds one rule in front of the default checker: $ftype applied to "__host__" is
        /// unsatisfiable, and $ftype applied to any other string gives default(Validity). Every
        /// other assertion goes to the default checker.
        /// </summary>
        class InternalValidityChecker : IValidityChecker
        {
            IValidityChecker defaultValidityChecker = new DefaultValidityChecker();

            public Validity CheckValidity(BasicBlock bb, ExpressionTreeNode assertion)
            {
                if (assertion.IsFunction("$ftype", 1) && assertion.children[0].symbol.type == SymbolTypes.String)
                {
                    switch ((string)assertion.children[0].symbol.value)
                    {
                        case "__host__":
                            return Validity.Unsatisfiable;
                        default:
                            return default(Validity);
                    }
                }
                return defaultValidityChecker.CheckValidity(bb, assertion);
            }

            public BooleanExpr GetImplicitAssertions(BasicBlock bb, IEnumerable<ExpressionTreeNode> variables)
            {
                return defaultValidityChecker.GetImplicitAssertions(bb, variables);
            }

            public  void OnEvidenceProvided(BasicBlock bb, ExpressionTreeNode assertion, bool isTrue, bool lying, bool isUserDefined)
            {
            }
        }
    }
}
