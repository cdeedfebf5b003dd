/*
 * Describes a node of an instruction dependency graph, made of an id, an action and the ids it
 * depends on. IssuedInstruction pairs an instruction id with a warp id and a duration that starts
 * unset.
 */
namespace Quasar.Compiler.Analytics
{
    [System.Diagnostics.DebuggerDisplay("{id} {action} {depIds.Length>0 ? depIds[0] : -1} {depIds.Length>1 ? depIds[1] : -1} {depIds.Length>2 ? depIds[2] : -1}")]
    public struct Instruction
    {
        public Actions action;
        public int id;
        public int[] depIds;

		/// <summary>
		/// Negative dependency ids count as absent and are dropped, so depIds holds only
		/// non-negative ids. For example, (5, -1, 3, a) gives depIds {3}, and (5, -1, -1, a) gives
		/// an empty array.
		/// </summary>
		public Instruction(int id, int depId1, int depId2, Actions action)
        {
            this.id = id;
			if(depId1 >= 0 && depId2 >= 0)
			    this.depIds = new int[]{depId1, depId2};
			else if(depId1 >= 0 && depId2 < 0)
				this.depIds = new int[]{depId1};
			else if(depId1 < 0 && depId2 >= 0)
				this.depIds = new int[]{depId2};
			else
				this.depIds = new int[]{};
            this.action = action;
        }

		/// <summary>
		/// The array reference is stored as given, with no filtering of negative ids. ToString
		/// reads its Length, so a null array there would throw.
		/// </summary>
		public Instruction(int id, int[] depIds, Actions action)
        {
            this.id = id;
            this.depIds = depIds;
            this.action = action;
        }

		public override string ToString()
		{
			// Shows at most the first three dependencies and prints -1 for each missing one.
			return string.Format("{0} {1} {2} {3} {4}", id, action, depIds.Length > 0 ? depIds[0] : -1, depIds.Length > 1 ? depIds[1] : -1, depIds.Length > 2 ? depIds[2] : -1);
		}
    }

    [System.Diagnostics.DebuggerDisplay("{id} TID={warpId} Duration={duration}")]
    public struct IssuedInstruction
    {
        public int id;
        public int warpId;
        public int duration;

        public IssuedInstruction(int id, int warpId)
        {
            this.id = id;
            this.warpId = warpId;
            // -1 marks the duration as not yet assigned.
            this.duration = -1;
        }
    }
}
