namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    /// <summary>
    /// A marker for barrier synchronization
    /// </summary>
    public class SyncMarker : ControlStructure
    {
        /// <summary>
        /// Creates a new marker control structure
        /// </summary>
        /// <param name="marker">The call instruction to the corresponding barrier function</param>
        public SyncMarker(InstructionNode marker)
            : base(marker, marker)
        {
        }

        /// <summary>
        /// The type of this control structure
        /// </summary>
        public override ControlStructureTypes Type { get { return ControlStructureTypes.SyncMarker; } }

        /// <summary>
        /// Will return another <see cref="SyncMarker"/> that does not have a parent assigned and has no child structures
        /// </summary>
        public override ControlStructure ShallowCopy()
        {
            // The copy reuses the same marker instruction node and gets neither the parent nor the
            // children.
            return new SyncMarker(first);
        }

        public bool IsGridBarrier()
        {
            // Whether this barrier covers the whole grid depends only on the marker instruction.
            return InstructionNodes.Keyword.IsGridBarrier(first);
        }

        public bool IsThreadBlockBarrier()
        {
            return InstructionNodes.Keyword.IsThreadBlockBarrier(first);
        }
    }

}
