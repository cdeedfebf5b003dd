/*
 * Generates CUDA-style C++ source text for user-defined types, function pointer types and kernel
 * invocations. Struct declarations are written straight to fileWriter, while constructors,
 * function pointers and loops become statements attached to variables made by CreateVariable.
 * EmitClassDef records each emitted type in userTypes. EmitFunctionPointerDef caches a
 * function_ptr type string per FunctionTypeInfo in userFunctionTypes, and
 * EmitFunctionPointerConstr looks up or fills that cache before it builds the pointer and its
 * closure object. EmitKernelFunctionCall picks one of three paths by platform and settings:
 * OpenCL, where nothing is emitted here; a device-side launch when dynamic parallelism is enabled;
 * or nested serial loops that call the kernel pointer once per grid index.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.Computations;


namespace Quasar.Compiler.Backends.CUDA
{
    /// <summary>
    /// Kernel function generator that emits CUDA/OpenCL source code
    /// </summary>
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator
    {
        /// <summary>
        /// Declare user defined type (class, struct or interface)
        /// </summary>
        /// <param name="classDefTypeInfo">Class definition type.</param>
        public KRef EmitClassDef(QTypeInfo classDefTypeInfo)
        {
            // When cross-module calls are supported and the class belongs to another module,
            // nothing is emitted or registered and a default KRef is returned.
            var classDef = classDefTypeInfo.GetTypedObjectInfo();
            if (supportsCrossModuleCalls && classDef.module_name != program.module_name)
                return default;

            StringBuilder buffer = new StringBuilder();
            // Classes, structs and interfaces all become a C++ struct, and a base class becomes a
            // public base of that struct.
            buffer.AppendFormat("struct {0}", DecorateClassName(classDefTypeInfo));
            if (classDef.BaseClass != null)
                buffer.AppendFormat(" : public {0}", DecorateClassName(classDef.BaseClass));
            buffer.AppendLine();
            buffer.AppendLine("{");
            // Lambda-expression fields are dropped. This one filtered array drives the member
            // list, the constructor parameters, the initializer list, the copy constructor and the
            // destructor, so all of them share the same field order.
            var fields = classDef.GetFields(true)
                .Where(field => field.type.typeSpec != QValue.Types.QVT_LAMBDAEXPRESSION)
                .ToArray();
            // Type converter function that maps type parameters to type arguments
            TypeConverterDelegate typeConverterFunc = (QTypeInfo typeInfo) => {
                // Replaces a generic type parameter with the matching type argument by position.
                // For example, if genericTypeParams is [T, U] and typeParameters is [int, float],
                // then U has offset 1 and becomes TypeConverter(float). A parameter that is not
                // found (offset -1), or a class without type arguments, falls through to the plain
                // TypeConverter.
                if (typeInfo is TypeParameter typeParam && !classDefTypeInfo.typeParameters.IsNullOrEmpty())
                {
                    int offset = Array.IndexOf(classDef.genericTypeParams, typeParam);

                    if (offset >= 0)
                        return TypeConverter(classDefTypeInfo.typeParameters[offset]);
                }

                return TypeConverter(typeInfo);
            };
            foreach(var field in fields)
            {
                buffer.Append("\t");
                // A field must have a concrete static type to be laid out as a device struct
                // member, so void-typed fields abort generation.
                if (field.type.typeSpec == QValue.Types.QVT_VOID)
                    throw new KernelFunctionGeneratorException("`{0}`: static type expected for kernel/device function generation (not `{1}`)!", field.name, field.type.ToString());
                try
                {
                    buffer.Append(TranslateTypeName(field.type, typeConverterFunc, isArgType: true));
                } catch (KernelFunctionGeneratorException ex) {
                    // The translation error is rethrown with the field name in front, so the
                    // message shows which member failed.
                    throw new KernelFunctionGeneratorException("`{0}`: {1}", field.name, ex.Message);
                }
                buffer.Append(" ");
                buffer.Append(DecorateFieldName(field.name));
                buffer.Append(";");
                buffer.AppendLine();
            }
            // A parameterless device constructor is always emitted; the doubled braces are
            // AppendFormat's escape for a literal "{}".
            buffer.AppendFormat("\tINLINE __device__ {0}(){{}}", DecorateClassName(classDefTypeInfo));
            buffer.AppendLine();
            // add a constructor (if the class has any fields)
            if (fields.Length > 0)
            {
                // Field-wise constructor. Parameters take the field names, and each member is
                // initialized from the parameter of the same name. For fields a and b with base B
                // the output reads "Foo(A a, B2 b):B(), a(a), b(b) {}", where the base call
                // carries its own trailing comma.
                buffer.AppendFormat("\tINLINE __device__ {0}(", DecorateClassName(classDefTypeInfo));
                foreach (var field in fields)
                {
                    // The separator is skipped by comparing each field with the first one by
                    // reference.
                    if (field != fields[0])
                        buffer.Append(", ");
                    buffer.Append(TranslateTypeName(field.type, typeConverterFunc));
                    buffer.Append(" ");
                    buffer.Append(DecorateFieldName(field.name));
                }
                buffer.Append("):");
                if (classDef.BaseClass != null)
                    buffer.AppendFormat("{0}(),", DecorateClassName(classDef.BaseClass));
                foreach (var field in fields)
                {
                    if (field != fields[0])
                        buffer.Append(", ");
                    buffer.AppendFormat("{0}({0})", DecorateFieldName(field.name));
                }
                buffer.AppendLine(" {}");
            }
            // add copy constructor and destructor (if necessary), required by classes that (i) contain fields with reference countable types and (ii) support dynamic memory allocation
            if (fields.Length > 0)
            {
                bool hasCustomDestructor = false;
                // The copy constructor is only generated when dynamic memory is in use and at
                // least one field is reference-countable. Every field is assigned from _orig, and
                // each reference-countable field is then given an addref so that the copy holds
                // its own reference.
                if (fields.Any(field => IsRefCountable(field.type) && useDynamicMem))
                {
                    buffer.AppendFormat("\tINLINE __device__ {0}(const {0} & _orig)", DecorateClassName(classDefTypeInfo));
                    if (classDef.BaseClass != null)
                        buffer.AppendFormat(":{0}(_orig)", DecorateClassName(classDef.BaseClass));
                    buffer.Append("{");
                    foreach (var field in fields)
                    {
                        buffer.AppendLine();
                        buffer.AppendFormat("\t\t{0} = _orig.{0};", DecorateFieldName(field.name));
                        if (IsRefCountable(field.type) && useDynamicMem)
                        {
                            buffer.AppendLine();
                            buffer.AppendFormat("\t\t{0}.addref();", DecorateFieldName(field.name));
                            // The destructor flag can only be set inside the copy constructor
                            // loop. So a destructor never appears without a matching copy
                            // constructor, and it implies that useDynamicMem is true.
                            hasCustomDestructor = true;
                        }
                    }
                    buffer.AppendLine();
                    buffer.AppendLine("\t}");
                }

                if (hasCustomDestructor)
                {
                    buffer.AppendFormat("\t__device__ ~{0}() {{", DecorateClassName(classDefTypeInfo));
                    foreach (var field in fields)
                    {
                        // Each release here balances an addref from the copy constructor, or the
                        // reference the field already held.
                        if (IsRefCountable(field.type))
                        {
                            buffer.AppendLine();
                            buffer.AppendFormat("\t\t{0}.release();", DecorateFieldName(field.name));
                        }
                    }
                    buffer.AppendLine();
                    buffer.AppendLine("\t}");
                }
            }
            buffer.AppendLine("};");
            // The struct is written out as one block only after every field has translated; an
            // exception part-way through leaves fileWriter untouched.
            fileWriter.WriteLine(buffer.ToString());
            // Registration is keyed by the plain class name, so a later definition with the same
            // name replaces the earlier entry.
            userTypes[classDef.name] = classDefTypeInfo;
            // The returned handle is a type_info variable named after the class, not an instance.
            return CreateVariable(new KRef(KTypeId.type_info) { type_info = classDefTypeInfo }, classDef.name).data;
        }

        /// <summary>
        /// Reference-countability is judged at the backend implementation layer, which is the layer
        /// where addref/release calls are emitted.
        /// </summary>
        protected static bool IsRefCountable(QTypeInfo typeInfo) => typeInfo.IsRefCountable(ImplementationLayer.Backend);

        /// <summary>
        /// Builds format placeholders for ParametricExpression. For example, num_args 3 with offset
        /// 1 gives "{1}, {2}, {3}", and num_args 0 gives an empty string.
        /// </summary>
        private static string MakeParameterList(int num_args, int offset = 0) =>
            string.Join(", ", Enumerable.Range(0, num_args).Select(i => "{" + (offset + i) + "}"));


        /// <summary>
        /// Construct an instance of the specified type with the given list of constructor params
        /// </summary>
        /// <returns>The class constructor.</returns>
        /// <param name="classDef">Class definition.</param>
        /// <param name="args">Arguments.</param>
        public KRef EmitClassConstructor(QTypeInfo classDef, KRef[] args)
        {
            // allocate class instance
            var v_instance = CreateVariable(new KRef(KTypeId.@object) { type_info = classDef }, null);
            // add assignment statement
            string classDefName = DecorateClassName(classDef.GetTypedObjectInfo());
            // Placeholder {0} is the decorated class name prepended to the argument expressions.
            // Two arguments yield the format "{0}({1}, {2})", and no arguments yield "{0}()",
            // which calls the default constructor.
            AddAssignmentStatement(v_instance, new ParametricExpression($"{{0}}({MakeParameterList(args.Length, 1)})",
                ExpressionFlags.Default, CoreUtils.Prepend(CoreUtils.Map(args, (arg) => (Expression) GetVariable(arg)), (Expression) classDefName)));

            // The caller receives the instance variable; the construction itself lives in the
            // assignment statement attached to it.
            return v_instance.data;
        }

        public void EmitFunctionPointerDef(FunctionTypeInfo functionPtrDef, TypedObjectInfo functionClosureVars)
        {
            // Function pointer types are cached per FunctionTypeInfo, so repeated requests for the
            // same signature add nothing.
            if (userFunctionTypes.TryGetValue(functionPtrDef, out _))
                return; // already emitted

            // A single scalar output becomes the C++ return type. Any other output shape returns
            // void and passes the outputs as reference parameters instead.
            string functionReturnTypeName = SupportsSingleReturnValue(functionPtrDef) ? TranslateTypeName(functionPtrDef.outArgTypes[0], TypeConverter) : "void";
            StringBuilder buffer = new StringBuilder();
            // method header
            buffer.Append("function_ptr<");
            // The resulting type text has the form "function_ptr<void,R(void*, A1, A2)>". With two
            // non-scalar-return outputs it becomes "function_ptr<void,void(void*, A1, O1&, O2&)>".
            buffer.Append("void"); // kernel return type is void
            buffer.Append(",");
            buffer.Append(functionReturnTypeName);
            buffer.Append("(");
            // add closure
            buffer.Append("void"); // function pointer type cannot specify closure type so we cast to void
            buffer.Append("*");
            foreach(var argType in functionPtrDef.inArgTypes)
            {
                buffer.Append(", ");
                buffer.Append(TranslateTypeName(argType, TypeConverter));
            }
            if (!SupportsSingleReturnValue(functionPtrDef))
                foreach(var argType in functionPtrDef.outArgTypes)
                {
                    buffer.Append(", ");
                    buffer.Append(TranslateTypeName(argType, TypeConverter));
                    buffer.Append("&"); // outargs are treated as reference types
                }
            buffer.Append(")>");

            userFunctionTypes.Add(functionPtrDef, buffer.ToString());
        }

        /// <summary>
        /// This overload looks only at the declared QVT_SCALAR typeSpec, whereas the
        /// List&lt;Variable&gt; overload below also accepts an iscalar variable.
        /// </summary>
        private static bool SupportsSingleReturnValue(FunctionTypeInfo functionPtrDef) => functionPtrDef.outArgTypes.Length == 1 && functionPtrDef.outArgTypes[0].typeSpec == QValue.Types.QVT_SCALAR;
        
        private static bool SupportsSingleReturnValue(List<Variable> outArgs) => outArgs.Count == 1 && (outArgs[0].data.type == KTypeId.scalar || outArgs[0].data.type == KTypeId.iscalar);

        /// <summary>
        /// Turns a kernel signature into its launch signature: out args are removed and launch
        /// parameters are appended. OpenCL appends two const length-3 scalar vectors and an Int32.
        /// CUDA appends one position argument, which is Int for one dimension and otherwise a const
        /// scalar vector of that length; for example, nestedKernelDims 2 appends a const 2-vector.
        /// </summary>
        private FunctionTypeInfo BuildKernelFunctionTypeInfo(FunctionTypeInfo ftiIn, int nestedKernelDims)
        {
            if (platformTarget == PlatformTargets.OpenCL)
                return new FunctionTypeInfo
                {
                    inArgTypes = ftiIn.inArgTypes.Concat(new[] {
                        QTypeInfo.VectorOfLength(QValue.Types.QVT_SCALAR, 3, QTypeInfo.Flags.Const),
                        QTypeInfo.VectorOfLength(QValue.Types.QVT_SCALAR, 3, QTypeInfo.Flags.Const),
                        QTypeInfo.Int32 }).ToArray(),
                    outArgTypes = new QTypeInfo[0],
                    functionFlags = ftiIn.functionFlags,
                    functionType = FunctionTypes.KernelFunction
                };
            else
            {
                return new FunctionTypeInfo
                {
                    inArgTypes = ftiIn.inArgTypes.Concat(new[] {
                        nestedKernelDims == 1 ? QTypeInfo.Int : QTypeInfo.VectorOfLength(QValue.Types.QVT_SCALAR, nestedKernelDims, QTypeInfo.Flags.Const) }).ToArray(),
                    outArgTypes = new QTypeInfo[0],
                    functionFlags = ftiIn.functionFlags,
                    functionType = FunctionTypes.KernelFunction
                };
            }
        }

        /// <summary>
        /// Constructs a pointer to the given function
        /// </summary>
        /// <returns>The function pointer constructor.</returns>
        /// <param name="function_name">Function name.</param>
        public KRef EmitFunctionPointerConstr(FunctionTypeInfo functionTypeInfo, TypedObjectInfo closureVars, string context_name, string function_name, int nestedKernelDims, KRef[] closureVariables)
        {
            // For kernels, the number of outputs is captured before BuildKernelFunctionTypeInfo
            // discards the out args. The closure decision below still needs that count.
            bool isKernel = functionTypeInfo.functionType == FunctionTypes.KernelFunction;
            int kernelNumOutArgs = 0;
            if (isKernel)
            {
                kernelNumOutArgs = functionTypeInfo.outArgTypes.Length;
                functionTypeInfo = BuildKernelFunctionTypeInfo(functionTypeInfo, nestedKernelDims);
            }
            // Get function name and target prefix
            string symbolName = DecorateFunctionName(context_name, function_name) +
                                 (isKernel && platformTarget == PlatformTargets.NVidia_CUDA ? "__main" : string.Empty);
            // result variable
            Variable out_v_fctPtr = null;
            // First, check for existence of fn type
            if (!userFunctionTypes.TryGetValue(functionTypeInfo, out string qTypeName))
            {
                // Emit function type
                EmitFunctionPointerDef(functionTypeInfo, closureVars);
                // EmitFunctionPointerDef has just added the entry, so direct indexing cannot miss.
                qTypeName = userFunctionTypes[functionTypeInfo];
            }
            else
            {
                if (isKernel)
                {
                    // An existing variable is reused only for kernels whose type was already
                    // emitted. The first variable whose originalName matches is returned, and no
                    // new pointer or closure is created.
                    var v_kernelInstance = variables.Values.FirstOrDefault(v => v.originalName == function_name);
                    if (v_kernelInstance != null)
                        return v_kernelInstance.data;
                }
            }
            // allocate function pointer
            var v_fctPtr = CreateVariable(new KRef(KTypeId.lambda_expression) { type_info = functionTypeInfo }, function_name);
            // declare closure variables
            Variable v_closureArg = null;
            // A closure object is needed when there are captured variables or the kernel has
            // outputs. With outputs but no captures, it is built with an empty argument list.
            if (closureVariables.Length > 0 || kernelNumOutArgs > 0)
            {
                v_closureArg = CreateVariable(new KRef(KTypeId.@object) { type_info = closureVars.GetInstanceType() }, null);
                // IsProtected keeps the closure variable alive, because the function pointer
                // stores its address.
                v_closureArg.flags |= VariableFlags.IsProtected;
                var expr = new ExpressionBuilder();
                expr.AppendFormat("{0}(", DecorateClassName(closureVars));
                for (int i = 0; i < closureVariables.Length; ++i)
                {
                    if (i > 0)
                        expr.Append(", ");
                    // Closure fields are matched to closureVariables by position, so the field
                    // order of closureVars must match the order of the captured values.
                    var field = closureVars.fields.ElementAt(i);
                    if (field.Value.type.typeSpec == QValue.Types.QVT_FUNCTION)
                    {
                        // A function-typed field is filled with a default-constructed value of its
                        // translated type, not with the caller's variable.
                        expr.Append(TranslateTypeName(closureVars.fields.ElementAt(i).Value.type, TypeConverter));
                        expr.Append("()");
                    }
                    else
                    {
                        var varArg = GetVariable(closureVariables[i]);
                        expr.Append(varArg);
                    }
                }
                expr.Append(")");
                expr.flags = ExpressionFlags.HasNoSideEffects;
                AddAssignmentStatement(v_closureArg, expr);
                // Assign to variable (function signature carries no closure variable)
                AddAssignmentStatement(v_fctPtr, ExpressionFlags.HasNoSideEffects, "{0}({1}, (void**)&{2})",
                                        qTypeName,
                                        symbolName,
                                        v_closureArg);
            }
            else
            {
                // Assign to variable (function signature carries no closure variable)
                AddAssignmentStatement(v_fctPtr, ExpressionFlags.HasNoSideEffects, "{0}({1}, NULL)",
                                        qTypeName,
                                        symbolName);
            }
            out_v_fctPtr = v_fctPtr;
            // This metadata is kept as the variable's constant value, so later calls through the
            // pointer can recover the symbol, the kernel flag, the closure and the output count.
            out_v_fctPtr.constant = new FunctionPointerData()
            {
                symbolName = symbolName,
                contextName = context_name,
                functionName = function_name,
                isKernelFunction = isKernel,
                functionTypeInfo = functionTypeInfo,
                closureVars = v_closureArg,
                kernelNumOutArgs = kernelNumOutArgs
            };
            return v_fctPtr.data;
        }

        /// <summary>
        /// Emit a constant type value  
        /// </summary>
        public KRef EmitType(QTypeInfo typeInfo)
        {
            // allocate type variable
            var v = CreateVariable(new KRef(KTypeId.type_info) { type_info = typeInfo }, null);
            return v.data;
        }

        /// <summary>
        /// Emits a kernel call.
        /// </summary>
        /// <param name="dimsVector">Size vector (must be a column vector) which is used to determined the dimension of the kernel call</param>
        /// <param name="kernelFunction">Kernel function pointer.</param>
        /// <param name="loopType">Specifies which type of loop (i.e index-driven or iterator-based) will be emitted for the kernel</param> 
        /// <param name="args">Additional arguments to kernel, such as the number of output arguments and the closure to use.</param>
        public KRef[] EmitKernelFunctionCall(KRef dimsVector, KRef kernelFunction, KernelCallModes loopType, KRef[] args)
        {
            // obtain dimensions of grid (will be constant value)
            var grid_dim = dimsVector.length;
            // Adds a fixed cost of 9 to the complexity estimate for the call.
            ComplexityHint(9); // 9 cycles ~ complexity of a function call?
            
            KRef[] outArgs;
            // On OpenCL this method emits no statements and reports no outputs.
            if (platformTarget == PlatformTargets.OpenCL)
                outArgs = new KRef[0];
            else if (compilerSettings.CUDATargetEnableDynamicParallelism) // dynamic parallelism (note that kernels may only start with NUM_THREADS_PER_BLOCK^3 threads)
            {
                // Dynamic parallelism needs at least sm_35; the Default architecture setting is
                // let through.
                if (compilerSettings.CUDATargetGPUArchitecture < BackEndCUDATargetGPUArchitectures.sm_35 &&
                    compilerSettings.CUDATargetGPUArchitecture != BackEndCUDATargetGPUArchitectures.Default)
                    throw new KernelFunctionGeneratorException("CUDA dynamic parallelism is enabled, but requires target GPU architecture sm_35 or higher!");
                var v_dimsVector = GetVariable(dimsVector);
                var v_blockDim = CreateVariable(TypeConverter(Expressions.TypeUtils.VectorType(grid_dim, true)), null);
                // The block size is computed at runtime from the dims vector by the
                // cuda_calculate_blkdim helper.
                AddAssignmentStatement(v_blockDim, ExpressionFlags.Default, "cuda_calculate_blkdim({0})",
                    v_dimsVector);
                // Kernel definition with limitations imposed by CUDA's dynamic parallelism implementation of max. 16 pointer arguments
                var ftiKernel = (FunctionTypeInfo) kernelFunction.type_info;
                var stmt = new ExpressionBuilder();
                // The grid size is a ceiling division of dims by block size. For example, dims
                // 1000 with block 256 gives (1000+256-1)/256 = 4 blocks.
                stmt.Append("{0}<<<make_dim3(({1}+{2}-1)/{3}), make_dim3({4})>>>(",
                    DecorateFunctionName(kernelFunction.functionDescriptor.contextName, kernelFunction.functionDescriptor.name),
                    v_dimsVector,
                    v_blockDim,
                    v_blockDim,
                    v_blockDim);
                // NULL fills the closure slot, so no closure is passed to a device-launched
                // kernel.
                stmt.Append("NULL");
                // Arguments beyond the kernel's declared input count are not passed.
                for (var l = 0; l < args.Length && l < ftiKernel.inArgTypes.Length; l++)
                {
                    var variable = GetVariable(args[l]);
                    stmt.Append(", ");
                    FunctionArgumentToString(stmt, variable, ftiKernel.inArgTypes[l]);
                }

                stmt.Append(")");
                Discard(kernelFunction);
                AddMiscStatement(stmt, true);
                // The parent thread blocks until the child kernel finishes, so its results can be
                // read by the statements that follow.
                AddMiscStatement("cudaDeviceSynchronize()"); // wait for kernel to complete
                outArgs = new KRef[0];

                // Records that the generated code launches kernels from the device.
                useDynamicParallelism = true;
            }
            else
            { // emulate parallel invocations by means of serial loops
                // One variable per dimension holds that dimension's extent, and the loop headers
                // below read from these variables.
                var v_gridDim = new Variable[grid_dim]; // will point to a variable containing the actual canonical grid size of the i-th dimension 
                // emit start of nested loops
                for(int d=0; d < grid_dim; d++)
                {
                    // For a vector or matrix, the d-th extent is read element by element at
                    // runtime. Otherwise the scalar dims value is copied into a fresh iscalar.
                    if (dimsVector.type == KTypeId.vec || dimsVector.type == KTypeId.mat)
                    { // dynamically retrieve vector length
                        var v_index = EmitConstant(d);
                        v_gridDim[d] = GetVariable(EmitMatrixElementRead(dimsVector, new[] { v_index }));
                    }
                    else
                    {// emit constant
                        v_gridDim[d] = CreateVariable(new KRef(KTypeId.iscalar), null);
                        var v_dimsVector = GetVariable(dimsVector);
                        AddAssignmentStatement(v_gridDim[d], v_dimsVector);
                    }
                }
                // retrieve dimensions; if necessary declare new variables (if data.type == Vector || data.type == Matrix)
                var v_dimInd = new Variable[grid_dim];
                // declare iterator variables 
                for (int d = 0; d < grid_dim; d++)
                {
                    v_dimInd[d] = CreateVariable(new KRef(KTypeId.scalar), null); // will hold the current index of the d-th dimension
                                                       // put variable on the stack to retain them after the function has returned
                    v_dimInd[d].flags |= VariableFlags.IsProtected;
                }
                // emit start of nested loops
                for (int d = 0; d < grid_dim; d++)
                {
                    // Each dimension opens one loop plus a brace, producing for example "for (int
                    // i = 0; i < (int)(n); i ++)". The loop after the call closes exactly grid_dim
                    // braces, so the nesting stays balanced.
                    AddMiscStatement("for (int {0} = 0; {0} < (int)({1}); {0} ++)", false, v_dimInd[d], v_gridDim[d]);
                    AddMiscStatement("{");
                }
                // initialize the iterator variable (if necessary)
                var v_it = CreateVariable(grid_dim == 1 ? new KRef(KTypeId.iscalar) : new KRef(KTypeId.vec, AccessModifiers.none, grid_dim), null); // will hold the actual iterator variable
                var v_expression = new ExpressionBuilder();
                // In one dimension the iterator is the loop index itself. In more dimensions the
                // indices are packed into an int vector.
                if (grid_dim == 1)
                    v_expression.Append(v_dimInd[0]);
                else
                {
                    // With grid_dim 3 this produces "make_int3(i0,i1,i2)", outermost loop index
                    // first.
                    v_expression.AppendFormat("make_int{0}(", grid_dim);
                    for (int d = 0; d < grid_dim; d++)
                    {
                        if (d > 0)
                            v_expression.Append(",");
                        v_expression.Append(v_dimInd[d]);
                    }
                    v_expression.Append(")");
                }

                AddAssignmentStatement(v_it, v_expression);

                var calleeArgs = new List<KRef>(args.Length + 1);
                calleeArgs.AddRange(args);
                // The iterator is inserted at the position of the kernel's input named "pos". For
                // example, with inArgs (x, pos, y) it goes at index 1, after args[0]. If no such
                // input exists, the iterator is not passed at all.
                var posArgInd = Array.FindIndex(kernelFunction.functionDescriptor.inArgs, (arg) => arg.name == "pos");
                if (posArgInd >= 0)
                    calleeArgs.Insert(posArgInd, v_it.data);

                // emit function invocation
                outArgs = EmitFunctionPointerCall(kernelFunction, calleeArgs.ToArray());
                // emit end of loop
                for (int d = 0; d < grid_dim; d++)
                    AddMiscStatement("}");
            }
            return outArgs;
        }

        /// <summary>
        /// Emits a runtime_loadbalancer call with the block and grid variables and the complexity
        /// as an inline literal, and returns a new iscalar that holds its result.
        /// </summary>
        public KRef EmitRuntimeLoadBalancerCall(KRef blockDim, KRef gridDim, int kernelComplexity)
        {
            var v_blockDim = GetVariable(blockDim);
            var v_gridDim = GetVariable(gridDim);
            var v_out = CreateVariable(new KRef(KTypeId.iscalar), null);
            AddAssignmentStatement(v_out, "runtime_loadbalancer({0}, {1}, {2})",
                v_blockDim,
                v_gridDim,
                kernelComplexity);
            return v_out.data;
        }
    }
}
