/*
 * Holds a switch statement's selector expression and its cases as two parallel lists, values and
 * blocks, which Add keeps aligned index by index; enumeration pairs them back up as tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.CodeFactory
{
    public class SwitchGroup : IEnumerable<Tuple<Symbol,CodeBlock>>
    {
        public readonly List<Symbol> values;
        public readonly List<CodeBlock> blocks;

        public readonly ExpressionTreeNode Selector;

        public SwitchGroup(ExpressionTreeNode selector)
        {
            values = new List<Symbol>();
            blocks = new List<CodeBlock>();
            Selector = selector;
        }



        public static Symbol Default
        {
            get
            {
                // Builds a fresh variable symbol named "_" on each access to mark the default
                // case.
                return new Symbol(SymbolTypes.Variable, "_");
            }
        }


        public void Add(Symbol node, CodeBlock block)
        {
            values.Add(node);
            blocks.Add(block);
        }


        public IEnumerator<Tuple<Symbol, CodeBlock>> GetEnumerator()
        {
            // Pairs by index, so it relies on values and blocks having equal length, which holds
            // while they are filled only through Add.
            return values.Select((t, i) => new Tuple<Symbol, CodeBlock>(t, blocks[i])).GetEnumerator();
        }

        public int Count
        {
            get { return values.Count; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void AddEmptyDefaultCase()
        {
            var block = new CodeBlock(true);
            // The default block holds one nop with an empty line range, so the case has an
            // instruction that does nothing.
            block.InsertInstruction(block.End, InstructionNodes.CreateNop(LineNumberRange.Empty));
            this.Add(Default, block);
        }
    }
}
