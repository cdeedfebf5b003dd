using System;
using System.Collections.Generic;
using System.Linq;

using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;

namespace Quasar.CompMath
{
    using CoreSymMath = Quasar.Compiler.CodeFactory.Tools.SymMath;

    /// <summary>
    /// Defines a set of core symbolic math methods. 
    /// </summary>
    public static class SymMath
    {
        /// <summary>
        /// For a given addition or subtraction operators expression, this method attempts to find a group of
        /// arguments (inlcuding those that are being added and those that are being subtracted) that account directly for a given symbol.
        /// If no such arguments can be located (e.g. if the expression does not contain a direct reference to the specified
        /// symbol) null is returned. Otherwise, a new expression is returned that represents the group of found arguments 
        /// where the specified symbol appears in the left-most position. The operator precedence in the returned expression
        /// is as follows:
        ///  (a) if all found arguments accounting for the specified symbol have the symbol directly added, then these
        ///      arguments will appear in the same order, all added;
        ///  (b) if all found arguments accounting for the specified symbol have not necessarily the symbol added, then:
        ///      (i)  the first argument (the one containing the symbol) is always added;
        ///      (ii) the arguments are left in their natural order (i.e. the original order in which they appear in the original
        ///           expression) but if there isn't an additive operator in front of the first argument defined by the original expression, 
        ///           then the "natural" operator for that argument in the new expression will be "subtract";
        ///      (iii) if more than one of the arguments that follow the initial argument don't have precede by an additive operator,
        ///           then parenthesis will be implied so that the first found argument without an explicit additive operator is
        ///           subtracted from all previous arguments. Put in another way, if we have, for example, a set of three arguments
        ///           arg1 + arg2 - arg3 - arg4 that we extracted after having located the sybmol, the final result (presuming that the set of
        ///           actual arguments remains the same by being symbol-arranged) will be  (arg1 - (arg2 - arg3)) - arg4 for either 
        ///           expression (arg1 + arg2 - arg3) - (arg4) or expression (arg1 - arg2 - arg3) - (arg4);   
        /// <param name="expr">Additive expression.</param>
        /// <param name="var">Symbol that would be directly isolated from the set of arguments that contain it, if such a set exists.</param>
        /// <param name="flippedSign">Set to true if the signs of all arguments were inverted.</param>
        /// </summary>
        public static ExpressionTreeNode Group(ExpressionTreeNode expr, ExpressionTreeNode @var, out bool flippedSign)
        {
            // Terms are compared structurally while ignoring types, so a matching symbol is found
            // even if its type annotation differs.
            TypelessExpressionTreeNodeEqualityComparer comparer = new TypelessExpressionTreeNodeEqualityComparer();
            flippedSign = false;

            if (!expr.symbol.IsOperator(OperatorTypes.OP_ADD) && !expr.symbol.IsOperator(OperatorTypes.OP_SUB))
                return null;

            // If the symbol is already the leftmost operand, the expression is returned as it is.
            if (comparer.Equals(expr.children[0], @var))
                return expr;

            // Flattens the additive tree into signed terms; for example, a - b + c gives (a,+1),
            // (b,-1), (c,+1).
            List<CoreSymMath.Term> terms = CoreSymMath.ExtractTerms(expr, true);

            int pvSingle = terms.FindIndex(t => comparer.Equals(t.node, @var));
            if (pvSingle < 0)
                return null;

            // Moves the matching term to the front while the other terms keep their relative
            // order.
            CoreSymMath.Term temp = terms[pvSingle];
            terms.RemoveAt(pvSingle);
            terms.Insert(0, temp);

            // If the symbol is being subtracted, every sign is negated so that it comes out added,
            // and the caller learns of this through flippedSign.
            if (terms[0].sign < 0)
            {
                terms = terms.Select(t => new CoreSymMath.Term(t.node, -t.sign)).ToList();
                flippedSign = true;
            }

            // Result expression
            bool hasExplicitSign = terms[1].sign < 0;
            ExpressionTreeNode result = terms[0].node;
            ExpressionTreeNode inner = terms[1].node;

            for (int i = 2; i < terms.Count; i++)
            {
                // Signs are taken relative to the second term. For example, with x, -b, +c, -d the
                // loop gives b - c + d, and the result is x - (b - c + d).
                inner = (terms[i].sign < 0) ^ hasExplicitSign ?
                            inner.Subtract(terms[i].node, expr.TypeInfo) :
                            inner.Add(terms[i].node, expr.TypeInfo);
            }

            return hasExplicitSign ?
                        result.Subtract(inner, expr.TypeInfo) :
                        result.Add(inner, expr.TypeInfo);
        }
    }
}
