/*
 * Records which variables and array elements a piece of code reads (inputs) and writes (outputs),
 * so that two pieces of code can be checked for a data dependency. ForFunction and ForExpression
 * build a node: ForExpression walks an expression tree and sorts each variable, array-indexer or
 * declaration node by its position under its parent. IsBackwardConflict and InterferesWith compare
 * one node's outputs against another node's accesses using three-valued Kleene logic, asking a
 * truth-value solver when two scalar indices can't be told apart by their form. GetInputDomains
 * and GetOutputDomains summarise the array accesses as index ranges over the iterators of
 * enclosing for loops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Compiler.CodeFactory;
using Quasar.TypeSystem;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Computations;


namespace Quasar.Compiler.CodeFactory.DataFlow {
    /// <summary>
    /// Read/write summary of one statement or expression; the two arrays are fixed after
    /// construction, and their entries may repeat because a variable can be added both as a copy of
    /// its node and as a typed reference.
    /// </summary>
    public class DataFlowAnalysisNode {

        public readonly ExpressionTreeNode[] inputs;
        public readonly ExpressionTreeNode[] outputs;

        public DataFlowAnalysisNode (
            ExpressionTreeNode[] inputs,
            ExpressionTreeNode[] outputs
        ) {
            // The arrays are stored as given, so later changes a caller makes to them show through
            // this node.
            this.inputs = inputs;
            this.outputs = outputs;
        }

        /// <summary>
        /// Builds a dataflow node for a function
        /// </summary>
        public static DataFlowAnalysisNode ForFunction (InstructionNodes.Function function) {

            List<ExpressionTreeNode> inputs = new List<ExpressionTreeNode>();
            List<ExpressionTreeNode> outputs = new List<ExpressionTreeNode>();

            // Function assignment is the only variable assignment in a for loop
            // that has a side effect outside the for loop itself
            outputs.Add(ExpressionTreeNodeUtils.MakeVariableRef(function.Name));

            // Add closure variables to the inputs
            inputs.AddRange(
                from field in function.descriptor.closureVars.fields.Values
                select ExpressionTreeNodeUtils.MakeVariableRef(field.name, field.type)
            );

            // The function name is added without a type, and the closure fields are added with
            // their declared types.
            return new DataFlowAnalysisNode(inputs.ToArray(), outputs.ToArray());
        }

        /// <summary>
        /// Builds a dataflow node for an expression
        /// </summary>
        /// <param name="expr"></param>
        /// <param name="sizeAsConstant">
        /// If true, the input list will not contain size() function arguments
        /// </param>
        /// <returns></returns>
        public static DataFlowAnalysisNode ForExpression (
            ExpressionTreeNode expr,
            bool sizeAsConstant = false,
            IContextProvider contextProvider = null
        ) {

            // A null expression yields no node at all rather than an empty one, so callers must
            // check for null.
            if (expr == null)
                return null;

            List<ExpressionTreeNode> inputs = new List<ExpressionTreeNode>();
            List<ExpressionTreeNode> outputs = new List<ExpressionTreeNode>();

            // We first unconvert the expression from possibly compressed state to RNF
            expr.UnconvertToRNF();

            // Roll through the expression
            foreach (ExpressionTreeNode node in expr) {

                // Only these three kinds of node are sorted by their parent context; every other
                // node is checked further down, for a function call, a Referencer or a
                // second-level indexer.
                if (node.symbol.type == SymbolTypes.Variable || node.symbol.type == SymbolTypes.ArrayIndexer || node.symbol.type == SymbolTypes.VariableDecl) {

                    // Variable references without a name are skipped
                    if (node.symbol.type == SymbolTypes.Variable && string.IsNullOrEmpty((string)node.symbol.value))
                        continue;

                    // Skip arguments to size()-like functions
                    if (sizeAsConstant && node.IsArgOfDimensionsFunction())
                        continue;

                    // The object on the left of a member reference counts as written, since a
                    // member access through it may change it.
                    if (node.parent != null && node.parent.symbol.type == SymbolTypes.MemberReference && object.ReferenceEquals(node, node.parent.children[0])) {

                        // For a plain variable it is then also added as a typed reference to both
                        // lists, so a later write or read of that name is matched.
                        AddNode(outputs, node);

                        if (node.symbol.type == SymbolTypes.Variable) {
                            string varName = node.GetVariableName();
                            // Missing context or an unknown name falls back to
                            // QTypeInfo.Unspecified, so the reference always carries a type.
                            QTypeInfo ti = contextProvider != null ? contextProvider.GetLocalVariableType(varName) : null;
                            if (ti == null) ti = QTypeInfo.Unspecified;

                            AddNode(inputs, ExpressionTreeNodeUtils.MakeVariableRef(varName, ti));
                            AddNode(outputs, ExpressionTreeNodeUtils.MakeVariableRef(varName, ti));
                        }

                    } else if (node.parent != null && node.parent.symbol.IsAssignmentOperator() && object.ReferenceEquals(node, node.parent.children[0])) {

                        // The left operand of an assignment operator is put in both lists, so an
                        // assigned name also counts as read.
                        AddNode(outputs, node);
                        AddNode(inputs, node);

                        if (node.symbol.type == SymbolTypes.Variable) {
                            string varName = node.GetVariableName();
                            QTypeInfo ti = contextProvider != null ? contextProvider.GetLocalVariableType(varName) : null;
                            if (ti == null) ti = QTypeInfo.Unspecified;

                            AddNode(inputs, ExpressionTreeNodeUtils.MakeVariableRef(varName, ti));
                            AddNode(outputs, ExpressionTreeNodeUtils.MakeVariableRef(varName, ti));
                        }


                    } else if (node.parent != null && node.parent.IsReferencer()) {

                        // If the child is an indexer/constructor/initialization, we should ignore all else
                        AddNode(outputs, node);

                    } else {

                        // Any other occurrence is a read; for a plain variable a typed copy is
                        // added beside the raw node.
                        AddNode(inputs, node);

                        if (node.symbol.type == SymbolTypes.Variable) {
                            string varName = node.GetVariableName();
                            QTypeInfo ti = contextProvider != null ? contextProvider.GetLocalVariableType(varName) : null;
                            if (ti == null) ti = QTypeInfo.Unspecified;

                            AddNode(inputs, ExpressionTreeNodeUtils.MakeVariableRef(varName, ti));
                        }
                    }
                } else {

                    // Named functions are recorded as variable references
                    string fName;
                    // A call to a named function reads the function's value, so its name is
                    // recorded as an untyped input and the node is not checked any further.
                    if (node.IsFunction(out fName) && !string.IsNullOrEmpty(fName)) {
                        
                        AddNode(inputs, ExpressionTreeNodeUtils.MakeVariableRef(fName));
                        continue;
                    }
                    
                    // A Referencer on the left of an assignment writes the variable or array named
                    // by its first child.
                    if (node.symbol.type == SymbolTypes.Referencer) {
                        if (node.parent != null && node.parent.symbol.IsAssignmentOperator() && object.ReferenceEquals(node, node.parent.children[0])) {
                            
                            ExpressionTreeNode fNode = node.children[0];
                            if (fNode.symbol.type == SymbolTypes.ArrayIndexer || fNode.symbol.type == SymbolTypes.Variable) {


                                string varName = fNode.GetVariableName();
                                QTypeInfo ti = contextProvider != null ? contextProvider.GetLocalVariableType(varName) : null;
                                if (ti == null) ti = QTypeInfo.Unspecified;

                                AddNode(outputs, ExpressionTreeNodeUtils.MakeVariableRef(varName, ti));
                                // When that parent is the member-access operator, the same name is
                                // also recorded as read.
                                if (node.parent.symbol.IsOperator(OperatorTypes.OP_MEMBER_ACCESS)) {
                                    AddNode(inputs, ExpressionTreeNodeUtils.MakeVariableRef(varName, ti));
                                }
                            }
                        }
                        
                    } else if (node.symbol.type == SymbolTypes.Array2ndLevelIndexer) {
                        // A second-level indexer under a Referencer that is itself under an
                        // assignment operator is written: the names it contains become outputs,
                        // followed by a copy of the whole indexer.
                        if (node.parent != null && node.parent.parent != null && node.parent.IsReferencer() && node.parent.parent.symbol.IsAssignmentOperator()) {

                            // The enumeration covers the whole subtree of the first child, not
                            // only its direct children.
                            foreach (ExpressionTreeNode child in node.children[0]) {
                                if (child.symbol.type == SymbolTypes.ArrayIndexer || child.symbol.type == SymbolTypes.Variable) {

                                    // Nodes that hang directly below a Variable node are skipped,
                                    // so only the outer names are recorded.
                                    if (child.parent.symbol.type == SymbolTypes.Variable) continue;

                                    string varName = child.GetVariableName();
                                    QTypeInfo ti = contextProvider != null ? contextProvider.GetLocalVariableType(varName) : null;
                                    if (ti == null) ti = QTypeInfo.Unspecified;

                                    AddNode(outputs, ExpressionTreeNodeUtils.MakeVariableRef(varName, ti));
                                }
                            }

                            // The copy is added directly rather than through AddNode, so it is
                            // kept whatever AddNode would make of its kind.
                            AddNode(outputs, node.DeepCopy());

                        } else {

                            // In any other position the indexer counts as written only when it
                            // lies on the left side of some enclosing assignment and no Variable
                            // node stands between them.
                            ExpressionTreeNode opNode = GetParentAssignmentNode(node);
                            if (opNode != null) {

                                foreach (ExpressionTreeNode child in node.children[0]) {
                                    if (child.symbol.type == SymbolTypes.ArrayIndexer || child.symbol.type == SymbolTypes.Variable) {

                                        if (child.parent.symbol.type == SymbolTypes.Variable) continue;

                                        string varName = child.GetVariableName();
                                        QTypeInfo ti = contextProvider != null ? contextProvider.GetLocalVariableType(varName) : null;
                                        if (ti == null) ti = QTypeInfo.Unspecified;

                                        AddNode(outputs, ExpressionTreeNodeUtils.MakeVariableRef(varName, ti));
                                    }
                                }

                                outputs.Add(node.DeepCopy());
                            }
                        }

                        // The indexer is passed to AddNode as a read in both cases.
                        AddNode(inputs, node);
                    }
                }
            }


            return new DataFlowAnalysisNode(inputs.ToArray(), outputs.ToArray());
        }

        /// <summary>
        /// Walks upward from node and returns the first assignment operator whose left child is
        /// node or one of its ancestors. It returns null on meeting a Variable parent first, or on
        /// reaching the root.
        /// </summary>
        private static ExpressionTreeNode GetParentAssignmentNode (ExpressionTreeNode node) {

            for (; node != null; node = node.parent) {

                // If a variable reference is reached first, then exit
                if (node.parent != null && node.parent.symbol.type == SymbolTypes.Variable)
                    return null;

                // An assignment node parent must be reached
                if (node.parent != null && node.parent.symbol.IsAssignmentOperator()
                    && object.ReferenceEquals(node.parent.children[0], node)) {

                    return node.parent;
                }
            }

            return null;
        }

        /// <summary>
        /// Declarations are turned into references so that a declaration and a later use of the
        /// same name compare equal. Variable references and indexers are deep-copied, and every
        /// other kind of node is silently dropped.
        /// </summary>
        private static void AddNode(List<ExpressionTreeNode> list, ExpressionTreeNode node) {

            if (node.IsVariableDecl())
                list.Add(node.ToVariableRef());
            else if (node.IsVariableRef() || node.IsArrayIndexer())
                list.Add(node.DeepCopy());
        }

        /// <summary>
        /// Tells whether a and b denote the same storage: Valid means surely the same,
        /// Unsatisfiable surely different, Satisfiable possibly the same.
        /// </summary>
        private static Validity CompareExpressions (TruthValueSystem tvs, ExpressionTreeNode a, ExpressionTreeNode b) {

            // The typeless comparer ignores type information, so an untyped name reference from
            // ForFunction still matches a typed one.
            TypelessExpressionTreeNodeEqualityComparer comparer = default(TypelessExpressionTreeNodeEqualityComparer);
            if (comparer.Equals(a, b))
                return Validity.Valid;

            string indexerNameA, indexerNameB;
            if (a.IsArrayIndexer(out indexerNameA) && b.IsArrayIndexer(out indexerNameB)) {

                // Same array and same number of indices: the accesses coincide only if every index
                // does, so the results are combined with Kleene AND. For example a[i,1] against
                // a[i,2] gives Valid for i but Unsatisfiable for 1 against 2, so the combined
                // result is Unsatisfiable.
                if (indexerNameA == indexerNameB && a.children.Length == b.children.Length) {

                    // only in this case we should loop through the indices of the references
                    Validity val = Validity.Valid;
                    for (int i = 0; i < a.children.Length; ++i) {

                        val = TruthValueSystem.And_Kleene(val, CompareExpressions(tvs, a.children[i], b.children[i]));
                    }

                    return val;

                } else {

                    // Different array names or different numbers of indices are treated as
                    // distinct storage.
                    return Validity.Unsatisfiable;
                }

            } else if (a.symbol.type == SymbolTypes.Variable && b.symbol.type == SymbolTypes.ArrayIndexer ||
                a.symbol.type == SymbolTypes.ArrayIndexer && b.symbol.type == SymbolTypes.Variable) {

                // A plain variable and an array element are never the same storage.
                return Validity.Unsatisfiable;

            }

            // The solver is consulted only when one is given and at least one side is void-typed
            // or scalar, such as a pair of index expressions.
            if (tvs != null && (a.TypeInfo.typeSpec == QValue.Types.QVT_VOID || Utils_II.IsScalar(a.TypeInfo) || b.TypeInfo.typeSpec == QValue.Types.QVT_VOID || Utils_II.IsScalar(b.TypeInfo))) {

                if (a.Equals(b))
                    return Validity.Valid;

                // try solving: a-b!=0 with the SAT solver
                ExpressionTreeNode an = a.DeepCopy();
                an.Subtract(b.DeepCopy());
                // Builds a - b != 0 on a copy of a, and folds constants before it is handed to the
                // solver.
                an.BinaryOperation(ExpressionTreeNodeUtils.MakeConstant(0), OperatorTypes.OP_NOTEQUAL);
                CodeBlock.PrecalculateConstants(an);
                Validity differ = tvs.IsSatisfiable(an);
                // The answer is inverted: if the difference is always non-zero the two are surely
                // distinct (Unsatisfiable), and if it can never be non-zero they are surely equal
                // (Valid); any other answer passes through.
                return differ == Validity.Valid ? Validity.Unsatisfiable :
                    differ == Validity.Unsatisfiable ? Validity.Valid : differ;
            }

            // Without a decisive answer the pair is assumed possibly equal, which keeps the result
            // conservative.
            return Validity.Satisfiable;
        }

        /// <summary>
        /// Asks whether anything this node writes may be something the other node reads or writes.
        /// It starts from Unsatisfiable (no conflict) and ORs in every pair, so a node with no
        /// outputs never conflicts, and a single surely equal pair makes the result Valid.
        /// </summary>
        public Validity IsBackwardConflict (TruthValueSystem tvs, DataFlowAnalysisNode other) {

            TypelessExpressionTreeNodeEqualityComparer comparer = default(TypelessExpressionTreeNodeEqualityComparer);

            var val = Validity.Unsatisfiable;

            // Check to see if there's any output this node has that affects other's inputs
            foreach (ExpressionTreeNode output in outputs) {
                // The union uses the typeless comparer, so an access present in both of the other
                // node's lists is compared only once.
                foreach (ExpressionTreeNode other_con in other.inputs.Union(other.outputs, comparer)) {

                    val = TruthValueSystem.Or_Kleene(val, CompareExpressions(tvs, output, other_con));
                }
            }

            return val;
        }

        /// <summary>
        /// Two nodes interfere when either one writes something the other touches; reads on both
        /// sides alone never cause interference.
        /// </summary>
        public Validity InterferesWith (TruthValueSystem tvs, DataFlowAnalysisNode other) {
            return TruthValueSystem.Or_Kleene(IsBackwardConflict(tvs, other),
                other.IsBackwardConflict(tvs, this));
        }

        public HashSet<ExpressionTreeNode> GetInputDomains (IEnumerable<ForLoop> forLoops, IContextProvider contextProvider) {
            return GetDomains(inputs, forLoops.ToArray(), contextProvider);
        }

        public HashSet<ExpressionTreeNode> GetOutputDomains (IEnumerable<ForLoop> forLoops, IContextProvider contextProvider) {
            return GetDomains(outputs, forLoops.ToArray(), contextProvider);
        }

        /// <summary>
        /// Only array-indexer accesses take part, and plain variables are dropped. The accesses are
        /// grouped by array name, and each group becomes one indexer expression that describes the
        /// region touched, which is then expanded by UnpackIndices.
        /// </summary>
        private HashSet<ExpressionTreeNode> GetDomains (IEnumerable<ExpressionTreeNode> nodes, ForLoop[] forLoops, IContextProvider contextProvider) {

            // for each array indexer and for each variable, calculate linear transformation of the bounds
            var transformedBoundIndexers =
                from n in nodes
                where n.IsArrayIndexer()
                group n by n.GetVariableName() into arrAccesses
                select GetDomainForNode(arrAccesses.Key, arrAccesses.ToArray(), forLoops)
                    into transBoundZeroBoundNode
                    select UnpackIndices(transBoundZeroBoundNode, contextProvider);

            return new HashSet<ExpressionTreeNode>(transformedBoundIndexers);
        }

        static ExpressionTreeNode UnpackIndices (ExpressionTreeNode n, IContextProvider contextProvider) {

            // Expansion runs on a copy, so the node passed in is left unchanged.
            ExpressionTreeNode res = n.DeepCopy();
            ExpandFixedLengthVectorArithmetic.ProcessExpression(res, contextProvider);

            return res;
        }

        // NOTE: this function only accepts nodes that are a[expr0, expr1, ...], i. e. simple array indexer refs, these have to be sanitized by the caller
        private ExpressionTreeNode GetDomainForNode (string arrayName, ExpressionTreeNode[] nodes, ForLoop[] forLoops) {

            // The iterator of each loop, kept in the same order as forLoops.
            var iterators = forLoops.Map(f => f.iteratorNode);

            // Polynomial order for each iterator
            int[] iteratorIndex = new int[iterators.Length];
            // An entry of -1 means the iterator has not yet been seen in any index; otherwise the
            // entry holds the dimension that iterator drives.
            Utils_II.InitVal(iteratorIndex, -1);

            PostFixExpressionBuilder expr = new PostFixExpressionBuilder();

            // The number of indices used by the accesses; when it comes out 0 the array is
            // returned as a bare name.
            var dims = (from n in nodes select n.children.Length).Distinct().SingleOrDefaultNoException(0, 0);
            if (dims == 0) // arrayName doesn't need any transformation
                return ExpressionTreeNodeUtils.MakeVariableRef(arrayName);

            List<ExpressionTreeNode>[] indexPower0Nodes = new List<ExpressionTreeNode>[dims];
            Utils_II.InitNew(indexPower0Nodes);

            foreach (ExpressionTreeNode zeroNode in nodes) {

                int dim = 0;
                foreach (ExpressionTreeNode child in zeroNode.children) {

                    // Each index expression is split into a coefficient for each iterator plus a
                    // constant part.
                    var coeffs = child.GetPolynomialCoefficients(iterators);
                    for (int i = 0; i < coeffs.coeff.Length; ++i) {
                        double val;
                        // An iterator counts as present in a dimension only when its coefficient
                        // is a non-zero constant.
                        if (coeffs.coeff[i].IsConstantScalar(out val) && val != 0.0) {

                            // The same iterator driving two different dimensions, as in a[i,0]
                            // together with a[0,i], cannot be summarised per dimension.
                            if ((iteratorIndex[i] >= 0) && (iteratorIndex[i] != dim)) {

                                // conflicting iterators for the same index
                                goto abort;
                            }

                            iteratorIndex[i] = dim;
                        }
                    }

                    // The constant part is kept per dimension; for a[i, j+1] the offsets are 0 and
                    // 1, with i driving dimension 0 and j driving dimension 1.
                    indexPower0Nodes[dim].Add(coeffs.offset);
                    ++dim;
                }
            }

            // Build the resulting node
            for (int i = 0; i < dims; ++i) {

                // If there are no iterators on this place then stash the power 0 boundary of this node
                //
                if (iteratorIndex.Contains(i)) {

                    // A dimension driven by an iterator takes the range of the first loop whose
                    // iterator maps to it, so for a[i+j] only the range of i's loop is used.
                    expr.val(GetIteratorRange(forLoops[Array.IndexOf(iteratorIndex, i)]));

                } else {

                    // A dimension no iterator drives is the union of the constant parts seen at
                    // that position.
                    expr.val(SymSequence.Union(indexPower0Nodes[i]));
                }
            }

            // The per-dimension values pushed above become the indices of an indexer on arrayName.
            expr.arrayIndexer(arrayName, dims);

            return expr;

        abort:

            for (int i = 0; i < dims; ++i) {
                
                // On a conflict every dimension is described as ":", meaning its whole range.
                expr.variableRef (":");
            }

            expr.arrayIndexer(arrayName, dims);
            return expr;
        }

        private ExpressionTreeNode GetIteratorRange (ForLoop forLoop) {

            // A step that isn't the constant 1 leaves gaps a plain range can't show, so the whole
            // dimension is used instead.
            if (forLoop.stepValue != null && ! forLoop.stepValue.Equals(ExpressionTreeNodeUtils.MakeConstant(1))) {
                
                return ExpressionTreeNodeUtils.MakeVariableRef(":");

            } else {

                PostFixExpressionBuilder paramExpr = new PostFixExpressionBuilder();

                paramExpr.val(forLoop.lowerboundNode);
                paramExpr.val(forLoop.upperboundNode);
                // The lower and upper bounds are joined by the comma operator into a vector-typed
                // pair.
                paramExpr.op(OperatorTypes.OP_COMMA, QTypeInfo.Vec);

                return paramExpr;
            }
        }

        public override string ToString () {

            StringBuilder sb = new StringBuilder();
            // Doubled braces print literal braces, giving for example "inputs: {a, b[i]} outputs:
            // {c}".
            sb.AppendFormat("inputs: {{{0}}} outputs: {{{1}}}",
                string.Join(", ", from i in inputs select i.ToString()),
                string.Join(", ", from i in outputs select i.ToString()));

            return sb.ToString();
        }

    }
}
