namespace Quasar.Compiler
{
    /// <summary>
    /// The shared empty result of kernel functions that return no references.
    /// </summary>
    public static class EmptyKRef
    {
        public static readonly KRef[] Array = new KRef[0];
    }
}
