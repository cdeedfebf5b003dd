/*
 * Rewrites array and vector accesses inside a kernel body's expression trees into calls to
 * accessor functions chosen from each array's access modifier, with unaligned variants where
 * alignment of the access cannot be shown. Transform walks each usable expression of the kernel
 * body inside a pushed loop context and passes it to AddExplicitBoundaryAccessors, which visits
 * nodes parent-first and rewrites stores, reads and member reads in place. IsMemAccessAligned,
 * helped by the interval analysis in AnalyzeOffset, decides alignment; the getter and setter
 * choosers return a function name plus an indexing transform. ApplyIndexingTransform then wraps
 * indices in mirror_ext, periodize or clamp calls, and changed kernels get their constants
 * precalculated.
 */
using System;
using System.Linq;
using System.ComponentModel;


using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;

using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.KernelTransforms {
    /// <summary>
    /// The boundary accessor transform replaces vector/matrix accessors by the right functions
    /// (such as <c>$getsafe</c>). This transform is necessary in order to get the correct
    /// boundary handling.
    /// </summary>
    [KernelTransform("Boundary accessor pass", userVisible = false)]
    [Description("The boundary accessor transform replaces vector/matrix accessors by the right functions\n" +
          "          (such as $getsafe). This transform is necessary in order to get the correct\n" +
          "          boundary handling.")]
    public class BoundaryAccessorTransform : KernelTransformBase {

        /// <summary>
        /// Selects the wrapper ApplyIndexingTransform puts around each index: None leaves indices
        /// as they are, Circular uses periodize, Mirror uses mirror_ext, and Clamped uses clamp
        /// with the size reduced by one to give the last valid position.
        /// </summary>
        enum IndexingTransforms { None, Circular, Mirror, Clamped }


        public BoundaryAccessorTransform() {
        }

        /// <summary>
        /// Returns true when at least one expression of the kernel body was rewritten. Every
        /// expression is treated as part of a KernelFunction, so the host-function exceptions in
        /// the choosers do not apply on this path.
        /// </summary>
        public override bool Transform(KernelTransformData ktd) {

            // Accumulates over all expressions; a later expression that needs no change does not
            // reset it.
            bool modified = false;
            CompilerSettings compilerSettings = ktd.compiler.Settings;

            try {
                // The loop context is pushed before any variable type lookups through ktd and
                // popped in the finally block, so an exception thrown during rewriting (such as
                // NotSupportedException from the alignment analysis) still leaves the context
                // stack balanced.
                ktd.PushLoopContext();

                foreach (InstructionNodes.Expression node in ktd.kernelBody.OfType<InstructionNodes.Expression>()) {
                    // Nops, expression nodes without a tree and code attributes are skipped and do
                    // not affect the result.
                    if (node.IsNop() || node.Expr == null || node.IsCodeAttribute())
                        continue;
                    // ktd serves as the context provider for local variable types and compiler
                    // messages; the node's line number is attached to every warning or information
                    // message raised for this expression.
                    if (AddExplicitBoundaryAccessors(node.Expr, ktd, FunctionTypes.KernelFunction, compilerSettings, node.LineNumber, ktd.TargetPlatform)) {
                        modified = true;
                    }
                }

                if (modified) {
                    // The range push limits constant precalculation to the kernel body; the
                    // rewrites add constant pieces such as the 1 subtracted for clamping, the
                    // dimension range for size and constant element indices from unpacking.
                    ktd.codeBlock.PushRange(ktd.kernelBody);
                    ktd.codeBlock.PrecalculateConstants();
                    ktd.codeBlock.PopRange();
                }
            } finally {
                ktd.PopLoopContext();
            }

            // False means the kernel body was left as it was and no precalculation ran.
            return modified;
        }


        /// <summary>
        /// Adds explicit boundary accessor functions at code positions where
        /// accessors are used without custom boundary handling. These accessors
        /// are replaced with <c>$putsafe</c> or <c>$getsafe</c> function calls.
        /// </summary>
        public static bool AddExplicitBoundaryAccessors(ExpressionTreeNode node, IContextProvider contextProvider, FunctionTypes containingFunctionType, CompilerSettings compilerSettings, LineNumberRange lineNumber, PlatformTargets platformTargets = PlatformTargets.Default) {

            // Captured and set by the visitor delegate below; it becomes true on the first rewrite
            // and stays true.
            bool modified = false;

            // Parent-first order lets a node be rewritten before its children are visited; the
            // delegate returns true to keep descending, and the concatenation and cell array
            // constructor cases return false to skip their subtrees.
            node.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, delegate(ExpressionTreeNode n) {


                switch (n.symbol.type) {

                    case SymbolTypes.Operator:
                        // An OP_INDEX operator is a store: its first child is the indexed target
                        // and its last child the value written, so it is rewritten into a setter
                        // call laid out as array reference, indices, value.
                        if (n.symbol.IsOperator(OperatorTypes.OP_INDEX)) {

                            var leftArg = n.children.First();

                            // Plain named target such as a(i, j) = v, whose children hold only the
                            // indices.
                            if (leftArg.symbol.type == SymbolTypes.Variable && !string.IsNullOrEmpty(leftArg.GetVariableName())) {

                                var typeInfo = contextProvider.GetLocalVariableType(n.children.First().GetVariableName());
                                // Alignment is judged from the target's own element type and its
                                // last index, against the declared type of the array variable.
                                var memAccessAligned = IsMemAccessAligned(leftArg, typeInfo, compilerSettings, contextProvider.Compiler.ShowInformation, lineNumber);
                                // Host functions get no warning, nor do fixed-size matrix and
                                // vector types.
                                if (!memAccessAligned && containingFunctionType != FunctionTypes.HostFunction && !IsFixedSizedMatrixType(typeInfo)) {
                                    WarnUnalignedMemoryAccess(contextProvider, n, lineNumber);
                                }
                                string getFunctionName; IndexingTransforms indexingTransform;
                                // The setter chooser returns false when no function applies, for
                                // example in a host function with no modifier and an aligned
                                // access, and then the store keeps its operator form.
                                if (typeInfo != null && GetBoundarySetterForTypeModifier(typeInfo.access_modifier, containingFunctionType, memAccessAligned, out getFunctionName, out indexingTransform)) {

                                    // Example: a(i, j) = v gives leftArg children [i, j], so the
                                    // new array is length 4 laid out as [a, i, j, v] and the call
                                    // gets 4 arguments.
                                    var newNodeChildren = new ExpressionTreeNode[2 + leftArg.children.Length];
                                    Array.Copy(leftArg.children, 0, newNodeChildren, 1, leftArg.children.Length);
                                    // A fresh variable node is made for the array because leftArg
                                    // itself is dropped from the tree; its indices are moved into
                                    // slots 1 onward.
                                    newNodeChildren[0] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, leftArg.symbol.value), typeInfo);       // reference to left array argument
                                    newNodeChildren[newNodeChildren.Length - 1] = n.children.Last();                                                   // content right array argument
                                    n.children = newNodeChildren;

                                    // The symbol is changed on the existing node so its parent
                                    // keeps pointing at the same object.
                                    n.symbol.Set(new Symbol(SymbolTypes.Function, getFunctionName, newNodeChildren.Length));

                                    // isGet false tells the transform that the last child is the
                                    // stored value and not an index.
                                    ApplyIndexingTransform(n, indexingTransform, isGet: false);

                                    modified = true;
                                }

                            } else if (leftArg.symbol.type == SymbolTypes.ArrayIndexer) {

                                // Here the indexer's first child is the array expression itself
                                // followed by the indices, so all of its children are copied from
                                // slot 0 with no extra reference. When it is not a plain variable
                                // reference, the type comes from the expression's own TypeInfo.
                                var isVariableRef = leftArg.children[0].IsVariableRef(out string variableName);

                                var typeInfo = !isVariableRef ? leftArg.children[0].TypeInfo : contextProvider.GetLocalVariableType(variableName);
                                var memAccessAligned = IsMemAccessAligned(leftArg, typeInfo, compilerSettings, contextProvider.Compiler.ShowInformation, lineNumber);
                                if (!memAccessAligned && containingFunctionType != FunctionTypes.HostFunction && !IsFixedSizedMatrixType(typeInfo)) {
                                    WarnUnalignedMemoryAccess(contextProvider, n, lineNumber);
                                }
                                string setFunctionName; IndexingTransforms indexingTransform;
                                if (typeInfo != null && GetBoundarySetterForTypeModifier(typeInfo.access_modifier, containingFunctionType, memAccessAligned, out setFunctionName, out indexingTransform)) {     // right hand side uses a vector accessor

                                    // Example: indexer children [a, i, j] plus value v give [a, i,
                                    // j, v], a 4-argument setter call.
                                    var newNodeChildren = new ExpressionTreeNode[1 + leftArg.children.Length];
                                    Array.Copy(leftArg.children, 0, newNodeChildren, 0, leftArg.children.Length);
                                    newNodeChildren[newNodeChildren.Length - 1] = n.children.Last();                                                                                       // content right array argument
                                    n.children = newNodeChildren;

                                    n.symbol.Set(new Symbol(SymbolTypes.Function, setFunctionName, newNodeChildren.Length));

                                    ApplyIndexingTransform(n, indexingTransform, isGet: false);

                                    modified = true;
                                }
                            } else if (leftArg.symbol.type == SymbolTypes.MemberReference && leftArg.children.Length > 1) {

                                // Member store such as obj.f(i) = v: child 0 is the object and the
                                // rest are indices; the field type comes from the object's typed
                                // definition, or Unspecified when the object has no definition or
                                // no such field.
                                var objectType = leftArg.children[0].TypeInfo;
                                var fieldName = leftArg.GetVariableName();
                                QTypeInfo fieldType = objectType.typedObjectDef != null && objectType.typedObjectDef.fields.TryGetValue(fieldName, out var field) ? field.type : QTypeInfo.Unspecified;

                                var memAccessAligned = IsMemAccessAligned(leftArg, fieldType, compilerSettings, contextProvider.Compiler.ShowInformation, lineNumber);
                                if (!memAccessAligned && containingFunctionType != FunctionTypes.HostFunction && !IsFixedSizedMatrixType(fieldType)) {
                                    WarnUnalignedMemoryAccess(contextProvider, leftArg, lineNumber);
                                }
                                if (fieldType != null && GetBoundarySetterForTypeModifier(fieldType.access_modifier, containingFunctionType, memAccessAligned, out var setFunctionName, out var indexingTransform)) {     // right hand side uses a vector accessor

                                    var newNodeChildren = new ExpressionTreeNode[1 + leftArg.children.Length];
                                    // Indices are copied from slot 1 unchanged, and slot 0 gets a
                                    // field reference built from the object and field name, so
                                    // obj.f(i) = v becomes setter(obj.f, i, v).
                                    Array.Copy(leftArg.children, 1, newNodeChildren, 1, leftArg.children.Length - 1);
                                    newNodeChildren[0] = leftArg.children[0].MakeFieldRefExpr(fieldName, fieldType);
                                    newNodeChildren[newNodeChildren.Length - 1] = n.children.Last();
                                    n.children = newNodeChildren;

                                    n.symbol.Set(new Symbol(SymbolTypes.Function, setFunctionName, newNodeChildren.Length));

                                    ApplyIndexingTransform(n, indexingTransform, isGet: false);

                                    modified = true;
                                }
                            }
                        } else if (n.symbol.IsAssignmentOperator()) {
                            // Assignment to a named variable with indices: the target keeps its
                            // form, and only its index expressions are wrapped, and only when the
                            // modifier asks for mirror, circular or clamped handling.
                            var n_first = n.children.First();
                            // The symbol value is read as the variable name and must be non-empty.
                            if (n_first.symbol.type == SymbolTypes.Variable && ((string)n_first.symbol.value).Length > 0) {
                                var target = n.children.First();
                                var typeInfo = contextProvider.GetLocalVariableType(target.GetVariableName());
                                var memAccessAligned = IsMemAccessAligned(target, typeInfo, compilerSettings, contextProvider.Compiler.ShowInformation, lineNumber);
                                // IsBoundaryAccessModifierRequired removes the warning for
                                // constant in-range indices into a fixed-length vector type, such
                                // as index 2 of a 4-element vector.
                                if (!memAccessAligned && containingFunctionType != FunctionTypes.HostFunction && IsBoundaryAccessModifierRequired(n, typeInfo) && !IsFixedSizedMatrixType(typeInfo)) {   // we don't warn if it's a fixed sized matrix (the compiler can compile the code with $putunchk calls).
                                    WarnUnalignedMemoryAccess(contextProvider, n, lineNumber);
                                }
                                if (typeInfo != null && IsBoundaryAccessModifierRequired(n, typeInfo) && GetBoundarySetterForTypeModifier(typeInfo.access_modifier, containingFunctionType, memAccessAligned, out var setFunctionName, out var indexingTransform) && indexingTransform != IndexingTransforms.None) {

                                    // The indices are copied into a temporary indexer expression
                                    // laid out as [array reference, indices...], the get layout
                                    // ApplyIndexingTransform expects.
                                    int newNodeChildrenLength = target.children.Length;

                                    var normalizedAccessNode = new PostFixExpressionBuilder();
                                    normalizedAccessNode.variableRef(target.GetVariableName(), typeInfo);
                                    foreach (var c in target.children) {
                                        normalizedAccessNode.val(c);
                                    }
                                    normalizedAccessNode.arrayIndexer(newNodeChildrenLength, target.TypeInfo);
                                    var normalizedAccessExpr = (ExpressionTreeNode)normalizedAccessNode;

                                    // With isGet true the transform treats every child after slot
                                    // 0 as an index, so each one is wrapped in place inside the
                                    // temporary expression.
                                    ApplyIndexingTransform(normalizedAccessExpr, indexingTransform, isGet: true);

                                    // Wrapped index i sits at slot i + 1 of the temporary
                                    // expression because slot 0 holds the array reference; it is
                                    // copied back into the target's slot i.
                                    for (int i = 0; i < newNodeChildrenLength; i++) {
                                        target.children[i].CopyFrom(normalizedAccessExpr.children[i + 1]);
                                    }

                                }

                            }

                        } else if (n.symbol.IsOperator(OperatorTypes.OP_CONCAT)) {
                            // The walk does not enter this operator's children.
                            return false;       // no boundary accessors in RHS of horizontal concat
                        }

                        break;

                    // Two-level indexer read with at least the array and one index; its first
                    // child is already the array expression, so only the symbol needs changing.
                    case SymbolTypes.Array2ndLevelIndexer:

                        if (n.children.Length > 1) {

                            // Rewritten unless it is the left side of an assignment; a node that
                            // is the assignment's second child is a read and is rewritten.
                            if (n.parent == null || !n.parent.symbol.IsAssignmentOperator() || object.ReferenceEquals(n, n.parent.children[1])) {     // it's not a LHS assignment or it's on RHS of the LHS assignment

                                var isVariableRef = n.children[0].IsVariableRef(out var variableName);

                                var typeInfo = !isVariableRef ? n.children[0].TypeInfo : contextProvider.GetLocalVariableType(variableName);
                                var memAccessAligned = IsMemAccessAligned(n, typeInfo, compilerSettings, contextProvider.Compiler.ShowInformation, lineNumber);
                                // Without a known type there is no modifier to choose from, so the
                                // node is left as it is.
                                if (typeInfo == null)
                                    break;

                                // In GPU kernel functions, arrays whose modifier includes out but
                                // neither circular nor mirror keep their plain indexing.
                                if (IsGPUHWTexAccelerated(containingFunctionType, platformTargets, typeInfo)) {
                                    // do not add boundary handling (implicit boundary handling)
                                    break;
                                }

                                if (!memAccessAligned && containingFunctionType != FunctionTypes.HostFunction && !IsFixedSizedMatrixType(typeInfo)) {
                                    WarnUnalignedMemoryAccess(contextProvider, n, lineNumber);
                                }

                                // The getter chooser returns false for out-modified arrays and, in
                                // host functions, for arrays without a modifier that are aligned.
                                if (GetBoundaryGetterForTypeModifier(typeInfo.access_modifier, containingFunctionType, memAccessAligned, out var getFunctionName, out var indexingTransform)) {

                                    // We need to replace the array index operation
                                    // Before:
                                    //             indexed_array[...]
                                    // After:
                                    //             $getsafe(indexed_array, ...)
                                    //
                                    n.symbol.Set(new Symbol(SymbolTypes.Function, getFunctionName, n.symbol.num_args + 1));      // +1 because the first argument is the array reference
                                    // isGet true: every child after the array reference is an
                                    // index.
                                    ApplyIndexingTransform(n, indexingTransform, isGet: true);
                                    modified = true;
                                }
                            }
                        }
                        break;

                    // Single-level read such as a(i), whose children are only the indices; the
                    // variable name is taken from the node itself.
                    case SymbolTypes.ArrayIndexer:

                        if (n.IsArrayIndexer()) {

                            if (n.parent == null || !n.parent.symbol.IsAssignmentOperator() || object.ReferenceEquals(n, n.parent.children[1])) {     // it's not a LHS assignment or it's on RHS of the LHS assignment

                                var variableName = n.GetVariableName();

                                // Type from the local variable table; null means the node is left
                                // as it is.
                                var typeInfo = contextProvider.GetLocalVariableType(variableName);
                                var memAccessAligned = IsMemAccessAligned(n, typeInfo, compilerSettings, contextProvider.Compiler.ShowInformation, lineNumber);
                                if (typeInfo == null)
                                    break;

                                // variables starting in @ symbol are temporary objects
                                if (variableName.StartsWith("@"))
                                    break;

                                if (IsGPUHWTexAccelerated(containingFunctionType, platformTargets, typeInfo)) {
                                    // do not add boundary handling (implicit boundary handling)
                                    break;
                                }

                                if (!memAccessAligned && containingFunctionType != FunctionTypes.HostFunction && IsBoundaryAccessModifierRequired(n, typeInfo) && !IsFixedSizedMatrixType(typeInfo)) {   // we don't warn if it's a fixed sized matrix (the compiler can compile the code with $getunchk calls).
                                    WarnUnalignedMemoryAccess(contextProvider, n, lineNumber);
                                }

                                // Constant in-range indices into fixed-length vectors keep plain
                                // indexing even when a modifier would select a function.
                                if (IsBoundaryAccessModifierRequired(n, typeInfo) && GetBoundaryGetterForTypeModifier(typeInfo.access_modifier, containingFunctionType, memAccessAligned, out var getFunctionName, out var indexingTransform)) {

                                    // We need to replace the array index operation
                                    // Before:
                                    //             indexed_array(...)
                                    // After:
                                    //             $getsafe(indexed_array, ...)
                                    //
                                    var newNodeChildren = new ExpressionTreeNode[1 + n.children.Length];
                                    // Indices shift to slots 1 onward so slot 0 can take the array
                                    // reference; a(i) becomes getter(a, i) with 2 arguments.
                                    Array.Copy(n.children, 0, newNodeChildren, 1, n.children.Length);
                                    newNodeChildren[0] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, n.symbol.value), typeInfo);       // reference to left array argument

                                    // The replacement is built on a deep copy and copied back into
                                    // n, so n keeps its identity in the parent while taking the
                                    // new symbol and children.
                                    var newNode = n.DeepCopy();
                                    newNode.children = newNodeChildren;
                                    newNode.symbol.Set(new Symbol(SymbolTypes.Function, getFunctionName, newNodeChildren.Length));
                                    n.CopyFrom(newNode);

                                    ApplyIndexingTransform(n, indexingTransform, isGet: true);
                                    modified = true;
                                }
                            }
                        }
                        break;

                    // Member read such as obj.f(i): child 0 is the object and the remaining
                    // children are indices, so at least one index is present.
                    case SymbolTypes.MemberReference:

                        if (n.children.Length > 1) {

                            var objectType = n.children[0].TypeInfo;
                            var fieldName = n.GetVariableName();
                            // Field type from the object's typed definition, or Unspecified when
                            // the definition or field is missing.
                            QTypeInfo fieldType = objectType.typedObjectDef != null && objectType.typedObjectDef.fields.TryGetValue(fieldName, out var field) ? field.type : QTypeInfo.Unspecified;
                            var memAccessAligned = IsMemAccessAligned(n, fieldType, compilerSettings, contextProvider.Compiler.ShowInformation, lineNumber);

                            if (fieldType == null)
                                break;

                            if (!memAccessAligned && containingFunctionType != FunctionTypes.HostFunction && !IsFixedSizedMatrixType(fieldType)) {
                                WarnUnalignedMemoryAccess(contextProvider, n, lineNumber);
                            }

                            if (GetBoundaryGetterForTypeModifier(fieldType.access_modifier, containingFunctionType, memAccessAligned, out var getFunctionName, out var indexingTransform)) {

                                // We need to replace the array index operation
                                // Before:
                                //             SomeModule.variableName(...)
                                // After:
                                //             $getsafe(SomeModule.variableName, ...)
                                //
                                n.symbol.Set(new Symbol(SymbolTypes.Function, getFunctionName, n.symbol.num_args + 1));      // +1 because the first argument is the array reference
                                // Replacing the object in slot 0 with a field reference turns
                                // obj.f(i) into getter(obj.f, i) without moving the indices.
                                n.children[0].CopyFrom(n.children[0].MakeFieldRefExpr(fieldName, fieldType));
                                ApplyIndexingTransform(n, indexingTransform, isGet: true);
                                modified = true;
                            }
                        }
                        break;

                        // we stop for dataset initializations
                    case SymbolTypes.CellArrayConstructor:
                        // Returning false leaves the constructor's subtree unvisited.
                        return false;
                }

                // Any other node lets the walk continue into its children.
                return true;
            });

            return modified;
        }

        /// <summary>
        /// A type counts as fixed-size when it carries a vector length or a fixed matrix size;
        /// unaligned-access warnings are suppressed for such types.
        /// </summary>
        private static bool IsFixedSizedMatrixType(QTypeInfo arrayTypeInfo) {
            return arrayTypeInfo.typeLength.HasValue || (arrayTypeInfo.fixedMatrixSize != null);
        }

        /// <summary>
        /// Analyzes the alignment of the memory access (a matrix or vector access).
        /// </summary>
        /// <param name="node">the node to analyze alignment for (usually an array access)</param>
        /// <returns>True if the access is aligned, otherwise false</returns>
        private static bool IsMemAccessAligned(ExpressionTreeNode node, QTypeInfo arrayType, CompilerSettings compilerSettings, ShowInformationDelegate showInformation, LineNumberRange lineNumber) {
            // leftArg is the type of the value the access reads or writes, while arrayType is the
            // container being indexed; only vector-valued accesses are checked.
            var leftArg = node.TypeInfo;

            // A missing length gives 0, which falls under the scalar case and counts as aligned.
            int vectorWidth = leftArg.typeLength ?? 0;
            int elemWidthInByte = 1;
            int alignment = 1;

            // nothing to enforce for a scalar
            if (vectorWidth <= 1)
                return true;

            // check alignment of the vector
            if (arrayType.typeParameters.IsNullOrEmpty()) {
                // Without type parameters the element width follows the scalar type setting:
                // Single 4 bytes, Double 8, anything else 2; complex scalars double these for
                // their two parts.
                var scalarType = compilerSettings.typeEnvironment.ScalarType;
                if (leftArg.typeSpec == QValue.Types.QVT_COMPLEXSCALAR) {
                    elemWidthInByte = scalarType == ScalarTypes.Single ? 8 : scalarType == ScalarTypes.Double ? 16 : 4;
                } else {
                    elemWidthInByte = scalarType == ScalarTypes.Single ? 4 : scalarType == ScalarTypes.Double ? 8 : 2;
                }
            } else {
                // Typed arrays take their width from the element's integer precision bits.
                var elementType = arrayType.GetElementType();
                // Only the integer precision code selects the width. Any other code throws
                // NotSupportedException, so new element types must be added here.
                switch (elementType.flags & QTypeInfo.Flags.Integer_PrecisionMask) {
                    case QTypeInfo.Flags.Integer_uint8:
                    case QTypeInfo.Flags.Integer_int8:
                        elemWidthInByte = 1;
                        break;
                    case QTypeInfo.Flags.Integer_uint16:
                    case QTypeInfo.Flags.Integer_int16:
                        elemWidthInByte = 2;
                        break;
                    // Element types with no integer precision bits set count as 4 bytes wide.
                    case QTypeInfo.Flags.None:
                    case QTypeInfo.Flags.Integer_uint32:
                    case QTypeInfo.Flags.Integer_int32:
                        elemWidthInByte = 4;
                        break;
                    case QTypeInfo.Flags.Integer_uint64:
                    case QTypeInfo.Flags.Integer_int64:
                        elemWidthInByte = 8;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            // Required alignment in elements: 1-, 2- and 4-byte elements use the vector width for
            // widths 2 and 4 (4-byte also for 8), and 8-byte elements use 2 for widths 2 and 4.
            // Example: a 4-wide vector of 4-byte elements needs alignment 4; a 3-wide vector keeps
            // 1.
            switch (elemWidthInByte) {
                case 1:
                    if (vectorWidth == 2 || vectorWidth == 4) {
                        alignment = vectorWidth;
                    }
                    break;
                case 2:
                    if (vectorWidth == 2 || vectorWidth == 4) {
                        alignment = vectorWidth;
                    }
                    break;
                case 4:
                    if (vectorWidth == 2 || vectorWidth == 4 || vectorWidth == 8) {
                        alignment = vectorWidth;
                    }
                    break;
                case 8:
                    if (vectorWidth == 2 || vectorWidth == 4) {
                        alignment = 2;
                    }
                    break;
            }

            // Widths not in the table keep alignment 1 and are treated as aligned.
            if (alignment == 1)
                return true;

            // get the info from the matrix type if it is a matrix
            var assumeVectorAlignment = compilerSettings.VectorAlignmentAssumption;
            // Under the Default setting a multi-dimensional array whose last-dimension size can be
            // inferred must have that size divisible by the alignment; a size of 10 with alignment
            // 4 leaves remainder 2 and gives unaligned.
            if (assumeVectorAlignment == VectorAlignmentAssumptions.Default && arrayType.max_dims > 1 && arrayType.TryInferMatrixSizeAlongDim(arrayType.max_dims - 1, out var vectorAlignmentFromMatrixSize)) {
                if (vectorAlignmentFromMatrixSize % alignment > 0)      // the the matrix x dimension is a multiple of the element type we can assume a more enforced alignment
                    return false;
            }

            // Under Default with no inferable size, an information message (number 25) is shown
            // and the check goes on to the index test, assuming the rows themselves are aligned.
            if (assumeVectorAlignment == VectorAlignmentAssumptions.Default && arrayType.max_dims > 1 && !arrayType.TryInferMatrixSizeAlongDim(arrayType.max_dims - 1, out vectorAlignmentFromMatrixSize)) {
                showInformation(lineNumber, printToConsole: true, CompilerMessage.Types.Information, 25, "Array alignment could not determined from the context. Optimistically assuming aligned access. Make sure that the last dimension of the matrix is a multiple of the alignment ({0}), or change the compiler setting COMPILER_VECTORALIGNMENT to 'Unaligned'", alignment);
            }

            // unknown alignment or alignment which forces a strict memory alignment
            if (assumeVectorAlignment == VectorAlignmentAssumptions.Unaligned && arrayType.max_dims > 1) {
                if (!arrayType.TryInferMatrixSizeAlongDim(arrayType.max_dims - 1, out vectorAlignmentFromMatrixSize) || vectorAlignmentFromMatrixSize % alignment > 0)
                    return false;
            }

            // The last index decides the outcome: its analysed lower bound must be a multiple of
            // the alignment. Example with alignment 4: index 8 passes, 6 fails, and an
            // unanalysable index such as a loop variable fails.
            var lastIdx = node.children.Last();
            if (AnalyzeOffset(lastIdx, out var lbound, out var ubound, alignment) && (lbound % alignment) == 0) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Computes a lower and upper bound for an integer index expression, returning false when
        /// the expression is not made only of the supported forms. Constants, sums, differences,
        /// negations, constant ranges and multiplication of a const scalar by a constant factor are
        /// handled.
        /// </summary>
        private static bool AnalyzeOffset(ExpressionTreeNode offset, out int lbound, out int ubound, int alignment) {

            // Both bounds start at 0; for the multiply case they stay at 0, which is a multiple of
            // every alignment.
            lbound = ubound = 0;
            switch (offset.symbol.type) {

                case SymbolTypes.Scalar:
                    if (!offset.IsConstantInt(out lbound))
                        return false;

                    // A constant integer gives an exact interval, e.g. [8, 8].
                    ubound = lbound;
                    break;

                case SymbolTypes.Operator: {
                        if (offset.symbol.IsOperator(OperatorTypes.OP_ADD)) {
                            // Bounds of every operand are added; one unanalysable operand fails
                            // the whole sum. Example: 4*k + 8 with alignment 4 gives [0, 0] + [8,
                            // 8] = [8, 8].
                            foreach (var child in offset.children) {
                                if (!AnalyzeOffset(child, out var elbound, out var eubound, alignment))
                                    return false;
                                lbound += elbound;
                                ubound += eubound;
                            }
                        } else if (offset.symbol.IsOperator(OperatorTypes.OP_SUB)) {
                            if (!AnalyzeOffset(offset.children[0], out var elbound, out var eubound, alignment))
                                return false;
                            lbound += elbound;
                            ubound += eubound;
                            if (!AnalyzeOffset(offset.children[1], out elbound, out eubound, alignment))
                                return false;
                            // Subtraction takes the smallest minus the largest and the largest
                            // minus the smallest: [10, 12] - [2, 3] gives [7, 10].
                            lbound -= eubound;
                            ubound -= elbound;
                        } else if (offset.symbol.IsOperator(OperatorTypes.OP_NEGATE)) {
                            if (!AnalyzeOffset(offset.children[0], out var elbound, out var eubound, alignment))
                                return false;
                            // Negation swaps and negates the bounds: [2, 5] becomes [-5, -2].
                            lbound = -eubound;
                            ubound = -elbound;
                        } else {
                            // Only two-operand products where one side is a constant integer and
                            // the other a scalar flagged Const are analysed; the constant must be
                            // a multiple of the alignment, so 2*k fails for alignment 4 and 8*k
                            // passes.
                            if (offset.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY) || offset.symbol.IsOperator(OperatorTypes.OP_MULTIPLY)) {
                                if (offset.children.Length == 2) {
                                    bool multConstant = false;
                                    if (offset.children[0].IsConstantInt(out var alignmentFactor) && offset.children[1].TypeInfo.typeSpec == QValue.Types.QVT_SCALAR && ((offset.children[1].TypeInfo.flags & QTypeInfo.Flags.Const) > 0)) {
                                        multConstant = true;
                                    } else if (offset.children[1].IsConstantInt(out alignmentFactor) && offset.children[0].TypeInfo.typeSpec == QValue.Types.QVT_SCALAR && ((offset.children[0].TypeInfo.flags & QTypeInfo.Flags.Const) > 0)) {
                                        multConstant = true;
                                    }
                                    if (multConstant) {

                                        if (alignmentFactor % alignment > 0) {      // unknown alignment forces a global array like alignment
                                            return false;
                                        }

                                        break;
                                    }
                                }
                            }

                            // Products that do not match the constant pattern fall through here
                            // and fail unless the operator is a range with constant ends, whose
                            // ends become the bounds.
                            if (offset.symbol.IsOperator(OperatorTypes.OP_DOTDOT)) {
                                if (!offset.children[0].IsConstantInt(out lbound) || !offset.children[1].IsConstantInt(out ubound))
                                    return false;
                            } else {
                                return false;       // unknown operator
                            }
                        }
                        break;
                    }
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Checks whether a vector access needs a boundary accessor or not.
        /// Constant indices that lie within the vector length do not need boundary accessors.
        /// </summary>
        private static bool IsBoundaryAccessModifierRequired(ExpressionTreeNode node, QTypeInfo nodeType) {

            // A fixed-length vector type indexed by one constant integer within 0 to length - 1
            // needs no boundary accessor; with a 4-element vector, index 3 qualifies and 4 does
            // not.
            if (nodeType.IsVecXType() && node.children.Length == 1 && node.children[0].IsConstantInt(out var idx) && idx >= 0 && idx < nodeType.typeLength.Value) {
                return false;
            }
            // The same holds for one constant vector index whose integer values all lie in range,
            // such as [0, 2] on a 4-element vector.
            if (nodeType.IsVecXType() && node.children.Length == 1 && node.children[0].TypeInfo.IsVecXType() && node.children[0].TypeInfo.constantValue.HasValue) {
                if (node.children[0].TypeInfo.constantValue.Value.value is PartiallyConstantMatrix cMatrix && cMatrix.IsConstant() && cMatrix.GetIntValues().All(c => c >= 0 && c < nodeType.typeLength.Value)) {
                    return false;
                }
            }

            return true;
        }

        private static bool IsGPUHWTexAccelerated(FunctionTypes containingFunctionType, PlatformTargets platformTargets, QTypeInfo typeInfo) {
            // True only for kernel functions on a GPU target whose array modifier includes out and
            // includes neither circular nor mirror; reads of such arrays are then left as plain
            // indexing.
            return containingFunctionType == FunctionTypes.KernelFunction && (typeInfo.access_modifier & (AccessModifiers.@out | AccessModifiers.@out)) != 0 && (typeInfo.access_modifier & (AccessModifiers.circular | AccessModifiers.mirror)) == 0 && (platformTargets & PlatformTargets.GPU) > 0;
        }

        /// <summary>
        /// Wraps each index of an accessor call in the wrapping function, passing the index and the
        /// matching size as the two arguments. Get calls carry the array in slot 0 and indices
        /// after it; set calls also carry the stored value last, so a set call with 4 children has
        /// 2 indices.
        /// </summary>
        private static void ApplyIndexingTransform(ExpressionTreeNode node, IndexingTransforms indexingTransform, bool isGet) {
            string transformFunction; bool offset1;
            switch (indexingTransform) {
                case IndexingTransforms.None:
                    return;
                case IndexingTransforms.Mirror:
                    transformFunction = "mirror_ext";
                    offset1 = false;
                    break;
                case IndexingTransforms.Circular:
                    transformFunction = "periodize";
                    offset1 = false;
                    break;
                case IndexingTransforms.Clamped:
                    transformFunction = "clamp";
                    offset1 = true;
                    break;
                default: throw new NotSupportedException();
            }

            // unpack matrix / structs

            var numIndicesInNode = node.children.Length - (isGet ? 1 : 2);

            // Single index into an array of at least one dimension: the index is wrapped against
            // the sizes of all dimensions, size(array, 0..dims-1), for multi-dimensional arrays,
            // or against numel(array) for one-dimensional ones.
            if (numIndicesInNode == 1 && node.children[0].TypeInfo.max_dims >= 1) {
                var dims = node.children[0].TypeInfo.max_dims;

                //
                // single index version, allowing the replacement of r(5) by r[:, 5].
                //
                var normalizedIndexNode = new PostFixExpressionBuilder();
                // Postfix order: index, then array and size arguments, then the size call, then
                // the wrapper, so the wrapper receives (index, size). Example: mirror on a 2-D r
                // gives mirror_ext(i, size(r, 0..1)).
                normalizedIndexNode.val(node.children[1]);
                normalizedIndexNode.val(node.children[0]);
                if (dims > 1) {
                    normalizedIndexNode.constant(0);
                    normalizedIndexNode.constant(dims - 1);
                    normalizedIndexNode.op(OperatorTypes.OP_DOTDOT, TypeUtils.VectorType(dims, true));
                    normalizedIndexNode.function("size", 2, TypeUtils.VectorType(dims, true));
                } else {
                    normalizedIndexNode.function("numel", 1, QTypeInfo.Int);
                }
                // Clamped subtracts 1 from the size so the upper limit is the last valid position,
                // e.g. clamp(i, numel(r) - 1).
                if (offset1) {
                    normalizedIndexNode.constant(1);
                    normalizedIndexNode.op(OperatorTypes.OP_SUB, TypeUtils.VectorType(dims, true));
                }

                normalizedIndexNode.function(transformFunction, num_args: 2, node.children[1].TypeInfo);
                // The wrapped expression replaces the index node in place, so the call keeps its
                // argument count.
                node.children[1].CopyFrom(normalizedIndexNode);
            } else if (numIndicesInNode > 1) {

                //
                // multi-index version, e.g. r[x, 5].
                //
                ExpandUnpack(node);
                for (int i = 1; i <= numIndicesInNode; i++) {

                    // A ':' whole-range index is left unwrapped.
                    if (node.children[i].IsVariableRef(out string name) && name == ":")
                        continue;

                    var normalizedIndexNode = new PostFixExpressionBuilder();

                    normalizedIndexNode.val(node.children[i]);
                    normalizedIndexNode.val(node.children[0]);
                    // Index i is paired with dimension i - 1 because slot 0 holds the array; the
                    // second index of a(x, y) is wrapped against size(a, 1).
                    normalizedIndexNode.constant(i - 1);
                    normalizedIndexNode.function("size", 2, QTypeInfo.Int);
                    if (offset1) {
                        normalizedIndexNode.constant(1);
                        normalizedIndexNode.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                    }

                    // vector index
                    if (node.children[i].TypeInfo.IsVecXType()) {
                        var vlen = node.children[i].TypeInfo.typeLength.Value;
                        for (int j = 0; j < vlen; j++) {
                            normalizedIndexNode.constant(1);
                        }
                        normalizedIndexNode.vectorCtor(vlen, TypeUtils.VectorType(vlen, true));
                        normalizedIndexNode.op(OperatorTypes.OP_MULTIPLY);
                    }

                    normalizedIndexNode.function(transformFunction, num_args: 2, node.children[i].TypeInfo);
                    node.children[i].CopyFrom(normalizedIndexNode);
                }
            }

        }

        /// <summary>
        /// Rebuilds a function call whose arguments include unpacked values of known length,
        /// replacing each one by indexed reads of its elements; a 3-element vector v becomes v[0],
        /// v[1], v[2], and cnt counts the new arguments. Unpacked values without a known length
        /// stay as one argument, and non-function nodes are left as they are.
        /// </summary>
        private static void ExpandUnpack(ExpressionTreeNode node) {
            if (!node.children.Any(c => c.type.type == QValue.Types.QVT_VARIADIC_VALS) || node.symbol.type != SymbolTypes.Function)   // there's no unpack argument
                return;

            var newNode = new PostFixExpressionBuilder();

            int cnt = 0;
            foreach (var c in node.children) {
                if (c.type.type == QValue.Types.QVT_VARIADIC_VALS && c.children[0].TypeInfo.typeLength.HasValue) {
                    // expand
                    var elemtype = c.children[0].TypeInfo.GetElementType();
                    for (int i = 0; i < c.children[0].TypeInfo.typeLength.Value; i++) {
                        newNode.val(c.children[0]);
                        newNode.constant(i);
                        newNode.arrayIndexer(1, elemtype);
                        cnt++;
                    }

                } else {
                    newNode.val(c);
                    cnt++;
                }
            }
            // The call is rebuilt with the same name and result type but the expanded argument
            // count, then copied into the original node.
            newNode.function(node.GetFunctionName(), cnt, node.TypeInfo);
            node.CopyFrom(newNode);
            node.UnconvertToRNF();
        }

        /// <summary>
        /// Gets a boundary getter function based on the type modifier.
        /// </summary>
        /// <remarks>
        /// Producing a result here may also have an indexing transform (in [] -> mirror(int size, int idx) )
        /// </remarks>
        private static bool GetBoundaryGetterForTypeModifier(AccessModifiers accessModifier, FunctionTypes containingFunctionType, bool aligned, out string functionName, out IndexingTransforms indexingTransform) {
            // Modifiers are tested in a fixed order, so the first matching one wins: out gives no
            // accessor; mirror, circular and clamped give $getunchk with their indexing transform;
            // then unchecked, checked and safe each give their own read. Example: mirror with an
            // unaligned access in a kernel yields $getunchk_unaligned plus the Mirror transform.
            functionName = null;
            indexingTransform = IndexingTransforms.None;

            if ((accessModifier & (AccessModifiers.@out | AccessModifiers.@out)) != 0) {
                return false;           // write access needs no boundary handling
            } else if ((accessModifier & AccessModifiers.mirror) != 0) {
                functionName = "$getunchk";
                indexingTransform = IndexingTransforms.Mirror;
            } else if ((accessModifier & AccessModifiers.circular) != 0) {
                functionName = "$getunchk";
                indexingTransform = IndexingTransforms.Circular;
            } else if ((accessModifier & AccessModifiers.clamped) != 0) {
                functionName = "$getunchk";
                indexingTransform = IndexingTransforms.Clamped;
            } else if ((accessModifier & AccessModifiers.@unchecked) != 0) {
                functionName = "$getunchk";
            } else if ((accessModifier & AccessModifiers.@checked) != 0) {
                functionName = "$getchk";
            } else if ((accessModifier & AccessModifiers.safe) != 0) {
                functionName = "$getsafe";
            } else if (containingFunctionType != FunctionTypes.HostFunction && ((accessModifier & (AccessModifiers.mirror | AccessModifiers.circular | AccessModifiers.clamped | AccessModifiers.@unchecked | AccessModifiers.@checked | AccessModifiers.safe | AccessModifiers.safe | AccessModifiers.safe)) == 0)) {
                functionName = "$getsafe";
            }

            // Outside host functions an unaligned access adds the _unaligned suffix, or falls back
            // to $getunchk_unaligned when no name was chosen yet.
            if (!aligned && containingFunctionType != FunctionTypes.HostFunction) {
                if (functionName == null) {         // functions have an aligned and unaligned version
                    functionName = "$getunchk_unaligned";
                } else {
                    functionName += "_unaligned";
                }
            }

            return functionName != null;
        }

        /// <summary>
        /// Gets a boundary setter function based on the type modifier.
        /// </summary>
        /// <remarks>
        /// Producing a result here may also have an indexing transform (in [] -> mirror(int size, int idx) )
        /// </remarks>
        private static bool GetBoundarySetterForTypeModifier(AccessModifiers accessModifier, FunctionTypes containingFunctionType, bool aligned, out string functionName, out IndexingTransforms indexingTransform) {
            // Same order as the getter without the out test or a separate safe branch: mirror,
            // circular and clamped give $putunchk with their transform, unchecked gives $putunchk
            // and checked $putchk.
            functionName = null;
            indexingTransform = IndexingTransforms.None;

            if ((accessModifier & AccessModifiers.mirror) != 0) {
                functionName = "$putunchk";
                indexingTransform = IndexingTransforms.Mirror;
            } else if ((accessModifier & AccessModifiers.circular) != 0) {
                functionName = "$putunchk";
                indexingTransform = IndexingTransforms.Circular;
            } else if ((accessModifier & AccessModifiers.clamped) != 0) {
                functionName = "$putunchk";
                indexingTransform = IndexingTransforms.Clamped;
            } else if ((accessModifier & AccessModifiers.@unchecked) != 0) {
                functionName = "$putunchk";
            } else if ((accessModifier & AccessModifiers.@checked) != 0) {
                functionName = "$putchk";
            } else if (((accessModifier & (AccessModifiers.mirror | AccessModifiers.circular | AccessModifiers.clamped | AccessModifiers.@unchecked | AccessModifiers.@checked | AccessModifiers.safe | AccessModifiers.safe | AccessModifiers.safe)) == 0) && containingFunctionType != FunctionTypes.HostFunction) {
                functionName = "$putsafe";
            }

            // As for reads, unaligned stores outside host functions take the _unaligned form, with
            // $putunchk_unaligned when no name was chosen.
            if (!aligned && containingFunctionType != FunctionTypes.HostFunction) {
                if (functionName == null) {         // functions have an aligned and unaligned version
                    functionName = "$putunchk_unaligned";
                } else {
                    functionName += "_unaligned";
                }
            }

            return functionName != null;
        }

        /// <summary>
        /// Generates a user visible performance warning.
        /// </summary>
        private static void WarnUnalignedMemoryAccess(IContextProvider contextProvider, ExpressionTreeNode node, LineNumberRange lineNumber) {
            // The hint carries the line range, the node's symbol and the expression printed as
            // text.
            contextProvider.Compiler.ShowPerformanceHint(lineNumber, node.symbol, PerformanceHints.UnalignedMemoryAccess, "Expression `{0}`: found unaligned memory access, potentially reducing the performance.", node.ToString());
        }
    }

}
