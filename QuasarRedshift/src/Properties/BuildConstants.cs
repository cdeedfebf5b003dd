using System.Reflection;

// Build and revision come from the build time; GetRedshiftVersionString turns the build (days since
// 2000) into the minor version shown by the About box and the splash screen.
[assembly: AssemblyVersion("1.0.*")]

namespace Quasar.Redshift.Properties
{
	/// <summary>
	/// File names of the bundled help documents and external support links; the fields are mutable
	/// statics, so any code may reassign them at runtime.
	/// </summary>
	public static class BuildConstants
	{
		/// <summary>
		/// Bare file names only; resolving them to a full path is left to the caller.
		/// </summary>
		public static string ExternalInterfaceReference 	= "ExternalInterfaceReference.pdf";
		public static string OptimizationGuide          	= "OptimizationGuide.pdf";
		public static string KnowledgeBase              	= "KnowledgeBase.pdf";
        public static string Quasar_Graphics              	= "Quasar_Graphics.pdf";
		public static string RemotingManual 				= "Quasar_RemotingManual.pdf";
		public static string QuickReferenceManual			= "QuickReferenceManual.pdf";
		public static string CUDASupportGuide				= "CUDA_Guide.pdf";
		public static string AlgoDiffManual					= "AlgorithmicDifferentiationManual.pdf";
		public static string PyQuasarReferenceGuide			= "PyQuasarReferenceGuide.pdf";
		public static string WhatsNew						= "WhatsNew.pdf";

        /// <summary>
        /// These are absolute addresses opened as given, unlike the document names above.
        /// </summary>
        public static string FacebookLink   = "https://www.facebook.com/example-vendor";
        public static string BugTrackerLink = "https://tracker.example/issuetracker/issues";
        public static string WebsiteLink    = "http://vendor.example/product";
	}
}
