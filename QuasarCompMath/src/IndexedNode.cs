namespace Quasar.CompMath
{
    /// <summary>
    /// A node paired with its position (e.g. an argument and its index in the argument list).
    /// </summary>
    public sealed class IndexedNode<TNode, TIndex>
    {
        public readonly TNode n;
        public readonly TIndex index;

        public IndexedNode(TNode n, TIndex index)
        {
            this.n = n;
            this.index = index;
        }
    }
}
