/*
 * Holds an expression as a flat array of symbols in postfix order and turns it back into readable
 * infix text. ToString replays the symbols on a stack of strings: leaves push their text, and
 * operators and calls pop their operands and push the combined text. Lambda definitions are
 * printed by recursing on their parameter and body ranges. Operator arity comes from three static
 * tables filled once in the static constructor, and GetNumOperands is also used by ExpressionTree
 * when it builds nodes. Conversion to a tree and element-wise cloning are provided as well.
 */
using System;
using System.Text;
using Quasar.Compiler;
using System.Collections.Generic;

namespace Quasar.Compiler.Expressions {
    [Serializable]
    public class PostFixExpression : ICloneable {

        public Symbol[] symbols;

        public PostFixExpression(Symbol[] symbols) {
            this.symbols = symbols;
        }

        /// <summary>
        /// Arity tables indexed by operator value; an operator set in none of them counts as
        /// binary.
        /// </summary>
        private static readonly bool[] is_zero_operator = new bool[(int)OperatorTypes.OP_COUNT];
        private static readonly bool[] is_unary_operator = new bool[(int)OperatorTypes.OP_COUNT];
        private static readonly bool[] is_ternary_operator = new bool[(int)OperatorTypes.OP_COUNT];
        static PostFixExpression() {
            is_zero_operator[(int)OperatorTypes.OP_LAMBDADEFEND] = true;
            is_zero_operator[(int)OperatorTypes.OP_LAZYEXPR_END] = true;
            is_zero_operator[(int)OperatorTypes.OP_NMF] = true;
            is_zero_operator[(int)OperatorTypes.OP_PLSR] = true;
            is_unary_operator[(int)OperatorTypes.OP_NEGATE] = true;
            is_unary_operator[(int)OperatorTypes.OP_INVERT] = true;
            is_unary_operator[(int)OperatorTypes.OP_INCREMENT] = true;
            is_unary_operator[(int)OperatorTypes.OP_DECREMENT] = true;
            is_unary_operator[(int)OperatorTypes.OP_SPREAD] = true;
            is_unary_operator[(int)OperatorTypes.CONCEAL] = true;
            is_ternary_operator[(int)OperatorTypes.OP_COND_WHILE] = true;
            is_ternary_operator[(int)OperatorTypes.OP_COND_IF] = true;
            is_ternary_operator[(int)OperatorTypes.OP_DOTDOTDOT] = true;
        }

        public override string ToString() {
            return ToString(false);
        }

        /// <summary>
        /// With dropVariablePrefixes, leading '$' and '_' characters are removed from variable and
        /// indexer names.
        /// </summary>
        public string ToString(bool dropVariablePrefixes) {
            StringBuilder b = new StringBuilder();
            Stack<string> stack = new Stack<string>();

            if (symbols.Length == 0)
                return string.Empty;

            for (int i = 0; i < symbols.Length; i++) {
                Symbol symb = symbols[i];

                string str;
                string name;
                string[] temp;
                int nArgs;

                switch (symb.type) {
                    case SymbolTypes.Operator:
                    OperatorTypes op = (OperatorTypes)symb.value;
                    // Operators past the end of the compiler's operator list print their enum
                    // name.
                    string opString = (int)op < ExpressionCompiler.operatorList.Length ? ExpressionCompiler.operatorList[(int)op] : op.ToString();
                    if (op == OperatorTypes.OP_WHERE) {
                        opString = string.Format(" {0} ", opString);
                    }

                    // When the lambda markers are in order, the parameters symbols(i, o1End) and
                    // the body symbols[o1End, o2Start) are printed recursively as ((params) ->
                    // body), and the scan jumps to o2Start. Otherwise nothing is pushed for this
                    // symbol.
                    if (op == OperatorTypes.OP_LAMBDADEFSTART) {
                        int o1End, o2Start, o2End;
                        PostFixExpressionParser.ExtractLambdaExpressionEndMarker(this,
                            i, out o1End, out o2Start, out o2End);

                        if (o2Start >= o1End) {
                            PostFixExpression expr1 = new PostFixExpression(Utils.Subarray<Symbol>(this.symbols,
                                i + 1, o1End - i - 1));
                            PostFixExpression expr2 = new PostFixExpression(Utils.Subarray<Symbol>(this.symbols,
                                o1End, o2Start - o1End));

                            str = string.Format("(({0}) -> {1})", expr1.ToString(), expr2.ToString());
                            // skip over lambda function definition
                            i = o2Start;
                        }
                        else {
                            break;
                        }
                    }
                    else {
                        if (op == OperatorTypes.OP_LAZYEXPR_START ||
                            op == OperatorTypes.OP_LAZYEXPR_END) {
                            // these are skipped over and are used for error handling
                            continue;
                        }

                        // An operator whose text starts with a backtick is always printed as a
                        // one-argument call, whatever its table arity.
                        int n = (opString[0] == '`') ? 1 : GetNumOperands(op);
                        switch (n) {
                            case 0:
                            str = opString;
                            break;

                            case 1:
                            // Backtick-wrapped names and the spread operator lose their first and
                            // last characters before the call parentheses, so a text `f` applied
                            // to x prints f(x).
                            str = string.Format("{0}({1})", (opString[0] == '`' || op == OperatorTypes.OP_SPREAD) ? opString.Substring(1, opString.Length - 2) : opString, stack.Count > 0 ? stack.Pop() : null);
                            break;

                            case 2:
                            // When the very next symbol is the same add, multiply, and or or
                            // operator, this result is left unbracketed so the whole chain shares
                            // the outer pair. For example, a b c + + prints (a+b+c) rather than
                            // (a+(b+c)).
                            if (i < symbols.Length - 1 && symbols[i + 1].IsOperator(op) &&
                                (op == OperatorTypes.OP_ADD || op == OperatorTypes.OP_MULTIPLY ||
                                op == OperatorTypes.OP_LOG_AND || op == OperatorTypes.OP_LOG_OR)) {
                                // simplify commutative or summing operators into single brace pair
                                str = string.Format("{2}{1}{0}", stack.Pop(), opString, (stack.Count > 0 ? stack.Pop() : null));
                                break;
                            }

                            // An assignment that ends the whole expression is printed without
                            // surrounding parentheses, as x=y; any other binary operation is
                            // parenthesised.
                            if (i == symbols.Length - 1 && symbols[i].IsAssignmentOperator()) {
                                string rightExpr = stack.Pop(), leftExpr = stack.Count > 0 ? stack.Pop() : null;
                                str = leftExpr + opString + rightExpr;
                            }
                            else {
                                string rightExpr = stack.Pop(), leftExpr = stack.Count > 0 ? stack.Pop() : null;
                                str = "(" + leftExpr + opString + rightExpr + ")";
                            }
                            break;

                            case 3:
                            // Operands pop in reverse, so {2} is the first operand: a b c with the
                            // conditional if prints (a ? b : c). The remaining ternary in the
                            // table, the conditional while, uses the arrow form.
                            str = string.Format((op == OperatorTypes.OP_DOTDOTDOT) ? "({2}..{1}..{0})" :
                             (op == OperatorTypes.OP_COND_IF) ? "({2} ? {1} : {0})" :
                            // must use the comma containing version of the cond. operator,
                            // since nesting of expression (as performed by toString) is not supported
                            "{2} <- ({1}, {0})",
                                stack.Pop(), stack.Count > 0 ? stack.Pop() : null, stack.Count > 0 ? stack.Pop() : null);
                            break;

                            default:
                            throw new InvalidOperationException();
                        }
                    }
                    stack.Push(str); break;

                    case SymbolTypes.ArrayIndexer:
                    case SymbolTypes.Array2ndLevelIndexer:
                    case SymbolTypes.CellArrayConstructor:
                    case SymbolTypes.Referencer:
                    // Arguments are popped into temp from the back so they print in source order.
                    // A second-level indexer then pops its base expression as the name, while the
                    // others use the symbol's own name. Cell constructors use braces and the rest
                    // square brackets, as in a[i,j].
                    nArgs = symb.num_args;
                    temp = new string[nArgs];
                    for (int j = 0; j < nArgs; j++) {
                        temp[nArgs - 1 - j] = stack.Pop();
                    }
                    name = (symb.type == SymbolTypes.Array2ndLevelIndexer) ? stack.Pop() : (string)symb.value;

                    b = new StringBuilder();
                    b.Append(dropVariablePrefixes ? name.TrimStart('$', '_') : name);
                    b.Append((symb.type == SymbolTypes.CellArrayConstructor) ? '{' : '[');
                    for (int j = 0; j < nArgs; j++) {
                        if (j > 0)
                            b.Append(",");

                        b.Append(temp[j]);
                    }
                    b.Append((symb.type == SymbolTypes.CellArrayConstructor) ? '}' : ']');
                    stack.Push(b.ToString());
                    break;

                    case SymbolTypes.MemberReference:

                    // The object expression lies below the arguments, so it is popped after them.
                    // Brackets are added only when there are arguments, so a plain field prints as
                    // obj.name.
                    nArgs = symb.num_args;
                    temp = new string[nArgs];
                    for (int j = 0; j < nArgs; j++) {
                        temp[nArgs - 1 - j] = stack.Pop();
                    }
                    name = (string)symb.value;

                    b = new StringBuilder();
                    b.Append(stack.Pop());
                    b.Append(".");
                    b.Append(name);
                    if (nArgs > 0) {
                        b.Append("[");
                        for (int j = 0; j < nArgs; j++) {
                            if (j > 0)
                                b.Append(",");

                            b.Append(temp[j]);
                        }
                        b.Append("]");
                    }
                    stack.Push(b.ToString());
                    break;

                    case SymbolTypes.Function:
                    case SymbolTypes.Function2ndLevelEval:
                    // A second-level evaluation pops its callee text after the arguments and is
                    // wrapped in an extra pair of parentheses, giving (f(a,b)).
                    nArgs = symb.num_args;
                    temp = new string[nArgs];
                    for (int j = 0; j < nArgs; j++) {
                        temp[nArgs - 1 - j] = stack.Pop();
                    }
                    name = (symb.type == SymbolTypes.Function2ndLevelEval) ? stack.Pop() : (string)symb.value;

                    b = new StringBuilder();
                    if (symb.type == SymbolTypes.Function2ndLevelEval)
                        b.Append('(');
                    b.Append(name);
                    b.Append("(");
                    for (int j = 0; j < nArgs; j++) {
                        if (j > 0)
                            b.Append(",");

                        b.Append(temp[j]);
                    }
                    b.Append(")");
                    if (symb.type == SymbolTypes.Function2ndLevelEval)
                        b.Append(')');
                    stack.Push(b.ToString());

                    break;

                    case SymbolTypes.MemberFunction:
                    // As with member references, the object text is popped after the arguments.
                    nArgs = symb.num_args;
                    temp = new string[nArgs];
                    for (int j = 0; j < nArgs; j++) {
                        temp[nArgs - 1 - j] = stack.Pop();
                    }
                    name = (string)symb.value;

                    b = new StringBuilder();
                    b.Append(stack.Pop().ToString());
                    b.Append(".");
                    b.Append(name);
                    b.Append("(");
                    for (int j = 0; j < nArgs; j++) {
                        if (j > 0)
                            b.Append(",");

                        b.Append(temp[j]);
                    }
                    b.Append(")");
                    stack.Push(b.ToString());
                    break;

                    case SymbolTypes.Variable:
                    name = (string)symb.value;
                    // Prefixes are kept on one-character names, so a lone $ or _ stays visible.
                    stack.Push(dropVariablePrefixes && name.Length > 1 ? name.TrimStart('$', '_') : name);
                    break;

                    case SymbolTypes.TypeCheck:
                    // A type check prints as the checked operand followed by the symbol's own
                    // text, in parentheses.
                    b = new StringBuilder();
                    b.Append("(");
                    b.Append(stack.Pop().ToString());
                    b.Append(symb.ToString());
                    b.Append(")");
                    stack.Push(b.ToString());
                    break;

                    case SymbolTypes.TypeName:
                    str = (string)symb.value;
                    // Type names containing a quote, parenthesis, brace or bracket are wrapped in
                    // typename(...).
                    if (str.IndexOfAny(new []{ '\'', '(', '{', '[' }) >= 0) {
                        str = "typename(" + str + ")";
                    }
                    stack.Push(str);
                    break;

                    default:
                    stack.Push(symb.ToString());
                    break;
                }
            }

            // get postfix expression from stack and return
            if (stack.Count > 1) {
                string[] argStrings = stack.ToArray();
                Array.Reverse(argStrings);
                return string.Join(" ", argStrings);
            } else if (stack.Count == 0) {
                return string.Empty;
            } else {
                return stack.Pop();
            }
        }

        /// <summary>
        /// The zero, unary and ternary tables are checked in that order, and any other operator is
        /// binary. op must be below OP_COUNT or the table lookup throws.
        /// </summary>
        public static int GetNumOperands(OperatorTypes op) {
            int num = 2;

            if (is_zero_operator[(int)op]) {
                num = 0;
            }
            else if (is_unary_operator[(int)op]) {
                num = 1;
            }
            else if (is_ternary_operator[(int)op]) {
                num = 3;
            }

            return num;
        }

        /// <summary>
        /// Builds the tree without type information, resolver or cache.
        /// </summary>
        public static explicit operator ExpressionTreeNode(PostFixExpression expression) {
            return ExpressionTree.Build(expression, null, null, null);
        }

        /// <summary>
        /// The copy gets a new array filled with each symbol's own Clone result.
        /// </summary>
        public object Clone() {
            Symbol[] c = new Symbol[symbols.Length];
            for (int i = 0; i < c.Length; i++) {
                c[i] = (Symbol)symbols[i].Clone();
            }
            return new PostFixExpression(c);
        }
    }
}
