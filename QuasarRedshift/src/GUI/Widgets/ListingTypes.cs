namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// The code a <see cref="CodeListingView"/> shows; the values follow the entries of the code
	/// workbench's listing type box (NoListing is its "nothing selected").
	/// </summary>
	public enum ListingTypes
	{
		NoListing = -1,
		QuasarTransform = 0,
		QuasarIntermediate,
		CPP,
		CUDA,
		OpenCL,
		NVCUDAPTX,
		NVOpenCLPTX,
		NVSASS
	}
}
