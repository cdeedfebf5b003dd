/*
 * Translates the instruction list and postfix expressions of one kernel or device function into
 * calls on an IKernelFunctionGenerator back-end. GenerateFunction drives each function: it clears
 * localContext, resolves the memory model, declares globals, built-in helpers, arguments and
 * closure variables, and then walks the instructions either as labelled branches or, when the
 * back-end supports it, as a tree of structured control blocks. Each expression goes through
 * TranslateExpression, which pushes QValues onto the nested EvaluationStack. Variable, element,
 * slice and member references stay unresolved until they are popped with PopValue, so assignments
 * and in-place operators can still treat them as l-values. ConvertType maps front-end types to
 * KRef descriptors and emits each user class once through the shared userTypes registry.
 * AutomaticCast inserts conversions, while Dispose, EmitAddref and EmitRelease keep the reference
 * counts of heap values balanced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.TypeSystem;

namespace Quasar.Compiler
{
    public sealed partial class KernelFunctionCompiler : IDisposable
    {
        private sealed class VariableInfo
        {
            /// <summary>
            /// The variable's KRef, held by value in this field. Its ref_id is the back-end handle
            /// used for reads and writes. Its type fields set the cast target for later assignments
            /// to the same name.
            /// </summary>
            public KRef type;
            /// <summary>
            /// Set only for built-ins added by RegisterFunction. When it is present,
            /// TranslateFunctionCall passes the call symbol and the expanded argument count to this
            /// handler. The handler must pop its own arguments and push its own result.
            /// </summary>
            public Action<Symbol, int> functionHandler;

            /// <summary>
            /// Constructor for ordinary variables, arguments, closure variables and type names.
            /// </summary>
            public VariableInfo(KRef type, string varName)
            {
                this.type = type;
                // The symbol is written onto the KRef held in this object, so lookups resolve back
                // to the variable name.
                this.type.symbol = new Symbol(SymbolTypes.Variable, varName);
            }

            /// <summary>
            /// Constructor for nested functions bound as function pointers. The descriptor stays on
            /// the KRef, so TranslateLoop can later read the callee's arguments, outputs, flags and
            /// complexity level.
            /// </summary>
            public VariableInfo(KRef type, FunctionDescriptor functionDescriptor)
            {
                this.type = type;
                this.type.symbol = new Symbol(SymbolTypes.Variable, functionDescriptor.name);
                this.type.functionDescriptor = functionDescriptor;
            }

            /// <summary>
            /// Back-end handle of the variable. ReleaseRefcountableObjects checks its id to skip
            /// entries that have no allocated reference.
            /// </summary>
            public KRefId ref_id
            {
                get { return type.ref_id; }
            }
        }

        /// <summary>
        /// Key of the userTypes registry. Two keys match only when the module, the type name and
        /// the ordered list of type arguments are all equal, so each instantiation of a generic
        /// class gets its own entry.
        /// </summary>
        internal struct QTypeKey
        {
            public readonly string moduleName, typeName;
            public readonly QTypeInfo[] typeParameters;

            public QTypeKey(string moduleName, string typeName, params QTypeInfo[] typeParameters)
            {
                this.moduleName = moduleName;
                this.typeName = typeName;
                this.typeParameters = typeParameters;
            }

            public override bool Equals(object obj)
            {
                // The cast throws if obj is not a QTypeKey. Keys are only ever compared with other
                // keys inside the userTypes dictionary.
                QTypeKey r = (QTypeKey)obj;
                // SequenceEqual compares the type arguments position by position, using
                // QTypeInfo's own equality.
                return r.moduleName == moduleName && r.typeName == typeName && r.typeParameters.SequenceEqual(typeParameters);
            }

            public override int GetHashCode()
            {
                // With no type parameters, Aggregate would throw on an empty sequence, so 0 is
                // used instead. XOR makes the hash independent of parameter order, while Equals
                // still compares in order.
                return moduleName.GetHashCode() ^ typeName.GetHashCode() ^ (typeParameters.Length > 0 ? typeParameters.Select(p => p.GetHashCode()).Aggregate((a, b) => a ^ b) : 0);
            }
        }

        /// <summary>
        /// Stack of QValues shared by all Translate methods. On top of the base stack, it resolves
        /// deferred references when they are popped and releases temporaries on Clear. Its
        /// generator and compiler fields are set at the start of GenerateFunction, and its
        /// localContext at the start of every TranslateExpression, so it relies on those
        /// assignments before use.
        /// </summary>
        private sealed class EvaluationStack : Compiler.EvaluationStack
        {
            /// <summary>
            /// Back-end used by Translate to emit element, slice and field reads.
            /// </summary>
            public IKernelFunctionGenerator generator;
            /// <summary>
            /// Owning compiler, used for casts and for releasing temporaries.
            /// </summary>
            public KernelFunctionCompiler compiler;
            /// <summary>
            /// The same dictionary object as the compiler's own localContext. A variable defined by
            /// an assignment is therefore visible to the very next symbol.
            /// </summary>
            public Dictionary<string, VariableInfo> localContext;

            public EvaluationStack()
            {

            }

            /// <summary>
            /// Pops and resolves in one step. Code that needs the raw reference uses
            /// Pop&lt;QValue&gt; instead, because after this call an l-value has already become a
            /// plain value. Examples are an assignment target or a referencer list.
            /// </summary>
            public override QValue PopValue()
            {
                return Translate(this.Pop<QValue>());
            }

            /// <summary>
            /// Turns a deferred reference into the value it names, emitting a read where one is
            /// needed. A QValue that is not one of the five reference kinds is returned as it is,
            /// so calling this on an already resolved value changes nothing.
            /// </summary>
            public QValue Translate(QValue value)
            {
                VariableInfo type;
                string varName;
                switch (value.type)
                {
                    // A bare name is replaced by the variable's current KRef. No code is emitted,
                    // because the variable itself is the value.
                    case QValue.Types.QVT_VARIABLE_REF:
                        varName = (string)value.value;
                        if (varName == ":")
                            throw new KernelFunctionGeneratorException("Operator `:` is not supported in this context!");
                        if (localContext.TryGetValue(varName, out type))
                            value = type.type;
                        else
                            throw new KernelFunctionGeneratorException("Undefined variable: `{0}`!", varName);
                        break;
                    // For reads, the declared type carried by the checked reference is ignored and
                    // only the existing variable is returned. The declared type matters only in
                    // TranslateAssignment.
                    case QValue.Types.QVT_CHECKED_VARIABLE_REF:
                        QCheckedVarRef qvar = (QCheckedVarRef)value.value;
                        varName = qvar.varName;
                        if (localContext.TryGetValue(varName, out type))
                            value = type.type;
                        else
                            throw new KernelFunctionGeneratorException("Undefined variable: `{0}`!", varName);
                        break;
                    // Element reads emit code. The matrix inside the reference is already a
                    // resolved value, because both indexer paths store either a variable's KRef or
                    // a popped value.
                    case QValue.Types.QVT_MATRIXEL_REF:
                        KMatrixElemRef matElem = (KMatrixElemRef)value.value;
                        value = matElem.matrix;
                        // mat is an unboxed copy, so changing its modifiers below affects only
                        // this read. ChangeAccessModifier tells the back-end about the temporary
                        // change.
                        KRef mat = (KRef)value.value;
                        TypeSystem.AccessModifiers accessMods = mat.modifiers;
                        // An explicit boundary mode overrides the matrix's modifiers only for this
                        // read. The previous modifiers returned by ChangeAccessModifier are
                        // restored just after the read is emitted.
                        if (matElem.boundaryAccessMode != BoundaryAccessMode.NotSet)
                        {
                            mat.modifiers = KernelFunctionCompiler.GetAccessModifiers(accessMods, matElem.boundaryAccessMode);
                            accessMods = generator.ChangeAccessModifier(mat, mat.modifiers);
                        }
                        // Hardware texture reads accept non-integer coordinates for interpolation,
                        // so indices are converted to int only for other access kinds.
                        if ((mat.modifiers & (TypeSystem.AccessModifiers.hwtex_nearest | TypeSystem.AccessModifiers.hwtex_linear | TypeSystem.AccessModifiers.hwtex_const | TypeSystem.AccessModifiers.hwtex_const)) == 0)
                            compiler.AutomaticCastToInt(matElem.indices, matElem.symbol, true);
                        // The indices array is the one that AutomaticCastToInt updated in place,
                        // so the read uses the converted indices.
                        KRef res = generator.EmitMatrixElementRead(mat, matElem.indices);
                        if (matElem.boundaryAccessMode != BoundaryAccessMode.NotSet)
                            accessMods = generator.ChangeAccessModifier(mat, accessMods);
                        // The value read is widened before it becomes the expression value, unless
                        // the matrix is flagged as a GPU l-value.
                        res = AutomaticCastArrayIndexerResult(res, mat.flags);
                        // The element is wrapped with its own type spec, so later code sees a
                        // scalar or inline kind rather than the matrix kind.
                        value = new QValue(res.GetTypeInfo().typeSpec, res);
                        break;
                    // Slices follow the same steps as element reads. The aligned flag of the slice
                    // is passed through to the back-end.
                    case QValue.Types.QVT_MATRIXSLICE_REF:
                        KMatrixSliceRef matSlice = (KMatrixSliceRef)value.value;
                        value = matSlice.matrix;
                        mat = (KRef)value.value;
                        accessMods = mat.modifiers;
                        if (matSlice.boundaryAccessMode != BoundaryAccessMode.NotSet)
                        {
                            mat.modifiers = KernelFunctionCompiler.GetAccessModifiers(accessMods, matSlice.boundaryAccessMode);
                            accessMods = generator.ChangeAccessModifier(mat, mat.modifiers);
                        }
                        // For slices, the indices are still converted to int on non-GPU targets
                        // even when texture modifiers are set.
                        if ((mat.modifiers & (TypeSystem.AccessModifiers.hwtex_nearest | TypeSystem.AccessModifiers.hwtex_linear | TypeSystem.AccessModifiers.hwtex_const | TypeSystem.AccessModifiers.hwtex_const)) == 0 || (compiler.generator.PlatformTarget & PlatformTargets.GPU) == 0)
                            compiler.AutomaticCastToInt(matSlice.indices, matSlice.symbol, false);
                        res = generator.EmitMatrixSliceRead(mat, matSlice.indices, matSlice.aligned);
                        if (matSlice.boundaryAccessMode != BoundaryAccessMode.NotSet)
                            accessMods = generator.ChangeAccessModifier(mat, accessMods);
                        res = AutomaticCastArrayIndexerResult(res, mat.flags);
                        // The slice result KRef is converted implicitly into the QValue that is
                        // returned.
                        value = res;
                        break;
                    // Field reads use the field's type spec for the QValue, so consumers see the
                    // field's kind and not the struct's kind.
                    case QValue.Types.QVT_MEMBER_REF:
                        KMemberRef memberRef = (KMemberRef)value.value;
                        res = generator.EmitStructFieldRead(memberRef.obj, memberRef.field);
                        value = new QValue(memberRef.field.type.typeSpec, res);
                        break;
                }
                return value;
            }

            /// <summary>
            /// Applies to values just read from a matrix element or slice. It returns retVal itself
            /// when no widening rule applies, and the cast result otherwise.
            /// </summary>
            private KRef AutomaticCastArrayIndexerResult(KRef retVal, KRef.Flags flags)
            {
                // GPU l-values are returned uncast so that the result can still be written
                // through.
                if ((flags & KRef.Flags.GPULValue) > 0)
                    return retVal;
                // Float precision bits and integer width bits are split apart, so the two widening
                // rules below can be tested separately.
                QTypeInfo.Flags precision = retVal.precision & QTypeInfo.Flags.Float_PrecisionMask;
                QTypeInfo.Flags signedness = retVal.precision & QTypeInfo.Flags.Integer_PrecisionMask;
                // Element reads are widened: any explicit float precision is cast to the default
                // float, and 8- and 16-bit integers are cast to the default integer.
                if (precision > 0)
                    retVal = compiler.AutomaticCast(retVal, retVal.as_float(), true);
                else if (signedness == QTypeInfo.Flags.Integer_int8 || signedness == QTypeInfo.Flags.Integer_uint8 || signedness == QTypeInfo.Flags.Integer_int16 || signedness == QTypeInfo.Flags.Integer_uint16)
                    retVal = compiler.AutomaticCast(retVal, retVal.as_integer(), true);
                return retVal;
            }

            /// <summary>
            /// Called before each instruction and after each unused expression result, so values
            /// left over from one statement do not reach the next.
            /// </summary>
            public void Clear()
            {
                // Values are popped until the stack is empty. Every KRef is disposed, which
                // releases the ref-counted temporaries left over from the previous instruction.
                for (int i = Count; i > 0; i--)
                {
                    QValue value = Pop<QValue>();
                    if (value.value is KRef)
                    {
                        KRef val = (KRef)value.value;
                        // Dispose releases only ref-counted temporaries. References that name a
                        // variable are kept.
                        compiler.Dispose(val);
                    }
                }
            }

            /// <summary>
            /// Each KRef is pushed as its own stack entry, so several return values become several
            /// entries rather than one multi-variable group.
            /// </summary>
            public void PushValues(IEnumerable<KRef> vals)
            {
                foreach (KRef val in vals)
                    PushValue(val);
            }
        }

        /// <summary>
        /// One stack reused for every expression of every function that this instance compiles.
        /// </summary>
        private KernelFunctionCompiler.EvaluationStack evaluationStack;
        /// <summary>
        /// Name table of the function being compiled. GenerateFunction clears it and then fills it
        /// in this order: globals, built-in helpers, inputs, outputs and closure variables. Locals
        /// are added as they are first assigned.
        /// </summary>
        private Dictionary<string, VariableInfo> localContext;
        /// <summary>
        /// Names that assignments reject. Only DeclareGlobals fills it, with the constant globals
        /// and nullptr.
        /// </summary>
        private HashSet<string> reservedNames;
        /// <summary>
        /// Resolves names to types. It is used for calls that may be constructors, for type names
        /// and for local type definitions.
        /// </summary>
        private TypeResolverDelegate typeResolver;
        /// <summary>
        /// Maps the symbol that opens a lambda to the descriptor of the device function compiled
        /// for it. A null result is reported as a compile error.
        /// </summary>
        private LambdaExpressionResolverDelegate lambdaExprResolver;
        private ShowInformationDelegate showInformation;
        /// <summary>
        /// Back-end that receives every emitted construct. It also reports the platform target, the
        /// memory model and the capability properties read through GetBackendProperty.
        /// </summary>
        private IKernelFunctionGenerator generator;

        /// <summary>
        /// This is a lookup table indexed by OperatorTypes. Operators marked here take the typed
        /// binary path in TranslateBinaryOperation; every other operator goes to the special cases
        /// there. The size 55 must exceed every marked operator's enum value.
        /// </summary>
        bool[] is_std_binary_operator = new bool[(int)OperatorTypes.OP_COUNT];

        /// <summary>
        /// Context for error messages and for emitting function pointers. GenerateFunction sets all
        /// three; PredeclareFunction sets only the function name.
        /// </summary>
        string source_filename, module_name, function_name;
        /// <summary>
        /// Kind of the function being compiled. It decides the memory model default, whether
        /// outputs are bound as arguments, and the positive step rule for loops.
        /// </summary>
        FunctionTypes functionType;

        /// <summary>
        /// Registry of the user classes this instance has already emitted as back-end definitions.
        /// It spans functions and is cleared only by Reset.
        /// </summary>
        internal Dictionary<QTypeKey, TypedObjectInfo> userTypes = new Dictionary<QTypeKey, TypedObjectInfo>();
        /// <summary>
        /// Functions that SupportsFunction found unsupported, keyed by name and arity. Variadic
        /// functions are stored with arity -1.
        /// </summary>
        private HashSet<QFunctionKey> unsupportedFunctions = new HashSet<QFunctionKey>();

        /// <summary>
        /// Cache passed to type parsing and to generic instantiation; Reset clears it.
        /// </summary>
        private TypeCache typeCache = new TypeCache();

        /// <summary>
        /// End line of the instruction being compiled. Compile errors raised in TranslateExpression
        /// and all performance hints use it as their position.
        /// </summary>
        private int lineNumber;
        /// <summary>
        /// True while the back-end epilogue of a function is running.
        /// </summary>
        private bool isInEpilogue;

        /// <summary>
        /// The KRef bound to the global nullptr. EmitAddref and EmitRelease skip any value whose
        /// object definition is named nullptr.
        /// </summary>
        private readonly KRef nullPtr;
        /// <summary>
        /// Auto until it is set from outside or resolved. GenerateFunction resolves Auto for each
        /// function and sets it back to Auto at the end.
        /// </summary>
        private KernelMemoryModels memoryModel;
        /// <summary>
        /// Owning compiler, which supplies settings, warning switches, performance hints, global
        /// variable lookup and the type cache for internal type names.
        /// </summary>
        private Compiler compiler;
        /// <summary>
        /// Counter behind the hidden variable names made by CopyValue.
        /// </summary>
        private int varCounter;

        /// <summary>
        /// Sets up an instance that can compile many functions in turn. Subscribing ConvertType to
        /// the generator's TypeConverter event lets the back-end convert types through this
        /// compiler. Classes the back-end meets are then also emitted only once, through userTypes.
        /// </summary>
        public KernelFunctionCompiler(IKernelFunctionGenerator generator, LambdaExpressionResolverDelegate lambdaExprResolver, Compiler compiler)
        {
            evaluationStack = new KernelFunctionCompiler.EvaluationStack();
            localContext = new Dictionary<string, VariableInfo>();
            reservedNames = new HashSet<string>();
            // Only these sixteen operators take the typed path in TranslateBinaryOperation. Any
            // other operator that reaches that method goes to its special cases.
            is_std_binary_operator[(int)OperatorTypes.OP_ADD] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_SUB] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_MULTIPLY] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_DIVIDE] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_MULTIPLY] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_DIVIDE] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_POW] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_RDIVIDE] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LESS] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LESSOREQ] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_GREATER] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_GREATEROREQ] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_EQUAL] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_NOTEQUAL] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LOG_AND] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LOG_OR] = true;
            this.generator = generator;
            // The type resolver and the information callback come from the owning compiler, not
            // from the constructor arguments.
            this.typeResolver = compiler.TypeResolver;
            this.lambdaExprResolver = lambdaExprResolver;
            this.showInformation = compiler.ShowInformation;
            generator.TypeConverter += ConvertType;
            // The typed-object pointer type for nullptr. It is also bound to the global name
            // "nullptr" in DeclareGlobals.
            this.nullPtr = new KRef(KTypeId.typed_object) { type_info = new TypedObjectInfo().GetPointerReferenceType() };
            this.compiler = compiler;
        }

        public IKernelFunctionGenerator Generator
        {
            get { return generator; }
        }

        /// <summary>
        /// Setting a value other than Auto before GenerateFunction skips memory model detection,
        /// but only for the next function, since the field is reset to Auto at its end.
        /// </summary>
        public KernelMemoryModels MemoryModel
        {
            get { return memoryModel; }
            set { memoryModel = value; }
        }

        private static AccessModifiers GetAccessModifiers(AccessModifiers modifiers, BoundaryAccessMode boundaryAccessMode)
        {
            // An explicit mode first clears all existing boundary flags, so at most one boundary
            // mode is active after this call. Undefined leaves the modifiers unchanged.
            if (boundaryAccessMode != BoundaryAccessMode.NotSet)
                modifiers &= ~(AccessModifiers.circular | AccessModifiers.mirror | AccessModifiers.clamped | AccessModifiers.@unchecked | AccessModifiers.@checked | AccessModifiers.safe | AccessModifiers.safe);
            // After the clearing above, Zero maps to safe, Unchecked to unchecked and Default to
            // checked. Any other explicit mode leaves no boundary flag set.
            switch (boundaryAccessMode)
            {
                case BoundaryAccessMode.Zero:
                    modifiers |= AccessModifiers.safe;
                    break;
                case BoundaryAccessMode.Unchecked:
                    modifiers |= AccessModifiers.@unchecked;
                    break;
                case BoundaryAccessMode.Default:
                    modifiers |= AccessModifiers.@checked;
                    break;
            }
            return modifiers;
        }

        /// <summary>
        /// Maps a front-end type to a KRef that only describes it; ref_id stays Undefined because
        /// no value exists yet. It also has side effects: function pointer types are emitted as
        /// definitions, and typed objects not yet in userTypes are emitted as class definitions
        /// together with their base classes. Unsupported kinds throw.
        /// </summary>
        public KRef ConvertType(QTypeInfo typeInfo)
        {
            // The default KRef starts with no type, zero length and no precision. Each case below
            // fills only the fields it needs.
            KRef result = default(KRef);
            result.ref_id = KRefId.Undefined;
            result.modifiers = typeInfo.access_modifier;
            result.type_info = typeInfo;
            int[] matrixSize;
            switch (typeInfo.typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                    // The Integer flag alone chooses between float and integer scalars. Scalars
                    // always have length 1.
                    result.type = (typeInfo.flags & QTypeInfo.Flags.Integer) <= 0 ? KTypeId.scalar : KTypeId.iscalar;
                    result.length = 1;
                    // Both the float precision bits and the integer width bits are kept, so
                    // PrecisionResolution and AutomaticCast can compare them later.
                    result.precision = typeInfo.flags & (QTypeInfo.Flags.Float_PrecisionMask | QTypeInfo.Flags.Integer_PrecisionMask);
                    break;
                case QValue.Types.QVT_COMPLEXSCALAR:
                    result.type = KTypeId.cscalar;
                    result.precision = typeInfo.flags & QTypeInfo.Flags.Float_PrecisionMask;
                    result.length = 1;
                    break;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    // InferMatrixSize returns null when the size is not fixed at compile time.
                    // That case always becomes a heap kind below.
                    matrixSize = typeInfo.InferMatrixSize();
                    // A single scalar type parameter with numeric flags takes priority over the
                    // outer type's flags as the element precision.
                    if (result.type_info.typeParameters.Length == 1 && result.type_info.typeParameters[0].typeSpec == QValue.Types.QVT_SCALAR && (result.type_info.typeParameters[0].flags & (QTypeInfo.Flags.Float_PrecisionMask | QTypeInfo.Flags.Integer_PrecisionMask | QTypeInfo.Flags.Integer)) > 0)
                        result.precision |= result.type_info.typeParameters[0].flags & (QTypeInfo.Flags.Float_PrecisionMask | QTypeInfo.Flags.Integer_PrecisionMask | QTypeInfo.Flags.Integer);
                    else
                        result.precision |= typeInfo.flags & (QTypeInfo.Flags.Float_PrecisionMask | QTypeInfo.Flags.Integer_PrecisionMask | QTypeInfo.Flags.Integer);
                    // Matrices with more than 64 elements, matrices of unknown size, and cell
                    // matrices become heap-style Vec/Mat/Cube types. Fixed sizes up to 64 elements
                    // become inline VecN/IVecN values whose length is the product of the
                    // dimensions. For example, a 4x4 matrix has length 16.
                    if (matrixSize == null || CoreUtils.Prod(matrixSize) > 64 || typeInfo.typeSpec == QValue.Types.QVT_CELLMATRIX)
                    {
                        // The dimension count picks the heap kind: 1 gives vec, 2 gives mat, 3
                        // gives cube, and any other count gives ncube. Length stays 0 for all of
                        // these kinds.
                        result.type = typeInfo.max_dims == 1 ? KTypeId.vec : typeInfo.max_dims == 2 ? KTypeId.mat : typeInfo.max_dims == 3 ? KTypeId.cube : KTypeId.ncube;
                    }
                    else if ((typeInfo.flags & QTypeInfo.Flags.Integer) > 0)
                    {
                        // An integer matrix of fixed small size becomes an inline integer vector
                        // whose length is the element count.
                        result.length = CoreUtils.Prod(matrixSize);
                        result.type = KTypeId.ivecX;
                    }
                    else
                    {
                        result.length = CoreUtils.Prod(matrixSize);
                        // A float matrix can still become an inline integer vector when its
                        // element type parameter put the Integer bit into precision above.
                        result.type = (result.precision & QTypeInfo.Flags.Integer) != 0 ? KTypeId.ivecX : KTypeId.vecX;
                    }
                    // A fixed-size matrix whose dimensions multiply to 0 cannot be represented as
                    // an inline vector, so it is rejected.
                    if (result.is_vecX() && result.length == 0)
                        throw new KernelFunctionGeneratorException("Empty vectors (`{0}`) are not supported by the back-end!", typeInfo.ToString());
                    // num_dims is recorded for every matrix kind, inline or heap. CheckIndices and
                    // AutomaticCast compare it.
                    result.num_dims = typeInfo.max_dims;
                    // The element type parameter is copied before its fixed size is cleared, so
                    // the caller's shared QTypeInfo is not modified.
                    if (result.type_info.typeParameters.Length == 1 && result.type_info.typeParameters[0].InferMatrixSize() != null)
                    {
                        // The copy comes before the mutation because typeParameters[0] may be
                        // shared with other type instances or with the cache.
                        result.type_info.typeParameters[0] = result.type_info.typeParameters[0].Copy();
                        result.type_info.typeParameters[0].fixedMatrixSize = null;
                        result.type_info.typeParameters[0].typeLength = null;
                    }
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    matrixSize = typeInfo.InferMatrixSize();
                    // Complex matrices use the same 64-element limit, but there is no cell case
                    // for them.
                    if (matrixSize == null || CoreUtils.Prod(matrixSize) > 64)
                    {
                        result.type = typeInfo.max_dims == 1 ? KTypeId.cvec : typeInfo.max_dims == 2 ? KTypeId.cmat : typeInfo.max_dims == 3 ? KTypeId.ccube : KTypeId.cncube;
                    }
                    else
                    {
                        result.length = CoreUtils.Prod(matrixSize);
                        result.type = KTypeId.cvecX;
                    }
                    if (result.is_vecX() && result.length == 0)
                        throw new KernelFunctionGeneratorException("Empty vectors (`{0}`) are not supported by the back-end!", typeInfo.ToString());
                    result.num_dims = typeInfo.max_dims;
                    break;
                case QValue.Types.QVT_STRING:
                    result.type = KTypeId.@string;
                    break;
                // Function pointer types are preprocessed and defined in the back-end before use.
                // The KRef carries the preprocessed signature, which is a different object from
                // typeInfo, and ParseArgumentType relies on that difference.
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    {
                        FunctionTypeInfo fti = PreprocessFunctionPtrDef((FunctionTypeInfo)typeInfo);
                        generator.EmitFunctionPointerDef(fti, null);
                        result.type = KTypeId.lambda_expression;
                        result.type_info = fti;
                        break;
                    }
                // Untyped objects get no further description here. Their members are resolved
                // later through typed_object_def.
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    result.type = KTypeId.@object;
                    break;
                case QValue.Types.QVT_TYPEDOBJECT:
                    {
                        TypedObjectInfo objectInfo = typeInfo.GetTypedObjectInfo();
                        // A generic class must have type arguments before a back-end struct
                        // definition can be emitted.
                        if (objectInfo.IsGeneric && typeInfo.typeParameters.Length == 0)
                            throw new KernelFunctionGeneratorException("Type needs to be specialized: `{0}`!", typeInfo.ToString());
                        // Each user type is emitted only once per compiler instance; userTypes is
                        // the registry that prevents duplicate class definitions. The nullptr type
                        // is never emitted.
                        if (!UserTypeExists(typeInfo) && !IsNullPtrType(objectInfo))
                        {
                            if (!Utils.IsNullOrEmpty(typeInfo.typeParameters))
                            {
                                // The pointer flag is saved before instantiation and reapplied
                                // afterwards, because the instantiated type comes back without it.
                                bool isPointer = typeInfo.IsPointer;
                                // The callback passed to Instantiate does nothing. The
                                // instantiated type and its object info replace the generic ones
                                // for the emission below.
                                typeInfo = objectInfo.Instantiate(type => { }, typeCache, typeInfo.typeParameters);
                                objectInfo = typeInfo.GetTypedObjectInfo();
                                if (isPointer)
                                    typeInfo.flags |= QTypeInfo.Flags.PointerReference;
                            }
                            // Base classes are emitted from the most basic upward (the list is
                            // reversed), so each definition precedes the classes that derive from
                            // it.
                            foreach (TypedObjectInfo baseClass in Enumerable.Reverse(objectInfo.BaseClasses))
                            {
                                if (!UserTypeExists(baseClass.GetInstanceType()))
                                {
                                    AddUserType(baseClass.GetInstanceType());
                                    generator.EmitClassDef(baseClass.GetInstanceType());
                                }
                            }
                            AddUserType(typeInfo);
                            generator.EmitClassDef(typeInfo);
                        }
                        // The KRef keeps the instantiated type, so later field lookups see
                        // concrete field types.
                        result.type = KTypeId.typed_object;
                        result.type_info = typeInfo;
                        break;
                    }
                // For a type value, the described type is stored in constantValue and becomes the
                // KRef's type_info. The KRef itself is of kind type_info.
                case QValue.Types.QVT_TYPEINFO:
                    result.type = KTypeId.type_info;
                    result.type_info = (QTypeInfo)typeInfo.constantValue.Value;
                    break;
                default:
                    throw new KernelFunctionGeneratorException("Function `{0}`: unsupported type for kernel function back-end: `{1}`!", function_name, typeInfo);
            }
            return result;
        }

        /// <summary>
        /// Returns a modified copy of a function pointer signature and leaves the argument
        /// unchanged. Every function pointer type in this file passes through here before it is
        /// emitted. Definitions, lambda constructors, nested function pointers and generic
        /// instantiations therefore all use one signature form.
        /// </summary>
        private FunctionTypeInfo PreprocessFunctionPtrDef(FunctionTypeInfo fti)
        {
            fti = (FunctionTypeInfo)fti.Copy();
            CoreUtils.MappingFunction<QTypeInfo, QTypeInfo> removeModifiers = typeInfo =>
            {
                // Boundary and vectorize modifiers are stripped only from fixed-length types.
                // Const is stripped from every argument so that function pointer signatures
                // compare equal whatever the qualifiers.
                if (typeInfo.typeLength.HasValue)
                    typeInfo = Utils_II.RemoveAccessModifier(typeInfo, AccessModifiers.circular | AccessModifiers.mirror | AccessModifiers.clamped | AccessModifiers.@unchecked | AccessModifiers.@checked | AccessModifiers.safe | AccessModifiers.safe | AccessModifiers.sat);
                typeInfo = Utils_II.RemoveAccessModifier(typeInfo, AccessModifiers.@const);
                return typeInfo;
            };
            // CPU kernel function pointers get three extra trailing parameters: two 3-element
            // integer vectors and an int. These match the blockDims, dataDims and numThreads
            // arguments appended when nested loops call on the CPU.
            if (generator.PlatformTarget == PlatformTargets.CPU && fti.functionType == FunctionTypes.KernelFunction)
            {
                List<QTypeInfo> argTypes = new List<QTypeInfo>(fti.inArgTypes);
                argTypes.Add(TypeUtils.VectorType(3, true));
                argTypes.Add(TypeUtils.VectorType(3, true));
                argTypes.Add(QTypeInfo.Int);
                fti.inArgTypes = argTypes.ToArray();
            }
            // Modifiers are stripped only after the CPU parameters are appended, so those three
            // parameters also go through the mapping.
            fti.inArgTypes = CoreUtils.Map(fti.inArgTypes, removeModifiers);
            fti.outArgTypes = CoreUtils.Map(fti.outArgTypes, removeModifiers);
            return fti;
        }

        /// <summary>
        /// Looks up the exact instantiation. The same class with other type arguments counts as a
        /// different user type.
        /// </summary>
        private bool UserTypeExists(QTypeInfo userType)
        {
            return userTypes.ContainsKey(new QTypeKey(userType.GetTypedObjectInfo().module_name, userType.GetTypedObjectInfo().name, userType.typeParameters));
        }

        /// <summary>
        /// Dictionary.Add throws on an existing key, so every caller checks UserTypeExists first.
        /// </summary>
        private void AddUserType(QTypeInfo userType)
        {
            userTypes.Add(new QTypeKey(userType.GetTypedObjectInfo().module_name, userType.GetTypedObjectInfo().name, userType.typeParameters), userType.GetTypedObjectInfo());
        }

        /// <summary>
        /// The nullptr class is recognised by its name only.
        /// </summary>
        private static bool IsNullPtrType(TypedObjectInfo classType)
        {
            return classType.name == "nullptr";
        }

        /// <summary>
        /// Computes the KRef type of a binary operation without emitting anything. The returned
        /// KRef has no ref_id; TranslateBinaryOperation assigns one after emission. Combinations
        /// without a rule throw. For example, a float VecN of length 3 plus a scalar gives a float
        /// VecN of length 3, with precision from PrecisionResolution.
        /// </summary>
        public KRef TypeResolution(KRef a, KRef b, OperatorTypes op)
        {
            // The operands are local struct copies, so retyping them here does not affect the
            // caller's values.
            int length = Math.Max(a.length, b.length);
            // The element kind is void for any operand that is neither a heap nor an inline
            // vector; the retyping rules below test it. length is the larger operand length, so a
            // scalar (length 1) paired with a length-4 vector gives 4.
            KTypeId aElemType = a.is_vector_or_matrix() || a.is_vecX() ? a.get_elem_type().type : KTypeId.@void;
            KTypeId bElemType = !b.is_vector_or_matrix() && !b.is_vecX() ? KTypeId.@void : b.get_elem_type().type;
            // A Vec of scalars combined with a fixed VecN is treated as a VecN of the larger
            // length, so that the rules below can match it. The same applies to the integer and
            // complex variants.
            if (a.type == KTypeId.vec && aElemType == KTypeId.scalar && b.type == KTypeId.vecX)
            {
                a.type = KTypeId.vecX;
                a.length = length;
            }
            if (b.type == KTypeId.vec && bElemType == KTypeId.scalar && a.type == KTypeId.vecX)
            {
                b.type = KTypeId.vecX;
                b.length = length;
            }
            if (a.type == KTypeId.vec && aElemType == KTypeId.iscalar && b.type == KTypeId.ivecX)
            {
                a.type = KTypeId.ivecX;
                a.length = length;
            }
            if (b.type == KTypeId.vec && bElemType == KTypeId.iscalar && a.type == KTypeId.ivecX)
            {
                b.type = KTypeId.ivecX;
                b.length = length;
            }
            if (a.type == KTypeId.cvec && aElemType == KTypeId.cscalar && b.type == KTypeId.cvecX)
            {
                a.type = KTypeId.cvecX;
                a.length = length;
            }
            if (b.type == KTypeId.cvec && bElemType == KTypeId.cscalar && a.type == KTypeId.cvecX)
            {
                b.type = KTypeId.cvecX;
                b.length = length;
            }
            // Within each group the rules are tested in order and the first match returns. Their
            // order therefore matters wherever a pair could match two rules.
            switch (op)
            {
                case OperatorTypes.OP_ADD:
                case OperatorTypes.OP_SUB:
                case OperatorTypes.OP_RDIVIDE:
                case OperatorTypes.OP_PW_MULTIPLY:
                case OperatorTypes.OP_POW:
                case OperatorTypes.OP_LOG_OR:
                case OperatorTypes.OP_LOG_AND:
                case OperatorTypes.OP_ADD_ASSIGN:
                case OperatorTypes.OP_SUB_ASSIGN:
                case OperatorTypes.OP_MULTIPLY_ASSIGN:
                case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                case OperatorTypes.OP_POW_ASSIGN:
                case OperatorTypes.OP_MIN_ASSIGN:
                case OperatorTypes.OP_MAX_ASSIGN:
                case OperatorTypes.OP_AND_ASSIGN:
                case OperatorTypes.OP_OR_ASSIGN:
                case OperatorTypes.OP_XOR_ASSIGN:
                case OperatorTypes.OP_SHIFTLEFT_ASSIGN:
                case OperatorTypes.OP_SHIFTRIGHT_ASSIGN:
                    // Two float scalars give a float scalar with no explicit precision. Integer
                    // pairs, by contrast, resolve their width.
                    if (a.type == KTypeId.scalar && b.type == KTypeId.scalar)
                        return new KRef(KTypeId.scalar);
                    if (a.type == KTypeId.iscalar && b.type == KTypeId.iscalar)
                        return new KRef(KTypeId.iscalar, 1, PrecisionResolution(a, b));
                    if (a.type == KTypeId.cscalar && b.type == KTypeId.cscalar)
                        return new KRef(KTypeId.cscalar);
                    // An integer mixed with a float scalar gives a float; an integer or a float
                    // mixed with a complex scalar gives a complex.
                    if (a.type == KTypeId.iscalar && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.iscalar)
                        return new KRef(KTypeId.scalar);
                    if (a.type == KTypeId.iscalar && b.type == KTypeId.cscalar || a.type == KTypeId.cscalar && b.type == KTypeId.iscalar)
                        return new KRef(KTypeId.cscalar);
                    if (a.type == KTypeId.cscalar && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.cscalar)
                        return new KRef(KTypeId.cscalar);
                    // From here on, inline vectors combine with scalars elementwise, and the
                    // result takes the vector length computed above.
                    if (a.type == KTypeId.vecX && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.vecX)
                        return new KRef(KTypeId.vecX, length, PrecisionResolution(a, b));
                    // An integer vector combined with a scalar gives a float vector with no
                    // explicit precision.
                    if (a.type == KTypeId.ivecX && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.ivecX)
                        return new KRef(KTypeId.vecX, length);
                    if (a.type == KTypeId.cvecX && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.cvecX)
                        return new KRef(KTypeId.cvecX, length);
                    if (a.type == KTypeId.vecX && b.type == KTypeId.iscalar || a.type == KTypeId.iscalar && b.type == KTypeId.vecX)
                        return new KRef(KTypeId.vecX, length, PrecisionResolution(a, b));
                    if (a.type == KTypeId.ivecX && b.type == KTypeId.iscalar || a.type == KTypeId.iscalar && b.type == KTypeId.ivecX)
                    {
                        // This check can never be true: PointwiseDivide reaches this case only
                        // through the goto, after its own integer checks have already returned.
                        if (op == OperatorTypes.OP_PW_DIVIDE)
                            return new KRef(!a.is_integer() || !b.is_integer() ? KTypeId.vecX : KTypeId.ivecX, length);
                        return new KRef(KTypeId.ivecX, length, PrecisionResolution(a, b));
                    }
                    if (a.type == KTypeId.vecX && b.type == KTypeId.cscalar || a.type == KTypeId.cscalar && b.type == KTypeId.vecX)
                        return new KRef(KTypeId.cvecX, length);
                    if (a.type == KTypeId.cvecX && b.type == KTypeId.cscalar || a.type == KTypeId.cscalar && b.type == KTypeId.cvecX)
                        return new KRef(KTypeId.cvecX, length);
                    // Float and integer inline vectors mix into a float vector. Lengths must
                    // match, so a length-3 vector and a length-4 vector throw.
                    if (a.type == KTypeId.vecX && b.type == KTypeId.vecX || (a.type == KTypeId.ivecX && b.type == KTypeId.vecX || a.type == KTypeId.vecX && b.type == KTypeId.ivecX))
                    {
                        if (a.length != b.length)
                            throw new KernelFunctionGeneratorException("Vector lengths should match for this binary operation!");
                        return new KRef(KTypeId.vecX, a.length, PrecisionResolution(a, b));
                    }
                    if (a.type == KTypeId.ivecX && b.type == KTypeId.ivecX)
                    {
                        if (a.length != b.length)
                            throw new KernelFunctionGeneratorException("Vector lengths should match for this binary operation!");
                        return new KRef(KTypeId.ivecX, a.length, PrecisionResolution(a, b));
                    }
                    // Two complex vectors, or a real and a complex inline vector, give a complex
                    // inline vector of the shared length.
                    if (a.type == KTypeId.cvecX && b.type == KTypeId.cvecX || (a.type == KTypeId.vecX && b.type == KTypeId.cvecX || a.type == KTypeId.cvecX && b.type == KTypeId.vecX))
                    {
                        if (a.length != b.length)
                            throw new KernelFunctionGeneratorException("Vector lengths should match for this binary operation!");
                        return new KRef(KTypeId.cvecX, a.length);
                    }
                    // Vec/Mat operands not matched above need dynamic memory, so the message
                    // points to the matching compiler setting when it is off.
                    throw new KernelFunctionGeneratorException("Operation `{0}` for arguments of type `{1}` and `{2}` is not supported inside a kernel function. " + (compiler.Settings.EnableKernelDynamicMemory ? string.Empty : "You may obtain this functionality by enabling the dynamic kernel memory compiler setting."), Utils.ToCustomString(op), a.ToString(), b.ToString());
                // Equality yields integer truth values: one integer for scalars, and an integer
                // vector of the same length for vectors.
                case OperatorTypes.OP_EQUAL:
                case OperatorTypes.OP_NOTEQUAL:
                    if (a.type == KTypeId.cscalar && b.type == KTypeId.cscalar)
                        return new KRef(KTypeId.iscalar);
                    if (a.type == KTypeId.iscalar && b.type == KTypeId.cscalar || a.type == KTypeId.cscalar && b.type == KTypeId.iscalar)
                        return new KRef(KTypeId.iscalar);
                    if (a.type == KTypeId.cscalar && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.cscalar)
                        return new KRef(KTypeId.iscalar);
                    if (a.type == KTypeId.cvecX && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.cvecX)
                        return new KRef(KTypeId.ivecX, length);
                    if (a.type == KTypeId.vecX && b.type == KTypeId.cscalar || a.type == KTypeId.cscalar && b.type == KTypeId.vecX)
                        return new KRef(KTypeId.ivecX, length);
                    if (a.type == KTypeId.cvecX && b.type == KTypeId.cscalar || a.type == KTypeId.cscalar && b.type == KTypeId.cvecX)
                        return new KRef(KTypeId.ivecX, length);
                    if (a.type == KTypeId.cvecX && b.type == KTypeId.cvecX || (a.type == KTypeId.vecX && b.type == KTypeId.cvecX || a.type == KTypeId.cvecX && b.type == KTypeId.vecX))
                    {
                        if (a.length != b.length)
                            throw new KernelFunctionGeneratorException("Vector lengths should match for this binary operation!");
                        return new KRef(KTypeId.ivecX, a.length);
                    }
                    // Mixed real and complex comparisons have been handled above; the remaining
                    // combinations fall through to the ordering rules.
                    goto case OperatorTypes.OP_LESS;
                case OperatorTypes.OP_LESS:
                case OperatorTypes.OP_LESSOREQ:
                case OperatorTypes.OP_GREATER:
                case OperatorTypes.OP_GREATEROREQ:
                    // Ordering comparisons of real scalars give an integer scalar, whatever the
                    // operand widths.
                    if ((a.type == KTypeId.scalar || a.type == KTypeId.iscalar) && (b.type == KTypeId.scalar || b.type == KTypeId.iscalar))
                        return new KRef(KTypeId.iscalar);
                    if (a.type == KTypeId.vecX && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.vecX)
                        return new KRef(KTypeId.ivecX, length);
                    if (a.type == KTypeId.ivecX && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.ivecX)
                        return new KRef(KTypeId.ivecX, length);
                    if (a.type == KTypeId.vecX && b.type == KTypeId.iscalar || a.type == KTypeId.iscalar && b.type == KTypeId.vecX)
                        return new KRef(KTypeId.ivecX, length);
                    if (a.type == KTypeId.ivecX && b.type == KTypeId.iscalar || a.type == KTypeId.iscalar && b.type == KTypeId.ivecX)
                        return new KRef(KTypeId.ivecX, length);
                    // Two inline vectors compare elementwise into an integer vector, and their
                    // lengths must match.
                    if ((a.type == KTypeId.vecX || a.type == KTypeId.ivecX) && (b.type == KTypeId.vecX || b.type == KTypeId.ivecX))
                    {
                        if (a.length != b.length)
                            throw new KernelFunctionGeneratorException("Vector lengths should match for this binary operation!");
                        return new KRef(KTypeId.ivecX, a.length);
                    }
                    // Two pointer-referenced objects compare as an integer result, for identity
                    // comparisons.
                    if (a.type == KTypeId.typed_object && a.is_pointerref() && b.type == KTypeId.typed_object && b.is_pointerref())
                        return new KRef(KTypeId.iscalar);
                    throw new KernelFunctionGeneratorException("Operation `{0}` for arguments of type `{1}` and `{2}` is not supported inside a kernel function. ", Utils.ToCustomString(op), a.ToString(), b.ToString());
                // Matrix-shaped rules come first in this group, before the scalar and elementwise
                // rules.
                case OperatorTypes.OP_MULTIPLY:
                    KRef result;
                    // A matrix times a vector is typed as a 2-D matrix here, not a vector.
                    if (a.type == KTypeId.mat && aElemType == KTypeId.scalar && (b.type == KTypeId.vecX || b.type == KTypeId.vec))
                    {
                        result = new KRef(KTypeId.mat);
                        result.num_dims = 2;
                        return result;
                    }
                    if (a.type == KTypeId.cmat && (b.type == KTypeId.cvecX || b.type == KTypeId.cvec))
                    {
                        result = new KRef(KTypeId.cmat);
                        result.num_dims = 2;
                        return result;
                    }
                    // The scalar and inline-vector rules mirror the elementwise group above,
                    // except that an integer vector times a float scalar keeps a resolved
                    // precision.
                    if (a.type == KTypeId.scalar && b.type == KTypeId.scalar)
                        return new KRef(KTypeId.scalar);
                    if (a.type == KTypeId.iscalar && b.type == KTypeId.iscalar)
                        return new KRef(KTypeId.iscalar, 1, PrecisionResolution(a, b));
                    if (a.type == KTypeId.cscalar && b.type == KTypeId.cscalar)
                        return new KRef(KTypeId.cscalar);
                    if (a.type == KTypeId.iscalar && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.iscalar)
                        return new KRef(KTypeId.scalar);
                    if (a.type == KTypeId.cscalar && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.cscalar)
                        return new KRef(KTypeId.cscalar);
                    if (a.type == KTypeId.iscalar && b.type == KTypeId.cscalar || a.type == KTypeId.cscalar && b.type == KTypeId.iscalar)
                        return new KRef(KTypeId.cscalar);
                    if (a.type == KTypeId.vecX && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.vecX)
                        return new KRef(KTypeId.vecX, length, PrecisionResolution(a, b));
                    if (a.type == KTypeId.ivecX && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.ivecX)
                        return new KRef(KTypeId.vecX, length, PrecisionResolution(a, b));
                    if (a.type == KTypeId.cvecX && b.type == KTypeId.scalar || a.type == KTypeId.scalar && b.type == KTypeId.cvecX)
                        return new KRef(KTypeId.cvecX, length);
                    if (a.type == KTypeId.vecX && b.type == KTypeId.iscalar || a.type == KTypeId.iscalar && b.type == KTypeId.vecX)
                        return new KRef(KTypeId.vecX, length, PrecisionResolution(a, b));
                    if (a.type == KTypeId.ivecX && b.type == KTypeId.iscalar || a.type == KTypeId.iscalar && b.type == KTypeId.ivecX)
                        return new KRef(KTypeId.ivecX, length, PrecisionResolution(a, b));
                    if (a.type == KTypeId.vecX && b.type == KTypeId.cscalar || (a.type == KTypeId.cscalar && b.type == KTypeId.vecX || (a.type == KTypeId.cvecX && b.type == KTypeId.cscalar || a.type == KTypeId.cscalar && b.type == KTypeId.cvecX)))
                        return new KRef(KTypeId.cvecX, length);
                    // For matrix products the right operand's type is taken as the result type.
                    if (a.type == KTypeId.mat && (b.type == KTypeId.mat || b.type == KTypeId.vec) || a.type == KTypeId.cmat && (b.type == KTypeId.cmat || b.type == KTypeId.cvec))
                        return b;
                    // A heap vector times a matrix keeps the left operand's vector type.
                    if (a.type == KTypeId.vec && b.type == KTypeId.mat || a.type == KTypeId.cvec && b.type == KTypeId.cmat)
                        return a;
                    // An inline vector times a heap matrix gives a one-dimensional heap vector,
                    // real or complex after the left operand.
                    if (a.type == KTypeId.vecX && b.type == KTypeId.mat || a.type == KTypeId.cvecX && b.type == KTypeId.cmat)
                    {
                        result = new KRef(a.is_complex() ? KTypeId.cvec : KTypeId.vec);
                        result.num_dims = 1;
                        return result;
                    }
                    // Two heap vectors multiply to a scalar, which is complex if either side is
                    // complex.
                    if ((a.type == KTypeId.vec || a.type == KTypeId.cvec) && (b.type == KTypeId.vec || b.type == KTypeId.cvec))
                        return new KRef(!a.is_complex() && !b.is_complex() ? KTypeId.scalar : KTypeId.cscalar);
                    throw new KernelFunctionGeneratorException("Multiplication/division of {0} and {1} is not supported. Did you mean pointwise division (./) or multiplication(.*)?", a.ToString(), b.ToString());
                case OperatorTypes.OP_DIVIDE:
                    // Dividing two integers gives a float. An int(...) wrapper directly after the
                    // division keeps an integer result, as handled in TranslateBinaryOperation.
                    if (a.type == KTypeId.iscalar && b.type == KTypeId.iscalar)
                        return new KRef(KTypeId.scalar);
                    // Integer inline vectors divided by integers also give float vectors of the
                    // larger length.
                    if (a.type == KTypeId.ivecX && b.type == KTypeId.iscalar || (a.type == KTypeId.iscalar && b.type == KTypeId.ivecX || a.type == KTypeId.ivecX && b.type == KTypeId.ivecX))
                        return new KRef(KTypeId.vecX, length);
                    // All other divisions follow the multiplication rules, so a matrix divided by
                    // a matrix is typed like a matrix product.
                    goto case OperatorTypes.OP_MULTIPLY;
                case OperatorTypes.OP_PW_DIVIDE:
                case OperatorTypes.OP_DIVIDE_ASSIGN:
                    // Pointwise division and divide-assign use the same integer-to-float rules as
                    // division before falling through to the elementwise rules.
                    if (a.type == KTypeId.iscalar && b.type == KTypeId.iscalar)
                        return new KRef(KTypeId.scalar);
                    if (a.type == KTypeId.ivecX && b.type == KTypeId.iscalar || (a.type == KTypeId.iscalar && b.type == KTypeId.ivecX || a.type == KTypeId.ivecX && b.type == KTypeId.ivecX))
                        return new KRef(KTypeId.vecX, length);
                    // Cases not matched here are resolved by the elementwise rules under Plus.
                    goto case OperatorTypes.OP_ADD;
                // Any other operator has no typing rule here.
                default:
                    throw new KernelFunctionGeneratorException("Operation `{0}` for arguments of type `{1}` and `{2}` is not supported inside a kernel function. ", Utils.ToCustomString(op), a.ToString(), b.ToString());
            }
        }

        /// <summary>
        /// Reads the integer width and signedness from a KRef's precision bits. Bit patterns not
        /// listed throw InvalidOperationException. PrecisionResolution calls it only when both
        /// operands are integers.
        /// </summary>
        internal static void DecodePrecision(KRef a, out int bits, out bool signed)
        {
            switch (a.precision & QTypeInfo.Flags.Integer_PrecisionMask)
            {
                case QTypeInfo.Flags.Integer_int8:
                    bits = 8;
                    signed = true;
                    break;
                case QTypeInfo.Flags.Integer_uint8:
                    bits = 8;
                    signed = false;
                    break;
                case QTypeInfo.Flags.Integer_int16:
                    bits = 16;
                    signed = true;
                    break;
                case QTypeInfo.Flags.Integer_uint16:
                    bits = 16;
                    signed = false;
                    break;
                // An empty signedness section is read as the default signed 32-bit integer.
                case 0:
                case QTypeInfo.Flags.Integer_int32:
                    bits = 32;
                    signed = true;
                    break;
                case QTypeInfo.Flags.Integer_uint32:
                    bits = 32;
                    signed = false;
                    break;
                case QTypeInfo.Flags.Integer_int64:
                    bits = 64;
                    signed = true;
                    break;
                case QTypeInfo.Flags.Integer_uint64:
                    bits = 64;
                    signed = false;
                    break;
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Inverse of DecodePrecision. Widths other than 8, 16, 32 and 64 throw, and the result
        /// always carries the Integer flag.
        /// </summary>
        private static QTypeInfo.Flags BuildPrecision(int bits, bool signed)
        {
            QTypeInfo.Flags precision;
            switch (bits)
            {
                case 8:
                    precision = signed ? QTypeInfo.Flags.Integer_int8 : QTypeInfo.Flags.Integer_uint8;
                    break;
                case 16:
                    precision = signed ? QTypeInfo.Flags.Integer_int16 : QTypeInfo.Flags.Integer_uint16;
                    break;
                case 32:
                    // Signed 32-bit maps to an empty signedness section, not to SignedInt32.
                    // DecodePrecision treats 0 as signed 32-bit, so the two functions round-trip.
                    precision = signed ? 0 : QTypeInfo.Flags.Integer_uint32;
                    break;
                case 64:
                    precision = signed ? QTypeInfo.Flags.Integer_int64 : QTypeInfo.Flags.Integer_uint64;
                    break;
                default:
                    throw new InvalidOperationException();
            }
            return precision | QTypeInfo.Flags.Integer;
        }

        /// <summary>
        /// Chooses the precision bits of a binary result. Integer pairs widen to the larger width,
        /// real operands keep a float precision, and every other mix gives 0.
        /// </summary>
        private static QTypeInfo.Flags PrecisionResolution(KRef a, KRef b)
        {
            if ((a.type == KTypeId.iscalar || a.type == KTypeId.ivecX) && (b.type == KTypeId.iscalar || b.type == KTypeId.ivecX))
            {
                // If neither operand carries explicit signedness bits, the result is the plain
                // Integer flag with no width, which stays the default 32-bit signed type.
                if (((a.precision | b.precision) & QTypeInfo.Flags.Integer_PrecisionMask) == 0)
                    return QTypeInfo.Flags.Integer;
                int bitsA, bitsB;
                bool signedA, signedB;
                DecodePrecision(a, out bitsA, out signedA);
                DecodePrecision(b, out bitsB, out signedB);
                // When the bit widths differ, the result takes the signedness of the wider
                // operand. When they are equal, the result is signed only if both operands are
                // signed. For example, int8 with uint16 gives uint16, and int32 with uint32 gives
                // uint32.
                return BuildPrecision(Math.Max(bitsA, bitsB), bitsA != bitsB ? (bitsA <= bitsB ? signedB : signedA) : signedA & signedB);
            }
            // With two float operands the numerically smaller float precision field wins. An
            // operand with no explicit precision (field 0) therefore decides the result.
            if ((a.type == KTypeId.vecX || a.type == KTypeId.scalar) && (b.type == KTypeId.vecX || b.type == KTypeId.scalar))
                return (QTypeInfo.Flags)Math.Min((int)(a.precision & QTypeInfo.Flags.Float_PrecisionMask), (int)(b.precision & QTypeInfo.Flags.Float_PrecisionMask));
            // With only one float side, that side's float precision is used and the other side is
            // ignored.
            if (a.type == KTypeId.vecX || a.type == KTypeId.scalar)
                return a.precision & QTypeInfo.Flags.Float_PrecisionMask;
            if (b.type == KTypeId.vecX || b.type == KTypeId.scalar)
                return b.precision & QTypeInfo.Flags.Float_PrecisionMask;
            // No precision rule applies, for example for complex operands.
            return 0;
        }

        /// <summary>
        /// Translates one postfix expression, one symbol at a time from left to right. Literals
        /// emit constants and names push deferred references. Operators and calls pop their
        /// operands and push their results, so after the loop the expression's value, if any, is
        /// left on the stack for the caller. Any exception is rewrapped as a CompilerException
        /// carrying the source file, the current line and the symbol being processed.
        /// </summary>
        public void TranslateExpression(PostFixExpression expression)
        {
            // Declared outside the try block so that the catch blocks can report which symbol
            // failed.
            Symbol symbol = null;
            // The evaluation stack looks variables up in the same dictionary that this compiler
            // changes as it defines them.
            evaluationStack.localContext = localContext;
            try
            {
                for (int i = 0; i < expression.symbols.Length; i++)
                {
                    symbol = expression.symbols[i];
                    KRef value;
                    switch (symbol.type)
                    {
                        case SymbolTypes.Scalar:
                            // Integer literals become integer constants and all other literals
                            // become doubles. This decides whether later arithmetic on them is
                            // integer or float.
                            if (symbol.value is int)
                                value = generator.EmitConstant(Convert.ToInt32(symbol.value));
                            else
                                value = generator.EmitConstant(Convert.ToDouble(symbol.value));
                            value.symbol = symbol;
                            evaluationStack.PushValue(value);
                            break;
                        case SymbolTypes.ComplexScalar:
                            value = generator.EmitConstant((Complex)symbol.value);
                            value.symbol = symbol;
                            evaluationStack.PushValue(value);
                            break;
                        case SymbolTypes.String:
                            value = generator.EmitConstant((string)symbol.value);
                            value.symbol = symbol;
                            evaluationStack.PushValue(value);
                            break;
                        case SymbolTypes.Variable:
                            // The variable is not read here. The name is resolved only when
                            // something pops it, so an assignment can still use it as a target.
                            evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_VARIABLE_REF, value = symbol.value });
                            break;
                        case SymbolTypes.VariableDecl:
                            // The declared type is parsed now, but the variable is defined only
                            // when an assignment consumes this reference.
                            VariableDeclaration declaration = (VariableDeclaration)symbol.value;
                            QTypeInfo declaredType = QTypeInfo.Parse(declaration.typeString, typeResolver, typeCache, true, false);
                            evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_CHECKED_VARIABLE_REF, value = new QCheckedVarRef(declaration.variableName, declaredType) });
                            break;
                        case SymbolTypes.Operator:
                            OperatorTypes op = (OperatorTypes)symbol.value;
                            switch (op)
                            {
                                // Plain assignment pops its value and its target, then pushes the
                                // assigned value.
                                case OperatorTypes.OP_ASSIGN:
                                    TranslateAssignment();
                                    break;
                                // Compound assignments and the exchange operators are emitted as
                                // one in-place operation on the target, rather than as a read, an
                                // operation and a write.
                                case OperatorTypes.OP_ADD_ASSIGN:
                                case OperatorTypes.OP_SUB_ASSIGN:
                                case OperatorTypes.OP_MULTIPLY_ASSIGN:
                                case OperatorTypes.OP_DIVIDE_ASSIGN:
                                case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                                case OperatorTypes.OP_POW_ASSIGN:
                                case OperatorTypes.OP_MIN_ASSIGN:
                                case OperatorTypes.OP_MAX_ASSIGN:
                                case OperatorTypes.OP_AND_ASSIGN:
                                case OperatorTypes.OP_OR_ASSIGN:
                                case OperatorTypes.OP_XOR_ASSIGN:
                                case OperatorTypes.OP_SHIFTLEFT_ASSIGN:
                                case OperatorTypes.OP_SHIFTRIGHT_ASSIGN:
                                case OperatorTypes.OP_COMPAREEXCHANGE:
                                case OperatorTypes.OP_EXCHANGE:
                                    TranslateAtomicOperation(op, symbol);
                                    break;
                                case OperatorTypes.OP_LAMBDADEFSTART:
                                    // A lambda becomes a function pointer built from an already
                                    // compiled device function and the current values of its
                                    // captured variables.
                                    FunctionDescriptor descriptor = lambdaExprResolver(symbol);
                                    if (descriptor == null)
                                        throw new GenericCompilerException("Could not locate device function for lambda expression `{0}`", expression.ToString());
                                    TypedFieldInfo[] closureFields = descriptor.closureVars.fields.Values.ToArray();
                                    KRef[] closureValues = new KRef[closureFields.Length];
                                    // Closure values are read from current locals. A closure field
                                    // with no local of that name throws KeyNotFoundException,
                                    // which is reported as a compile error.
                                    for (int j = 0; j < closureFields.Length; j++)
                                        closureValues[j] = localContext[closureFields[j].name].type;
                                    value = generator.EmitFunctionPointerConstr(PreprocessFunctionPtrDef(descriptor.typeInfo), descriptor.closureVars, descriptor.contextName, descriptor.name, Compiler.GetKernelFunctionDims(descriptor), closureValues);
                                    // The lambda body's symbols run up to end_marker. Skipping to
                                    // that point keeps the body from being translated inline.
                                    i = descriptor.end_marker;
                                    // The pointer is pushed directly, since it is already a
                                    // resolved value.
                                    evaluationStack.Push((QValue)value);
                                    break;
                                case OperatorTypes.OP_NEGATE:
                                case OperatorTypes.OP_INVERT:
                                    TranslateUnaryOperation(op, symbol);
                                    break;
                                // A named argument such as name=value becomes a QNamedParam. The
                                // value is resolved, but the name is popped raw so that it is
                                // still the variable name string.
                                case OperatorTypes.OP_DEF_ASSIGN:
                                    QValue paramValue = evaluationStack.PopValue();
                                    QValue paramName = evaluationStack.Pop<QValue>();
                                    evaluationStack.Push((QValue)new QNamedParam((string)paramName.value, paramValue));
                                    break;
                                // These markers only delimit regions and emit nothing.
                                case OperatorTypes.OP_LAMBDADEFEND:
                                case OperatorTypes.OP_LAZYEXPR_START:
                                case OperatorTypes.OP_LAZYEXPR_END:
                                    break;
                                default:
                                    // The next symbol is passed along so that a division directly
                                    // wrapped in int(...) can keep an integer result.
                                    TranslateBinaryOperation(op, symbol, i + 1 >= expression.symbols.Length ? null : expression.symbols[i + 1]);
                                    break;
                            }
                            break;
                        case SymbolTypes.ArrayIndexer:
                            // An indexer with an empty name is a literal like [a,b], so it is
                            // built as a matrix.
                            if (((string)symbol.value).Length == 0)
                                TranslateMatrixConstructor(symbol.num_args, symbol);
                            else
                                TranslateArrayIndexer(symbol);
                            break;
                        // Indexing the result of another expression, such as a call result, rather
                        // than a named variable.
                        case SymbolTypes.Array2ndLevelIndexer:
                            TranslateArray2ndLevelIndexer(symbol.num_args, symbol, BoundaryAccessMode.NotSet, true);
                            break;
                        case SymbolTypes.Function:
                            // A call with an empty name is a parenthesised block. The trailing
                            // block of an expression may be empty.
                            if (((string)symbol.value).Length == 0)
                                TranslateBlock(symbol.num_args, i == expression.symbols.Length - 1);
                            else
                                TranslateFunctionCall(symbol);
                            break;
                        // A call on a computed value, such as a function pointer field, a type
                        // value or a type slice.
                        case SymbolTypes.Function2ndLevelEval:
                            TranslateFunction2ndLevelCall(symbol);
                            break;
                        // Groups the preceding l-values into one multi-assignment target.
                        case SymbolTypes.Referencer:
                            TranslateReferencer(symbol.num_args);
                            break;
                        case SymbolTypes.MemberReference:
                            TranslateMemberReference(symbol);
                            break;
                        case SymbolTypes.MemberFunction:
                            TranslateMemberFunction(symbol);
                            break;
                        // A type name used as a value, for example as a constructor or as a
                        // generic argument.
                        case SymbolTypes.TypeName:
                            TranslateTypeName((string)symbol.value, symbol);
                            break;
                        // Precomputed values embedded in the expression are pushed unchanged.
                        case SymbolTypes.QValue:
                            evaluationStack.PushValue((QValue)symbol.value);
                            break;
                        case SymbolTypes.CellArrayConstructor:
                            TranslateCellMatrixConstructor(symbol.num_args, symbol);
                            break;
                        case SymbolTypes.Nop:
                            break;
                        default:
                            // Any symbol kind without a case here cannot appear in kernel code.
                            throw new NotSupportedException();
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                // A null reference points to a failure inside the compiler itself, so the message
                // also carries the full stack trace.
                CompilerException compilerException = new CompilerException(source_filename, (LineNumberRange)lineNumber, "Internal kernel compilation error for `" + expression.ToString() + "`: " + ex.Message + "\n" + ex.StackTrace, string.Empty, symbol);
                compilerException.compiler_stacktrace = ex.StackTrace;
                throw compilerException;
            }
            catch (Exception ex)
            {
                // All other errors, including the compiler's own exceptions, are reported with the
                // instruction text and the inner message.
                CompilerException compilerException = new CompilerException(source_filename, (LineNumberRange)lineNumber, "Error while compiling the instruction `" + expression.ToString() + "`: " + ex.Message, string.Empty, symbol);
                compilerException.compiler_stacktrace = ex.StackTrace;
                throw compilerException;
            }
        }

        /// <summary>
        /// The block's values are popped in reverse, which restores source order. Only the last one
        /// is pushed back as the block's value.
        /// </summary>
        private void TranslateBlock(int num_args, bool is_last)
        {
            // An empty final block produces nothing to pop.
            if (is_last && !evaluationStack.CanPeek)
                return;
            if (num_args > 0)
            {
                KRef[] vals = new KRef[num_args];
                for (int i = num_args - 1; i >= 0; i--)
                    vals[i] = (KRef)evaluationStack.PopValue().value;
                // Only the last value of the block is kept. The popped values before it are not
                // disposed here.
                evaluationStack.Push((QValue)vals[num_args - 1]);
            }
        }

        /// <summary>
        /// Builds a matrix or vector literal from the stack. The count may grow when spread values
        /// are expanded. Items are promoted to one element type and cast to it. They are then
        /// either passed to the back-end's matrix constructor or written row by row into a newly
        /// allocated matrix.
        /// </summary>
        private void TranslateMatrixConstructor(int num_rows_cols, Symbol currentSymbol)
        {
            evaluationStack.ExpandVariadicValues(ref num_rows_cols);
            // Zero-length constructors are rejected because inline vectors of length 0 are not
            // supported, in line with ConvertType.
            if (num_rows_cols == 0)
                throw new KernelFunctionGeneratorException("Empty vectors are currently not supported inside kernel functions!");
            KRef[] items = new KRef[num_rows_cols];
            // The last item is popped first and seeds the element type; the remaining items are
            // popped from right to left.
            items[num_rows_cols - 1] = (KRef)evaluationStack.PopValue().value;
            KRef elemType = items[num_rows_cols - 1];
            bool hasNonScalars = false;
            for (int i = num_rows_cols - 2; i >= 0; i--)
            {
                items[i] = (KRef)evaluationStack.PopValue().value;
                // Any item that is not a length-1 vector makes this a row-stacking construction.
                hasNonScalars |= !items[i].is_vec_of_length(1);
                // Integer and float items mix into float, and any complex item makes the whole
                // type complex. Once promoted, the type is never demoted.
                if (elemType.is_integer() && items[i].is_float())
                    elemType = elemType.as_float();
                if (items[i].is_complex())
                    elemType = elemType.as_complex();
                // Items are compared after promotion to complex, so int, float and complex scalars
                // can mix. Vectors of different kinds cannot.
                if (elemType.as_complex().type != items[i].as_complex().type)
                    throw new KernelFunctionGeneratorException("Matrix construction expects all items to have the same type!");
            }
            // Stacked vectors are built with float elements even when every item is an integer.
            if (hasNonScalars && elemType.is_integer())
                elemType = elemType.as_float();
            // Every item, including the seed, is cast to the final element type, so the
            // constructor receives uniform items.
            for (int i = num_rows_cols - 1; i >= 0; i--)
                items[i] = AutomaticCast(items[i], elemType, true);
            KRef result;
            // Without back-end support for matrix constructors, a rows x length matrix is
            // allocated, and each row is filled by a slice write over 0..length-1. For example, 3
            // items of length 4 give a 3x4 matrix with three slice writes.
            if (hasNonScalars && !GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsMatrixConstructors))
            {
                if (!elemType.is_vecX())
                    throw new KernelFunctionGeneratorException("Matrix construction using non-fixed length vectors inside a kernel function is currently not supported.");
                // The new matrix has one row per item and one column per element of the item
                // vector.
                result = generator.EmitMatrixConstructor(QTypeInfo.MatrixOf(elemType.GetTypeInfo().GetElementType()), new KRef[] { generator.EmitConstant(items.Length), generator.EmitConstant(elemType.length) });
                KRef first = generator.EmitConstant(0);
                KRef last = generator.EmitConstant(elemType.length - 1);
                KRef step = generator.EmitConstant(1);
                for (int i = 0; i < items.Length; i++)
                    generator.EmitMatrixSliceWrite(result, new KRef[] { generator.EmitConstant(i), generator.EmitSequence(first, last, step) }, items[i], true);
            }
            else
            {
                // Back-ends with matrix constructors, and literals made only of scalars, build the
                // value in one call.
                result = generator.EmitMatrixConstructor(items);
            }
            result.symbol = currentSymbol;
            evaluationStack.PushValue(result);
            // The items are disposed only after the constructor has been pushed, so they stay
            // alive while the code using them is emitted.
            for (int i = 0; i < num_rows_cols; i++)
                Dispose(items[i]);
        }

        /// <summary>
        /// Builds a cell vector from the stack. Inside a multi-assignment target list, the braces
        /// instead become a QMultiVarRef of the items.
        /// </summary>
        private void TranslateCellMatrixConstructor(int num_elems, Symbol currentSymbol)
        {
            evaluationStack.ExpandVariadicValues(ref num_elems);
            KRef[] items = new KRef[num_elems];
            // num_elems must be at least 1 here. Unlike the matrix constructor there is no zero
            // check, and index num_elems - 1 would be out of range.
            items[num_elems - 1] = (KRef)evaluationStack.PopValue().value;
            // Items are popped right to left, so the items array keeps source order.
            for (int i = num_elems - 2; i >= 0; i--)
                items[i] = (KRef)evaluationStack.PopValue().value;
            QValue top;
            // Inside a multi-assignment target list the braces group l-values rather than
            // construct a cell matrix.
            if (evaluationStack.TryPeek(out top) && top.type == QValue.Types.QVT_MULTIVAR_REF)
            {
                // The items are wrapped as QValues without translation, so the multi-assignment
                // sees them exactly as they were popped.
                evaluationStack.PushValue((QValue)new QMultiVarRef(CoreUtils.Map<KRef, QValue>(items, item => (QValue)item)));
            }
            else
            {
                // The element type is the merge of all item types. A fixed length is removed so
                // that items of different lengths can share one cell type.
                QTypeInfo elemType = TypeClass.Merge(items.Select(item => item.GetTypeInfo()));
                if (elemType.typeLength.HasValue)
                {
                    elemType = elemType.Copy();
                    elemType.typeLength = null;
                }
                // The cell vector is created with num_elems entries and then filled one element at
                // a time.
                KRef result = generator.EmitMatrixConstructor(QTypeInfo.VectorOf(elemType), new KRef[] { generator.EmitConstant(num_elems) });
                // Each item is converted by a runtime cast call and stored back into items. The
                // disposal below therefore releases the cast values; AutoCastHelper has already
                // released the originals.
                for (int i = 0; i < num_elems; i++)
                    generator.EmitMatrixElementWrite(result, new KRef[] { generator.EmitConstant(i) }, (items[i] = AutoCastHelper(items[i], elemType)).ref_id);
                result.symbol = currentSymbol;
                evaluationStack.PushValue(result);
                for (int i = 0; i < num_elems; i++)
                    Dispose(items[i]);
            }
        }

        private static bool SamePrecision(QTypeInfo.Flags aFlags, QTypeInfo.Flags bFlags)
        {
            // The XOR keeps the bits where the two flag sets differ; the function returns true
            // when none of those bits are in the precision or signedness sections.
            return ((aFlags ^ bFlags) & (QTypeInfo.Flags.Float_PrecisionMask | QTypeInfo.Flags.Integer_PrecisionMask)) == 0;
        }

        private void TranslateBinaryOperation(OperatorTypes op, Symbol currentSymbol, Symbol lookAhead)
        {
            if (is_std_binary_operator[(int)op])
            {
                // The right operand was pushed last, so it is popped first.
                KRef right = (KRef)evaluationStack.PopValue().value;
                KRef left = (KRef)evaluationStack.PopValue().value;
                // As in TypeResolution, the element kind of each side is recorded, with void
                // marking a non-vector operand.
                KTypeId leftElemType = left.is_vector_or_matrix() || left.is_vecX() ? left.get_elem_type().type : KTypeId.@void;
                KRef rightElemRef;
                KTypeId rightElemType;
                if (right.is_vector_or_matrix() || right.is_vecX())
                {
                    rightElemRef = right.get_elem_type();
                    rightElemType = rightElemRef.type;
                }
                else
                {
                    rightElemType = KTypeId.@void;
                }
                // The result type is worked out before any operand cast, from the original operand
                // types.
                KRef result = TypeResolution(left, right, op);
                // When integer and float operands are mixed, only the integer side is cast to
                // float.
                if (left.is_float() && right.is_integer())
                {
                    right = AutoCastHelper(right, right.as_float(), currentSymbol, true);
                }
                else if (left.is_integer() && right.is_float())
                {
                    left = AutoCastHelper(left, left.as_float(), currentSymbol, true);
                }
                else if (left.is_integer() && right.is_integer() && !SamePrecision(left.precision, right.precision) || left.is_float() && right.is_float() && !SamePrecision(left.precision, right.precision))
                {
                    // When both operands have the same kind but different widths or float
                    // precision, each side whose type differs from the resolved result is cast to
                    // it. For example, int8 plus uint16 resolves to uint16, so only the int8
                    // operand is cast.
                    if (!left.SameType(result))
                        left = AutoCastHelper(left, result, currentSymbol, true);
                    if (!right.SameType(result))
                        right = AutoCastHelper(right, result, currentSymbol, true);
                }
                // A Vec operand paired with an inline VecN is converted to the same fixed length,
                // matching the retyping done in TypeResolution.
                if (left.type == KTypeId.vec && leftElemType == KTypeId.scalar && right.type == KTypeId.vecX)
                    left = AutoCastHelper(left, QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, right.length, 0));
                else if (right.type == KTypeId.vec && rightElemType == KTypeId.scalar && left.type == KTypeId.vecX)
                    right = AutoCastHelper(right, QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, left.length, 0));
                else if (left.type == KTypeId.vec && leftElemType == KTypeId.iscalar && right.type == KTypeId.ivecX)
                    left = AutoCastHelper(left, QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, right.length, QTypeInfo.Flags.Integer));
                else if (right.type == KTypeId.vec && rightElemType == KTypeId.iscalar && left.type == KTypeId.ivecX)
                    right = AutoCastHelper(right, QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, left.length, QTypeInfo.Flags.Integer));
                else if (left.type == KTypeId.cvec && leftElemType == KTypeId.cscalar && right.type == KTypeId.cvecX)
                    left = AutoCastHelper(left, QTypeInfo.VectorOfLength(QValue.Types.QVT_COMPLEXMATRIX, right.length, 0));
                else if (right.type == KTypeId.cvec && rightElemType == KTypeId.cscalar && left.type == KTypeId.cvecX)
                    right = AutoCastHelper(right, QTypeInfo.VectorOfLength(QValue.Types.QVT_COMPLEXMATRIX, left.length, 0));
                else if (left.is_vector_or_matrix() && right.is_vecX())
                    right = AutoCastHelper(right, QTypeInfo.VectorOf(left.get_elem_type().GetTypeInfo()));
                else if (left.is_vecX() && right.is_vector_or_matrix())
                    left = AutoCastHelper(left, QTypeInfo.VectorOf(right.get_elem_type().GetTypeInfo()));
                if (op == OperatorTypes.OP_DIVIDE || op == OperatorTypes.OP_PW_DIVIDE)
                {
                    // The int(...) look-ahead keeps the integer result, avoiding a float division
                    // followed by truncation.
                    if (lookAhead != null && lookAhead.type == SymbolTypes.Function && (string)lookAhead.value == "int" && left.is_integer() && right.is_integer())
                        result = result.as_integer();
                }
                // The emitted id is stored into the resolved result KRef, which then becomes the
                // pushed value.
                result.ref_id = generator.EmitBinaryOperation(op, left, right, result);
                result.symbol = currentSymbol;
                evaluationStack.PushValue(result);
                // The operands are disposed after the result has been emitted, because the emitted
                // operation still reads them.
                Dispose(left);
                Dispose(right);
            }
            else
            {
                // Operators outside the lookup table, each with its own stack layout.
                switch (op)
                {
                    case OperatorTypes.OP_DOTDOT:
                    case OperatorTypes.OP_DOTDOTDOT:
                        {
                            // Range operands come off the stack in reverse order: end, then the
                            // optional step, then start.
                            KRef end = (KRef)evaluationStack.PopValue().value;
                            // Without an explicit step, a default scalar KRef is passed as the
                            // step, and it is not disposed.
                            KRef step = op == OperatorTypes.OP_DOTDOTDOT ? (KRef)evaluationStack.PopValue().value : new KRef(KTypeId.scalar);
                            KRef start = (KRef)evaluationStack.PopValue().value;
                            // The back-end receives start, end and step as popped, with no casts
                            // applied.
                            KRef sequence = generator.EmitSequence(start, end, step);
                            sequence.symbol = currentSymbol;
                            evaluationStack.PushValue(sequence);
                            Dispose(start);
                            Dispose(end);
                            if (op == OperatorTypes.OP_DOTDOTDOT)
                                Dispose(step);
                            break;
                        }
                    // The stack holds the condition, then the true value, then the false value, so
                    // they are popped in reverse.
                    case OperatorTypes.OP_COND_IF:
                        {
                            KRef falseValue = (KRef)evaluationStack.PopValue().value;
                            KRef trueValue = (KRef)evaluationStack.PopValue().value;
                            KRef condition = (KRef)evaluationStack.PopValue().value;
                            // The condition must be an integer, and the branches are promoted to a
                            // common numeric kind. Only one of the two branches is cast.
                            if (condition.is_float())
                                condition = AutoCastHelper(condition, condition.as_integer(), currentSymbol, true);
                            if (trueValue.is_float() && falseValue.is_integer())
                                falseValue = AutoCastHelper(falseValue, falseValue.as_float(), currentSymbol, true);
                            else if (trueValue.is_integer() && falseValue.is_float())
                                trueValue = AutoCastHelper(trueValue, trueValue.as_float(), currentSymbol, true);
                            else if (falseValue.is_complex() && trueValue.is_scalar() && trueValue.type != KTypeId.cscalar)
                                trueValue = AutoCastHelper(trueValue, trueValue.as_complex(), currentSymbol, true);
                            else if (falseValue.is_scalar() && trueValue.is_complex() && falseValue.type != KTypeId.cscalar)
                                falseValue = AutoCastHelper(falseValue, falseValue.as_complex(), currentSymbol, true);
                            KRef result = generator.EmitConditionalIf(condition, trueValue, falseValue);
                            result.symbol = currentSymbol;
                            evaluationStack.PushValue(result);
                            Dispose(condition);
                            Dispose(trueValue);
                            Dispose(falseValue);
                            break;
                        }
                    // The spread operator expands one value into several stack entries marked as
                    // variadic. The next consumer counts them through ExpandVariadicValues.
                    case OperatorTypes.OP_SPREAD:
                        {
                            QValue operand = evaluationStack.PopValue();
                            if (operand.type == QValue.Types.QVT_MULTIVAR_REF)
                            {
                                // A multi-variable group is spread into its individual entries.
                                QMultiVarRef multiRef = (QMultiVarRef)operand.value;
                                evaluationStack.PushVariadicValue(multiRef.refs);
                            }
                            else
                            {
                                KRef vector = (KRef)operand.value;
                                // A fixed-length vector is spread into one element read per index.
                                // For example, a length-3 vector pushes elements 0, 1 and 2 as
                                // variadic values.
                                if (vector.is_vecX())
                                {
                                    QValue[] elements = new QValue[vector.length];
                                    for (int i = 0; i < vector.length; i++)
                                    {
                                        // Each element reuses the second-level indexer: the vector
                                        // and the index are pushed, and the indexer leaves an
                                        // element reference. Pop<QValue> takes that reference
                                        // unresolved, so the consumer's PopValue later emits the
                                        // read.
                                        evaluationStack.Push((QValue)vector);
                                        evaluationStack.Push((QValue)generator.EmitConstant(i));
                                        TranslateArray2ndLevelIndexer(1, null, BoundaryAccessMode.NotSet, true);
                                        elements[i] = evaluationStack.Pop<QValue>();
                                    }
                                    evaluationStack.PushVariadicValue(elements);
                                }
                                else if (vector.is_scalar())
                                {
                                    // A scalar spreads to itself and is pushed back unchanged.
                                    evaluationStack.Push(operand);
                                }
                                else
                                {
                                    throw new KernelFunctionGeneratorException("The spread operator is not supported for values of type `{0}`!", vector.GetTypeInfo().ToString());
                                }
                                Dispose(vector);
                            }
                            break;
                        }
                    default:
                        throw new NotImplementedException("The operator " + op + " is not implemented!");
                }
            }
        }

        /// <summary>
        /// Emits one cast instruction from value to newType. When warnings are on, it reports a
        /// hint at lineNumber for the cast kinds that the lambda below handles.
        /// </summary>
        private KRef AutoCastHelper(KRef value, KRef newType, Symbol targetSymbol, bool showWarning = true)
        {
            KRef oldRef = value;
            CastTypes castType;
            // This overload always emits a cast, even when the types already match, and it
            // disposes the original value.
            value = generator.EmitCast(value.ref_id, newType, out castType);
            if (showWarning)
            {
                WarnForCast(targetSymbol, castType, (Symbol symbol, WarningTypes type, string msg) =>
                {
                    if (compiler.Settings.IsWarningEnabled(type))
                        compiler.ShowPerformanceHint((LineNumberRange)lineNumber, symbol, PerformanceHints.AutomaticCast, msg, oldRef.GetTypeInfo().ToString(), newType.ToString());
                });
            }
            Dispose(oldRef);
            return value;
        }

        /// <summary>
        /// The runtime call returns an array whose first element is the converted value. The
        /// original value is released afterwards.
        /// </summary>
        private KRef AutoCastHelper(KRef value, QTypeInfo newType)
        {
            KRef oldRef = value;
            // This emits a runtime "cast" call with the target type passed as a Type argument. It
            // is used when the conversion changes storage class (inline to heap) and cannot be
            // done as a simple cast.
            value = generator.EmitFunctionCall("cast", new KRef[] { value, new KRef(KTypeId.type_info) { modifiers = newType.access_modifier, type_info = newType } })[0];
            Dispose(oldRef);
            return value;
        }

        /// <summary>
        /// Emits a negation or a logical not. The result has the operand's kind and length, taken
        /// after any cast made for the not.
        /// </summary>
        private void TranslateUnaryOperation(OperatorTypes op, Symbol currentSymbol)
        {
            KRef operand = (KRef)evaluationStack.PopValue().value;
            // A logical not works on integers, so a float operand is cast first.
            if (op == OperatorTypes.OP_INVERT)
                operand = AutomaticCast(operand, operand.as_integer(), true);
            KRef result = new KRef(operand.type, operand.length);
            result.ref_id = generator.EmitUnaryOperation(op, operand);
            result.symbol = currentSymbol;
            evaluationStack.PushValue(result);
            Dispose(operand);
        }

        /// <summary>
        /// Element and slice writes use this to decide whether an explicit integer cast runs before
        /// the generic one.
        /// </summary>
        private static bool IsIntegerTypeMismatch(TypeComparisonResult result)
        {
            return result == TypeComparisonResult.NeedsToBeInteger || result == TypeComparisonResult.IntegerPrecisionMismatch || result == TypeComparisonResult.IntegerPrecisionMismatch;
        }

        /// <summary>
        /// Emits an assignment. The target lies below the value on the stack and is popped raw, so
        /// its reference kind picks the path: variable, declared variable, element, slice, multiple
        /// targets or field. Every single-target path pushes a value back as the expression result,
        /// which a later Clear releases. The multi-target path pushes only what its nested
        /// assignments push.
        /// </summary>
        private void TranslateAssignment()
        {
            // The raw top entry is peeked before PopValue resolves it, because the AddRef decision
            // depends on the unresolved kind of the right-hand side.
            QValue top = evaluationStack.Peek();
            QValue rhs = evaluationStack.PopValue();
            KRef value = default(KRef);
            QValue lhs = evaluationStack.Pop<QValue>();
            VariableInfo varInfo;
            // A synthetic operator symbol used to position cast warnings, since the real symbol is
            // not passed in.
            Symbol assignSymbol = new Symbol(SymbolTypes.Operator, OperatorTypes.OP_ASSIGN);
            string varName;
            // When the right side is a single value, value holds it for every path below.
            if (rhs.value is KRef)
            {
                value = (KRef)rhs.value;
                // A ref-counted value read from a variable, a field or a matrix element gets an
                // extra reference before being stored. Fresh temporaries already own theirs.
                if (top.type == QValue.Types.QVT_VARIABLE_REF || top.type == QValue.Types.QVT_MEMBER_REF || top.type == QValue.Types.QVT_MATRIXEL_REF)
                {
                    if (IsRefCountable(value))
                        EmitAddref(value);
                }
            }
            else if (rhs.value is QMultiVarRef)
            {
                // Each item of a multi-value right side gets the same AddRef treatment. After the
                // loop, value is the last item; the multi-target path later overrides it.
                QMultiVarRef multiRef = (QMultiVarRef)rhs.value;
                foreach (QValue item in multiRef.refs)
                {
                    value = (KRef)item.value;
                    if (top.type == QValue.Types.QVT_VARIABLE_REF || top.type == QValue.Types.QVT_MEMBER_REF || top.type == QValue.Types.QVT_MATRIXEL_REF)
                    {
                        if (IsRefCountable(value))
                            EmitAddref(value);
                    }
                }
            }

            switch (lhs.type)
            {
                // Assignment to a bare name. An existing variable is overwritten, "_" evaluates
                // the value without binding it, and any other name defines a new local.
                case QValue.Types.QVT_VARIABLE_REF:
                    varName = (string)lhs.value;
                    if (localContext.TryGetValue(varName, out varInfo))
                    {
                        if (reservedNames.Contains(varName))
                            throw new KernelFunctionGeneratorException("Cannot assign to the reserved variable `{0}`, the variable is read-only inside kernel/device functions!", varName);
                        // The value is converted to the variable's existing type, so a variable
                        // keeps the type of its first definition.
                        value = AutomaticCast(value, varInfo.type, true);
                        if (IsRefCountable(varInfo.type))
                        {
                            // The @ref (borrowed) flag is cleared before the old value is released. The
                            // variable owns its value from now on.
                            varInfo.type.modifiers &= ~AccessModifiers.@ref;
                            // The previous value is released before the write, which drops the
                            // reference held for the value being overwritten.
                            EmitRelease(varInfo.type);
                        }
                        generator.EmitVariableWrite(varInfo.ref_id, value);
                        // The expression result is the variable itself, carrying its stored type
                        // rather than the right-hand side's type.
                        value = varInfo.type;
                        // After the write the variable is pushed as the expression value. If it is
                        // a user variable it gets another AddRef, for the stack copy that Clear
                        // will dispose later.
                        if (IsRefCountable(value) && generator.IsUserVariable(value))
                            EmitAddref(value);
                    }
                    else if (varName == "_")
                    {
                        // "_" binds nothing visible. The value goes into a hidden "$ph" variable,
                        // and that copy becomes the expression result.
                        value = CopyValue(value);
                    }
                    else
                    {
                        // The first assignment defines the variable with the right-hand side's
                        // type. Later assignments cast to that type.
                        value = generator.EmitVariableDef(varName, value.ref_id, IsRefCountable(value));
                        localContext.Add(varName, new VariableInfo(value, varName));
                    }
                    evaluationStack.PushValue(value);
                    break;
                // Assignment to a name that carries a declared type.
                case QValue.Types.QVT_CHECKED_VARIABLE_REF:
                    {
                        QCheckedVarRef checkedRef = (QCheckedVarRef)lhs.value;
                        varName = checkedRef.varName;
                        QTypeInfo declaredType = checkedRef.type;
                        if (localContext.TryGetValue(varName, out varInfo))
                        {
                            if (reservedNames.Contains(varName))
                                throw new KernelFunctionGeneratorException("Cannot assign to the reserved variable `{0}`, the variable is read-only inside kernel/device functions!", varName);
                            // For an existing name, the declared type is ignored and the
                            // variable's current type is the cast target.
                            value = AutomaticCast(value, varInfo.type, assignSymbol, true);
                            if (IsRefCountable(varInfo.type))
                                EmitRelease(varInfo.type);
                            generator.EmitVariableWrite(varInfo.type.ref_id, value);
                            if (IsRefCountable(value) && generator.IsUserVariable(value))
                                EmitAddref(value);
                        }
                        else
                        {
                            // A typed declaration casts to the declared type, not to the
                            // right-hand side's type.
                            value = AutomaticCast(value, ConvertType(declaredType), assignSymbol, true);
                            value = generator.EmitVariableDef(varName, value.ref_id, IsRefCountable(value));
                            // The indexer form would replace an entry of the same name, but this
                            // branch runs only when no entry exists.
                            localContext[varName] = new VariableInfo(value, varName);
                        }
                        evaluationStack.PushValue(value);
                        break;
                    }
                // Element write. It applies an integer mismatch cast, then the conversion to the
                // element type and the index conversion. It ends with either an in-place
                // Assignment operation or a plain write.
                case QValue.Types.QVT_MATRIXEL_REF:
                    {
                        KMatrixElemRef elemRef = (KMatrixElemRef)lhs.value;
                        QValue matrixValue = elemRef.matrix;
                        KRef matrix = (KRef)matrixValue.value;
                        QTypeInfo valueType = value.GetTypeInfo();
                        QTypeInfo matrixType = matrix.GetTypeInfo();
                        // The boundary mode is applied to the local copy of the matrix KRef, and
                        // that copy is passed to the write below.
                        if (elemRef.boundaryAccessMode != BoundaryAccessMode.NotSet)
                            matrix.modifiers = GetAccessModifiers(matrix.modifiers, elemRef.boundaryAccessMode);
                        // An integer precision or signedness mismatch on integer-element matrices
                        // is resolved with an explicit cast to the element type before the generic
                        // cast.
                        if (matrixType.typeParameters.Length > 0 && IsIntegerTypeMismatch(valueType.CompareToSpecification(matrixType.typeParameters[0])))
                        {
                            QTypeInfo elemType = matrixType.GetElementType();
                            if ((elemType.flags & QTypeInfo.Flags.Integer) > 0)
                                value = generator.EmitFunctionCall("cast", new KRef[] { value, new KRef(KTypeId.type_info) { type_info = elemType } })[0];
                        }
                        // The value is converted to the element type whether or not the explicit
                        // cast above ran.
                        value = AutomaticCast(value, matrixType.GetElementType(), assignSymbol, true);
                        if ((matrix.modifiers & (AccessModifiers.hwtex_nearest | AccessModifiers.hwtex_linear | AccessModifiers.hwtex_const | AccessModifiers.hwtex_const)) == 0)
                            AutomaticCastToInt(elemRef.indices, elemRef.symbol, true);
                        // Under the concurrent memory model, ref-counted elements are stored with
                        // an in-place Assignment operation instead of a plain write, so the swap
                        // is done in a single emitted operation.
                        if (generator.MemoryModel == KernelMemoryModels.Concurrent && IsRefCountable(value))
                        {
                            // On this path the in-place result, not the value, is pushed, with the
                            // matrix's own QValue type.
                            KRef result = generator.EmitMatrixElementInplaceOperation((KRef)matrixValue.value, elemRef.indices, value.ref_id, KRefId.Undefined, OperatorTypes.OP_ASSIGN);
                            result.symbol = assignSymbol;
                            evaluationStack.PushValue(new QValue(matrixValue.type, result));
                            Dispose(value);
                            foreach (KRef index in elemRef.indices)
                                Dispose(index);
                            break;
                        }
                        // The plain path pushes the assigned value itself as the expression
                        // result.
                        generator.EmitMatrixElementWrite(matrix, elemRef.indices, value.ref_id);
                        evaluationStack.PushValue(value);
                        foreach (KRef index in elemRef.indices)
                            Dispose(index);
                        break;
                    }
                // Slice write. It works like an element write, but the value is cast to a vector
                // whose length comes from the value itself or from the slice's single vector
                // index.
                case QValue.Types.QVT_MATRIXSLICE_REF:
                    {
                        KMatrixSliceRef sliceRef = (KMatrixSliceRef)lhs.value;
                        QValue matrixValue = sliceRef.matrix;
                        KRef matrix = (KRef)matrixValue.value;
                        if (sliceRef.boundaryAccessMode != BoundaryAccessMode.NotSet)
                            matrix.modifiers = GetAccessModifiers(matrix.modifiers, sliceRef.boundaryAccessMode);
                        QTypeInfo valueType = value.GetTypeInfo();
                        QTypeInfo matrixType = matrix.GetTypeInfo();
                        if (matrixType.typeParameters.Length > 0 && IsIntegerTypeMismatch(valueType.CompareToSpecification(matrixType.typeParameters[0])))
                        {
                            QTypeInfo elemType = matrixType.GetElementType();
                            if ((elemType.flags & QTypeInfo.Flags.Integer) > 0)
                                value = generator.EmitFunctionCall("cast", new KRef[] { value, new KRef(KTypeId.type_info) { type_info = elemType } })[0];
                        }
                        if ((matrix.modifiers & (AccessModifiers.hwtex_nearest | AccessModifiers.hwtex_linear | AccessModifiers.hwtex_const | AccessModifiers.hwtex_const)) == 0)
                            AutomaticCastToInt(sliceRef.indices, sliceRef.symbol, true);
                        KRef targetType;
                        // A fixed-length value is cast to a vector of that length of the matrix's
                        // element type.
                        if (valueType.typeLength.HasValue)
                        {
                            // A fixed-length value of length n becomes an inline vector of n
                            // elements of the matrix element type.
                            targetType = ((KRef)matrixValue.value).get_elem_vec_type(valueType.typeLength.Value);
                            value = AutomaticCast(value, targetType, assignSymbol, true);
                        }
                        else
                        {
                            int sliceLength = -1;
                            // Only one index in a multi-dimensional slice may be a vector; its
                            // length decides the target vector length. For example, A[2, 0..3]
                            // gives length 4.
                            if (sliceRef.indices.Length > 1)
                            {
                                foreach (KRef index in sliceRef.indices)
                                {
                                    if (index.type == KTypeId.vecX || index.type == KTypeId.ivecX)
                                    {
                                        if (sliceLength >= 0)
                                            throw new KernelFunctionGeneratorException("Assignment to a multi-dimensional matrix slice is not supported at this stage.");
                                        sliceLength = index.length;
                                    }
                                }
                            }
                            // If no vector index is found, the target is the plain element type. A
                            // single-index slice skips the search, so it also ends up here.
                            if (sliceLength < 0)
                                targetType = ((KRef)matrixValue.value).get_elem_type();
                            else
                                targetType = ((KRef)matrixValue.value).get_elem_vec_type(sliceLength);
                            value = AutomaticCast(value, targetType, assignSymbol, true);
                        }
                        generator.EmitMatrixSliceWrite(matrix, sliceRef.indices, value, sliceRef.aligned);
                        // For a ref-counted temporary, this AddRef and the Dispose at the end of
                        // this case use the same test. They cancel out, and the value keeps the
                        // reference it was pushed with.
                        if (IsRefCountable(value) && generator.GetRefInfo(value).originalVarName == null)
                            EmitAddref(value);
                        evaluationStack.PushValue(value);
                        foreach (KRef index in sliceRef.indices)
                            Dispose(index);
                        Dispose(value);
                        break;
                    }
                // Multi-assignment. The right side is either one vector whose elements are spread
                // over the targets, or a group of values whose count matches the targets. All
                // sources are copied into hidden variables before any target is written.
                case QValue.Types.QVT_MULTIVAR_REF:
                    {
                        QMultiVarRef targets = (QMultiVarRef)lhs.value;
                        bool countMismatch;
                        if (rhs.type == QValue.Types.QVT_MATRIX || rhs.type == QValue.Types.QVT_KREF)
                        {
                            // The count is checked before the copy but only thrown on after the
                            // right-side kind has been accepted.
                            countMismatch = !value.is_vec_of_length(targets.refs.Length);
                            // The right-hand side is copied into a hidden variable first, so that
                            // reading elements from it is not affected by the targets being
                            // written.
                            value = CopyValue((KRef)rhs.value);
                            rhs = value;
                        }
                        else if (rhs.type == QValue.Types.QVT_MULTIVAR_REF)
                        {
                            value = default(KRef);
                            QValue[] sources = ((QMultiVarRef)rhs.value).refs;
                            countMismatch = sources.Length != targets.refs.Length;
                            // Each source is copied before any target is written, so a swap such
                            // as [a,b]=[b,a] reads the old values.
                            for (int i = 0; i < sources.Length; i++)
                                sources[i] = CopyValue((KRef)sources[i].value);
                        }
                        else
                        {
                            throw new KernelFunctionGeneratorException("Invalid right hand side for multi-assignment!");
                        }
                        if (countMismatch)
                            throw new KernelFunctionGeneratorException("Invalid number of variables for multi-assignment!");
                        // Targets are processed from left to right.
                        for (int i = 0; i < targets.refs.Length; i++)
                        {
                            QValue target = targets.refs[i];
                            KRef item;
                            if (target.type == QValue.Types.QVT_VARIABLE_REF || target.type == QValue.Types.QVT_CHECKED_VARIABLE_REF)
                            {
                                if (target.type == QValue.Types.QVT_VARIABLE_REF)
                                    varName = (string)target.value;
                                else
                                    varName = ((QCheckedVarRef)target.value).varName;
                                if (rhs.type == QValue.Types.QVT_MATRIX || rhs.type == QValue.Types.QVT_KREF)
                                {
                                    // Element i of the copied vector goes to target i, so in
                                    // [a,b]=v, a receives v[0] and b receives v[1].
                                    KRef index = generator.EmitConstant(i);
                                    item = generator.EmitMatrixElementRead(value, new KRef[] { index });
                                    Dispose(index);
                                }
                                else
                                {
                                    // For a group, item i pairs with target i.
                                    item = (KRef)((QMultiVarRef)rhs.value).refs[i].value;
                                }
                                if (localContext.TryGetValue(varName, out varInfo))
                                {
                                    // Multi-assignment does not retype an existing variable: the
                                    // item must already have the variable's type.
                                    if (!varInfo.type.SameType(item))
                                        throw new KernelFunctionGeneratorException("Cannot redefine the type of variable `{0}` (first: `{2}`, now `{1}`)!", varName, item.ToString(), varInfo.type.ToString());
                                    item = AutomaticCast(item, varInfo.type, assignSymbol, true);
                                    // The variable's previous value is released before it is
                                    // overwritten.
                                    if (IsRefCountable(varInfo.type))
                                        EmitRelease(varInfo.type);
                                    generator.EmitVariableWrite(varInfo.ref_id, item);
                                    Dispose(item);
                                }
                                else if (varName == "_")
                                {
                                    CopyValue(item);
                                }
                                else
                                {
                                    // A new name is defined with the item's own type.
                                    item = generator.EmitVariableDef(varName, item.ref_id, IsRefCountable(item));
                                    localContext[varName] = new VariableInfo(item, varName);
                                }
                            }
                            else if (target.type == QValue.Types.QVT_MEMBER_REF || target.type == QValue.Types.QVT_MATRIXEL_REF || target.type == QValue.Types.QVT_MATRIXSLICE_REF)
                            {
                                if (rhs.type == QValue.Types.QVT_MATRIX || rhs.type == QValue.Types.QVT_KREF)
                                {
                                    KRef index = generator.EmitConstant(i);
                                    item = generator.EmitMatrixElementRead(value, new KRef[] { index });
                                    Dispose(index);
                                }
                                else
                                {
                                    item = (KRef)((QMultiVarRef)rhs.value).refs[i].value;
                                }
                                // Non-variable targets re-enter the single assignment path by
                                // pushing target and value again.
                                evaluationStack.Push(target);
                                evaluationStack.Push((QValue)item);
                                TranslateAssignment();
                            }
                            else
                            {
                                throw new KernelFunctionGeneratorException("Multi-assignment is not allowed in this context!");
                            }
                        }
                        break;
                    }
                // Field write. The value is cast to the field type and then written with a plain
                // struct write, or with special handling for ref-counted values under the
                // concurrent model.
                case QValue.Types.QVT_MEMBER_REF:
                    {
                        KMemberRef memberRef = (KMemberRef)lhs.value;
                        value = AutomaticCast(value, memberRef.field.type, memberRef.symbol, true);
                        KRef result;
                        if (generator.MemoryModel == KernelMemoryModels.Concurrent && IsRefCountable(value))
                        {
                            // Pointer objects under the concurrent model use an in-place field
                            // assignment. Value structs get an AddRef and a plain write instead.
                            if (memberRef.obj.is_pointerref())
                            {
                                result = generator.EmitStructFieldInplaceOperation(memberRef.obj, memberRef.field, value, new KRef { ref_id = KRefId.Undefined }, OperatorTypes.OP_ASSIGN);
                                evaluationStack.PushValue(new QValue(memberRef.field.type.typeSpec, result));
                                Dispose(value);
                                break;
                            }
                            // A field of a value struct under the concurrent model takes an extra
                            // reference before the plain write. For a temporary, the Dispose below
                            // cancels it.
                            EmitAddref(value);
                        }
                        result = generator.EmitStructFieldWrite(memberRef.obj, memberRef.field, value);
                        // The pushed result is the struct write's return value, typed as the
                        // field.
                        evaluationStack.PushValue(new QValue(memberRef.field.type.typeSpec, result));
                        Dispose(value);
                        break;
                    }
                default:
                    throw new KernelFunctionGeneratorException("Invalid use of the assignment operator!");
            }
        }

        /// <summary>
        /// Used for "_" targets and to snapshot multi-assignment sources. It returns the new hidden
        /// variable's KRef.
        /// </summary>
        private KRef CopyValue(KRef value)
        {
            // Names start with "$", which keeps them separate from user identifiers. The counter
            // is never reset, so names stay unique across functions.
            string name = GenerateUniqueVariableName();
            return generator.EmitVariableDef(name, value.ref_id, IsRefCountable(value));
        }

        private void EmitAddref(KRef value)
        {
            // nullptr has no reference count, so AddRef and Release are skipped for it.
            if (!IsNullPtr(value))
                generator.EmitAddref(value);
        }

        /// <summary>
        /// Release counterpart of EmitAddref, with the same nullptr exception.
        /// </summary>
        private void EmitRelease(KRef value)
        {
            if (!IsNullPtr(value))
                generator.EmitRelease(value);
        }

        /// <summary>
        /// A value counts as nullptr when its object definition is the class named nullptr. A value
        /// with no object definition never does.
        /// </summary>
        private static bool IsNullPtr(KRef value)
        {
            return value.typed_object_def != null && IsNullPtrType(value.typed_object_def);
        }

        private string GenerateUniqueVariableName()
        {
            // The counter is incremented before use, so the first name is "$ph1", then "$ph2", and
            // so on.
            return string.Format("$ph{0}", ++varCounter);
        }

        private static bool IsRefCountable(KRef value)
        {
            // Inline and scalar kinds are never ref-counted. Heap vectors, matrices, cubes and
            // function pointers always are. Other kinds are decided by the type system.
            switch (value.type)
            {
                case KTypeId.vecX:
                case KTypeId.ivecX:
                case KTypeId.scalar:
                case KTypeId.iscalar:
                case KTypeId.cvecX:
                case KTypeId.cscalar:
                case KTypeId.@string:
                case KTypeId.type_info:
                    return false;
                case KTypeId.vec:
                case KTypeId.mat:
                case KTypeId.cube:
                case KTypeId.cvec:
                case KTypeId.cmat:
                case KTypeId.ccube:
                case KTypeId.lambda_expression:
                    return true;
                default:
                    return Utils_II.IsRefCountable(value.type_info, ImplementationLayer.Backend);
            }
        }

        /// <summary>
        /// Converts value to newType only when the two differ in a way the back-end must handle;
        /// otherwise value is returned unchanged. Conversions that change storage class go through
        /// the runtime cast call. Every other conversion emits one cast, releases the original and
        /// reports a hint through WarnForCast. Some paths call this method again to finish a
        /// conversion in two steps.
        /// </summary>
        private KRef AutomaticCast(KRef value, KRef newType, Symbol targetSymbol, bool showWarning = true)
        {
            bool performCast = false;
            // Warnings go through this delegate. A null delegate turns them off for every path
            // below.
            Action<Symbol, WarningTypes, string> showConversionWarning = !showWarning ? (Action<Symbol, WarningTypes, string>)null : new Action<Symbol, WarningTypes, string>((Symbol symbol, WarningTypes type, string msg) => { if (compiler.Settings.IsWarningEnabled(type)) compiler.ShowPerformanceHint((LineNumberRange)lineNumber, symbol, PerformanceHints.AutomaticCast, msg, value.ToString(), newType.ToString()); });
            // For typed objects only the pointer flag counts. No other difference between their
            // types triggers a cast here.
            if (value.type == KTypeId.typed_object)
            {
                // A typed object is cast only when it changes between value and pointer form.
                if (value.is_pointerref() != newType.is_pointerref())
                    performCast = true;
            }
            else
            {
                if (value.type == KTypeId.scalar && newType.type == KTypeId.vecX || value.type == KTypeId.cscalar && newType.type == KTypeId.cvecX)
                {
                    // A scalar is broadcast into an inline vector by repeating it length times.
                    // For example, 2 to a VecN of length 3 gives [2,2,2].
                    KRef[] args = new KRef[newType.length];
                    args[0] = value;
                    for (int i = 0; i < newType.length - 1; i++)
                        args[i + 1] = value;
                    // The constructed VecN goes through AutomaticCast again, so any remaining
                    // precision difference to newType is still cast.
                    return AutomaticCast(generator.EmitMatrixConstructor(args), newType, targetSymbol, showWarning);
                }
                else if (value.type == KTypeId.iscalar && newType.type == KTypeId.vecX)
                {
                    // An integer is first turned into a scalar, then broadcast through the branch
                    // above.
                    KRef val = KernelFunctionGenerator.EmitCast(generator, value.ref_id, new KRef(KTypeId.scalar));
                    Dispose(value);
                    return AutomaticCast(val, newType, targetSymbol, showWarning);
                }
                else if (value.type == KTypeId.vecX && newType.type == KTypeId.vec)
                {
                    // A float VecN becomes a heap Vec through the runtime cast, and no hint is
                    // shown on this path.
                    return AutoCastHelper(value, newType.GetTypeInfo());
                }
                else if (value.type == KTypeId.ivecX && newType.type == KTypeId.vec)
                {
                    // This path always warns (when warnings are on), because the target needs
                    // dynamic memory.
                    if (showConversionWarning != null)
                        showConversionWarning(targetSymbol, WarningTypes.AutoConversionIntToScalar, "Performed automatic conversion from `{0}` to `{1}` (requiring dynamic memory). Check if the conversion is intended.");
                    // When the target is an integer matrix type, the integer elements are kept and
                    // the float step is skipped.
                    if (!newType.GetTypeInfo().IsIntegerMatrixType)
                    {
                        // An integer inline vector going to a float heap vector is first turned
                        // into a float inline vector of the same length.
                        value = AutoCastHelper(value, new KRef(KTypeId.vecX, 0, value.length), targetSymbol, false);
                    }

                    return AutoCastHelper(value, newType.GetTypeInfo());
                }
                else if (value.type == KTypeId.cvecX && newType.type == KTypeId.cvec)
                {
                    if (showConversionWarning != null)
                        showConversionWarning(targetSymbol, WarningTypes.AutoConversionVecXToVec, "Performed automatic conversion from `{0}` to `{1}` (requiring dynamic memory). Check if the conversion is intended.");
                    return AutoCastHelper(value, newType.GetTypeInfo());
                }
                else if (value.is_real() && value.is_vector_or_matrix() && newType.type == KTypeId.vecX || value.is_complex() && value.is_vector_or_matrix() && newType.type == KTypeId.cvecX)
                {
                    // A heap vector or matrix converted to an inline vector of the same real or
                    // complex kind also goes through the runtime cast.
                    return AutoCastHelper(value, newType.GetTypeInfo());
                }
                else if (value.is_float() != newType.is_float())
                {
                    // From here on, a single cast instruction is enough. Changes between float and
                    // integer, real and complex, integer width, dimension count and precision are
                    // tested in that order, and the first match sets performCast.
                    performCast = true;
                }
                else if (value.is_complex() != newType.is_complex())
                {
                    performCast = true;
                }
                else if (value.type == KTypeId.iscalar && newType.type == KTypeId.iscalar && ((value.precision ^ newType.precision) & QTypeInfo.Flags.Integer_PrecisionMask) != 0)
                {
                    performCast = true;
                }
                else if (value.is_vector_or_matrix() && newType.is_vector_or_matrix() && newType.num_dims != value.num_dims)
                {
                    performCast = true;
                }
                else if (value.type == newType.type && ((value.precision ^ newType.precision) & ~QTypeInfo.Flags.Integer) != 0)
                {
                    // Same kind with different precision bits, ignoring the Integer flag, such as
                    // two VecN values with different float precision.
                    performCast = true;
                }
            }

            if (performCast)
            {
                CastTypes conversionType;
                KRef val = generator.EmitCast(value.ref_id, newType, out conversionType);
                Dispose(value);
                // WarnForCast does nothing when showConversionWarning is null.
                WarnForCast(targetSymbol, conversionType, showConversionWarning);
                return val;
            }

            return value;
        }

        /// <summary>
        /// Overload without a target symbol, so its hints carry no symbol.
        /// </summary>
        private KRef AutomaticCast(KRef value, KRef newType, bool showWarning = true)
        {
            return AutomaticCast(value, newType, null, showWarning);
        }

        /// <summary>
        /// Maps the cast kind chosen by the back-end to a warning type and message. Other cast
        /// kinds, and a null action, report nothing.
        /// </summary>
        private static void WarnForCast(Symbol targetSymbol, CastTypes castType, Action<Symbol, WarningTypes, string> showWarningAction)
        {
            if (showWarningAction != null)
            {
                switch (castType)
                {
                    case CastTypes.ScalarToIntConversion:
                        showWarningAction(targetSymbol, WarningTypes.AutoConversionScalarToInt, "Performed automatic conversion from `{0}` to `{1}`. Check if the conversion is intended.");
                        break;
                    case CastTypes.IntToScalarConversion:
                        showWarningAction(targetSymbol, WarningTypes.AutoConversionIntToScalar, "Performed automatic conversion from `{0}` to `{1}`. Check if the conversion is intended.");
                        break;
                    case CastTypes.DynamicMemory:
                        showWarningAction(targetSymbol, WarningTypes.AutoConversionVecXToVec, "Performed automatic conversion from `{0}` to `{1}` (requiring dynamic memory). Check if the conversion is intended.");
                        break;
                }
            }
        }

        /// <summary>
        /// The QTypeInfo overloads convert the type first, which can emit class or function pointer
        /// definitions as a side effect.
        /// </summary>
        private KRef AutomaticCast(KRef value, QTypeInfo newType, Symbol targetSymbol, bool showWarning = true)
        {
            return AutomaticCast(value, ConvertType(newType), targetSymbol, showWarning);
        }

        private KRef AutomaticCast(KRef value, QTypeInfo newType, bool showWarning = true)
        {
            return AutomaticCast(value, ConvertType(newType), null, showWarning);
        }

        /// <summary>
        /// Converts every non-integer index in place, so callers that later emit reads or release
        /// the indices use the converted values. Each index's own symbol is preferred as the hint
        /// position.
        /// </summary>
        private void AutomaticCastToInt(KRef[] arg, Symbol targetSymbol, bool showWarning = true)
        {
            for (int i = 0; i < arg.Length; i++)
            {
                if (!arg[i].is_integer())
                    arg[i] = AutomaticCast(arg[i], arg[i].as_integer(), arg[i].symbol ?? targetSymbol, showWarning);
            }
        }

        /// <summary>
        /// Emits a compound assignment, exchange or compare-exchange as one in-place operation on
        /// the target, then pushes that operation's result.
        /// </summary>
        private void TranslateAtomicOperation(OperatorTypes op, Symbol currentSymbol)
        {
            KRef value = (KRef)evaluationStack.PopValue().value;
            // CompareAndSwap has a compare value below the new value on the stack. Other operators
            // use an undefined placeholder.
            KRef compareValue = op == OperatorTypes.OP_COMPAREEXCHANGE ? (KRef)evaluationStack.PopValue().value : new KRef { ref_id = KRefId.Undefined };
            // The target is popped raw, so its reference kind picks the branch below.
            QValue target = evaluationStack.Pop<QValue>();
            switch (target.type)
            {
                case QValue.Types.QVT_VARIABLE_REF:
                    {
                        string varName = (string)target.value;
                        VariableInfo varInfo;
                        if (localContext.TryGetValue(varName, out varInfo))
                        {
                            // For elementwise or matrix multiply and divide on non-scalar
                            // variables, back-ends that support it take the operand uncast.
                            bool skipCast = (op == OperatorTypes.OP_DIVIDE_ASSIGN || op == OperatorTypes.OP_PW_MULTIPLY_ASSIGN || op == OperatorTypes.OP_MULTIPLY_ASSIGN) && !varInfo.type.is_scalar() && GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsAutoCastAtomicOp);
                            if (!skipCast)
                                value = AutomaticCast(value, varInfo.type, true);
                            KRef oldValue = value;
                            // The variable is updated in place, and the previous stack value is
                            // released afterwards.
                            value = generator.EmitVariableInplaceOperation(varInfo.ref_id, value, compareValue, op);
                            value.symbol = currentSymbol;
                            Dispose(oldValue);
                        }
                        else
                        {
                            // Unlike plain assignment, a compound assignment cannot define a new
                            // variable.
                            throw new KernelFunctionGeneratorException("Variable `{0}` not defined!", varName);
                        }
                        evaluationStack.PushValue(value);
                        break;
                    }
                case QValue.Types.QVT_MATRIXEL_REF:
                    {
                        KMatrixElemRef elemRef = (KMatrixElemRef)target.value;
                        QValue matrixValue = elemRef.matrix;
                        // Here the element indices are converted to int with no exception for
                        // texture modifiers.
                        AutomaticCastToInt(elemRef.indices, elemRef.symbol, true);
                        QTypeInfo matrixType = ((KRef)matrixValue.value).GetTypeInfo();
                        // The operand is converted to the matrix element type before the in-place
                        // operation.
                        value = AutomaticCast(value, ConvertType(matrixType.GetElementType()), elemRef.symbol, true);
                        value = generator.EmitMatrixElementInplaceOperation((KRef)matrixValue.value, elemRef.indices, value.ref_id, compareValue.ref_id, op);
                        value.symbol = currentSymbol;
                        evaluationStack.PushValue(value);
                        foreach (KRef index in elemRef.indices)
                            Dispose(index);
                        break;
                    }
                case QValue.Types.QVT_MATRIXSLICE_REF:
                    {
                        KMatrixSliceRef sliceRef = (KMatrixSliceRef)target.value;
                        QValue matrixValue = sliceRef.matrix;
                        AutomaticCastToInt(sliceRef.indices, sliceRef.symbol, true);
                        QTypeInfo matrixType = ((KRef)matrixValue.value).GetTypeInfo();
                        KRef elemType = ConvertType(matrixType.GetElementType());
                        // A scalar operand is cast to the element type. A vector operand is cast
                        // to an element vector of its own length.
                        if (value.is_scalar())
                            value = AutomaticCast(value, elemType, sliceRef.symbol, true);
                        else
                            value = AutomaticCast(value, elemType.get_elem_vec_type(value.length), sliceRef.symbol, true);
                        value = generator.EmitMatrixSliceInplaceOperation((KRef)matrixValue.value, sliceRef.indices, value, compareValue, op, sliceRef.aligned);
                        value.symbol = currentSymbol;
                        evaluationStack.PushValue(value);
                        foreach (KRef index in sliceRef.indices)
                            Dispose(index);
                        break;
                    }
                case QValue.Types.QVT_MEMBER_REF:
                    {
                        KMemberRef memberRef = (KMemberRef)target.value;
                        // Field operands are cast to the field type. The field is not read first;
                        // the back-end's in-place operation handles the old value.
                        value = AutomaticCast(value, ConvertType(memberRef.field.type), memberRef.symbol, true);
                        value = generator.EmitStructFieldInplaceOperation(memberRef.obj, memberRef.field, value, compareValue, op);
                        value.symbol = currentSymbol;
                        evaluationStack.PushValue(value);
                        break;
                    }
                default:
                    throw new KernelFunctionGeneratorException("Invalid use of the assignment operator!");
            }
        }

        /// <summary>
        /// Handles name[...] on a named variable. Nothing is read here. It pushes an element or
        /// slice reference, or, for a type name or function pointer, performs a generic
        /// instantiation instead.
        /// </summary>
        private void TranslateArrayIndexer(Symbol s)
        {
            string name = (string)s.value;
            int num_args = s.num_args;
            evaluationStack.ExpandVariadicValues(ref num_args);
            KRef[] indices = new KRef[num_args];
            bool allScalar = true;
            for (int i = num_args - 1; i >= 0; i--)
            {
                // The indices are resolved values. Any non-scalar index, such as a range or a
                // vector, turns the access into a slice.
                indices[i] = (KRef)evaluationStack.PopValue().value;
                if (!indices[i].is_scalar())
                    allScalar = false;
            }
            VariableInfo varInfo;
            if (!localContext.TryGetValue(name, out varInfo))
                throw new KernelFunctionGeneratorException("Undefined variable: `{0}`!", name);
            // Indexing a type name, such as T[int], instantiates a generic type. Indexing a
            // function pointer instantiates a generic function.
            if (varInfo.type.type == KTypeId.type_info)
            {
                TranslateGenericTypeInstantiation(varInfo.type, name, indices);
                return;
            }
            if (varInfo.type.type == KTypeId.lambda_expression)
            {
                TranslateGenericFunctionInstantiation(varInfo.type, name, indices);
                return;
            }
            CheckIndices(indices, varInfo.type);
            // If every index is a scalar, this is an element reference. Any vector index makes it
            // a slice.
            if (allScalar)
                evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_MATRIXEL_REF, value = new KMatrixElemRef(varInfo.type, indices, BoundaryAccessMode.NotSet, s) });
            else
                evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_MATRIXSLICE_REF, value = new KMatrixSliceRef(varInfo.type, indices, BoundaryAccessMode.NotSet, true, s) });
        }

        private void CheckIndices(KRef[] indices, KRef matrix)
        {
            // A single index of length 0 into a multi-dimensional matrix is cast to a vector with
            // one entry per dimension. For example, a 3-D matrix gives a length-3 index vector.
            if (matrix.num_dims > 1 && indices.Length == 1 && indices[0].length == 0)
            {
                KRef index = indices[0];
                indices[0] = AutomaticCast(index, index.get_elem_vec_type(matrix.num_dims), true);
            }
        }

        /// <summary>
        /// Builds the type value for T[args]. Classes are instantiated through typeCache; other
        /// types are copied and given the arguments directly. The result is pushed as a type value,
        /// and nothing is emitted.
        /// </summary>
        private void TranslateGenericTypeInstantiation(KRef genericType, string type_name, IEnumerable<KRef> args)
        {
            QTypeInfo[] typeParameters = args.Select(arg => arg.type_info).ToArray();
            QTypeInfo type;
            if (genericType.type_info.typedObjectDef != null)
            {
                type = typeCache.GetInstantiatedType(genericType.type_info, false, typeParameters);
            }
            else
            {
                type = genericType.type_info.Copy();
                type.typeParameters = typeParameters;
            }
            evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_TYPEINFO, value = new KRef(KTypeId.type_info) { type_info = type } });
        }

        /// <summary>
        /// Indexing a generic function pointer with types, such as f[int], gives the same
        /// function pointer with its type parameters replaced by the type arguments.
        /// </summary>
        private void TranslateGenericFunctionInstantiation(KRef genericFunction, string function_name, IEnumerable<KRef> args)
        {
            QTypeInfo[] typeArguments = args.Select(arg => arg.type_info).ToArray();
            FunctionTypeInfo fti = genericFunction.type_info as FunctionTypeInfo;
            if (fti == null || fti.typeParameters.Length != typeArguments.Length)
                throw new KernelFunctionGeneratorException("Function `{0}` is not a generic function with {1} type parameter(s)!", function_name, typeArguments.Length);
            // result is a copy of the function pointer struct. It keeps the same value and handle,
            // and only its signature is replaced by the preprocessed instantiation.
            KRef result = genericFunction;
            result.type_info = PreprocessFunctionPtrDef((FunctionTypeInfo)fti.Instantiate(null, typeCache, typeArguments));
            // The instantiated signature is defined in the back-end before the value can be used.
            generator.EmitFunctionPointerDef((FunctionTypeInfo)result.type_info, null);
            evaluationStack.PushValue(new QValue(QValue.Types.QVT_LAMBDAEXPRESSION, result));
        }

        /// <summary>
        /// The kernel type of a function argument. An argument whose type still depends on
        /// unresolved type parameters cannot be compiled. Returns true when the kernel type carries
        /// another type description than the declared one (function pointer types are
        /// preprocessed), so the caller can store it in the descriptor.
        /// </summary>
        private bool ParseArgumentType(FunctionTypes functionType, ArgumentDecl arg, out KRef argRef, bool isInput)
        {
            if (arg.type == null || arg.type.IsDynamic)
                throw new KernelFunctionGeneratorException("{0}: {1} argument `{2}`: type is not specified (or cannot be obtained through inference)!",
                    functionType, isInput ? "input" : "output", arg.name);
            argRef = ConvertType(arg.type);
            return !ReferenceEquals(argRef.GetTypeInfo(), arg.type);
        }

        /// <summary>
        /// Works like TranslateArrayIndexer, but the indexed value is popped from below the indices
        /// and resolved first. Any expression, such as a field read or a call result, can therefore
        /// be indexed.
        /// </summary>
        private void TranslateArray2ndLevelIndexer(int num_args, Symbol s, BoundaryAccessMode accessMode = BoundaryAccessMode.NotSet, bool aligned = true)
        {
            evaluationStack.ExpandVariadicValues(ref num_args);
            KRef[] indices = new KRef[num_args];
            bool allScalar = true;
            for (int i = num_args - 1; i >= 0; i--)
            {
                indices[i] = (KRef)evaluationStack.PopValue().value;
                if (!indices[i].is_scalar())
                    allScalar = false;
            }
            QValue matrix = evaluationStack.PopValue();
            // CheckIndices may replace indices[0] with a converted vector before the reference is
            // built.
            CheckIndices(indices, (KRef)matrix.value);
            if (allScalar)
                evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_MATRIXEL_REF, value = new KMatrixElemRef(matrix, indices, accessMode, s) });
            else
                evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_MATRIXSLICE_REF, value = new KMatrixSliceRef(matrix, indices, accessMode, aligned, s) });
        }

        /// <summary>
        /// Pops num_args raw references and accepts only l-value kinds, so values and literals are
        /// rejected. The group is pushed as one QMultiVarRef.
        /// </summary>
        private void TranslateReferencer(int num_args)
        {
            QValue[] refs = new QValue[num_args];
            for (int i = num_args - 1; i >= 0; i--)
            {
                refs[i] = evaluationStack.Pop<QValue>();
                if (refs[i].type != QValue.Types.QVT_VARIABLE_REF && refs[i].type != QValue.Types.QVT_MATRIXEL_REF && refs[i].type != QValue.Types.QVT_MATRIXSLICE_REF && refs[i].type != QValue.Types.QVT_CHECKED_VARIABLE_REF && refs[i].type != QValue.Types.QVT_MEMBER_REF)
                    throw new KernelFunctionGeneratorException("LValue expected for assignment!");
            }
            evaluationStack.PushValue((QValue)new QMultiVarRef(refs));
        }

        /// <summary>
        /// Pushes a field reference for obj.name. With arguments, as in obj.name[i], it first
        /// builds the field reference alone and then indexes it through the second-level indexer.
        /// Members of enum globals give constants instead of field references.
        /// </summary>
        private void TranslateMemberReference(Symbol s)
        {
            string memberName = (string)s.value;
            int num_args = s.num_args;
            evaluationStack.ExpandVariadicValues(ref num_args);
            if (num_args > 0)
            {
                QValue[] indices = new QValue[num_args];
                for (int i = num_args - 1; i >= 0; i--)
                    indices[i] = evaluationStack.Pop<QValue>();
                // The recursive call with zero arguments pops the object pushed before the indices
                // and pushes the field reference. The indices are then pushed back on top of it.
                TranslateMemberReference(new Symbol(SymbolTypes.MemberReference, memberName, 0));
                for (int i = 0; i < num_args; i++)
                    evaluationStack.Push(indices[i]);
                TranslateArray2ndLevelIndexer(num_args, null, BoundaryAccessMode.NotSet, true);
                return;
            }
            // Popped raw so that an enum global's name can be recognised before it is resolved as
            // a variable.
            QValue objValue = evaluationStack.Pop<QValue>();
            Compiler.VariableInfo globalVar;
            // Member access on an enum global gives its constant value directly, with no object
            // read.
            if (objValue.type == QValue.Types.QVT_VARIABLE_REF && compiler.LocateVariable((string)objValue.value, out globalVar) && globalVar.TypeInfo is EnumTypeInfo)
            {
                evaluationStack.Push((QValue)generator.EmitConstant(((EnumTypeInfo)globalVar.TypeInfo).GetValue(memberName)));
                return;
            }
            // Resolving the object here emits a read if the object is itself a field or an
            // element.
            KRef obj = (KRef)evaluationStack.Translate(objValue).value;
            if (obj.type != KTypeId.typed_object && obj.type != KTypeId.@object)
                throw new InvalidOperationException(string.Format("Object is of type `{0}` and does not have members!", obj.ToString()));
            TypedFieldInfo field;
            if (!obj.typed_object_def.fields.TryGetValue(memberName, out field))
                throw new KernelFunctionGeneratorException("struct `{0}` has no field with name `{1}`!", obj.typed_object_def.name, memberName);
            evaluationStack.Push(new QValue(QValue.Types.QVT_MEMBER_REF, new KMemberRef(obj, field, s)));
        }

        /// <summary>
        /// Calls obj.name(args). Untyped objects call a back-end method directly. Typed objects
        /// read the field and call it as a function pointer.
        /// </summary>
        private void TranslateMemberFunction(Symbol s)
        {
            string memberName = (string)s.value;
            int num_args = s.num_args;
            evaluationStack.ExpandVariadicValues(ref num_args);
            QValue[] args = new QValue[num_args];
            for (int i = num_args - 1; i >= 0; i--)
                args[i] = evaluationStack.Pop<QValue>();
            QValue objValue = evaluationStack.Pop<QValue>();
            KRef obj = (KRef)evaluationStack.Translate(objValue).value;
            if (obj.type == KTypeId.@object)
            {
                TypedMethodInfo method;
                if (!obj.typed_object_def.methods.TryGetValue(memberName, out method))
                    throw new KernelFunctionGeneratorException("struct `{0}` has no member with name `{1}`!", obj.typed_object_def.name, memberName);
                // The arguments are resolved only here, one at a time, as the method call is
                // emitted.
                PushReturnValues(generator.EmitMemberFunction(obj, method, CoreUtils.Map<QValue, KRef>(args, arg => (KRef)evaluationStack.Translate(arg).value)));
            }
            else
            {
                // For typed objects, a member call is a field holding a function pointer, which is
                // then called.
                evaluationStack.Push(objValue);
                TranslateMemberReference(new Symbol(SymbolTypes.MemberReference, memberName, 0));
                for (int i = 0; i < num_args; i++)
                    evaluationStack.Push(args[i]);
                TranslateFunction2ndLevelCall(s);
            }
        }

        /// <summary>
        /// Translates name(args). The name may be a class (constructor with named arguments), a
        /// matrix or type constructor, a registered built-in, a local function pointer or a global
        /// function.
        /// </summary>
        private void TranslateFunctionCall(Symbol symbol)
        {
            string name = (string)symbol.value;
            int num_args = symbol.num_args;
            evaluationStack.ExpandVariadicValues(ref num_args);
            KRef[] vals = new KRef[num_args];
            bool found;
            // Only the returned type spec decides the branch below; the found flag is not used.
            QTypeInfo type = typeResolver(name, TypeResolverFlags.None, out found);
            switch (type.typeSpec)
            {
                case QValue.Types.QVT_TYPEDOBJECT:
                    // Class constructor arguments are popped resolved, and each must be a
                    // QNamedParam.
                    QValue[] namedVals = new QValue[num_args];
                    for (int i = num_args - 1; i >= 0; i--)
                        namedVals[i] = evaluationStack.PopValue();
                    TranslateClassConstructor(type, namedVals, symbol);
                    return;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                case QValue.Types.QVT_TYPEINFO:
                    for (int i = num_args - 1; i >= 0; i--)
                        vals[i] = (KRef)evaluationStack.PopValue().value;
                    TranslateConstructor(type, vals, symbol);
                    return;
                default:
                    {
                        VariableInfo varInfo;
                        bool isLocal = localContext.TryGetValue(name, out varInfo);
                        // Registered built-ins (get/put helpers, parallel_do, serial_do) take over
                        // the call and pop their own arguments.
                        if (isLocal && varInfo.functionHandler != null)
                        {
                            varInfo.functionHandler(symbol, num_args);
                            return;
                        }
                        // For every other callee, the arguments are popped resolved, from right to
                        // left.
                        for (int i = num_args - 1; i >= 0; i--)
                            vals[i] = (KRef)evaluationStack.PopValue().value;
                        FunctionTypeInfo fti = type as FunctionTypeInfo;
                        // When the name resolves to a function type, the arguments are cast and
                        // any variadic tail is packed before the call.
                        if (fti != null)
                            HandleFunctionParameters(fti, num_args, ref vals, symbol);
                        KRef[] retVals;
                        // A local that is not a type name is called through its function pointer,
                        // and host functions are rejected.
                        if (isLocal && varInfo.type.type != KTypeId.type_info)
                        {
                            KRef funcRef = varInfo.type;
                            if (funcRef.type_info is FunctionTypeInfo && ((FunctionTypeInfo)funcRef.type_info).functionType == FunctionTypes.HostFunction)
                                throw new KernelFunctionGeneratorException("Function `{0}` is not a __device__ function!", name);
                            fti = funcRef.type_info as FunctionTypeInfo;
                            if (fti == null)
                                throw new KernelFunctionGeneratorException("Function `{0}` is not a __device__ function!", name);
                            retVals = generator.EmitFunctionPointerCall(funcRef, vals);
                        }
                        else
                        {
                            // A name with no local entry is emitted as a direct call, which the
                            // back-end resolves by name.
                            retVals = generator.EmitFunctionCall(name, vals);
                        }
                        PushReturnValues(retVals);
                        // HandleFunctionParameters may have replaced vals, so the values released
                        // here are the ones actually passed to the call.
                        for (int i = 0; i < vals.Length; i++)
                            Dispose(vals[i]);
                        return;
                    }
            }
        }

        private void PushReturnValues(KRef[] retVals)
        {
            // A call with no return values pushes nothing.
            if (retVals.Length == 0)
            {
            }
            else if (retVals.Length == 1)
            {
                evaluationStack.PushValue(retVals[0]);
            }
            else
            {
                QValue[] values = new QValue[retVals.Length];
                for (int i = 0; i < values.Length; i++)
                    values[i] = retVals[i];
                evaluationStack.Push((QValue)new QMultiVarRef(values));
            }
        }

        /// <summary>
        /// Casts each argument to its parameter type. For variadic functions it also packs the
        /// trailing arguments into one value of the last parameter's type. vals is passed by ref
        /// because packing replaces it with a shorter array.
        /// </summary>
        private void HandleFunctionParameters(FunctionTypeInfo fti, int num_args, ref KRef[] vals, Symbol symbol)
        {
            bool isVariadic = fti.functionFlags.HasFlag(FunctionTypeFlags.VariadicArguments);
            for (int i = 0; i < num_args; i++)
            {
                // Arguments past the fixed parameters of a variadic function take the last
                // parameter's element type.
                QTypeInfo argType = !isVariadic || i < fti.inArgTypes.Length - 1 ? fti.inArgTypes[i] : Utils_II.Last(fti.inArgTypes).GetElementType();
                if (argType.typeSpec != QValue.Types.QVT_VOID)
                    vals[i] = AutomaticCast(vals[i], argType, symbol, true);
            }
            if (isVariadic)
            {
                QTypeInfo elemType = Utils_II.Last(fti.inArgTypes).GetElementType();
                // For a variadic function, the trailing arguments are packed into the last
                // parameter. For example, 2 fixed parameters and 5 arguments pack 4 values
                // starting at index 1.
                int first = fti.inArgTypes.Length - 1;
                int count = num_args - first;
                KRef packed;
                // Scalar elements pack into a matrix. Other elements pack into a cell matrix.
                if (Utils_II.IsScalar(elemType))
                {
                    // Scalar elements are packed with a single matrix constructor call over the
                    // trailing arguments.
                    packed = generator.EmitMatrixConstructor(Utils.Subarray(vals, first, count));
                }
                else
                {
                    // Other elements are pushed back and packed by the cell constructor, whose
                    // result is then popped.
                    foreach (KRef val in Utils.Subarray(vals, first, count))
                        evaluationStack.Push((QValue)val);
                    TranslateCellMatrixConstructor(count, symbol);
                    packed = (KRef)evaluationStack.PopValue().value;
                }
                packed = AutomaticCast(packed, Utils_II.Last(fti.inArgTypes), symbol, true);
                // The new array holds the fixed arguments followed by the packed value, so its
                // length equals inArgTypes.Length.
                vals = Utils_II.Append(Utils.Subarray(vals, 0, first), packed);
            }
        }

        /// <summary>
        /// Calls a computed value: a type slice such as vec[int](...), a type value or a function
        /// pointer. Arguments are popped resolved. Both the QValues and their KRefs are kept,
        /// because class constructors need the named parameters.
        /// </summary>
        private void TranslateFunction2ndLevelCall(Symbol targetSymbol)
        {
            int num_args = targetSymbol.num_args;
            evaluationStack.ExpandVariadicValues(ref num_args);
            KRef[] args = new KRef[num_args];
            QValue[] values = new QValue[num_args];
            for (int i = num_args - 1; i >= 0; i--)
            {
                values[i] = evaluationStack.PopValue();
                args[i] = (KRef)values[i].value;
            }
            QValue target = evaluationStack.Pop<QValue>();
            if (target.type == QValue.Types.QVT_MATRIXSLICE_REF)
            {
                KMatrixSliceRef sliceRef = (KMatrixSliceRef)target.value;
                KRef genericType = (KRef)sliceRef.matrix.value;
                // A slice of a type with one argument, such as vec[int](...), constructs an
                // instance of that specialised type.
                if (genericType.type == KTypeId.type_info)
                {
                    // The slice's first index is taken as the single type argument. The type is
                    // copied first, so the original stays unchanged.
                    QTypeInfo type = genericType.GetTypeInfo().Copy();
                    QTypeInfo typeParameter = sliceRef.indices[0].GetTypeInfo();
                    type.typeParameters = new QTypeInfo[] { typeParameter };
                    type.Normalize();
                    TranslateConstructor(type, args, targetSymbol);
                    return;
                }
            }
            KRef callee = (KRef)evaluationStack.Translate(target).value;
            switch (callee.type)
            {
                case KTypeId.type_info:
                    if (callee.type_info.typeSpec == QValue.Types.QVT_TYPEDOBJECT)
                        TranslateClassConstructor(callee.type_info, values, targetSymbol);
                    else
                        TranslateConstructor(callee.type_info, args, targetSymbol);
                    return;
                case KTypeId.lambda_expression:
                    if (callee.type_info is FunctionTypeInfo && ((FunctionTypeInfo)callee.type_info).functionType == FunctionTypes.HostFunction)
                        throw new KernelFunctionGeneratorException("Attempt to use a variable as a function!");
                    break;
                default:
                    throw new KernelFunctionGeneratorException("Attempt to use a variable as a function!");
            }
            FunctionTypeInfo fti = (FunctionTypeInfo)callee.type_info;
            // Function pointer calls require an exact argument count before the variadic handling.
            if (fti.inArgTypes.Length != num_args)
                throw new KernelFunctionGeneratorException("Function expects {0} arguments, got {1}!", fti.inArgTypes.Length, num_args);
            HandleFunctionParameters(fti, num_args, ref args, targetSymbol);
            // Return values are pushed as separate entries, unlike PushReturnValues, which groups
            // several values into one entry.
            KRef[] retVals = generator.EmitFunctionPointerCall(callee, args);
            evaluationStack.PushValues(retVals);
            foreach (KRef arg in args)
                Dispose(arg);
        }

        /// <summary>
        /// Emits a constructor for a non-class type with positional arguments, then releases the
        /// arguments.
        /// </summary>
        private void TranslateConstructor(QTypeInfo classDef, KRef[] vals, Symbol currentSymbol)
        {
            KRef result = generator.EmitMatrixConstructor(classDef, vals);
            result.symbol = currentSymbol;
            evaluationStack.PushValue(result);
            foreach (KRef val in vals)
                Dispose(val);
        }

        /// <summary>
        /// Emits a class constructor from named arguments. Depending on the back-end, it either
        /// assigns the fields one by one after a default construction or passes all field values in
        /// field order.
        /// </summary>
        private void TranslateClassConstructor(QTypeInfo classDef, QValue[] vals, Symbol currentSymbol)
        {
            QNamedParam[] namedParams = new QNamedParam[vals.Length];
            for (int i = 0; i < vals.Length; i++)
            {
                if (!(vals[i].value is QNamedParam))
                    throw new KernelFunctionGeneratorException("Named parameter expected for class constructor `{0}`!", classDef.ToString());
                namedParams[i] = (QNamedParam)vals[i].value;
            }
            // Called only for its side effect of emitting the class definition if it is new; the
            // result is discarded.
            ConvertType(classDef);
            KRef result;
            // Back-ends without constructor arguments get a default-constructed object, with each
            // named field then assigned in turn. Names that match no field are skipped.
            if (!GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsClassConstructorArguments))
            {
                result = generator.EmitClassConstructor(classDef, new KRef[0]);
                result.symbol = currentSymbol;
                for (int i = 0; i < vals.Length; i++)
                {
                    TypedFieldInfo field;
                    if (classDef.GetTypedObjectInfo().fields.TryGetValue(namedParams[i].paramName, out field))
                    {
                        evaluationStack.PushValue(new QValue(QValue.Types.QVT_MEMBER_REF, new KMemberRef(result, field, null)));
                        evaluationStack.PushValue(namedParams[i].value);
                        // TranslateAssignment pops the value and the field reference, then emits
                        // the field write on result.
                        TranslateAssignment();
                        // The assignment result is dropped; only the object is pushed at the end.
                        evaluationStack.Pop<QValue>();
                    }
                }
            }
            else
            {
                KRef[] fieldValues = new KRef[vals.Length];
                for (int i = 0; i < vals.Length; i++)
                {
                    TypedFieldInfo field;
                    // Values are placed by field index, so argument order does not matter. Unknown
                    // names throw on this path, and fields that are not named keep a default KRef.
                    if (classDef.GetTypedObjectInfo().fields.TryGetValue(namedParams[i].paramName, out field))
                        fieldValues[field.index] = AutomaticCast((KRef)namedParams[i].value.value, field.type, true);
                    else
                        throw new KernelFunctionGeneratorException("struct `{0}` has no field with name `{1}`!", classDef.GetTypedObjectInfo().name, namedParams[i].paramName);
                }
                result = generator.EmitClassConstructor(classDef, fieldValues);
                result.symbol = currentSymbol;
            }
            // The object is pushed as a typed-object QValue.
            evaluationStack.PushValue(new QValue(QValue.Types.QVT_TYPEDOBJECT, result));
        }

        /// <summary>
        /// Built-in handler registered for parallel_do.
        /// </summary>
        private void TranslateParallelDo(Symbol targetSymbol, int numArgs)
        {
            TranslateLoop(targetSymbol, numArgs, KernelCallModes.Parallel);
        }

        private void TranslateSerialDo(Symbol targetSymbol, int numArgs)
        {
            TranslateLoop(targetSymbol, numArgs, KernelCallModes.Serial);
        }

        /// <summary>
        /// Emits a nested loop over a function, as registered for parallel_do and serial_do. The
        /// stack holds the dimensions, then the function's arguments, then the function. Depending
        /// on the back-end, the loop becomes a nested kernel call, a direct CPU function pointer
        /// call with three extra block arguments, or loops expanded inline around a pointer call.
        /// </summary>
        private void TranslateLoop(Symbol targetSymbol, int numArgs, KernelCallModes loopType)
        {
            KRef[] retVals;
            QValue[] vals = new QValue[numArgs];
            for (int i = numArgs - 1; i >= 0; i--)
                vals[i] = evaluationStack.PopValue();
            // The function is the last stack value and the dimensions are the first.
            KRef func = (KRef)vals[vals.Length - 1].value;
            KRef dims = (KRef)vals[0].value;
            bool canCallNested = true;
            // Nested calls with outputs are made through the nested path only on the CPU.
            if (func.functionDescriptor != null && func.functionDescriptor.outArgs.Length > 0 && generator.PlatformTarget != PlatformTargets.CPU)
                canCallNested = false;
            // The dimensions are cast to integer without a hint.
            if (!dims.is_integer())
                dims = AutomaticCast(dims, dims.as_integer(), targetSymbol, false);
            // Block-level arguments, shared memory and thread synchronisation are rejected before
            // any code is emitted.
            CheckNestedLoopArgs(func);
            // vals holds the dimensions first, then the arguments, then the function last; args
            // takes everything in between.
            KRef[] args = new KRef[vals.Length - 2];
            if (func.functionDescriptor != null)
            {
                // When there is a descriptor, each argument is cast to the matching input type of
                // the function's signature.
                FunctionTypeInfo fti = ExpressionCompiler.FunctionTypeInfoFromDescriptor(func.functionDescriptor, true);
                for (int i = 0; i < args.Length; i++)
                {
                    args[i] = (KRef)vals[i + 1].value;
                    args[i] = AutomaticCast(args[i], fti.inArgTypes[i], true);
                }
            }
            else
            {
                // Without a descriptor, the arguments are passed uncast.
                for (int i = 0; i < args.Length; i++)
                    args[i] = (KRef)vals[i + 1].value;
            }
            if (canCallNested && GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsNestedKernelFunctionCalls))
            {
                retVals = generator.EmitKernelFunctionCall(dims, func, loopType, args);
                evaluationStack.PushValues(retVals);
            }
            else if (generator.PlatformTarget == PlatformTargets.CPU)
            {
                // blockDims is always [1,1,1].
                KRef blockDims = generator.EmitMatrixConstructor(Enumerable.Repeat(generator.EmitConstant(1), 3).ToArray());
                KRef dataDims;
                if (dims.type == KTypeId.iscalar)
                {
                    dataDims = generator.EmitMatrixConstructor(new KRef[] { dims, generator.EmitConstant(1), generator.EmitConstant(1) });
                }
                else if (dims.type == KTypeId.ivecX)
                {
                    KRef[] dimItems = new KRef[3];
                    // Each entry reads dims at index 1, 0 and 2 in turn, with 1 for entries past
                    // the vector's length. So [a,b] becomes [b,a,1] and [a,b,c] becomes [b,a,c].
                    for (int i = 0; i < dimItems.Length; i++)
                        dimItems[i] = i >= dims.length ? generator.EmitConstant(1) : generator.EmitMatrixElementRead(dims, new KRef[] { generator.EmitConstant(2 - (i + 1) % 3) });
                    dataDims = generator.EmitMatrixConstructor(dimItems);
                }
                else
                {
                    throw new ArgumentException(string.Format("Invalid type for dimensions of nested loop: `{0}`!", dims.GetTypeInfo().ToString()));
                }
                KRef numThreads;
                // A runtime load balancer chooses the thread count only for functions without
                // outputs. Otherwise 1 thread is used.
                if (!GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsRuntimeLoadBalancer))
                    numThreads = generator.EmitConstant(1);
                else if (func.functionDescriptor != null && func.functionDescriptor.outArgs.Length == 0)
                    numThreads = generator.EmitRuntimeLoadBalancerCall(blockDims, dataDims, func.functionDescriptor == null ? 10 : func.functionDescriptor.complexity_level);
                else
                    numThreads = generator.EmitConstant(1);
                List<KRef> callArgs = new List<KRef>(vals.Length + 3);
                callArgs.AddRange(args);
                callArgs.Add(blockDims);
                callArgs.Add(dataDims);
                callArgs.Add(numThreads);
                retVals = generator.EmitFunctionPointerCall(func, callArgs.ToArray());
                PushReturnValues(retVals);
            }
            else
            {
                PostFixExpressionBuilder builder;
                // A separate stack context keeps the expanded loop's expressions from mixing with
                // values already on the stack.
                evaluationStack.PushContext();
                // At most three iterator dimensions are available.
                string[] iterator_names = new string[] { "$m", "$n", "$k" };
                // One iterator per dimension, so dims of length 2 use $m and $n.
                int kernel_dimension = dims.length;
                // For example, two dimensions give the hidden name "$datadims2".
                string dataDimsName = string.Format("$datadims{0}", kernel_dimension);
                retVals = null;
                // Without back-end nested calls, the loop is expanded inline. The function value
                // itself is discarded.
                generator.Discard((KRef)Utils_II.Last(vals).value);
                // Emits the call at the innermost point of the loops. The current position is
                // translated first and left on the stack: a vector [$m,$n,...] for several
                // dimensions, or $m alone for one.
                Action emitCall = () =>
                {
                    builder = new PostFixExpressionBuilder();
                    if (kernel_dimension > 1)
                    {
                        for (int i = 0; i < kernel_dimension; i++)
                            builder.variableRef(iterator_names[i]);
                        builder.arrayIndexer(string.Empty, kernel_dimension);
                    }
                    else
                    {
                        builder.variableRef(iterator_names[0]);
                    }
                    TranslateExpression((PostFixExpression)builder);
                    FunctionTypeInfo fti = (FunctionTypeInfo)func.type_info;
                    args = new KRef[fti.inArgTypes.Length];
                    for (int i = 0; i < fti.inArgTypes.Length; i++)
                    {
                        args[i] = (KRef)vals[i + 1].value;
                        args[i] = AutomaticCast(args[i], fti.inArgTypes[i], true);
                    }
                    // When the function has one more parameter than the arguments given, the last
                    // one receives the current position built from the iterators.
                    if (numArgs - 2 < args.Length)
                        args[numArgs - 2] = (KRef)evaluationStack.PopValue().value;
                    retVals = generator.EmitFunctionPointerCall(func, args);
                };
                // The dimensions are first stored in the hidden variable; the assignment result is
                // popped and dropped.
                builder = new PostFixExpressionBuilder();
                builder.variableRef(dataDimsName);
                builder.val(vals[0]);
                builder.assign();
                TranslateExpression((PostFixExpression)builder);
                evaluationStack.PopValue();
                // Without structured control flow, the loops are built from labels and branches.
                if (!GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsHighlevelControlFlow))
                {
                    // Fixed label ids, three per dimension: start and end labels for each loop
                    // level. They are announced to the generator before use.
                    int[] loopStart = new int[] { 1048576, 1048577, 1048578 };
                    int[] loopEnd = new int[] { 1048579, 1048580, 1048581 };
                    generator.BranchLabelHint(loopStart);
                    generator.BranchLabelHint(loopEnd);
                    // Levels are opened from outer to inner. Each level sets its iterator to 0,
                    // places its start label, and branches to its end label once the iterator is
                    // no longer less than that dimension's size.
                    for (int i = 0; i < kernel_dimension; i++)
                    {
                        builder = new PostFixExpressionBuilder();
                        builder.variableRef(iterator_names[i]);
                        builder.constant(0);
                        builder.assign();
                        TranslateExpression((PostFixExpression)builder);
                        generator.SetLocalAddress(loopStart[i]);
                        builder = new PostFixExpressionBuilder();
                        builder.variableRef(iterator_names[i]);
                        if (kernel_dimension > 1)
                        {
                            builder.constant(i);
                            builder.arrayIndexer(dataDimsName, 1);
                        }
                        else
                        {
                            builder.variableRef(dataDimsName);
                        }
                        builder.less();
                        TranslateExpression((PostFixExpression)builder);
                        KRef condition = (KRef)evaluationStack.PopValue().value;
                        generator.EmitBranch(BranchTypes.BRANCH_IF_FALSE, loopEnd[i], condition);
                        Dispose(condition);
                    }
                    emitCall();
                    // Iterators are incremented from the innermost loop outward, each jumping back
                    // to its own start label.
                    for (int i = kernel_dimension - 1; i >= 0; i--)
                    {
                        builder = new PostFixExpressionBuilder();
                        builder.variableRef(iterator_names[i]);
                        builder.constant(1);
                        builder.op(OperatorTypes.OP_ADD_ASSIGN);
                        TranslateExpression((PostFixExpression)builder);
                        generator.EmitBranch(BranchTypes.BRANCH_LOCAL, loopStart[i], default(KRef));
                        generator.SetLocalAddress(loopEnd[i]);
                    }
                    // The emitted constant serves as the expression result of the expanded loop.
                    generator.EmitConstant(0);
                }
                else
                {
                    // With structured control flow, each level opens a native for loop from 0 to
                    // the dimension's size with step 1.
                    for (int i = 0; i < kernel_dimension; i++)
                    {
                        KRef step = generator.EmitConstant(1);
                        KRef lowerBound = generator.EmitConstant(0);
                        builder = new PostFixExpressionBuilder();
                        if (kernel_dimension > 1)
                        {
                            builder.constant(i);
                            builder.arrayIndexer(dataDimsName, 1);
                        }
                        else
                        {
                            builder.variableRef(dataDimsName);
                        }
                        TranslateExpression((PostFixExpression)builder);
                        KRef upperBound = (KRef)evaluationStack.PopValue().value;
                        builder.variableRef(iterator_names[i]);
                        builder.constant(0);
                        builder.assign();
                        TranslateExpression((PostFixExpression)builder);
                        KRef iterator = (KRef)evaluationStack.PopValue().value;
                        generator.BeginForLoop(iterator, lowerBound, upperBound, step, true);
                    }
                    emitCall();
                    // One EndForLoop call for each level that was opened.
                    for (int i = kernel_dimension - 1; i >= 0; i--)
                        generator.EndForLoop();
                }
                evaluationStack.PopContext();
                // retVals comes from the single emitCall made inside the loops.
                PushReturnValues(retVals);
            }
        }

        /// <summary>
        /// Rejects nested functions that use block-level arguments (blkpos, blkidx, blkdim), shared
        /// memory or synchronisation. Functions without a descriptor are not checked.
        /// </summary>
        private static void CheckNestedLoopArgs(KRef func)
        {
            if (func.functionDescriptor != null)
            {
                foreach (ArgumentDecl arg in func.functionDescriptor.inArgs)
                {
                    if (arg.name == "blkpos" || arg.name == "blkidx" || arg.name == "blkdim")
                        throw new KernelFunctionGeneratorException("parallel_do/serial_do: argument `{0}` is not supported in the context of nested parallelism.", arg.name);
                }
                if ((func.functionDescriptor.flags & FunctionFlags.UseSharedMemory) > 0)
                    throw new KernelFunctionGeneratorException("nested kernel function `{0}`: shared memory allocation is not supported (consider passing the shared data through the function parameters).", func.functionDescriptor.name);
                if ((func.functionDescriptor.flags & FunctionFlags.UseSynchronization) > 0)
                    throw new KernelFunctionGeneratorException("nested kernel function `{0}`: thread synchronization is not supported", func.functionDescriptor.name);
            }
        }

        /// <summary>
        /// Emits a type value for a type name, parsed with the shared resolver and cache. Dynamic
        /// types cannot become kernel values.
        /// </summary>
        private void TranslateTypeName(string typeName, Symbol currentSymbol)
        {
            QTypeInfo type = QTypeInfo.Parse(typeName, typeResolver, typeCache, true, false);
            if (type.IsDynamic)
                throw new KernelFunctionGeneratorException("Dynamic type `{0}` is not supported in this context!", type.ToString());
            KRef result = generator.EmitType(type);
            result.symbol = currentSymbol;
            evaluationStack.PushValue(new QValue(QValue.Types.QVT_TYPEINFO, result));
        }

        /// <summary>
        /// Emits a release for each ref-counted local that the function owns. It runs at the end of
        /// a function and before each explicit return.
        /// </summary>
        private void ReleaseRefcountableObjects(IEnumerable<ArgumentDecl> outArgs, IEnumerable<ArgumentDecl> inArgs, IEnumerable<string> closureArgs)
        {
            foreach (string name in localContext.Keys.Except(outArgs.Select<ArgumentDecl, string>(ArgumentDecl.Name).Concat(inArgs.Select<ArgumentDecl, string>(ArgumentDecl.Name).Concat(closureArgs))))
            {
                VariableInfo varInfo = localContext[name];
                // Only variables with an allocated reference are released. Arguments, outputs and
                // closure variables are excluded, since the caller owns them.
                if (varInfo.ref_id.id >= 0 && IsRefCountable(varInfo.type))
                    EmitRelease(varInfo.type);
            }
        }

        /// <summary>
        /// Releases a temporary once the code that uses it has been emitted. Values that are not
        /// ref-counted, and values named after a variable, are left alone, so it can be called on
        /// any KRef.
        /// </summary>
        private void Dispose(KRef @var)
        {
            if (IsRefCountable(@var))
            {
                // Only temporaries are released. A reference that names an original variable is
                // left to that variable.
                if (generator.GetRefInfo(@var).originalVarName == null)
                    EmitRelease(@var);
            }
        }

        /// <summary>
        /// Scans one expression tree for writes of ref-counted values into elements, slices or
        /// fields, and for calls to device functions that use dynamic memory. The results are OR-ed
        /// into the two ref flags.
        /// </summary>
        private void DetectMemoryModel(ExpressionTreeNode node, ref bool _accessRefcountableObjects, ref bool _callsDynMemEnabledDeviceFunctions)
        {
            bool accessRefcountableObjects = false;
            bool callsDynMemEnabledDeviceFunctions = false;
            // These flags are only ever OR-ed in, so repeated calls over many instructions add up.
            node.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, (ExpressionTreeNode n) =>
            {
                if (n.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                {
                    if (n.symbol.type == SymbolTypes.ArrayIndexer || n.symbol.type == SymbolTypes.Array2ndLevelIndexer || n.symbol.type == SymbolTypes.MemberReference)
                    {
                        if (Utils_II.IsRefCountable(n.children[0].TypeInfo, ImplementationLayer.Backend))
                            accessRefcountableObjects = true;
                    }
                }
                else if (n.symbol.type == SymbolTypes.Function)
                {
                    // Compiler-internal helpers start with "$". All other names are resolved to
                    // device function descriptors.
                    string functionName = (string)n.symbol.value;
                    if (functionName.StartsWith("$"))
                    {
                        // The $put helpers count as ref-counted writes when the stored value is
                        // ref-counted.
                        if (functionName == "$putsafe" || functionName == "$putchk" || functionName == "$putunchk")
                        {
                            if (Utils_II.IsRefCountable(Utils_II.Last(n.children).TypeInfo, ImplementationLayer.Backend))
                                accessRefcountableObjects = true;
                        }
                    }
                    else
                    {
                        FunctionDescriptor descriptor = generator.FunctionResolver(functionName);
                        if (descriptor != null && (descriptor.flags & FunctionFlags.UseDynamicMemory) > 0)
                            callsDynMemEnabledDeviceFunctions = true;
                    }
                }
                return true;
            });
            _accessRefcountableObjects |= accessRefcountableObjects;
            _callsDynMemEnabledDeviceFunctions |= callsDynMemEnabledDeviceFunctions;
        }

        /// <summary>
        /// Registers a built-in as a lambda-typed local with a handler. Add throws on a duplicate
        /// name; GenerateFunction clears localContext before DeclareGlobals, so each function gets
        /// a fresh set.
        /// </summary>
        private void RegisterFunction(string functionName, Action<Symbol, int> handler)
        {
            VariableInfo varInfo = new VariableInfo(new KRef(KTypeId.lambda_expression) { type_info = QTypeInfo.Lambda_expr }, functionName);
            varInfo.functionHandler = handler;
            localContext.Add(functionName, varInfo);
        }

        /// <summary>
        /// True when any field of the struct is a pointer value. Fields that are value structs are
        /// searched recursively through IsPointerValue.
        /// </summary>
        private bool StructContainsPointers(TypedObjectInfo @struct)
        {
            bool containsPointers = false;
            foreach (TypedFieldInfo field in @struct.fields.Values)
            {
                // The search stops at the first pointer field.
                containsPointers |= IsPointerValue(field.type);
                if (containsPointers)
                    break;
            }
            return containsPointers;
        }

        /// <summary>
        /// Decides whether a type is stored as a pointer inside back-end structs. Scalars, strings
        /// and every kind not listed count as non-pointers.
        /// </summary>
        private bool IsPointerValue(QTypeInfo type)
        {
            bool isPointer = false;
            switch (type.typeSpec)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                    // Only fixed-length matrices are stored inline. Other matrices count as
                    // pointers.
                    isPointer = !type.typeLength.HasValue;
                    break;
                case QValue.Types.QVT_CELLMATRIX:
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    isPointer = true;
                    break;
                case QValue.Types.QVT_TYPEDOBJECT:
                    if (type.IsPointer)
                        isPointer = true;
                    else
                        isPointer |= StructContainsPointers(type.GetTypedObjectInfo());
                    break;
            }
            return isPointer;
        }

        /// <summary>
        /// Checks whether a function can be compiled for this back-end, from its flags, argument
        /// types, closure variables and the functions it calls. An unsupported function is recorded
        /// in unsupportedFunctions, so any function checked later that calls it is also rejected.
        /// </summary>
        public bool SupportsFunction(FunctionDescriptor fd, IEnumerable<QFunctionKey> referencedFunctions)
        {
            bool supported = true;
            List<string> reasons = new List<string>();
            if ((fd.flags & FunctionFlags.VariadicArguments) > 0 && !GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsVariadicFunctionCall))
            {
                reasons.Add("variadic function");
                supported = false;
            }
            foreach (ArgumentDecl arg in fd.inArgs)
            {
                switch (arg.type.typeSpec)
                {
                    case QValue.Types.QVT_LAMBDAEXPRESSION:
                        if (!GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsFunctionPointerParameters))
                        {
                            reasons.Add("function pointer parameters");
                            supported = false;
                        }
                        break;
                    case QValue.Types.QVT_TYPEDOBJECT:
                        if (StructContainsPointers(arg.type.GetTypedObjectInfo()) && !GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsStructsWithPointers))
                        {
                            reasons.Add("struct with pointers");
                            supported = false;
                        }
                        break;
                    case QValue.Types.QVT_CELLMATRIX:
                        if (arg.type.typeParameters.Length > 0 && IsPointerValue(arg.type.typeParameters[0]) && !GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsStructsWithPointers))
                        {
                            reasons.Add("cell matrices");
                            supported = false;
                        }
                        break;
                    case QValue.Types.QVT_UNTYPEDOBJECT:
                        // thread_block and tensor_core are the only untyped objects accepted as
                        // parameters.
                        if (arg.type.typedObjectDef.name == "thread_block" || arg.type.typedObjectDef.name == "tensor_core")
                            break;
                        supported = false;
                        reasons.Add("untyped objects");
                        break;
                    // A parameter of void type is rejected as well.
                    case QValue.Types.QVT_VOID:
                        supported = false;
                        reasons.Add("untyped objects");
                        break;
                }
            }
            if (fd.closureVars != null && StructContainsPointers(fd.closureVars) && !GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsStructsWithPointers))
            {
                reasons.Add("closure vars have pointers");
                supported = false;
            }
            if ((fd.flags & FunctionFlags.UseDynamicMemory) > 0 && !GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsDynKernelMemory))
            {
                reasons.Add("dynamic memory");
                supported = false;
            }
            if ((fd.flags & FunctionFlags.UseFunctionPointers) > 0 && !GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsFunctionPointerParameters))
            {
                reasons.Add("function pointers");
                supported = false;
            }
            // The callee is looked up under its exact arity and under the variadic key.
            foreach (QFunctionKey function in referencedFunctions)
            {
                string name = function.name;
                // A function calling an unsupported function is itself unsupported, whether the
                // callee is listed under its exact arity or as variadic.
                if (unsupportedFunctions.Contains(function) || unsupportedFunctions.Contains(function.ToVariadic()))
                {
                    supported = false;
                    string reason = string.Format("function `{0}` not supported", name);
                    if (!reasons.Contains(reason))
                        reasons.Add(reason);
                }
            }
            if (!supported)
            {
                // The arity is stored as -1 for variadic functions, so callers can find the entry
                // by either arity.
                unsupportedFunctions.Add(new QFunctionKey(fd.name, (fd.flags & FunctionFlags.VariadicArguments) != 0 ? -1 : fd.inArgs.Length));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Declares the function's signature, flags and closure in the back-end without a body.
        /// Only the function name is stored in this instance.
        /// </summary>
        public void PredeclareFunction(FunctionDescriptor fd)
        {
            function_name = fd.name;
            generator.DeclareFunction(fd.contextName, fd.name, fd.typeInfo, fd.flags, fd.closureVars);
        }

        /// <summary>
        /// Compiles one function from its instruction list. It sets up per-function state and
        /// resolves the memory model, then emits the header. It translates the body with either
        /// branches or structured blocks, checks that every output was set and releases owned
        /// locals. Finally it ends the function and runs the back-end epilogue.
        /// </summary>
        public FunctionDescriptor GenerateFunction(FunctionDescriptor fd, InstructionNode[] instructions, FunctionTypeInfo functionSignature, int numDims, string source_filename, LineNumberRange lineNumber)
        {
            // Variables never carry over from one function to the next, while userTypes and
            // typeCache do.
            localContext.Clear();
            string functionName = fd.name;
            string contextName = fd.contextName;
            ArgumentDecl[] inArgs = fd.inArgs;
            ArgumentDecl[] outArgs = fd.outArgs;
            TypedObjectInfo closureVars = fd.closureVars;
            FunctionFlags flags = fd.flags;
            // The stack needs the generator and the compiler before any expression is translated.
            evaluationStack.generator = generator;
            evaluationStack.compiler = this;
            this.source_filename = source_filename;
            module_name = fd.declaring_module;
            function_name = functionName;
            functionType = fd.functionType;
            bool supportsForLoops = GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsHighlevelForLoops);
            bool supportsControlFlow = GetBackendProperty<bool>(KernelFunctionGenProperties.SupportsHighlevelControlFlow);
            // Auto is resolved once per function and reset to Auto when the function ends.
            if (memoryModel == KernelMemoryModels.Auto)
            {
                // Device functions take the concurrent model whenever the model is Auto.
                if (functionType == FunctionTypes.DeviceFunction)
                {
                    memoryModel = KernelMemoryModels.Concurrent;
                }
                else
                {
                    bool accessRefcountableObjects = false;
                    bool callsDynMemEnabledDeviceFunctions = false;
                    // The last instruction is left out of the scan. The scan stops as soon as a
                    // ref-counted write is found.
                    for (int i = 0; i < instructions.Length - 1 && !accessRefcountableObjects; i++)
                    {
                        InstructionNode instruction = instructions[i];
                        ExpressionTreeNode expr = instructions[i].Expr;
                        if (instruction.Type == InstructionTypes.II_EXPRESSION && expr != null)
                            DetectMemoryModel(expr, ref accessRefcountableObjects, ref callsDynMemEnabledDeviceFunctions);
                    }
                    if (callsDynMemEnabledDeviceFunctions)
                        memoryModel = KernelMemoryModels.Concurrent;
                    else
                        memoryModel = KernelMemoryModels.Concurrent;
                }
            }
            FunctionDescriptor result;
            int numGlobals;
            try
            {
                // The resolved model is passed to the back-end right after the function begins.
                generator.BeginFunction(contextName, functionName, functionSignature, flags, closureVars, numDims);
                generator.MemoryModel = memoryModel;
                generator.SetLineNumber((LineNumberRange)(int)lineNumber.start);
                // Maps each instruction to its index. These indices serve as local addresses and
                // as branch labels.
                Dictionary<InstructionNode, int> lookup = new Dictionary<InstructionNode, int>();
                HashSet<int> branchTargets = new HashSet<int>();
                for (int i = 0; i < instructions.Length; i++)
                    lookup[instructions[i]] = i;
                foreach (InstructionNode instruction in instructions)
                {
                    // Branch targets are collected before code generation, so the generator can
                    // place labels ahead of time.
                    if (instruction.Type == InstructionTypes.II_JUMP_FALSE || instruction.Type == InstructionTypes.II_JUMP_LOCAL)
                        branchTargets.Add(lookup[instruction.JumpTargets.First()]);
                }
                generator.BranchLabelHint(branchTargets);
                // Globals and helpers are declared first, so arguments and locals added later
                // replace entries of the same name.
                DeclareGlobals();
                // Globals are inserted first, so numGlobals marks where the function's own locals
                // begin in localContext; the epilogue skips that many entries.
                numGlobals = localContext.Count;
                foreach (ArgumentDecl arg in inArgs)
                {
                    KRef argRef;
                    // Inputs are emitted in declaration order and bound by name, replacing any
                    // global of the same name.
                    bool typeChanged = ParseArgumentType(functionType, arg, out argRef, true);
                    argRef.ref_id = generator.EmitInputArgument(arg.name, argRef);
                    // Argument type changes from parsing are written back to the descriptor.
                    if (typeChanged)
                        arg.type = argRef.GetTypeInfo();
                    localContext[arg.name] = new VariableInfo(argRef, arg.name);
                }
                // Outputs are bound as arguments only for device functions. For other functions
                // they become locals when first assigned.
                if (outArgs != null && functionType == FunctionTypes.DeviceFunction)
                {
                    foreach (ArgumentDecl arg in outArgs)
                    {
                        if (arg.type.IsDynamic)
                            throw new KernelFunctionGeneratorException("device function: output parameter `{0}`: type is not specified (or cannot be obtained through inference)!", arg.name);
                        KRef argRef;
                        ParseArgumentType(functionType, arg, out argRef, false);
                        argRef.ref_id = generator.EmitOutputArgument(arg.name, argRef);
                        localContext[arg.name] = new VariableInfo(argRef, arg.name);
                    }
                }
                // Closure variables are bound after the arguments, so a capture replaces an
                // argument of the same name.
                if (closureVars.fields.Count > 0)
                {
                    foreach (TypedFieldInfo field in closureVars.fields.Values)
                    {
                        if (field.type.IsDynamic)
                            throw new KernelFunctionGeneratorException("{0} function closure variable `{1}`: type is not specified (or cannot be obtained through inference)!", functionType != FunctionTypes.KernelFunction ? "Device" : "Kernel", field.name);
                        KRef closureRef = ConvertType(field.type);
                        closureRef.ref_id = generator.EmitClosureVariable(field.name, closureRef);
                        localContext[field.name] = new VariableInfo(closureRef, field.name);
                    }
                }
                // EndFunctionHeader comes only after every argument and closure variable has been
                // emitted.
                generator.EndFunctionHeader();

                InstructionRange range = null;
                if (supportsControlFlow)
                {
                    // The analysis covers the whole instruction list.
                    range = new InstructionRange(instructions.First(), Utils_II.Last(instructions));
                    ControlFlowAnalyzer.Analyze(range);
                    // Code that jumps into the middle of a structured loop cannot be expressed as
                    // high-level control flow, so it falls back to branches.
                    if (ControlFlowAnalyzer.DetectDuffsDevice(range))
                        supportsControlFlow = false;
                }

                if (!supportsControlFlow)
                {
                    // Recognised loops that are currently open, with the innermost on top.
                    Stack<ForLoop> forLoops = new Stack<ForLoop>();
                    // The final instruction is not translated in this loop. After the body, its
                    // index becomes the last local address.
                    for (int ip = 0; ip < instructions.Length - 1; ip++)
                    {
                        InstructionNode node = instructions[ip];
                        this.lineNumber = node.LineNumber.end;
                        generator.SetLineNumber(node.LineNumber);
                        // Each instruction's index is its label, matching the branch targets
                        // collected above.
                        generator.SetLocalAddress(ip);
                        // Leftover stack values are disposed before each instruction, to release
                        // temporaries.
                        evaluationStack.Clear();
                        if (supportsForLoops)
                        {
                            ForLoop forLoop;
                            // A recognised loop becomes a native for loop. ip then moves to the
                            // instruction before the body, and the loop's increment ++ip lands on
                            // the body.
                            if (ForLoop.RecognizeForLoop(node, out forLoop) && forLoop.iteratorNode.symbol.type == SymbolTypes.Variable)
                            {
                                forLoops.Push(forLoop);
                                TranslateExpression((PostFixExpression)forLoop.lowerboundNode);
                                TranslateExpression((PostFixExpression)forLoop.upperboundNode);
                                if (forLoop.stepValue != null)
                                    TranslateExpression((PostFixExpression)forLoop.stepValue);
                                else
                                    evaluationStack.Push((QValue)generator.EmitConstant(1));
                                // The step and the upper bound are resolved, but the lower bound
                                // is popped raw and used as the value of the iterator assignment.
                                QValue step = evaluationStack.PopValue();
                                QValue upperBound = evaluationStack.PopValue();
                                QValue lowerBound = evaluationStack.Pop<QValue>();
                                evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_VARIABLE_REF, value = forLoop.iteratorNode.symbol.value });
                                evaluationStack.PushValue(lowerBound);
                                // Assigning the lower bound defines or updates the iterator. The
                                // assignment's result is then taken as the loop's start value.
                                TranslateAssignment();
                                lowerBound = evaluationStack.PopValue();
                                evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_VARIABLE_REF, value = forLoop.iteratorNode.symbol.value });
                                // The iterator is pushed as a variable reference and resolved,
                                // giving the KRef that BeginForLoop needs.
                                QValue iterator = evaluationStack.PopValue();
                                bool assumePositiveStep = GetAssumePositiveStepValue(forLoop, fd);
                                generator.BeginForLoop((KRef)iterator.value, (KRef)lowerBound.value, (KRef)upperBound.value, (KRef)step.value, assumePositiveStep);
                                // ip and node advance together until node reaches the instruction
                                // before the body. If the body is empty, they stop at the
                                // instruction before the loop's last one.
                                while (node != (forLoop.Body.first ?? forLoop.last.Previous))
                                {
                                    node = node.Next;
                                    ip++;
                                }
                                ip--;
                                continue;
                            }
                            // The instruction just before the loop's end marks where the native
                            // loop closes. The end instruction is skipped.
                            if (forLoops.Count > 0 && node.Next != null && forLoops.Peek().last == node.Next)
                            {
                                forLoops.Pop();
                                ip++;
                                generator.EndForLoop();
                                continue;
                            }
                            if (node.Type == InstructionTypes.II_JUMP_LOCAL)
                            {
                                // A jump back to a loop's increment is a continue. It is emitted
                                // only for the innermost loop, and dropped for outer loops.
                                if ((forLoop = forLoops.FirstOrDefault(fl => object.ReferenceEquals(fl.last.Previous, ((InstructionNodes.JumpAlways)node).JumpTarget))) != null)
                                {
                                    if (forLoop == forLoops.Peek())
                                        generator.EmitKeyword(KeywordTypes.KW_CONTINUE, new KRef[0]);
                                    continue;
                                }
                            }
                        }
                        // Every instruction not taken over above goes through the general
                        // translator.
                        GenerateCodeForInstruction(instructions, node, ref ip, lookup, outArgs, inArgs, closureVars);
                    }
                }
                else
                {
                    ControlStructure.VisitorDelegate<ControlStructure> visitor = null;
                    // The visitor calls itself for nested blocks, so it is declared before it is
                    // assigned.
                    visitor = (ControlStructure node) =>
                    {
                        KRef condition;
                        switch (node.Type)
                        {
                            case ControlStructureTypes.InstructionBlock:
                                // ip is a local index, reloaded from lookup for each instruction.
                                int ip = 0;
                                // The walk stops at the block's end or at the range's last
                                // instruction, which is never translated.
                                for (InstructionNode ins = node.first; ins != node.last.Next && (ins != range.Last && ins != null); ins = ins.Next)
                                {
                                    this.lineNumber = ins.LineNumber.end;
                                    generator.SetLineNumber(ins.LineNumber);
                                    evaluationStack.Clear();
                                    if (ins.Type != InstructionTypes.II_JUMP_LOCAL)
                                    {
                                        // Instructions such as nested function definitions move ip
                                        // past their body. The walk resumes from the new position.
                                        int oldIp = ip = lookup[ins];
                                        GenerateCodeForInstruction(instructions, ins, ref ip, lookup, outArgs, inArgs, closureVars);
                                        if (oldIp != ip)
                                            ins = instructions[ip];
                                    }
                                    else
                                    {
                                        KeywordTypes keyword;
                                        int levels, depth;
                                        // Only single-level break and continue inside the current
                                        // depth are emitted. Other jumps are left to the control
                                        // structure.
                                        if (((InstructionNodes.JumpAlways)ins).IsBreakOrContinue(out keyword, out levels, out depth) && levels <= depth)
                                        {
                                            if (levels > 1)
                                                throw new KernelFunctionGeneratorException("Multi-level break/continue is currently not supported by the kernel function compiler");
                                            generator.EmitKeyword(keyword, new KRef[0]);
                                        }
                                    }
                                }
                                break;
                            case ControlStructureTypes.If:
                                If ifNode = (If)node;
                                this.lineNumber = ifNode.first.LineNumber.end;
                                generator.SetLineNumber(ifNode.first.LineNumber);
                                evaluationStack.Clear();
                                // Each block of the chain translates its own condition and visits
                                // its own contents between its begin and end calls.
                                foreach (If.Block block in ifNode)
                                {
                                    ExpressionTreeNode conditionExpr = block.Condition;
                                    evaluationStack.Clear();
                                    TranslateExpression((PostFixExpression)conditionExpr);
                                    condition = (KRef)evaluationStack.PopValue().value;
                                    generator.BeginControlStructureBlock(block.Type, new KRef[] { condition });
                                    block.Container.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, visitor, null, null, true);
                                    generator.EndControlStructureBlock(ControlStructures.If, default(KRef));
                                }
                                // Returning false stops the visitor from visiting the children
                                // again, since they were handled above.
                                return false;
                            // The body is visited before the condition, which is translated at the
                            // end of the loop.
                            case ControlStructureTypes.RepeatLoop:
                                RepeatLoop repeatLoop = (RepeatLoop)node;
                                generator.BeginControlStructureBlock(ControlStructures.Repeat, new KRef[0]);
                                repeatLoop.Body.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, visitor, null, null, true);
                                this.lineNumber = repeatLoop.first.LineNumber.end;
                                generator.SetLineNumber(repeatLoop.first.LineNumber);
                                evaluationStack.Clear();
                                TranslateExpression((PostFixExpression)repeatLoop.Condition);
                                condition = (KRef)evaluationStack.PopValue().value;
                                generator.EndControlStructureBlock(ControlStructures.Repeat, condition);
                                return false;
                            // The condition is translated once, before the loop block opens.
                            case ControlStructureTypes.WhileLoop:
                                WhileLoop whileLoop = (WhileLoop)node;
                                evaluationStack.Clear();
                                this.lineNumber = whileLoop.first.LineNumber.end;
                                generator.SetLineNumber(whileLoop.first.LineNumber);
                                TranslateExpression((PostFixExpression)whileLoop.Condition);
                                condition = (KRef)evaluationStack.PopValue().value;
                                generator.BeginControlStructureBlock(ControlStructures.While, new KRef[] { condition });
                                whileLoop.Body.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, visitor, null, null, true);
                                generator.EndControlStructureBlock(ControlStructures.While, default(KRef));
                                return false;
                            // Same setup as the recognised loops in the branch-based path. The
                            // bounds and the step are translated in that order and popped in
                            // reverse.
                            case ControlStructureTypes.ForLoop:
                                {
                                    ForLoop forLoop = (ForLoop)node;
                                    TranslateExpression((PostFixExpression)forLoop.lowerboundNode);
                                    TranslateExpression((PostFixExpression)forLoop.upperboundNode);
                                    if (forLoop.stepValue != null)
                                        TranslateExpression((PostFixExpression)forLoop.stepValue);
                                    else
                                        evaluationStack.Push((QValue)generator.EmitConstant(1));
                                    QValue step = evaluationStack.PopValue();
                                    QValue upperBound = evaluationStack.PopValue();
                                    QValue lowerBound = evaluationStack.Pop<QValue>();
                                    evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_VARIABLE_REF, value = forLoop.iteratorNode.symbol.value });
                                    TranslateExpression((PostFixExpression)forLoop.iteratorNode);
                                    evaluationStack.PushValue(lowerBound);
                                    // The iterator is translated as an expression before and after
                                    // the assignment. Each pass adds a stack entry that the
                                    // following Pop calls depend on, so these calls cannot be
                                    // reordered on their own.
                                    TranslateAssignment();
                                    lowerBound = evaluationStack.PopValue();
                                    TranslateExpression((PostFixExpression)forLoop.iteratorNode);
                                    evaluationStack.PushValue(new QValue { type = QValue.Types.QVT_VARIABLE_REF, value = forLoop.iteratorNode.symbol.value });
                                    QValue iterator = evaluationStack.PopValue();
                                    bool assumePositiveStep = GetAssumePositiveStepValue(forLoop, fd);
                                    generator.BeginForLoop((KRef)iterator.value, (KRef)lowerBound.value, (KRef)upperBound.value, (KRef)step.value, assumePositiveStep);
                                    forLoop.Body.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, visitor, null, null, true);
                                    generator.EndForLoop();
                                    return false;
                                }
                            // Case values are translated one symbol at a time. The switch value
                            // itself is popped when the switch block opens.
                            case ControlStructureTypes.Switch:
                                Switch switchNode = (Switch)node;
                                evaluationStack.Clear();
                                TranslateExpression((PostFixExpression)switchNode.Condition);
                                generator.BeginControlStructureBlock(ControlStructures.Switch, new KRef[] { (KRef)evaluationStack.PopValue().value });
                                foreach (Switch.Case switchCase in switchNode)
                                {
                                    List<KRef> caseValues = new List<KRef>();
                                    // The "_" case label is the default and adds no value.
                                    foreach (Symbol caseSymbol in switchCase.Symbols.Where(symbol => !(symbol.type == SymbolTypes.Variable && (string)symbol.value == "_")))
                                    {
                                        TranslateExpression(new PostFixExpression(new Symbol[] { caseSymbol }));
                                        caseValues.Add((KRef)evaluationStack.PopValue().value);
                                    }
                                    generator.BeginControlStructureBlock(ControlStructures.SwitchCase, caseValues.ToArray());
                                    switchCase.Container.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, visitor, null, null, true);
                                    generator.EndControlStructureBlock(ControlStructures.SwitchCase, default(KRef));
                                }
                                generator.EndControlStructureBlock(ControlStructures.Switch, default(KRef));
                                return false;
                        }
                        // All other structures return true, so the visitor goes on into their
                        // children.
                        return true;
                    };
                    // The visit starts at the control structure of the first instruction.
                    ControlStructure root = range.First.ControlStructure;
                    root.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, visitor, null, null, true);
                }

                // The last instruction's index becomes the final local address, after all other
                // addresses.
                generator.SetLocalAddress(instructions.Length - 1);
                generator.SetLineNumber(Utils_II.Last(instructions).LineNumber);
                // Every output argument must have been assigned by the end of the function.
                KRef[] outValues = new KRef[outArgs.Length];
                for (int i = 0; i < outValues.Length; i++)
                {
                    // Each output's kernel type comes from its declaration; only its ref_id is
                    // taken from the variable.
                    ParseArgumentType(functionType, outArgs[i], out outValues[i], false);
                    VariableInfo varInfo;
                    if (!localContext.TryGetValue(outArgs[i].name, out varInfo))
                        throw new KernelFunctionGeneratorException("Function {0}: return value {1} was not set!", functionName, outArgs[i].name);
                    outValues[i].ref_id = varInfo.ref_id;
                }
                // Releases are emitted after the outputs are collected and before EndFunction.
                ReleaseRefcountableObjects(outArgs, inArgs, closureVars.fields.Keys);
                result = generator.EndFunction(outValues);
                // The stack is emptied so that no temporary is carried into the next function.
                evaluationStack.Clear();
            }
            catch (CompilerException)
            {
                // Only the LLVM back-end is told to discard the partly built function before the
                // error is rethrown.
                if (generator is Backends.LLVM.LLVMKernelFunctionGen)
                    generator.CancelFunction();
                throw;
            }
            // These three flags from the input descriptor are kept on the result, and the combined
            // flags are written back to fd.
            result.flags |= flags & FunctionFlags.AutoInline;
            result.flags |= flags & FunctionFlags.UseFunctionPointers;
            result.flags |= flags & FunctionFlags.VariadicArguments;
            fd.flags = result.flags;
            // The metadata is deep-copied, so later changes to one descriptor's metadata do not
            // affect the other.
            result.metadata = Utils.DeepCopy<string, object>(fd.metadata);
            // Epilogue handling can compile further functions. This guard keeps it from running
            // again for those.
            if (!isInEpilogue)
            {
                isInEpilogue = true;
                // Entries after the first numGlobals are taken as the function's own names.
                // Closure variables are left out, and arguments are included.
                Dictionary<string, QTypeInfo> localVars = new Dictionary<string, QTypeInfo>();
                foreach (KeyValuePair<string, VariableInfo> entry in localContext.Skip(numGlobals))
                {
                    if (closureVars == null || !closureVars.fields.ContainsKey(entry.Key))
                        localVars[entry.Key] = entry.Value.type.GetTypeInfo();
                }
                FunctionEpilogueArgs epilogueArgs = new FunctionEpilogueArgs();
                epilogueArgs.compiler = this;
                epilogueArgs.contextName = contextName;
                epilogueArgs.functionName = functionName;
                epilogueArgs.functionType = functionType;
                epilogueArgs.inArgs = inArgs;
                epilogueArgs.outArgs = outArgs;
                epilogueArgs.closureVars = closureVars;
                epilogueArgs.instructions = instructions;
                epilogueArgs.functionSignature = functionSignature;
                epilogueArgs.source_filename = source_filename;
                epilogueArgs.lineNumber = lineNumber;
                epilogueArgs.functionDescriptor = result;
                epilogueArgs.localVars = localVars;
                generator.FunctionEpilogue(epilogueArgs);
                isInEpilogue = false;
            }
            // Reset so that the next function resolves its own memory model.
            memoryModel = KernelMemoryModels.Auto;
            return result;
        }

        private static bool GetAssumePositiveStepValue(ForLoop forLoop, FunctionDescriptor fd)
        {
            // A loop is assumed to have a positive step when the step is a positive constant. A
            // kernel step made from blkcnt or blkdim, or a product of them, also qualifies. Other
            // cases apply only when the comparison uses a product.
            Func<ExpressionTreeNode, bool> isBlockVariable = arg => arg.IsVariableRefWithName("blkcnt") || arg.IsVariableRefWithName("blkdim");
            double stepValue;
            // For example, with a product in the comparison, a step of blkdim in a kernel function
            // gives true, while a step held in a plain variable gives false.
            if (forLoop.ComparisonInstruction.Expr.children[0].symbol.IsOperator(OperatorTypes.OP_MULTIPLY) && forLoop.stepValue != null && !forLoop.stepValue.IsFunction("$cpu_nThreads"))
            {
                if (!(forLoop.stepValue.IsConstantScalar(out stepValue) && stepValue > 0d))
                    return fd.functionType == FunctionTypes.KernelFunction && (isBlockVariable(forLoop.stepValue) || (forLoop.stepValue.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) || forLoop.stepValue.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY)) && forLoop.stepValue.children.All(isBlockVariable));
            }
            return true;
        }

        /// <summary>
        /// Binds the names every function sees before its arguments: numeric constants, nullptr,
        /// the internal type names, and the get/put, parallel_do and serial_do helpers.
        /// </summary>
        private void DeclareGlobals()
        {
            Action<string, string, KRef> declareGlobal = (string name, string code, KRef value) =>
            {
                localContext[name] = new VariableInfo(generator.DeclareGlobalVariable(code, value), name);
            };
            // Each global has the back-end code name and a constant value, so generators can
            // choose either. Names added to reservedNames below are read-only.
            declareGlobal("pi", "((scalar)M_PI)", generator.EmitConstant(3.141592653589793));
            declareGlobal("true", "1", generator.EmitConstant(1));
            declareGlobal("false", "0", generator.EmitConstant(0));
            declareGlobal("eps", "M_EPS", generator.EmitConstant(1.192092896e-07));
            declareGlobal("nan", "NAN", generator.EmitConstant(double.NaN));
            declareGlobal("posinfty", "INFINITY", generator.EmitConstant(double.PositiveInfinity));
            declareGlobal("neginfty", "NEG_INFINITY", generator.EmitConstant(double.NegativeInfinity));
            declareGlobal("nullptr", "NULL", nullPtr);
            // Each internal type name is bound to a type value, so it can be indexed for generics
            // or called as a constructor.
            foreach (string typeName in QTypeInfo.InternalTypeNames)
                declareGlobal(typeName, typeName, new KRef(KTypeId.type_info) { type_info = QTypeInfo.Parse(typeName, (TypeResolverDelegate)null, compiler.TypeCache, true, false) });
            // The get helpers take the matrix and indices only, so one fewer index than arguments.
            RegisterFunction("$getsafe", (Symbol s, int num_args) => TranslateArray2ndLevelIndexer(num_args - 1, s, BoundaryAccessMode.Zero, true));
            RegisterFunction("$getunchk", (Symbol s, int num_args) => TranslateArray2ndLevelIndexer(num_args - 1, s, BoundaryAccessMode.Unchecked, true));
            RegisterFunction("$getchk", (Symbol s, int num_args) => TranslateArray2ndLevelIndexer(num_args - 1, s, BoundaryAccessMode.Default, true));
            RegisterFunction("$getsafe_unaligned", (Symbol s, int num_args) => TranslateArray2ndLevelIndexer(num_args - 1, s, BoundaryAccessMode.Zero, false));
            RegisterFunction("$getunchk_unaligned", (Symbol s, int num_args) => TranslateArray2ndLevelIndexer(num_args - 1, s, BoundaryAccessMode.Unchecked, false));
            RegisterFunction("$getchk_unaligned", (Symbol s, int num_args) => TranslateArray2ndLevelIndexer(num_args - 1, s, BoundaryAccessMode.Default, false));
            // Each put helper pops the value, builds the target with the given boundary mode and
            // alignment, and runs a normal assignment. Stores through the helpers therefore follow
            // the same cast and reference-count rules as plain assignments.
            RegisterFunction("$putsafe", (Symbol s, int num_args) =>
            {
                // The put helpers take the value last. It is popped first, the indexing is built
                // over the remaining num_args - 2 indices, and then assigned.
                QValue value = evaluationStack.PopValue();
                TranslateArray2ndLevelIndexer(num_args - 2, s, BoundaryAccessMode.Zero, true);
                evaluationStack.Push(value);
                TranslateAssignment();
            });
            RegisterFunction("$putchk", (Symbol s, int num_args) =>
            {
                QValue value = evaluationStack.PopValue();
                TranslateArray2ndLevelIndexer(num_args - 2, s, BoundaryAccessMode.Default, true);
                evaluationStack.Push(value);
                TranslateAssignment();
            });
            RegisterFunction("$putunchk", (Symbol s, int num_args) =>
            {
                QValue value = evaluationStack.PopValue();
                TranslateArray2ndLevelIndexer(num_args - 2, s, BoundaryAccessMode.Unchecked, true);
                evaluationStack.Push(value);
                TranslateAssignment();
            });
            RegisterFunction("$putsafe_unaligned", (Symbol s, int num_args) =>
            {
                QValue value = evaluationStack.PopValue();
                TranslateArray2ndLevelIndexer(num_args - 2, s, BoundaryAccessMode.Zero, false);
                evaluationStack.Push(value);
                TranslateAssignment();
            });
            RegisterFunction("$putchk_unaligned", (Symbol s, int num_args) =>
            {
                QValue value = evaluationStack.PopValue();
                TranslateArray2ndLevelIndexer(num_args - 2, s, BoundaryAccessMode.Default, false);
                evaluationStack.Push(value);
                TranslateAssignment();
            });
            RegisterFunction("$putunchk_unaligned", (Symbol s, int num_args) =>
            {
                QValue value = evaluationStack.PopValue();
                TranslateArray2ndLevelIndexer(num_args - 2, s, BoundaryAccessMode.Unchecked, false);
                evaluationStack.Push(value);
                TranslateAssignment();
            });
            // parallel_do and serial_do differ only in the loop mode passed to TranslateLoop.
            RegisterFunction("parallel_do", TranslateParallelDo);
            RegisterFunction("serial_do", TranslateSerialDo);
            // Only these constants and nullptr are reserved; type names and helpers are not in the
            // set.
            reservedNames.Add("pi");
            reservedNames.Add("true");
            reservedNames.Add("false");
            reservedNames.Add("eps");
            reservedNames.Add("nan");
            reservedNames.Add("posinfty");
            reservedNames.Add("neginfty");
            reservedNames.Add("nullptr");
        }

        /// <summary>
        /// Emits the code for one instruction, both in the branch-based walk and inside structured
        /// blocks. ip is passed by ref so that function and type definitions can move it past their
        /// bodies.
        /// </summary>
        private void GenerateCodeForInstruction(InstructionNode[] instructions, InstructionNode ins, ref int ip, Dictionary<InstructionNode, int> lookup, ArgumentDecl[] outArgs, ArgumentDecl[] inArgs, TypedObjectInfo closureVars)
        {
            KRef value;
            int target;
            switch (ins.Type)
            {
                case InstructionTypes.II_EXPRESSION:
                    PostFixExpression expression = (PostFixExpression)ins.Expr;
                    // An expression made only of number literals has no effect and is skipped.
                    if (expression.symbols.All(e => e.type == SymbolTypes.Scalar))
                        break;
                    // Attributes this compiler handles are not passed on, while all others go to
                    // the generator. Either way, a no-op keyword takes the attribute's place.
                    if (ins.Expr.IsCodeAttribute())
                    {
                        CodeAttribute attribute = new CodeAttribute(ins.Expr);
                        if (!HandleCodeAttribute(attribute))
                            generator.ProcessCodeAttribute(attribute);
                        generator.EmitKeyword(KeywordTypes.KW_NOP, null);
                    }
                    else
                    {
                        TranslateExpression(expression);
                        if (evaluationStack.CanPeek)
                        {
                            // An unused expression result still emits a value and then clears the
                            // stack.
                            generator.EmitConstant(0);
                            evaluationStack.Clear();
                        }
                    }
                    break;
                // Conditional jump. The condition is translated on a cleared stack, and the branch
                // target is the index of the target instruction.
                case InstructionTypes.II_JUMP_FALSE:
                    InstructionNodes.JumpIfFalse jumpIfFalse = (InstructionNodes.JumpIfFalse)instructions[ip];
                    evaluationStack.Clear();
                    TranslateExpression((PostFixExpression)jumpIfFalse.Expr);
                    value = (KRef)evaluationStack.PopValue().value;
                    // Branch conditions must be integers.
                    if (value.type != KTypeId.iscalar)
                        value = AutoCastHelper(value, value.as_integer(), jumpIfFalse.Expr.symbol, true);
                    generator.EmitBranch(BranchTypes.BRANCH_IF_FALSE, lookup[jumpIfFalse.JumpTarget], value);
                    Dispose(value);
                    break;
                case InstructionTypes.II_JUMP_LOCAL:
                    InstructionNodes.JumpAlways jumpAlways = (InstructionNodes.JumpAlways)instructions[ip];
                    // Unconditional jump. A target outside this function's instruction list is
                    // reported as an error.
                    if (!lookup.TryGetValue(jumpAlways.JumpTarget, out target))
                        throw new KernelFunctionGeneratorException("Kernel function compiler - unable to process jump at line {0}!", ins.LineNumber);
                    generator.EmitBranch(BranchTypes.BRANCH_LOCAL, target, default(KRef));
                    break;
                case InstructionTypes.II_SWITCH:
                    {
                        // Switch as a jump table. Each case maps its value to the index of its
                        // target instruction.
                        InstructionNodes.Switch switchIns = (InstructionNodes.Switch)ins;
                        Case[] cases = new Case[switchIns.cases.Count];
                        for (int i = 0; i < cases.Length; i++)
                        {
                            cases[i].value = switchIns.cases[i].Value;
                            cases[i].jump.offset = lookup[switchIns.cases[i].JumpTarget];
                        }
                        evaluationStack.Clear();
                        TranslateExpression((PostFixExpression)switchIns.Expr);
                        value = (KRef)evaluationStack.PopValue().value;
                        // The switch value is converted to an integer before the table is emitted.
                        value = AutomaticCast(value, new KRef(KTypeId.iscalar), true);
                        if (cases.Length == 0)
                            throw new KernelFunctionGeneratorException("Switch only contains a default block!");
                        // The instruction before the last case's target decides the exit. A jump
                        // gives its target; otherwise the position after the last case is used.
                        InstructionNode lastCaseEnd = instructions[Utils_II.Last(cases).jump.offset - 1];
                        int exitTarget;
                        // For example, if the last case starts at index 10, instruction 9 is
                        // checked. A jump there gives its target as the exit; otherwise the exit
                        // is 11.
                        if (lastCaseEnd.Type == InstructionTypes.II_JUMP_LOCAL)
                            exitTarget = lookup[((InstructionNodes.JumpAlways)lastCaseEnd).JumpTarget];
                        else
                            exitTarget = Utils_II.Last(cases).jump.offset + 1;
                        generator.EmitSwitch(cases, value, exitTarget);
                        Dispose(value);
                        break;
                    }
                case InstructionTypes.II_KEYWORD:
                    // The end keyword emits nothing.
                    if (ins.IsKeyword(KeywordTypes.KW_END))
                    {
                    }
                    else if (ins.IsKeyword(KeywordTypes.KW_FUNCTION))
                    {
                        // A nested function definition. Its captured variables are collected, a
                        // function pointer is bound to its name once, and ip moves past its body.
                        InstructionNodes.Function functionIns = (InstructionNodes.Function)ins;
                        FunctionDescriptor descriptor = functionIns.descriptor;
                        FunctionDescriptor resolved = descriptor ?? generator.FunctionResolver(descriptor.name);
                        if (resolved == null)
                            throw new KernelFunctionGeneratorException("Kernel function compiler - I don't know about function `{0}`!", descriptor.name);
                        TypedFieldInfo[] closureFields = resolved.closureVars.fields.Values.ToArray();
                        KRef[] closureValues = new KRef[closureFields.Length];
                        for (int i = 0; i < closureFields.Length; i++)
                        {
                            VariableInfo varInfo;
                            // Captured values are cast to the declared closure field types.
                            if (localContext.TryGetValue(closureFields[i].name, out varInfo))
                                closureValues[i] = AutomaticCast(varInfo.type, closureFields[i].type, true);
                            else if (((int)closureFields[i].flags & 3) != 1)
                                throw new KernelFunctionGeneratorException("Function `{0}`: could not find variable `{1}` in outer context `{2}`!", descriptor.name, closureFields[i].name, function_name);
                        }
                        // A pointer is bound only under a name that is not yet bound, and only for
                        // functions that have platform targets.
                        if (!localContext.ContainsKey(descriptor.name) && descriptor.platformTargets != PlatformTargets.None)
                        {
                            KRef functionPtr = generator.EmitFunctionPointerConstr(PreprocessFunctionPtrDef(resolved.typeInfo), resolved.closureVars, resolved.contextName, resolved.name, Compiler.GetKernelFunctionDims(resolved), closureValues);
                            localContext[descriptor.name] = new VariableInfo(functionPtr, resolved);
                        }
                        if (!lookup.TryGetValue(((InstructionNodes.Function)ins).ExitJump, out target))
                            throw new KernelFunctionGeneratorException("Kernel function compiler - unable to process jump at line {0}!", ins.LineNumber);
                        // ip is set one before the exit target, since the caller's loop increments
                        // it.
                        ip = target - 1;
                    }
                    else if (ins.IsKeyword(KeywordTypes.KW_TYPE))
                    {
                        // A local type definition registers the class, binds the type name to its
                        // emitted definition and then skips the definition body.
                        InstructionNodes.TypeDef typeDef = (InstructionNodes.TypeDef)ins;
                        TypeDescriptor typeDescriptor = typeDef.descriptor;
                        if (typeDescriptor == null)
                            typeDescriptor = ExpressionCompiler.ParseTypeDescriptor((PostFixExpression)typeDef.Expr, typeResolver, typeCache);
                        bool found;
                        QTypeInfo type = typeResolver(typeDescriptor.name, TypeResolverFlags.None, out found);
                        TypedObjectInfo objectDef = type.typedObjectDef;
                        if (objectDef == null || typeDescriptor.isAlias)
                            throw new KernelFunctionGeneratorException("Kernel function compiler - the type `{0}` is not supported in this context!", typeDescriptor.name);
                        if (!UserTypeExists(type))
                            AddUserType(type);
                        localContext[typeDescriptor.name] = new VariableInfo(generator.EmitClassDef(type), typeDescriptor.name);
                        if (!lookup.TryGetValue(typeDef.ExitJump, out target))
                            throw new KernelFunctionGeneratorException("Kernel function compiler - unable to process jump at line {0}!", ins.LineNumber);
                        ip = target - 1;
                    }
                    else if (ins.IsKeyword(KeywordTypes.KW_MEMFENCE) || ins.IsKeyword(KeywordTypes.KW_NOP))
                    {
                        // Fence and no-op keywords take the text of their first symbol, if there
                        // is one, as a string constant argument.
                        KRef[] keywordArgs = null;
                        KeywordTypes keyword = ((InstructionNodes.Keyword)ins).keyword;
                        PostFixExpression keywordExpr = (PostFixExpression)ins.Expr;
                        if (keywordExpr.symbols.Length > 0)
                            keywordArgs = new KRef[] { generator.EmitConstant(keywordExpr.symbols[0].ToString()) };
                        generator.EmitKeyword(keyword, keywordArgs);
                    }
                    else
                    {
                        KRef[] keywordArgs = null;
                        KeywordTypes keyword = ((InstructionNodes.Keyword)ins).keyword;
                        // keywordHasArgument is indexed by keyword. A nonzero entry means the
                        // keyword's expression is translated into arguments.
                        if (Compiler.keywordHasArgument[(int)keyword] != 0)
                        {
                            PostFixExpression keywordExpr = (PostFixExpression)ins.Expr;
                            // A trailing empty block call is removed, so the keyword receives the
                            // values themselves.
                            if (keywordExpr.symbols.Length > 0 && Utils_II.Last(keywordExpr.symbols).type == SymbolTypes.Function && ((string)Utils_II.Last(keywordExpr.symbols).value).Length == 0)
                                keywordExpr = new PostFixExpression(Utils.Subarray(keywordExpr.symbols, 0, keywordExpr.symbols.Length - 1));
                            TranslateExpression(keywordExpr);
                            List<KRef> argList = new List<KRef>();
                            // Every remaining stack value becomes an argument, and reversing the
                            // list restores source order.
                            while (evaluationStack.CanPop(1))
                                argList.Add((KRef)evaluationStack.PopValue().value);
                            argList.Reverse();
                            keywordArgs = argList.ToArray();
                        }
                        // A return releases local ref-counted objects, just as the normal end of
                        // the function does.
                        if (keyword == KeywordTypes.KW_RETURN)
                            ReleaseRefcountableObjects(outArgs, inArgs, closureVars.fields.Keys);
                        generator.EmitKeyword(keyword, keywordArgs);
                    }
                    break;
                case InstructionTypes.II_STUB:
                    generator.EmitKeyword(KeywordTypes.KW_NOP, new KRef[0]);
                    break;
            }
        }

        /// <summary>
        /// Applies the attributes this compiler understands. It returns true only for a kernel
        /// attribute with a memory model, which sets the back-end's model directly. Every other
        /// attribute, including simd_noupcast, returns false and is passed on by the caller.
        /// </summary>
        private bool HandleCodeAttribute(CodeAttribute attr)
        {
            bool handled = false;
            switch (attr.name)
            {
                case "kernel":
                    string memoryModelName = (string)attr.@params["memorymodel"];
                    if (memoryModelName != null)
                    {
                        switch (memoryModelName)
                        {
                            case "cooperative":
                                generator.MemoryModel = KernelMemoryModels.Cooperative;
                                break;
                            case "concurrent":
                                generator.MemoryModel = KernelMemoryModels.Concurrent;
                                break;
                            case "stack":
                                generator.MemoryModel = KernelMemoryModels.Stack;
                                break;
                            default:
                                throw new KernelFunctionGeneratorException("Unknown memory model: `{0}`!", memoryModelName);
                        }
                        handled = true;
                    }
                    break;
                case "simd_noupcast":
                    ExpressionTreeNode enableNode = (ExpressionTreeNode)attr.@params["enable"];
                    string varName;
                    if (!enableNode.IsVariableRef(out varName))
                        throw new KernelFunctionGeneratorException("{{!simd_noupcast}}: variable name expected!");
                    VariableInfo varInfo;
                    if (!localContext.TryGetValue(varName, out varInfo))
                        throw new KernelFunctionGeneratorException("Variable not defined: `{0}`!", varName);
                    // This marks the variable for low-precision SIMD. The attribute is still
                    // passed on to the generator.
                    varInfo.type.flags |= KRef.Flags.EnableLowPrecisionSIMD;
                    break;
            }
            return handled;
        }

        public void Close()
        {
        }

        /// <summary>
        /// Clears the stack, the name table, the user type registry and the type cache, then closes
        /// the generator.
        /// </summary>
        public void Reset()
        {
            evaluationStack.Clear();
            localContext.Clear();
            userTypes.Clear();
            typeCache.Clear();
            generator.Close();
        }

        private T GetBackendProperty<T>(KernelFunctionGenProperties property)
        {
            object value;
            // Properties a back-end does not report default to false, 0 or null.
            if (generator.GetProperty(property, out value))
                return (T)value;
            return default(T);
        }

        /// <summary>
        /// Disposes the generator through CoreUtils.DisposeObj.
        /// </summary>
        public void Dispose()
        {
            CoreUtils.DisposeObj(ref generator);
        }
    }
}
