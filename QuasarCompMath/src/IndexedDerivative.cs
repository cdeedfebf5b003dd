namespace Quasar.CompMath
{
    /// <summary>
    /// A position paired with the derivative computed for the entry at that position.
    /// </summary>
    public sealed class IndexedDerivative<TIndex, TDerivVal>
    {
        public readonly TIndex index;
        public readonly TDerivVal derivVal;

        public IndexedDerivative(TIndex index, TDerivVal derivVal)
        {
            this.index = index;
            this.derivVal = derivVal;
        }
    }
}
