/*
 * Builds and runs a modal form that collects free-text feedback about one documentation page and
 * sends it through RedshiftCore.System. The constructor calls Build to create every widget, and
 * only then copies the node name from the given Hyperlink into the page-name label. The Hyperlink
 * kept in pageLink is read again in Submit, which sends its node name, file name and line number
 * along with the typed text. The caller is expected to call Submit, which returns true only when
 * sending succeeded.
 */
using System;
using Quasar.Redshift.DocSystem;
using Quasar.Redshift.Core;
using Mono.Unix;
using Gtk;

namespace Quasar.Redshift
{
	public class HelpFeedbackDialog : Gtk.Dialog
	{
		/// <summary>
		/// Set once in the constructor and read by Submit for the node name, file name and line
		/// number it sends.
		/// </summary>
		private readonly Hyperlink pageLink;

		private Gtk.VBox vbox2;
		private Gtk.Label label1;
		private Gtk.HBox hbox1;
		private Gtk.Label label2;
		private Gtk.Label lblPageName;
		private Gtk.ScrolledWindow GtkScrolledWindow;
		private Gtk.TextView txtFeedback;
		private Gtk.Button buttonCancel;
		private Gtk.Button buttonOk;

		public HelpFeedbackDialog(Hyperlink link)
		{
			// Build must run first: it creates lblPageName and txtFeedback, which are null until
			// then.
			this.Build();
			this.pageLink = link;
			// Replaces the "Quasar" text that Build puts in this label.
			this.lblPageName.Text = link.NodeName;
		}

		/// <summary>
		/// Sends the typed text with the page's location, destroys the dialog and shows a thank-you
		/// message, then returns true. If any call in the try block throws, including Destroy or
		/// the thank-you message, the exception's message is shown, the dialog is left open and
		/// false is returned. The finally block restores the default cursor on both paths, so on
		/// success it is reset twice.
		/// </summary>
		public bool Submit()
		{
			try
			{
				RedshiftCore.System.WaitCursor();
				RedshiftCore.System.SubmitHelpFeedback(pageLink.NodeName, pageLink.FileName, pageLink.LineNumber, this.txtFeedback.Buffer.Text);
				Destroy();
				RedshiftCore.System.DefaultCursor();
				// Title is read after Destroy, so the thank-you message uses the dialog's own
				// heading.
				RedshiftCore.System.ShowErrorMsg(Title, "Thank you for your feedback!", null);
				return true;
			}
			catch (Exception ex)
			{
				RedshiftCore.System.ShowErrorMsg("Error submitting help feedback", ex.Message, null);
				return false;
			}
			finally
			{
				RedshiftCore.System.DefaultCursor();
			}
		}

		protected virtual void Build()
		{
			Stetic.Gui.Initialize(this);
			this.Name = "Quasar.Redshift.HelpFeedbackDialog";
			this.Title = Catalog.GetString("Documentation feedback");
			this.Icon = Stetic.IconLoader.LoadIcon(this, "gtk-dialog-info", Gtk.IconSize.Menu);
			this.WindowPosition = Gtk.WindowPosition.CenterAlways;

			Gtk.VBox dialogBox = this.VBox;
			dialogBox.Name = "dialog1_VBox";
			dialogBox.BorderWidth = 2;

			this.vbox2 = new Gtk.VBox();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 12;
			this.vbox2.BorderWidth = 6;

			this.label1 = new Gtk.Label();
			this.label1.Name = "label1";
			this.label1.Xalign = 0F;
			this.label1.LabelProp = Catalog.GetString("Please inform us whether the information this page was sufficient for your needs, or which parts you would like to see expanded. We recently hired two quols to work on the documentation day and night.");
			this.label1.Wrap = true;
			this.label1.Justify = Gtk.Justification.Fill;
			this.vbox2.Add(this.label1);
			Gtk.Box.BoxChild introChild = (Gtk.Box.BoxChild)this.vbox2[this.label1];
			introChild.Position = 0;
			introChild.Expand = false;
			introChild.Fill = false;

			this.hbox1 = new Gtk.HBox();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;

			this.label2 = new Gtk.Label();
			this.label2.Name = "label2";
			this.label2.LabelProp = Catalog.GetString("Page name:");
			this.hbox1.Add(this.label2);
			Gtk.Box.BoxChild captionChild = (Gtk.Box.BoxChild)this.hbox1[this.label2];
			captionChild.Position = 0;
			captionChild.Expand = false;
			captionChild.Fill = false;

			this.lblPageName = new Gtk.Label();
			this.lblPageName.Name = "lblPageName";
			this.lblPageName.LabelProp = Catalog.GetString("Quasar");
			this.hbox1.Add(this.lblPageName);
			Gtk.Box.BoxChild pageNameChild = (Gtk.Box.BoxChild)this.hbox1[this.lblPageName];
			pageNameChild.Position = 1;
			pageNameChild.Expand = false;
			pageNameChild.Fill = false;

			this.vbox2.Add(this.hbox1);
			Gtk.Box.BoxChild pageRowChild = (Gtk.Box.BoxChild)this.vbox2[this.hbox1];
			pageRowChild.Position = 1;
			pageRowChild.Expand = false;
			pageRowChild.Fill = false;

			this.GtkScrolledWindow = new Gtk.ScrolledWindow();
			this.GtkScrolledWindow.Name = "GtkScrolledWindow";
			this.GtkScrolledWindow.ShadowType = Gtk.ShadowType.In;

			this.txtFeedback = new Gtk.TextView();
			this.txtFeedback.CanFocus = true;
			this.txtFeedback.Name = "txtFeedback";
			this.txtFeedback.WrapMode = Gtk.WrapMode.Word;
			this.GtkScrolledWindow.Add(this.txtFeedback);

			this.vbox2.Add(this.GtkScrolledWindow);
			Gtk.Box.BoxChild feedbackChild = (Gtk.Box.BoxChild)this.vbox2[this.GtkScrolledWindow];
			// Expand and Fill are not turned off here, so the text area keeps the Box defaults and
			// takes the height left over by the two rows above it.
			feedbackChild.Position = 2;

			dialogBox.Add(this.vbox2);
			Gtk.Box.BoxChild contentChild = (Gtk.Box.BoxChild)dialogBox[this.vbox2];
			contentChild.Position = 0;

			Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5;
			actionArea.LayoutStyle = Gtk.ButtonBoxStyle.End;

			this.buttonCancel = new Gtk.Button();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			// Clicking Cancel emits the dialog's Response signal with ResponseType.Cancel.
			this.AddActionWidget(this.buttonCancel, Gtk.ResponseType.Cancel);
			Gtk.ButtonBox.ButtonBoxChild cancelChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea[this.buttonCancel];
			cancelChild.Expand = false;
			cancelChild.Fill = false;

			this.buttonOk = new Gtk.Button();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			// Clicking OK emits ResponseType.Ok. Sending still only happens when Submit is called.
			this.AddActionWidget(this.buttonOk, Gtk.ResponseType.Ok);
			Gtk.ButtonBox.ButtonBoxChild okChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea[this.buttonOk];
			// Position 1 places OK after Cancel; with LayoutStyle End both sit at the right edge.
			okChild.Position = 1;
			okChild.Expand = false;
			okChild.Fill = false;

			if (this.Child != null)
			{
				// ShowAll makes every widget built above visible; the Show call below shows only
				// the window itself.
				this.Child.ShowAll();
			}
			this.DefaultWidth = 378;
			this.DefaultHeight = 300;
			this.Show();
		}
	}
}
