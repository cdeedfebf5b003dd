/*
 * Declares a three-valued Validity result and an interface that checks assertions in a basic
 * block, builds implicit assertions over given variables and accepts evidence about assertions.
 */
using System.Collections.Generic;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.Logic
{
    public enum Validity
    {
        Unsatisfiable,
        Satisfiable,
        Valid,
    }

    public interface IValidityChecker
    {
        Validity CheckValidity(BasicBlock bb, ExpressionTreeNode assertion);
        BooleanExpr GetImplicitAssertions(BasicBlock bb, IEnumerable<ExpressionTreeNode> variables);

        void OnEvidenceProvided(BasicBlock bb, ExpressionTreeNode assertion, bool isTrue, bool lying, bool isUserDefined);
    }
}
