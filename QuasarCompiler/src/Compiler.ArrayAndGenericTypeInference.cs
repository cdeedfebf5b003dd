/*
 * Infers result types on the compiler's value stack for cell and matrix constructors, array
 * indexing, and generic type or function instantiation. The routines pop their operands (the last
 * argument is on top, so arrays are filled from the end), compute a type description and push one
 * result in its place. On failure they push an unspecified type, usually after raising an error,
 * so inference can continue past the faulty expression. The name-based indexer resolves the
 * variable through the local and enclosing contexts and derives SIMD flags. It then hands off to
 * the value-based indexer, which dispatches to the generic instantiation routines when the indexed
 * value is a type or a function.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Quasar.Computations;
using Quasar.TypeSystem;
using System.Runtime.CompilerServices;
using Quasar.Computations.Runtime;
using Quasar.Computations.Math;
using Quasar.Compiler.Expressions;

using Quasar.Profiler;
using System.Linq;

namespace Quasar.Compiler
{
    /// <summary>
    /// The actual main Quasar compiler.
    /// </summary>
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, 
        Logic.IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// Infers the type of a cell constructor from its numArgs stacked items and pushes one
        /// result: a fixed cell type for empty or mixed items, an anonymous object type when every
        /// item is a named parameter, and otherwise a one-dimensional matrix type parameterized by
        /// the shared item type.
        /// </summary>
        private void TypeInferenceForCellConstructor(int numArgs)
        {
            QValue[] items = new QValue[numArgs];
            QTypeInfo[] infos = new QTypeInfo[numArgs];

            bool all_equal;
            all_equal = true;

            // Items are popped last-first, and each is compared with the last item. For example,
            // with three arguments, index 2 is popped first, then indices 1 and 0 are each checked
            // against it.
            for (int i = numArgs - 1; i >= 0; --i)
            {
                items[i] = stack.PopValue();
                infos[i] = TypeInfoFromValue(items[i]);
                // Length and size-field information is cleared so that items that differ only in
                // fixed length or constant-size bits still count as equal.
                infos[i].typeLength = null;
                infos[i].sizeFieldFlags = 0;

                if (i < numArgs - 1)
                    all_equal &= infos[i].Equals(infos[numArgs - 1]);
            }

            // With zero arguments, the cell type gets dimensions {1, 0} and no element types.
            if (numArgs == 0 || !all_equal)
                stack.PushValue(ValueFromTypeInfo(FixedCellTypeInfo.Create(1, new int[] { 1, infos.Length }, infos, false)));
            else if (all_equal && infos[0].typeSpec != QValue.Types.QVT_VOID &&
                infos[0].typeSpec == QValue.Types.QVT_NAMED_PARAM)
            {
                // create an anonymous object
                QTypeInfo foundType = ((ITypeInferenceCallback)this).CreateAnonymousInstanceType();
                // Fields are added to the fresh anonymous type in argument order. A repeated name
                // raises an error before AddField is called again for it.
                TypedObjectInfo objInfo = foundType.GetTypedObjectInfo();

                foreach (var param in items)
                {
                    QNamedParam np_val = (QNamedParam)param.value;
                    if (objInfo.fields.ContainsKey(np_val.paramName))
                        LocalContext.RaiseError("Anonymous object constructor: field `{0}` specified multiple times!",
                            np_val.paramName);

                    objInfo.AddField(new TypedFieldInfo(np_val.paramName, TypeInfoFromValue(np_val.value)));
                }

                // A constant object value is only built when the value of every named parameter
                // has a known constant. In that case the type also carries the literal access
                // modifier.
                if (items.All(arg => TypeInfoFromValue(((QNamedParam)arg.value).value).constantValue.HasValue))
                {
                    QObject new_anon_val = new QObject();

                    foreach (var param in items)
                    {
                        QNamedParam np_val = (QNamedParam)param.value;
                        new_anon_val[np_val.paramName] = TypeInfoFromValue(np_val.value).constantValue.Value;
                    }

                    foundType.constantValue = new_anon_val;

                    foundType.access_modifier |= AccessModifiers.literal;
                }

                stack.PushValue(ValueFromTypeInfo(foundType));
            }
            else
                stack.PushValue(ValueFromTypeInfo(new QTypeInfo(QValue.Types.QVT_MATRIX, 1) { typeParameters = new QTypeInfo[] { infos[0] }}.Normalize()));
        }

        /// <summary>
        /// Infers the result of indexing the value matrix with the numArgs values on the stack.
        /// Type values and function values are routed to generic instantiation. Other non-indexable
        /// values pop their arguments and yield an unspecified type. Otherwise the result is an
        /// element reference for all-scalar indices, or a slice reference for anything else.
        /// </summary>
        private void TypeInferenceForArrayIndexer(
            QValue matrix, string variableName, int numArgs, Symbol arraySymbol, QMatrixSliceRef.Flags flags)
        {
            QValue[] items = new QValue[numArgs];

            bool all_indices = true;
            bool all_scalar = true;

            if (matrix.type == QValue.Types.QVT_TYPEINFO || matrix.type == QValue.Types.QVT_TYPEINFO)
            {
                TypeInferenceForGenericTypeInstantiation(matrix, variableName, numArgs, arraySymbol);
                return;
            }
            else if (matrix.type == QValue.Types.QVT_FUNCTION ||
                matrix.type == QValue.Types.QVT_FUNCTION)
            {
                TypeInferenceForGenericFunctionInstantiation(matrix, variableName, numArgs, arraySymbol);
                return;
            }
            else
            {
                // Void (unknown) values, matrices, cell matrices, complex matrices and strings may
                // be indexed. Anything else is rejected here after the arguments are popped, so
                // the stack keeps one result per expression.
                if (matrix.type != QValue.Types.QVT_VOID && 
                    matrix.type != QValue.Types.QVT_MATRIX &&
                    matrix.type != QValue.Types.QVT_CELLMATRIX &&
                    matrix.type != QValue.Types.QVT_COMPLEXMATRIX &&
                    matrix.type != QValue.Types.QVT_STRING)
                {
                    for (int i = 0; i < numArgs; ++i)
                        stack.Pop<QValue>(); ;

                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    LocalContext.RaiseError(arraySymbol, "Indexing of a non-matrix variable {0} is not allowed!",
                        (variableName.Length > 0) ? "`" + variableName + "`" : string.Empty);
                    return;  
                }
            }

            // A single matrix-valued index is treated as a non-scalar (slice) index. A single void
            // index marks the result as unknown.
            if(numArgs == 1)
            {
                items[0] = stack.PopValue();
                if (items[0].type == QValue.Types.QVT_MATRIX)
                {
                    QTypeInfo matrixType = TypeInfoFromValue(items[0]);
                    all_scalar =  false;
                }
                else
                    all_scalar = items[0].type == QValue.Types.QVT_SCALAR;

                all_indices &= items[0].type == QValue.Types.QVT_VOID;
            }
            else
            {
                all_scalar = true;
                // For several indices, the element-reference path needs every index to be a
                // scalar. With zero indices, both flags stay true and the result is unspecified.
                for (int i = numArgs - 1; i >= 0; --i)
                {
                    items[i] = stack.PopValue();
                    all_scalar &= items[i].type == QValue.Types.QVT_SCALAR;
                    all_indices &= items[0].type == QValue.Types.QVT_VOID;
                }
            }

            if (all_indices)
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
            else if (all_scalar)
                stack.PushValue(new QMatrixElemRef(matrix, GetConstIndices(items, 0), flags.HasFlag(QMatrixSliceRef.Flags.SIMDUpcast)));
            else
                stack.PushValue(new QMatrixSliceRef(matrix, items, flags));
        }

        /// <summary>
        /// Maps each index to its integer constant, using defaultVal for non-scalar or non-constant
        /// entries. For example, a constant 3 followed by a variable scalar with default 0 gives
        /// {3, 0}.
        /// </summary>
        private static int[] GetConstIndices(QValue[] indices, int defaultVal)
        {
            return indices.Map(ind => ind.type != QValue.Types.QVT_SCALAR || !TypeInfoFromValue(ind).constantValue.HasValue ? 
                defaultVal :  TypeInfoFromValue(ind).constantValue.Value.ToInt());
        }

        /// <summary>
        /// Instantiates a generic function with explicit type arguments popped from the stack. Type
        /// values, void and scalar values are accepted as arguments. The argument count must match
        /// the descriptor's type parameter count before the function's type is instantiated through
        /// the shared type cache.
        /// </summary>
        private void TypeInferenceForGenericFunctionInstantiation(QValue function,
            string functionName, int numArgs, Symbol instSymbol)
        {
            FunctionDescriptor functionDescriptor = function.value as FunctionDescriptor;
            if (functionDescriptor == null)
            {
                // the creation of the parse tree itself should have failed already
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                return;
            }

            QTypeInfo [] typeArgs = new QTypeInfo[numArgs];
            bool argsValid = true;

            // All arguments are popped, even after an invalid one is found, so the stack is
            // balanced when the unspecified result is pushed.
            for (int i = numArgs - 1; i >= 0; --i)
            {
                QValue spec = stack.PopValue();
                if (spec.type != QValue.Types.QVT_TYPEINFO && spec.type != QValue.Types.QVT_VOID &&
                    spec.type != QValue.Types.QVT_SCALAR)
                {
                    LocalContext.RaiseError(instSymbol,
                        "Function `{0}`: type parameter expected!", functionName);
                    argsValid = false;
                }
                typeArgs[i] = TypeInfoFromValue(spec);
            }

            if (!argsValid)
            {
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                return;
            }

            if (functionDescriptor.typeArgs.Length == 0)
            {
                LocalContext.RaiseError(instSymbol, "Type `{0}` is not generic!", functionName);
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                return;
            }
            else if (functionDescriptor.typeArgs.Length != numArgs)
            {
                LocalContext.RaiseError(instSymbol, "`{0}`: invalid number of type parameters for " +
                    "generic function instantiation (expecting {1}, got {2})!", functionName,
                    functionDescriptor.typeArgs.Length, numArgs);
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                return;
            }

            stack.PushValue(ValueFromTypeInfo(((QTypeInfo)functionDescriptor.typeInfo).Instantiate(null,
                contexts.typeCache, typeArgs)));
        }

        /// <summary>
        /// Instantiates a generic type with numArgs type parameters from the stack. Every error
        /// path pops the remaining arguments and pushes an unspecified type, so callers always see
        /// one result.
        /// </summary>
        private void TypeInferenceForGenericTypeInstantiation(QValue matrix,
            string typeName, int numArgs, Symbol instSymbol)
        {
            QTypeInfo typeInfo = (QTypeInfo)matrix.value;

            if (!typeInfo.IsGeneric)
                LocalContext.RaiseError(instSymbol, "Type `{0}` is not a generic type and cannot contain parameters!",
                    typeName);

            int genTypeParCount = typeInfo.GenericTypeParamCount;

            // The count must match exactly. A shortfall is reported with the same message as an
            // excess.
            if (numArgs != genTypeParCount)
            {
                LocalContext.RaiseError(instSymbol, "Type `{0}`: too many generic parameters (expected: {1}, got: {2})!",
                    typeName, genTypeParCount, numArgs);
                for (int i = 0; i < numArgs; ++i)
                    stack.Pop<QValue>();
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                return;
            }

            // Only aliases may be parameterized again; any other type that already has type
            // parameters is rejected.
            if(!(typeInfo is GenericTypeAlias) && typeInfo.typeParameters.Length > 0)
            {
                LocalContext.RaiseError(instSymbol, "Type `{0}`: generic type is already instantiated!",
                    typeName);
                for (int i = 0; i < numArgs; ++i)
                    stack.Pop<QValue>();
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                return;
            }

            QTypeInfo[] typeParams = new QTypeInfo[numArgs];

            for (int i = numArgs - 1; i >= 0; --i)
            {
                QValue item = stack.PopValue();
                if (item.type != QValue.Types.QVT_VOID && item.type != QValue.Types.QVT_TYPEINFO)
                {
                    LocalContext.RaiseError(instSymbol, "Type `{0}`: generic type parameter expected for parameter {1}!",
                        typeName, i + 1);
                    // Parameters 0 to i-1 are still on the stack beneath the one just popped, so
                    // exactly i more values are removed. For example, with three parameters and a
                    // failure at i = 1, one more value is popped.
                    for (int j = 0; j < i; ++j)
                        stack.Pop<QValue>();
                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    return;
                }
                typeParams[i] = (QTypeInfo)item.value;
                if (typeParams[i] == null)
                {
                    LocalContext.RaiseError(instSymbol, "The type instantiation `{0}` failed due to previous errors.",
                        typeName);
                    for (int j = 0; j < i; ++j)
                        stack.Pop<QValue>();
                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    return;
                }
            }

            QTypeInfo instn;
            // Types without a typed object definition, other than aliases, are instantiated by
            // copying and attaching the parameters. Object types and aliases go through the type
            // cache.
            if (typeInfo.typedObjectDef == null && !(typeInfo is GenericTypeAlias))
            {
                instn = typeInfo.Copy();
                instn.typeParameters = typeParams;
            }
            else
            {
                instn = contexts.typeCache.GetInstantiatedType(typeInfo, false, typeParams);
            }

            stack.PushValue(new QValue(QValue.Types.QVT_TYPEINFO, instn.Normalize()));
        }

        /// <summary>
        /// Resolves array_name as a variable, records the read access, and works out which SIMD
        /// flags apply before delegating to the value-based indexer. Variadic arguments are
        /// expanded first, so num_args counts the actual stacked values.
        /// </summary>
        private void TypeInferenceForArrayIndexer(string array_name,
            int num_args, Symbol arraySymbol)
        {
            stack.ExpandVariadicValues(ref num_args);

            bool varInClosure = false;
            VariableInfo varInfo;
            bool variableIsMatrix;

            if (!LocalContext.TryGetValue(array_name, out varInfo))
            {
                // Entries from index 1 onward are searched in order, and the first match wins. A
                // match is tracked as a closure variable unless it lies in the last entry of the
                // list.
                Context[] contexts = this.contexts.ToArray();

                for (int i = 1; i < contexts.Length; ++i)
                    if (contexts[i].TryGetValue(array_name, out varInfo))
                    {
                        varInClosure = true;
                        if (i < contexts.Length - 1)
                            stack.TrackClosureVariable(ref varInfo, LocalContext.currentInstruction);
                        break;
                    }

                if (!varInClosure)
                {
                    LocalContext.RaiseError(arraySymbol, "Undefined variable: `{0}`!", array_name);
                    // Unknown variables still consume their index arguments, so exactly one
                    // unspecified result replaces them on the stack.
                    for (int i = 0; i < num_args; ++i)
                        stack.Pop<QValue>(); ;
                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    return;
                }
            }

            // The check fires only for variables with no recorded writes that are flagged
            // uninitialized. It is skipped inside class-type functions.
            if (varInfo.writeAccesses.Count == 0 && varInfo.flags.HasFlag(VariableInfo.Flags.Uninitialized) &&
                LocalContext.fd.functionType != FunctionTypes.Class)
            {
                LocalContext.RaiseError(arraySymbol, "Access to `{0}` which has not yet been initialized at this point!",
                    array_name);
            }

            varInfo.MarkAccess(false, LocalContext.currentInstruction);

            QValue columnType = varInfo.type;
            // Variables flagged as physical memory are indexed as if their type were unknown.
            if (varInfo.flags.HasFlag(VariableInfo.Flags.PhysicalMemory))
                columnType = ValueFromTypeInfo(QTypeInfo.Unspecified);

            QMatrixSliceRef.Flags flags = 0;
            // Upcasting is requested for closure variables captured from a non-host function whose
            // type has a fixed length. A variable flag can separately add the opposite no-upcast
            // request.
            if (varInfo.isClosureVariable && varInfo.definingContext.fd.functionType != FunctionTypes.HostFunction &&
                varInfo.TypeInfo.typeLength.HasValue)
                flags |= QMatrixSliceRef.Flags.SIMDUpcast;
            if (varInfo.flags.HasFlag(VariableInfo.Flags.SIMDNoUpcast))
                flags |= QMatrixSliceRef.Flags.NoSIMDUpCast;

            TypeInferenceForArrayIndexer(columnType, array_name, num_args, arraySymbol, flags);
        }

        /// <summary>
        /// Handles indexing a value that is itself the result of an indexing expression. The
        /// indices sit on top of that value on the stack. They are popped, the value underneath is
        /// taken out, and the indices are pushed back in their original order so the value-based
        /// indexer sees only its arguments. No SIMD flags and no variable name apply here.
        /// </summary>
        private void TypeInferenceForArray2ndLevelIndexer(int num_args, Symbol arraySymbol)
        {
            stack.ExpandVariadicValues(ref num_args);

            QValue[] items = new QValue[num_args];

            for (int i = num_args - 1; i >= 0; --i)
                items[i] = stack.PopValue();

            QValue matrix = stack.PopValue();

            for (int i = 0; i < num_args; ++i)
                stack.PushValue(items[i]);

            TypeInferenceForArrayIndexer(matrix, string.Empty, num_args, arraySymbol,
                    0);
        }

        /// <summary>
        /// Infers the type of a matrix literal from num_rows_cols stacked items. It first settles
        /// one common item type, allowing mild differences, then builds a vector, stacked matrix,
        /// complex vector or cell type according to that item type.
        /// </summary>
        private void TypeInferenceForMatrixConstructor(int num_rows_cols, Symbol ctorSymbol)
        {
            stack.ExpandVariadicValues(ref num_rows_cols);

            QTypeInfo[] items = new QTypeInfo[num_rows_cols];

            QTypeInfo itemType = QTypeInfo.Unspecified;

            for (int i = num_rows_cols - 1; i >= 0; --i)
            {
                items[i] = TypeInfoFromValue(stack.PopValue());

                // The reference type is the first item popped that is not unspecified, which means
                // the last one in source order that has a known type.
                if (itemType.Equals(QTypeInfo.Unspecified))
                    itemType = items[i];
                else if (items[i].typeSpec != QValue.Types.QVT_VOID)
                {
                    TypeComparisonResult cmp = items[i].CompareToSpecification(itemType);
                    if (!CheckTypeWithMildComparison(cmp) && cmp != TypeComparisonResult.LengthMismatch)
                    {
                        // A size mismatch between two-dimensional items with equal sizes along
                        // dimension 1 is accepted as concatenation. The reference type then loses
                        // its fixed size.
                        if (cmp == TypeComparisonResult.SizeMismatch)
                        {
                            // allow matrix concatenation
                            if (items[i].fixedMatrixSize?.Length == 2 && items[i].fixedMatrixSize != null &&
                                itemType.fixedMatrixSize?.Length == 2 && itemType.fixedMatrixSize != null &&
                                items[i].fixedMatrixSize[1] == itemType.fixedMatrixSize[1])
                            {
                                itemType = itemType.Copy();
                                itemType.fixedMatrixSize = null;
                                continue;
                            }
                        }

                        if (cmp == TypeComparisonResult.LengthMismatch && !items[i].typeLength.HasValue)
                        {
                            // allow variable-length slices to be passed
                            itemType = itemType.Copy();
                            itemType.typeLength = null;
                        }
                        else if (cmp != TypeComparisonResult.SizeMismatch) // even varying width is allowed
                            LocalContext.RaiseError(ctorSymbol,
                                "Matrix construction expects all items to have the same type!");
                    }
                }
            }

            switch (itemType.typeSpec)
            {
                case QValue.Types.QVT_VOID:
                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    break;

                // Scalars form a vector of num_rows_cols elements. It is a byte vector only if
                // every item is a byte.
                case QValue.Types.QVT_SCALAR:      // integer, scalar, bytes
                    {
                        QTypeInfo.Flags flags = 0;

                        QTypeInfo.SizeFieldFlags sizeFieldFlags = 0;

                        bool isByteVector = true;

                        // Entries are true for items whose constant is exactly 1. Trailing runs of
                        // such entries are then cleared.
                        bool[] areNotConst = items.Map(item => (item.constantValue ?? (QValue)0) == (QValue)1);
                        bool anyConst = items.Any(item => item.constantValue.HasValue);

                        for (int i = items.Length - 1; i >= 0; --i)
                        {
                            if (areNotConst[i]) areNotConst[i] = false; else break;
                        }

                        for (int i = 0; i < items.Length; ++i)
                        {
                            QTypeInfo item = items[i];
                            // A size-field bit is set for every item, up to 16 items, except for
                            // non-trailing items whose constant is 1. For example, constants 1, 5,
                            // 1, 1 give [true, false, false, false] after the trailing pass, so
                            // bits 1 to 3 are set.
                            if (items.Length <= 16 && !areNotConst[i])
                                sizeFieldFlags |= (QTypeInfo.SizeFieldFlags)(1 << i);

                            if ((item.flags & QTypeInfo.Flags.Byte) == 0)
                                isByteVector = false;
                        }

                        if (isByteVector)
                            flags |= QTypeInfo.Flags.Byte;

                        QTypeInfo vectorInfo = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX,
                            num_rows_cols, flags);
                        vectorInfo.sizeFieldFlags = sizeFieldFlags;

                        // When at least one item is constant, a partially constant 1-by-n value
                        // records each item's constant, with 0 and a false mask entry standing in
                        // for non-constant items.
                        if (anyConst)
                        {
                            bool[] isConst = items.Map(item => item.constantValue.HasValue);
                            double[] constItems = items.Map(item => (item.constantValue ?? (QValue)0).ToDouble());
                            vectorInfo.constantValue = new PartiallyConstantMatrix(constItems, isConst, new int[] { 1, constItems.Length });
                        }

                        stack.PushValue(ValueFromTypeInfo(vectorInfo));
                    }
                    break;

                // Matrix items are stacked along dimension 0. The result starts as a copy of the
                // first item's type. sz[0] sums the item sizes along dimension 0 and becomes -1
                // once any size is unknown. sz[1] takes the first known size along dimension 1,
                // and later items must agree with it.
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        QTypeInfo mInfo = new QTypeInfo(items[0]);
                        int[] sz = { 0, -1 };

                        foreach (QTypeInfo item in items)
                        {
                            if (item.typeSpec == QValue.Types.QVT_VOID)
                            {
                                mInfo = QTypeInfo.Unspecified;
                                break;
                            }
                            else if (Utils_II.IsScalar(item))
                            {
                                LocalContext.RaiseError(ctorSymbol,
                                    "Matrix constructor: mixing scalar and vector types is not allowed!");
                                mInfo = QTypeInfo.Unspecified;
                                break;
                            }
                            else
                            {
                                // An error is raised when the two items share no non-singleton bit
                                // among dimensions 1 and 2, at least one has a size flag, and
                                // together they are not just non-singleton in dimension 2.
                                if ((item.sizeFlags & mInfo.sizeFlags & QTypeInfo.SizeFlags.NonSingletonDim1_2) == 0 &&
                                    (item.sizeFlags | mInfo.sizeFlags) != 0 &&
                                    (item.sizeFlags | mInfo.sizeFlags) != QTypeInfo.SizeFlags.NonSingletonDim2)
                                {
                                    LocalContext.RaiseError(ctorSymbol,
                                        "Matrix constructor: item dimensions do not match!");
                                }

                                int colCount;
                                // For example, two items of size 2 along dimension 0 and 3 along
                                // dimension 1 give sz = {2, 3} and then {4, 3}, and Prod gives 12.
                                if (sz[0] >= 0 && item.TryInferMatrixSizeAlongDim(0, out colCount))
                                    sz[0] += colCount;
                                else
                                    sz[0] = -1; // even though we could use the 2D upper bound, it'd typically mean an error here

                                int rowCount;
                                if (sz[1] == -1 && item.TryInferMatrixSizeAlongDim(1, out rowCount))
                                    sz[1] = rowCount;
                                else if (sz[1] >= 0 && item.TryInferMatrixSizeAlongDim(1, out rowCount) && rowCount != sz[1])
                                {
                                    LocalContext.RaiseError(ctorSymbol,
                                        "Matrix constructor: column widths of the elements do not match (got {0} and {1})!", sz[1], rowCount);
                                }
                            }
                        }

                        // Stacking the items adds the row dimension.
                        mInfo.sizeFlags |= QTypeInfo.SizeFlags.NonSingletonDim1;
                        // The stacked result is never a byte matrix and has no fixed length. With
                        // a single size flag set it is one-dimensional; otherwise its dimension
                        // count is one more than the highest set flag bit.
                        mInfo.flags &= ~QTypeInfo.Flags.Byte;
                        mInfo.typeLength = null;
                        if (Quasar.Computations.Unsafe.CountBits((uint)mInfo.sizeFlags) == 1)
                            mInfo.max_dims = 1;
                        else
                            mInfo.max_dims = 1 + Quasar.Computations.Unsafe.GetMSB((uint)mInfo.sizeFlags);

                        int prod = Quasar.Computations.CoreUtils.Prod(sz);
                        // Known sizes with at most 64 elements are stored directly, as a length
                        // for one dimension or a fixed size for more. Larger known sizes become
                        // constant size constraints, for example {4, 3} as two constant
                        // expressions.
                        if (sz.All(size => size > 0))
                        {
                            if (prod <= 64)
                            {
                                if (mInfo.max_dims == 1)
                                    mInfo.typeLength = prod;
                                else
                                    mInfo.fixedMatrixSize = sz;
                            }
                            else
                            {
                                mInfo = new ConstrainedMatrixTypeInfo(mInfo, null, 
                                    mInfo.max_dims != 1 ?  new ExpressionTreeNode[] {
                                        ExpressionTreeNodeUtils.MakeConstant(sz[0]),
                                        ExpressionTreeNodeUtils.MakeConstant(sz[1])
                                    } : new ExpressionTreeNode[] {
                                        ExpressionTreeNodeUtils.MakeConstant(prod)
                                    });
                            }
                        }
                        else if(mInfo.max_dims == 2)
                        {
                            // For two dimensions with an unknown size, known sizes stay constant
                            // and unknown ones become ":" references.
                            if (sz.Any(size => size <= 0))
                                mInfo = new ConstrainedMatrixTypeInfo(mInfo, null, sz.Map(
                                    size => size > 0 ? ExpressionTreeNodeUtils.MakeConstant(size) :
                                        ExpressionTreeNodeUtils.MakeVariableRef(":")));
                        }

                        stack.PushValue(ValueFromTypeInfo(mInfo));
                    }
                    break;

                case QValue.Types.QVT_COMPLEXSCALAR:
                    // Complex scalars form a complex vector of num_rows_cols elements.
                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.VectorOfLength(QValue.Types.QVT_COMPLEXMATRIX, num_rows_cols, 0)));
                    break;

                case QValue.Types.QVT_TYPEINFO:
                    // A list of type values yields a one-dimensional cell matrix type whose
                    // parameter is the common item type.
                    stack.PushValue(ValueFromTypeInfo(
                        new QTypeInfo(QValue.Types.QVT_CELLMATRIX, 1) { typeParameters = new QTypeInfo[] { itemType } }));
                    break;


                case QValue.Types.QVT_FUNCTION:
                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    break;
                default:
                    LocalContext.RaiseError(ctorSymbol,
                        "Invalid argument type for matrix construction: {0}", itemType);
                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    break;
            }
        }
    }
}
