using System;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Computations;

namespace Quasar.Compiler.Preprocessing
{
	/// <summary>
	/// Pre-processes the search expression of a reduction: calls of known functions with named
	/// arguments (<c>f(x, opt:=1)</c>) are put in the positional order of the function's
	/// signature, as is done for the replacement expression, so that the pattern matches the calls
	/// it is meant for.
	/// </summary>
	public class ExpressionPreProcessorHandler
	{
		readonly Compiler compiler;

		public ExpressionPreProcessorHandler(Compiler compiler)
		{
			this.compiler = compiler;
		}

		/// <summary>
		/// Visitor for ExpressionTreeNode.Visit. Returns false (the children are not visited) when
		/// the named arguments of a call could not be resolved; the error is then raised.
		/// </summary>
		public bool fph(ExpressionTreeNode node)
		{
			if (node.symbol.type != SymbolTypes.Function || node.IsLeaf || string.IsNullOrEmpty(node.symbol.value as string))
				return true;
			if (!node.children.Any(c => c.symbol.IsOperator(OperatorTypes.OP_DEF_ASSIGN) || c.symbol.IsOperator(OperatorTypes.OP_ASSIGN)))
				return true;

			Compiler.VariableInfo vinfo;
			if (!compiler.LocateVariable(node.GetFunctionName(), out vinfo))
				return true;
			// A closure variable is resolved in its defining context, where the function is known.
			if (vinfo.isClosureVariable)
				vinfo = vinfo.definingContext[node.GetFunctionName()];

			FunctionDescriptor fd = vinfo.type.value as FunctionDescriptor;
			if (fd == null)
				return true;
			return compiler.PreProcessNode_NamedArgumentResolution(fd, node);
		}
	}
}
