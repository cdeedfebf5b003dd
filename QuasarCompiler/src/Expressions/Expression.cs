/*
 * Wraps an ExpressionTreeNode so callers can convert it implicitly to a string, int?, bool? or
 * VariableDeclaration?, each conversion checking the node's symbol type before casting or
 * converting its value. A null wrapper converts to null in every direction, while a mismatched
 * symbol type throws GenericCompilerException naming the expression. Equality compares the wrapped
 * nodes, and the string operators match only String symbols holding exactly that text.
 */
using System;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using PExpression = System.Linq.Expressions.Expression;

namespace Quasar.Compiler.Expressions
{
    /// <summary>
    /// Represents any C code in the generated CUDA module
    /// </summary>
    public class Expression
    {
		protected ExpressionTreeNode node;

		public Expression (ExpressionTreeNode node)
		{
			this.node = node;
		}

		public static implicit operator ExpressionTreeNode (Expression expr)
		{
			// ReferenceEquals bypasses the user-defined == below, which accepts a string operand.
			return !(Object.ReferenceEquals(expr, null)) ? expr.node : null;
		}

		public static implicit operator Expression (ExpressionTreeNode node)
		{
            // A null node yields a null Expression rather than a wrapper around null.
            return node != null ? new Expression (node) : null;
		}

		public static implicit operator string (Expression expr)
		{
			if (Object.ReferenceEquals(expr, null))
				return null;
			if (expr.node.symbol.type != SymbolTypes.String)
				throw new GenericCompilerException("Expression '{0}': string value expected!", expr.node.ToString ());

			return (string)expr.node.symbol.value;
		}

		public static implicit operator int? (Expression expr)
		{
			if (Object.ReferenceEquals(expr, null))
				return null;
			if (expr.node.symbol.type != SymbolTypes.Scalar)
				throw new GenericCompilerException("Expression '{0}': scalar value expected!", expr.node.ToString ());

			return Convert.ToInt32(expr.node.symbol.value);
		}

		public static implicit operator bool? (Expression expr)
		{
			if (Object.ReferenceEquals(expr, null))
				return null;

			if (expr.node.symbol.type != SymbolTypes.Variable)
				throw new GenericCompilerException("Expression '{0}': boolean value expected!", expr.node.ToString ());

			return Convert.ToBoolean(expr.node.symbol.value);
		}

		public static implicit operator VariableDeclaration? (Expression expr)
		{
			if (Object.ReferenceEquals(expr, null))
				return null;

			if (expr.node.symbol.type != SymbolTypes.Variable)
				throw new GenericCompilerException("Expression '{0}': variable reference expected!", expr.node.ToString ());

			return new VariableDeclaration ((string)expr.node.symbol.value, "??");
		}

		public bool Equals (string value)
		{
			// Returns false for any non-String symbol, even one whose value prints the same as
			// value.
			return node.symbol.type == SymbolTypes.String && (string)node.symbol.value == value;
		}

        public override bool Equals(object obj)
        {
            // Delegates to the node's Equals; a null or non-Expression obj makes the
            // null-conditional produce null, which is not true, so the result is false.
            return (obj as Expression)?.node.Equals(node) == true;
        }

        public override int GetHashCode()
        {
            return node.GetHashCode();
        }

        /// <summary>
        /// With value null this is true only for a null expr; otherwise expr must hold a String
        /// symbol equal to value, e.g. an expression holding "max" == "max" is true, while a null
        /// expr == "max" is false.
        /// </summary>
        public static bool operator ==(Expression expr, string value)
        {
            if (value == null)
                return Object.ReferenceEquals(expr, null);
            return !(Object.ReferenceEquals(expr, null)) && expr.Equals(value);
        }

        public static bool operator !=(Expression expr, string value)
        {
            // Exact negation of == for every input, including the null cases.
            if (value == null)
                return !Object.ReferenceEquals(expr, null);
            return Object.ReferenceEquals(expr, null) || !expr.Equals(value);
        }

		public override string ToString ()
		{
			return node.ToString ();
		}
    }
}
