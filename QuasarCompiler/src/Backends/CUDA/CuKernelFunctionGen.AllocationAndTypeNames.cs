/*
 * Turns allocation built-ins and kernel type descriptors into CUDA C++ source text for the kernel
 * function generator. Allocation requests go through EmitMemAllocCall, which first works out the
 * dimension count. It then either unrolls a small constant-size scalar vector into a register
 * constructor, or builds a call to a shared, stack, cooperative or dynamic allocator and assigns
 * it to a fresh local variable. Every variable takes its id from the shared var_counter in
 * CreateVariable or DeclareGlobalVariable and is stored in the variables table that GetVariable
 * reads; StackAllocHelper relies on that same counter to name its buffer. TranslateTypeName maps
 * each kernel type kind to the C++ spelling used in declarations, template arguments and parameter
 * lists, and recurses for parametric element types.
 */
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Runtime;
using Quasar.TypeSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        /// <summary>
        /// Brings arg to the dimension count of typeInfo. When the counts already match, the
        /// original KRef is returned and nothing is emitted. Otherwise it copies arg's own type
        /// info with max_dims replaced, so the element type is kept and only the rank changes. It
        /// then emits autocast&lt;T&gt;(arg), or static_autocast&lt;T&gt;(arg) when useStaticCast
        /// is set. For example, a 2-D matrix argument against a target of 3 dims gives a 3-dim copy
        /// of its type as T.
        /// </summary>
        private KRef EmitDimensionConversion(Variable arg, QTypeInfo typeInfo, bool useStaticCast)
        {
            var argDims = arg.data.num_dims;
            var targetDims = typeInfo.max_dims;

            if(argDims == targetDims)
            {
                return arg.data;
            }

            var tmpTI = arg.data.GetTypeInfo().Copy();
            tmpTI.max_dims = targetDims;
            var tmpKR = TypeConverter(tmpTI);

            if (useStaticCast)
            {
                // The modifier is set on the result KRef, so later code that reads its modifiers
                // sees that a static cast produced it.
                tmpKR.modifiers |= AccessModifiers.static_cast; //force static_cast instead of autocast
            }

            return EmitExpression(!useStaticCast ? "autocast<{0}>({1})" : "static_autocast<{0}>({1})", tmpKR, RightAngleBracketFix(TranslateTypeName(tmpTI, TypeConverter)), arg);
        }

        protected KRef EmitCastToDynamicVector(KRef arg)
        {
            // A fixed-length real or complex vector is turned into a call to the cast built-in
            // with a one-dimensional matrix type_info, which gives a dynamically sized vector of
            // the same element kind.
            if (arg.type == KTypeId.vec)
            {
                //cast fixed-length vector to vector with 1 dimension
                return EmitFunctionCall("cast", arg, new KRef(KTypeId.type_info) { type_info = new QTypeInfo(QValue.Types.QVT_MATRIX, 1) })[0];
            }
            else if (arg.type == KTypeId.vec)
            {
                //cast fixed-length int vector to vector with 1 dimension
                return EmitFunctionCall("cast", arg, new KRef(KTypeId.type_info) { type_info = new QTypeInfo(QValue.Types.QVT_MATRIX, 1) { typeParameters = new QTypeInfo[] { QTypeInfo.Int } } })[0];
            }
            else if (arg.type == KTypeId.cvec)
            {
                //cast fixed-length complex vector to cvector with 1 dimension
                return EmitFunctionCall("cast", arg, new KRef(KTypeId.type_info) { type_info = new QTypeInfo(QValue.Types.QVT_COMPLEXMATRIX, 1) })[0];
            }

            // Any other kind, including values that are already dynamic matrices, is passed
            // through unchanged with no code emitted.
            return arg;
        }

        public void EnableHumanReadableCode()
        {
            // Switches on high-level control flow along with readable output.
            enableHumanReadableCode = SupportsHighlevelControlFlow = true;
            // Empties the prefixes handed to DecorateName, for example LOCAL_VAR in
            // CreateVariable, so names created after this call are not prefixed with them.
            FIELD_VAR = ARG_VAR = LOCAL_VAR = string.Empty;
        }

        /// <summary>
        /// Always throws. The name argument becomes the message prefix, and both operands are shown
        /// through the ToString of their KRef data.
        /// </summary>
        protected static void RaiseTypeMismatchException(Variable arg1, Variable arg2, string name)
        {
            throw new KernelFunctionGeneratorException(
                "{0}: input arguments should have the same type (got `{1}` and `{2}`)!",
                name,
                arg1.data.ToString(),
                arg2.data.ToString()
                );
        }

        /// <summary>
        /// Reports only when the KernelDynamicMemory hint is enabled in the settings and a
        /// ShowInformation handler is attached. The message tags the current function as Kernel or
        /// Device, and msg names the built-in that forced the heap allocation.
        /// </summary>
        protected void ShowDynamicMemoryPerformanceHint(string msg)
        {
            if (compilerSettings.IsPerformanceHintEnabled(PerformanceHints.KernelDynamicMemory))
            {
                ShowInformation?.Invoke(
                    debugLineNumber,
                    false,
                    CompilerMessage.Types.PerformanceHint,
                    0,
                    "{0} function uses dynamic kernel memory due to {1}. Check if dynamic memory can be avoided here.",
                    (functionType == FunctionTypes.KernelFunction ? "Kernel" : "Device"),
                    msg
                    );
            }
        }

        /// <summary>
        /// Emits an allocation for zeros, ones, uninit, their complex forms and shared memory. It
        /// returns a one-element array holding the KRef of the new matrix. args are the size
        /// arguments: one scalar, one size vector, or one scalar per dimension.
        /// </summary>
        protected KRef[] EmitMemAllocCall(AllocationTypes type, string functionName, QTypeInfo matrixType, KRef[] args)
        {
            // Between 1 and 16 size arguments are accepted; any other count throws before anything
            // is emitted.
            if (args.Length < 1 || args.Length > 16)
            {
                throw new KernelFunctionGeneratorException("Invalid number of arguments for function `{0}`!", functionName);
            }

            // A max_dims of zero means the rank was not given, so it is inferred from the
            // arguments. For example, zeros(3,4) gives 2, zeros(size(A)) with a 3-element size
            // vector gives 3, and zeros(5) gives 1. matrixType is changed in place here, before
            // Normalize.
            if (matrixType.max_dims == 0)
            {
                if (args.Length > 1)
                {
                    matrixType.max_dims = args.Length;
                }
                else if (args[0].type == KTypeId.vec || args[0].type == KTypeId.vec) //e.g. ones(size(A))
                {
                    matrixType.max_dims = args[0].length;
                }
                else
                {
                    matrixType.max_dims = 1;
                }
            }

            matrixType = matrixType.Normalize();

            var memberType = matrixType.GetElementType();

            // The register path is only tried for real or complex scalar elements, and never for
            // shared memory allocations. Its three rules are checked in order, and each rule
            // throws at once when dynamic memory is disabled and the rule fails.
            if(type != AllocationTypes.SharedMemory && type != AllocationTypes.SharedMemoryZeros && (
                memberType.typeSpec == QValue.Types.QVT_SCALAR || memberType.typeSpec == QValue.Types.QVT_COMPLEXSCALAR)) //check used for register mem allocation
            {
                bool supportsRegisterMemory = true;

                //RULE 1 check if the size is given by a single argument
                supportsRegisterMemory &= (args.Length == 1);

                // With dynamic memory disabled, more than one size argument can never be served
                // from registers, so this always throws.
                if (!compilerSettings.EnableKernelDynamicMemory && !supportsRegisterMemory)
                {
                    OnDynamicKernelMemoryDisabled(functionName);
                }

                // Only args[0] is inspected. Rule 1 makes sure that, when this matters, it is the
                // only argument.
                var size_item = GetVariable(args[0]);

                //RULE 2 do not allocate if the length is not a constant
                supportsRegisterMemory &= size_item.constant != null;

                if (!compilerSettings.EnableKernelDynamicMemory && !supportsRegisterMemory)
                {
                    throw new KernelFunctionGeneratorException(
                        "Kernel generator - need to know the exact value of the argument for function `{0}` (the compiler setting for dynamic memory is currently disabled)!",
                        functionName
                        );
                }

                //RULE 3 - allocate only if the size of the vector is not bigger than the maximum threshold
                supportsRegisterMemory &= size_item.constant != null && Convert.ToInt32(size_item.constant) >= 0 && Convert.ToInt32(size_item.constant) <= FLOATN_MAXSIZE;

                if (!compilerSettings.EnableKernelDynamicMemory && !supportsRegisterMemory)
                {
                    throw new KernelFunctionGeneratorException(
                        "Kernel generator - the function `{0}` is only supported for creating vectors of CONSTANT length <= {1}  (the compiler setting for dynamic memory is currently disabled)!",
                        functionName,
                        FLOATN_MAXSIZE
                        );
                }

                // Example: zeros(4) with a constant 4 and FLOATN_MAXSIZE of at least 4 emits one
                // constant 0 and builds a matrix constructor from four references to it. No
                // allocator call is emitted.
                if (supportsRegisterMemory)
                {
                    //vector is short enough and allocated in fast register memory
                    int length = Convert.ToInt32(size_item.constant);
                    var items = new KRef[length];
                    KRef item;

                    switch (type)
                    {
                        // The uninitialized case returns early. It declares one local of the
                        // fixed-length type with typeLength set to the constant size and assigns
                        // it the default-constructed value, for example a TypeName() expression.
                        case AllocationTypes.Unitialized:
                            {
                                //allocate but do not initialize
                                var v_info = matrixType.Copy();
                                v_info.typeLength = length;
                                var v = CreateVariable(TypeConverter(v_info), null);
                                v.data.modifiers = AccessModifiers.local;

                                AddAssignmentStatement(v, TranslateTypeName(v_info, TypeConverter) + "()");

                                return new KRef[] { v.data };
                            }
                        case AllocationTypes.Zeros:
                            // The mask keeps only the integer-width and float-precision bits of
                            // the element flags, so the constant takes the element's numeric type
                            // and drops its other flags.
                            item = EmitConstant(0d, memberType.flags & (QTypeInfo.Flags.Integer_int64 | QTypeInfo.Flags.Integer_int32 | QTypeInfo.Flags.Integer_int16 | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint64 | QTypeInfo.Flags.Integer_uint32 | QTypeInfo.Flags.Integer_uint16 | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer | QTypeInfo.Flags.Float_Half | QTypeInfo.Flags.Float_Single | QTypeInfo.Flags.Float_Double));
                            break;
                        case AllocationTypes.Ones:
                            item = EmitConstant(1d, memberType.flags & (QTypeInfo.Flags.Integer_int64 | QTypeInfo.Flags.Integer_int32 | QTypeInfo.Flags.Integer_int16 | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint64 | QTypeInfo.Flags.Integer_uint32 | QTypeInfo.Flags.Integer_uint16 | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer | QTypeInfo.Flags.Float_Half | QTypeInfo.Flags.Float_Single | QTypeInfo.Flags.Float_Double));
                            break;
                        case AllocationTypes.ComplexZeros:
                        case AllocationTypes.ComplexUninitialized: //set to 0, because not all values might be initialized
                            item = EmitConstant(new Complex(0));
                            break;

                        default:
                            throw new KernelFunctionGeneratorException(
                                 "Memory allocator `{0}` not implemented", type.ToString());
                    }
                    // Every slot shares the same constant KRef; the constant is emitted only once.
                    for (int k = 0; k < length; k++)
                    {
                        items[k] = item;
                    }

                    return new KRef[] { EmitMatrixConstructor(items) };
                }
            }

            // Dynamic path: the call text is built up in exb as allocator<T>(, then the size
            // arguments, then a closing bracket. It ends up as the right-hand side of an
            // assignment to a new local.
            var exb = new ExpressionBuilder();
            var moreFlags = VariableFlags.None;

            // Requested as a storage type, so half-precision elements get their storage spelling
            // and object elements may be wrapped.
            string sTypeName = TranslateTypeName(
                memberType,
                TypeConverter,
                true, //allowObjectPtrWrapper
                true //storageType 
                );

            // The element type's ToString is embedded as a string literal in the zeros, ones and
            // uninit calls that use the heap.
            string dimInfo = memberType.ToString();

            // Adds a space after a name that ends in '>', so its closing bracket does not run into
            // the '>' that closes the template argument list that follows.
            if (sTypeName.EndsWith(">"))
            {
                sTypeName += ' ';
            }

            //declare
            switch (type)
            {
                case AllocationTypes.SharedMemory:
                    // Shared allocations take the address of the sharedMemOffset expression as
                    // their first argument, and set useSharedMem.
                    exb.AppendFormat("shmem_alloc<{0}>(", sTypeName);
                    exb.Append("&{0},", sharedMemOffset);
                    useSharedMem = true;
                    break;
                case AllocationTypes.SharedMemoryZeros:
                    exb.AppendFormat("shmem_zeros<{0}>(", sTypeName);
                    exb.Append("&{0},", sharedMemOffset);
                    useSharedMem = hasSharedZeros = true;
                    break;

                case AllocationTypes.Zeros:
                case AllocationTypes.ComplexZeros:

                    // The stack path needs the Stack memory model and a constant size for every
                    // argument. StackAllocHelper then declares the buffer, and the call takes the
                    // buffer's name as its first argument.
                    if(currentMemoryModel == KernelMemoryModels.Stack && StackAllocHelper(args, sTypeName, out string stackVarName))
                    {
                        // If the helper returns false, this branch is skipped and the cooperative
                        // or heap branch is chosen instead; the helper has already set
                        // stackVarName to null and emitted nothing.
                        exb.AppendFormat("stmem_zeros<{0}>({1},", sTypeName, stackVarName);
                    }
                    else if (currentMemoryModel == KernelMemoryModels.Cooperative)
                    {
                        // Cooperative allocators get no dimension string. They mark the variable
                        // Cooperative and set useHostAPI.
                        exb.AppendFormat("zeros_coop<{0}>(", sTypeName);
                        moreFlags |= VariableFlags.Cooperative;
                        useHostAPI = true;
                    }
                    else
                    {
                        // Heap fallback. It sets useDynamicMem and shows the performance hint.
                        exb.AppendFormat("zeros<{0}>(\"{1}\", ", sTypeName, dimInfo);
                        useDynamicMem = true;
                        ShowDynamicMemoryPerformanceHint(
                              (type == AllocationTypes.Zeros ? "`zeros`" : "`czeros`") + " for which the dimensions could not be determined statically (or they exceed the internal threshold)"
                          ); //warning
                    }
                    break;
                // Ones has no stack variant, so outside the cooperative model it always goes to
                // the heap.
                case AllocationTypes.Ones:
                    if (currentMemoryModel == KernelMemoryModels.Cooperative)
                    {
                        exb.AppendFormat("ones_coop<{0}>(", sTypeName);
                        moreFlags |= VariableFlags.Cooperative;
                        useHostAPI = true;
                    }
                    else
                    {
                        exb.AppendFormat("ones<{0}>(\"{1}\", ", sTypeName, dimInfo);
                        useDynamicMem = true;
                        ShowDynamicMemoryPerformanceHint("`ones` for which the dimensions could not be determined statically (or they exceed the internal threshold)"); //warning
                    }
                    break;

                case AllocationTypes.Unitialized:
                case AllocationTypes.ComplexUninitialized: //set to 0, because not all values might be initialized
                    if (currentMemoryModel == KernelMemoryModels.Stack && StackAllocHelper(args, sTypeName, out stackVarName))
                    {
                        exb.AppendFormat("stmem_uninit<{0}>({1},", sTypeName, stackVarName);
                    }
                    else if (currentMemoryModel == KernelMemoryModels.Cooperative)
                    {
                        exb.AppendFormat("uninit_coop<{0}>(", sTypeName);
                        moreFlags |= VariableFlags.Cooperative;
                        useHostAPI = true;
                    }
                    else
                    {
                        exb.AppendFormat("uninit<{0}>(\"{1}\", ", sTypeName, dimInfo);
                        useDynamicMem = true;
                        ShowDynamicMemoryPerformanceHint("`uninit` for which the dimensions could not be determined statically (or they exceed the internal threshold)"); //warning
                    }
                    break;
                default:
                    throw new KernelFunctionGeneratorException(
                         "Memory allocator `{0}` not implemented", type.ToString());
            }

            //args
            if (args.Length == 1)
            {
                var arg = GetVariable(args[0]);
                switch (arg.data.type)
                {
                    case KTypeId.iscalar:
                    case KTypeId.scalar:
                        exb.Append(arg);
                        break;
                    case KTypeId.vec:
                        int size = arg.data.length;
                        if (size <= 3)
                        {
                            for (int i = 0; i < size; ++i)
                            {
                                if (i > 0) exb.Append(',');
                                exb.Append(GetVectorIndexer(arg, i, IndexerTypes.Get));
                            }
                        }
                        else
                        {
                            exb.Append(arg);
                        }
                        break;
                    default:
                        throw new KernelFunctionGeneratorException(
                           "Argument 1 has invalid type for function `{0}`!", functionName
                       );
                }
            }
            else
            {
                // Several size arguments: up to 3 must each be a real scalar and are joined with
                // commas. From 4 upward they are packed into one matrix constructor and passed as
                // a single argument, without the per-argument type check.
                int size = args.Length;
                if (size <= 3)
                {
                    for (int i = 0; i < size; ++i)
                    {
                        var arg = GetVariable(args[i]);
                        if (!arg.data.is_scalar() || !arg.data.is_real())
                        {
                            throw new KernelFunctionGeneratorException(
                                "Argument {0} has invalid type for function `{1}`!",
                                i + 1,
                                functionName
                            );
                        }
                        if (i > 0) exb.Append(',');
                        exb.Append("{0}", arg);
                    }
                }
                else
                {
                    exb.Append(GetVariable(EmitMatrixConstructor(args)));
                }
            }

            exb.Append(')');

            // The result is declared with the full matrix type, not the element type used in the
            // template argument.
            var V = CreateVariable(TypeConverter(matrixType));
            V.flags |= moreFlags;

            V.data.modifiers = AccessModifiers.local;
            // Clearing NoDeclaration as well leaves the shared allocation without the ref-counted
            // declaration handling that CreateVariable set up.
            if (type == AllocationTypes.SharedMemory || type == AllocationTypes.SharedMemoryZeros)
            {
                //shmem_alloc and shmem_zeros do not have ref_count = 1, so remove IsRefCountable flag
                V.flags &= ~(VariableFlags.IsRefCountable | VariableFlags.NoDeclaration);
            }
            AddAssignmentStatement(V, exb);

            return new KRef[] { V.data };
        }

        /// <summary>
        /// Multiplies all constant sizes and, on success, emits a fixed-size array declaration of
        /// the element type. For example, constants 4 and 8 give [32]. It returns false as soon as
        /// any size is not constant, with nothing emitted.
        /// </summary>
        private bool StackAllocHelper(KRef[] args, string dataTypeString, out string stackVarName)
        {
            int totalAllocSize = 1;
            stackVarName = null;

            //check if length is constant for all dims
            foreach (var arg in args)
            {
                var item = GetVariable(arg);

                if (item.constant == null)
                    return false;

                totalAllocSize *= Convert.ToInt32(item.constant);
            }

            // The name uses var_counter + 1, the id that the next CreateVariable call will give
            // out, because that method pre-increments the counter.
            stackVarName = "st" + (var_counter + 1);

            AddMiscStatement($"{dataTypeString} {stackVarName}[{totalAllocSize}]");
            return true;
        }

        /// <summary>
        /// Always throws. It is used when a size cannot be served from register memory and the
        /// dynamic memory setting is off.
        /// </summary>
        protected static void OnDynamicKernelMemoryDisabled(string functionName)
        {
            throw new KernelFunctionGeneratorException(
                      "Kernel generator - the function `{0}` is only supported for vectors (the compiler setting for dynamic memory is currently disabled)!",
                      functionName
                      );
        }

        #region Utils

        /// <summary>
        /// The key is name plus argument count, so overloads with different arities live side by
        /// side. Registering the same pair again replaces the earlier descriptor.
        /// </summary>
        protected void RegisterFunction(BuiltinFunctionDescriptor fd)
        {
            builtinFunctions[new QFunctionKey(fd.name, fd.numArgs)] = fd;
        }

        private void ComplexityHint(int complexity)
        {
            // Keeps the highest complexity reported so far; lower hints have no effect.
            functionComplexity = Math.Max(functionComplexity, complexity);
        }

        /// <summary>
        /// Gives the KRef a new id by pre-incrementing var_counter, names the variable, sets flags
        /// from its type and origin, and registers it in variables under that id. Because the id is
        /// written into the caller's KRef, the KRef passed in becomes the variable's data.
        /// </summary>
        protected Variable CreateVariable(KRef type, string originalName = null, bool autoProtect = true)
        {
            var subscript = new StringBuilder();
            type.ref_id.id = ++var_counter;
            // Temporaries, which have no name or a name starting with '@', get a generated name.
            // Letters are appended lowest base-26 digit first, followed by '_', and then Reverse
            // is applied. For example, id 5 appends 'f' and then '_'.
            if (originalName == null || originalName.StartsWith("@"))
            {
                var num = type.ref_id.id;
                if (num >= 26)
                {
                    subscript.Append(48 + num % 10); //append a number

                    num /= 10;
                }
                for (; num > 0; num /= 26)
                {
                    subscript.Append((char)(97 + num % 26)); //append a letter (a-z)
                }

                subscript.Append('_');

                subscript.Reverse();
            }
            else
            {
                subscript.Append(originalName);
            }

            var V = new Variable
            {
                data = type,
                name = DecorateName(LOCAL_VAR, subscript.ToString()),
                originalName = originalName
            };

            // With autoProtect, ref-countable variables also get NoDeclaration, and are declared
            // where they are first assigned. Without it, only IsRefCountable is set.
            bool refCountable = IsRefCountable(type.GetTypeInfo());
            if (refCountable)
            {
                V.flags |= (autoProtect)? (VariableFlags.IsRefCountable | VariableFlags.NoDeclaration) : VariableFlags.IsRefCountable; // decl when assigned, else (already declared)
            }
            // A null name marks a plain temporary. A name starting with '@' is also temporary and
            // additionally gets NoSubstitution.
            if (originalName == null)
            {
                V.flags |= VariableFlags.IsTemporary;
            }
            else if (originalName.StartsWith("@"))
            {
                V.flags |= (VariableFlags.IsTemporary | VariableFlags.NoSubstitution);
            }

            variables[V.ref_id] = V;

            return V;
        }

        /// <summary>
        /// Registers a variable under the exact name given, with no decoration and no flags. It
        /// returns the same KRef, which now carries the new id.
        /// </summary>
        public KRef DeclareGlobalVariable(string variable_name, KRef type)
        {
            type.ref_id.id = ++var_counter;

            var V = new Variable
            {
                data = type,
                name = variable_name,
            };

            variables[V.ref_id] = V;

            return type;
        }

        /// <summary>
        /// Looks the variable up by the id stored in the KRef; the KRef must come from
        /// CreateVariable or DeclareGlobalVariable.
        /// </summary>
        protected Variable GetVariable(KRef type)
        {
            return variables[type.ref_id];
        }

        protected Variable GetVariable(KRefId ref_id)
        {
            return variables[ref_id];
        }

        /// <summary>
        /// Returns the C++ spelling of a kernel type. storageType selects storage forms such as
        /// vecTN&lt;T,N&gt;. isArgType appends '&amp;' to fixed-length vector types that are
        /// neither param nor const. argName is only used for thread_block arguments.
        /// </summary>
        protected string TranslateTypeName(KRef type, TypeConverterDelegate typeConverter, bool allowObjectPtrWrapper = true, bool storageType = false, bool isArgType = false, string argName = null)
        {
            switch (type.type)
            {
                case KTypeId.scalar:

                    // Precision flags are checked in the order half, single, double. Without any
                    // of them, a storage type under a half environment becomes __half; otherwise
                    // the generic scalar is used.
                    if (type.precision.HasFlag(QTypeInfo.Flags.Float_Half))
                        return "__half";
                    else if (type.precision.HasFlag(QTypeInfo.Flags.Float_Single))
                        return "float";
                    else if (type.precision.HasFlag(QTypeInfo.Flags.Float_Double))
                        return "double";
                    else if (storageType && typeEnvironment.ScalarType == ScalarTypes.Half)
                        return "__half";
                    else
                        return "scalar";

                case KTypeId.iscalar:
                    // The integer-width bits are masked and shifted right by 12 to index
                    // intTypeNames; a result of zero selects int.
                    int bwspec = ((int)type.precision & (int)(QTypeInfo.Flags.Integer_int64 | QTypeInfo.Flags.Integer_int32 | QTypeInfo.Flags.Integer_int16 | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint64 | QTypeInfo.Flags.Integer_uint32 | QTypeInfo.Flags.Integer_uint16 | QTypeInfo.Flags.Integer_uint8)) >> 12;
                    string[] intTypeNames = { "int", "char", "uchar", "int16_t", "uint16_t", "int32_t", "uint32_t", "int64_t", "uint64_t" };

                    return intTypeNames[bwspec];

                case KTypeId.cscalar:

                    if (type.precision.HasFlag(QTypeInfo.Flags.Float_Half))
                        return "cscalar_t<__half>";
                    else if (type.precision.HasFlag(QTypeInfo.Flags.Float_Single))
                        return "cscalar_t<float>";
                    else if (type.precision.HasFlag(QTypeInfo.Flags.Float_Double))
                        return "cscalar_t<double>";
                    else if (storageType && typeEnvironment.ScalarType == ScalarTypes.Half)
                        return "cscalar_t<__half>";
                    else
                        return "cscalar";

                case KTypeId.vec:
                    // Parametric element types are translated recursively through the same
                    // converter. The element name gets a space when it ends in '>', for the same
                    // reason as in EmitMemAllocCall.
                    if (type.type_info != null && type.type_info.IsParametricMatrixType(out var elemTypeInfo))
                    {
                        string parameterizedTypeName = TranslateTypeName(typeConverter(elemTypeInfo), typeConverter);

                        if (parameterizedTypeName.EndsWith(">"))
                            parameterizedTypeName += ' ';

                        return $"VectorBase<{parameterizedTypeName}>";
                    }
                    else
                    {
                        return "Vector";
                    }
                case KTypeId.cvec:
                    return "CVector";
                case KTypeId.mat:
                    if (type.type_info != null && type.type_info.IsParametricMatrixType(out elemTypeInfo))
                    {
                        string parameterizedTypeName = TranslateTypeName(typeConverter(elemTypeInfo), typeConverter);

                        if (parameterizedTypeName.EndsWith(">"))
                            parameterizedTypeName += ' ';

                        return $"MatrixBase<{parameterizedTypeName}>";
                    }
                    else
                    {
                        return "Matrix";
                    }
                case KTypeId.cmat:
                    return "CMatrix";

                case KTypeId.cube:
                    if (type.type_info != null && type.type_info.IsParametricMatrixType(out elemTypeInfo))
                    {
                        string parameterizedTypeName = TranslateTypeName(typeConverter(elemTypeInfo), typeConverter);

                        if (parameterizedTypeName.EndsWith(">"))
                            parameterizedTypeName += ' ';

                        return $"CubeBase<{parameterizedTypeName}>";
                    }
                    else
                    {
                        return "Cube";
                    }
                case KTypeId.ccube:
                    return "CCube";

                case KTypeId.ncube:
                    if (type.type_info != null && type.type_info.IsParametricMatrixType(out elemTypeInfo))
                    {
                        string parameterizedTypeName = TranslateTypeName(typeConverter(elemTypeInfo), typeConverter);

                        if (parameterizedTypeName.EndsWith(">"))
                            parameterizedTypeName += ' ';

                        // The dimension count of the n-cube becomes the second template argument,
                        // for example NCubeBase<scalar,3> for three dimensions.
                        return $"NCubeBase<{parameterizedTypeName},{type.num_dims}>";
                    }
                    else
                    {
                        return $"NCubeBase<scalar,{type.num_dims}>";
                    }
                case KTypeId.cncube:
                    return $"NCubeBase<cscalar,{type.num_dims}>";

                case KTypeId.vecX:
                    // Half wins whenever the environment is half or the type has half precision.
                    // It gives __half2 for length 2, __halfN<N> for other lengths, and
                    // vecTN<__half,N> as a storage type.
                    if(typeEnvironment.ScalarType == ScalarTypes.Half || type.precision.HasFlag(QTypeInfo.Flags.Float_Half))
                    {
                        var str = (storageType) ? $"vecTN<__half,{type.length}>" : ((type.length == 2) ? $"__half2" : $"__halfN<{type.length}>");

                        // Arguments that are not marked IsParameter are passed by reference, so
                        // '&' is appended. A const argument is a value: the engines copy it into
                        // the call (CpuEngine/CuEngine NativeCall).
                        if(isArgType && ((type.modifiers & (AccessModifiers.param | AccessModifiers.@const)) == 0))
                        {
                            str += "&";
                        }
                        return str;
                    }
                    else if(type.precision.HasFlag(QTypeInfo.Flags.Float_Single) && type.length <= 4 && typeEnvironment.ScalarType != ScalarTypes.Double)
                    {
                        var str = (storageType) ? $"vecTN<float,{type.length}>" : $"float{type.length}";

                        if (isArgType && ((type.modifiers & (AccessModifiers.param | AccessModifiers.@const)) == 0))
                        {
                            str += "&";
                        }
                        return str;
                    }
                    else if(type.precision.HasFlag(QTypeInfo.Flags.Float_Double) && type.length <= 4 && typeEnvironment.ScalarType != ScalarTypes.Single)
                    {
                        var str = (storageType) ? $"vecTN<double,{type.length}>" : $"double{type.length}";

                        if (isArgType && ((type.modifiers & (AccessModifiers.param | AccessModifiers.@const)) == 0))
                        {
                            str += "&";
                        }
                        return str;
                    }
                    else
                    {
                        // Lengths above 4 give scalarN<N> with a trailing space, for example
                        // scalarN<6>; shorter lengths give scalar2 to scalar4.
                        var str = $"scalar{ ((type.length > 4) ? $"N<{type.length}> " : type.length.ToString())}"; //return fast accessible type (e.g. scalar2) instead of generic (e.g. scalarN) - slower

                        if (isArgType && ((type.modifiers & (AccessModifiers.param | AccessModifiers.@const)) == 0))
                        {
                            str += "&";
                        }
                        return str;
                    }
                case KTypeId.ivecX:
                    {
                        string str;
                        switch (type.precision & (QTypeInfo.Flags.Integer_int64 | QTypeInfo.Flags.Integer_int32 | QTypeInfo.Flags.Integer_int16 | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint64 | QTypeInfo.Flags.Integer_uint32 | QTypeInfo.Flags.Integer_uint16 | QTypeInfo.Flags.Integer_uint8))
                        {
                            case QTypeInfo.Flags.Integer_int8:
                                str = (storageType) ? $"vecTN<char,{type.length}>" : ((type.length > 4) ? $"charN<{type.length}>" : $"char{type.length}");
                                break;
                            case QTypeInfo.Flags.Integer_int16:
                                str = (storageType) ? $"vecTN<int16_t,{type.length}>" : ((type.length > 4) ? $"shortN<{type.length}>" : $"short{type.length}");
                                break;
                            case QTypeInfo.Flags.Integer_int64:
                                str = (storageType) ? $"vecTN<int64_t,{type.length}>" : ((type.length > 4) ? $"longlongN<{type.length}>" : $"longlong{type.length}");
                                break;
                            case QTypeInfo.Flags.Integer_int32:
                            case QTypeInfo.Flags.None:
                                // Plain int and unflagged vectors ignore storageType and always
                                // use intN or intN<N>.
                                str = $"int{ ((type.length > 4) ? ($"N<{type.length}> ") : type.length.ToString()) }";
                                break;
                            case QTypeInfo.Flags.Integer_uint8:
                                str = (storageType) ? $"vecTN<uchar,{type.length}>" : ((type.length > 4) ? $"ucharN<{type.length}>" : $"uchar{type.length}");
                                break;
                            case QTypeInfo.Flags.Integer_uint16:
                                str = (storageType) ? $"vecTN<uint16_t,{type.length}>": ((type.length > 4) ? $"ushortN<{type.length}>" : $"ushort{type.length}");
                                break;
                            case QTypeInfo.Flags.Integer_uint64:
                                str = (storageType) ? $"vecTN<uint64_t,{type.length}>" : ((type.length > 4) ? $"ulonglongN<{type.length}>" : $"ulonglong{type.length}");
                                break;
                            case QTypeInfo.Flags.Integer_uint32:
                                str = (storageType) ? $"vecTN<uint32_t,{type.length}>" : ((type.length > 4) ? $"uintN<{type.length}>" : $"uint{type.length}");
                                break;

                            default:
                                throw new NotSupportedException();
                        }

                        if (isArgType && ((type.modifiers & (AccessModifiers.param | AccessModifiers.@const)) == 0))
                        {
                            str += "&";
                        }

                        return str;
                    }
                case KTypeId.cvecX:
                    {
                        // Complex storage vectors are not supported under a half environment; this
                        // throws NotSupportedException.
                        if (storageType && typeEnvironment.ScalarType == ScalarTypes.Half)
                            throw new NotSupportedException();

                        var str = $"cscalar{ ((type.length > 4) ? $"N<{type.length}> " : type.length.ToString()) }"; //return fast accessible type (e.g. scalar2) instead of generic (e.g. scalarN) - slower

                        if (isArgType && ((type.modifiers & (AccessModifiers.param | AccessModifiers.@const)) == 0))
                        {
                            str += "&";
                        }

                        return str;
                    }

                case KTypeId.@object:
                    // Pointer references become object_ptr<struct X> with a trailing space when
                    // the wrapper is allowed, and a raw struct X* otherwise. Non-pointer objects
                    // are spelled by value.
                    return type.is_pointerref() ? (allowObjectPtrWrapper ? $"object_ptr<struct {DecorateClassName(type.type_info)}> " : $"struct {DecorateClassName(type.type_info)}*") : $"struct {DecorateClassName(type.type_info)}";

                case KTypeId.lambda_expression:
                    // Lambda types must have been registered in userFunctionTypes under their
                    // FunctionTypeInfo; a missing entry is reported as an internal compiler error.
                    if(!(type.type_info is FunctionTypeInfo info) || !userFunctionTypes.TryGetValue(info, out var typeName))
                    {
                        throw new KernelFunctionGeneratorException("Internal compiler error: type information on device function has been lost.");
                    }
                    return typeName;

                case KTypeId.typed_object:
                    if (type.typed_object_def.name == "thread_block")
                    {
                        // Without an argument name this is the plain cooperative-groups block
                        // type. With a name, TranslateSpecialKernelArgumentType picks the spelling
                        // from the name and kernelDims.
                        return (argName == null) ? "cg::thread_block" : TranslateSpecialKernelArgumentType(argName, kernelDims);
                    }
                    else if(type.typed_object_def.name == "tensor_core" || type.typed_object_def.name == "tensor_fragment")
                    {
                        return CuTensorCoreGen.TranslateTypeName(type);
                    }
                    // Other typed objects (classes, closure data) are structs, as objects are.
                    goto case KTypeId.@object;
            }

            // Reached by every kind not matched above, for example scalar kinds with unsupported
            // values or types not allowed in kernels.
            throw new KernelFunctionGeneratorException(
                "The type `{0}` is not supported inside kernel functions!", type.ToString());
        }

        /// <summary>
        /// Runs typeInfo through the converter first and then uses the KRef overload. No argName is
        /// passed, so thread_block always comes out as cg::thread_block here.
        /// </summary>
        internal string TranslateTypeName(QTypeInfo typeInfo, TypeConverterDelegate typeConverter, bool allowObjectPtrWrapper = true, bool storageType = false, bool isArgType = false)
        {
            return TranslateTypeName(typeConverter(typeInfo), typeConverter, allowObjectPtrWrapper: allowObjectPtrWrapper, storageType: storageType, isArgType: isArgType);
        }

        #endregion

    }
}
