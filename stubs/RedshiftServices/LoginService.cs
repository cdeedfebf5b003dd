// Stands in for Quasar.Redshift.WebSvc.LoginService.LoginService, the client of the Quasar login, licence and
// update web service. Without the server no session can be made (refused), there is no licence key and no update.
using System;

namespace Quasar.Redshift.WebSvc.LoginService
{
	/// <summary>Login, licence and update queries; sessions are refused, no licence key and no updates exist.</summary>
	public class LoginService : WebServiceStandIn
	{
		/// <summary>Refuses the session: there is no licence server.</summary>
		public void CreateSession(string userName, string userDomain, string runtimeVersion, DateTime runtimeBuildDate,
			string redshiftVersion, DateTime redshiftBuildDate, string platform, string osVersion)
		{
			throw NotAvailable("Login refused (no licence key)");
		}

		/// <summary>Fails: machines are registered only within a session.</summary>
		public void RegisterCPU(string cpuName, string vendor, string details, int archBits, int numCores, long totalMemory)
		{
			throw NotAvailable("CPU registration");
		}

		/// <summary>Fails: machines are registered only within a session.</summary>
		public void RegisterGPU(string name, string driver, int archBits, string vendor, long totalMemory)
		{
			throw NotAvailable("GPU registration");
		}

		/// <summary>The licence key: none.</summary>
		public byte[] GetLicenseCode()
		{
			return null;
		}

		/// <summary>Ends the session; there is none, so this fails.</summary>
		public void Logoff()
		{
			throw NotAvailable("Logoff");
		}

		/// <summary>The versions newer than <paramref name="version"/>: none are offered.</summary>
		public string[] GetAvailableUpdates(string version, string platform, string architecture)
		{
			return new string[0];
		}

		/// <summary>The download address of an update; there are no updates.</summary>
		public string GetUpdateDownloadPath(string version, string platform, string architecture)
		{
			throw NotAvailable("Update download");
		}
	}
}
