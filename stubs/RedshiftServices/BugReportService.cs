// Stands in for Quasar.Redshift.WebSvc.BugReportService.BugReportService, the client that sends bug reports and
// documentation feedback to the Quasar web server. Without the server nothing is sent: the calls fail.
namespace Quasar.Redshift.WebSvc.BugReportService
{
	/// <summary>Bug reports and help feedback: never sent.</summary>
	public class BugReportService : WebServiceStandIn
	{
		public void SubmitReport(string report, string attachment)
		{
			throw NotAvailable("The bug report was not sent");
		}

		public void SubmitHelpFeedback(string helpPageName, string helpFileName, int lineNumber, string feedback)
		{
			throw NotAvailable("The feedback was not sent");
		}
	}
}
