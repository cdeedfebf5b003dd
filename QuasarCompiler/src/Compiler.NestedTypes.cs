/*
 * Holds the compiler's nested helper types: a stack of scopes (`Context`) with nested save points,
 * an evaluation stack that turns pushed references into their inferred types when popped, and data
 * holders for variables, errors, loop markers and overloads. `EvaluationStack` reads its
 * `contexts` property to resolve names, looking first in the innermost context and then outward.
 * When an outer variable is found, a copy is recorded in the local context as a closure variable.
 * Both stacks keep a stack of floor counts. `SaveState`/`PushContext` push a floor, `Clear` pops
 * down to it, `RestoreState`/`PopContext` clear and drop it, and the calls must be paired.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using static Quasar.Computations.CoreUtils;
using Quasar.Computations.Runtime;
using Quasar.Runtime;
using Quasar.TypeSystem;
using Math = System.Math;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        public sealed partial class Context : IContext, ICloneable, IEnumerable<KeyValuePair<string, VariableInfo>>
        {
            public IEnumerable<string> Keys => dict.Keys;
        }
        /// <summary>
        /// Stack of scopes with nested save points. `topStack` holds the context count at each save
        /// and `topStack_element` mirrors its top, so `Clear` knows how far down it may pop.
        /// </summary>
        public sealed class ContextStack : IEnumerable<Context>
        {
            private Stack<Context> stack = new Stack<Context>();
            public TypeCache typeCache = new TypeCache();

            private Stack<int> topStack = new Stack<int>();
            private int topStack_element;

            public ContextStack()
            {
                // The base floor of zero lets `Clear` empty a fresh stack. It also leaves an entry
                // for `Peek` after a balanced `SaveState`/`RestoreState` pair removes the saved
                // one.
                topStack.Push(0);
            }

            /// <summary>
            /// With `undefineReductions` set, the popped context's compiler undefines the
            /// reductions recorded in that context before it is returned. `Stack.Pop` throws
            /// `InvalidOperationException` when no context is left.
            /// </summary>
            public Context Pop(bool undefineReductions = true)
            {
                var ctx = stack.Pop();
                if (undefineReductions)
                {
                    ctx.compiler.UndefineReductions(ctx.reductions);
                }
                return ctx;
            }

            public void Push(Context context)
            {
                stack.Push(context);
            }

            /// <summary>
            /// The innermost, most recently pushed context; `Peek` throws on an empty stack.
            /// </summary>
            public Context LocalContext => stack.Peek();

            public int Count => stack.Count;
            public bool IsEmpty => stack.Count == 0;

            /// <summary>
            /// Pops only the contexts above the current save floor, for example 3 of them when the
            /// floor is 2 and the count is 5. Unlike `Pop`, reductions are kept by default.
            /// </summary>
            internal void Clear(bool undefineReductions = false)
            {
                int pos = topStack_element;
                while (stack.Count > pos)
                    Pop(undefineReductions);
            }

            /// <summary>
            /// Records the current count as a new floor, so contexts pushed afterwards can later be
            /// discarded by `RestoreState`. Saves nest.
            /// </summary>
            public void SaveState()
            {
                topStack.Push(stack.Count);
                topStack_element = stack.Count;
            }

            /// <summary>
            /// Example: from the base floor 0, push two contexts, `SaveState` (floor 2), push one
            /// more. `RestoreState` then pops that one, leaving a count of 2, and the floor returns
            /// to 0.
            /// </summary>
            public void RestoreState(bool undefineReductions = true)
            {
                Clear(undefineReductions);
                topStack.Pop();
                topStack_element = topStack.Peek();
            }

            /// <summary>
            /// Drops the newest floor but keeps the contexts pushed since, so they fall under the
            /// enclosing save point. An unmatched call removes the base entry, and the following
            /// `Peek` throws.
            /// </summary>
            public void UndoSaveState()
            {
                topStack.Pop();
                topStack_element = topStack.Peek();
            }

            /// <summary>
            /// `Stack&lt;T&gt;` enumerates from top to bottom, so index 0 is `LocalContext`.
            /// `Evaluate` relies on this when it searches outer scopes from index 1.
            /// </summary>
            public IEnumerator<Context> GetEnumerator()
            {
                return stack.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            } 
        }

        [DebuggerDisplay("{Type} {CodeAttribute}")]
        internal struct LoopMarker
        {
            public readonly MarkerTypes Type;
            public readonly CodeAttribute CodeAttribute;

            public LoopMarker(MarkerTypes type)
                : this(type, null)
            {
            }

            public LoopMarker(MarkerTypes type, CodeAttribute codeAttribute)
            {
                Type = type;
                // A null attribute is replaced by one named "default", so `CodeAttribute` is never
                // null after construction.
                CodeAttribute = codeAttribute ?? new CodeAttribute("default");
            }
        }

        public sealed class Error
        {
            public string message;
            public Symbol targetSymbol;
            public ErrorTypes errorType;

            public Error(string message, ErrorTypes errorType, Symbol targetSymbol)
            {
                this.targetSymbol = targetSymbol;
                this.errorType = errorType;
                this.message = message;
            }
        }

        /// <summary>
        /// Forwards validity queries to the compiler through a weak reference, so holding this
        /// checker does not keep the compiler alive. Once the compiler is collected, it answers
        /// `Satisfiable` and `True` and ignores evidence.
        /// </summary>
        internal sealed class WeakValidityChecker : IValidityChecker
        {
            private readonly WeakReference compiler;

            public WeakValidityChecker(Compiler compiler)
            {
                this.compiler = new WeakReference(compiler);
            }

            public Validity CheckValidity(BasicBlock bb, ExpressionTreeNode assertion)
            {
                return compiler.IsAlive ? (compiler.Target as IValidityChecker).CheckValidity(bb, assertion) : Validity.Satisfiable;
            }

            public BooleanExpr GetImplicitAssertions(BasicBlock bb, IEnumerable<ExpressionTreeNode> variables)
            {
                return compiler.IsAlive ? (compiler.Target as IValidityChecker).GetImplicitAssertions(bb, variables) : BooleanExpr.True;
            }

            public void OnEvidenceProvided(BasicBlock bb, ExpressionTreeNode assertion, bool isTrue, bool lying, bool isUserDefined)
            {
                if (compiler.IsAlive)
                    (compiler.Target as IValidityChecker).OnEvidenceProvided(bb, assertion, isTrue, lying, isUserDefined);
            }
        }

        /// <summary>
        /// Pairs a function with its reduction definitions. `numOverloads` is not set here and
        /// starts at 0.
        /// </summary>
        public class FunctionOverloadInformation
        {
            public InstructionNodes.Function function;
            public string originalName;
            public int numOverloads;

            public List<ReductionDefinition> reductionDefs;

            /// <summary>
            /// Starts with an empty reduction list.
            /// </summary>
            public FunctionOverloadInformation(InstructionNodes.Function function)
                :this(function, new ReductionDefinition[] {})
            {
            }

            public FunctionOverloadInformation(InstructionNodes.Function function, IEnumerable<ReductionDefinition> reductionDefs)
            {
                this.function = function;
                // Keeps the name as it was at construction, independent of later reads of
                // `function.Name`.
                originalName = function.Name;
                // Copies the sequence into a new list, so later changes to this list do not reach
                // the caller's collection.
                this.reductionDefs = new List<ReductionDefinition>(reductionDefs);
            }
        }

        /// <summary>
        /// Record of one call site: its line range, function name, symbol, argument values and the
        /// contexts in effect at the call.
        /// </summary>
        private sealed class UnsureFunctionCallInformation
        {
            public LineNumberRange line_number;
            public string function_name;
            public Symbol targetSymbol;
            public QValue[] args;
            public Context[] context_stack;
        }
        
        /// <summary>
        /// Compile-time record of one variable: its name, its type stored as a `QValue`, its flags,
        /// the instruction and context that defined it, and a log of the instructions that access
        /// it.
        /// </summary>
        [DebuggerDisplay("{name} : {type} [{flags}]")]
        public sealed class VariableInfo : ICloneable
        {
            private VariableInfo()
            {
            }

            /// <summary>
            /// Each member is a distinct power of two, so they combine freely, even though the
            /// declaration order does not follow the numeric order.
            /// </summary>
            [Flags]
            public enum Flags
            {
                None = 0x0000,
                IsPolymorphic = 0x0001,
                ForceNonPolymorphic = 0x0002,
                IsImmutable = 0x0004,
                IsImported = 0x0008,
                IsOverridable = 0x0010,
                IsReturnValue = 0x0080,
                DeclaredOnly = 0x0200,   // Used to declare uninitialized variable or to default initialize them based on type.
                IsProtected = 0x0400,
                IsOverloaded = 0x0800,
                SharedMem = 0x1000,  // Used to declare this variable to be stored in shared memory.
                SIMDNoUpcast = 0x2000,  // Used to declare this variable to ignore warning when being upcasted inside a FOR loop.
                IsArgument = 0x0020,
                IsClass = 0x0040,
                KnownGoodType = 0x0100,  // the type of the variable was given explicitly
                TypeName = 0x4000,
                Uninitialized = 0x8000,
                PhysicalMemory = 0x10000,
                NONMERGEABLE = 0x20000,
                REFERENCE = 0x40000,
                DeclarationBarrier = 0x80000,
                /// <summary>
                /// An argument whose type may still be refined by the constraints of a
                /// deduction (specialization) context.
                /// </summary>
                DynamicExpression = 0x100000,
                /// <summary>
                /// An argument that the function body does not use.
                /// </summary>
                UnusedArgument = 0x200000,
            }

            public string name;
            /// <summary>
            /// A view over `type`: reading converts the stored `QValue` to a `QTypeInfo`, and
            /// writing converts back and replaces `type`.
            /// </summary>
            public QTypeInfo TypeInfo { get => TypeInfoFromValue(type); set => type = ValueFromTypeInfo(value); }
            public QValue type;
            public Flags flags;

            /// <summary>
            /// Parallel to `writeAccesses`: `MarkAccess` appends to both, so entry i there tells
            /// whether `accesses[i]` was a write.
            /// </summary>
            [NonSerialized]
            public List<InstructionNode> accesses = new List<InstructionNode>();

            [NonSerialized]
            public List<bool> writeAccesses = new List<bool>();

            [NonSerialized]
            public InstructionNode definingInstruction;

            [NonSerialized]
            public BasicBlock basicBlockLastWritten;

            /// <summary>
            /// Set on the local copy that `TrackClosureVariable` places in an inner context for a
            /// variable found in an outer scope.
            /// </summary>
            public bool isClosureVariable;

            [NonSerialized]
            public Context definingContext;

            /// <summary>
            /// The `QTypeInfo` overloads convert the type with `ValueFromTypeInfo`, while the
            /// `QValue` overloads store it as given. Flags default to `None`.
            /// </summary>
            public VariableInfo(string name, QTypeInfo type, InstructionNode definingInstruction, Context definingContext)
            {
                this.name = name;
                this.type = ValueFromTypeInfo(type);
                flags = Flags.None;
                this.definingInstruction = definingInstruction;
                this.definingContext = definingContext;
            }

            public VariableInfo(string name, QTypeInfo type, InstructionNode definingInstruction, Context definingContext, Flags flags)
            {
                this.name = name;
                this.type = ValueFromTypeInfo(type);
                this.flags = flags;
                this.definingInstruction = definingInstruction;
                this.definingContext = definingContext;
            }

            public VariableInfo(string name, QValue type, InstructionNode definingInstruction, Context definingContext)
            {
                this.name = name;
                this.type = type;
                flags = Flags.None;
                this.definingInstruction = definingInstruction;
                this.definingContext = definingContext;
            }

            public VariableInfo(string name, QValue type, InstructionNode definingInstruction, Context definingContext, Flags flags)
            {
                this.name = name;
                this.type = type;
                this.flags = flags;
                this.definingInstruction = definingInstruction;
                this.definingContext = definingContext;
            }

            /// <summary>
            /// Appending to both lists together keeps them the same length and aligned by index.
            /// </summary>
            public void MarkAccess(bool write, InstructionNode instruction)
            {
                accesses.Add(instruction);
                writeAccesses.Add(write);
            }

            /// <summary>
            /// Scans the expression nodes of every recorded access for an assignment whose left
            /// operand is a variable with this name. It reads the expressions directly rather than
            /// `writeAccesses`.
            /// </summary>
            public bool AnyMatrixWriteAccess()
            {
                return accesses.SelectMany(node => node.Expr).Any(
                    n => n.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && n.children[0].symbol.type == SymbolTypes.Variable &&
                         (string) n.children[0].symbol.value == name);
            }

            /// <summary>
            /// Copies the type with `Copy`, and keeps the flags, defining instruction, defining
            /// context and closure mark. The access lists start empty from their field
            /// initializers.
            /// </summary>
            public VariableInfo CloneWithoutAccesses()
            {
                return new VariableInfo(name, Copy(type), definingInstruction, definingContext, flags) { isClosureVariable = isClosureVariable };
            }

            /// <summary>
            /// The access lists are copied into new lists that refer to the same instruction nodes.
            /// </summary>
            public object Clone()
            {
                return new VariableInfo(name, Copy(type), definingInstruction, definingContext, flags)
                {
                    accesses = new List<InstructionNode>(accesses), 
                    writeAccesses = new List<bool>(writeAccesses),
                    isClosureVariable = isClosureVariable
                };
            }
        }

        
        // This stack represents the evaluation stack of the virtual machine.
        // Popped values are evaluated to their (inferred) types.
        internal partial class EvaluationStack
        {
            /// <summary>
            /// Floor of the current evaluation frame; values below it belong to enclosing frames.
            /// </summary>
            private int topStack_element;
            /// <summary>
            /// Recorded as the accessing instruction when `Evaluate` tracks an outer-scope
            /// variable.
            /// </summary>
            public InstructionNode currentInstruction;
            /// <summary>
            /// Used by `PopValue` and the one-argument `Evaluate` to decide whether an undefined
            /// variable raises an error.
            /// </summary>
            public bool generateException = true;

            /// <summary>
            /// Must be set before any evaluation, since `Evaluate` reads `contexts.LocalContext`
            /// first.
            /// </summary>
            public ContextStack contexts { get; set; }

            private Stack<QValue> stack = new Stack<QValue>();
            private Stack<int> topStack = new Stack<int>();

            public EvaluationStack()
            {
                topStack.Push(0);
            }

            /// <summary>
            /// Raw pop without type evaluation. For `QValue` it returns the value itself, otherwise
            /// its `value` payload cast to T, which throws `InvalidCastException` when the payload
            /// is not a T.
            /// </summary>
            public T Pop<T>()
            {
                return typeof (T) == typeof (QValue) ? (T)(object)stack.Pop() : (T)(object)stack.Pop().value;
            }

            public virtual QValue PopValue()
            {
                // The emptiness check covers the whole stack, not just the values above the floor.
                if (stack.Count == 0)
                    throw new GenericCompilerException("Unresolvable syntax error in expression.");
                return Evaluate(stack.Pop(), generateException, true);
            }

            /// <summary>
            /// Replaces a reference with the type it denotes: variables, matrix elements, matrix
            /// slices and members. Any other kind, and a member access on an unsupported object
            /// after its error, reach the final `return` unchanged.
            /// </summary>
            public QValue Evaluate(QValue value, bool generateException, bool trackClosureVariables)
            {
                var ctx = contexts.LocalContext;

                switch (value.type)
                {
                    case QValue.Types.QVT_VARIABLE_REF:
                    {
                        string name = (string) value.value;
                        VariableInfo varInfo;
                        // The local context is tried first. Otherwise outer contexts are searched
                        // from index 1, because index 0 of the enumeration is the local context.
                        if (!ctx.TryGetValue(name, out varInfo))
                        {
                            var context_stack = contexts.ToArray();
                            for (int i = 1; i < context_stack.Length; i++)
                            {
                                if (context_stack[i].TryGetValue(name, out varInfo))
                                {
                                    // The bottom context, the last index, is never tracked. With 3
                                    // contexts, a hit at i = 1 is tracked and one at i = 2 is not.
                                    // Tracking may replace `varInfo` with the local copy, whose
                                    // flags are then checked.
                                    if (trackClosureVariables && i < context_stack.Length-1)
                                        TrackClosureVariable(ref varInfo, currentInstruction);
                                    if ((varInfo.flags & VariableInfo.Flags.IsPolymorphic) > 0)
                                        return ValueFromTypeInfo(QTypeInfo.Unspecified);
                                    // The stored type is returned as a copy, so callers cannot
                                    // change the outer record through it.
                                    return Copy(varInfo.type);
                                }
                            }

                            if (generateException)
                                ctx.RaiseError(new Symbol(SymbolTypes.Variable, name), "Undefined variable: `{0}`!", name);
                            // Unspecified is also returned when errors are suppressed, so
                            // evaluation can continue.
                            return ValueFromTypeInfo(QTypeInfo.Unspecified);
                        }
                        if ((varInfo.flags & VariableInfo.Flags.IsPolymorphic) > 0)
                        {
                            return ValueFromTypeInfo(QTypeInfo.Unspecified);
                        }
                        // Unlike the outer-scope case, the local stored type is used without
                        // copying.
                        value = varInfo.type;
                        break;
                    }
                    case QValue.Types.QVT_MATRIXEL_REF:
                    {
                        var ptmpi = (QMatrixElemRef)value.value;

                        var m_type = TypeInfoFromValue(ptmpi.matrix);
                        // Fewer indices than `max_dims` is an error outside host functions. A void
                        // matrix type skips every check.
                        if (m_type.typeSpec != QValue.Types.QVT_VOID && m_type.max_dims > ptmpi.indices.Length &&
                            ctx.fd.functionType != FunctionTypes.HostFunction)
                            ctx.RaiseError("Invalid number of indices for `{0}`: expected {1}, got {2}!", m_type.ToString(), m_type.max_dims, ptmpi.indices.Length);
                        else if (m_type.typeSpec != QValue.Types.QVT_VOID && m_type.max_dims != ptmpi.indices.Length)
                        {
                            // Special logic for linear indices.
                            for (int i = 0; i < ptmpi.indices.Length; i++)
                            {
                                // An extra index is allowed only when it is zero. Example: with
                                // `max_dims` 2, `[3,4,0]` passes, but `[3,4,5]` fails at i = 2,
                                // and so does any nonzero index whose dimension has no size flag.
                                if(ptmpi.indices[i] != 0 && (m_type.max_dims > 1 && i >= m_type.max_dims || 
                                    ((int)m_type.sizeFlags & (1 << i)) == 0))
                                    ctx.RaiseError("`{0}`: index {1} must be zero, got {2}!", m_type.ToString(), i+1, ptmpi.indices[i]);
                            }
                        }
                        return ValueFromTypeInfo(m_type.GetElementTypeAtPosition(ptmpi.indices));
                    }
                    case QValue.Types.QVT_MATRIXSLICE_REF:
                    {
                        var ptmpm = (QMatrixSliceRef)value.value;
                        var indices = new List<QValue>();
                        // A void index means the slice cannot be typed yet.
                        if (ptmpm.indices.Any(index => index.type == QValue.Types.QVT_VOID))
                            return ValueFromTypeInfo(QTypeInfo.Unspecified);

                        var m_type = TypeInfoFromValue(ptmpm.matrix);
                        if (m_type.typeSpec == QValue.Types.QVT_VOID)
                            return ValueFromTypeInfo(QTypeInfo.Unspecified);
                        bool[] valSlice = new bool[ptmpm.indices.Length];
                        // Non-scalar indices become slicing indices when their dimension carries a
                        // size flag, or when a 1-D matrix has a single index. `valSlice` marks
                        // their positions.
                        for (int i = 0; i < ptmpm.indices.Length; i++)
                        {
                            if (!SpeculateScalar(ptmpm.indices[i]))
                            {
                                if (((int)m_type.sizeFlags & (1 << i)) > 0 || (m_type.max_dims == 1 && ptmpm.indices.Length == 1))
                                {
                                    indices.Add(ptmpm.indices[i]);
                                    valSlice[i] = true;
                                }
                            }
                        }

                        // A single non-scalar index on a multi-dimensional matrix whose length is
                        // at most `max_dims`, or unknown and taken as 0, is a linear index.
                        // Example: a length-2 index on a 2-D matrix clears `indices`, so the
                        // element type is returned below.
                        if (indices.Count == 1 && ptmpm.indices.Length == 1 && m_type.max_dims > 1)
                        {
                            var indexLength = TypeInfoFromValue(ptmpm.indices[0]).typeLength;
                            if ((indexLength ?? 0) <= m_type.max_dims)
                            {
                                indices.Clear(); // is a linear index
                                Array.Clear(valSlice, 0, valSlice.Length);
                            }
                            else if (indexLength.HasValue && ctx.fd.functionType != FunctionTypes.HostFunction)
                                ctx.RaiseError("Indexing vector has wrong length: expected {0}, got {1}!", m_type.max_dims, indexLength.Value);
                        }
                        else if (indices.Count > 0 && m_type.max_dims != CountIndices(ptmpm.indices) && ctx.fd.functionType != FunctionTypes.HostFunction)
                            ctx.RaiseError("Invalid number of indices: expected {0}, got {1}!", m_type.max_dims, ptmpm.indices.Length);

                        // With one slicing index, the count is checked again, and when the index
                        // type reports a length, a non-cell matrix yields a vector of that length.
                        if (indices.Count == 1)
                        {
                            if (m_type.max_dims != CountIndices(ptmpm.indices) && ctx.fd.functionType != FunctionTypes.HostFunction)
                                ctx.RaiseError("Invalid number of indices: expected {0}, got {1}!", m_type.max_dims, ptmpm.indices.Length);
                            var innerIndexType = TypeInfoFromValue(indices[0]);
                            if (innerIndexType.typeLength.HasValue && Utils_II.IsMatrixTypeButNoCell(m_type))
                            {
                                var innerType = QTypeInfo.VectorOfLength(m_type.typeSpec, 
                                    innerIndexType.typeLength.Value, m_type.IsIntegerMatrixType ? QTypeInfo.Flags.Integer : QTypeInfo.Flags.None);
                                // The size flags are rebuilt from the slicing positions. A slice
                                // along dimension 1 gives bit 1.
                                innerType.sizeFlags = 0;
                                for (int i = 0; i < valSlice.Length; i++)
                                    if (valSlice[i])
                                        innerType.sizeFlags |= (QTypeInfo.SizeFlags)(1 << i);
                                // A writable slice drops the Integer flag and records the matrix
                                // element type as its type parameter.
                                if (!ptmpm.flags.HasFlag(QMatrixSliceRef.Flags.ReadOnly) && innerType.flags.HasFlag(QTypeInfo.Flags.Integer))
                                {
                                    innerType.flags &= ~QTypeInfo.Flags.Integer;
                                    innerType.typeParameters = new [] { m_type.GetElementType().Copy() };
                                }

                                return ValueFromTypeInfo(innerType);
                            }
                        }
                        else if (indices.Count == 0)
                        {    
                            var elType = m_type.GetElementType();
                            return ValueFromTypeInfo(elType);
                        }

                        // find the output type
                        QTypeInfo outType;
                        switch (ptmpm.matrix.type)
                        {
                            case QValue.Types.QVT_MATRIX:
                            case QValue.Types.QVT_COMPLEXMATRIX:
                            case QValue.Types.QVT_UNTYPEDOBJECT:
                                // The result has one dimension per slicing index and takes the
                                // source matrix's type parameters.
                                outType = new QTypeInfo(ptmpm.matrix.type, indices.Count);
                                outType.typeParameters = TypeInfoFromValue(ptmpm.matrix).typeParameters;
                                if (ptmpm.matrix.type != QValue.Types.QVT_UNTYPEDOBJECT)
                                {
                                    // if the matrix size along the constrained dimension
                                    // of a pointer-to-value-within-matrix/submatrix can be inferred
                                    // (literal range "1:3" or variable ":"), we can save this information
                                    // in the type and omit the corresponding parameter when the result value
                                    // of that operation is passed to a function
                                    var sizes = new int[indices.Count];
                                    // `i2` walks `indices` in step with the positions i1 that
                                    // `valSlice` marks.
                                    int i2 = 0;
                                    for (int i1 = 0; i1 < valSlice.Length; i1++)
                                        if (valSlice[i1])
                                        {
                                            // Size per slicing index: the index's own element
                                            // count. Failing that, for a slice on a 1-D matrix,
                                            // the size along its highest flagged dimension, then
                                            // for a slice the size along dimension i1. Otherwise
                                            // -1 means unknown.
                                            if (!((QTypeInfo)indices[i2].value).TryInferNumel(out sizes[i2]))
                                            {
                                                // ":" is valid for indexing a linear index (i.e. slice along the only dimension)
                                                if (m_type.max_dims == 1 && IsSliceType((QTypeInfo)indices[i2]) &&
                                                    m_type.TryInferMatrixSizeAlongDim(Unsafe.GetMSB((uint) m_type.sizeFlags), out sizes[i2]))
                                                {
                                                    // inferred matrix size along dimension
                                                }
                                                else if (IsSliceType((QTypeInfo)indices[i2]) && m_type.TryInferMatrixSizeAlongDim(i1, out sizes[i2]))
                                                {
                                                    // inferred matrix size along dimension
                                                }
                                                else
                                                    sizes[i2] = -1;
                                            }
                                            i2++;
                                        }
                                    // When every size is known and the total is at most 64, the
                                    // size goes into the type: [5] sets `typeLength` 5, and [4,4]
                                    // (16) sets `fixedMatrixSize`. [10,10] (100) falls to the
                                    // constrained branch.
                                    if (sizes.All(s => s > 0) && sizes.Prod() <= 64)
                                    {
                                        if (sizes.Length == 1)
                                            outType.typeLength = sizes[0];
                                        else
                                            outType.fixedMatrixSize = sizes;
                                    }
                                    else if (sizes.Any(s => s > 0))
                                    {
                                        // When only some sizes are known, known sizes become
                                        // constants and unknown ones become `":"` references, so
                                        // [3,-1] gives (3, :).
                                        outType = new ConstrainedMatrixTypeInfo(outType, null, 
                                            sizes.Map(s => s != -1 ? ExpressionTreeNodeUtils.MakeConstant(s) : ExpressionTreeNodeUtils.MakeVariableRef(":")));
                                    }
                                }
                                break;
                            case QValue.Types.QVT_FUNCTION:
                                // Slicing a function value yields a plain vector type.
                                return ValueFromTypeInfo(QTypeInfo.Vec);
                            default:
                                return ValueFromTypeInfo(QTypeInfo.Unspecified);
                        }

                        // With several indices, the size flags become the slicing positions. In
                        // (1, :, :), dimensions 1 and 2 slice, giving bits 0b110.
                        if (ptmpm.indices.Length > 1)
                        {
                            outType.sizeFlags = 0;
                            for (int i = 0; i < valSlice.Length; i++)
                                if (valSlice[i])
                                    outType.sizeFlags |= (QTypeInfo.SizeFlags)(1 << i);
                        }

                        return ValueFromTypeInfo(outType);
                    }

                    case QValue.Types.QVT_MEMBER_REF:
                        {
                            var ptm = (QMemberRef)value.value;
                            switch (ptm.obj.type)
                            {
                                case QValue.Types.QVT_TYPEDOBJECT:
                                case QValue.Types.QVT_UNTYPEDOBJECT:
                                {
			                        var cobj = TypeInfoFromValue(ptm.obj).typedObjectDef;
			                        // A missing class definition or a null pointer leaves the
			                        // member type unknown without an error.
			                        if (cobj == null || IsNullPointer(ptm.obj))
			                            return ValueFromTypeInfo(QTypeInfo.Unspecified);

                                    TypedFieldInfo field_v;
                                    if(!cobj.fields.TryGetValue(ptm.memberName, out field_v))
			                        {
			                            // A field not in the class's field table but confirmed by
			                            // the expression optimizer yields Unspecified silently.
			                            // Anything else is reported as a missing field.
			                            if (ctx.compiler.ExpressionOptimizer.FieldExists(cobj, ptm.memberName))
			                                return ValueFromTypeInfo(QTypeInfo.Unspecified);
			                            ctx.RaiseError(string.Format("Class `{0}` does not contain a field with name `{1}`!", cobj.name, ptm.memberName));
                                        return ValueFromTypeInfo(QTypeInfo.Unspecified);
			                        }
			                        if(ptm.indices.Length == 0)
			                            return ValueFromTypeInfo(field_v.type);
                                    // Indexed member access is typed by evaluating a slice of the
                                    // field's type through this same method.
                                    return Evaluate(new QMatrixSliceRef(ValueFromTypeInfo(field_v.type), ptm.indices), generateException, trackClosureVariables);
                                }
                                case QValue.Types.QVT_VARIABLE_REF:
                                {
			                        // The class definition is taken from the reference's type
			                        // info. An unknown class or field yields Unspecified without
			                        // an error.
			                        var qti2 = TypeInfoFromValue(ptm.obj);
			                        var cobj = qti2.typedObjectDef;
			                        if (cobj != null && cobj.fields.TryGetValue(ptm.memberName, out var field_v))
			                        {
			                            if (ptm.indices.Length == 0)
			                                return ValueFromTypeInfo(field_v.type);
			                            return Evaluate(new QMatrixSliceRef(ValueFromTypeInfo(field_v.type),
			                                ptm.indices), generateException, trackClosureVariables);
			                        }
                                    return ValueFromTypeInfo(QTypeInfo.Unspecified);
                                }
                                case QValue.Types.QVT_VOID: // no LHS, i.e. x.[1:3] = ...
                                    return ValueFromTypeInfo(QTypeInfo.Unspecified);
                                default:
                                    // Reports the error, and then the member reference itself is
                                    // returned unchanged at the end.
                                    ctx.RaiseError("Member access is only allowed for objects!");
                                    break;
                            }                            
                            break;
                        }
                }
                return value;
            }

            private static int CountIndices(QValue[] indices)
            {
                // A multi-variable reference counts once for each of its refs, so [scalar,
                // multivar with 2 refs] counts 3.
                return indices.Sum(ind => ind.type != QValue.Types.QVT_MULTIVAR_REF ? 1 : ((QMultiVarRef)ind.value).refs.Length);
            }

            /// <summary>
            /// Uses the stack's own `generateException` setting and always tracks closure
            /// variables.
            /// </summary>
            public QValue Evaluate(QValue value)
            {
                return Evaluate(value, generateException, true);
            }

            /// <summary>
            /// Registers an outer-scope variable as a closure variable of the local context.
            /// Type-info values, declared-only variables, filtered type parameters, reducing,
            /// generic or overloaded functions, and `":"` are skipped.
            /// </summary>
            public void TrackClosureVariable(ref VariableInfo varInfo, InstructionNode instruction)
            {
                var varType = varInfo.TypeInfo;
                var type = varInfo.type;
                if (varType.flags.HasFlag(QTypeInfo.Flags.TypeInfo))
                    return;
                if(varInfo.flags.HasFlag(VariableInfo.Flags.DeclaredOnly))
                    return;

                // do not track type params
                if (type.type == QValue.Types.QVT_TYPEINFO)
                {
                    if (contexts.LocalContext.fd == null || contexts.LocalContext.fd.functionType == FunctionTypes.HostFunction || QTypeInfo.InternalTypeNames.Contains(varInfo.name))
                        return;
                }

                if (type.type == QValue.Types.QVT_FUNCTION)
                {
                    if (((FunctionDescriptor) type.value).flags.HasFlag(FunctionFlags.ApplyReductions))
                        return;
                    if (((FunctionDescriptor) type.value).typeArgs.Length > 0)
                        return;
                    if (varInfo.flags.HasFlag(VariableInfo.Flags.IsOverloaded))
                        return;
                }
                else if (type.type == QValue.Types.QVT_UNTYPEDOBJECT)
                {
                    // A non-pointer untyped object type is replaced by its pointer reference type
                    // in the payload of the variable's stored type.
                    if (!varType.IsPointer)
                    {
                        varType = varType.GetPointerReferenceType();
                        varInfo.type.value = varType;
                    }
                }

                if (varInfo.name == ":")
                    return;

                // The access is first marked on the outer record. When the local function has the
                // variable's own name, nothing more is done.
                varInfo.MarkAccess(false, instruction);
                var context = contexts.LocalContext;
                if (context.fd.name == varInfo.name)
                    return;
                // The local context gets a copy without accesses under the same name, so later
                // lookups find it locally first. Because `varInfo` is passed by ref, the caller
                // continues with this copy.
                varInfo = varInfo.CloneWithoutAccesses();
                context[varInfo.name] = varInfo;
                // The history entry captures the copy before it is marked, with an access count of
                // 0 and the outer record's closure mark.
                context.variableHistory.Push(new VariableHistoryItem
                {
                    varName = varInfo.name, varType = varInfo.type, accessCount = varInfo.accesses.Count,
                    flags = varInfo.flags, isClosureVariable = varInfo.isClosureVariable
                });
                varInfo.isClosureVariable = true;
                varInfo.MarkAccess(false, instruction);
            }

            /// <summary>
            /// Pushes without evaluation; the value is typed only when `PopValue` or `Evaluate` is
            /// applied.
            /// </summary>
            public void PushValue(QValue value)
            {
                stack.Push(value);
            }

            /// <summary>
            /// Starts a new frame at the current count, just as `ContextStack.SaveState` does.
            /// </summary>
            public void PushContext()
            {
                topStack.Push(stack.Count);
                topStack_element = stack.Count;
            }

            /// <summary>
            /// Drops values above the floor without evaluating them, so no errors are raised and no
            /// closure variables are tracked.
            /// </summary>
            public void Clear()
            {
                int pos = topStack_element;
                while (stack.Count > pos)
                    stack.Pop();
            }

            /// <summary>
            /// Evaluates each dropped value, so undefined variables are still reported and outer
            /// variables are still tracked.
            /// </summary>
            public void ClearWithPopValue()
            {
                int pos = topStack_element;
                while (stack.Count > pos)
                    PopValue();
            }

            public void PushVariadicValue(IEnumerable<QValue> variadicValues)
            {
                // adds a variadic reference that is resolved by the next operation (function call, assignment)
                stack.Push(new QValue(QValue.Types.QVT_MULTIVAR_REF, new QMultiVarRef(variadicValues.ToArray())));
            }

            /// <summary>
            /// When a multi-variable reference is among the top `argCount` values, those values are
            /// popped and pushed back with each reference expanded in place. Example: a
            /// bottom-to-top stack of [a, M{x,y,z}] with `argCount` 2 becomes a, x, y, z with
            /// `argCount` 4.
            /// </summary>
            public void ExpandVariadicValues(ref int argCount)
            {
                var topValues = stack.Take(argCount).ToArray();
                if (topValues.Any(a => a.type == QValue.Types.QVT_MULTIVAR_REF))
                {
                    // `Stack<T>` enumerates from top down, so reversing restores bottom-to-top
                    // order before re-pushing.
                    Array.Reverse(topValues);
                    for (int i = 0; i < argCount; i++)
                        stack.Pop();

                    foreach (var topValue in topValues)
                    {
                        // we have a variadic value somewhere
                        if (topValue.type == QValue.Types.QVT_MULTIVAR_REF)
                        {
                            var variadicValues = ((QMultiVarRef)topValue.value).refs;
                            Push(variadicValues);
                            // An empty reference lowers `argCount` by 1.
                            argCount += variadicValues.Length - 1; // - variadic placeholder
                        }
                        else
                            stack.Push(topValue);
                    }
                }
            }

            /// <summary>
            /// Must match an earlier `PushContext`. It clears the frame without evaluation and
            /// restores the previous floor.
            /// </summary>
            public void PopContext()
            {
                Clear();
                topStack.Pop();
                topStack_element = topStack.Peek();
            }

            public void Push(QValue value)
            {
                stack.Push(value);
            }

            /// <summary>
            /// The `foreach` casts each element to `QValue` and throws `InvalidCastException` on
            /// any other object. Elements are pushed in array order, so the last one ends up on
            /// top.
            /// </summary>
            public void Push(object[] value)
            {
                foreach (QValue v in value)
                    stack.Push(v);
            }

            public void Push(QValue[] value)
            {
                foreach (QValue v in value)
                    stack.Push(v);
            }

            public QValue Peek()
            {
                return stack.Peek();
            }

            /// <summary>
            /// Compares `Count` with the floor plus `count`. With a floor of 3 and a count of 2,
            /// `Count` must be at least 5.
            /// </summary>
            public bool CanPop(int count)
            {
                return Count >= (topStack_element + count);
            }

            public bool CanPeek
            {
                get { return Count > topStack_element; }
            }

            /// <summary>
            /// Respects the frame floor, unlike `Peek`, which reads the top even when it belongs to
            /// an enclosing frame.
            /// </summary>
            public bool TryPeek(out QValue value)
            {
                if (!CanPeek) { value = default(QValue); return false; }
                value = Peek();
                return true;
            }
        }
    }
}
