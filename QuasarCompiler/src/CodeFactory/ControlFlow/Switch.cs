using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    /// <summary>
    /// Represents a switch with multiple cases that can dispatch control
    ///  to one of its containees, depending on a condition expression.
    /// </summary>
    public class Switch : ControlStructure, IEnumerable<Switch.Case>
    {
        #region <-----Constructors----->

        /// <summary>
        /// Used only by ShallowCopy, which sets first and last directly and leaves children empty.
        /// </summary>
        protected Switch() { }

        /// <summary>
        /// Creates a new switch from the specified instruction range.
        /// Takes possibly shared bodies into account.
        /// </summary>
        public Switch(InstructionNode first, InstructionNode last)
            : base(first, last)
        {
            // The first node of the range must be the switch instruction; any other node type
            // throws an invalid cast here.
            var inst = (InstructionNodes.Switch) first;

            // seek child containers
            for (int i = 0, j; i < inst.cases.Count - 1; i = j)
            {
                // if shared body, jump one case further
                for (j = i; j < inst.cases.Count - 1 && inst.cases[i].JumpTarget == inst.cases[j].JumpTarget; j++) { }
                // A body ends just before the next distinct body, minus the exit jump added by
                // AddCase when one precedes that body. Every case but the last goes through this
                // loop, so the last body is added separately below.
                children.Add(new ControlStructureContainer {first = inst.cases[i].JumpTarget, last = ((inst.cases[j].JumpTarget.Previous is InstructionNodes.JumpAlways) ? inst.cases[j].JumpTarget.Previous.Previous : inst.cases[j].JumpTarget.Previous), parent = this });
            }

            // last case
            children.Add(new ControlStructureContainer { first = inst.cases.Last().JumpTarget, last = last, parent = this});
        }

        /// <summary>
        /// Creates a new switch from the specified selector node.
        /// </summary>
        public Switch(ExpressionTreeNode selector, LineNumberRange lineNumber = default(LineNumberRange))
        {
            var list = new InstructionList();
            // The terminator serves as End; the switch instruction goes before it, so first and
            // last start as the same node.
            var end = list.AddTerminator(lineNumber);

            this.first = list.InsertBefore(end, new InstructionNodes.Switch(lineNumber, selector) { ControlStructure = this });
            this.last = this.first;
        }

        #endregion

        #region <-----Properties----->

        /// <summary>
        /// The switch instruction.
        /// </summary>
        protected new InstructionNodes.Switch SwitchInst { get { return (InstructionNodes.Switch) first; } }

        /// <summary>
        /// The last case.
        /// </summary>
        protected InstructionNodes.Switch.Case LastCase
        {
            // Throws when no case has been added yet; callers like Append need at least one case.
            get { return SwitchInst.cases[SwitchInst.cases.Count - 1]; }
        }

        /// <summary>
        /// The selector expression of this switch.
        /// </summary>
        public ExpressionTreeNode Condition
        {
            get { return SwitchInst.Expr; }
        }

        /// <summary>
        /// Indicates whether this switch contains a default case.
        /// </summary>
        public bool HasDefaultCase
        {
            // A default case is recognised only when it is last, by the keyword symbol "_" that
            // AddDefaultCase creates.
            get { return SwitchInst.cases.Count > 0 && LastCase.Value.type == SymbolTypes.Variable && (string) LastCase.Value.value == "_"; }
        }
        #endregion

        #region <-----Methods----->

        /// <summary>
        /// Adds a new case to this switch, connected to the inner end
        /// node of this switch.
        /// </summary>
        /// <remarks>The added case has no jump target. If none is set this
        /// switch only contains the case "value" and the default case.</remarks>
        public void AddCase(Symbol value, LineNumberRange lineNumber = default(LineNumberRange))
        {
            SwitchInst.cases.Add(new InstructionNodes.Switch.Case(value, null));

            // One container per added case keeps children in step with the cases, which
            // GetEnumerator indexes in order.
            children.Add(new ControlStructureContainer { parent = this });

            // add default exit jump
            InsertBefore(End, new InstructionNodes.JumpAlways(lineNumber, End), children.Last());
        }

        /// <summary>
        /// Adds a new case to this switch. The corresponding container
        /// will be the last child of this switch.
        /// </summary>
        public void AddDefaultCase(LineNumberRange lineNumber = default(LineNumberRange))
        {
            // Adds no exit jump, unlike AddCase, since the default body is last and falls through
            // to End.
            SwitchInst.cases.Add(new InstructionNodes.Switch.Case(new Symbol(SymbolTypes.Variable, "_"), null));

            children.Add(new ControlStructureContainer { parent = this });
        }

        /// <summary>
        /// Appends the instruction to the last case.
        /// If the immediate container of the last case is empty,
        /// it will become the jump target of the last case.
        /// </summary>
        public new InstructionNode Append(InstructionNode node)
        {
            // The first instruction appended to an empty case becomes its jump target.
            if (LastCase.JumpTarget == null) LastCase.JumpTarget = node;
            // Without a default case, End.Previous is the exit jump of the last normal case, so
            // the body goes before that jump.
            return InsertBefore(HasDefaultCase ? End : End.Previous, node, children.Last());
        }

        /// <summary>
        /// Appends the instruction to the last case.
        /// If the immediate container of the last case is empty,
        /// it will become the jump target of the last case.
        /// </summary>
        public new void Append(InstructionRange range)
        {
            // An empty range sets no jump target, so the case stays unbound until something is
            // appended.
            if (LastCase.JumpTarget == null && !range.IsEmpty) LastCase.JumpTarget = range.First;

            InsertBefore(HasDefaultCase ? End : End.Previous, range, children.Last());
        }

        public new ControlStructure Append(ControlStructure structure)
        {
            // Uses the same insertion point as the instruction overloads, so the structure lands
            // inside the last case body.
            var inserted = InsertBefore(HasDefaultCase ? End : End.Previous, structure, true);
            if (LastCase.JumpTarget == null) LastCase.JumpTarget = inserted.first;
            return inserted;
        }

        #endregion

        #region <-----IControlStructure implementation----->

        public override ControlStructureTypes Type
        {
            get { return ControlStructureTypes.Switch; }
        }

        public override ControlStructure ShallowCopy()
        {
            // no need to shallow copy children
            return new Switch {first = first, last = last};
        }

        #endregion

        #region <-----IEnumerable implementation----->

        public IEnumerator<Case> GetEnumerator()
        {
            int index = 0;
            // Adjacent cases with the same jump target share one body and yield a single Case with
            // all their symbols; the last case is never merged, matching how the constructor
            // builds children.
            for (int i = 0; i < SwitchInst.cases.Count; )
            {
                var symbols = new List<Symbol> { SwitchInst.cases[i].Value };
                int j = i + 1;
                for (; j < SwitchInst.cases.Count - 1 && SwitchInst.cases[i].JumpTarget == SwitchInst.cases[j].JumpTarget; j++)
                {
                    symbols.Add(SwitchInst.cases[j].Value);
                }

                // index walks children in step with the grouped cases, so children must follow
                // case order.
                yield return new Case(symbols.ToArray(), (ControlStructureContainer) children[index++]);
                i = j;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public struct Case
        {
            public readonly Symbol[] Symbols;
            public readonly ControlStructureContainer Container;

            internal Case(Symbol[] symbols, ControlStructureContainer container)
            {
                Symbols = symbols;
                Container = container;
            }
        }

        #endregion

    }
}
