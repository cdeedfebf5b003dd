/*
 * Holds an attribute name and an ordered parameter collection, built either directly or from a
 * parsed expression tree. ToExpression turns it back into a postfix member-function call on "$rt".
 * Equality and hashing combine the name and the parameters.
 */
using System;
using System.Text;
using System.Linq;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.CodeFactory
{
    [System.Diagnostics.DebuggerDisplay("\\{!{name,nq} {@params}\\}")]
    public class CodeAttribute
    {
        public readonly string name;
        public readonly CodeAttributeParameters @params;

        public CodeAttribute(String name)
            : this(name, new CodeAttributeParameters())
        {
        }

        public CodeAttribute(String name, CodeAttributeParameters @params)
        {
            this.name = name;
            this.@params = @params;
        }

        public CodeAttribute(ExpressionTreeNode expr)
        {
            // Every child after the first is sorted by shape: an assignment with a variable on its
            // left becomes a named parameter, a scalar becomes a key with a null value, and
            // anything else is stored under a null key as a positional value.
            this.name = (String)expr.symbol.value;
            this.@params = new CodeAttributeParameters();

            foreach (var child in expr.children.Skip(1))
            {
                if (child.symbol.IsOperator(OperatorTypes.OP_DEF_ASSIGN) &&
                    child.children[0].symbol.type == SymbolTypes.Variable)
                {
                    var key = (String)child.children[0].symbol.value;
                    @params.Add(key, child.children[1]);
                }
                else if (child.symbol.type == SymbolTypes.Scalar)
                {
                    var key = (String)child.symbol.value;
                    @params.Add(key, (ExpressionTreeNode)null);
                }
                else
                {
                    @params.Add(null, child);
                }
            }
        }

        /// <summary>
        /// Goes through the explicit ExpressionTreeNode conversion, then reuses the tree
        /// constructor.
        /// </summary>
        public CodeAttribute(PostFixExpression expr)
            : this((ExpressionTreeNode)expr)
        {
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("{!");
            builder.Append(name);
            builder.Append(" ");
            builder.Append(@params.ToString());
            builder.Append("}");
            return builder.ToString();
        }

        public override bool Equals(Object obj)
        {
            CodeAttribute obj2 = obj as CodeAttribute;
            // A null name or null parameters on either side throws instead of returning false.
            return obj2 != null &&
                   obj2.name.Equals(this.name) &&
                   obj2.@params.Equals(@params);
        }

        public override int GetHashCode()
        {
            return name.GetHashCode() ^ @params.GetHashCode();
        }

        public ExpressionTreeNode ToExpression()
        {
            PostFixExpressionBuilder builder = new PostFixExpressionBuilder();

            // "$rt" goes first as the call's target. Parameters {a=1, flag} then emit a, 1,
            // OP_DEF_ASSIGN, "flag".
            builder.variableRef("$rt");

            foreach (var param in @params)
            {
                var key = param.Key;
                var value = param.Value;

                if (key == null)
                {
                    builder.val(value);
                }
                else if (value == null)
                {
                    builder.constant(key);
                }
                else
                {
                    builder.variableRef(key);
                    builder.val(value);
                    builder.op(OperatorTypes.OP_DEF_ASSIGN);
                }
            }

            // The argument count is one per parameter entry, whatever its kind, so that example
            // gives 2.
            builder.memberFunc(name, @params.Count);

            return (ExpressionTreeNode)builder;
        }

        public static explicit operator ExpressionTreeNode(CodeAttribute codeAttribute)
        {
            return codeAttribute.ToExpression();
        }
    }
}
