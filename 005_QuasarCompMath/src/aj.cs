namespace Quasar.CompMath
{
    /// <summary>
    /// A position paired with the derivative computed for the entry at that position.
    /// </summary>
    public sealed class aj<TIndex, TDerivVal>
    {
        public readonly TIndex index;
        public readonly TDerivVal derivVal;

        public aj(TIndex index, TDerivVal derivVal)
        {
            this.index = index;
            this.derivVal = derivVal;
        }
    }
}
