namespace Quasar.Compiler.Backends.LLVM
{
    /// <summary>
    /// Names of the kernel kind codes as the LLVM kernel generator reads them; each one is the
    /// KTypeId of that kind.
    /// </summary>
    public static class KBuiltinTypes
    {
        public const KTypeId SCALAR = KTypeId.scalar;
        public const KTypeId INTEGER = KTypeId.iscalar;
        public const KTypeId COMPLEX = KTypeId.cscalar;
        public const KTypeId VECTORX = KTypeId.vecX;
        public const KTypeId IVECTORX = KTypeId.ivecX;
        public const KTypeId CVECTORX = KTypeId.cvecX;

        /// <summary>
        /// A value of no fixed kind, such as an untyped object.
        /// </summary>
        public const KTypeId ANY = KTypeId.@object;
    }
}
