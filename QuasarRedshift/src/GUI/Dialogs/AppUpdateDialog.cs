using System;
using System.ComponentModel;
using System.Net;
using Gtk;
using Mono.Unix;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Downloads an update of Quasar and shows its progress.
	/// </summary>
	public class AppUpdateDialog : Dialog
	{
		readonly string updateUrl, destinationFile;
		readonly ProgressBar progress;
		bool cancelled;

		public AppUpdateDialog(string updateUrl, string destinationFile)
		{
			this.updateUrl = updateUrl;
			this.destinationFile = destinationFile;
			Title = Catalog.GetString("Automatic updates");
			BorderWidth = 6;
			WindowPosition = WindowPosition.Center;
			VBox.Spacing = 6;
			VBox.PackStart(new Label(string.Format(Catalog.GetString("Downloading {0}"), updateUrl)) { Xalign = 0 }, false, false, 0);
			progress = new ProgressBar();
			VBox.PackStart(progress, false, false, 0);
			var cancel = (Button)AddButton(Stock.Cancel, ResponseType.Cancel);
			cancel.Clicked += (sender, e) => cancelled = true;
			VBox.ShowAll();
		}

		/// <summary>
		/// Downloads the update to the destination file while the dialog shows the progress;
		/// false when it failed or was cancelled (a partial file is removed).
		/// </summary>
		public bool PerformDownload()
		{
			bool done = false;
			Exception error = null;
			using (var client = new WebClient())
			{
				client.DownloadProgressChanged += (sender, e) =>
				{
					progress.Fraction = e.ProgressPercentage / 100.0;
					progress.Text = string.Format("{0} %", e.ProgressPercentage);
				};
				client.DownloadFileCompleted += (sender, e) =>
				{
					error = e.Error;
					cancelled |= e.Cancelled;
					done = true;
				};
				client.DownloadFileAsync(new Uri(updateUrl), destinationFile);
				while (!done)
				{
					if (cancelled)
						client.CancelAsync();
					Application.RunIteration(false);
					System.Threading.Thread.Sleep(10);
				}
			}
			if (error == null && !cancelled)
				return true;
			if (System.IO.File.Exists(destinationFile))
				System.IO.File.Delete(destinationFile);
			if (error != null)
				Core.RedshiftCore.System.ShowErrorMsg(Title, error.Message, this);
			return false;
		}
	}
}
