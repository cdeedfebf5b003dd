/*
 * Removes assert calls whose condition is already known to hold. EnumTrueAssertions picks non-nop
 * expression instructions that call assert with one or two arguments and whose first argument
 * passes IsAssertionConditionTrue. CanBeApplied reports Valid when at least one such instruction
 * exists, and Transform erases each of them.
 */
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Eliminate true assertions", "ETA")]
    class EliminateTrueAssertions : ICodeBlockTransform
    {
        TypelessExpressionTreeNodeEqualityComparer comparer = new TypelessExpressionTreeNodeEqualityComparer();

        public CodeBlockTransformFlags Flags
        {
            get
            {
                return CodeBlockTransformFlags.None;
            }
        }

        public IEnumerable<InstructionNode> EnumTrueAssertions(IEnumerable<InstructionNode> range)
        {
            return
                range.Where(
                     ins => !ins.IsNop() && ins.Type == InstructionTypes.II_EXPRESSION && (ins.Expr.IsFunction("assert", 1) || ins.Expr.IsFunction("assert", 2)) &&
                     IsAssertionConditionTrue(ins.Expr.children[0]));
         }

                
        /// <summary>
        /// A condition counts as true when the truth value system proves it Valid, or when it is an
        /// equality whose two sides the comparer finds equal, as in assert(x == x); anything else
        /// is kept.
        /// </summary>
        bool IsAssertionConditionTrue(ExpressionTreeNode node)
        {
            if (TruthValueSystem.IsTrue(node) == Validity.Valid)
            {
                return true;
            }
            
            if (node.symbol.IsOperator(OperatorTypes.OP_EQUAL) && comparer.Equals(node.children[0], node.children[1]))
            {
                return true;
            }            
            return false;
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return EnumTrueAssertions(cb.Range).Any() ? Validity.Valid : Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool changed = false;
            // Each matching instruction is erased, and a single erasure is enough to report a
            // change.
            foreach (var trueAssertion in EnumTrueAssertions(cb.Range))
            {
                trueAssertion.Erase();
                changed = true;
            }
            
            return changed;
        }        
    }
}
