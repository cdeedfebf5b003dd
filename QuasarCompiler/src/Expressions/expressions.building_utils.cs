using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.TypeSystem;
using System.Runtime.CompilerServices;

namespace Quasar.Compiler.Expressions {
    /// <summary>
    /// Useful methods for constructing expressions.
    /// </summary>
    public static class ExpressionTreeNodeUtils {
        /// <summary>
        /// Constructs an expression node that adds elements of a given list.
        /// </summary>
        /// <param name="children">A list of expression nodes.</param>
        /// <param name="resultType"></param>
        /// <returns>An expression node that represents the sum of elements from the list.</returns>
        public static ExpressionTreeNode Add(ExpressionTreeNode[] children, QTypeInfo? resultType) {
            // A null result type becomes Unspecified, so every ADD symbol below still carries a
            // type entry.
            resultType ??= QTypeInfo.Unspecified;
            // An empty list folds to the constant 0, the identity of addition; a single child is
            // returned as is, with no ADD and no copy.
            switch (children.Length) {
                case 0:
                    return ExpressionTreeNodeUtils.MakeConstant(0d);
                case 1:
                    return children[0];
                default:
                    // Postfix layout: all operands first, then n-1 binary ADDs. For children a, b,
                    // c this yields "a b c + +", which reduces right to left as a + (b + c).
                    PostFixExpressionBuilder b = new();
                    foreach (var c in children)
                        b.val(c);
                    for (int i = 0; i < children.Length - 1; i++)
                        b.op(OperatorTypes.OP_ADD, resultType!);
                    return b;
            }
        }

        /// <summary>
        /// Constructs an expression node that represents multiplication of all elements from a given list.
        /// </summary>
        /// <param name="children">A list of expression nodes.</param>
        /// <param name="resultType"></param>
        /// <returns>An expression node that represents product of elements from the list.</returns>
        public static ExpressionTreeNode Multiply(IEnumerable<ExpressionTreeNode> children, QTypeInfo? resultType) {
            // An empty sequence yields the constant 1, the identity of multiplication.
            return MultiOperation(children, resultType, 1d, OperatorTypes.OP_MULTIPLY);
        }

        public static ExpressionTreeNode PointwiseMultiply(IEnumerable<ExpressionTreeNode> children, QTypeInfo? resultType) {
            return MultiOperation(children, resultType, 1d, OperatorTypes.OP_PW_MULTIPLY);
        }

        /// <summary>
        /// Shared body for the n-ary operators: n operands followed by n-1 copies of opType. The
        /// sequence is walked only once, so a lazy IEnumerable is counted as it is consumed rather
        /// than enumerated twice.
        /// </summary>
        public static ExpressionTreeNode MultiOperation(IEnumerable<ExpressionTreeNode> children, QTypeInfo? resultType, double defaultVal, OperatorTypes opType) {
            resultType ??= QTypeInfo.Unspecified;

            PostFixExpressionBuilder b = new();
            int cnt = 0;
            foreach (var c in children) {
                b.val(c);
                cnt++;
            }
            // With zero or one child this loop adds no operator, so one child passes through
            // unchanged as a copy.
            for (int i = 0; i < cnt - 1; i++)
                b.op(opType, resultType!);
            // Nothing was pushed, so the result is defaultVal alone. Callers pass the identity of
            // opType, such as 1 for products.
            if (b.Length == 0)
                b.constant(defaultVal);

            return b;
        }

        /// <summary>
        /// Constructs an expression node that negates the given expression.
        /// </summary>
        /// <param name="opA">The operand.</param>
        /// <returns>
        /// An expression node that represents -opA.
        /// </returns>
        public static ExpressionTreeNode Minus(this ExpressionTreeNode opA, QTypeInfo? resultType = null) {
            PostFixExpressionBuilder b = new();
            b.val(opA);
            b.op(OperatorTypes.OP_NEGATE, resultType ?? QTypeInfo.Unspecified);
            return b;
        }

        public static bool IsZero(ExpressionTreeNode node) {
            // Only scalar constants count. An expression that merely evaluates to zero, or a zero
            // vector, gives false.
            return node.IsConstantScalar() && node.GetConstantValue() == 0.0;
        }

        /// <summary>
        /// Constructs an expression node that represents a reference to a variable.
        /// </summary>
        /// <param name="variableName">Variable name.</param>
        /// <param name="typeInfo">Type info for the varibale.</param>
        /// <returns>An expression node that represents a reference to a variable.</returns>
        public static ExpressionTreeNode MakeVariableRef(this string variableName, QTypeInfo typeInfo) {
            return new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, variableName), typeInfo);
        }

        public static ExpressionTreeNode MakeVariableRef(this string variableName) {
            return MakeVariableRef(variableName, QTypeInfo.Unspecified);
        }

        /// <summary>
        /// Constructs an expression node that represents a reference to a type.
        /// </summary>
        /// <param name="typeInfo">The type name.</param>
        /// <returns>An expression node that represents a reference to a type.</returns>
        public static ExpressionTreeNode MakeTypeNameRef(QTypeInfo typeInfo) {
            // The node's own type is "type info"; the described type is stored as its constant
            // value, and its text is the symbol name.
            QTypeInfo ti = QTypeInfo.TypeInfo;
            ti.constantValue = Compiler.ValueFromTypeInfo(typeInfo);
            return new ExpressionTreeNode(new Symbol(SymbolTypes.TypeName, typeInfo.ToString()), ti);
        }

        /// <summary>
        /// Constructs an expression node that represents a scalar constant.
        /// </summary>
        /// <param name="val">The constant value.</param>
        /// <param name="isInteger"></param>
        /// <returns>An expression node that represents the scalar constant.</returns>
        public static ExpressionTreeNode MakeConstant(this double val, bool isInteger = false) {
            // With isInteger the value is truncated toward zero by the cast to int, so 2.7 gives 2
            // and -2.7 gives -2. The type info still holds the uncast double.
            Symbol sym = isInteger ? new Symbol((int)val) : new Symbol(val);
            QTypeInfo ti = new(QValue.Types.QVT_SCALAR, val) {
                flags = isInteger ? QTypeInfo.Flags.Integer : 0
            };
            return new ExpressionTreeNode(sym, ti);
        }

        public static ExpressionTreeNode MakeConstant(this Complex val) {
            return new ExpressionTreeNode(new Symbol(val), new QTypeInfo(QValue.Types.QVT_COMPLEXSCALAR, val));
        }

        public static ExpressionTreeNode MakeConstant(this int val) {
            return MakeConstant(val, true);
        }

        public static ExpressionTreeNode MakeConstant(this bool val) {
            // true and false become the integer constants 1 and 0.
            return MakeConstant(val ? 1 : 0, true);
        }

        public static ExpressionTreeNode MakeConstant(this string val) {
            return new ExpressionTreeNode(new Symbol(SymbolTypes.String, val), QTypeInfo.String);
        }

        public static ExpressionTreeNode Type(QTypeInfo type) {
            return new ExpressionTreeNode(new Symbol(SymbolTypes.TypeName, type.ToString()), QTypeInfo.TypeInfo);
        }

        /// <summary>
        /// Builds the node directly rather than through the postfix builder. The value becomes its
        /// only child, and its parent link is set here so parent-based checks such as
        /// IsArgOfDimensionsFunction see it.
        /// </summary>
        public static ExpressionTreeNode TypeCheck(ExpressionTreeNode value, QTypeInfo type) {
            ExpressionTreeNode n = new ExpressionTreeNode(
                new Symbol(SymbolTypes.TypeCheck,
                    new TypeCheck(type.ToString()), 1
                ),
                type
            );
            n.children = new[] { value };
            value.parent = n;
            return n;
        }

        public static ExpressionTreeNode MakeCellArrayExpr(QTypeInfo resultType, params ExpressionTreeNode[] elems) {
            PostFixExpressionBuilder b = new();
            foreach (ExpressionTreeNode e in elems)
                b.val(e);
            // The constructor symbol pops exactly elems.Length values, so the count must match the
            // values pushed above.
            b.cellArrayCtor(elems.Length, resultType);
            return b;
        }

        public static ExpressionTreeNode MakeArrayIndExpr(string arrayName, QTypeInfo resultType, params ExpressionTreeNode[] indexNodes) {
            PostFixExpressionBuilder b = new();
            foreach (ExpressionTreeNode ind in indexNodes)
                b.val(ind);
            b.arrayIndexer(arrayName, indexNodes.Length, resultType);
            return b;
        }

        /// <summary>
        /// The indexed expression is pushed before the indices. The index operator with no name
        /// takes its target from the stack, below the indexNodes.Length indices.
        /// </summary>
        public static ExpressionTreeNode MakeArrayIndExpr(ExpressionTreeNode node, QTypeInfo resultType, params ExpressionTreeNode[] indexNodes) {
            PostFixExpressionBuilder b = new();
            b.val(node);
            foreach (ExpressionTreeNode n in indexNodes)
                b.val(n);
            b.arrayIndexer(indexNodes.Length, resultType);
            return b;
        }

        /// <summary>
        /// Constructs an expression node that represents a vector.
        /// </summary>
        /// <param name="resultType"></param>
        /// <param name="components">The vector indices (components).</param>
        /// <returns>An expression node that represents the vector.</returns>
        public static ExpressionTreeNode MakeVectorExpr(QTypeInfo resultType, params ExpressionTreeNode[] components) {
            // A result typed Scalar means a 1x1 vector, so the only component is returned
            // unwrapped. components must hold at least one node then, or indexing [0] throws.
            if (resultType.typeSpec != QValue.Types.QVT_VOID &&
                resultType.typeSpec == QValue.Types.QVT_SCALAR) // {1x1} => scalar
                return components[0];
            // An empty array name makes the indexer act as a vector constructor over the
            // components.
            return MakeArrayIndExpr(string.Empty, resultType, components);
        }

        /// <summary>
        /// Constructs an expression node that represents a referencer expression.
        /// </summary>
        /// <param name="resultType"></param>
        /// <param name="components">All symbols in the range specification.</param>
        /// <returns>An expression node that represents the referencer.</returns>
        public static ExpressionTreeNode MakeReferencerExpr(QTypeInfo resultType, params ExpressionTreeNode[] components) {
            PostFixExpressionBuilder b = new();
            foreach (ExpressionTreeNode c in components)
                b.val(c);
            b.referencer(components.Length, resultType);
            return b;
        }

        /// <summary>
        /// Constructs an expression node that represents a vector of constants.
        /// </summary>
        /// <param name="resultType"></param>
        /// <param name="components">The vector indices (components).</param>
        /// <returns>An expression node that represents the vector.</returns>
        public static ExpressionTreeNode MakeConstantVectorExpr(QTypeInfo resultType, params int[] components) {
            // Each int becomes an integer constant, so a vector of length 1 typed Scalar gives
            // that single constant.
            return MakeVectorExpr(resultType, components.Map(MakeConstant));
        }

        /// <summary>
        /// Constructs an expression node that represents a variable declaration.
        /// </summary>
        /// <param name="typeInfo">Type information.</param>
        /// <param name="name">The name of the variable.</param>
        /// <returns>
        /// An expression node that represents a variable declaration.
        /// </returns>
        public static ExpressionTreeNode MakeVariableDecl(string name, QTypeInfo typeInfo) {
            // Only a known type yields a declaration. An Unspecified type falls back to a plain
            // reference that also drops typeInfo.
            if (typeInfo.typeSpec != QValue.Types.QVT_VOID)
                return new ExpressionTreeNode(
                    new Symbol(SymbolTypes.VariableDecl,
                       new VariableDeclaration(name, typeInfo.ToString())), typeInfo);
            else
                return MakeVariableRef(name);
        }

        /// <summary>
        /// Constructs an expression node that represents a variable declaration.
        /// Resolves automatically whether the given node is variable declaration or reference (if type is not specified).
        /// </summary>
        /// <returns></returns>
        public static ExpressionTreeNode MakeOptVariableDecl(ExpressionTreeNode node) {
            QTypeInfo ti = node.TypeInfo;
            string varName = node.GetVariableName();
            // Only nodes carrying one of the reference access modifiers become declarations. All
            // others stay references and keep their type info.
            if ((ti.access_modifier & (AccessModifiers.@ref | AccessModifiers.@ref |
                                       AccessModifiers.@ref | AccessModifiers.@ref)) == 0)
                return MakeVariableRef(varName, ti);
            return MakeVariableDecl(varName, ti);
        }

        /// <summary>
        /// Constructs an expression node that represents a function call.
        /// </summary>
        /// <param name="functionName">The name of the function to call.</param>
        /// <param name="resultType"></param>
        /// <param name="args">Function arguments.</param>
        /// <returns>An expression node that represents the function call.</returns>
        public static ExpressionTreeNode MakeFunctionExpr(string functionName, QTypeInfo resultType,
            params ExpressionTreeNode[] args) {
            PostFixExpressionBuilder b = new();
            foreach (ExpressionTreeNode a in args)
                b.val(a);
            b.function(functionName, args.Length, resultType);
            return b;
        }

        /// <summary>
        /// Constructs an expression node that represents a function call.
        /// </summary>
        /// <param name="functionNode">The node that represents the function to be called.</param>
        /// <param name="resultType"></param>
        /// <param name="args">Function arguments.</param>
        /// <returns>An expression node that represents the function call.</returns>
        public static ExpressionTreeNode MakeFunctionExpr(ExpressionTreeNode functionNode, QTypeInfo resultType,
            params ExpressionTreeNode[] args) {
            // The callee node is pushed first. The FUNCTION_CALL symbol finds the function at the
            // position of the first argument minus one.
            PostFixExpressionBuilder b = new();
            b.val(functionNode);
            foreach (ExpressionTreeNode a in args)
                b.val(a);
            b.function(args.Length, resultType);
            return b;
        }

        /// <summary>
        /// Constructs an expression node that represents a method call.
        /// </summary>
        /// <param name="objName">Variable name.</param>
        /// <param name="objType"></param>
        /// <param name="methodName">The name of the member function (method) to call.</param>
        /// <param name="resultType"></param>
        /// <param name="args">Function arguments.</param>
        /// <returns>Am expression node that represents the method call.</returns>
        public static ExpressionTreeNode MakeMethodCallExpr(string objName, QTypeInfo objType, string methodName,
            QTypeInfo resultType, params ExpressionTreeNode[] args) {
            PostFixExpressionBuilder b = new();
            // The object is pushed before the arguments, so MEMFUNC pops args.Length values and
            // then the object.
            b.variableRef(objName, objType);
            foreach (ExpressionTreeNode a in args)
                b.val(a);
            b.memberFunc(methodName, resultType, args.Length);
            return b;
        }

        /// <summary>
        /// Constructs an expression node that represents a member (field) access.
        /// </summary>
        /// <param name="obj">An expression node that represents the object</param>
        /// <param name="fieldName">The name of the field to access.</param>
        /// <param name="resultType"></param>
        /// <param name="indices">Array indexing subscript (AKA dimensions).</param>
        /// <returns>An expression node that represents the member access.</returns>
        public static ExpressionTreeNode MakeFieldRefExpr(this ExpressionTreeNode obj, string fieldName, QTypeInfo resultType,
            params ExpressionTreeNode[] indices) {
            PostFixExpressionBuilder b = new();
            b.val(obj);
            foreach (ExpressionTreeNode a in indices)
                b.val(a);
            b.memberRef(fieldName, resultType, indices.Length);
            return b;
        }

        /// <summary>
        /// Constructs an expression node that represents a member (field) access.
        /// </summary>
        /// <param name="objName">Variable name.</param>
        /// <param name="objType"></param>
        /// <param name="fieldName">The name of the field to access.</param>
        /// <param name="resultType"></param>
        /// <param name="indices">Array indexing subscript (AKA dimensions).</param>
        /// <returns>An expression node that represents the member access.</returns>
        public static ExpressionTreeNode MakeFieldRefExpr(string objName, QTypeInfo objType, string fieldName, QTypeInfo resultType,
            params ExpressionTreeNode[] indices) {
            return MakeFieldRefExpr(MakeVariableRef(objName, objType), fieldName, resultType, indices);
        }

        public static ExpressionTreeNode MakeSlice(ExpressionTreeNode a, ExpressionTreeNode b,
            ExpressionTreeNode? step = null, QTypeInfo? typeInfo = null) {
            PostFixExpressionBuilder pf = new();
            // The operand order differs: a plain slice is "a b SLICE", while a stepped slice is "a
            // step b SLICE_OP", with the step in the middle. For 1:2:9 this pushes 1, 2, 9.
            if (step == null) {
                pf.val(a);
                pf.val(b);
                pf.op(OperatorTypes.OP_DOTDOT, typeInfo ?? QTypeInfo.Unspecified);
            } else {
                pf.val(a);
                pf.val(step);
                pf.val(b);
                pf.op(OperatorTypes.OP_DOTDOTDOT, typeInfo ?? QTypeInfo.Unspecified);
            }
            return pf;
        }

        public static ExpressionTreeNode MakeSlice(int start, int end, int? step = null, QTypeInfo? typeInfo = null) {
            return MakeSlice(MakeConstant(start), MakeConstant(end), step == null ? null : MakeConstant(step.Value),
                typeInfo);
        }

        /// <summary>
        /// . Has to be preceded by invocation of pushScope and followed
        /// by popScope after the expression is finished.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="args"></param>
        public static ExpressionTreeNode MakeLambdaExpr(ExpressionTreeNode a, params ExpressionTreeNode[] args) {
            // LAMBDA opens the lambda and LAMBDA_FIN closes it, bracketing the parameters and the
            // body in that order.
            PostFixExpressionBuilder pf = new();
            pf.op(OperatorTypes.OP_LAMBDADEFSTART);
            foreach (ExpressionTreeNode n in args) {
                // A parameter with a known type is declared; an untyped one is referenced by name.
                // Both cast symbol.value to string, so each argument must carry a name symbol.
                if (!n.TypeInfo.Equals(QTypeInfo.Unspecified)) {
                    pf.variableDecl((string)n.symbol.value!, n.TypeInfo);
                } else {
                    pf.variableRef((string)n.symbol.value!);
                }
            }
            // Two or more parameters are grouped under an unnamed function symbol. A single
            // parameter stands alone, and zero parameters push nothing.
            if (args.Length > 1)
                pf.function(string.Empty, args.Length);
            pf.val(a);
            pf.op(OperatorTypes.OP_LAMBDADEFEND);

            return pf;
        }

        public static ExpressionTreeNode MakeLazyExpr(ExpressionTreeNode a) {
            PostFixExpressionBuilder pf = new();
            pf.op(OperatorTypes.OP_LAZYEXPR_START);
            pf.val(a);
            // LAZY_FIN takes the wrapped expression's type, so the lazy node reports the same type
            // as a.
            pf.op(OperatorTypes.OP_LAZYEXPR_END, a.TypeInfo);

            return pf;
        }

        public static bool IsArgOfDimensionsFunction(this ExpressionTreeNode varAccess) {
            // True only when the node is the first argument of size, numel or ndims. An identical
            // node in a later argument position does not count, because the check compares
            // references.
            if (varAccess.parent != null &&
                varAccess.parent.IsFunction(out string? funcName) &&
                funcName is "size" or "numel" or "ndims" &&
                object.ReferenceEquals(varAccess, varAccess.parent.children[0])) {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Keeps symbols and symbolTypeInfo as parallel lists with the same count. Every method adds
    /// one entry to each, and BuildNode(QTypeInfo) relies on the last type belonging to the last
    /// symbol.
    /// </summary>
    public class PostFixExpressionBuilder {
        protected List<Symbol> symbols = new();
        protected List<QTypeInfo> symbolTypeInfo = new();

        public int Length => symbols.Count;

        /// <summary>
        /// Var name must conform to regexp \b[_a-zA-Z][_a-zA-Z0-9]*\b.
        /// </summary>
        /// <param name="varName"></param>
        public PostFixExpressionBuilder variableRef(string varName) {
            symbols.Add(new Symbol(SymbolTypes.Variable, varName));
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }

        public PostFixExpressionBuilder variableRef(string varName, QTypeInfo typeInfo) {
            symbols.Add(new Symbol(SymbolTypes.Variable, varName));
            symbolTypeInfo.Add(typeInfo);
            return this;
        }

        public PostFixExpressionBuilder function(string functionName, int num_args) {
            symbols.Add(new Symbol(SymbolTypes.Function, functionName, num_args));
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }

        /// <summary>
        /// Function typeInfo must be the function result's type or Unspecified
        /// in case it can't be determined at expression building time.
        /// 
        /// Type info of arguments serves for function overload resolution.
        /// </summary>
        /// <param name="functionName">Name of the function.</param>
        /// <param name="num_args">Number of arguments on the stack.</param>
        /// <param name="typeInfo">The function's return type.</param>
        public PostFixExpressionBuilder function(string functionName, int num_args, QTypeInfo typeInfo) {
            symbols.Add(new Symbol(SymbolTypes.Function, functionName, num_args));
            symbolTypeInfo.Add(typeInfo);
            return this;
        }
        /// <summary>
        /// Triggers a call to the function,
        /// at the point in the postfix expression, where the first argument
        /// is located (no function name is necessary).
        /// </summary>
        /// <param name="num_args"></param>
        public PostFixExpressionBuilder function(int num_args) {
            symbols.Add(new Symbol(SymbolTypes.Function2ndLevelEval, null, num_args));
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }
        /// <summary>
        /// Triggers a call to the function,
        /// at the point in the postfix expression, where the first argument
        /// is located (no function name is necessary).
        /// </summary>
        /// <param name="num_args"></param>
        public PostFixExpressionBuilder function(int num_args, QTypeInfo typeInfo) {
            symbols.Add(new Symbol(SymbolTypes.Function2ndLevelEval, null, num_args));
            symbolTypeInfo.Add(typeInfo);
            return this;
        }

        public PostFixExpressionBuilder typeName(string typeName) {
            symbols.Add(new Symbol(SymbolTypes.TypeName, typeName));
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }

        public PostFixExpressionBuilder op(OperatorTypes opType) {
            symbols.Add(new Symbol(SymbolTypes.Operator, opType));
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }

        public PostFixExpressionBuilder op(OperatorTypes opType, QTypeInfo typeInfo) {
            symbols.Add(new Symbol(SymbolTypes.Operator, opType));
            symbolTypeInfo.Add(typeInfo);
            return this;
        }

        public PostFixExpressionBuilder variableDecl(string varName, string typeName) {
            symbols.Add(new Symbol(SymbolTypes.VariableDecl, new VariableDeclaration(varName, typeName)));
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }

        public PostFixExpressionBuilder variableDecl(string varName, QTypeInfo type) {
            symbols.Add(new Symbol(SymbolTypes.VariableDecl, new VariableDeclaration(varName, type.ToString())));
            symbolTypeInfo.Add(type);
            return this;
        }

        /// <summary>
        /// Forms an array indexer of type Array.
        /// </summary>
        /// <param name="varName">Variable name.</param>
        /// <param name="num_indices">Number of arguments on the stack.</param>
        /// <returns>Node symbol.</returns>
        public PostFixExpressionBuilder arrayIndexer(string varName, int num_indices, QTypeInfo resultType) {
            symbols.Add(new Symbol(SymbolTypes.ArrayIndexer, varName, num_indices));
            symbolTypeInfo.Add(resultType);
            return this;
        }

        public PostFixExpressionBuilder arrayIndexer(string varName, int num_indices) {
            symbols.Add(new Symbol(SymbolTypes.ArrayIndexer, varName, num_indices));
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }

        public PostFixExpressionBuilder arrayIndexer(int num_indices, QTypeInfo resultType) {
            symbols.Add(new Symbol(SymbolTypes.Array2ndLevelIndexer, string.Empty, num_indices));
            symbolTypeInfo.Add(resultType);
            return this;
        }

        public PostFixExpressionBuilder arrayIndexer(int num_indices) {
            symbols.Add(new Symbol(SymbolTypes.Array2ndLevelIndexer, string.Empty, num_indices));
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }

        public PostFixExpressionBuilder vectorCtor(int num_indices) {
            arrayIndexer(string.Empty, num_indices);
            return this;
        }

        public PostFixExpressionBuilder vectorCtor(int num_indices, QTypeInfo resultType) {
            arrayIndexer(string.Empty, num_indices, resultType);
            return this;
        }

        public PostFixExpressionBuilder cellArrayCtor(int num_indices, QTypeInfo resultType) {
            symbols.Add(new Symbol(SymbolTypes.CellArrayConstructor, string.Empty, num_indices));
            symbolTypeInfo.Add(resultType);
            return this;
        }

        public PostFixExpressionBuilder referencer(int num_args) {
            symbols.Add(new Symbol(SymbolTypes.Referencer, string.Empty, num_args));
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }

        /// <summary>
        /// Arguments are expected to be on the stack. Number
        /// of elements in the referencer must be determined (at runtime)
        /// from the last two arguments.
        /// </summary>
        /// <param name="num_args">Number of arguments on the stack.</param>
        public PostFixExpressionBuilder referencer(int num_args, QTypeInfo typeInfo) {
            symbols.Add(new Symbol(SymbolTypes.Referencer, string.Empty, num_args));
            symbolTypeInfo.Add(typeInfo);
            return this;
        }

        public PostFixExpressionBuilder val(PostFixExpression b, QTypeInfo[] typeInfo) {
            symbols.AddRange(b.symbols);
            for (int i = 0; i < b.symbols.Length; i++) {
                // A null typeInfo fills Unspecified. Otherwise it must have at least as many
                // entries as b has symbols.
                symbolTypeInfo.Add(typeInfo == null ? QTypeInfo.Unspecified : typeInfo[i]);
            }
            return this;
        }

        public PostFixExpressionBuilder val(ExpressionTreeNode node) {
            // The node is deep-copied, so later changes to the builder never touch the caller's
            // tree. The cast requires that the node's deep copy is a PostFixExpressionTypeInfo.
            PostFixExpressionTypeInfo b = (PostFixExpressionTypeInfo)node.DeepCopy();
            symbols.AddRange(b.expression.symbols);
            symbolTypeInfo.AddRange(b.items);
            return this;
        }

        public PostFixExpressionBuilder val(QValue b) {
            symbols.Add(new Symbol(SymbolTypes.QValue, b));
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }

        public PostFixExpressionBuilder vals(IEnumerable<ExpressionTreeNode> nodes) {
            foreach (var n in nodes)
                val(n);
            return this;
        }

        public PostFixExpressionBuilder constant(Complex val) {
            symbols.Add(new Symbol(val));
            symbolTypeInfo.Add(new QTypeInfo(QValue.Types.QVT_COMPLEXSCALAR, new QValue(val)));
            return this;
        }

        public PostFixExpressionBuilder constant(double val) {
            symbols.Add(new Symbol(val));
            symbolTypeInfo.Add(new QTypeInfo(QValue.Types.QVT_SCALAR, new QValue(val)));
            return this;
        }

        public PostFixExpressionBuilder constant(int val) {
            symbols.Add(new Symbol(val));
            symbolTypeInfo.Add(new QTypeInfo(QValue.Types.QVT_SCALAR, new QValue((double)val)) { flags = QTypeInfo.Flags.Integer });
            return this;
        }

        public PostFixExpressionBuilder constant(string val) {
            symbols.Add(new Symbol(val));
            symbolTypeInfo.Add(QTypeInfo.String);
            return this;
        }

        public PostFixExpressionBuilder memberRef(string memberName, QTypeInfo resultType, int num_indices = 0) {
            symbols.Add(new Symbol(SymbolTypes.MemberReference, memberName, num_indices));
            symbolTypeInfo.Add(resultType);
            return this;
        }

        public PostFixExpressionBuilder memberRef(string memberName, int num_indices = 0) {
            memberRef(memberName, QTypeInfo.Unspecified, num_indices);
            return this;
        }

        /// <summary>
        /// Calls a method on the object currently on the top of the stack.
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="resultType"></param>
        /// <param name="numArgs"></param>
        public PostFixExpressionBuilder memberFunc(string functionName, QTypeInfo resultType, int numArgs) {
            symbols.Add(new Symbol(SymbolTypes.MemberFunction, functionName, numArgs));
            symbolTypeInfo.Add(resultType);
            return this;
        }

        public PostFixExpressionBuilder memberFunc(string functionName, int numArgs) {
            memberFunc(functionName, QTypeInfo.Unspecified, numArgs);
            return this;
        }

        public PostFixExpressionBuilder sym(Symbol s) {
            symbols.Add(s);
            symbolTypeInfo.Add(QTypeInfo.Unspecified);
            return this;
        }

        /// <summary>
        /// Appends a new instruction expression to an instruction list.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="lineNumber"></param>
        /// <returns></returns>
        public Quasar.Compiler.InstructionNodes.Expression appendInstruction(InstructionList list, LineNumberRange lineNumber) {
            // Converts to a tree first, through BuildNode with no resolver or cache, and then
            // appends it as an instruction.
            return (InstructionNodes.Expression)list.AddLast(new InstructionNodes.Expression(lineNumber, (ExpressionTreeNode)this));
        }
        
        public PostFixExpressionBuilder assign(QTypeInfo typeInfo) {
            op(OperatorTypes.OP_ASSIGN, typeInfo);
            return this;
        }

        [Obsolete]
        public PostFixExpressionBuilder assign() {
            op(OperatorTypes.OP_ASSIGN);
            return this;
        }

        [Obsolete]
        public PostFixExpressionBuilder add() {
            op(OperatorTypes.OP_ADD);
            return this;
        }

        [Obsolete]
        public PostFixExpressionBuilder subtract() {
            op(OperatorTypes.OP_SUB);
            return this;
        }

        [Obsolete]
        public PostFixExpressionBuilder mul() {
            op(OperatorTypes.OP_MULTIPLY);
            return this;
        }

        [Obsolete]
        public PostFixExpressionBuilder less() {
            op(OperatorTypes.OP_LESS);
            return this;
        }

        [Obsolete]
        public PostFixExpressionBuilder and() {
            op(OperatorTypes.OP_LOG_AND);
            return this;
        }

        [Obsolete]
        public PostFixExpressionBuilder equals() {
            op(OperatorTypes.OP_EQUAL);
            return this;
        }

        /// <summary>
        /// A length of 1 or less pushes only the start constant. Otherwise the range is inclusive:
        /// start 3 with length 4 gives 3 6 SLICE.
        /// </summary>
        public PostFixExpressionBuilder constantSlice(int start, int length) {
            constant(start);
            if (length > 1) {
                constant(start + length - 1);
                op(OperatorTypes.OP_DOTDOT);
            }
            return this;
        }

        public PostFixExpressionBuilder constantSlice(int start, int length, QTypeInfo typeInfo) {
            constant(start);
            if (length > 1) {
                constant(start + length - 1);
                op(OperatorTypes.OP_DOTDOT, typeInfo);
            }
            return this;
        }

        public ExpressionTreeNode getAsTree() {
            return ExpressionTree.Build((PostFixExpression)this, null, null, null);
        }

        /// <summary>
        /// This conversion drops all type info; only the symbols are kept.
        /// </summary>
        public static implicit operator PostFixExpression(PostFixExpressionBuilder b) {
            return new PostFixExpression(b.symbols.ToArray());
        }

        /// <summary>
        /// A builder that starts with the symbols of an expression (types Unspecified).
        /// </summary>
        public static implicit operator PostFixExpressionBuilder(PostFixExpression e) {
            var b = new PostFixExpressionBuilder();
            b.val(e, null);
            return b;
        }

        public static implicit operator ExpressionTreeNode(PostFixExpressionBuilder b) {
            return b.BuildNode();
        }

        public ExpressionTreeNode BuildNode(TypeResolverDelegate? typeResolver, TypeCache? typeCache) {
            PostFixExpression e = new PostFixExpression(symbols.ToArray());

            PostFixExpressionTypeInfo info = new PostFixExpressionTypeInfo(symbolTypeInfo.ToArray(), e.symbols);

            return ExpressionTree.Build(e, info, typeResolver, typeCache);
        }

        public ExpressionTreeNode BuildNode() {
            return BuildNode(null, null);
        }

        /// <summary>
        /// Overrides the type of the last symbol, the root of the postfix expression. The builder
        /// must not be empty, or the index is -1 and throws.
        /// </summary>
        public ExpressionTreeNode BuildNode(QTypeInfo resultType) {
            var ari = new QTypeInfo[symbolTypeInfo.Count];
            // The copy is a new array, so the builder's own type list is left unchanged.
            Array.Copy(symbolTypeInfo.ToArray(), ari, symbolTypeInfo.Count);
            ari[ari.Length - 1] = resultType;
            PostFixExpression e = new PostFixExpression(symbols.ToArray());
            PostFixExpressionTypeInfo info = new PostFixExpressionTypeInfo(ari, e.symbols);

            return ExpressionTree.Build(e, info, null, null);
        }

        public static PostFixExpression Constant(int val) {
            return new PostFixExpression(new[] { new Symbol(val) });
        }

        public static PostFixExpression Constant(double val) {
            return new PostFixExpression(new[] { new Symbol(val) });
        }

        public Symbol this[int index] {
            get { return symbols[index]; }
        }

        public override string ToString() {
            return ((PostFixExpression)this).ToString();
        }

        public void makeTypeless() {
            // The increment happens inside the assignment, and the loop body is empty.
            for (int i = 0; i < symbolTypeInfo.Count; symbolTypeInfo[i++] = QTypeInfo.Unspecified);
        }
    }

    public static class TypeUtils {

        /// <summary>
        /// By default a length of 1 collapses to the Int scalar type. Any other length is a real
        /// vector with integer flags.
        /// </summary>
        public static QTypeInfo VectorType(this int length, bool convertVec1ToScalar=true) {
            if (length == 1) {
                if (convertVec1ToScalar)
                    return QTypeInfo.Int;
            }
            return QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, length, QTypeInfo.Flags.Integer);
        }

        public static QTypeInfo VectorTypeFor(this QTypeInfo scalarType, int length, bool convertVec1ToScalar=true) {
            if (length == 1) {
                if (convertVec1ToScalar)
                    return scalarType;
            }
            // A complex scalar gives a complex vector; any other scalar gives a real vector. Only
            // the UInt31 flag is carried over from the scalar type.
            return QTypeInfo.VectorOfLength(scalarType.typeSpec == QValue.Types.QVT_COMPLEXSCALAR ? QValue.Types.QVT_COMPLEXMATRIX : QValue.Types.QVT_MATRIX, length, 
                scalarType.flags & QTypeInfo.Flags.Integer);
        }

        public static QTypeInfo VectorType(this int dims, AccessModifiers @const, bool convertVec1ToScalar=true) {
            QTypeInfo ti = VectorType(dims, convertVec1ToScalar);
            ti.access_modifier = @const;
            return ti;
        }
    }
}
