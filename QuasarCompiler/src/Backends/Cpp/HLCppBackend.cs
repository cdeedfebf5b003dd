/*
 * Turns a compiled Quasar program into a C++ source file and a matching header by filling named
 * placeholders in two embedded template files. The constructor reads backend options, gives each
 * kernel function generator a `_cuda` or `_cpu` suffix, and builds the internal type name tables.
 * BeginCodeGeneration must run first: it stores the program, code generator and type environment,
 * picks the output file name and opens the writer. EmitGlueCode then processes the `.cpp` template
 * and the `.h` template. Each placeholder is bound to a Skeleton method that writes imports,
 * usings, declarations or statements taken from the local context and the import list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using System.IO;
using Quasar.TypeSystem;
using Quasar.Utils;
using Quasar.Compiler.Backends.Templates;
using Backend = Quasar.Compiler.Backends;
using Quasar.Computations;
#pragma warning disable 1998, 0693, 1587 

namespace Quasar.Compiler.Backends.Cpp
{   using rvar_desc = TypedObjectInfo;
    using Expression = HLCppBackend.Expression;
    using Reference = HLCppBackend.Reference;
    using VariableInfo = HLCppBackend.VariableInfo;
    using Function = InstructionNodes.Function;
    using ParametrizedExpression = HLCppBackend.ParametrizedExpression;
    using ModuleInfo = HLCppBackend.ModuleInfo;
    using Context = HLCppBackend.Context;


    
    internal partial class HLCppBackend : SourceCodeBackend, ICodeGeneratorBackend
    {
        /// <summary>
        /// Set by BeginCodeGeneration together with codeGen and program; the Skeleton callbacks
        /// read them, so they are null until that call.
        /// </summary>
        protected TypeEnvironment typeEnvironment;
        protected CodeGenerator codeGen;

        /// <summary>
        /// Opened on the .cpp output file by BeginCodeGeneration; EmitGlueCode wraps it in
        /// indentedWriter for the source template.
        /// </summary>
        protected StreamWriter writer;
        protected CompiledProgram program;
        protected Compiler compiler;
        protected CompilerSettings compilerSettings;
        protected bool emitReductionForGlobalFunction = true;
        /// <summary>
        /// Written verbatim into the header right after the forward declaration banner by
        /// SkeletonWriteGlobalFuncForwardDecl.
        /// </summary>
        protected StringBuilder functionPredeclarations = new StringBuilder();

        /// <summary>
        /// With a Helios target the user file name given to the constructor lands here; otherwise
        /// it stays null and BeginCodeGeneration derives it from the program.
        /// </summary>
        protected String outputSourceCodeFileName;
        protected String outputBinaryFileName;
        /// <summary>
        /// Module name after DecorateModuleName; passed as an argument to both the source and
        /// header templates.
        /// </summary>
        protected String decorated_module_name;
        /// <summary>
        /// Set only by the pch option; when null or empty the use_pch template setting is false and
        /// pch_filename is empty.
        /// </summary>
        protected String pchFileName;
        protected IndentedWriter indentedWriter;
        protected bool hasMain;
        protected bool generateExecutable;
        protected bool heliosTarget;
        protected bool regenerateCppCode;
        protected ProfilingModes profilingMode;
        /// <summary>
        /// Maps each parsed internal type to its C++ name; filled in the constructor, skipping a
        /// type whose parsed form is already present.
        /// </summary>
        protected Dictionary<QTypeInfo, string> internalTypes = new Dictionary<QTypeInfo, string>();
        /// <summary>
        /// Maps each internal type name to the same C++ name prefixed with coreLib-&gt;; Add throws
        /// if InternalTypeNames repeats a name.
        /// </summary>
        protected Dictionary<string, string> internalTypeMapping = new Dictionary<string, string>();
        protected OrderedDictionary<string, TypedObjectInfo> userTypeDefinitions = new OrderedDictionary<string, TypedObjectInfo>();
        protected List<EnumTypeInfo> userEnumDefinitions = new List<EnumTypeInfo>();
        /// <summary>
        /// Modules the program uses; GetNonAssemblyImports filters it for the include and using
        /// directives.
        /// </summary>
        protected List<ModuleInfo> imports = new List<ModuleInfo>();
        /// <summary>
        /// The generator that received the _cpu suffix in the constructor; if several do, the last
        /// one is kept.
        /// </summary>
        protected Backend.CUDA.CuKernelFunctionGen cppKernelFunctionGen;
        protected int lazyExpressions;
        private readonly HashSet<int> referencedLabels = new HashSet<int>();
        private HashSet<string> processedFunctions = new HashSet<string>();
        private PushExpressionDelegate pushExpressionFunction;
        internal static HashSet<string> CppKeywords;

        internal static HashSet<string> AdditionalReservedWords = new HashSet<string>() {
            "quasar", "forward", "call_speed_test", "SizeInBytes", "backward"
        };

        private static readonly Dictionary<string, string> customBuiltinFuncMapping = new Dictionary<string, string>()
        {
            { "empty", "empty" },
            { "StringBuilder", "quasar_impl::StringBuilder" },
            { "String_append", "quasar_impl::StringBuilder_append" }


        };

        private static readonly Dictionary<string, string> customBuiltinMathFuncMapping = new Dictionary<string, string>()
        {
            { "s_gamma", "std::tgamma" },
            { "v_gamma", "std::tgamma" },
            { "m_gamma", "std::tgamma" },
            { "modulo", "quasar_impl::Math::Modulo" },
            { "ipow", "quasar_impl::Math::Pow" }
        };

        /// <summary>
        /// Consulted in the constructor: an internal type listed here takes the mapped name, e.g.
        /// vector becomes QVector and its internalTypeMapping entry coreLib-&gt;QVector, while
        /// unlisted names keep their own spelling.
        /// </summary>
        private static readonly Dictionary<string, string> customBuiltinTypeMapping = new Dictionary<string, string>()
        {
            { "vector", "QVector" },
            { "matrix", "QMatrix" },
            { "string", "QString" },
            { "Math", "Math" },
            { "StringBuilder", "QStringBuilder" }


        };

        private static readonly HashSet<string> ignoredCodeAttributes = new HashSet<string>()
        {
            "platform", "tensorshape"
        };

        public const string typePostFix = "_TYPE";
        public const string enumPostFix = "_ENUM";
        protected const string MAIN_MODULE = "main";
        protected const int ALL_ARGS = -1;

        /// <summary>
        /// Maps Quasar constant names to C++ expressions, e.g. pi becomes ((scalar)M_PI) and gpu
        /// becomes the wide string literal _T("gpu").
        /// </summary>
        public readonly Dictionary<string, string> globalConstants =
            new Dictionary<string, string>() { { "_", "QValue()" }, { "pi", "((scalar)M_PI)" }, { "true", "true" }, { "false", "false" }, { "eps", "M_EPS" }, { "nan", "NAN" },
            { "posinfty", "INFINITY" }, { "neginfty", "NEG_INFINITY" }, { "null", "QValue::UntypedNullptr" }, { "nullptr", "QValue::TypedNullptr" }, { "gpu", "_T(\"gpu\")" }, { "cpu", "_T(\"cpu\")" }, { "auto", "_T(\"auto\")" } };

        protected const bool backendSupportsDollarSign = false;

        public HLCppBackend(Compiler compiler, bool generateExecutable, bool heliosTarget = false, String userOutputFileName = null, ProfilingModes profilingMode = ProfilingModes.None,
            string options = null)
        {
            // The user file name fills only one of the two output names: the C++ source for a
            // Helios target, the binary otherwise.
            if (heliosTarget) outputSourceCodeFileName = userOutputFileName;
            else outputBinaryFileName = userOutputFileName;

            this.heliosTarget = heliosTarget;
            this.profilingMode = profilingMode;
            this.compiler = compiler;
            this.generateExecutable = generateExecutable;
            this.compilerSettings = compiler.Settings;
            
            // Options are semicolon-separated key=value pairs and pch is the only accepted key, so
            // "pch=stdafx.h" sets pchFileName, while "pch", an unknown key or a trailing semicolon
            // (which leaves an empty entry) throws.
            if (options != null)
            {
                foreach (var opt in options.Split(';'))
                {
                    var opt_kvp = opt.Split('=');
                    if (opt_kvp.Length != 2) throw new GenericCompilerException("HLC++ backend: invalid options: " + options);
                    switch (opt_kvp[0])
                    {
                        case "pch":
                            pchFileName = opt_kvp[1];
                            break;
                        default:
                            throw new GenericCompilerException("HLC++ backend: invalid option: " + opt_kvp[0]);
                    }
                }
            }
            
            var kf = compiler.kernelFunctionCompilers.First();
            
            // A CuKernelFunctionGen whose PlatformTarget has the NVidia_CUDA bit gets the _cuda
            // suffix; every other generator gets _cpu and is stored as cppKernelFunctionGen.
            foreach (KernelFunctionCompiler kfc in compiler.kernelFunctionCompilers)
            {
                var cu = kfc.Generator as Backend.CUDA.CuKernelFunctionGen;
                if (cu != null && (kfc.Generator.PlatformTarget & PlatformTargets.NVidia_CUDA) > 0) cu.functionSuffix = "_cuda";
                else
                {
                    cu.functionSuffix = "_cpu";
                    cppKernelFunctionGen = cu;
                }
            }

            // Each internal type name is parsed to key internalTypes and is also stored by name in
            // internalTypeMapping.
            foreach (var typeName in QTypeInfo.InternalTypeNames)
            {
                var tt = QTypeInfo.Parse(typeName);
                string cppType;
                if (!customBuiltinTypeMapping.TryGetValue(typeName, out cppType)) cppType = typeName;
                if (!internalTypes.ContainsKey(tt)) internalTypes.Add(tt, cppType);
                internalTypeMapping.Add(typeName, "coreLib->" + cppType);
            }
        }

        /// <summary>
        /// Must run before EmitGlueCode, since it stores the state the Skeleton callbacks read and
        /// opens writer on the output file.
        /// </summary>
        public void BeginCodeGeneration(CompiledProgram program, CodeGenerator codeGen, TypeEnvironment typeEnvironment)
        {
            this.typeEnvironment = typeEnvironment;
            this.codeGen = codeGen;
            this.program = program;
            this.decorated_module_name = DecorateModuleName(program.module_name);

            // Keeps a name given to the constructor for a Helios target; otherwise asks the
            // program for its HLCppSourceFile name.
            outputSourceCodeFileName = outputSourceCodeFileName ?? program.GetFileName(CompiledProgram.FileTypes.HLCppSourceFile);
            
            regenerateCppCode = false;
            if (File.Exists(outputSourceCodeFileName))
            {
                var fileInfo = new FileInfo(outputSourceCodeFileName);
                if (fileInfo.LastWriteTimeUtc > new FileInfo(program.source_filename).LastWriteTimeUtc)
                {
                    // zaenkrat izklopljeno, ker ni zagotovljeno, da je originalno kompilirana Quasar koda enaka skozi verzije jezika ...
                }
            }

            regenerateCppCode = true;

            // Creating the StreamWriter creates or truncates the output file at once.
            this.writer = new StreamWriter(outputSourceCodeFileName);

        }

        public void EmitGlueCode()
        {
            // When nothing is regenerated, the statements collected in every backend Context of
            // codeGen.Contexts are discarded and no file is written.
            if (!regenerateCppCode)
            {
                foreach (var context in codeGen.Contexts.AsEnumerable().Reverse().OfType<Context>())
                {
                    context.statements.Clear();
                }
                return;
            }

            // The template and the Skeleton callbacks share this writer, so the output of each
            // callback lands where its placeholder stands.
            indentedWriter = new IndentedWriter(writer, 0);
            // The reader is disposed right after the TemplateEngine is built, before any Process
            // call.
            var templateStream = GetType().Assembly.GetManifestResourceStream("Quasar.src.Compiler.Backends.Cpp.HLCppTemplate.cpp");
            TemplateEngine template;
            using (var reader = new StreamReader(templateStream))
            {
                template = new TemplateEngine(reader, indentedWriter);
            }

            // The code generator's current local context, cast to the backend Context; most
            // callbacks read variables from it.
            var localContext = (Context)codeGen.LocalContext;
            // outputSourceCodeFileName is set in BeginCodeGeneration, so the first branch is
            // normally taken: the name of the module's header without ".h" (prog.hl.cpp has the
            // header prog.h), which the source includes. The fallback strips two extensions from
            // the binary file name, e.g. "mod.qlib.dll" becomes "mod".
            string moduleFileName = outputSourceCodeFileName != null
                ? Path.GetFileNameWithoutExtension(GetHeaderFileName(outputSourceCodeFileName))
                : Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(program.GetFileName(CompiledProgram.FileTypes.HLNativeExecutable)));

            // Selects this module's declared globals: kernel and device functions, functions held
            // as lambda expressions, non-enum type names and plain variables. The same predicate
            // drives the declaration, export, cleanup and header forward declaration, so those
            // four stay in step.
            Predicate<VariableInfo> globalVarDecl = vi =>
                (vi.type == CodeGenerator.VariableTypes.KernelFunction
                || vi.type == CodeGenerator.VariableTypes.DeviceFunction
                || (vi.type == CodeGenerator.VariableTypes.Function && vi.flags.HasFlag(CodeGenerator.VariableFlags.UseLambdaExpression))
                || (vi.type == CodeGenerator.VariableTypes.TypeName && !vi.flags.HasFlag(CodeGenerator.VariableFlags.IsEnumType))
                || vi.type == CodeGenerator.VariableTypes.Variable)
                && vi.declared && vi.module_name == program.module_name;

            // bool.ToString writes "True" or "False", unlike the lowercase strings written for
            // use_pch and target_library.
            bool useKernelDynMem = program.kernelFunctions.Values.Any(kf => (kf.flags & FunctionFlags.UseDynamicMemory) > 0);
            template.Settings["use_kernel_dyn_mem"] = useKernelDynMem.ToString();
            template.Settings["use_pch"] = !string.IsNullOrEmpty(pchFileName) ? "true" : "false";
            template.Settings["pch_filename"] = pchFileName ?? string.Empty;
            template.Settings["dll"] = string.Empty;
            template.Settings["target_library"] = !generateExecutable ? "true" : "false";
            // "True" when at least one kernel function has any GPU platform bit set.
            template.Settings["has_ptx"] = (program.kernelFunctions.Count(kf => (kf.Value.platformTargets & PlatformTargets.GPU) > 0) > 0).ToString();
            // The compiler is loaded only when profiling is on and the target is not Helios.
            template.Settings["load_compiler"] = profilingMode == ProfilingModes.None || heliosTarget ? "false" : "true";
            template.Settings["profiling_mode"] = EnumToString<ProfilingModes>("PROFILE", profilingMode);
            template.Settings["use_embedded_resources"] = heliosTarget.ToString();

            template.Add("INSERT_USINGS", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteUsings(indentedWriter, localContext)));
            template.Add("INSERT_MODULEIMPORTS", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteModuleImports(indentedWriter)));
            template.Add("INSERT_STATEMENTS", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteBodyStatements(indentedWriter, codeGen.Contexts)));
            template.Add("INSERT_GLOBALTYPEIMPL", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteGlobalTypeImpls(indentedWriter)));
            template.Add("INSERT_GLOBALFUNCTIONDECL", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteGlobalFuncDecl(indentedWriter, localContext)));
            template.Add("INSERT_GLOBALVARDECL", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteGlobalVarDecl(indentedWriter, localContext, globalVarDecl)));
            template.Add("INSERT_GLOBALVAREXPORTS", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteGlobalVarExports(indentedWriter, localContext, globalVarDecl)));
            template.Add("INSERT_GLOBALVARCLEANUP", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteGlobalVarCleanup(indentedWriter, localContext, globalVarDecl)));
            // Registered with 1 where the others use 0, and the only callback that reads args[0],
            // which it hands to SkeletonWriteUsingsCleanup.
            template.Add("INSERT_USINGS_CLEANUP", 1, new TemplateEngine.CallbackTemplateDelegate2((functionName, args) => SkeletonWriteUsingsCleanup(indentedWriter, args[0])));
            template.Add("INSERT_MAINCALL", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteMainCall(indentedWriter, localContext)));

            // Any computation preference other than CPU makes cuda the target passed to the
            // template sections.
            string computationTarget = compilerSettings.computationPreference != RuntimeSystem.ComputationPreference.CPU ? "cuda" : "cpu";
            // insert_content receives target, module name, header base name and decorated module
            // name; insert_main, run only for executables, gets the same without the file name.
            template.Process("insert_content", new string[] { computationTarget, program.module_name, moduleFileName, decorated_module_name });
            if (generateExecutable)
            {
                template.Process("insert_main", new string[] { computationTarget, program.module_name, decorated_module_name });
            }

            // The header gets its path from GetHeaderFileName, uses its own template and writer,
            // and is closed when the using block ends.
            using (TextWriter headerWriter = new StreamWriter(GetHeaderFileName(outputSourceCodeFileName)))
            {
                templateStream = GetType().Assembly.GetManifestResourceStream("Quasar.src.Compiler.Backends.Cpp.HLCppTemplate.h");
                var headerIndentedWriter = new IndentedWriter(headerWriter, 0);
                using (var headerReader = new StreamReader(templateStream))
                {
                    template = new TemplateEngine(headerReader, headerIndentedWriter);
                }

                template.Settings["dll"] = string.Empty;
                template.Add("INSERT_IMPORTS", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteImports(headerIndentedWriter)));
                template.Add("INSERT_USINGS", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteUsings(headerIndentedWriter, localContext)));
                template.Add("INSERT_GLOBALTYPEDECL", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteGlobalTypeDecls(headerIndentedWriter)));
                template.Add("INSERT_GLOBALTYPEFORWARDDECL", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteGlobalTypeForwardDecls(headerIndentedWriter)));
                template.Add("INSERT_GLOBALFUNCTIONFORWARDDECL", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteGlobalFuncForwardDecl(headerIndentedWriter, localContext)));
                template.Add("INSERT_GLOBALVARFORWARDDECL", 0, new TemplateEngine.CallbackTemplateDelegate2((name, args) => SkeletonWriteGlobalVarForwardDecl(headerIndentedWriter, localContext, globalVarDecl)));
                // The header's insert_content receives no target, only module name, header base
                // name and decorated module name.
                template.Process("insert_content", new string[] { program.module_name, moduleFileName, decorated_module_name });
            }
        }

        #region Code Generating Steps

        /// <summary>
        /// Keeps only managed libraries and source code modules; imports of any other module type
        /// get neither an include nor a using directive.
        /// </summary>
        private IEnumerable<ModuleInfo> GetNonAssemblyImports()
        {
            return imports.Where(import => import.moduleType == ModuleTypes.ManagedLibrary || import.moduleType == ModuleTypes.SourceCodeModule || import.moduleType == ModuleTypes.SourceCodeModule);
        }

        /// <summary>
        /// Writes used modules
        /// </summary>
        private void SkeletonWriteImports(IndentedWriter indentedWriter)
        {
            // For Helios targets the include is moduleName.h, otherwise the file name part of the
            // module's header path; Distinct means two imports resolving to the same header give
            // one #include.
            var lines = GetNonAssemblyImports().Select(moduleInfo => heliosTarget ? moduleInfo.moduleName + ".h" : Path.GetFileName(GetHeaderFileName(moduleInfo.fileName)));
            foreach (var module in lines.Distinct())
            {
                indentedWriter.WriteLine(string.Format("#include \"{0}\"", module));
            }
        }

        /// <summary>
        /// Writes usings for some modules
        /// </summary>
        private void SkeletonWriteUsings(IndentedWriter indentedWriter, Context localContext)
        {
            // Each kept import gets a using namespace directive for its decorated module name.
            foreach (var moduleInfo in GetNonAssemblyImports())
            {
                indentedWriter.WriteLine("using namespace quasar_impl::{0};", DecorateModuleName(moduleInfo.moduleName));
            }

            // Every local-context variable belonging to an imported module then gets its own using
            // declaration, with the name passed through DecorateFunctionName.
            var moduleNames = new HashSet<string>(GetNonAssemblyImports().Select(moduleInfo => moduleInfo.moduleName));

            foreach (VariableInfo varName in localContext.Values.Where(vi => moduleNames.Contains(vi.module_name)))
            {
                indentedWriter.WriteLine("using quasar_impl::{0}::{1};", DecorateModuleName(varName.module_name), DecorateFunctionName(varName.name, varName.module_name));
            }
        }

        /// <summary>
        /// Writes all requested PInvoked modules
        /// </summary>
        private void SkeletonWriteModuleImports(IndentedWriter indentedWriter)
        {

            // Each imported DLL is loaded at runtime by file name only, with its directory
            // dropped.
            foreach (ModuleImportInfo importedModule in program.importedDllLibraries)
            {
                // skip loading of Quasar Runtime library
                string fileName = Path.GetFileName(importedModule.moduleFileName);
                if (fileName == "Quasar.Runtime.dll") continue;
                indentedWriter.WriteLine("host->LoadBinaryModule(_T(\"{0}\"), nullptr);", fileName);
            }
        }

        private void SkeletonWriteGlobalFuncForwardDecl(IndentedWriter writer, Context localContext)
        {

            // The banner and the collected predeclarations come first, then declarations for this
            // module's functions and device functions.
            writer.WriteLine("// Forward function declarations");
            writer.WriteLine(functionPredeclarations.ToString());

            var functions = from varName in localContext.Keys
                            where localContext[varName].type == CodeGenerator.VariableTypes.Function || localContext[varName].type == CodeGenerator.VariableTypes.DeviceFunction
                            let vi = (VariableInfo)localContext[varName]
                            where vi.module_name == program.module_name
                            select vi;

            // Only members that have statements are emitted, and the one named main is skipped.
            foreach (var member in functions.Where(vi => vi.statements != null && vi.name != MAIN_MODULE))
            {
                var memberFunc = (VariableInfo)member;
                // For an ordinary function, the text of its first statement plus a semicolon
                // serves as the forward declaration; a device function instead writes its
                // typeDefinitions text, if any.
                if (memberFunc.type == CodeGenerator.VariableTypes.Function)
                {
                    writer.WriteLine(memberFunc.statements[0].ToString() + ";");

                }
                else
                    if (memberFunc.typeDefinitions != null)
                        writer.WriteLine(memberFunc.typeDefinitions);
            }

        }

        #endregion
	}
}
