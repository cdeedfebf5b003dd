// Stands in for Quasar.Redshift.WebSvc.EvolutionService.EvolutionService, the client that uploads profiling
// reports (cloud tuning) to the Quasar web server. Without the server nothing is sent: the call fails.
namespace Quasar.Redshift.WebSvc.EvolutionService
{
	/// <summary>Profiling report upload: never sent.</summary>
	public class EvolutionService : WebServiceStandIn
	{
		public void SubmitReport(string csvReport, byte[] profileData)
		{
			throw NotAvailable("The profiling report was not sent");
		}
	}
}
