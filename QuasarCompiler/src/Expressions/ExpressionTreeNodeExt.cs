/*
 * Extension helpers for ExpressionTreeNode that classify a node by its symbol type and read its
 * constant, name or declaration payload, plus builders that wrap nodes into operator expressions
 * through PostFixExpressionBuilder. The operator builders overwrite their first operand in place
 * and then return it, so calls can be chained, for example a.Add(b).Multiply(c) leaves (a+b)*c in
 * a. Most predicates inspect only the node's own symbol; IsConstantBound recurses into children
 * and the assignment-side tests walk up through parent links. MatchResult is a record pairing a
 * node with the reduction whose search expression it matched. No state is shared between calls.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;

#endregion

namespace Quasar.Compiler.Expressions
{
    /// <summary>
    /// Pairs a matched node with its reduction, the string-keyed subtrees collected in assignments,
    /// and the context provider; the match flag, truth value system, callback and the two
    /// diagnostic nodes are mutable fields that callers fill in afterwards.
    /// </summary>
    public class MatchResult
    {
        public readonly ExpressionTreeNode node;
        public readonly ReductionDefinition reduction;
        public readonly Dictionary<String, ExpressionTreeNode> assignments;
        public readonly IContextProvider contextProvider;

        // If it does not match, assignments is irrelevant
        public bool isExactMatch;
        public TruthValueSystem TVS;

        /// <summary>
        /// Leaves TVS, infoCallback, nonMatchingNode and expectedNode at null and marks the result
        /// as an exact match.
        /// </summary>
        public MatchResult(ExpressionTreeNode node, ReductionDefinition reduction, Dictionary<String, ExpressionTreeNode> assignments,
            IContextProvider contextProvider)
        {
            this.node = node;
            this.reduction = reduction;
            this.assignments = assignments;
            this.contextProvider = contextProvider;
            isExactMatch = true;
        }

        /// <summary>
        /// Used when the caller decides exactness and supplies a truth value system; the two
        /// diagnostic nodes and the callback still start out null.
        /// </summary>
        public MatchResult(ExpressionTreeNode node, ReductionDefinition reduction, Dictionary<String, ExpressionTreeNode> assignments,
            IContextProvider contextProvider, TruthValueSystem TVS, bool isExactMatch)
        {
            this.node = node;
            this.reduction = reduction;
            this.assignments = assignments;
            this.contextProvider = contextProvider;
            this.TVS = TVS;
            this.isExactMatch = isExactMatch;
        }

        /// <summary>
        /// Only node is deep-copied; reduction, the assignments dictionary and contextProvider are
        /// shared with the original. Because it goes through the four-argument constructor, the
        /// copy gets isExactMatch = true and null TVS, callback and diagnostic nodes, whatever the
        /// source held.
        /// </summary>
        public MatchResult DeepCopy()
        {
            return new MatchResult(node.DeepCopy(), reduction, assignments, contextProvider);
        }

        /// <summary>
        /// Dereferences reduction.searchExpression, so it needs a non-null reduction.
        /// </summary>
        public override String ToString()
        {
            return String.Format("{0} matches {1}", (node).ToString(), (reduction.searchExpression).ToString());
        }

        /// <summary>
        /// Not set by either constructor; it stays null unless a caller assigns it.
        /// </summary>
        public ReductionInfoCallback infoCallback;

        public ExpressionTreeNode nonMatchingNode;
        public ExpressionTreeNode expectedNode;
    }

    public static class ExpressionTreeNodeExt
    {
        /// <summary>
        /// The symbol is replaced rather than edited. Function, indexer and variable symbols keep
        /// their type and argument count, and a declaration keeps its type string. Any other symbol
        /// type is left unchanged without an error.
        /// </summary>
        public static void Rename(this ExpressionTreeNode node, String newName)
        {
            switch (node.symbol.type) {
                case SymbolTypes.Function:
                case SymbolTypes.ArrayIndexer:
                case SymbolTypes.Variable:
                    node.symbol = new Symbol(node.symbol.type, newName, node.symbol.num_args);
                    break;
                case SymbolTypes.VariableDecl:
                    VariableDeclaration variableDecl = (VariableDeclaration)node.symbol.value;
                    node.symbol = new Symbol(SymbolTypes.VariableDecl, new VariableDeclaration(newName, variableDecl.typeString));
                    break;
            }
        }

        /// <summary>
        /// The variable names "true" and "false" are tested first; after that, any integral scalar
        /// counts as a constant, with nonzero meaning true. So scalar 2 yields true and scalar 0
        /// yields false, while scalar 0.5 fails the integral test and the method returns false.
        /// </summary>
        public static bool IsConstantBool(this ExpressionTreeNode node, out bool value)
        {
            String varName;
            if (node.IsVariableRef(out varName)) {
                if (varName == "true" || varName == "false") {
                    value = (varName == "true");
                    return true;
                }
            }

            int valInt;
            if (node.IsConstantInt(out valInt)) {
                value = (valInt != 0);
                return true;
            }

            value = false;
            return false;
        }

        /// <summary>
        /// The scalar is converted to double and truncated toward zero; the result counts as an int
        /// only if the round trip is exact. For 3.0 the value is 3 and the method returns true; for
        /// 3.5 it returns false, but value is still left at 3.
        /// </summary>
        public static bool IsConstantInt(this ExpressionTreeNode node, out int value)
        {
            if (node.symbol.type == SymbolTypes.Scalar) {
                double doubleVal = Convert.ToDouble(node.symbol.value);
                value = (int)(doubleVal);
                return (doubleVal == value);
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// A missing node counts as a constant and takes defaultVal, which lets optional arguments
        /// be handled in one call.
        /// </summary>
        public static bool IsConstantInt(this ExpressionTreeNode node, out int value, int defaultVal)
        {
            if (node == null) {
                value = defaultVal;
                return true;
            }
            return node.IsConstantInt(out value);
        }

        /// <summary>
        /// True only for a plain unit-step range whose bounds match exactly, so 1..n with a
        /// non-constant n fails.
        /// </summary>
        public static bool IsConstantSequence(this ExpressionTreeNode node, int start, int end)
        {
            int actualStart, actualEnd, step;
            return node.IsConstantSequence(out actualStart, out actualEnd, out step) &&
                    (actualStart == start) && (actualEnd == end) && (step == 1);
        }

        public static bool IsConstantSequence(this ExpressionTreeNode node)
        {
            int start, end, step;
            return node.IsConstantSequence(out start, out end, out step);
        }

        /// <summary>
        /// The two-dot form has children start and end and an implied step of 1. The three-dot form
        /// stores its children as start, step, end, so 1...2...9 yields start 1, step 2, end 9.
        /// </summary>
        public static bool IsConstantSequence(this ExpressionTreeNode node, out int startValue, out int endValue, out int stepValue)
        {
            if (node.symbol.IsOperator(OperatorTypes.OP_DOTDOT) &&
                node.children[0].IsConstantInt(out startValue) &&
                node.children[1].IsConstantInt(out endValue)) {
                stepValue = 1;
                return true;
            }
            if (node.symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT) &&
                node.children[0].IsConstantInt(out startValue) &&
                node.children[1].IsConstantInt(out stepValue) &&
                node.children[2].IsConstantInt(out endValue)) {
                return true;
            }
            // A failed first test can leave startValue partly assigned before the second test is
            // tried, so all three outputs are reset to 0 on failure.
            startValue = endValue = stepValue = 0;
            return false;
        }

        /// <summary>
        /// Same two shapes as the int overload, but any scalar is accepted. For example,
        /// 0...0.5...2 yields start 0, step 0.5, end 2.
        /// </summary>
        public static bool IsConstantSequence(this ExpressionTreeNode node, out double startValue, out double endValue, out double stepValue)
        {
            if (node.symbol.IsOperator(OperatorTypes.OP_DOTDOT) &&
                node.children[0].IsConstantScalar(out startValue) &&
                node.children[1].IsConstantScalar(out endValue)) {
                stepValue = 1;
                return true;
            }
            if (node.symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT) &&
                node.children[0].IsConstantScalar(out startValue) &&
                node.children[1].IsConstantScalar(out stepValue) &&
                node.children[2].IsConstantScalar(out endValue)) {
                return true;
            }
            startValue = endValue = stepValue = 0;
            return false;
        }

        /// <summary>
        /// A declaration becomes a fresh variable reference with the same name and TypeInfo. Every
        /// other node is returned as the same instance, not a copy.
        /// </summary>
        public static ExpressionTreeNode ToVariableRef(this ExpressionTreeNode node)
        {
            if (node.IsVariableDecl()) {
                return ExpressionTreeNodeUtils.MakeVariableRef(((VariableDeclaration)node.symbol.value).variableName, node.TypeInfo);
            }
            else {
                return node;
            }
        }

        /// <summary>
        /// The builder receives opA, then opB, then the operator in postfix order, which makes opA
        /// the left child. A null resultType becomes QTypeInfo.Unspecified.
        /// </summary>
        public static void BinaryOperation(this ExpressionTreeNode opA, ExpressionTreeNode opB, OperatorTypes opType, QTypeInfo resultType = null)
        {
            if (resultType == null) { resultType = QTypeInfo.Unspecified; }
            PostFixExpressionBuilder resultExpr = new PostFixExpressionBuilder();
            resultExpr.val(opA);
            resultExpr.val(opB);
            resultExpr.op(opType, resultType);
            // The result is written back into opA itself, so anything already holding opA sees the
            // new operator node in its place.
            opA.CopyFrom(resultExpr);
        }

        public static void UnaryOperation(this ExpressionTreeNode opA, OperatorTypes opType, QTypeInfo resultType = null)
        {
            if (resultType == null) { resultType = QTypeInfo.Unspecified; }
            PostFixExpressionBuilder resultExpr = new PostFixExpressionBuilder();
            resultExpr.val(opA);
            resultExpr.op(opType, resultType);
            opA.CopyFrom(resultExpr);
        }

        /// <summary>
        /// Unlike UnaryOperation, opA is not overwritten by this method; the wrapped expression
        /// comes back as the builder.
        /// </summary>
        public static ExpressionTreeNode UnaryOperation2(this ExpressionTreeNode opA, OperatorTypes opType, QTypeInfo resultType = null)
        {
            if (resultType == null) { resultType = QTypeInfo.Unspecified; }
            PostFixExpressionBuilder resultExpr = new PostFixExpressionBuilder();
            resultExpr.val(opA);
            resultExpr.op(opType, resultType);
            return resultExpr;
        }

        /// <summary>
        /// Returns opA after it has been overwritten, so the return value and the receiver are the
        /// same object.
        /// </summary>
        public static ExpressionTreeNode Assign(this ExpressionTreeNode opA, ExpressionTreeNode opB, OperatorTypes opType, QTypeInfo resultType = null)
        {
            opA.BinaryOperation(opB, opType, resultType);
            return opA;
        }

        public static ExpressionTreeNode Assign(this ExpressionTreeNode opA, ExpressionTreeNode opB, QTypeInfo resultType = null)
        {
            return opA.Assign(opB, OperatorTypes.OP_ASSIGN, resultType);
        }

        /// <summary>
        /// A call written opA.Equals(opB) with no type binds to the instance object.Equals, because
        /// C# prefers instance methods over extension methods. This builder is reached only when a
        /// resultType is passed or when it is called through ExpressionTreeNodeExt.
        /// </summary>
        public static ExpressionTreeNode Equals(this ExpressionTreeNode opA, ExpressionTreeNode opB, QTypeInfo resultType = null)
        {
            opA.BinaryOperation(opB, OperatorTypes.OP_EQUAL, resultType);
            return opA;
        }

        public static ExpressionTreeNode Add(this ExpressionTreeNode opA, ExpressionTreeNode opB, QTypeInfo resultType = null)
        {
            opA.BinaryOperation(opB, OperatorTypes.OP_ADD, resultType);
            return opA;
        }

        public static ExpressionTreeNode Subtract(this ExpressionTreeNode opA, ExpressionTreeNode opB, QTypeInfo resultType = null)
        {
            opA.BinaryOperation(opB, OperatorTypes.OP_SUB, resultType);
            return opA;
        }

        public static ExpressionTreeNode Multiply(this ExpressionTreeNode opA, ExpressionTreeNode opB, QTypeInfo resultType = null)
        {
            opA.BinaryOperation(opB, OperatorTypes.OP_MULTIPLY, resultType);
            return opA;
        }

        public static ExpressionTreeNode PointwiseMultiply(this ExpressionTreeNode opA, ExpressionTreeNode opB, QTypeInfo resultType = null)
        {
            opA.BinaryOperation(opB, OperatorTypes.OP_PW_MULTIPLY, resultType);
            return opA;
        }

        /// <summary>
        /// resultType has no default here, but a null argument still becomes Unspecified inside
        /// BinaryOperation.
        /// </summary>
        public static ExpressionTreeNode PointwisePow(this ExpressionTreeNode opA, ExpressionTreeNode opB, QTypeInfo resultType)
        {
            opA.BinaryOperation(opB, OperatorTypes.OP_PW_POW, resultType);
            return opA;
        }

        public static ExpressionTreeNode Divide(this ExpressionTreeNode opA, ExpressionTreeNode opB, QTypeInfo resultType = null)
        {
            opA.BinaryOperation(opB, OperatorTypes.OP_DIVIDE, resultType);
            return opA;
        }

        public static bool IsConstantScalar(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.Scalar);
        }

        /// <summary>
        /// Uses exact double equality, so 0.1+0.2 stored as a scalar would not match 0.3.
        /// </summary>
        public static bool IsConstantScalarWithValue(this ExpressionTreeNode node, double value)
        {
            return (node.symbol.type == SymbolTypes.Scalar) && (value == Convert.ToDouble(node.symbol.value));
        }

        public static bool IsConstantScalar(this ExpressionTreeNode node, out double value)
        {
            if (node.symbol.type != SymbolTypes.Scalar) {
                value = 0;
                return false;
            }
            value = Convert.ToDouble(node.symbol.value);
            return true;
        }

        public static bool IsConstantString(this ExpressionTreeNode node, out String value)
        {
            if (node.symbol.type != SymbolTypes.String) {
                value = null;
                return false;
            }
            value = (String)node.symbol.value;
            return true;
        }

        public static double GetConstantValue(this ExpressionTreeNode node)
        {
            return Convert.ToDouble(node.symbol.value);
        }

        /// <summary>
        /// Convert.ToInt32 rounds a double to the nearest integer with ties to even, so 2.5 gives 2
        /// and 3.5 gives 4. IsConstantInt truncates instead.
        /// </summary>
        public static int GetConstantIntValue(this ExpressionTreeNode node)
        {
            return Convert.ToInt32(node.symbol.value);
        }

        public static bool IsConstantVector(this ExpressionTreeNode node)
        {
            return node.IsConstantVectorOfLength(-1);
        }

        /// <summary>
        /// Only an ArrayIndexer whose name is exactly the empty string qualifies; a null name
        /// returns false here. A length of -1 accepts any length.
        /// </summary>
        public static bool IsConstantVectorOfLength(this ExpressionTreeNode node, int length)
        {
            if (node.symbol.type != SymbolTypes.ArrayIndexer ||
                (String)node.symbol.value != String.Empty) {
                return false;
            }

            // All on zero children is true, so an empty constructor [] counts as a constant vector
            // when any length is allowed.
            return ((node.children.Length == length) || (length == -1)) && node.children.All(IsConstantScalar);
        }

        public static bool IsVariableRef(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.Variable);
        }

        public static bool IsVariableRefWithName(this ExpressionTreeNode node, string name)
        {
            return (node.symbol.type == SymbolTypes.Variable) && (node.GetVariableName() == name);
        }

        /// <summary>
        /// A declaration's name is read from its VariableDeclaration; for any other symbol the
        /// value is cast to String, which throws if the payload is not a string.
        /// </summary>
        public static String GetVariableName(this ExpressionTreeNode node)
        {
            return ((node.symbol.type == SymbolTypes.VariableDecl) ?
                ((VariableDeclaration)node.symbol.value).variableName : (String)node.symbol.value);
        }

        public static String GetFunctionName(this ExpressionTreeNode node)
        {
            return ((String)node.symbol.value);
        }

        public static bool IsVariableRef(this ExpressionTreeNode node, out String varName)
        {
            if (node.symbol.type == SymbolTypes.Variable) {
                varName = (String)node.symbol.value;
                return true;
            }
            varName = null;
            return false;
        }

        public static bool IsArrayIndexer(this ExpressionTreeNode node, out String varName)
        {
            if (node.IsArrayIndexer()) {
                varName = (String)node.symbol.value;
                return true;
            }
            varName = null;
            return false;
        }

        /// <summary>
        /// An indexer with a null or empty name is a matrix or vector constructor rather than an
        /// indexing of a named array; IsMatrixConstructor and IsVectorExpr apply the opposite test.
        /// </summary>
        public static bool IsArrayIndexer(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.ArrayIndexer) && !String.IsNullOrEmpty((String)node.symbol.value);
        }

        public static bool IsArray2ndLevelIndexer(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.Array2ndLevelIndexer);
        }

        public static bool IsMatrixConstructor(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.ArrayIndexer) && String.IsNullOrEmpty((String)node.symbol.value);
        }

        public static bool IsVariableDecl(this ExpressionTreeNode node)
        {
            return node.symbol.type == SymbolTypes.VariableDecl;
        }

        public static bool IsVariableDecl(this ExpressionTreeNode node, out String varName, out String typeString)
        {
            if (node.symbol.type == SymbolTypes.VariableDecl) {
                varName = ((VariableDeclaration)node.symbol.value).variableName;
                typeString = ((VariableDeclaration)node.symbol.value).typeString;
                return true;
            }
            varName = null;
            typeString = null;
            return false;
        }

        public static bool IsTypeNameRef(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.TypeName);
        }

        public static bool IsTypeNameRef(this ExpressionTreeNode node, out String typeName)
        {
            if (node.symbol.type == SymbolTypes.TypeName) {
                typeName = (String)node.symbol.value;
                return true;
            }
            typeName = null;
            return false;
        }

        /// <summary>
        /// All three conditions must hold, so size(x) with one argument does not match a request
        /// for two.
        /// </summary>
        public static bool IsFunction(this ExpressionTreeNode node, string functionName, int numArgs)
        {
            return (node.symbol.type == SymbolTypes.Function) &&
                    (node.symbol.num_args == numArgs) && ((String)(node.symbol.value) == functionName);
        }


        public static bool IsFunction(this ExpressionTreeNode node, string functionName)
        {
            return (node.symbol.type == SymbolTypes.Function) && ((String)(node.symbol.value) == functionName);
        }

        public static bool IsFunction(this ExpressionTreeNode node, out String functionName)
        {
            if (node.symbol.type == SymbolTypes.Function) {
                functionName = (String)node.symbol.value;
                return true;
            }
            functionName = null;
            return false;
        }

        public static bool IsFunction(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.Function);
        }

        /// <summary>
        /// Matches on name alone, with any number of arguments.
        /// </summary>
        public static bool IsDimensionsFunction(this ExpressionTreeNode node)
        {
            String funcName;
            return node.IsFunction(out funcName) && ((funcName == "size") || (funcName == "numel") || (funcName == "ndims"));
        }

        public static bool IsMemberFunction(this ExpressionTreeNode node, string functionName, int numArgs)
        {
            return (node.symbol.type == SymbolTypes.MemberFunction) &&
                    (node.symbol.num_args == numArgs) && ((String)(node.symbol.value) == functionName);
        }

        public static bool IsMemberFunction(this ExpressionTreeNode node, string functionName)
        {
            return (node.symbol.type == SymbolTypes.MemberFunction) && ((String)(node.symbol.value) == functionName);
        }

        public static bool IsMemberFunction(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.MemberFunction);
        }

        public static bool IsMemberFunction(this ExpressionTreeNode node, out String functionName)
        {
            if (node.symbol.type == SymbolTypes.MemberFunction) {
                functionName = (String)node.symbol.value;
                return true;
            }
            functionName = null;
            return false;
        }

        public static bool IsMemberReference(this ExpressionTreeNode node, string fieldName)
        {
            return (node.symbol.type == SymbolTypes.MemberReference) && ((String)(node.symbol.value) == fieldName);
        }

        public static bool IsMemberReference(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.MemberReference);
        }

        public static bool IsMemberReference(this ExpressionTreeNode node, out String fieldName)
        {
            if (node.symbol.type == SymbolTypes.MemberReference) {
                fieldName = (String)(node.symbol.value);
                return true;
            }
            fieldName = null;
            return false;
        }

        public static bool IsVectorExpr(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.ArrayIndexer) && String.IsNullOrEmpty((string)node.symbol.value);
        }

        public static bool IsCellVectorExpr(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.CellArrayConstructor) && String.IsNullOrEmpty((string)node.symbol.value);
        }

        public static bool IsReferencer(this ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.Referencer);
        }

        /// <summary>
        /// Clears only the Processed bit on every node the enumeration yields and leaves all other
        /// flags set.
        /// </summary>
        public static void ClearProcessedFlag(this ExpressionTreeNode node)
        {
            foreach (var childNode in node) {
                childNode.flags &= ~ExpressionTreeNode.Flags.Processed;
            }
        }

        /// <summary>
        /// Builds a new expression around node; the method itself does not change node.
        /// </summary>
        public static ExpressionTreeNode MakeTypeless(this ExpressionTreeNode node)
        {
            PostFixExpressionBuilder pfb = new PostFixExpressionBuilder();
            pfb.val(node);
            pfb.makeTypeless();
            return pfb;
        }

        /// <summary>
        /// Accepts integral constants, any size, numel or ndims call, and sums, differences or
        /// products of such bounds. For example, size(x)-1 recurses into size(...) and 1 and
        /// returns true, while n+1 with a variable n returns false. Division and other operators
        /// are not accepted.
        /// </summary>
        public static bool IsConstantBound(this ExpressionTreeNode node)
        {
            int bound;
            if (node.IsConstantInt(out bound)) {
                return true;
            }
            else if (node.IsFunction("size") || node.IsFunction("numel") || node.IsFunction("ndims")) {
                return true;
            }
            else if (node.symbol.IsOperator(OperatorTypes.OP_ADD) ||
                    node.symbol.IsOperator(OperatorTypes.OP_SUB) ||
                    node.symbol.IsOperator(OperatorTypes.OP_MULTIPLY)) {
                return node.children[0].IsConstantBound() && node.children[1].IsConstantBound();
            }
            return false;
        }

        /// <summary>
        /// argument 0 tests the left side and 1 the right side of the nearest enclosing assignment,
        /// walking from node up through parent links until the root.
        /// </summary>
        private static bool IsInAssignmentLHSOrRHS(ExpressionTreeNode node, int argument = 0)
        {
            if (node == null) { return false; }

            // On the right side, any ancestor that is child 1 of an assignment gives true; in x =
            // b + c, node b reaches b+c, which is child 1. On the left side, only an indexer that
            // is child 0 gives true: in a(i) = v, node a(i) is on the left.
            for (var walkerNode = node; walkerNode != null; walkerNode = walkerNode.parent) {
                if (walkerNode.parent != null) {
                    if (argument == 1 || walkerNode.symbol.type == SymbolTypes.ArrayIndexer || walkerNode.symbol.type == SymbolTypes.Array2ndLevelIndexer) {
                        if (walkerNode.parent.symbol.IsAssignmentOperator() && ReferenceEquals(walkerNode,walkerNode.parent.children[argument])) { return true; }
                    }
                    // An index expression is not itself a target, so in a(i) = v the walk from i
                    // stops at its indexer parent and returns false.
                    if (argument == 0) {
                        if (walkerNode.parent.symbol.type == SymbolTypes.ArrayIndexer || walkerNode.parent.symbol.type == SymbolTypes.Array2ndLevelIndexer) {
                            return false;
                        }
                    }
                }
                switch (walkerNode.symbol.type)
                {
                    // A second-level indexer that is not the first child of its parent ends the
                    // left-side search with false.
                    case SymbolTypes.Array2ndLevelIndexer:
                        if (argument == 0) {
                            if (walkerNode.parent != null && !ReferenceEquals(walkerNode, walkerNode.parent.children[0])) {
                                return false;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// A plain variable target, as x in x = 5, returns false, because only indexer nodes are
        /// matched against the assignment's first child.
        /// </summary>
        public static bool IsInAssignmentLHS(this ExpressionTreeNode node)
        {
            return IsInAssignmentLHSOrRHS(node);
        }

        public static bool IsInAssignmentRHS(this ExpressionTreeNode node)
        {
            return IsInAssignmentLHSOrRHS(node, 1);
        }

        /// <summary>
        /// A code attribute is a member function whose first child is the variable $rt; a null
        /// expression returns false, so the overloads below also accept null.
        /// </summary>
        public static bool IsCodeAttribute(this ExpressionTreeNode expr)
        {
            return (expr != null) &&
                (expr.symbol.type == SymbolTypes.MemberFunction) &&
                (expr.children.Length >= 1) &&
                (expr.children[0].IsVariableRefWithName("$rt"));
        }

        public static bool IsCodeAttribute(this ExpressionTreeNode expr, String name)
        {
            return expr.IsCodeAttribute() && ((String)expr.symbol.value == name);
        }

        public static bool IsCodeAttribute(this ExpressionTreeNode expr, out String name)
        {
            if (expr.IsCodeAttribute()) {
                name = (String)expr.symbol.value;
                return true;
            }
            name = null;
            return false;
        }
        
    }
}
