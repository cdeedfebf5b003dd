/*
 * Generates C++/CUDA source text for one compiled function at a time. BeginFunction resets the
 * per-function state and opens a FunctionWriter, the Add* helpers append statements tagged with
 * the current localAddress, and EndFunction turns the collected statements into a declared and
 * labelled body. EndFunction then builds a FunctionDescriptor, registers it in userFunctions and
 * writes the code to fileWriter; CUDA kernels also get `__global__` marshaller wrappers. Calls
 * must run in the order BeginFunction, Add*, EndFunction, because EndFunction reads and then
 * clears state that BeginFunction set up. DeclareFunction works apart from that sequence and
 * writes only a forward prototype.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Quasar.Compiler;
using Quasar.Utils;
using Quasar.TypeSystem;
using Quasar.Computations;

namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        /// <summary>
        /// Stores the predicate as the statement's filter rather than evaluating it here. Lambdas
        /// passed in capture `this`, so fields such as useExceptionHandling are read when the
        /// filter runs, not when the statement is added.
        /// </summary>
        protected void AddCondMiscStatement(Expression expr, Predicate<MiscStatement> condition, bool requiresSemiColon = true)
        {
            statements.Add(new MiscStatement(expr, requiresSemiColon) { localAddress = localAddress, filter = condition });
        }

        /// <summary>
        /// Example with labelForLoops on: iterator `i` and value `for (...)` become `for_i:  for
        /// (...)`. The loop statement is then recorded as the iterator's definition.
        /// </summary>
        protected void AddForLoopStatement(Variable iterator, string value, params Expression[] args)
        {
            if (labelForLoops) {
                value = string.Format("for_{0}:  {1}", iterator.name, value);
            }
            iterator.is_assigned_twiceormore = false;
            var statement = new ForLoopStatement(iterator, new ParametricExpression(value, ExpressionFlags.HasNoSideEffects, args)) { localAddress = localAddress };
            statements.Add(statement);
            iterator.definition = statement;
        }

        protected void AddAtomicOperationStatement(string format, Variable var, params Expression[] values)
        {
            // Prepending `var` makes the target variable placeholder {0} of the format, so the
            // caller's values start at {1}.
            statements.Add(new AtomicOperationStatement(var, format, values.Prepend(var)) { localAddress = localAddress });
        }

        protected void AddStructOperationStatement(string format, Variable var, ExpressionFlags flags, params Expression[] values)
        {
            // As in the atomic case, the struct field of `var` is {0} and the caller's values
            // shift to {1} onward. The expression then goes through CppTypeInfWorkaround before it
            // is stored.
            var expr = (Expression)new ParametricExpression(format, flags, values.Prepend(new StructFieldExpr("{0}", var)));
            expr = CppTypeInfWorkaround(expr);
            statements.Add(new StructOperationStatement(var, expr) { localAddress = localAddress });
        }

        protected void AddMemMgtStatement(Variable var, MemMgtStatementType type)
        {
            statements.Add(new MemMgtStatement(var, type) { localAddress = localAddress });
        }

        /// <summary>
        /// A function with no closure fields still takes a `void*` closure parameter, which keeps
        /// the closure pointer as the first argument in every signature.
        /// </summary>
        protected void AddClosureArg(FunctionWriter writer, bool postponeClassDef = false)
        {
            if (closureVars.fields.Count == 0) {
                writer.AddArgument(CLOSUREVAR_NAME, "void*");
            }
            else {
                // With postponeClassDef, the closure type is named through a converter that builds
                // a KRef with an undefined ref_id from the type info alone. The normal
                // TypeConverter is not used until DefineClosureTypeStructDef.
                TypeConverterDelegate typeConv = (QTypeInfo typeInfo) => {
                    return new KRef(KTypeId.@object)
                    {
                        type_info = typeInfo,
                        ref_id = KRefId.Undefined,
                        modifiers = typeInfo.access_modifier
                    };
                };
                writer.AddArgument(CLOSUREVAR_NAME, TranslateTypeName(closureVars.GetInstanceType(), postponeClassDef ? typeConv : TypeConverter) + "*");
            }
        }
        /// <summary>
        /// The translated name is discarded, so this call matters only for what TranslateTypeName
        /// does besides returning a name. EndFunction calls it after the body is written.
        /// </summary>
        private void DefineClosureTypeStructDef()
        {
            if (closureVars.fields.Count == 0)
                return;

            TranslateTypeName(closureVars.GetInstanceType(), TypeConverter);
        }

        /// <summary>
        /// Every per-function field is reset here, so a generator instance can be reused for one
        /// function after another.
        /// </summary>
        public virtual void BeginFunction(string _contextName, string _functionName, FunctionTypeInfo _functionSignature, FunctionFlags _functionFlags, TypedObjectInfo _closureVars, int numDims)
        {
            inArgs = new List<Variable>();
            outArgs = new List<Variable>();
            statements = new List<Statement>();
            variables = new Dictionary<KRefId, Variable>();
            writer = new FunctionWriter(DecorateFunctionName(_contextName, _functionName));
            useSharedMem = false;
            useBlockSynchronization = false;
            useExceptionHandling = compilerSettings.PerformNanChecks || compilerSettings.PerformNanOrInfChecks;
            hasSharedZeros = false;
            useDynamicMem = false;
            noPrimeFunction = false;
            numBlocksPowOfTwo = false;
            useRegularGridSynchronization = false;
            useCTGridSynchronization = false;
            useCTMultiGridSynchronization = false;
            functionType = _functionSignature.functionType;
            functionSignature = _functionSignature;
            functionName = _functionName;
            closureVars = _closureVars;
            contextName = _contextName;
            functionFlags = _functionFlags;
            kernelDims = numDims;
            functionComplexity = 0;
            localAddress = 0;
            sharedMemOffset = SHARED_MEM;
            constMemOffset = null;
            cudaKernelMaxThreadsPerBlock = null;
            cudaKernelMinBlocksPerSm = null;

            // The check comes after the reset, so a rejected call still leaves the fields
            // initialised for the new function.
            if (numDims > 3)
                throw new KernelFunctionGeneratorException("Kernel dimensionality too high - the maximally supported length for the variable `pos` is 3.");

            // On CPU builds, a device function gets a `try {` opened before any body statement.
            // EndFunction appends the matching `}` and catch handler, so the try block wraps every
            // statement added in between.
            if (((platformTarget & PlatformTargets.CPU) > 0) && (functionType == FunctionTypes.DeviceFunction)) {
                AddCondMiscStatement(new ParametricExpression("try"), (MiscStatement s) => !useExceptionHandling, requiresSemiColon: false);
                AddCondMiscStatement("{", (MiscStatement s) => !useExceptionHandling);
            }

            // The closure argument is added first, ahead of any other argument.
            AddClosureArg(writer, postponeClassDef: true);
        }

        public virtual FunctionDescriptor EndFunction(KRef[] retValues)
        {
            // return type
            switch (functionType) {
                case FunctionTypes.KernelFunction:
                    // Targets are compared with `==` here, so a combined CPU+CUDA target takes the
                    // CUDA return type.
                    writer.ReturnType = platformTarget == PlatformTargets.CPU ? kernelReturnTypeCPU : kernelReturnTypeCUDA;
                    break;
                case FunctionTypes.DeviceFunction:
                    writer.ReturnType = platformTarget == PlatformTargets.CPU ? deviceReturnTypeCPU : deviceReturnTypeCUDA;
                    break;
                default:
                    throw new InvalidOperationException();
            }

            // The body's opening brace is written before arguments are added further down.
            writer.WriteLine("{");

            // The closing brace and catch are appended to statements, not written directly. That
            // places them after every body statement once the list is emitted below.
            if (((platformTarget & PlatformTargets.CPU) > 0) && (functionType == FunctionTypes.DeviceFunction)) {
                AddCondMiscStatement("}", (MiscStatement s) => !useExceptionHandling);
                AddCondMiscStatement("catch (const char *msg) {}", (MiscStatement s) => !useExceptionHandling);
            }

            // declare shared memory
            if (useSharedMem == true && (platformTarget != PlatformTargets.CPU || !useBlockSynchronization)) {
                writer.WriteLine("shmem {0};", SHARED_MEM);
                writer.WriteLine("shmem_init(&{0});", SHARED_MEM);
            }

            // arguments
            var userKernelArguments =
                inArgs
                .Where(arg => (arg.flags & VariableFlags.IsSpecialInputArg) == 0)
                .Select(arg => Utils_II.KValueToArgumentDecl(arg.data, arg.originalName))
                .ToList();

            // Decides whether a device function returns its result directly. Otherwise every
            // result goes out through a reference parameter.
            bool supportsSingleRetVariable = SupportsSingleReturnValue(retValues.Select(GetVariable).ToList());

            if (platformTarget == PlatformTargets.CPU && functionType == FunctionTypes.KernelFunction) {
                writer.AddArgument("_gridDim", "int3");
                writer.AddArgument("_blockDim", "int3");
                writer.AddArgument("_nThreads", "int");
            }

            if (hasSharedZeros && !useBlockSynchronization && platformTarget != PlatformTargets.CPU)
                throw new KernelFunctionGeneratorException("Function `{0}`: `shared_zeros` was used, but no thread synchronization. Did you forget to use `syncthreads`? Check the documentation if unsure.", functionName);

            // return values
            ArgumentDecl[] retValDecls = new ArgumentDecl[retValues.Length];

            // Without single-return support, each result of a device function becomes a reference
            // parameter named via DecorateName(ARG_VAR, ...). Example: two results give two
            // trailing `T&` arguments.
            for (int i = 0; i < retValues.Length; i++) {
                var retVar = GetVariable(retValues[i]);
                retValDecls[i] = Utils_II.KValueToArgumentDecl(retValues[i], retVar.originalName);

                if (!supportsSingleRetVariable && functionType == FunctionTypes.DeviceFunction) {
                    writer.AddArgument(DecorateName(ARG_VAR, retValDecls[i].name), TranslateTypeName(retValDecls[i].type, TypeConverter) + "&");
                }
            }

            // support single return variable
            if (supportsSingleRetVariable && functionType == FunctionTypes.DeviceFunction) {
                var retVar = GetVariable(retValues[retValues.Length - 1]);
                string retVarTypeName = TranslateTypeName(retVar.data, TypeConverter);
                writer.ReturnType = writer.ReturnType.Replace("void", retVarTypeName);
            }

            // Statements are optimised before local declarations are collected, so only variables
            // whose defining assignment survives are declared. The temp and first-private sets are
            // then rebuilt from scratch.
            OptimizeStatements();
            firstPrivateVariables.Clear();
            tempVariables.Clear();

            var variables = new Dictionary<string, List<string>>();

            // Each variable is declared once, at the assignment recorded as its definition.
            foreach (var s in statements.OfType<AssignmentStatement>()) {
                var var = s.var;

                if (var != null && var.definition == s) {
                    // ProtectElimination always forces a declaration. Otherwise input and closure
                    // arguments are skipped, and so are output arguments when results go out by
                    // reference. Example: one result with single-return support is declared
                    // locally and returned; two results are not declared, since they are
                    // parameters.
                    if ((var.flags & VariableFlags.ProtectElimination) == VariableFlags.ProtectElimination || (
                        !((retValDecls.Length > 1 || (retValDecls.Length == 1 && !supportsSingleRetVariable)) &&
                          ((var.flags & VariableFlags.IsOutputArg) != 0)) &&
                        ((var.flags & VariableFlags.IsClosureArg) == 0) &&
                        ((var.flags & VariableFlags.IsInputArg) == 0))) {

                        var vname = var.name;
                        var typeName = TranslateTypeName(var.data, TypeConverter);
                        // By-ref variables are wrapped as `lref<T>`, and cooperative ones as
                        // `cooperative<T>`; by-ref takes precedence. The dictionary groups names
                        // under these final type strings.
                        if (var.byRef) {
                            typeName = string.Format("lref<{0}>", typeName);
                        } else if (var.flags.HasFlag(VariableFlags.Cooperative)) {
                            typeName = string.Format("cooperative<{0}>", typeName);
                        }

                        if (!variables.ContainsKey(typeName))
                            variables[typeName] = new List<string>();

                        variables[typeName].Add(vname);

                        // Only non-reference variables are tracked as temporaries or first-private
                        // (original name `$td`).
                        if (!var.byRef && var.isTemporary)
                            tempVariables.Add(var.name);

                        if (!var.byRef && var.originalName == "$td")
                            firstPrivateVariables.Add(var.name);
                    }
                }
            }

            WriteVariableDeclarations(writer, variables);

            // A copy is used so that matched labels can be removed without changing the field.
            var referencedLabels = this.referencedLabels.Copy();
            foreach (var s in statements) {
                // A referenced label is printed just before the first statement carrying its
                // address, one indent level out, with an empty statement so it stays valid even
                // before a closing brace.
                if (referencedLabels.ContainsKey(s.localAddress)) {
                    writer.Outdent();
                    writer.WriteLine("{0}: ;", GetLabel(s.localAddress));
                    writer.Indent();
                    referencedLabels.Remove(s.localAddress);
                }

                var ss = s.ToString();
                // Statements that render as empty text or a bare `;` are dropped.
                if ((ss.Length > 0) && (ss != ";")) {
                    writer.WriteLine(ss);
                }
            }

            // Labels whose address lies beyond the last statement are emitted at the end of the
            // body. Unmatched labels at or below that address are not written.
            if (statements.Count > 0 && referencedLabels.Count > 0) {
                foreach (var addr in referencedLabels.Keys) {
                    if (addr > statements.Last().localAddress) {
                        writer.Outdent();
                        writer.WriteLine("{0}: ;", GetLabel(addr));
                        writer.Indent();
                    }
                }
            }

            // support single return variable
            if (supportsSingleRetVariable && functionType == FunctionTypes.DeviceFunction) {
                var retVar = GetVariable(retValues[retValues.Length - 1]);
                string retVarTypeName = TranslateTypeName(retVar.data, TypeConverter);
                // The single result is returned by its generated variable name.
                writer.WriteLine("return {0};", retVar.name);
                writer.ReturnType = writer.ReturnType.Replace("void", retVarTypeName);
            }

            writer.WriteLine("}");

            // The closure struct is translated only after the body has been written.
            DefineClosureTypeStructDef();

            // Statement count is compared against COMPLEXITY_SYNCHRONIZATION, and the hint given
            // is COMPLEXITY_TEN_STATEMENTS.
            if (statements.Count >= COMPLEXITY_SYNCHRONIZATION)
                ComplexityHint(COMPLEXITY_TEN_STATEMENTS);

            if (useDynamicMem)
                ComplexityHint(COMPLEXITY_DYNAMIC_MEMORY);

            // symbol_name takes the decorated writer name, captured before any `__main` suffix is
            // added below. The caller's flags lose the five state-derived flags, which are re-set
            // below from what was actually used; other caller flags pass through unchanged.
            FunctionDescriptor kfd = new FunctionDescriptor {
                symbol_name = this.writer.functionName,
                name = functionName,
                contextName = contextName,
                inArgs = userKernelArguments.Select(arg => new ArgumentDecl(arg.name, arg.type) { typeId = arg.typeId }).ToArray(),
                outArgs = retValDecls,
                typeArgs = new TypeParameter[0],
                typeInfo = this.functionSignature,
                functionType = this.functionType,
                closureVars = this.closureVars,
                complexity_level = functionComplexity,
                flags = functionFlags & ~(FunctionFlags.UseSharedMemory |
                                          FunctionFlags.UseSynchronization |
                                          FunctionFlags.UseDynamicMemory |
                                          FunctionFlags.Univariate |
                                          FunctionFlags.Bivariate)
            };

            // This writes into the signature object passed to BeginFunction, which is shared
            // rather than copied.
            if (kfd.typeInfo != null)
                kfd.typeInfo.functionType = functionType;

            if (useSharedMem) kfd.flags |= FunctionFlags.UseSharedMemory;
            if (useBlockSynchronization) kfd.flags |= FunctionFlags.UseSynchronization;
            if (useCTGridSynchronization) kfd.flags |= FunctionFlags.UseCTGridSynchronization;
            if (useCTMultiGridSynchronization) kfd.flags |= FunctionFlags.UseCTMultiGridSynchronization;
            if (useRegularGridSynchronization) kfd.flags |= FunctionFlags.UseRegularGridSynchronization;
            if (useDynamicMem) kfd.flags |= FunctionFlags.UseDynamicMemory;
            // kernelDims 1 marks the function Univariate and 2 marks it Bivariate; 3 sets neither
            // flag.
            if (kernelDims == 1) kfd.flags |= FunctionFlags.Univariate;
            if (kernelDims == 2) kfd.flags |= FunctionFlags.Bivariate;
            if (noPrimeFunction) kfd.flags |= FunctionFlags.NoPrimeFunction;
            if (numBlocksPowOfTwo) kfd.flags |= FunctionFlags.NumBlocksPowOfTwo;

            // Only the Concurrent memory model keeps every platform target. Other models strip
            // NVidia_CUDA and OpenCL from the descriptor.
            if (currentMemoryModel == KernelMemoryModels.Concurrent) {
                kfd.platformTargets = this.platformTarget;
            }
            else {
				kfd.platformTargets = this.platformTarget & ~(PlatformTargets.NVidia_CUDA | PlatformTargets.OpenCL | PlatformTargets.None | PlatformTargets.None);
            }

            // Error checking is requested when exception handling is active, or when any input
            // argument or closure field has the `out` modifier on itself or on its element type.
            if (useExceptionHandling ||
                inArgs.Any(a => (a.data.modifiers & AccessModifiers.@out) > 0 || (a.data.GetTypeInfo().GetElementType().access_modifier & AccessModifiers.@out) != 0) ||
                closureVars.fields.Any(f => (f.Value.type.access_modifier & AccessModifiers.@out) > 0 || (f.Value.type.GetElementType().access_modifier & AccessModifiers.@out) != 0))
                kfd.flags |= FunctionFlags.CheckError;

            // Registered under the undecorated name, so a later function with the same name
            // replaces this entry.
            userFunctions[functionName] = kfd;

            // Under the Cooperative model, everything written for this function is enclosed in
            // `#ifndef TARGET_CUDA` ... `#endif`.
            if (currentMemoryModel == KernelMemoryModels.Cooperative)
                fileWriter.WriteLine("#ifndef TARGET_CUDA");

            StringBuilder sb = new StringBuilder();

            // For CUDA kernels the body function is renamed `<symbol>__main`. The original symbol
            // name goes to the `__global__` marshaller, which calls the renamed body.
            if (functionType == FunctionTypes.KernelFunction && platformTarget == PlatformTargets.NVidia_CUDA)
                writer.functionName += "__main";

            writer.Flush(sb);
            fileWriter.WriteLine(sb.ToString());

            if (functionType == FunctionTypes.DeviceFunction && kfd.platformTargets.HasFlag(PlatformTargets.NVidia_CUDA)) {
                // Emits a device-side function pointer `p<symbol>` holding the function's address.
                fileWriter.WriteLine("__device__ void (* p{0})() = (void (*)()) {0};", kfd.symbol_name);
            }

            if (functionType == FunctionTypes.KernelFunction && platformTarget == PlatformTargets.NVidia_CUDA)
            {
                // marshaller
                sb = new StringBuilder();
                // The marshaller takes the closure pointer plus every non-special input in storage
                // type. Special arguments are left off its parameter list and declared inside it
                // instead.
                FunctionWriter marshaller = new FunctionWriter(kfd.symbol_name);
                List<Variable> specialArgs = new List<Variable>();

                AddClosureArg(marshaller);

                foreach (var arg in inArgs)
                {
                    if (!KernelFunctionDefs.IsSpecialArg(arg.originalName))
                        marshaller.AddArgument(arg.name, TranslateTypeName(arg.data, TypeConverter, storageType: true));
                    else
                        specialArgs.Add(arg);
                }

                // Example: max threads 256 and min blocks 2 give `__launch_bounds__(256, 2)`. A
                // min-blocks value without a max-threads value is not used.
                string funcdecl = "extern \"C\" __global__ void";
                if (cudaKernelMaxThreadsPerBlock.HasValue) {
                    if (cudaKernelMinBlocksPerSm.HasValue) {
                        funcdecl += string.Format(" __launch_bounds__({0}, {1})", cudaKernelMaxThreadsPerBlock.Value, cudaKernelMinBlocksPerSm.Value);
                    }
                    else {
                        funcdecl += string.Format(" __launch_bounds__({0})", cudaKernelMaxThreadsPerBlock.Value);
                    }
                }
                marshaller.ReturnType = funcdecl;

                marshaller.WriteLine("{");
                WriteLineNumber(marshaller);
                WriteSpecialArgumentDeclarations(marshaller, specialArgs, this.kernelDims);
                // Forwards the call using the body function's own argument names.
                marshaller.WriteLine("{0}({1});", writer.functionName, writer.ArgumentListWithoutType);
                marshaller.WriteLine("}");

                marshaller.Flush(sb);

                // The prime variant takes an extra leading `int4 __gridsize` and runs the body
                // only for positions inside that grid.
                if (!noPrimeFunction)
                {
                    // prime marshaller
                    marshaller = new FunctionWriter(kfd.symbol_name + "__prime");
                    marshaller.AddArgument("__gridsize", "int4");
                    AddClosureArg(marshaller);

                    foreach (var arg in inArgs)
                    {
                        if (!KernelFunctionDefs.IsSpecialArg(arg.originalName))
                            marshaller.AddArgument(arg.name, TranslateTypeName(arg.data, TypeConverter, storageType: true));
                    }

                    marshaller.ReturnType = funcdecl;

                    marshaller.WriteLine("{");
                    // `pos` is added if absent because the bounds check below reads it.
                    if (!specialArgs.Any(arg => (arg.name == "pos"))) {
                        specialArgs.Add(new Variable { name = "pos", originalName = "pos" });
                    }
                    WriteSpecialArgumentDeclarations(marshaller, specialArgs, this.kernelDims);
                    WriteLineNumber(marshaller);
                    // Indexed by kernelDims-1. Example: 2 dimensions select the check on pos.x and
                    // pos.y; 1 dimension compares pos against the product of all three sizes.
                    marshaller.WriteLine(new string[] { "if (pos < __gridsize.x*__gridsize.y*__gridsize.z)",
                                                        "if (pos.x < __gridsize.x && pos.y < __gridsize.y)",
                                                        "if (pos.x < __gridsize.x && pos.y < __gridsize.y && pos.z < __gridsize.z)" }[this.kernelDims - 1]);
                    marshaller.WriteLine("{");
                    marshaller.WriteLine("{0}({1});", writer.functionName, writer.ArgumentListWithoutType);
                    marshaller.WriteLine("}");
                    marshaller.WriteLine("}");

                    marshaller.Flush(sb);
                }

                fileWriter.WriteLine(sb.ToString());
            }

            if (currentMemoryModel == KernelMemoryModels.Cooperative)
                fileWriter.WriteLine("#endif");

            // Cleared here so the next function starts with no referenced labels.
            this.referencedLabels.Clear();
            return kfd;
        }

        /// <summary>
        /// Writes only the first SetLineNumberStatement in the body, and only when
        /// printLineNumberInfo is set.
        /// </summary>
        private void WriteLineNumber(FunctionWriter writer)
        {
            if (printLineNumberInfo) {
                var setLineNumber = statements.OfType<SetLineNumberStatement>().FirstOrDefault();
                if (setLineNumber != null) {
                    writer.WriteLine(setLineNumber.ToString());
                }
            }
        }

        /// <summary>
        /// Writes a forward prototype for a function. It mirrors the signature EndFunction builds:
        /// closure pointer first, then inputs in storage type, then either a direct return type or
        /// trailing `&amp;` output parameters.
        /// </summary>
        public void DeclareFunction(string context_name, string function_name, FunctionTypeInfo functionSignature, FunctionFlags functionFlags, TypedObjectInfo closureVars)
        {
            var sb = new StringBuilder();

            switch (functionSignature.functionType) {
                case FunctionTypes.KernelFunction:
                    sb.Append(platformTarget == PlatformTargets.CPU ? "extern \"C\" EXPORT" : "__device__");
                    break;
                case FunctionTypes.DeviceFunction:
                    sb.Append(platformTarget == PlatformTargets.CPU ? "extern \"C\" EXPORT" : "__device__");
                    break;
                default:
                    throw new InvalidOperationException();
            }


            string retType = "void";
            // With single-return support, the first output type becomes the return type and no
            // output references are appended.
            if (SupportsSingleReturnValue(functionSignature)) {
                retType = TranslateTypeName(functionSignature.outArgTypes[0], TypeConverter);
            }
            sb.AppendFormat(" {0} {1}(", retType, DecorateFunctionName(context_name, function_name));

            sb.AppendFormat("{0}*", closureVars.fields.Count != 0 ? DecorateClassName(closureVars) : "void");

            foreach (var arg in functionSignature.inArgTypes) {
                sb.AppendFormat(", {0}", TranslateTypeName(arg, TypeConverter, storageType: true));
            }

            if (!SupportsSingleReturnValue(functionSignature)) {
                foreach (var arg in functionSignature.outArgTypes) {
                    sb.AppendFormat(", {0}&", TranslateTypeName(arg, TypeConverter));
                }
            }

            sb.Append(");");

            // The closure struct is forward-declared before the prototype that names a pointer to
            // it.
            if (closureVars.fields.Count > 0)
                fileWriter.WriteLine("struct {0};", DecorateClassName(closureVars));

            fileWriter.WriteLine(sb.ToString());
        }
    }
}
