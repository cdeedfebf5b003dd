/*
 * Turns a postfix symbol sequence into an expression tree: operand nodes are pushed on a stack,
 * and each operator or call pops its operands as children. Build walks the symbols once and
 * attaches per-symbol type information when a PostFixExpressionTypeInfo is given. It recurses into
 * lambda bodies and lazy subexpressions and then jumps past them. Chains of the same commutative
 * operator are flattened into one node with many children, and that node's type is recomputed as
 * each operand is added. Names of variables, declarations and named indexers met at the outer
 * level are recorded with their types on the returned root. The Parse overloads compile text first
 * and build without type information, and AddTypeSpec later assigns variable types from another
 * tree.
 */
using System;
using Quasar.Compiler;
using Quasar.TypeSystem;
using System.Collections;
using Quasar.Computations;
using System.Collections.Generic;
using Quasar.Utils;

namespace Quasar.Compiler.Expressions {
    /// <summary>
    /// Two symbols match when type, argument count and value agree, with two null values counting
    /// as equal. The hash leaves out the value for variables and array indexers, so those symbols
    /// hash only on type and num_args. This stays consistent with Equals, which also requires equal
    /// type and num_args.
    /// </summary>
    public class SymbolEqualityComparer : IEqualityComparer<Symbol> {
        public bool Equals(Symbol a, Symbol b) {
            if (a == null) return b == null;
            if (b == null) return false;
            if (b.type != a.type || b.num_args != a.num_args) return false;
            return (b.value == null && a.value == null) ||
                ((b.value != null) && (a.value != null) && b.value.Equals(a.value));
        }

        public int GetHashCode(Symbol obj) {
            return obj.type.GetHashCode() ^
                ((obj.value == null || obj.type == SymbolTypes.ArrayIndexer || obj.type == SymbolTypes.Variable) ? 0 : obj.value.GetHashCode()) ^
                obj.num_args;
        }
    }

    public static class ExpressionTree {
        public const int VAR_ARGS = -1;

        /// <summary>
        /// Pops num_ops nodes and stores them from the last slot backwards, so the children keep
        /// their source order: for postfix a b - the node gets children [a, b]. The new node is
        /// pushed back and also returned so callers can adjust it. Running out of operands raises a
        /// syntax error.
        /// </summary>
        private static ExpressionTreeNode BuildNode(Stack<ExpressionTreeNode> stack, Symbol symbol, int num_ops, QTypeInfo typeInfo) {
            ExpressionTreeNode node = new ExpressionTreeNode(symbol);
            node.children = new ExpressionTreeNode[num_ops];
            node.type = ValueFromTypeInfo(typeInfo);

            for (int i = 0; i < num_ops; i++) {
                if (stack.Count == 0) {
                    throw new InvalidOperationException("Syntax error in expression!");
                }
                node.children[num_ops - 1 - i] = stack.Pop();
                node.children[num_ops - 1 - i].parent = node;
            }
            stack.Push(node);
            return node;
        }

        public static readonly SymbolEqualityComparer symbolEqualityComparer =
            new SymbolEqualityComparer();

        /// <summary>
        /// For each Variable node, looks up the name in spec's variable table and sets the node's
        /// type, falling back to Unspecified when the name is absent. Every node that has a parent
        /// then takes over that parent's flags; the root keeps its own.
        /// </summary>
        public static void AddTypeSpec(ExpressionTreeNode node, ExpressionTreeNode spec) {
            node.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst,
                (ExpressionTreeNode n) => {
                    if (n.symbol.type == SymbolTypes.Variable) {
                        string variable = (string)n.symbol.value;

                        QTypeInfo varInfo;
                        spec.variables.TryGetValue(variable, out varInfo);
                        if (varInfo == null) {
                            varInfo = QTypeInfo.Unspecified;
                        }

                        n.type = ExpressionCompiler.ValueFromTypeInfo(varInfo);
                    }
                    n.flags = (n.parent != null) ? n.parent.flags : n.flags;
                    return true;
                }
            );
        }

        public static ExpressionTreeNode Parse(string text) {
            return ExpressionTree.Build(ExpressionCompiler.CompileExpression(text), null, null, null);
        }

        public static ExpressionTreeNode Parse(string text, bool acceptInternalVars) {
            return ExpressionTree.Build(ExpressionCompiler.CompileExpression(text, acceptInternalVars), null, null, null);
        }

        /// <summary>
        /// Same as Parse(text), then ORs the given flags into each node the visit reaches.
        /// </summary>
        public static ExpressionTreeNode Parse(string text, ExpressionTreeNode.Flags flags) {
            ExpressionTreeNode root = ExpressionTree.Build(ExpressionCompiler.CompileExpression(text), null, null, null);
            root.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, (ExpressionTreeNode n) => {
                n.flags |= flags;
                return true;
            });
            return root;
        }

        /// <summary>
        /// expressionTypeInfo, when given, runs in step with expression.symbols, so items[i]
        /// describes symbols[i]; without it, or where an entry is null, Unspecified is used.
        /// typeResolver and typeCache serve only type names and named indexers, and they are passed
        /// on to recursive builds. Returns null for an empty sequence.
        /// </summary>
        public static ExpressionTreeNode Build(PostFixExpression expression, PostFixExpressionTypeInfo expressionTypeInfo, TypeResolverDelegate typeResolver, TypeCache typeCache) {
            Stack<ExpressionTreeNode> stack = new Stack<ExpressionTreeNode>();
            OrderedDictionary<string, QTypeInfo> variables = new OrderedDictionary<string, QTypeInfo>();

            for (int i = 0; i < expression.symbols.Length; i++) {
                Symbol symbol = expression.symbols[i];
                QTypeInfo typeInfo = ((expressionTypeInfo != null) ? expressionTypeInfo.items[i] : null) ?? QTypeInfo.Unspecified;
                switch (symbol.type) {
                    case SymbolTypes.Scalar:
                        // A scalar is marked integer either from its type flags or when the
                        // literal itself is an int.
                        bool isIntegerConstant = (typeInfo.flags & QTypeInfo.Flags.Integer) > 0 || symbol.value is int;
                        stack.Push(new ExpressionTreeNode(symbol, ValueFromTypeInfo(
                            new QTypeInfo(QValue.Types.QVT_SCALAR, QValue.FromSymbol(symbol)) {
                                flags = isIntegerConstant ? QTypeInfo.Flags.Integer : (QTypeInfo.Flags)0
                            }
                            )));
                        break;

                    case SymbolTypes.ComplexScalar:
                        stack.Push(new ExpressionTreeNode(symbol, ValueFromTypeInfo(new QTypeInfo(QValue.Types.QVT_COMPLEXSCALAR, QValue.FromSymbol(symbol)))));
                        break;

                    case SymbolTypes.String:
                        stack.Push(new ExpressionTreeNode(symbol, ValueFromTypeInfo(new QTypeInfo(QValue.Types.QVT_STRING, QValue.FromSymbol(symbol)))));
                        break;

                    case SymbolTypes.Variable:
                        stack.Push(new ExpressionTreeNode(symbol, ValueFromTypeInfo(typeInfo)));
                        // A later occurrence of the same name replaces the recorded type.
                        variables[(string)symbol.value] = typeInfo;
                        break;

                    case SymbolTypes.VariableDecl:
                        VariableDeclaration varDecl = (VariableDeclaration)symbol.value;
                        stack.Push(new ExpressionTreeNode(symbol, ValueFromTypeInfo(typeInfo)));
                        variables[varDecl.variableName] = typeInfo;
                        break;

                    case SymbolTypes.TypeName:
                        // Without a resolver the node only gets the generic type-info type; with
                        // one, the name is parsed into a concrete type.
                        if (typeResolver == null) {
                            stack.Push(new ExpressionTreeNode(symbol,
                                ValueFromTypeInfo(QTypeInfo.TypeInfo)));
                        }
                        else {
                            stack.Push(new ExpressionTreeNode(symbol,
                                ValueFromTypeInfo(QTypeInfo.Parse((string)symbol.value, typeResolver, typeCache, true, false))));
                        }
                        break;

                    case SymbolTypes.Operator:
                        OperatorTypes op = (OperatorTypes)symbol.value;
                        switch (op) {
                            // Every assignment form, compound or plain, takes exactly two
                            // operands.
                            case OperatorTypes.OP_ADD_ASSIGN:
                            case OperatorTypes.OP_SUB_ASSIGN:
                            case OperatorTypes.OP_MULTIPLY_ASSIGN:
                            case OperatorTypes.OP_DIVIDE_ASSIGN:
                            case OperatorTypes.OP_POW_ASSIGN:

                            case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                            case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                            case OperatorTypes.OP_PW_POW_ASSIGN:

                            case OperatorTypes.OP_XOR_ASSIGN:
                            case OperatorTypes.OP_OR_ASSIGN:
                            case OperatorTypes.OP_AND_ASSIGN:

                            case OperatorTypes.OP_MIN_ASSIGN:
                            case OperatorTypes.OP_MAX_ASSIGN:

                            case OperatorTypes.OP_ASSIGN:
                                BuildNode(stack, symbol, 2, typeInfo);
                                break;

                            // Symbols from the start marker at i up to o1End are pushed as plain
                            // leaf nodes, and the body symbols[o1End, o2Start) is built
                            // recursively. The symbol at o2Start becomes the parent with o1End - i
                            // + 1 children: those leaves plus the body. For i = 2 and o1End = 5
                            // that is three leaves and one body, four children. The parent's type
                            // comes from position o2Start.
                            case OperatorTypes.OP_LAMBDADEFSTART:
                                int o1End, o2Start, o2End;

                                PostFixExpressionParser.ExtractLambdaExpressionEndMarker(
                                    expression, i, out o1End, out o2Start, out o2End);
                                PostFixExpression expr1 = new PostFixExpression(Utils.Subarray<Symbol>(expression.symbols,
                                    o1End, o2Start - o1End));
                                PostFixExpressionTypeInfo typeInfo1 = (expressionTypeInfo == null) ? null :
                                    new PostFixExpressionTypeInfo(expressionTypeInfo, o1End, o2Start - o1End);
                                typeInfo = ((expressionTypeInfo != null) ? expressionTypeInfo.items[o2Start] : null) ?? QTypeInfo.Unspecified;
                                for (int j = i; j < o1End; j++) {
                                    stack.Push(new ExpressionTreeNode(expression.symbols[j]));
                                }

                                // build rhs sub expression 1
                                stack.Push(ExpressionTree.Build(expr1, typeInfo1, typeResolver, typeCache));
                                // build rhs
                                BuildNode(stack, expression.symbols[o2Start], o1End - i + 1, typeInfo);
                                // Resume after the lambda; the loop increment moves past o2Start.
                                i = o2Start;
                                break;

                            // The start marker becomes a leaf, and the symbols strictly between it
                            // and the end marker are built recursively. The end marker's symbol
                            // becomes a two-child node holding the marker leaf and the subtree,
                            // typed from position exprEnd.
                            case OperatorTypes.OP_LAZYEXPR_START:
                                int exprEnd;
                                int exprStart = i + 1;
                                PostFixExpressionParser.ExtractLazyExprEndMarker(expression, i, out exprEnd);
                                PostFixExpression expr = new PostFixExpression(Utils.Subarray<Symbol>(expression.symbols, exprStart, exprEnd - exprStart));
                                PostFixExpressionTypeInfo typeInfo2 = (expressionTypeInfo == null) ? null :
                                    new PostFixExpressionTypeInfo(expressionTypeInfo, exprStart, exprEnd - exprStart);
                                stack.Push(new ExpressionTreeNode(expression.symbols[i]));

                                // build subexpression
                                stack.Push(ExpressionTree.Build(expr, typeInfo2, typeResolver, typeCache));
                                // build rhs
                                typeInfo = ((expressionTypeInfo != null) ? expressionTypeInfo.items[exprEnd] : null) ?? QTypeInfo.Unspecified;
                                BuildNode(stack, expression.symbols[exprEnd], 2, typeInfo);
                                i = exprEnd;
                                break;

                            // If the node just below the top operand is already the same operator,
                            // the top operand is appended to it instead of making a new node. For
                            // a b + c +, the first + gives +(a, b) and the second appends c,
                            // giving +(a, b, c). Otherwise the operand is pushed back and the
                            // generic path builds a normal binary node.
                            case OperatorTypes.OP_LOG_OR:
                            case OperatorTypes.OP_LOG_AND:
                            case OperatorTypes.OP_ADD:
                            case OperatorTypes.OP_PW_MULTIPLY:
                                ExpressionTreeNode tmp = stack.Pop();
                                ExpressionTreeNode last = stack.Peek();
                                if (last.symbol.IsOperator(op)) {
                                    // The flattened node's type is recalculated before the new
                                    // child is attached, since the appended operand can change it,
                                    // for example from scalar to matrix.
                                    TypeResolutionForCommutativeOp(typeInfo, last, tmp);

                                    tmp.parent = last;
                                    last.children = CoreUtils.Append<ExpressionTreeNode>(last.children, tmp);
                                }
                                else {
                                    stack.Push(tmp);
                                    goto default;
                                }
                                break;

                            default:
                                // Operand count comes from the arity tables in PostFixExpression:
                                // 0, 1, 3, or 2 by default.
                                int numOperands = PostFixExpression.GetNumOperands(op);
                                BuildNode(stack, symbol, numOperands, typeInfo);
                                break;
                        }
                        break;

                    case SymbolTypes.ArrayIndexer:
                        // A named indexer also records its name as a variable, typed by the
                        // resolver when one exists and Unspecified otherwise.
                        if ((string)symbol.value != string.Empty) {
                            bool r;
                            variables[(string)symbol.value] = typeResolver == null ? QTypeInfo.Unspecified : typeResolver((string)symbol.value, TypeResolverFlags.None, out r);
                        }
                        BuildNode(stack, symbol, symbol.num_args, typeInfo);
                        break;

                    // These kinds take num_args arguments plus one more operand, the base
                    // expression, which lies below the arguments on the stack.
                    case SymbolTypes.Array2ndLevelIndexer:
                    case SymbolTypes.Function2ndLevelEval:
                        BuildNode(stack, symbol, symbol.num_args + 1, typeInfo);
                        break;

                    // Member access likewise consumes the object expression in addition to its
                    // arguments.
                    case SymbolTypes.MemberReference:
                    case SymbolTypes.MemberFunction:
                        BuildNode(stack, symbol, symbol.num_args + 1, typeInfo);
                        break;

                    case SymbolTypes.Function:
                        BuildNode(stack, symbol, symbol.num_args, typeInfo);
                        break;

                    case SymbolTypes.CellArrayConstructor:
                    case SymbolTypes.Referencer:
                        BuildNode(stack, symbol, symbol.num_args, typeInfo);
                        break;

                    case SymbolTypes.TypeCheck:
                        BuildNode(stack, symbol, symbol.num_args, typeInfo);
                        break;

                    default:
                        throw new NotSupportedException();
                }
            }

            // get postfix expression from stack and return
            if (stack.Count > 0) {
                // Several leftover nodes are wrapped under one unnamed Function node flagged
                // IsCommaSeparatedList, with one child per leftover in stack order. Two leftovers
                // a and b give a root with children [a, b].
                if (stack.Count > 1) {
                    BuildNode(stack, new Symbol(SymbolTypes.Function, string.Empty, stack.Count), 
                        stack.Count, QTypeInfo.Unspecified).flags |= ExpressionTreeNode.Flags.IsCommaSeparatedList;
                }

                ExpressionTreeNode ret = stack.Pop();
                // Only the returned root carries this variable table; roots of recursively built
                // lambda bodies and lazy subexpressions hold their own.
                ret.variables = variables;

                return ret;
            }
            return null;
        }

        /// <summary>
        /// Chooses the type of a flattened commutative node A when operand B is appended. A scalar
        /// meeting a real or complex matrix takes B's type. A complex scalar meeting a matrix takes
        /// a copy of B's type info switched to complex matrix. A scalar of either kind meeting a
        /// cell matrix takes B's type. Otherwise a void B makes A void, and any other case uses the
        /// operator symbol's own type info.
        /// </summary>
        private static void TypeResolutionForCommutativeOp(QTypeInfo typeInfo, ExpressionTreeNode nodeA, ExpressionTreeNode nodeB) {
            if (nodeA.type.type == QValue.Types.QVT_SCALAR) {
                if (nodeB.type.type == QValue.Types.QVT_MATRIX || nodeB.type.type == QValue.Types.QVT_COMPLEXMATRIX) {
                    nodeA.type = nodeB.type;
                    return;
                }
            }

            if (nodeA.type.type == QValue.Types.QVT_COMPLEXSCALAR) {
                if (nodeB.type.type == QValue.Types.QVT_MATRIX || nodeB.type.type == QValue.Types.QVT_COMPLEXMATRIX) {

                    QTypeInfo q = ((QTypeInfo)nodeB.type.value).Copy();
                    q.typeSpec = QValue.Types.QVT_COMPLEXMATRIX;
                    nodeA.type = ValueFromTypeInfo(q);
                    return;
                }
            }

            if (nodeA.type.type == QValue.Types.QVT_SCALAR || nodeA.type.type == QValue.Types.QVT_COMPLEXSCALAR) {
                if (nodeB.type.type == QValue.Types.QVT_CELLMATRIX) {
                    nodeA.type = nodeB.type;
                    return;
                }
            }

            if (nodeB.type.type == QValue.Types.QVT_VOID) {
                nodeA.type = nodeB.type;
            }
            else {
                nodeA.type = ValueFromTypeInfo(typeInfo);
            }
        }

        /// <summary>
        /// Reads the QTypeInfo held in a value, or Unspecified when the value holds something else
        /// or null.
        /// </summary>
        public static QTypeInfo TypeInfoFromValue(QValue value) {
            return value.value as QTypeInfo ?? QTypeInfo.Unspecified;
        }

        public static QValue ValueFromTypeInfo(QTypeInfo typeInfo) {
            return ExpressionCompiler.ValueFromTypeInfo(typeInfo);
        }

        /// <summary>
        /// Links only the direct children back to node; deeper levels are not touched, and a node
        /// without children is left as is.
        /// </summary>
        public static void SetParent(ExpressionTreeNode node) {
            if (node.children != null) {
                foreach (ExpressionTreeNode child in node.children) {
                    child.parent = node;
                }
            }
        }
    }
}
