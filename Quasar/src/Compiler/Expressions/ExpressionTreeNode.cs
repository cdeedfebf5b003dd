/*
 * Defines the node type of the compiler's expression trees, with a symbol, a child array, a
 * back-link to the parent, an optional map of captured variables and a type stored as a QValue.
 * Two explicit conversions flatten a tree into postfix form; the first also underlies ToString.
 * Both walk it children-first and turn an n-ary associative operator into a chain of binary ones.
 * Traversal helpers (Visit, two enumerators, Find, paths) work over the same child arrays.
 * ConvertToRNF and UnconvertToRNF rewrite indexer, function and member-reference nodes in place
 * and relink parents so later walks stay consistent. PostFixExpressionTypeInfo pairs each postfix
 * symbol with its type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Expressions
{
    [Serializable()]
    public class ExpressionTreeNode : System.Collections.Generic.IEnumerable<ExpressionTreeNode>
    {
        /// <summary>
        /// The operator or operand this node stands for; equality and hashing compare it through
        /// ExpressionTree.symbolEqualityComparer.
        /// </summary>
        public Symbol symbol;
	/// <summary>
	/// Back-link kept in step with children by CopyFrom and SetParents; null on a root, which
	/// IsRoot, Root and Depth rely on.
	/// </summary>
	public ExpressionTreeNode parent;
	public ExpressionTreeNode[] children;
	/// <summary>
	/// Variable names mapped to their types, in insertion order; filled by CaptureVariables and
	/// printed by ToString when asked.
	/// </summary>
	public Quasar.Utils.OrderedDictionary<string, QTypeInfo> variables;
	/// <summary>
	/// Not serialized, so after deserialization it is null until SetMetaData is called again;
	/// GetMetaData copes with that.
	/// </summary>
	[NonSerialized] public Dictionary<string, object> metadata;


        /// <summary>
        /// The node's type, held as a QValue; the TypeInfo property converts it to and from
        /// QTypeInfo.
        /// </summary>
        public Computations.QValue type;

	public Flags flags;
        [Flags]
        public enum Flags
        {
            None = 0,
            Processed = 1 << 0,
            SuppressMessage = 1 << 1,
            /// <summary>
            /// This flag indicates whether the user enforced this node
            /// to be an numerical expression (mostly constant) rather than
            /// a data expression, e.g.  [n] = [1;2;3]
            /// obvoiusly n must be numerical expression and the [1;2;3] is a data expression.
            /// </summary>
            User = 1 << 2,
	    IsCommaSeparatedList = 1 << 3,
	    /// <summary>
	    /// Priority bits sit in bits 4 to 6: Priority4 is 0x10 and Priority1 is 0x60, the union of
	    /// Priority2 and Priority3, all covered by PriorityMask 0x70.
	    /// </summary>
	    Priority4 = 1 << 4,
	    Priority3 = 1 << 5,
	    Priority2 = 1 << 6,
	    Priority1 = Priority2 | Priority3,
	    PriorityMask = 0x70,
	    IsVariadic = 1 << 7,
	    AKG_HasOutput = 1 << 8,
	    AKG_Required = 1 << 9,
	    AKG_Processed = 1 << 11,
	    ALP_EnableAssignmentMatching = 1 << 10,
	    IsProtected = 1 << 12,
            NoVecXToVecUpconversion = 1 << 13,
	    Flagged = 1 << 14,
	    Concealed = 1 << 15,
	    IsOverloadReduction = 1 << 16,
	    /// <summary>The result of a meta-function rule may not be taken from the cache.</summary>
	    DisableCache = 1 << 17,
	    /// <summary>The arguments of a meta-function rule are passed unevaluated.</summary>
	    Lazy = 1 << 18,
	    /// <summary>The rule is applied in the static preamble (definitions, assertions, shared memory).</summary>
	    StaticPreamble = 1 << 19,
	    /// <summary>No further optimization of the node.</summary>
	    BlockOptimization = 1 << 20,
	    /// <summary>Set on the root while a variadic comparison has already bound its arguments.</summary>
	    FixedReplacement = 1 << 21,
	    /// <summary>Reduction of a static member function.</summary>
	    StaticMemberFunction = 1 << 22,
	    /// <summary>The unoptimized expression of an instruction node is set.</summary>
	    IS_SET = 1 << 23,
	    /// <summary>The expression is the left-hand side (output) of a function call.</summary>
	    LHS = 1 << 24,
	    /// <summary>The pattern contains a ":" slicer.</summary>
	    Slicer = 1 << 25,
	    /// <summary>The last variable of the pattern is a constant.</summary>
	    VAR_IS_CONST = 1 << 26,
	    /// <summary>Global reduction that may be redefined only within its module.</summary>
	    REDUCTION_GLOBAL = 1 << 27,
	    /// <summary>Local (device) specialization, erased when its scope ends.</summary>
	    LocalSpecialization = 1 << 28,
	    /// <summary>Rule of a symbolic transformation (e.g. differentiation) rather than an optimization.</summary>
	    TrueReduction = 1 << 29,
	    /// <summary>Pattern that matches only strictly (no argument expansion).</summary>
	    Strict = 1 << 30,
	    /// <summary>The type of the node is fixed; later inference does not change it.</summary>
	    TypeIsFixed = 1 << 31
        }

	/// <summary>
	/// Gives nodes built from a bare symbol the Unspecified type rather than a null type.
	/// </summary>
	private ExpressionTreeNode() {
	    type = ExpressionTree.ValueFromTypeInfo(QTypeInfo.Unspecified);
	}

	public ExpressionTreeNode(Symbol symbol): this() {
	    this.symbol = symbol;
	}

	public ExpressionTreeNode(Symbol symbol, Computations.QValue type) {
	    this.symbol = symbol;
	    this.type = type;
	}

	public ExpressionTreeNode(Symbol symbol, QTypeInfo type) {
	    this.symbol = symbol;
            this.type = ExpressionTree.ValueFromTypeInfo(type);
	}

	/// <summary>
	/// For matrix and complex-matrix values the type info also records the matrix's number of
	/// dimensions.
	/// </summary>
	public ExpressionTreeNode(Computations.QValue value) {
	    symbol = value.ToSymbol();
	    type = ExpressionTree.ValueFromTypeInfo(value.type == Computations.QValue.Types.QVT_MATRIX ? new QTypeInfo(value.type, ((Computations.Math.Matrix)value.value).numdims)
		: value.type == Computations.QValue.Types.QVT_COMPLEXMATRIX ? new QTypeInfo(value.type, ((Computations.Math.ComplexMatrix)value.value).numdims)
		: new QTypeInfo(value.type));
	}

	public void SetMetaData<T>(string key, T value) {
	    if (metadata == null)
		metadata = new Dictionary<string, object>();
	    metadata[key] = value;
	}

	/// <summary>
	/// Returns default(T) when there is no metadata, no entry for the key, or an entry of a
	/// different type.
	/// </summary>
	public T GetMetaData<T>(string key) {
	    if (metadata == null)
		return default(T);
	    object v;
	    if (!metadata.TryGetValue(key, out v))
		return default(T);
	    return v is T ? (T)v : default(T);
	}

	/// <summary>
	/// Must count exactly what the postfix conversions write, since their arrays are sized from it;
	/// any change to their emit rule has to be mirrored here.
	/// </summary>
	private int CountNodes() {
	    int count = 0;
	    var rootParent = parent;
	    Visit(VisitingStrategy.ChildrenFirst, (n) => {
		if ((n.flags & Flags.IsCommaSeparatedList) != 0)
		    return true;
		count++;
		// A middle child of an associative operator with more than two children adds one extra
		// slot for a repeated operator; the root's own parent is excluded.
		if (!ReferenceEquals(n.parent, rootParent) && n.parent.children != null && n.parent.children.Length > 2
		    && n.parent.symbol.IsAssociativeOperator()
		    && (!ReferenceEquals(n.parent.children[0], n) && !ReferenceEquals(n.parent.children.Last(), n)))
		    count++;
		return true;
	    });
	    return count;
	}

	/// <summary>
	/// A null node converts to an empty expression.
	/// </summary>
	public static explicit operator PostFixExpression(ExpressionTreeNode node) {
	    if (node == null)
		return new PostFixExpression(new Symbol[] {});
	    var symbols = new Symbol[node.CountNodes()];
	    var rootParent = node.parent;
	    int index = 0;
	    // Post-order walk; comma-separated-list nodes emit nothing themselves, though their
	    // children do. For a+b+c held as one "+" node with three children, the symbols are a, b,
	    // +, c, + and the count is 5.
	    node.Visit(VisitingStrategy.ChildrenFirst, (n) => {
		if ((n.flags & Flags.IsCommaSeparatedList) != 0)
		    return true;
		symbols[index++] = n.symbol;
		if (!ReferenceEquals(n.parent, rootParent) && n.parent.children != null && n.parent.children.Length > 2
		    && n.parent.symbol.IsAssociativeOperator()
		    && (!ReferenceEquals(n.parent.children[0], n) && !ReferenceEquals(n.parent.children.Last(), n)))
		    symbols[index++] = n.parent.symbol;
		return true;
	    });
	    return new PostFixExpression(symbols);
	}

	/// <summary>
	/// Same walk as the PostFixExpression conversion, but also records each emitted symbol's type
	/// at the same index, so both arrays stay aligned.
	/// </summary>
	public static explicit operator PostFixExpressionTypeInfo(ExpressionTreeNode node) {
	    if (node == null)
		return new PostFixExpressionTypeInfo(new QTypeInfo[] {}, new Symbol[] {});
            Symbol[] symbols = new Symbol[node.CountNodes()];
            var typeInfo = new QTypeInfo[symbols.Length];
	    var rootParent = node.parent;
	    int index = 0;
	    node.Visit(VisitingStrategy.ChildrenFirst, (n) => {
		if ((n.flags & Flags.IsCommaSeparatedList) != 0)
		    return true;
		symbols[index] = n.symbol;
		typeInfo[index] = ExpressionTree.TypeInfoFromValue(n.type);
		index++;
		if (!ReferenceEquals(n.parent, rootParent) && n.parent.children.Length > 2 && n.parent.symbol.IsAssociativeOperator()
		    && (!ReferenceEquals(n.parent.children[0], n) && !ReferenceEquals(n.parent.children.Last(), n))) {
		    symbols[index] = n.parent.symbol;
		    typeInfo[index] = ExpressionTree.TypeInfoFromValue(n.parent.type);
		    index++;
		}
		return true;
	    });
	    return new PostFixExpressionTypeInfo(typeInfo, symbols);
	}

	public override string ToString() {
	    return ToString(false, false);
	}

	/// <summary>
	/// Produces "(name:type,...) -&gt; postfix" when variables are included; untyped variables show
	/// only their name, variadic ones get a "..." prefix on a variadic node, and "()" marks an
	/// empty variable list.
	/// </summary>
	public string ToString(bool includeVariables, bool dropPrefixes, bool includeExpression = true) {
	    var builder = new StringBuilder();
	    if (includeVariables) {
		if (variables != null && variables.Count > 0) {
		    bool isVariadic = flags.HasFlag(Flags.IsVariadic);
		    foreach (var variable in variables) {
			string varName = variable.Key;
			var  varType = variable.Value;

			builder.Append(builder.Length == 0 ? '(' : ',');
			if (isVariadic && varType.flags.HasFlag(QTypeInfo.Flags.Variadic))
			    builder.Append("...");
			// With dropPrefixes, leading '_' and '$' characters are stripped, so "_$x" prints as
			// "x".
			builder.Append(dropPrefixes ? varName.TrimStart('_', '$') : varName);
			if (varType.Equals(QTypeInfo.Unspecified))
			    continue;
			builder.Append(':');
			builder.Append(varType.ToString());
		    }
		    builder.Append(")");
		} else {
		    builder.Append("()");
		}
		if (includeExpression)
		    builder.Append(" -> ");
	    }
	    if (includeExpression)
		builder.Append(((PostFixExpression)this).ToString(dropPrefixes));
	    return builder.ToString();
	}

	public QTypeInfo this[string variableName] { get { return variables[variableName]; } }

	/// <summary>
	/// Reads and writes through conversion, so the setter replaces the stored QValue rather than
	/// editing it.
	/// </summary>
	public QTypeInfo TypeInfo {
	    get { return Compiler.ExpressionCompiler.TypeInfoFromValue(type); }
	    set { type = Compiler.ExpressionCompiler.ValueFromTypeInfo(value); }
	}
        
        /// <summary>
        /// Any object that is not a node compares unequal; nodes are compared including their
        /// variables.
        /// </summary>
        public override bool Equals(object obj) {
            var a = obj as ExpressionTreeNode;
            if (a == null)
                return obj == null;
            return Equals(a, true);
        }

        /// <summary>
        /// Compares symbol, type value and children recursively; children are compared through
        /// Equals(object), so their variables are always checked.
        /// </summary>
        public bool Equals(ExpressionTreeNode b, bool checkVariables) {
            if (!ExpressionTree.symbolEqualityComparer.Equals(symbol, b.symbol))
                return false;
            if (!type.value.Equals(b.type.value))
                return false;
            if (children == null && b.children == null)
                return true;
            if (children == null || b.children == null || children.Length != b.children.Length)
                return false;
            for (int i = 0; i < children.Length; i++)
                if (!children[i].Equals(b.children[i]))
                    return false;
            if (checkVariables && variables != null)
                return variables.Keys.All(p => b.variables != null && b.variables.ContainsKey(p) && b.variables[p].Equals(variables[p]));
            return true;
        }


	/// <summary>
	/// Cached hash, computed once on first use.
	/// </summary>
	private int? hashcode = null;

        /// <summary>
        /// Combines the symbol's hash with each child's hash (multiply by 397, then xor); type and
        /// variables do not take part, and a node changed after hashing keeps its cached value.
        /// </summary>
        public override int GetHashCode() {
	    if (!hashcode.HasValue) {
		int hash = ExpressionTree.symbolEqualityComparer.GetHashCode(symbol);
		if (children != null)
		    hash = children.Aggregate(hash, (a, b) => a*397^b.GetHashCode());
		hashcode = (int?)hash;
	    }
	    return hashcode.Value;
        }

	/// <summary>
	/// Overwrites this node's content but keeps its own parent, so a node can be replaced in place
	/// inside a tree.
	/// </summary>
	public void CopyFrom(ExpressionTreeNode newNode) {
	    var newNodeTypeInfo = newNode.type.value as QTypeInfo;
            symbol = (Symbol)newNode.symbol.Clone();
            // Children are shared, not copied, and are re-pointed to this node below, so they
            // leave newNode as parent.
            children = newNode.children;
            variables = newNode.variables == null ? null : newNode.variables.DeepCopy();
            // A QTypeInfo type is copied; any other type value is shared by reference.
            type = newNodeTypeInfo != null ? ExpressionTree.ValueFromTypeInfo(newNodeTypeInfo.Copy()) : newNode.type;
            metadata = newNode.metadata;
            flags = newNode.flags;
            if (!IsLeaf) {
                foreach (var child in children)
                    child.parent = this;
            }
        }
	
	public bool IsLeaf {
	    // A node with an empty child array counts as a leaf, just like one with null.
	    get { return Utils.IsNullOrEmpty(children); }
	}

	public bool IsRoot {
	    get { return this.parent == null; }
	}

	public ExpressionTreeNode Root {
	    get {
		var node = this;
		while (node.parent != null)
		    node = node.parent;
		return node;
	    }
	}

	/// <summary>
	/// Counts a leaf as 1, so a tree with one root and three leaf children reports 3.
	/// </summary>
	public int NumDescendantLeafs {
	    get { return IsLeaf ? 1 : children.Sum(s => s.NumDescendantLeafs); }
	}
	public int NumDescendants {
	    // Includes the node itself: one root with three leaf children gives 4.
	    get { return IsLeaf ? 1 : 1 + children.Sum(s => s.NumDescendants); }
	}
	public int MaxDepth {
	    get { return IsLeaf || children.Length == 0 ? 1 : (children.Max(s => s.MaxDepth) + 1); }
	}
	/// <summary>
	/// The root is at depth 0 and each step down adds 1.
	/// </summary>
	public int Depth {
	    get { return parent == null ? 0 : 1 + parent.Depth; }
	}

	public enum VisitingStrategy { ParentFirst, ChildrenFirst }
	public delegate bool VisitorDelegate(ExpressionTreeNode node);

	/// <summary>
	/// This function performs a depth-first search to traverse
	/// all nodes, either in pre order (parent first) or in post order
	/// (children first), depending on the given strategy.
	/// </summary>
	public void Visit(VisitingStrategy strategy, VisitorDelegate visitor) {
	    if (strategy == VisitingStrategy.ParentFirst && !visitor(this))
		return;
	    if (!IsLeaf) {
		foreach (var child in children) {
		    child.Visit(strategy, visitor);
		}
	    }
	    if (strategy == VisitingStrategy.ChildrenFirst && !visitor(this))
		return;
	}

	/// <summary>
	/// Iterative post order: for a node with children a and b it yields a, b, then the node,
	/// without recursion.
	/// </summary>
	private IEnumerable<ExpressionTreeNode> GetPostOrderEnumerator() {
	    var stack = new Stack<Tuple<ExpressionTreeNode, int>>();
	    var node = this;
	    while (stack.Count > 0 || node != null) {
		if (node != null) {
		    // Each stack entry holds a node and the index of the child being visited;
		    // children are walked from first to last so they are yielded first to last, then the
		    // node itself.
		    stack.Push(new Tuple<ExpressionTreeNode, int>(node, 0));
		    node = node.IsLeaf ? null : node.children[0];
		} else {
		    var top = stack.Pop();
		    // More children left: advance the stored index and descend into the next child;
		    // otherwise all children are done and the node is yielded.
		    if (!top.Item1.IsLeaf && top.Item2 < top.Item1.children.Length - 1) {
			node = top.Item1.children[top.Item2+1];
			stack.Push(new Tuple<ExpressionTreeNode, int>(top.Item1, top.Item2 + 1));
		    } else {
			yield return top.Item1;
		    }
		}
	    }
	}

	/// <summary>
	/// ParentFirst here uses the breadth-first GetEnumerator, which still yields each parent before
	/// its children; unlike the post-order branch it does not descend below OP_LAMBDADEFEND nodes.
	/// </summary>
	public IEnumerable<ExpressionTreeNode> GetEnumerator(VisitingStrategy strategy) {
	    if (strategy == VisitingStrategy.ParentFirst)
		return Utils.ToIEnumerable(GetEnumerator());
	    return GetPostOrderEnumerator();
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

	/// <summary>
	/// Breadth-first (level-order) enumeration that yields an OP_LAMBDADEFEND operator node but not
	/// its descendants.
	/// </summary>
	public IEnumerator<ExpressionTreeNode> GetEnumerator() {
	    var queue = new Queue<ExpressionTreeNode>(64);
	    queue.Enqueue(this);
	    while (queue.Count > 0) {
		var node = queue.Dequeue();
		yield return node;
		if (!node.IsLeaf && !node.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND)) {
		    foreach (var child in node.children) {
			queue.Enqueue(child);
		    }
		}
	    }
	}


	/// <summary>
	/// Lazy breadth-first search over every node, lambda bodies included; yields each node that
	/// matches p, in level order.
	/// </summary>
	public IEnumerable<ExpressionTreeNode> Find(Predicate<ExpressionTreeNode> p) {
	    var queue = new Queue<ExpressionTreeNode>();
	    queue.Enqueue(this);
	    while (queue.Count > 0) {
		var node = queue.Dequeue();
		if (!node.IsLeaf) {
		    foreach (var child in node.children) {
			queue.Enqueue(child);
		    }
		}
		if (p(node))
		    yield return node;
	    }
	}

        public ExpressionTreeNode DeepCopy() {
            var ret = DeepCopy(null, 0);
	    ret.parent = null;
	    return ret;
        }
        
        /// <summary>
        /// Clones symbols and variables for every node and builds fresh child arrays; metadata and
        /// type are shared with the source. The cached hash is not carried over.
        /// </summary>
        private ExpressionTreeNode DeepCopy(ExpressionTreeNode m_parent, int depth) {
            ExpressionTreeNode newNode = new ExpressionTreeNode((Symbol)symbol.Clone()) {
		parent = m_parent,
		variables = variables == null ? null : variables.DeepCopy(),
                metadata = metadata,
                type = type,
		children = children != null ? new ExpressionTreeNode[children.Length] : null,
                flags = flags
            };
	    if (children != null) {
		for (int i = 0; i < children.Length; i++)
		    newNode.children[i] = children[i].DeepCopy(newNode, depth + 1);
	    }
            return newNode;
        }
        
	/// <summary>
	/// Rebuilds variables from scratch in pre-order; the first occurrence of a name fixes its type,
	/// and names keep their order of first appearance.
	/// </summary>
	public void CaptureVariables() {
	    variables = new Quasar.Utils.OrderedDictionary<string, QTypeInfo>();
	    Visit(VisitingStrategy.ParentFirst, (node) => {
		string varName = null;
		switch (node.symbol.type) {
		case SymbolTypes.Variable:
		    varName = (string)node.symbol.value; break;
		case SymbolTypes.VariableDecl:
		    varName = ((VariableDeclaration)node.symbol.value).variableName; break;
		case SymbolTypes.ArrayIndexer:
		    varName = (string)node.symbol.value; break;
		}
		if (varName != null && !variables.ContainsKey(varName)) {
		    variables[varName] = ExpressionTree.TypeInfoFromValue(node.type);
		}
		return true;
	    });
	}

	/// <summary>
	/// Walks up from node to this, recording at each step the node's index among its parent's
	/// children, then reverses. For this.children[1].children[0] the path is [1, 0]; if this is not
	/// an ancestor of node, the result is null.
	/// </summary>
	public IEnumerable<int> GetPath(ExpressionTreeNode node) {
	    var path = new List<int>();
	    var n = node;
	    for (; !ReferenceEquals(n, this) && n.parent != null && n.parent.children != null; n = n.parent) {
		path.Add(Array.IndexOf(n.parent.children, n));
	    }
	    if (!ReferenceEquals(n, this))
		return null;
	    path.Reverse();
	    return path;
	}

	/// <summary>
	/// The inverse of GetPath; an empty path returns this node.
	/// </summary>
	public ExpressionTreeNode GetNodeByPath(IEnumerable<int> path) {
	    return path.Aggregate(this, (node, index) => node.children[index]);
	}

        /// <summary>
        /// Rewrites nodes in place in pre-order. Because the visitor runs before the children are
        /// read, Visit then descends into the rewritten children. Rewritten nodes get an empty or
        /// null name, so they are not converted again.
        /// </summary>
        public void ConvertToRNF(Compiler.ILocalVariableTypeProvider contextProvider = null, bool functionNormalForm = false) {
            VisitorDelegate visitor = (n) => {
                // prepend children with variable nodes, indicating the index domain
                switch (n.symbol.type) {
                case SymbolTypes.ArrayIndexer:
                    if (!string.IsNullOrEmpty((string)n.symbol.value)) {
                        var varType = QTypeInfo.Unspecified;
                        if (contextProvider != null)
                            varType = contextProvider.GetLocalVariableType((string)n.symbol.value);
                        // A[i,j] becomes an unnamed Array2ndLevelIndexer with children (A, i, j);
                        // num_args keeps the original count of 2 while the node now has three
                        // children.
                        var newNode = new ExpressionTreeNode(new Symbol(SymbolTypes.Array2ndLevelIndexer, string.Empty, n.symbol.num_args), n.type) {
                            children = Computations.CoreUtils.Prepend(n.children, new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, n.symbol.value), varType))
                        };
			// SetParents links the new children to newNode; CopyFrom then moves them onto n.
			newNode.SetParents();
			newNode.variables = n.variables;
                        n.CopyFrom(newNode);
                    }
                    break;
                case SymbolTypes.Function:
                    // Functions are rewritten only when functionNormalForm is requested, giving
                    // Function2ndLevelEval with the function name as first child.
                    if (functionNormalForm && !string.IsNullOrEmpty((string)n.symbol.value)) {
                        var varType = QTypeInfo.Unspecified;
                        if (contextProvider != null)
                            varType = contextProvider.GetLocalVariableType((string)n.symbol.value);
                        var newNode = new ExpressionTreeNode(new Symbol(SymbolTypes.Function2ndLevelEval, null, n.symbol.num_args), n.type) {
                            children = Computations.CoreUtils.Prepend(n.children, new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, n.symbol.value), varType))
                        };
			newNode.SetParents();
			newNode.variables = n.variables;
                        n.CopyFrom(newNode);
                    }
                    break;
                case SymbolTypes.MemberReference:
                    // Here children[0] is the object and the next num_args children are the
                    // indices; the result is an indexer whose first child is an argument-less
                    // MemberReference wrapping the object.
                    if (n.symbol.num_args > 0) {
                        var varType = (QTypeInfo)n.type;
                        if (n.type.type == Computations.QValue.Types.QVT_MATRIX ||
                            n.type.type == Computations.QValue.Types.QVT_CELLMATRIX ||
                            n.type.type == Computations.QValue.Types.QVT_COMPLEXMATRIX) {
                            varType = varType.Copy();
                            // Matrix-like member types get a copy whose max_dims is the number of
                            // index arguments, so the shared type is not altered.
                            varType.max_dims = n.symbol.num_args;
                        }
                        var newNode = new ExpressionTreeNode(new Symbol(SymbolTypes.Array2ndLevelIndexer, string.Empty, n.symbol.num_args), n.type) {
                            children = Computations.CoreUtils.Prepend(
                                Utils.Subarray(n.children, 1, n.symbol.num_args), 
                                new ExpressionTreeNode(new Symbol(SymbolTypes.MemberReference, n.symbol.value, 0), varType) { children = new ExpressionTreeNode[] { n.children[0] } })
                        };
			// Needed so the object node's parent becomes the new inner MemberReference, not the
			// original node.
			newNode.SetParents();
			newNode.variables = n.variables;
                        n.CopyFrom(newNode);
                    }
                    break;
                }
                return true;
            };
            Visit(VisitingStrategy.ParentFirst, visitor);
        }

        /// <summary>
        /// Reverses ConvertToRNF in pre-order; indexers and evaluations whose first child is
        /// neither a plain variable nor an argument-less member reference are left as they are.
        /// </summary>
        public void UnconvertToRNF() {
            VisitorDelegate visitor = (n) => {
                switch (n.symbol.type) {
                case SymbolTypes.Array2ndLevelIndexer:
                    if (n.children[0].symbol.type == SymbolTypes.Variable) {
			n.symbol = new Symbol(SymbolTypes.ArrayIndexer, n.children[0].symbol.value, n.symbol.num_args);
			// The remaining children already have n as parent, so no relinking is needed here.
			n.children = Utils.Subarray(n.children, 1, n.children.Length - 1);
               } else if (n.children[0].symbol.type == SymbolTypes.MemberReference && n.children[0].symbol.num_args == 0) {
			n.symbol = new Symbol(SymbolTypes.MemberReference, n.children[0].symbol.value, n.symbol.num_args);
			// The object moves from the inner MemberReference back to the front of n's children,
			// so parents must be reset.
			n.children = Computations.CoreUtils.Prepend(n.children.Skip(1), n.children[0].children[0]).ToArray();
			n.SetParents();
                   }
                    break;
                case SymbolTypes.Function2ndLevelEval:
                    if (n.children[0].symbol.type == SymbolTypes.Variable) {
			n.symbol = new Symbol(SymbolTypes.Function, n.children[0].symbol.value, n.symbol.num_args);
			n.children = Utils.Subarray(n.children, 1, n.children.Length - 1);
		    }
                    break;
                }
                return true;
            };
            Visit(VisitingStrategy.ParentFirst, visitor);
        }

	/// <summary>
	/// Points every child in the subtree at its direct parent, starting from this node; this node's
	/// own parent is not touched.
	/// </summary>
	private void SetParents() {
	    Visit(VisitingStrategy.ParentFirst, (p) => {
		if (p.children != null) {
		    foreach (var c in p.children) {
			c.parent = p;
		    }
		}
		return true;
	    });
	}

	/// <summary>
	/// Adds every variable name to map with a null value, overwriting any existing entry; variables
	/// must be set first.
	/// </summary>
	public void InitializeVariableMapping(Dictionary<string, ExpressionTreeNode> map) {
	    foreach (string k in variables.Keys)
		map[k] = null;
	}

        /// <summary>
        /// The Conditional attribute removes calls to this method from builds without DEBUG
        /// defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void Validate() {
            var queue = new Queue<Tuple<ExpressionTreeNode, ExpressionTreeNode>>();
            // Walks the tree breadth-first, pairing each node with the parent it is expected to
            // have.
            queue.Enqueue(new Tuple<ExpressionTreeNode, ExpressionTreeNode>(this, parent));
            while (queue.Count > 0) {
                var a = queue.Dequeue();

                if (!a.Item1.IsLeaf) {
                    foreach (var child in a.Item1.children) {
                        queue.Enqueue(new Tuple<ExpressionTreeNode, ExpressionTreeNode>(child, a.Item1));
                    }
                }
            }
        }
    }

    [Serializable()]
    public class PostFixExpressionTypeInfo
    {
        /// <summary>
        /// Parallel to expression.symbols: items[i] is the type of the i-th postfix symbol.
        /// </summary>
        public readonly QTypeInfo[] items;
        public readonly PostFixExpression expression;

        /// <summary>
        /// Allocates one entry per symbol and leaves each one empty for the caller to fill.
        /// </summary>
        public PostFixExpressionTypeInfo(PostFixExpression expression) {
            items = new QTypeInfo[expression.symbols.Length];
	    this.expression = expression;
        }

	/// <summary>
	/// Takes the same window of count entries from start out of both arrays, so types and symbols
	/// stay aligned.
	/// </summary>
	public PostFixExpressionTypeInfo(PostFixExpressionTypeInfo src, int start, int count) {
	    items = Utils.Subarray(src.items, start, count);
	    expression = new PostFixExpression(Utils.Subarray(src.expression.symbols, start, count));
	}

	public PostFixExpressionTypeInfo(QTypeInfo[] items, Symbol[] symbols) {
	    this.items = items;
	    expression = new PostFixExpression(symbols);
	}

	/// <summary>
	/// Prints each entry as "symbol:type" followed by a space.
	/// </summary>
	public override string ToString() {
	    var sb = new StringBuilder();
            for (int i = 0; i < expression.symbols.Length; i++) {
		sb.Append(expression.symbols[i].ToString());
		sb.Append(":");
		sb.Append(items[i].ToString());
		sb.Append(" ");
	    }
	    return sb.ToString();
	}
    }
}
