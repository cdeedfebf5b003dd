// Stands in for the common part of the Quasar web service clients (SOAP proxies): the session cookies and
// the time-out. There is no Quasar web server here.
using System.Net;

namespace Quasar.Redshift.WebSvc
{
	/// <summary>The settings every web service client has; calls that need the server fail with <see cref="NotAvailable"/>.</summary>
	public abstract class WebServiceStandIn
	{
		/// <summary>The cookies of the session.</summary>
		public CookieContainer CookieContainer { get; set; }

		/// <summary>The time-out of a call in milliseconds.</summary>
		public int Timeout { get; set; } = 100000;

		/// <summary>The error of a call that would need the Quasar web server.</summary>
		protected static WebException NotAvailable(string what)
		{
			return new WebException(what + ": the Quasar web services are not available in this build.", WebExceptionStatus.ConnectFailure);
		}
	}
}
