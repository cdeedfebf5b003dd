/*
 * Implements a minimal checker: an equality with equal operands is valid, anything else is
 * satisfiable; it adds no implicit assertions and ignores evidence.
 */
using System;
using System.Collections.Generic;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.Logic
{
    public class DefaultValidityChecker : IValidityChecker
    {
        public DefaultValidityChecker()
        {
        }

        public Validity CheckValidity (BasicBlock bb, ExpressionTreeNode assertion)
        {
            // For now, merely check syntactic equality, and no other assumptions are
            // required.
            if (assertion.symbol.IsOperator (OperatorTypes.OP_EQUAL) && assertion.children[0].Equals (assertion.children[1]))
                return Validity.Valid;
            // Unequal operands or assertions that are not equalities are never reported invalid,
            // only satisfiable.
            return Validity.Satisfiable;
        }

        public BooleanExpr GetImplicitAssertions (
            BasicBlock bb, IEnumerable<ExpressionTreeNode> variables)
        {
            // Ignores the block and variables, assuming no extra facts.
            return BooleanExpr.True;
        }

        /// <summary>
        /// Evidence is dropped, so it never changes later results.
        /// </summary>
        public void OnEvidenceProvided (BasicBlock bb, ExpressionTreeNode assertion, bool isTrue, bool lying,
            bool isUserDefined)
        {

        }
    }
}
