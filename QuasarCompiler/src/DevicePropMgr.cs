using system = System;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using Quasar.Compiler;
using System.Reflection;
using Quasar.Remoting;
using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Computations.CPU;

namespace Quasar.Compiler
{
	/// <summary>
	/// Attached to message enum members. The code is the key used in the configuration's
	/// disabled-message lists.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class ErrCodeAttribute:Attribute
	{
		public string code;
		public string description;
		public InformationLevel level;

		public ErrCodeAttribute (string code)
		{
			this.code = code;
		}
		public ErrCodeAttribute (string code, InformationLevel level)
		{
			this.code = code;
			this.level = level;
		}
		public ErrCodeAttribute (string code, InformationLevel level, string description)
		{
			this.code = code;
			this.level = level;
			this.description = description;
		}
		
	}

    /// <summary>
    /// Holds the spelling of one option for each C++ back-end compiler, on enum members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class BackEndCompilerOptionAttribute : Attribute
    {
        public string msvc;
        public string gcc;
        public string clang;

        public BackEndCompilerOptionAttribute()
        {
        }

        /// <summary>
        /// The options of each compiler, e.g. [BackEndCompilerOption(gcc: "-msse2", clang: "-msse2", msvc: "/arch:SSE")].
        /// </summary>
        public BackEndCompilerOptionAttribute(string gcc = null, string clang = null, string msvc = null)
        {
            this.gcc = gcc;
            this.clang = clang;
            this.msvc = msvc;
        }
    }



	/// <summary>
	/// Class that contains the compiler settings valid for a particular execution of the translation
	/// </summary>
	public class CompilerSettings : MarshalByRefObject, ITransferable
	{
        /// <summary>
        /// Indicate to the parser and typesystem that it is accepted to use internal variable names
        /// </summary>
        public bool ParserAcceptsInternalVariableNames;
        /// <summary>
        /// Gets or sets the platform target.
        /// </summary>
        /// <value>The platform target.</value>
        public PlatformTargets PlatformTarget = PlatformTargets.Default;
        /// <summary>
        /// Gets or sets the runtime target ( plain C code for the declarative function execution )
        /// </summary>
        /// <value>The runtime target.</value>
        public QuasarRuntimeTarget RuntimeTarget;
        /// <summary>
        /// Flag that indicates if operations who are marked as optimizable (reductions, etc.) in the code of the imported module that
        /// is compiled should be marked as such and displayed to the user
        /// </summary>
        public bool DisplayExpressionOptimizationsInImportedModules;
        /// <summary>
        /// Should while-loops and repeat-loops be automatically executed in a serialized way?
        /// </summary>
        public bool AutoWhileRepeatLoopSerialization;
        /// <summary>
        /// Should the compiler perform a full unroll of (small) loops to optimize the code
        /// </summary>
        public bool EnableAggressiveSpecialization;
        /// <summary>
        /// Display additional information
        /// </summary>
        public bool VerboseOutput;
        /// <summary>
        /// Signals that the compilerSettings are currently in use by a remote compilerservice
        /// </summary>
        public bool IsRemoteCompilation = false;
        /// <summary>
        /// Skips the type system analysis phase - i.e. resulting in partial or wrong compilation results.
        /// </summary>
        public bool SkipPhaseII = false;
        /// <summary>
        /// Skip all expression optimizations ("Phase III"), and also the code generation steps ("Phase IV")
        /// </summary>
        public bool SkipPhaseIIIandIV = false;
        /// <summary>
        /// Force the back-end compiler to rebuild the binary, do not rely on compilation cache
        /// </summary>
        public bool ForceRebuild;

        /// <summary>
        /// Transform Windows paths before processing, make it safer to use Quasar on different platforms (at least make this attempt)
        /// </summary>
        public bool OSAgnosticPathHandling;

        /// <summary>
        /// Gets or sets the type environment provided by an embedding process that uses the Quasar Compiler as a library
        /// </summary>
        /// <value>The type environment.</value>
        public TypeSystem.TypeEnvironment typeEnvironment;
        /// <summary>
        /// Gets or sets the execution context.
        /// </summary>
        /// <value>The execution context.</value>
        public RuntimeSystem.ComputationPreference computationPreference;
        /// <summary>
        /// Saves every resulting typed (i.e., annotated) Abstract-Syntax-Tree into a file, e.g. 'myfilename.typed.quiode'
        /// </summary>
        public bool SaveTypeInformation = false;
        /// <summary>
        /// Report all errors ocurring during parsing, rather than failing at the first error. Attention: in the case that ReportMultipleErrors == true,
        /// the result is NOT valid Abstract-Syntax-Tree!
        /// </summary>
        public bool ReportMultipleErrors;
        /// <summary>
        /// Enables the parser to cache previous results, and decide which parts of the file need to be recompiled in the case of a change.
        /// The cache is stored in the .filename.ast file
        /// </summary>
        public bool EnableIncrementalCompilation = false;
        /// <summary>
        /// Suppress the invokation of 'nvcc' in the case that 'cuda' is chosen as a target.
        /// </summary>
        public bool SuppressExternalCompilation = false;
        /// <summary>
        /// Don't output the string that represents the logging of the expression transformations during expression optimization in the terminal
        /// </summary>
        public bool SuppressTransformLogging = false;
        /// <summary>
        /// Gets a value indicating whether the resulting primary output shall be kept in memory, rather than to dump it to the file system.
        /// In the case that this property is set, the FileCompilationResults-object that is returned will contain a byte[] with the contents
        /// </summary>
        /// <value><c>true</c> if keep output in memory; otherwise, <c>false</c>.</value>
        public bool KeepOutputInMemory { get; set; }

        /// <summary>
        /// Signalize, that only a AST with lexical scopes shall be built (i.e. scoping of language constructs like 'import')
        /// </summary>
        public bool ParsingOnly = false;

        /// <summary>
        /// Not read from the configuration. Reset restores it to false.
        /// </summary>
        public bool DisableLambdaToRegularConversion = false;

        #region Configurable parameters ( * ) decide whether code is generated and optimized at all! These are upper-level / general directives

        /// <summary>
        /// (*) Generate out-of-bound array accesses? Can affect all types of arrays (static, semi-static, or dynamic). Accesses to variables of type ArrayType and ImmutableArrayType are affected.
        /// </summary>
        public bool PerformOutOfBoundChecks       = (bool)ConfigurationSystem.Compiler["COMPILER_PERFORM_BOUNDSCHECKS"];
        /// <summary>
        /// (*) Enables the checking for NaN and infinity values during certain operations (such as divisions, etc.)
        /// </summary>
        public bool PerformNanOrInfChecks   = (bool)ConfigurationSystem.Compiler["COMPILER_PERFORM_NAN_INF_CHECKS"];
        /// <summary>
        /// (*) Should NaNs be checked after arithmetic operations are performed?
        /// </summary>
        public bool PerformNanChecks        = (bool)ConfigurationSystem.Compiler["COMPILER_PERFORM_NAN_CHECKS"];
        /// <summary>
        /// (*) Allow the derivation of reductions in the code and generate optimized code for them, instead of directly replacing them with function calls to ReduceOp...
        /// </summary>
        public bool PerformReductions       = (bool)ConfigurationSystem.Compiler["COMPILER_PERFORM_REDUCTIONS"];
        /// <summary>
        /// (*) Should the code be line-to-line compiled (i.e., assuming that every expression is already as simple as possible), or should some complex expressions be tried to simplify (small integer addition, etc.).
        /// </summary>
        public bool SimplifyExpressions           = (bool)ConfigurationSystem.Compiler["COMPILER_SIMPLIFY_EXPRESSIONS"];
        /// <summary>
        /// (*) Display warnings in Quasar's console?
        /// </summary>
        public bool ShowWarnings = (bool)ConfigurationSystem.Compiler["COMPILER_DISPLAY_WARNINGS"];

        /// <summary>
        /// (*) Should the code transformations performed by the expression optimizer be logged AND displayed.
        /// The code optimization must be enabled for these messages to show.
        /// </summary>
        public bool DisplayExpressionOptimizations = (bool)ConfigurationSystem.Compiler["COMPILER_DISPLAY_REDUCTIONS"];
        /// <summary>
        /// (*) List of the warning message types to mute / hide. The list contains the warning message codes, which are declared in WarningTypes.cs.
        /// </summary>
        public BitArray ShowWarningMsgTypesBits = ParseMessageFilterSettings<WarningTypes>("COMPILER_DISABLED_WARNINGS");

        /// <summary>
        /// (*) List of the performance hint message types to mute / hide. The list contains the warning message codes, which are declared in PerformanceHints.cs.
        /// </summary>
        public BitArray ShowPerformanceHintMsgTypesBits = ParseMessageFilterSettings<PerformanceHints>("COMPILER_DISABLED_PERFORMANCEHINTS");

        /// <summary>
        /// (*) List of the informational message types to mute / hide. The list contains the warning message codes, which are declared in InformationMsgTypes.cs.
        /// </summary>
        public BitArray ShowInformationMsgTypesBits = ParseMessageFilterSettings<InformationMsgTypes>("COMPILER_DISABLED_INFORMATIONMSGS");

        /// <summary>
        /// (*) List of the optimization message types to mute / hide. The list contains the optimization message codes, which are declared in OptimizationMsgTypes.
        /// </summary>
        public BitArray ShowOptimizationMsgTypesBits = ParseMessageFilterSettings<OptimizationMsgTypes>("COMPILER_DISABLED_OPTIMIZATIONMSGS");


        /// <summary>
        /// (*) Should any optimizations be done with and to the code at all?
        /// </summary>
        public bool OutputOptimizedFile           = (bool)ConfigurationSystem.Compiler["COMPILER_OUTPUT_OPTIMIZED_FILE"];
        /// <summary>
        /// (*) Enable the expression optimizer to automatically copy statements inside the body of for-loops (which will later be identified as kernels) in the code to the GPU device
        /// </summary>
        public bool AutoKernelGeneration = (bool)ConfigurationSystem.Compiler["COMPILER_EXPRESSION_OPTIMIZER"];
        /// <summary>
        /// (*) Enable the automatic parallelization of for-loops that are free of data dependencies.
        /// </summary>
        public bool AutoForLoopParallelization = (bool)ConfigurationSystem.Compiler["COMPILER_AUTO_FORLOOP_PARALLELIZATION"];
        /// <summary>
        /// (*) Enable the inlining of *.Exec(...) method invocations. Otherwise, the lambda expressions are simple executed as regular method calls
        /// </summary>
        public LambdaExpressionInlining LambdaExpressionInlining = ParseEnumVal<LambdaExpressionInlining>("COMPILER_LAMBDAEXPRESSION_INLINING");

        /// <summary>
        /// Not read from the configuration. Reset restores it to true.
        /// </summary>
        public bool ConstantParamPropagationToFunctions = true;

        /// <summary>
        /// Should function pointers be used to call kernel functions?
        /// </summary>
        public UseFunctionPointers UseFunctionPointers = ParseEnumVal<UseFunctionPointers>("COMPILER_USEFUNCTIONPOINTERS");

        /// <summary>
        /// (*) Should the Quasar compiler show missed code optimization opportunities?
        /// </summary>
        public bool ShowMissedOptOpportunities = (bool)ConfigurationSystem.Compiler["COMPILER_SHOW_MISSED_OPT_OPPORTUNITIES"];

		/// <summary>
		/// (*) Select the level of safety that the compiler shall assume for reduction operations.
		/// </summary>
        public ReductionSafetyLevels ReductionSafetyLevel = ParseEnumVal<ReductionSafetyLevels>("COMPILER_REDUCTION_SAFETYLEVEL");

		/// <summary>
		/// (*) Select with what assumption, regarding memory alignment of vector data, the compiler should operate.
		/// </summary>
		public VectorAlignmentAssumptions VectorAlignmentAssumption = ParseEnumVal<VectorAlignmentAssumptions>("COMPILER_VECTORALIGNMENT");

        /// <summary>
        /// (*) Above this threshold, for-loops are converted to kernel calls.
        /// </summary>
        public int AutoKernelGeneratorThreshold = (int)ConfigurationSystem.Compiler["COMPILER_AUTOKERNELGEN_THRESHOLD"];

        /// <summary>
        /// Readonly and always true from the initializer, yet Reset can still overwrite it through
        /// reflection.
        /// </summary>
        public readonly bool EnableKernelDynamicMemory = true;

        /// <summary>
        /// (*) Should implementations / binaries be cached?
        /// </summary>
        public bool EnableQBinGeneration          = (bool)ConfigurationSystem.Compiler["COMPILER_QBIN_GENERATION"];
        /// <summary>
        /// Indicates the optimization level that the compiler should use when generating the IL code. (Optimizazion at high levels require additional memory!)
        /// </summary>
        public OptimizationLevels OptimizationLevel = ParseEnumVal<OptimizationLevels>("COMPILER_OPTIMIZATIONLEVEL");
		/// <summary>
		/// (*) Enables the parallel compilation of independent kernel implementations / e.g. in each quir assembly
		/// </summary>
		public bool EnableParallelBackendCompilation = (bool)ConfigurationSystem.Compiler["COMPILER_BACKEND_PARALLELCOMPILATION"];
        


        /// <summary>
        /// (*) Controls whether the automatic transform log (with its details, the introduces intermediate functions etc.) are printed after a compilation 
        /// or not.
        /// </summary>
        public TransformLogVerbosityLevel TransformLogVerbosityLevel =
             ParseEnumVal<TransformLogVerbosityLevel>("TRANSFORM_LOG_VERBOSITY_LEVEL");

        /// <summary>
        /// (*) Enable the tuning suggestions engine, which checks hardware and algorithmic characteristics and provides suggestions to the user 
        /// about how performance can be improved.
        /// </summary>
        public bool EnableTuningSuggestions           = (bool)ConfigurationSystem.Compiler["COMPILER_TUNING_SUGGESTIONS"];


        #endregion

        #region Back-end compiler settings and extensions

        /// <summary>
        /// Enum settings below throw at construction if the configured name is invalid. See
        /// ParseEnumVal.
        /// </summary>
        public CPUBackEndCompiler CPUBackEnd = ParseEnumVal<CPUBackEndCompiler>("COMPILER_BACKEND_CPU");
        public CUDABackEndCompiler CUDABackEnd = ParseEnumVal<CUDABackEndCompiler>("COMPILER_BACKEND_CUDA");
        public OpenCLBackEndCompiler OpenCLBackEnd = ParseEnumVal<OpenCLBackEndCompiler>("COMPILER_BACKEND_OPENCL");

        public bool BackEndGenerateHumanReadableCode = (bool)ConfigurationSystem.Compiler["COMPILER_BACKEND_GENERATE_HUMAN_READABLE_CODE"];

        public bool BackEndOutputLineInfo = (bool)ConfigurationSystem.Compiler["COMPILER_BACKEND_OUTPUTLINEINFO"];

        #region GPU specific compiler options 

        /// <summary>
        /// sm_path means the architecture is taken from the detected device at compile time.
        /// </summary>
        public BackEndCUDATargetGPUArchitectures CUDATargetGPUArchitecture = ParseEnumVal<BackEndCUDATargetGPUArchitectures>("CUDA_BACKEND_TARGETGPUARCHITECTURE"); // Choose the target GPU architecture / compute capability version to invoke CUDA's PTX/cufe/ptxas with
        public BackEndCUDAPTXVersion     CUDATargetPTXVersion        = ParseEnumVal<BackEndCUDAPTXVersion>("CUDA_BACKEND_PTXVERSION"); // Choose which version of the PTX virtual language to output


        /*
         * CUDA only compiler options::
         */
        public bool CUDATargetFlushToZero                    = (bool)ConfigurationSystem.Compiler["CUDA_BACKEND_FLUSHTOZERO"]; // numbers too small to be represented as normalized single-precision numbers to zero < specific to CUDA
        public bool CUDATargetPrecisionDivision              = (bool)ConfigurationSystem.Compiler["CUDA_BACKEND_PRECISIONDIVISION"];
        public bool CUDATargetPrecisionSqrt                  = (bool)ConfigurationSystem.Compiler["CUDA_BACKEND_PRECISIONSQRT"];
        public bool CUDATargetFastMath                       = (bool)ConfigurationSystem.Compiler["CUDA_BACKEND_FASTMATH"];
        public bool CUDATargetEnableDynamicParallelism       = (bool)ConfigurationSystem.Compiler["CUDA_BACKEND_DYNAMICPARALLELISM"];
        public bool CUDATargetEnableCooperativeGroups        = (bool)ConfigurationSystem.Compiler["CUDA_BACKEND_COOPERATIVEGROUPS"];
        public bool CUDATargetEnableCooperativeGroupsTccDriver = (bool)ConfigurationSystem.Compiler["CUDA_BACKEND_COOPERATIVEGROUPS_TCCDRIVER"];
        public bool CUDATargetEnableWarpShuffling            = (bool)ConfigurationSystem.Compiler["CUDA_BACKEND_WARPSHUFFLING"];
        
        public BackEndOptimizationModes BackEndCUDAOptimizationMode = ParseEnumVal<BackEndOptimizationModes>("CUDA_BACKEND_OPTIMIZATIONMODE");

        #endregion
        #region CPU specific compiler options

        public BackEndCPUArchitectures       BackEndCPUArchitecture = ParseEnumVal<BackEndCPUArchitectures>("CPU_BACKEND_ARCHITECTURE"); // MSVC: http://msdn.microsoft.com/en-us/library/7t5yh4fd.aspx Intel: http://software.intel.com/en-us/node/522873 GCC: (native: -march=native),
        public BackEndFloatingPointModels      BackEndCPUFloatingPointModel = ParseEnumVal<BackEndFloatingPointModels>("CPU_BACKEND_FLOATINGPOINTMODEL");

        public BackEndOptimizationModes      BackEndCPUOptimizationMode = ParseEnumVal<BackEndOptimizationModes>("CPU_BACKEND_OPTIMIZATIONMODE");
        public BackEndCPUTunings             BackEndCPUTuning = ParseEnumVal<BackEndCPUTunings>("CPU_BACKEND_TUNING");

        public BackEndGenerateAssemblySettings BackEndGenerateAssembly = ParseEnumVal<BackEndGenerateAssemblySettings>("CPU_BACKEND_GENERATEASSEMBLY");
        public BackEndCPUCppStandards          BackEndCPUCppStandard = ParseEnumVal<BackEndCPUCppStandards>("CPU_BACKEND_CPPSTANDARD");

        #endregion
        #endregion

        #region Configurable parameters ( * ) decide whether code is generated and optimized at all! These are upper-level / general directives

        #region Runtime Configuration
        /// <summary>
        /// The runtime configuration may be absent, for example when only the compiler is loaded;
        /// both sizes then fall back to 0.
        /// </summary>
        public int KernelDynamicMemory                 = ConfigurationSystem.Runtime == null ? 0 : (int)ConfigurationSystem.Runtime["RUNTIME_KERNEL_DYNAMICMEMORY"];
        public int KernelDynamicMemoryMaxBlocksize     = ConfigurationSystem.Runtime == null ? 0 : (int)ConfigurationSystem.Runtime["RUNTIME_KERNEL_DYNAMICMEMORY_MAXBLOCKSIZE"];
        #endregion

        #endregion

        #region Constructors

        public CompilerSettings ()
		{
		}

        #endregion

        #region Clone method clones the referenced object but not the deeper objects, like arrays etc.
		
		/// <summary>
		/// A shallow copy. The BitArray filters, typeEnvironment and computationPreference stay
		/// shared, so changing a message filter on the clone also changes it on the original.
		/// </summary>
		public CompilerSettings Clone ()
		{
            return base.MemberwiseClone() as CompilerSettings;
		}

        #endregion

        #region Config Filters / Parameters etc. / Parsing methods / helpers

        private static T ParseEnumVal<T>(string text) where T:struct
        {
            T val;

            // The match is case-insensitive. A missing key or a numeric string is handed to
            // Enum.TryParse as it stands, so a number in the configuration is accepted even if it
            // names no member.
            if (Enum.TryParse<T>((string)ConfigurationSystem.Compiler[text], true, out val) == false)
            {
                StringBuilder str = new StringBuilder();

                str.AppendFormat("The value for compiler setting '{0}' is invalid ('{1}')! ", text, ConfigurationSystem.Compiler[text]);
                str.AppendFormat("Allowed values are");

                bool first = true;
                // Lists every member name so the message shows the allowed spellings, for example
                // "Allowed values are: 'A', 'B'."
                foreach (string s in Enum.GetNames(typeof(T)))
                {
                    str.Append(first ? ": " : ", ");
                    str.AppendFormat("'{0}'", s);
                    first = false;
                }

                str.Append(". Check Quasar.config.xml.");

                // This runs from field initializers, so a bad configuration value makes every
                // CompilerSettings construction fail, including the one made by Reset.
                throw new ApplicationException(str.ToString());
            }

            return val;
        }

        /// <summary>
        /// Gets a custom attribute for a given enum element (usually only one is used, so we return the first attribute that we find)
        /// </summary>
        /// <param name="elem">Elem.</param>
        public static ErrCodeAttribute GetErrCodeAttribute<T> (T elem) where T:struct
		{
			// Throws a NullReferenceException if elem is not a named member (for example a
			// combined or out-of-range value), because GetField returns null.
			FieldInfo field = typeof(T).GetField (elem.ToString(), BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField);

			object[] attrs = field.GetCustomAttributes(typeof(ErrCodeAttribute), false);

			if (attrs != null && attrs.Length > 0)
			{
				// Only the first ErrCodeAttribute is used, and inherited attributes are not
				// considered.
				return (ErrCodeAttribute)attrs[0];
			}

			return null;

		}

        /// <summary>
        /// Parses the message filter settings and rasterizes them into a BitSet (as WarningTags, PerformanceHints, (...) are just bits anyway)
        /// </summary>
        /// <returns>The message filter settings.</returns>
        /// <param name="text">Text.</param>
        private static BitArray ParseMessageFilterSettings<T>(string text) where T:struct
        {
            string commaseparated = (string)ConfigurationSystem.Compiler[text];
            // Assumes every filter enum declares a member named "Count" whose value equals the
            // number of entries; Enum.Parse throws if it is missing, so a new filter enum must
            // follow this convention.
            int    numElements    = (int)Enum.Parse(typeof(T), "Count"); // convention, "ErrorCode.Count" is the last enum value, i.e. contains the number of entries

            // All bits start true, meaning every message type is shown unless its code appears in
            // the configured list.
            BitArray    bits       = new BitArray(numElements, true);
            
            Dictionary<string, T> enumEntries = new Dictionary<string, T>();

            // precompute the enum entries
            foreach(var e in Enum.GetValues(typeof(T)))
            {
                ErrCodeAttribute attr = GetErrCodeAttribute<T>((T)e);
                
                if (attr != null)  // all error messages have this entry but not all others (reserved for future use)
                {
                    // If two members share a code, the later one in Enum.GetValues order
                    // overwrites the earlier mapping.
                    enumEntries[attr.code] = (T)e; // insert code -> enum into Map
                }
            }
            
            // Codes are split on commas only, with no trimming, so "W1, W2" yields " W2", which
            // does not match and is silently ignored. An empty setting yields one empty entry and
            // disables nothing.
            string[] kws = commaseparated.Split(new char[1] {','});
            
            // set the bits that correspond to warnings that shall be ignored
            foreach (string kw in kws)
            {
                T outElem;

                // Unknown codes are skipped without error. Only enum members carrying an
                // ErrCodeAttribute can be disabled.
                if (enumEntries.TryGetValue(kw, out outElem))
                {
                    // Uses the enum's numeric value as the bit index, so every attributed member
                    // must have a value below Count or this throws.
                    bits[ Convert.ToInt32 ( outElem ) ] = false;
                }
            }

            return bits;
        }

        #endregion

        #region Config-file parsing, specific setting selection

        /// <summary>
        /// Loads computation engine settings from the given configuration file.
        /// 
        /// Consider the format for engines:
        /// 
        /// <quasar>
        ///  <computation-engine>
        ///    <cpu-device />    <- use the OpenMP-parallalized CPU, if present
        ///    <opencl-device /> <- use any OpenCL device that is available
        ///    <cuda-device />   <- use the CUDA device, if possible
        ///  </computation-engine>
        /// </quasar>
        /// </summary>
        public void LoadFromXmlConfigFile(string configFilename)
        {
            RuntimeSystem.LocateFileDirs dirs = RuntimeSystem.LocateFileDirs.None;
            List<string> possibleLocations = new List<string>();

            string configFile = configFilename;

            // Only a bare name is resolved, as "<name>.device.xml", through the device search
            // locations. A name with any extension is loaded as given, relative to the current
            // directory.
            if (Path.GetExtension(configFile) == string.Empty)
            {
                configFile = string.Format("{0}.device.xml", configFilename);

                if (!RuntimeSystem.LocateFile(ref configFile, ref possibleLocations, RuntimeSystem.LocateFileDirs.QuasarSystemDir, out dirs))
                {
                    throw new InvalidOperationException(String.Format("Could not find device config file '{0}'!", Path.GetFileName(configFile)));
                }
            }


            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            doc.XmlResolver = null;
            doc.Load(configFile);

            XmlElement engines = (doc.SelectSingleNode("/quasar/computation-engine") as XmlElement);

            if (engines == null)
            {
                // Reports the name as passed in, not the resolved path.
                throw new InvalidOperationException(string.Format("XML Config file '{0}' does not contain a valid <computation-engine> tag!", configFilename));
            }
            else
            {

                // Starts from host-only and ORs in one flag per device tag, so the file replaces
                // any earlier target rather than adding to it. An empty engine element leaves only
                // the host.
                PlatformTarget = PlatformTargets.CPU;

                // check the devices
                foreach (XmlElement deviceTag in engines.SelectNodes("*").OfType<XmlElement>())
                {
                    // Element names are case-sensitive. Unknown tags are ignored, and repeated
                    // tags are harmless because the flags are ORed.
                    switch (deviceTag.Name)
                    {
                        case "cpu-device":
                            PlatformTarget |= PlatformTargets.CPU;
                            break;
                        case "opencl-device":
                            string type = deviceTag.GetAttribute("type");

                            // Only the exact value "nvidia" selects the NVIDIA OpenCL target. A
                            // missing attribute gives an empty string and therefore the generic
                            // target.
                            if (type == "nvidia")
                            {
                                PlatformTarget |= PlatformTargets.NVidia_OpenCL;
                            }
                            else
                            {
                                PlatformTarget |= PlatformTargets.Generic_OpenCL;
                            }
                            break;
                        case "cuda-device":
                            PlatformTarget |= PlatformTargets.NVidia_CUDA;
                            break;
                        case "xilinx-device":
                            PlatformTarget |= PlatformTargets.Xilinx_FPGA_HLS;
                            break;
                    }
                }
            }
        }

        #endregion

        #region Filtering of warnings/messages

        /// <summary>
        /// Determines whether this instance is warning enabled the specified warning.
        /// </summary>
        /// <returns><c>true</c> if this instance is warning enabled the specified warning; otherwise, <c>false</c>.</returns>
        /// <param name="warning">Warning.</param>
        public bool IsWarningEnabled(WarningTypes warning)
        {
			// Always show generic warnings
			if (warning == WarningTypes.Generic)
			{
				// Generic messages cannot be muted, even when their bit is cleared.
				return true;
			}

            // Throws ArgumentOutOfRangeException for a value at or beyond the enum's Count.
            return ShowWarningMsgTypesBits[ (int) warning ];
        }

        /// <summary>
        /// Determines whether this instance is performance hint enabled the specified performanceHint.
        /// </summary>
        /// <returns><c>true</c> if this instance is performance hint enabled the specified performanceHint; otherwise, <c>false</c>.</returns>
        /// <param name="performanceHint">Performance hint.</param>
        public bool IsPerformanceHintEnabled(PerformanceHints performanceHint)
        {
			// Always show genric performance hints
			if (performanceHint == PerformanceHints.Generic)
			{
				return true;
			}

            return ShowPerformanceHintMsgTypesBits[(int)performanceHint];
        }

        /// <summary>
        /// Determines whether this instance is information message enabled for the specified information type
        /// </summary>
        public bool IsInformationMsgEnabled(InformationMsgTypes information)
        {
            return ShowInformationMsgTypesBits[(int)information];
        }

        /// <summary>
        /// Determines whether this instance is optimization message enabled for the specified optimization type
        /// </summary>
        public bool IsOptimizationMsgEnabled(OptimizationMsgTypes optimizationMsg)
        {
            return ShowOptimizationMsgTypesBits[(int)optimizationMsg];
        }

        #endregion

        #region Reset CompilerSettings, bring it back to what was configured in Quasar.config.xml (loaded from external file)

        /// <summary>
        /// Reset this instance to the default (== the ones configured in Quasar.config.xml) value.
        /// </summary>
        public void Reset()
        {
            // A fresh instance re-reads every configured default through the field initializers.
            CompilerSettings def = new CompilerSettings();

            // GetFields returns only public instance fields, so the KeepOutputInMemory property
            // and the private state are not reset.
            FieldInfo[] fields = this.GetType().GetFields();

            foreach (FieldInfo field in fields)
            {
                // Only primitive and enum fields are restored. The BitArray filters and other
                // reference fields keep their current values. Readonly fields are still written
                // through reflection.
                if (field.FieldType.IsPrimitive || field.FieldType.IsEnum)
                {
                    // The targets chosen by LoadFromXmlConfigFile or by the caller survive a
                    // reset.
                    if (field.Name != "RuntimeTarget" && field.Name != "PlatformTarget")
                    {
                        field.SetValue(this, field.GetValue(def));
                    }
                }
            }

        }

        #endregion

        #region Technology mapping and active compiler settings mapping (choose across different potential compiler setting combinations)

            /// <summary>
            /// If the result is true, we are going to invoke a backend compiler for the GPU
            /// </summary>
            private bool CompileForGPU
            {
                get
                {
                    // The Xilinx and OpenMP flags alone do not count as GPU compilation.
                    return (PlatformTarget & (PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_OpenCL | PlatformTargets.AMD_OpenCL | PlatformTargets.Generic_OpenCL)) > 0;
                }
            }

        /// <summary>
        /// Returns null when not compiling for a GPU. Callers must check for null before using the
        /// result.
        /// </summary>
        internal system.Version GetCUDATargetGPUArchitectureVersion()
        {

            if (!CompileForGPU)
            {
                return null;
            }
            else
            {
                // sm_path takes the compute capability of the device CuMgr reports instead of a
                // fixed architecture.
                if (CUDATargetGPUArchitecture == BackEndCUDATargetGPUArchitectures.Default)
                {
                    return Quasar.Computations.CUDA.CuMgr.CUDAComputeCapability;
                }
                else
                {
                    // Removes the "sm_" prefix and splits the digits, for example sm_35 gives 35,
                    // which becomes major 3 and minor 5; sm_75 gives 7.5. This relies on every
                    // other member being named sm_ followed by exactly two digits.
                    string capabilityVersion = CUDATargetGPUArchitecture.ToString().Substring(3); // we convert sm_XY => XY, i.e., 35 -> 3.5
                    int    capabilityVersionNumber = int.Parse(capabilityVersion);

                    return new system.Version(capabilityVersionNumber / 10, capabilityVersionNumber % 10);
                }

            }
        }

        internal string GetCUDATargetGPUArchitecture()
        {
            if (!CompileForGPU)
            {
                // Without a GPU target, a fixed placeholder architecture is returned.
                return "sm_10";
            }

            if (this.CUDATargetGPUArchitecture == BackEndCUDATargetGPUArchitectures.Default)
            {
                return string.Format("sm_{0}{1}", Quasar.Computations.CUDA.CuMgr.CUDAComputeCapability.Major, Quasar.Computations.CUDA.CuMgr.CUDAComputeCapability.Minor);
            }
            else
            {
                return this.CUDATargetGPUArchitecture.ToString();
            }
        }
 
        /// <summary>
        /// Returns the shared memory per block in bytes. The value is 32 KB when not compiling for
        /// a GPU.
        /// </summary>
        internal int GetCUDATargetGPUMaxSharedMemoryPerBlock()
        {
            if (!CompileForGPU)
            {
                return 32768;
            }

            system.Version gpuArchitecture = GetCUDATargetGPUArchitectureVersion();

            // Scales the version to three digits, for example 7.5 gives 750 and 7.0 gives 700, so
            // the thresholds below read as compute capabilities 7.2 and 7.0.
            int    computeCapabilityNumber = gpuArchitecture.Major*100 + gpuArchitecture.Minor*10;

            // The CompileForGPU test repeats the early return above and is always true here.
            if (this.CompileForGPU && computeCapabilityNumber >= 720)
            {
                return 64 * 1024;
            }
            else if (this.CompileForGPU && computeCapabilityNumber >= 700 && computeCapabilityNumber < 720)
            {
                return 48 * 1024;
            }

            // Below 7.0 the limit is 32 KB per block.
            return 32768;
        }

        /// <summary>
        /// Returns the shared memory per multiprocessor in bytes, using the same capability
        /// thresholds as the per-block limit.
        /// </summary>
        internal int GetCUDATargetGPUMaxSharedMemoryPerSM()
        {
            if (!CompileForGPU)
            {
                return 48 * 1024;
            }

            system.Version gpuArchitecture = GetCUDATargetGPUArchitectureVersion();

            int computeCapabilityNumber = gpuArchitecture.Major * 100 + gpuArchitecture.Minor * 10;

            if (this.CompileForGPU && computeCapabilityNumber >= 720)
            {
                return 64 * 1024;
            }
            else if (this.CompileForGPU && computeCapabilityNumber >= 700 && computeCapabilityNumber < 720)
            {
                // Volta
                return 92 * 1024;
            }
            
            // Pascal, Maxwell, Kepler
            return 48 * 1024;
            
        }

        /// <summary>
        /// A fixed value, independent of the selected architecture.
        /// </summary>
        public int GetCUDAWarpSize()
        {
            return 32;
        }

        /// <summary>
        /// A fixed value, independent of the selected architecture.
        /// </summary>
        public int GetCUDATargetGPUMaxThreadsPerBlock()
        {
            return 1024;
        }

        /// <summary>
        /// A fixed value. It is the same as the per-block limit and does not vary by architecture.
        /// </summary>
        public int GetCUDATargetGPUMaxThreadsPerSM()
        {
            return 1024;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Serializes every field through AltSerializer, so each field type must be supported by it
        /// for remote compilation to work.
        /// </summary>
        void ITransferable.SerializeToStream(System.IO.Stream stream)
        {
            var binFmt = new AltSerialize.AltSerializer (stream);
            binFmt.Serialize (this);
        }

        byte[] ITransferable.SerializeToByteArray()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ((ITransferable)this).SerializeToStream(ms);
                // The helper receives the stream after writing. Its position is then at the end.
                return TransferableHelpers.ToByteArray(ms);
            }
        }

        /// <summary>
        /// The counterpart of SerializeToByteArray. The cast throws if the data holds a different
        /// type.
        /// </summary>
        public static CompilerSettings Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                var fmt = new AltSerialize.AltSerializer(ms);
                return (CompilerSettings)fmt.Deserialize();
            }
        }

        #endregion
    }
}
