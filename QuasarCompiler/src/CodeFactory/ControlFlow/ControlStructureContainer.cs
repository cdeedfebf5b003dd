/*
 * Plain container with no control meaning of its own, used by the analysis as the tree root and
 * for loop bodies and branches; it appends or inserts instructions through the base helpers,
 * passing itself as the owning parent.
 */
using System;
using static Quasar.Compiler.InstructionNodes;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
	public class ControlStructureContainer : ControlStructure
	{
		public ControlStructureContainer()
			: base()
		{
		}

        public override ControlStructureTypes Type
        {
            get { return ControlStructureTypes.Container; }
        }

	    public override ControlStructure ShallowCopy()
	    {
	        return new ControlStructureContainer
	        {
	            first = first,
	            last = last
	        };
	    }

		public InstructionNode Append(InstructionNode node)
		{
			return InsertBefore(End, node, this);
		}

		public InstructionNode InsertBefore(InstructionNode before, InstructionNode node)
		{
			return InsertBefore(before, node, this);
		}

		/// <summary>
		/// Children stay in call order, which must match instruction order.
		/// </summary>
		internal void AddChild(ControlStructure structure)
		{
			children.Add(structure);
			structure.parent = this;
		}

		public bool IsEmpty { get { return Range.IsEmpty; } }
	}
}
