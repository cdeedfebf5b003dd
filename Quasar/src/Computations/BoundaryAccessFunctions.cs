namespace Quasar.Computations 
{
	/// <summary>
	/// Boundary Access Methods
	/// </summary>
	public enum BoundaryAccessMode: int
	{
        /// <summary>
        /// Default is 0, and NotSet is kept at 99, apart from the real access modes.
        /// </summary>
        Default,
		Unchecked,
		Zero,
		NotSet=99
	}

    // Fetches element from storage
    public static class BoundaryAccessFunction
    {
        /// <summary>
        /// No bounary control is performed.
        /// </summary>
        public const string GetUnchecked = "$getunchk";

        /// <summary>
        /// Returns a safe value when accessed out of bounds.
        /// </summary>
        public const string GetSafe = "$getsafe";

        /// <summary>
        /// Checked read of an element.
        /// </summary>
        public const string GetChecked = "$getchk";

        /// <summary>
        /// Checked write of an element.
        /// </summary>
        public const string PutChecked = "$putchk";

        public const string PutUnchecked = "$putunchk";

        public const string PutSafe = "$putsafe";

        /// <summary>
        /// The unaligned name is the aligned name plus UnalignedSuffix, so the two must stay in
        /// step.
        /// </summary>
        public const string GetUncheckedUnaligned = "$getunchk_unaligned";

        public const string GetSafeUnaligned = "$getsafe_unaligned";

        public const string GetCheckedUnaligned = "$getchk_unaligned";

        public const string PutCheckedUnaligned = "$putchk_unaligned";

        public const string PutUncheckedUnaligned = "$putunchk_unaligned";

        public const string PutSafeUnaligned = "$putsafe_unaligned";

        /// <summary>
        /// Appended to a helper name to select its unaligned variant.
        /// </summary>
        public const string UnalignedSuffix = "_unaligned";
    }

	/// <summary>
	/// Determines whether storage is in a cached or uncached state.
	/// </summary>
	public enum BeginWriteModes: int
	{
		/// <summary>
		/// NoCopy is 1 and follows Default.
		/// </summary>
		Default = 0,
		NoCopy
	}
}
