namespace Quasar.CompMath
{
    /// <summary>
    /// A node paired with its position (e.g. an argument and its index in the argument list).
    /// </summary>
    public sealed class av<TNode, TIndex>
    {
        public readonly TNode n;
        public readonly TIndex index;

        public av(TNode n, TIndex index)
        {
            this.n = n;
            this.index = index;
        }
    }
}
