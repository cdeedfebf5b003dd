/*
 * Compiles a C++ source stream into a stub program for the Quasar runtime, and provides the
 * type-check and scope-lookup helpers used elsewhere in the compiler. CompileCppStream parses the
 * file and scans each top-level statement. Exported device and kernel functions become
 * FunctionDescriptors, each registered through CreateStub. Their argument types come from
 * ParseCppArgumentDecl, which relies on the shared cppTypeParser. The stub instructions then go
 * through PhaseII and are stored on the program. Finally each matching CUDA generator builds the
 * native code. The remaining helpers compare type-inference results and search the shared context
 * stack for variables and macros.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Quasar;
using Quasar.Compiler.Backends.CPU;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// Errors are collected per statement, so one bad definition does not stop the scan and all
        /// of them are reported together at the end. cpuModuleOnly narrows the platform targets of
        /// every generated descriptor to the CPU.
        /// </summary>
        private CompiledProgram CompileCppStream(TextReader reader, bool cpuModuleOnly)
        {
            // The type parser is created lazily and then reused across calls. ParseCppArgumentDecl
            // depends on it being set before the statement loop runs.
            if (cppTypeParser == null)
                cppTypeParser = new Frontends.Cpp.TypeParser();

            var parser = new Frontends.Cpp.Parser();
            parser.LoadFile(reader, program.module_name, program.module_name);
            bool quasarHdrIncluded = false, quasarHostImport = false, quasarDSLImport = false, mainDefined = false;
            bool success = true;

            // Matches an include of quasar.h, quasar_dsl.h or quasar_host.h. The named group "lib"
            // captures which one, and $ requires the quoted file name to end the statement text.
            var quasarHdrRegex = new Regex(@"\G\s*#\s*include\s*""(?<lib>(quasar|quasar_dsl|quasar_host)).h""$", RegexOptions.Compiled);
            // This pattern is a prefix of the device and global patterns. It therefore matches
            // every exported function, and the device test must come first in the loop below.
            var kernelFuncRegex = new Regex(@"\G\s*extern\s*""C""\s*EXPORT", RegexOptions.Compiled);
            var globalFuncRegex = new Regex(@"\G\s*extern\s*""C""\s*EXPORT\s+__global__", RegexOptions.Compiled);
            var deviceFuncRegex = new Regex(@"\G\s*extern\s*""C""\s*EXPORT\s+__device__", RegexOptions.Compiled);

            var kernelStructDefs = new Dictionary<string, Frontends.Cpp.StructDefinitionInfo>();
            var kernelFunctions = new Dictionary<Symbol, FunctionDescriptor>();
            // A single target set is shared by every descriptor in this file. It also decides
            // which backend compilers run at the end.
            var platformTargets = cpuModuleOnly ? PlatformTargets.CPU : PlatformTargets.Default;

            CompilationPhase = CompilationPhases.Parsing;
            foreach (var statement in parser.codeFile.statements)
            {
                try
                {
                    // Device functions are handled before kernels, because kernelFuncRegex would
                    // also accept an "extern "C" EXPORT __device__" definition.
                    if (statement.type == Frontends.Cpp.StatementTypes.FunctionDefinition && deviceFuncRegex.IsMatch(statement.text))
                    {
                        var functionDef = (Frontends.Cpp.FunctionDefinitionInfo)statement;
                        // Strips the export and __device__ markers so that only the C++ return
                        // type remains, for example "void" or "float".
                        string returnType = functionDef.returnType.Replace("EXPORT ", string.Empty).Replace("__device__ ", string.Empty).TrimStart();
                        if (functionDef.arguments.Length < 1)
                            throw new GenericCompilerException("Device function definition: at least one argument expected!");

                        var inlineArgs = new List<ArgumentDecl>();
                        var byRefArgs = new List<ArgumentDecl>();
                        // The first argument is skipped and never becomes part of the descriptor.
                        // For example, f(void* c, float x, float* y) yields inArgs {x} and outArgs
                        // {y}, provided the parser reports float* as by-reference.
                        foreach (var arg in functionDef.arguments.Skip(1))
                        {
                            ArgumentDecl argDecl = ParseCppArgumentDecl(arg.argName, arg.argType, out bool retVal);
                            // Once a by-reference argument has been seen, any later by-value
                            // argument is rejected. Inputs must come before all outputs.
                            if (!retVal && byRefArgs.Count > 0)
                                throw new GenericCompilerException("Device function definition: byref output arguments should be placed last!");

                            (retVal ? byRefArgs : inlineArgs).Add(argDecl);
                        }

                        // A non-void return value is modelled as one extra output named "_ret".
                        // This is allowed only when there are no pointer outputs, so a function
                        // has either a return value or byref outputs, never both.
                        if (returnType != "void")
                        {
                            if (byRefArgs.Count > 0)
                                throw new GenericCompilerException("Device function definition: if the function has byref output arguments, the return type should be 'void'!");

                            ArgumentDecl retType = ParseCppArgumentDecl("_ret", returnType, out bool retRef);
                            if (retRef)
                                throw new GenericCompilerException("Device function definition: pointer return values are not supported!");
                            byRefArgs.Add(retType);
                        }
                        
                        // module_init and module_term are checked by the same rules above, but
                        // they get no stub or descriptor.
                        if (functionDef.name == "module_init" || functionDef.name == "module_term")
                            continue;

                        var fd = new FunctionDescriptor
                        {
                            declaring_module = program.module_name,
                            name = !functionDef.name.StartsWith("_") ? functionDef.name : functionDef.name.Substring(1),
                            symbol_name = functionDef.name,
                            inArgs = inlineArgs.ToArray(),
                            outArgs = byRefArgs.ToArray(),
                            functionType = FunctionTypes.DeviceFunction,
                            complexity_level = 10,
                            flags = FunctionFlags.Native | FunctionFlags.NotSpecializable,
                            platformTargets = platformTargets
                        };

						CreateStub(fd, statement, kernelFunctions);
                    }
                    else if (statement.type == Frontends.Cpp.StatementTypes.FunctionDefinition && kernelFuncRegex.IsMatch(statement.text))
                    {
                        var functionDef = (Frontends.Cpp.FunctionDefinitionInfo)statement;
						bool globalKernel = globalFuncRegex.IsMatch(statement.text);

                        // parse argument list
                        if (functionDef.arguments.Length < 4)
                            throw new GenericCompilerException("Function '{0}' should have at least the arguments {{ void* closure; int3 _gridDim; int3 _blockDim; int _nThreads; }}!", functionDef.name);

                        // The last three parameters are launch geometry. The checks index from the
                        // end, so with 6 arguments they test positions 3, 4 and 5.
                        if (functionDef.arguments[functionDef.arguments.Length - 3].argType != "int3")
                            throw new GenericCompilerException("Struct '{0}': field '{1}' (_gridDim) should be of type 'int3'!", 
                                functionDef.name, functionDef.arguments[functionDef.arguments.Length - 3].argName);
                        if (functionDef.arguments[functionDef.arguments.Length - 2].argType != "int3")
                            throw new GenericCompilerException("Struct '{0}': field '{1}' (_blockDim) should be of type 'int3'!",
                                functionDef.name, functionDef.arguments[functionDef.arguments.Length - 2].argName);
                        if (functionDef.arguments.Last().argType != "int")
                            throw new GenericCompilerException("Struct '{0}': field '{1}' (_nThreads) should be of type 'int'!",
                                functionDef.name, functionDef.arguments.Last().argName);

                        // create a stub
                        var fd = new FunctionDescriptor
                        {
                            declaring_module = program.module_name,
                            name = functionDef.name,
                            symbol_name = functionDef.name,
                            inArgs = new ArgumentDecl[functionDef.arguments.Length - 4],
                            outArgs = new ArgumentDecl[0],
                            functionType = FunctionTypes.KernelFunction,
                            flags = FunctionFlags.Native | FunctionFlags.NotSpecializable,
                            sharedMemSize = settings.GetCUDATargetGPUMaxSharedMemoryPerBlock(),
                            platformTargets = platformTargets
                        };
						if (!globalKernel) fd.platformTargets &= ~PlatformTargets.NVidia_CUDA;

						for (int i = 0; i < fd.inArgs.Length; i++)
						{
                            var argDecl = ParseCppArgumentDecl(
                                functionDef.arguments[i + 1].argName, 
                                functionDef.arguments[i + 1].argType, 
                                out bool retVal);
							// Kernel parameters cannot be outputs. Any type the parser reports as
							// by-reference is rejected here.
							if (retVal)
								throw new GenericCompilerException("Kernel function definition: type '{0}' for parameter '{1}' is not supported!",
									functionDef.arguments[i + 1].argType, functionDef.arguments[i + 1].argName);
							
							fd.inArgs[i] = argDecl;
						}

						CreateStub(fd, statement, kernelFunctions);
                    }
                    else if (statement.type == Frontends.Cpp.StatementTypes.FunctionDefinition && ((Frontends.Cpp.FunctionDefinitionInfo)statement).name == "main")
                        mainDefined = true;
					else if (statement.type == Frontends.Cpp.StatementTypes.PreprocessorMacro && quasarHdrRegex.Match(statement.text) is Match quasarHdrRegexMatch && quasarHdrRegexMatch.Success)
					{
						quasarHdrIncluded = true;
						// quasar_dsl.h falls through to also set the host-API flag. Plain quasar.h
						// sets only quasarHdrIncluded.
						switch (quasarHdrRegexMatch.Groups["lib"].Value)
						{
							case "quasar_dsl":
								quasarDSLImport = true;
								goto case "quasar_host";
							case "quasar_host":
								quasarHostImport = true;
								break;
						}
					}
                    else if (statement.type == Frontends.Cpp.StatementTypes.StructDefinition)
                    {
                        var structDef = (Frontends.Cpp.StructDefinitionInfo)statement;
                        // Struct definitions are keyed by name, so a later struct with the same
                        // name replaces the earlier entry.
                        kernelStructDefs[structDef.name] = structDef;
                    }
                }
                catch (Exception e)
                {
                    success = false;
                    // Every statement failure is recorded as error code 3 at that statement's
                    // line, and the loop continues with the next statement.
                    messages.Add(new CompilerMessage(program, (LineNumberRange)statement.linenumber, CompilerMessage.Types.Error, 
                        3, e.Message));
                }
            }

			// When the C++ file defines main, the stub program gets an $exec call on the
			// executable file name, so that running the module launches the built binary.
			if (mainDefined)
				instructions.AddLast(new InstructionNodes.Expression(linenumber, ExpressionTreeNodeUtils.MakeFunctionExpr(
                    "$exec", QTypeInfo.Unspecified, new ExpressionTreeNode[] { ExpressionTreeNodeUtils.MakeConstant(program.GetFileName(CompiledProgram.FileTypes.Executable)) })));

			// The terminator must be appended before TieStubs and PhaseII, which process the
			// complete instruction list.
			instructions.AddLast(InstructionNodes.CreateTerminator(linenumber));
            instructions.TieStubs();
            isStubFile = true;
            PhaseII();

            program.kernelFunctions = kernelFunctions;

            instructions.StoreInstructionArray(settings.SaveTypeInformation, program);

            if (!quasarHdrIncluded)
                ShowWarning((LineNumberRange)1, true, WarningTypes.Generic, "Warning: did you forget to include quasar.h (#include \"quasar.h\")?");

            CompilationPhase = CompilationPhases.BackendCompilation;
            // Only CUDA kernel generators whose platform target overlaps this file's targets are
            // run. A CPU-only compile therefore skips any generator without the CPU bit.
            if (!settings.SuppressExternalCompilation)
                foreach (var compiler in kernelFunctionCompilers)
                    if ((compiler.Generator.PlatformTarget & platformTargets) > 0 && compiler.Generator is Backends.CUDA.CuKernelFunctionGen cuGenerator)
                    {
                        var consoleOutput = new Utils_II.StringConsoleListener();
                        // Error console output from the external compiler is captured so it can be
                        // parsed into compiler messages if the build throws.
                        RuntimeSystem.AddConsoleListener(ConsoleTypes.Error, ConsoleListenerTypes.User, consoleOutput);

                        try
                        {
                            cuGenerator.useHostAPI = quasarDSLImport || quasarHostImport;
                            cuGenerator.generateStandaloneBinary = mainDefined;
                            // With no main and no exported device or kernel functions, a local
                            // library is produced instead of a standalone binary.
                            cuGenerator.generateLocalLibrary = !mainDefined && program.kernelFunctions.Count == 0;
                            cuGenerator.CallExternalCompiler(null, program.source_filename);
                        }
                        catch (Exception cudaException)
                        {
                            string message = consoleOutput.ToString();
                            Backends.CUDA.CppExtCompilerInterface.ParseErrorLog(program, message, messages, cudaException.Message);
                            success = false;
                        }
                        finally
                        {
                            // The listener is removed and its captured text echoed whether or not
                            // the external compile succeeded.
                            RuntimeSystem.RemoveConsoleListener(ConsoleTypes.Error, consoleOutput);
                            Console.WriteLine(consoleOutput.ToString());
                        }
                    }

            // With ReportMultipleErrors set, all error messages are thrown together. Otherwise
            // they are printed and a single exception carries the error count.
            if (!success && settings.ReportMultipleErrors)
                throw new CompilerMultipleErrorException(messages.Where(CompilerMessage.IsError));

            if (!success)
            {
                int errcount = messages.Count(CompilerMessage.IsError);
                foreach (var e in messages.Where(CompilerMessage.IsError))
                    Console.WriteLine(e.ToString());

                throw new CompilerException(program.source_filename, LineNumberRange.Empty,
                    errcount + " compiler errors.", string.Empty, null);
            }

            if (success)
                program.compilation_successful = true;

            CompilationPhase = CompilationPhases.Finished;
            return program;
        }

		/// <summary>
		/// Registers one descriptor as a stub function in the instruction list and in the
		/// kernelFunctions table.
		/// </summary>
		private void CreateStub(FunctionDescriptor fd, Frontends.Cpp.StatementInfo statement, 
            Dictionary<Symbol, FunctionDescriptor> kernelFunctions)
		{
            // The function's type info is derived from its argument declarations, so inArgs and
            // outArgs must be filled before this call.
            fd.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(fd, true);
            // The stub target is the instruction count after both the function node and the return
            // keyword below have been appended.
            var node = instructions.AddLast(new InstructionNodes.Function((LineNumberRange)statement.linenumber, fd,
                    InstructionNodes.CreateStub(instructions.Count + 2)));
            instructions.AddLast(new InstructionNodes.Keyword((LineNumberRange)statement.linenumber, KeywordTypes.KW_RETURN));

            // Dictionary.Add throws on a duplicate refSymbol. That exception reaches the
            // per-statement catch and is reported as an error for that definition.
            kernelFunctions.Add(fd.refSymbol, fd);
        }
			
        /// <summary>
        /// The parser reports through isRetVal whether the C++ type is by-reference. The callers
        /// use this to split inputs from outputs or to reject a type.
        /// </summary>
        private ArgumentDecl ParseCppArgumentDecl(string argName, string typeName, out bool isRetVal)
        {
            var argDecl = new ArgumentDecl { name = argName };
            argDecl.type = cppTypeParser.Parse(typeName, out argDecl.typeId, out isRetVal);
            return argDecl;
        }

        /// <summary>
        /// Marks the current program as successfully compiled and returns it as it is.
        /// </summary>
        private CompiledProgram ImportNativeLibrary(string moduleFileName)
        {
            program.compilation_successful = true;
            return program;
        }

        /// <summary>
        /// Builds "Struct$name" for member functions. A typed object "S" with type parameters A and
        /// B gives "S$A_B$name". For other types, every non-word character in the type's text
        /// becomes "_", so "vec[int]" gives "vec_int_$name".
        /// </summary>
        static string DecorateMemberFunctionName(QTypeInfo className, string name)
        {
            string structName = className.typedObjectDef != null ? 
                className.typedObjectDef.name + (!Utils.IsNullOrEmpty(className.typeParameters) ? "$" + string.Join("_", className.typeParameters.Select(typeParam => typeParam.ToString())) : "") : 
                Regex.Replace(className.ToString(), @"[^\w]", "_");

            return structName + "$" + name;
        }

        static bool IsReservedName(string functionName)
        {
            // Built-in function names that user code may not redefine. Everything not listed here
            // is then checked against the full keyword list.
            switch (functionName)
            {
                case "parallel_do":
                case "serial_do":
                case "numel":
                case "size":
                case "ndims":
                case "assert":
                case "error":
                case "zeros":
                case "czeros":
                case "uninit":
                case "cuninit":
                case "shared":
                case "cshared":
                case "schedule":
                case "ind2pos":
                case "pos2ind":
                case "max_block_size":
                case "opt_block_size":
                case "opt_block_cnt":
                    return true;
            }
            // FindString returns a negative index when the name is absent, so any index of zero or
            // more means it is a keyword.
            if (ExpressionCompiler.FindString(functionName, FullKeywordList) >= 0)
                return true;

            return false;
        }

        static bool IsMainFunction(string functionName)
        {
            return functionName == "main";
        }

		/// <summary>
		/// Pops the top two contexts and pushes them back in the same pop order, which reverses
		/// their positions on the stack.
		/// </summary>
		private void SwapTopContexts()
        {
            // save top two contexts
            Context local_context = contexts.Pop(false);
            Context global_context = contexts.Pop(false);

            // swap local contexts
            contexts.Push(local_context);
            contexts.Push(global_context);
        }

		private int GetFloatSize()
		{
			// Returns the unmanaged size in bytes of the configured native scalar type, for
			// example 4 for System.Single and 8 for System.Double.
			return System.Runtime.InteropServices.Marshal.SizeOf(settings.typeEnvironment.NativeScalarType);
		}

		// checks type-inference result and whether Integer types can be further specialized
		static bool CheckTypeWithMildComparison(TypeComparisonResult result)
		{
			// Relies on the enum order: every result that sorts before ErrorList counts as a
			// match, including results that still need integer specialization.
			return result < TypeComparisonResult.ErrorList;
		}

		// checks type-inference result and disallows Integer types that can be further specialized
		static bool CheckTypeIntegerSensitive(TypeComparisonResult result)
		{
			// Stricter than the mild check: a result that would still need specialization, or a
			// specialization by cast, counts as a mismatch.
			return (result < TypeComparisonResult.ErrorList && 
                result != TypeComparisonResult.Specialize && 
                result != TypeComparisonResult.SpecializeOnlyCast);
		}

		// checks whether type of 'type' equals 'spec', taking the type-inference rules into account
		bool CheckType(QTypeInfo type, QTypeInfo spec, bool allowDimensionOversize = false)
		{
			// Tries the strict, integer-sensitive comparison first. Oversized dimensions are
			// accepted only when the caller explicitly allows them.
			var result = type.CompareToSpecification(spec);
			if (CheckTypeIntegerSensitive(result) || 
                (allowDimensionOversize && result == TypeComparisonResult.DimensionsOversize))
                return true;

            // Device-function types never get the mild fallback, so a device function must match
            // its specification exactly under the strict rules.
            if (type is FunctionTypeInfo && ((FunctionTypeInfo)type).functionType == FunctionTypes.DeviceFunction)
                return false;
            return CheckTypeWithMildComparison(result);
        }

        // checks whether two type specifications match, taking type-inference rules into account
        private static bool CheckTypeSpec(QValue.Types typeSpecA, QValue.Types typeSpecB)
        {
            // Apart from exact equality, an untyped object on the A side is accepted against
            // matrix, complex-matrix or cell-matrix specs on the B side, but not the other way
            // round.
            return typeSpecA == typeSpecB ||
                // Integers are as good as Floats (just for matching)
                (typeSpecA == QValue.Types.QVT_SCALAR && typeSpecB == QValue.Types.QVT_SCALAR) ||
                (typeSpecB == QValue.Types.QVT_SCALAR && typeSpecA == QValue.Types.QVT_SCALAR) ||
                // Pointers are as good as matrices (just for matching)
                (typeSpecA == QValue.Types.QVT_UNTYPEDOBJECT && typeSpecB == QValue.Types.QVT_MATRIX) ||
                (typeSpecA == QValue.Types.QVT_UNTYPEDOBJECT && typeSpecB == QValue.Types.QVT_COMPLEXMATRIX) ||
                (typeSpecA == QValue.Types.QVT_UNTYPEDOBJECT && typeSpecB == QValue.Types.QVT_CELLMATRIX);
        }

        private static bool IsPassedByRef(QValue.Types typeSpec)
        {
            // Only the three matrix kinds count as passed by reference. Scalars and every other
            // kind return false.
            return typeSpec == QValue.Types.QVT_MATRIX || typeSpec == QValue.Types.QVT_COMPLEXMATRIX || typeSpec == QValue.Types.QVT_CELLMATRIX;
        }

        private static bool TypeCanBeNarrowed(QTypeInfo declType, QTypeInfo inferredType)
        {
            // Narrowing is possible when the declared type leaves a length or matrix size open and
            // the inferred type fixes it. For example, a vector with no length narrows to an
            // inferred vector of length 3.
            return (Utils_II.IsVector(declType) && declType.typeLength == null && Utils_II.IsVector(inferredType) && inferredType.typeLength != null) ||
                   (Utils_II.IsMatrixType(declType) && declType.InferMatrixSize() == null && Utils_II.IsMatrixType(inferredType) && inferredType.InferMatrixSize() != null);
        }

        private bool EqualTypesUnderMildComparison(QTypeInfo bType, QTypeInfo cType)
        {
            // Both directions are compared, so the test is symmetric. Each type must satisfy the
            // other as a specification.
            var resultBC = bType.CompareToSpecification(cType);
            var resultCB = cType.CompareToSpecification(bType);
            return CheckTypeWithMildComparison(resultBC) && CheckTypeWithMildComparison(resultCB);
        }

        private bool EqualTypesIgnoreModifiers(QTypeInfo aType, QTypeInfo bType, AccessModifiers ignoredModifiers)
        {
            // The given modifiers are stripped from both types before comparing, so for example
            // const and non-const variants of the same type can compare equal.
            return Utils_II.RemoveAccessModifier(aType, ignoredModifiers).Equals(Utils_II.RemoveAccessModifier(bType, ignoredModifiers));
        }

        private static bool IsComplex(QValue b)
        {
            return b.type == QValue.Types.QVT_COMPLEXSCALAR || b.type == QValue.Types.QVT_COMPLEXMATRIX;
        }

        private static bool IsScalar(QValue b)
        {
            return b.type == QValue.Types.QVT_SCALAR || b.type == QValue.Types.QVT_COMPLEXSCALAR;
        }

		private static bool SpeculateScalar(QValue b)
		{
            // Void counts as possibly scalar. A multi-variable reference qualifies only if every
            // referenced value does, and an empty reference list qualifies trivially.
            return b.type == QValue.Types.QVT_VOID || b.type == QValue.Types.QVT_SCALAR || b.type == QValue.Types.QVT_COMPLEXSCALAR ||
                (b.type == QValue.Types.QVT_MULTIVAR_REF && ((QMultiVarRef)b.value).refs.All(SpeculateScalar));
        }

        public bool IsPolymorphic(string varname)
        {
            Context[] contextMembers = contexts.ToArray();

            VariableInfo varInfo = null;
            // Any stops at the first context that has the name, so the closure's varInfo holds
            // that entry when the flag is tested.
            return contextMembers.Any(context => context.TryGetValue(varname, out varInfo)) &&
                   varInfo.flags.HasFlag(VariableInfo.Flags.IsPolymorphic);
        }

		public bool LocateMacro(string macroName, out InstructionNodes.Macro macro)
        {
            // Contexts are searched in array order and the first macro found wins. On a miss the
            // out value is null.
            foreach (var context in contexts.ToArray())
                if (context.macros.TryGetValue(macroName, out macro))
                    return true;

			macro = null;
            return false;
        }

        public bool LocateVariable(string varname, out VariableInfo varInfo)
        {
            // The local context is checked first. The loop below then starts at index 1 and skips
            // the first entry of the context array.
            if (LocalContext.TryGetValue(varname, out varInfo))
                return true;

            // allow access of function scope variables up to global scope var
            var contextMembers = contexts.ToArray();
            for (int i = 1; i < contextMembers.Length; i++)
                if (contextMembers[i].TryGetValue(varname, out varInfo))
                    return true;
            
            return false;
        }


        private bool CheckIfVariableExists(string varName)
        {
            // Unlike LocateVariable, this checks every context on the stack in enumeration order.
            foreach (var context in contexts)
                if (context.ContainsKey(varName))
                    return true;
            return false;
        }

        public bool GetVariableType(string varname, out QTypeInfo typeInfo)
        {
            VariableInfo varInfo = null;
            bool localExists = LocateVariable(varname, out varInfo);
            if (localExists)
            {
                typeInfo = varInfo.TypeInfo;
                return true;
            }
            // On a miss the type is Unspecified rather than null, so callers can use it without a
            // null check.
            typeInfo = QTypeInfo.Unspecified;
            return false;
        }

        static bool IsValidLhs(QValue lhs)
        {
            // Lists the value kinds accepted as assignment targets. Every other kind is rejected.
            return lhs.type == QValue.Types.QVT_TYPEINFO ||
                   lhs.type == QValue.Types.QVT_VARIABLE_REF ||
                   lhs.type == QValue.Types.QVT_MATRIXELMEMBER_REF ||
                   lhs.type == QValue.Types.QVT_MATRIXEL_REF ||
                   lhs.type == QValue.Types.QVT_UNTYPEDOBJECT;
        }

        static bool IsNullPointer(QValue value)
        {
            var typeInfo = TypeInfoFromValue(value);
            // A null pointer is recognised as a typed object whose type definition is named
            // "nullptr".
            return (typeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT && typeInfo.GetTypedObjectInfo().name == "nullptr");
        }

        // Checks if a filter (where) clause can be go as a boolean expression. This is a crude filter to discard warnings if the where clause can not be analyzed.
        static bool IsTrivialWhereClause(ExpressionTreeNode whereClause)
        {
            // Accepts only $ftype(x) or its negation !$ftype(x). Any other where clause, or a
            // missing one, counts as not trivial.
            if (whereClause == null)
                return false;
            if (whereClause.IsFunction("$ftype", 1))
                return true;
            if (whereClause.symbol.IsOperator(OperatorTypes.OP_INVERT) &&
                    whereClause.children[0].IsFunction("$ftype", 1))
                return true;
            return false;
        }

        internal static bool IsDeviceWhereClause(ExpressionTreeNode whereClause)
        {
            // is the function type specifier '__device__'
            return whereClause != null && whereClause.IsFunction("$ftype", 1) && 
                whereClause.children[0].IsConstantString(out string fte) && fte == "__device__";
        }

        private void UndefineLocalReductions()
        {
            // Removes the local context's reductions that are flagged as local specializations and
            // undefines each one as it is removed. Other reductions are kept.
            LocalContext.reductions.RemoveAll(rd =>
            {
                if (rd.searchExpression.flags.HasFlag(ExpressionTreeNode.Flags.LocalSpecialization))
                {
                    bool res = UndefineReduction(rd);
                    return true;
                }
                return false;
            });
			// Local specializations held by the core meta functions are cleared together with the
			// local reductions.
			coreMetaFunctions.EraseLocalSpecializations();
        }

        // Execution support

        public static BooleanExpr TypeConstraint(string name, QTypeInfo type)
        {
            // Builds the constraint expression type(name, T), a scalar-typed call wrapped as a
            // BooleanExpr.
            return new BooleanExpr(ExpressionTreeNodeUtils.MakeFunctionExpr("type", QTypeInfo.Scalar,
                ExpressionTreeNodeUtils.MakeVariableRef(name), ExpressionTreeNodeUtils.MakeTypeNameRef(type)));
        }

        public static BooleanExpr EqualityConstraint(string name, ExpressionTreeNode value)
        {
            // Builds the binary relation name == value. The variable reference is the left child
            // and the given expression the right child.
            var vref = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, name));
            var relation = new ExpressionTreeNode(new Symbol(SymbolTypes.Operator, OperatorTypes.OP_EQUAL, 2), QTypeInfo.Scalar);
            relation.children = new ExpressionTreeNode[] { vref, value };
            return new BooleanExpr(relation);
        }

        private static QValue Unconst(QValue value, QValue.Types newType)
        {
            // The kind is always replaced. When the value holds type info, a copy is also made
            // with const removed and its constant value cleared, and the value is rebuilt from
            // that copy.
            value.type = newType;
            if (value.value is QTypeInfo)
            {
                QTypeInfo newInfo = TypeInfoFromValue(value).Copy();
                newInfo.typeSpec = newType;
                newInfo.access_modifier &= ~AccessModifiers.@const;
                newInfo.constantValue = null;
                value = ValueFromTypeInfo(newInfo);
            }
            return value;
        }

        // Copies a type info if value is typeinfo
        private static QValue Copy(QValue value)
        {
            // Replaces the held type info with the result of its Copy(). Values that do not hold
            // type info are returned unchanged.
            if (value.value is QTypeInfo)
            {
                QTypeInfo newInfo = TypeInfoFromValue(value).Copy();
                value.value = newInfo;
            }
            return value;
        }

        internal bool IsConstExpr(ExpressionTreeNode node)
        {
            // Literals are constant. Operators and unnamed function nodes are constant only when
            // all their children are. Named function calls, and any other symbol kind, return
            // false.
            switch (node.symbol.type)
            {
                case SymbolTypes.Scalar:
                case SymbolTypes.String:
                    // shortcut, true literals
                    return true;

                case SymbolTypes.Variable:
                    // lookup table of constants, or original defined values

                    if (LocateVariable((string)node.symbol.value, out VariableInfo varInfo) && ReferenceEquals(varInfo.definingContext, globalContext))
                        return true;
                    // either non-global constant (yet) or were not inlined yet, so return bogous assignment
                    break;

                case SymbolTypes.Operator:
                    // test operands
                    return node.children.All(IsConstExpr);

                case SymbolTypes.Function:
                    if (string.IsNullOrEmpty((string)node.symbol.value))
                        return node.children.All(IsConstExpr);

                    break;
            }

            return false;
        }
    }
}
