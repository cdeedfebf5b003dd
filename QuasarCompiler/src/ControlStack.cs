using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Quasar.Compiler
{
    /// <summary>
    /// The control structures the parser has opened and not yet closed, innermost on top.
    /// Enumeration runs from the innermost structure outwards.
    /// </summary>
    internal sealed class ControlStack : IEnumerable<ControlStatement>
    {
        private readonly Stack<ControlStatement> stack = new Stack<ControlStatement>();

        /// <summary>
        /// The label read on the line before the next control structure, or null.
        /// </summary>
        public string currentLabel;

        public int Depth
        {
            get { return stack.Count; }
        }

        public bool IsEmpty
        {
            get { return stack.Count == 0; }
        }

        public void Push(ControlStatement statement)
        {
            stack.Push(statement);
        }

        public ControlStatement Pop()
        {
            return stack.Pop();
        }

        public ControlStatement Peek()
        {
            return stack.Peek();
        }

        /// <summary>
        /// Returns the innermost structure of one of the given types, or null.
        /// </summary>
        public ControlStatement GetStatementOfType(params ControlTypes[] types)
        {
            return stack.FirstOrDefault(s => types.Contains(s.type));
        }

        /// <summary>
        /// Returns the innermost structure of one of the given types that carries the label, or null.
        /// </summary>
        public ControlStatement GetStatementWithLabelOfType(string label, params ControlTypes[] types)
        {
            return stack.FirstOrDefault(s => s.label == label && types.Contains(s.type));
        }

        public IEnumerator<ControlStatement> GetEnumerator()
        {
            return stack.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
