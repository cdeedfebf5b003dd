using System;
using System.IO;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using Quasar.Runtime;

#region Auxiliary.CoreBackendTypes
namespace Quasar.Computations
{
    public static partial class CoreLibrary
    {
        public static partial class TypeInference
        {
            public static QTypeInfo generic_zeros_size_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                bool hasErrors;

                // The first argument names the element type. A type parameter is resolved through
                // the callback before it is inspected.
                QTypeInfo type = (QTypeInfo)args[0];
                var t_par = type as TypeParameter;
                if (t_par != null)
                    type = cb.TypeResolver(t_par.name, TypeResolverFlags.GenerateErrorIfNotExists, out hasErrors);

                // Scalar elements allocate a real matrix and complex scalars allocate a complex
                // one. Any other element type allocates a cell matrix. The copy lets the
                // allocation result be changed without touching what matrix_alloc_speculator
                // returned.
                QTypeInfo result = matrix_alloc_speculator(cb,
                    args.Subarray(1, args.Length - 1), type.typeSpec == QValue.Types.QVT_SCALAR ? Mode.Real : (type.typeSpec == QValue.Types.QVT_COMPLEXSCALAR ? Mode.Complex : Mode.Cell)
                ).Copy();
                // The element type is kept as the type parameter, so later inference can recover
                // it.
                result.typeParameters = new QTypeInfo[] { type };
                return result.Normalize();
            }

            public static QTypeInfo generic_shared_size_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                QTypeInfo result = generic_zeros_size_speculator(cb, args);
                // The shape of a shared allocation is not fixed at compile time, so its length and
                // fixed size are discarded.
                result.typeLength = null;
                result.fixedMatrixSize = null;
                return result;
            }
#if QUASAR_REPEATED_DECLARATION
            public enum Mode { Real, Complex, Cell };
#endif

            public static QTypeInfo imread_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                if (args.Length < 1 || args.Length > 3)
                    return QTypeInfo.Unspecified;

                QValue fileName = args[0];
                // When no format is given, the default is "rgb".
                QValue colorFormat = args.Length > 1 ? args[1] : new QValue("rgb");

                if (fileName.type != QValue.Types.QVT_STRING || colorFormat.type != QValue.Types.QVT_STRING)
                    return QTypeInfo.Cube;

                int channels;
                QTypeInfo element_speculated;
                // The format may be a literal string or a constant string type. Any format that
                // cannot be resolved falls back to a generic cube.
                switch (colorFormat.value as string ?? (TryGetConstantValue(ExpressionCompiler.TypeInfoFromValue(colorFormat), out string s) ? s : null))
                {
                    case "rgb":
                        channels = 3;
                        element_speculated = QTypeInfo.Cube;
                        break;
                    case "rgba":
                        channels = 4;
                        element_speculated = QTypeInfo.Cube;
                        break;
                    case "rgb8":
                        channels = 3;
                        element_speculated = QTypeInfo.CubeOf(QTypeInfo.Uint8);
                        break;
                    case "rgba8":
                        channels = 4;
                        element_speculated = QTypeInfo.CubeOf(QTypeInfo.Uint8);
                        break;
                    default: return QTypeInfo.Cube;
                }

                // Only the channel count comes from the format. Row and column counts depend on
                // the file, so they stay open.
                return new ConstrainedMatrixTypeInfo(element_speculated, null, new ExpressionTreeNode[] {
                    new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, ":")), // row count unknown
                    new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, ":")), // column count unknown
                    new ExpressionTreeNode(new Symbol(channels)), // channel count known
                });
            }

            public static QTypeInfo prodsum_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                if (args.Length == 1)
                {
                    switch (args[0].type)
                    {
                        case QValue.Types.QVT_SCALAR: return QTypeInfo.Scalar;
                        case QValue.Types.QVT_COMPLEXSCALAR: return QTypeInfo.Cscalar;
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                            var type_speculated_1 = ExpressionCompiler.TypeInfoFromValue(args[0]);
                            return type_speculated_1.GetElementType();
                    }
                }
                else if (args.Length == 2 && args[1].type == QValue.Types.QVT_SCALAR)
                {
                    var type0 = ExpressionCompiler.TypeInfoFromValue(args[0]);
                    var type1 = ExpressionCompiler.TypeInfoFromValue(args[1]);
                    if (TryGetConstantValue(type1, out int dim))
                    {
                        // Summing along the last dimension drops it, and so does any dim below 2
                        // on a 2D input. Anything else keeps the rank. For example, max_dims 3
                        // with dim 2 gives 2, max_dims 2 with dim 0 gives 1, and max_dims 3 with
                        // dim 0 stays 3.
                        int resDims = (dim == type0.max_dims - 1 || (type0.max_dims == 2 && dim < type0.max_dims)) ? type0.max_dims - 1 : type0.max_dims;
                        QTypeInfo.SizeFlags sizeFlags = type0.sizeFlags;
                        // The reduced dimension becomes singleton, so its non-singleton bit is
                        // cleared. The range check keeps a negative or oversized dim from shifting
                        // outside the flag bits.
                        if (dim >= 0 && dim <= 16) sizeFlags &= ~((QTypeInfo.SizeFlags) (1 << dim));

                        var resType = resDims;
                        // A vector result's length comes from the highest remaining non-singleton
                        // dimension. The buffer must be sized to reach it, so the MSB index plus
                        // one is used. For example, flags 0b100 give 3 entries.
                        if (resDims == 1) resType = Unsafe.GetMSB((uint)sizeFlags)+1;

                        var sizes = new int[resType];
                        var knownSizes = new bool[resType];
                        for (int i = 0; i < resType; ++i)
                        {
                            // The reduced dimension is queried with index 16 instead of its own
                            // index. Every other dimension keeps the input's size.
                            knownSizes[i] = type0.TryInferMatrixSizeAlongDim(i == dim ? 16 : i, out sizes[i]);
                        }

                        int[] matrixSize = null;
                        int? length = null;
                        // Sizes are only recorded when every dimension is known. A vector stores
                        // its element count as typeLength. A matrix stores a fixed size only up to
                        // 64 elements, and larger ones are left to AddSizeInformation.
                        if (AllSet(knownSizes))
                        {
                            if (resDims == 1) length = CoreUtils.Prod(sizes);
                            else if (CoreUtils.Prod(sizes) <= 64) matrixSize = sizes;
                        }

                        QTypeInfo result = null;
                        switch (args[0].type)
                        {
                            // A reduction down to zero dimensions yields a plain scalar of the
                            // matching real or complex kind.
                            case QValue.Types.QVT_MATRIX: result = (resDims == 0) ? QTypeInfo.Scalar : new QTypeInfo(QValue.Types.QVT_MATRIX, numDims: resDims) { sizeFlags = sizeFlags, fixedMatrixSize = matrixSize, typeLength = length }; break;
                            case QValue.Types.QVT_COMPLEXMATRIX: result = (resDims == 0) ? QTypeInfo.Cscalar : new QTypeInfo(QValue.Types.QVT_COMPLEXMATRIX, numDims: resDims) { sizeFlags = sizeFlags, fixedMatrixSize = matrixSize, typeLength = length }; break;
                        }

                        if (result != null)
                        {
                            // This may replace result with a constrained type when sizes are
                            // partly known or exceed the fixed-size limit.
                            AddSizeInformation(ref result, sizes, knownSizes);
                            return result;
                        }
                    }
                }

                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo cumsumprod_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                if (args.Length == 1 || args.Length == 2)
                {
                    if (args[0].type == QValue.Types.QVT_MATRIX || args[0].type == QValue.Types.QVT_COMPLEXMATRIX)
                    {
                        QTypeInfo type_speculation = ExpressionCompiler.TypeInfoFromValue(args[0]);
                        return type_speculation.Copy();
                    }
                }
                
                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo minmax_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                if (args.Length == 1)
                {
                    QTypeInfo type = ExpressionCompiler.TypeInfoFromValue(args[0]);

                    switch (type.typeSpec)
                    {
                        case QValue.Types.QVT_SCALAR:
                            // For a scalar or matrix input, an integer input gives an integer
                            // result and anything else gives a real scalar. Other types are not
                            // inferred.
                            return (type.flags & QTypeInfo.Flags.Integer) > 0 ? QTypeInfo.Int : QTypeInfo.Scalar;

                        case QValue.Types.QVT_MATRIX:
                            return type.IsIntegerMatrixType || (type.flags & QTypeInfo.Flags.Integer) > 0
                                ? QTypeInfo.Int : QTypeInfo.Scalar;
                    }
                }

                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo dotprod_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                if (args.Length == 2)
                {
                    bool someComplex = args[0].type == QValue.Types.QVT_COMPLEXSCALAR || args[0].type == QValue.Types.QVT_COMPLEXMATRIX ||
                                       args[1].type == QValue.Types.QVT_COMPLEXSCALAR || args[1].type == QValue.Types.QVT_COMPLEXMATRIX;
                    bool bothComplex = (args[0].type == QValue.Types.QVT_COMPLEXSCALAR || args[0].type == QValue.Types.QVT_COMPLEXMATRIX) &&
                                       (args[1].type == QValue.Types.QVT_COMPLEXSCALAR || args[1].type == QValue.Types.QVT_COMPLEXMATRIX);
                    bool someReal = args[0].type == QValue.Types.QVT_SCALAR || args[0].type == QValue.Types.QVT_MATRIX ||
                                    args[1].type == QValue.Types.QVT_SCALAR || args[1].type == QValue.Types.QVT_MATRIX;
                    bool bothReal = (args[0].type == QValue.Types.QVT_SCALAR || args[0].type == QValue.Types.QVT_MATRIX) &&
                                    (args[1].type == QValue.Types.QVT_SCALAR || args[1].type == QValue.Types.QVT_MATRIX);

                    // When either operand is complex and the other is real or complex, the product
                    // is a complex scalar.
                    if (someComplex && someReal || bothComplex)
                        return QTypeInfo.Cscalar;

                    if (bothReal)
                        return QTypeInfo.Scalar;
                }

                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo transpose_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                var type = (QTypeInfo)args[0].value;

                switch (args[0].type)
                {
                    case QValue.Types.QVT_SCALAR:
                    // Transposing a scalar returns it unchanged, apart from dropping const, so the
                    // result can be assigned.
                    case QValue.Types.QVT_COMPLEXSCALAR: return Unconst((QTypeInfo)args[0]);
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:

                    // Transposing swaps the first two non-singleton flags. The type is only
                    // refined when at least one of them is set.
                    if ((type.sizeFlags & (QTypeInfo.SizeFlags.NonSingletonDim1 | QTypeInfo.SizeFlags.NonSingletonDim2)) > 0)
                    {
                        var resFlags = QTypeInfo.SizeFlags.None;
                        if ((type.sizeFlags & QTypeInfo.SizeFlags.NonSingletonDim1) > 0) resFlags |= QTypeInfo.SizeFlags.NonSingletonDim2;
                        if ((type.sizeFlags & QTypeInfo.SizeFlags.NonSingletonDim2) > 0) resFlags |= QTypeInfo.SizeFlags.NonSingletonDim1;

                        int[] matrixSize = null;
                        bool[] sizeKnown = null;
                        if (type.max_dims == 2)
                        {
                            // The sizes swap between the first two dimensions, so a known 3x5
                            // becomes 5x3. This is only done for 2D types.
                            matrixSize = new int[type.max_dims];
                            sizeKnown = new bool[] {
                                type.TryInferMatrixSizeAlongDim(1, out matrixSize[0]),
                                type.TryInferMatrixSizeAlongDim(0, out matrixSize[1])
                            };
                        }

                        var result = new QTypeInfo(args[0].type, type.max_dims, QTypeInfo.Flags.None, type.typeLength)
                        {
                            sizeFlags = resFlags,
                            fixedMatrixSize = sizeKnown != null && AllSet(sizeKnown) && CoreUtils.Prod(matrixSize) <= 64 ? matrixSize : null,
                        };
                        AddSizeInformation(ref result, matrixSize, sizeKnown);
                        return result;
                    }
                        break;
                }

                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo reshape_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                var type = (QTypeInfo)args[0].value;

                switch (args[0].type)
                {
                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR: return Unconst((QTypeInfo)args[0]);
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                    case QValue.Types.QVT_CELLMATRIX:
                        var element_type = type.GetElementType();
                        // A reshape is typed as a fresh allocation of the input's element type,
                        // with the requested size.
                        return generic_zeros_size_speculator(cb, new[] { ExpressionCompiler.ValueFromTypeInfo(element_type), args[1] });
                }

                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo repmat_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                var type = (QTypeInfo)args[0].value;
                var dims = (QTypeInfo)args[1].value;

                if (type.typeSpec == QValue.Types.QVT_STRING)
                    return QTypeInfo.Unspecified;

                if (dims.typeSpec == QValue.Types.QVT_SCALAR ||
                    (dims.typeSpec == QValue.Types.QVT_MATRIX && (int)dims.sizeFieldFlags > 0))
                {
                    // The result keeps every non-singleton dimension of the input, plus every
                    // dimension the size argument marks.
                    QTypeInfo.SizeFlags sizeFlags = (QTypeInfo.SizeFlags)dims.sizeFieldFlags | type.sizeFlags;
                    int numDims = DimsFromSizeFlags(sizeFlags);

                    QTypeInfo.Flags flags = type.flags;

                    PartiallyConstantMatrix constInputSize = null;
                    bool[] inputSizeKnown = null;

                    int[] sizeInDims = null;
                    int? lenght = null;

                    // A vector of known length tiled by a constant scalar gives a known length.
                    // For example, length 10 times 8 is 80.
                    if (type.max_dims == 1 && type.typeLength.HasValue &&
                        dims.constantValue.HasValue && dims.constantValue.Value.type == QValue.Types.QVT_SCALAR)
                    {
                        lenght = dims.constantValue.Value.ToInt() * type.typeLength.Value;

                        // Lengths over 64 are not kept as typeLength. They move into a
                        // one-dimensional size array so that AddSizeInformation can express them
                        // as a constraint.
                        if (lenght.Value > 64)
                        {
                            inputSizeKnown = new bool[1] { true };
                            sizeInDims = new int[1] { lenght.Value };

                            lenght = null;
                        }
                    }
                    else if (dims.constantValue.HasValue)
                    {
                        if ((constInputSize = dims.constantValue.Value.value as PartiallyConstantMatrix) != null)
                        {
                            sizeInDims = new int[System.Math.Max(constInputSize.numel, numDims)];
                            inputSizeKnown = new bool[sizeInDims.Length];

                            for (int i = 0; i < constInputSize.numel; ++i)
                            {
                                // A tiled dimension is known only if both the repeat count and the
                                // input size along that axis are known. Its size is their product,
                                // for example 3 rows times 4 repeats gives 12.
                                if (inputSizeKnown[i] = constInputSize.valueSet[i] && type.TryInferMatrixSizeAlongDim(i, out sizeInDims[i]))
                                {
                                    sizeInDims[i] = sizeInDims[i] * (int)constInputSize[i];
                                }
                            }

                            if (AllSet(inputSizeKnown))
                            {
                                // A result with exactly one non-singleton dimension is treated as
                                // a vector, and its length is the product of all sizes.
                                if (sizeInDims.Count(m => m != 1) == 1)
                                {
                                    numDims = 1;
                                    lenght = CoreUtils.Prod(sizeInDims);
                                }
                            }
                        }
                    }

                    var result = new QTypeInfo(type.typeSpec, numDims, flags, lenght)
                    {
                        typeParameters = type.typeParameters,
                        sizeFlags = sizeFlags,
                        fixedMatrixSize = lenght != null ? null : inputSizeKnown != null && AllSet(inputSizeKnown) && CoreUtils.Prod(sizeInDims) <= 64 ? sizeInDims : null,
                    };
                    AddSizeInformation(ref result, sizeInDims, inputSizeKnown);
                    return result;
                }

                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo shuffledims_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                var type = (QTypeInfo)args[0].value;
                var shuffledims = (QTypeInfo)args[1].value;
                QTypeInfo.Flags flags = type.flags;

                if (type.typeSpec == QValue.Types.QVT_STRING)
                    return QTypeInfo.Unspecified;

                PartiallyConstantMatrix shuffle_vector;
                var sizeFlags = SizeFlagsFromDim(type.max_dims);
                int[] sizeInDims = null;
                bool[] sizeDimSet = null;
                bool[] singletonDim = null;

                int numDims = type.max_dims;

                // A shuffle is followed only when every entry of the permutation vector is a
                // compile-time constant. Otherwise the input rank and all-dims flags are kept.
                if (type.max_dims > 1 && TryGetConstantValue(shuffledims, out shuffle_vector) && AllSet(shuffle_vector.valueSet))
                {
                    sizeInDims = new int[shuffle_vector.numel];
                    sizeDimSet = new bool[shuffle_vector.numel];
                    singletonDim = new bool[shuffle_vector.numel];
                    int sizeFlags_ = 0;

                    for (int i = 0; i < shuffle_vector.numel; ++i)
                    {
                        sizeDimSet[i] = type.TryInferMatrixSizeAlongDim((int) shuffle_vector[i], out sizeInDims[i]);
                        // Output dimension i is non-singleton exactly when the input dimension it
                        // takes from was non-singleton. For example, with input flags for dims 0
                        // and 1 and the shuffle [1, 0, 2], the output flags cover dims 0 and 1.
                        singletonDim[i] = ((int) sizeFlags & (1 << (int) shuffle_vector[i])) == 0;

                        if (!singletonDim[i]) sizeFlags_ |= 1 << i;
                    }

                    sizeFlags = (QTypeInfo.SizeFlags) sizeFlags_;

                    numDims = DimsFromSizeFlags(sizeFlags);
                }

                var result = new QTypeInfo(type.typeSpec, numDims, flags, type.typeLength)
                {
                    typeParameters = type.typeParameters, 
                    sizeFlags = sizeFlags,
                    fixedMatrixSize = sizeDimSet != null && AllSet(sizeDimSet) && CoreUtils.Prod(sizeInDims) <= 64 ? sizeInDims : null
                };
                AddSizeInformation(ref result, sizeInDims, sizeDimSet);
                return result;
            }

            public static QTypeInfo squeeze_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                var type = (QTypeInfo)args[0].value;

                switch (args[0].type)
                {
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_CELLMATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        // A vector is already squeezed. Only its orientation is reset to lie along
                        // the first dimension.
                        if (type.max_dims == 1)
                        {
                            var r = type.Copy();
                            r.sizeFlags = QTypeInfo.SizeFlags.NonSingletonDim1;
                            return r;
                        }

                        bool[] sizeKnown = null;
                        int[] sizeDim = null;

                        int dims = type.max_dims;

                        if (type.max_dims > 1)
                        {
                            sizeKnown = new bool[type.max_dims]; 
                            sizeDim = new int[type.max_dims];

                            for (int i = 0; i < type.max_dims; ++i)
                            {
                                sizeKnown[i] = type.TryInferMatrixSizeAlongDim(i, out sizeDim[i]);
                            }

                            dims = 0;
                            // This compacts the known sizes in place, dropping dimensions known to
                            // be 1 and keeping unknown ones. For example, [1, 5, 1, 3] all known
                            // gives dims 2 and [5, 3]. Writing to index dims never overtakes the
                            // read index i.
                            for (int i = 0; i < type.max_dims; ++i)
                            {
                                sizeKnown[dims] = sizeKnown[i];
                                sizeDim[dims] = sizeDim[i];
                                if (!sizeKnown[i] || sizeDim[i] != 1)
                                {
                                    dims += 1;
                                }
                            }

                            // The arrays are trimmed only when something was dropped, so the
                            // result rank matches their length.
                            if (dims < type.max_dims)
                            {
                                sizeKnown = sizeKnown.Subarray(0, dims);
                                sizeDim = sizeDim.Subarray(0, dims);
                            }
                        }

                        // Only part of the input flags is carried over, through the mask.
                        var result = new QTypeInfo(args[0].type, dims, type.flags & (QTypeInfo.Flags) 0xF010, null)
                        {
                            typeParameters = type.typeParameters,
                            sizeFlags = SizeFlagsFromDim(dims),
                            fixedMatrixSize = sizeKnown != null && AllSet(sizeKnown) && CoreUtils.Prod(sizeDim) <= 64 ? sizeDim : null
                        };
                        AddSizeInformation(ref result, sizeDim, sizeKnown);
                        return result;
                }

                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo fread_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                if (args.Length != 3 || args[2].type != QValue.Types.QVT_STRING)
                    return QTypeInfo.Unspecified;

                var types_dictionary = new System.Collections.Generic.Dictionary<string, QTypeInfo>
                {
                    {"int8", QTypeInfo.Int8},
                    {"int16", QTypeInfo.Int16},
                    {"int32", QTypeInfo.Int32},
                    {"int64", QTypeInfo.Int64},

                    {"uint8", QTypeInfo.Uint8},
                    {"uint16", QTypeInfo.Uint16},
                    {"uint32", QTypeInfo.Uint32},
                    {"uint64", QTypeInfo.Uint64},

                    {"float16", QTypeInfo.Scalar},
                    {"float32", QTypeInfo.Scalar},
                    {"float64", QTypeInfo.Scalar},
                    {"double", QTypeInfo.Scalar},

                    {"complex16", QTypeInfo.Cscalar},
                    {"complex32", QTypeInfo.Cscalar},
                    {"complex64", QTypeInfo.Cscalar},
                };

                // The element type must be a constant string listed in the table. The float names
                // map to Scalar and the complex names to Cscalar, while integer names keep their
                // width.
                if (ExpressionCompiler.TypeInfoFromValue(args[2]) is QTypeInfo type && 
                    type.constantValue is QValue value_stored && 
                    types_dictionary.TryGetValue((string)value_stored.value, out QTypeInfo info))
                {
                    switch (info.typeSpec)
                    {
                        case QValue.Types.QVT_SCALAR: return generic_zeros_size_speculator(cb, new[] { ExpressionCompiler.ValueFromTypeInfo(info), args[1] });
                        // Complex reads go through the complex allocator, which takes only the
                        // size argument.
                        case QValue.Types.QVT_COMPLEXSCALAR: return czeros_size_speculator(cb, new[] { args[1] });
                    }
                }

                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo paralleldo_typechecker(ITypeInferenceCallback cb, QValue[] args)
            {
                if (args.Length == 0)
                    return QTypeInfo.Unspecified;

                // The kernel is the last argument. It is accepted either as a function type or as
                // a descriptor of a kernel function.
                QValue function_value = args.Last();
                FunctionTypeInfo kernel_type;

                switch (function_value.value)
                {
                    case FunctionTypeInfo type:
                        kernel_type = type; 
                        break;
                    case FunctionDescriptor desc when desc.functionType == FunctionTypes.KernelFunction:
                        kernel_type = desc.typeInfo;
                        break;
                    default: return QTypeInfo.Unspecified;
                }

                // A kernel with no outputs yields Unspecified and a single output is returned as
                // its own type. Several outputs become a 1-by-N cell of copied types.
                switch (kernel_type.outArgTypes.Length)
                {
                    case 0: return QTypeInfo.Unspecified;
                    case 1: return kernel_type.outArgTypes[0].Copy();
                    default: return FixedCellTypeInfo.Create(1, new[] { 1, kernel_type.outArgTypes.Length }, 
                        kernel_type.outArgTypes.Map(s => s.Copy()), false );
                }
            }

            public static QTypeInfo typename_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                return ExpressionCompiler.TypeInfoFromValue(args[0]);
            }

            public static QTypeInfo object_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                return cb.CreateAnonymousInstanceType();
            }

            public static QTypeInfo ind2pos_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                if (args.Length != 2)
                    return QTypeInfo.Unspecified;

                QValue sizeOrShape = args[0];
                QValue index = args[1];

                if (index.type != QValue.Types.QVT_SCALAR && index.type != QValue.Types.QVT_MATRIX)
                    return QTypeInfo.Unspecified;

                switch (sizeOrShape.type)
                {
                    case QValue.Types.QVT_SCALAR:
                        // A scalar size yields a one-element position vector.
                        return QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, 1, flags: QTypeInfo.Flags.None);

                    case QValue.Types.QVT_MATRIX:
                        // A scalar index against a size vector gives a position with the shape of
                        // that size vector.
                        if (index.type == QValue.Types.QVT_SCALAR)
                            return ((QTypeInfo)sizeOrShape.value).Copy();
                        
                        return QTypeInfo.Mat;
                }

                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo mat2cell_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                if (args.Length != 1)
                    return QTypeInfo.Unspecified;

                if (args[0].type != QValue.Types.QVT_MATRIX && args[0].type != QValue.Types.QVT_COMPLEXMATRIX && args[0].type != QValue.Types.QVT_CELLMATRIX)
                    return QTypeInfo.Unspecified;

                QTypeInfo element_type = ExpressionCompiler.TypeInfoFromValue(args[0]).Copy();
                // The result keeps the input's shape but becomes a cell matrix with unspecified
                // cell contents, so length and fixed size are cleared.
                element_type.typeSpec = QValue.Types.QVT_CELLMATRIX;
                element_type.typeParameters = new[] { QTypeInfo.Unspecified };
                element_type.fixedMatrixSize = null;
                element_type.typeLength = null;

                return element_type;
            }

            public static QTypeInfo sincos_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                return QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, 2, flags: QTypeInfo.Flags.None);
            }

            public static QTypeInfo uninit_proto_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                QTypeInfo type = ExpressionCompiler.TypeInfoFromValue(args[0]).Copy();

                return type;
            }

            public static QTypeInfo inline_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                return ExpressionCompiler.TypeInfoFromValue(args[0]);
            }

            public static QTypeInfo closure_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                QValue arg0 = args[0];
                if (arg0.type == QValue.Types.QVT_FUNCTION)
                {
                    FunctionDescriptor desc;
                    if ((desc = arg0.value as FunctionDescriptor) != null)
                        return desc.closureVars.GetInstanceType();
                }

                return QTypeInfo.Unspecified;
            }

            public static void AddSizeInformation(ref QTypeInfo result, int[] matrixSize, bool[] dimensionSet)
            {
                if (dimensionSet != null)
                {
                    // A constrained type is built only when the sizes are partly known, or fully
                    // known but above 64 elements. Fully known small sizes already sit in
                    // fixedMatrixSize. Fully unknown sizes add nothing.
                    if ((AnyNotSet(dimensionSet) && AnySet(dimensionSet)) || (AllSet(dimensionSet) && CoreUtils.Prod(matrixSize) > 64))
                    {
                        ExpressionTreeNode[] size_expressions = new ExpressionTreeNode[result.max_dims];

                        int firstSetDim = -1;
                        // This finds the first dimension that is unknown or larger than 1. For a
                        // vector, that is the axis it lies along. For example, [1, 7] gives index
                        // 1.
                        for (int i = 0; firstSetDim == -1 && i < matrixSize.Length; ++i)
                        {
                            if (!dimensionSet[i] || matrixSize[i] > 1)
                                firstSetDim = i;
                        }

                        if (result.max_dims == 1)
                        {
                            // When the vector's axis has an unknown length, only its orientation
                            // is recorded as a size flag, and no constraint is built.
                            if (!dimensionSet[firstSetDim])
                            {
                                result.sizeFlags = (QTypeInfo.SizeFlags) (1 << firstSetDim);
                                return;
                            }
                            // A vector has a single size expression, taken from its one
                            // non-singleton axis.
                            size_expressions[0] = CreateSizeExpression(dimensionSet[firstSetDim], matrixSize[firstSetDim]);
                        }
                        else
                        {
                            for (int di = 0; di < size_expressions.Length; ++di)
                            {
                                // A matrix gets one expression per dimension. This indexes
                                // dimensionSet and matrixSize up to max_dims, so both must be at
                                // least that long.
                                size_expressions[di] = CreateSizeExpression(dimensionSet[di], matrixSize[di]);
                            }
                        }

                        result = new ConstrainedMatrixTypeInfo(result, null, size_expressions);
                    }
                }
            }

            private static QTypeInfo Unconst(QTypeInfo type)
            {
                // The type is copied first so that clearing const does not alter a shared type
                // object.
                type = type.Copy();
                type.access_modifier &= ~AccessModifiers.@const;
                return type;
            }

            private static bool AnySet(bool[] array)
            {
                return array.Any(a => a);
            }
            private static bool AnyNotSet(bool[] array)
            {
                return array.Any(a => !a);
            }
            private static bool AllSet(bool[] array)
            {
                return array.All(a => a);
            }
        }

        /// <summary>
        /// A function that allocates an object with specified dimensions.
        /// </summary>
        /// <param name="engine">The engine to allocate the object on.</param>
        /// <param name="dims">The requested dimensions of the allocated object.</param>
        /// <returns>An object that represents the newly allocated object.</returns>
        public delegate Object AllocatorFunction(IComputationEngine engine, params int[] dims);

        private enum PackingModes
        {
            packed = 0,
            @default = 1,
        }

        /// <summary>
        /// Delegate that tries to set the progress counter for operations like load and save.
        /// </summary>
        /// <param name="inSize">The size of the input file, expressed in Bytes.</param>
        /// <param name="outSize">The desired amount of bytes to read.</param>
        private delegate void SetProgressDelegate(long inSize, long outSize);


    }

    /// <summary>
    /// Represents the maximal number of dimensions of an abstract element type.
    /// </summary>
    [Serializable]
    public struct ElemMaxDims 
    {
        /// <summary>
        /// This is the maximal dimension count. None represents 0.
        /// </summary>
        readonly int maxDims;
        public ElemMaxDims(int maxDims)
        {
            this.maxDims = maxDims;
        }
        public static implicit operator int(ElemMaxDims a)
        {
            return a.maxDims;
        }
        public static ElemMaxDims None = new ElemMaxDims(0);
        public static ElemMaxDims _1D = new ElemMaxDims(1);
        public static ElemMaxDims _2D = new ElemMaxDims(2);
        public static ElemMaxDims _3D = new ElemMaxDims(3);
    }
}
#endregion
