/*
 * Runs a GTK activation dialog with two notebook pages: a full sign-up form, and an email plus
 * license code form for a registered user. Build creates and lays out every widget and shows the
 * dialog. The constructor then links the email and license code entries on the two pages, so text
 * typed on one page appears on the other. Commit reads whichever page is current and fills all
 * nine out values. It returns true only when that page's required entries are non-empty; otherwise
 * it shows an error and moves focus to the first empty entry.
 */
using Quasar.Redshift;
using Quasar.Redshift.Core;
using Gtk;
using Mono.Unix;

namespace Quasar.Redshift
{
	public class NewUserDialog : Gtk.Dialog
	{
		private Gtk.VBox vbox3;
		private Gtk.Label label8;
		/// <summary>
		/// Page 0 holds table1, the sign-up form, and page 1 holds table2, the registered-user
		/// form; Commit picks its branch from this notebook's CurrentPage.
		/// </summary>
		private Gtk.Notebook notebook1;
		private Gtk.Table table1;
		private Gtk.HBox hbox1;
		/// <summary>
		/// Free text with no length check in Commit, unlike the other personal fields on the
		/// sign-up page.
		/// </summary>
		private Gtk.Entry txtTitle;
		private Gtk.HBox hbox2;
		private Gtk.Entry txtAddress;
		private Gtk.HBox hbox3;
		private Gtk.Entry txtPhoneNumber;
		private Gtk.HBox hbox4;
		private Gtk.Entry txtFirstName;
		private Gtk.HBox hbox5;
		private Gtk.Entry txtLastName;
		private Gtk.HBox hbox6;
		/// <summary>
		/// Kept equal to txtLicenseCodeRegistered through LinkTextboxes, so either page's license
		/// code entry yields the same value.
		/// </summary>
		private Gtk.Entry txtLicenseCode;
		private Gtk.Label label1;
		private Gtk.Label label10;
		private Gtk.Label label2;
		private Gtk.Label label3;
		private Gtk.Label label4;
		private Gtk.Label label5;
		private Gtk.Label label6;
		private Gtk.Label label7;
		private Gtk.Label label9;
		private Gtk.Entry txtDepartment;
		/// <summary>
		/// Kept equal to txtEmailRegistered through LinkTextboxes; Commit requires it to be
		/// non-empty only when page 0 is current.
		/// </summary>
		private Gtk.Entry txtEmail;
		private Gtk.Entry txtInstitution;
		private Gtk.Label label11;
		private Gtk.Table table2;
		private Gtk.HBox hbox7;
		/// <summary>
		/// Second-page twin of txtLicenseCode; it may be left empty, since Commit checks only the
		/// registered email on page 1.
		/// </summary>
		private Gtk.Entry txtLicenseCodeRegistered;
		private Gtk.Label label16;
		private Gtk.Label label20;
		/// <summary>
		/// The only field Commit requires on the registered-user page.
		/// </summary>
		private Gtk.Entry txtEmailRegistered;
		private Gtk.Label label12;
		private Gtk.Label label13;
		private Gtk.Button buttonCancel;
		private Gtk.Button buttonOk;

		public NewUserDialog ()
		{
			// Build must run first, because it assigns the entry fields that LinkTextboxes
			// subscribes to; before Build they are null.
			this.Build ();
			
			// Once linked, switching tabs keeps what the user already typed in these two fields.
			LinkTextboxes(txtLicenseCode, txtLicenseCodeRegistered);
			LinkTextboxes(txtEmail, txtEmailRegistered);
		}
		
		/// <summary>
		/// Makes each entry copy its text into the other whenever it changes. The inequality test
		/// ends the echo. For example, typing "A" into e1 sets e2 to "A", which raises e2.Changed;
		/// e1 already reads "A", so nothing more is written and the handlers do not call each other
		/// forever.
		/// </summary>
		void LinkTextboxes(Entry e1, Entry e2)
		{
			e1.Changed += (a, b) =>
			{
				if (e2.Text != e1.Text)
					e2.Text = e1.Text;
			};
			e2.Changed += (a, b) =>
			{
				if (e1.Text != e2.Text)
					e1.Text = e2.Text;
			};
		}
		
		/// <summary>
		/// All nine out parameters are assigned in both branches before any return, as C# requires.
		/// The caller therefore receives the current texts even when the result is false.
		/// </summary>
		public bool Commit(out string title, 
		                   out string firstname, 
		                   out string lastname, 
		                   out string email, 
		                   out string institution, 
		                   out string department, 
		                   out string address, 
		                   out string phonenumber, 
		                   out string licensecode)
		{
			// Page index 0 is table1, because it is added to the notebook first; table2 is pinned
			// to position 1 in Build.
			if (notebook1.CurrentPage == 0)
			{
				// The values are copied before validation, so a false result still carries what
				// the user typed.
				title = txtTitle.Text;
				firstname = txtFirstName.Text;
				lastname = txtLastName.Text;
				email = txtEmail.Text;
				institution = txtInstitution.Text;
				department = txtDepartment.Text;
				address = txtAddress.Text;
				phonenumber = txtPhoneNumber.Text;
				licensecode = txtLicenseCode.Text;
				
				// Checks run in form order and stop at the first empty field. If both first name
				// and email are empty, only the first-name message appears and focus goes to
				// txtFirstName. A field counts as empty only at length 0, so whitespace passes.
				if (txtFirstName.Text.Length == 0)
				{
					ShowErrorMsg("First name should be filled in.");
					txtFirstName.GrabFocus();
					return false;
				}
					
				if (txtLastName.Text.Length == 0)
				{
					ShowErrorMsg("Last name should be filled in.");
					txtLastName.GrabFocus();
					return false;
				}
					
				if (txtEmail.Text.Length == 0)
				{
					ShowErrorMsg("Email should be filled in.");
					txtEmail.GrabFocus();
					return false;
				}
					
				// The message names institution before company, while the label on the form reads
				// the other way round; both refer to txtInstitution.
				if (txtInstitution.Text.Length == 0)
				{
					ShowErrorMsg("Institution/company name should be filled in.");
					txtInstitution.GrabFocus();
					return false;
				}
					
				if (txtDepartment.Text.Length == 0)
				{
					ShowErrorMsg("Department should be filled in.");
					txtDepartment.GrabFocus();
					return false;
				}
					
				if (txtAddress.Text.Length == 0)
				{
					ShowErrorMsg("Address should be filled in.");
					txtAddress.GrabFocus();
					return false;
				}
					
				// Title and license code have no check here, so the sign-up page can return true
				// with either of them empty.
				if (txtPhoneNumber.Text.Length == 0)
				{
					ShowErrorMsg("Phone number should be filled in.");
					txtPhoneNumber.GrabFocus();
					return false;
				}
			}
			else
			{
				// The registered-user page has no entries for the personal fields, so each of them
				// is returned as the literal "@".
				title = "@";
				firstname = "@";
				lastname = "@";
				// Because of the linking in the constructor, this value always matches txtEmail;
				// the same holds for the license code below.
				email = txtEmailRegistered.Text;
				institution = "@";
				department = "@";
				address = "@";
				phonenumber = "@";
				licensecode = txtLicenseCodeRegistered.Text;
				
				// Only the email is required here; an empty license code still lets Commit return
				// true.
				if (txtEmailRegistered.Text.Length == 0)
				{
					ShowErrorMsg("Email should be filled in.");
					txtEmailRegistered.GrabFocus();
					return false;
				}
			}				
			return true;
		}
		
		/// <summary>
		/// Uses the dialog's Title, set in Build to the translated "Software activation", as the
		/// message caption, and passes this dialog as the owner of the error message.
		/// </summary>
		void ShowErrorMsg(string msg)
		{
			RedshiftCore.System.ShowErrorMsg(Title, msg, this);
		}

		/// <summary>
		/// Builds the widget tree from the outside in. The inner content sits in vbox3: the intro
		/// label, the two-page notebook and the footnote label, in that order. vbox3 goes into the
		/// dialog's VBox, and the two buttons go into the action area. It ends by showing the whole
		/// tree and calling Show, so constructing the dialog makes it visible. An override must
		/// still assign every field that the constructor and Commit read.
		/// </summary>
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			this.Name = "Quasar.Redshift.NewUserDialog";
			// Catalog.GetString returns the translated form of each user-visible string, so every
			// label text in Build is looked up the same way.
			this.Title = Catalog.GetString ("Software activation");
			this.Icon = Stetic.IconLoader.LoadIcon (this, "gtk-about", Gtk.IconSize.Menu);
			// CenterAlways keeps the dialog centred on screen, even when it is resized.
			this.WindowPosition = Gtk.WindowPosition.CenterAlways;

			Gtk.VBox dialogBox = this.VBox;
			dialogBox.Name = "dialog1_VBox";
			dialogBox.BorderWidth = 2;

			this.vbox3 = new Gtk.VBox ();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;
			this.vbox3.BorderWidth = 6;

			this.label8 = new Gtk.Label ();
			this.label8.Name = "label8";
			this.label8.Xalign = 0F;
			this.label8.LabelProp = Catalog.GetString ("Please fill in the following form. ");
			this.vbox3.Add (this.label8);
			Gtk.Box.BoxChild label8Child = (Gtk.Box.BoxChild)this.vbox3 [this.label8];
			label8Child.Position = 0;
			label8Child.Expand = false;
			label8Child.Fill = false;

			this.notebook1 = new Gtk.Notebook ();
			this.notebook1.CanFocus = true;
			this.notebook1.Name = "notebook1";
			// Setting page 0 happens before any page exists; the page order that Commit depends on
			// comes from the Add calls and the Position given to table2 below.
			this.notebook1.CurrentPage = 0;
			this.notebook1.TabPos = Gtk.PositionType.Left;

			// Nine rows by two columns. Column 0 holds right-aligned labels and column 1 holds the
			// inputs. Rows 0 to 8 are: title, first name, last name, institution, department,
			// email, address, phone, license code.
			this.table1 = new Gtk.Table (9, 2, false);
			this.table1.Name = "table1";
			this.table1.RowSpacing = 6;
			this.table1.ColumnSpacing = 6;
			this.table1.BorderWidth = 6;

			this.hbox1 = new Gtk.HBox ();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;
			this.txtTitle = new Gtk.Entry ();
			// Only the title entry is narrowed to a 50-pixel width request; address, phone and
			// license code ask for 200 pixels.
			this.txtTitle.WidthRequest = 50;
			this.txtTitle.CanFocus = true;
			this.txtTitle.Name = "txtTitle";
			this.txtTitle.IsEditable = true;
			// InvisibleChar is used only when an entry hides its text, and no entry in Build turns
			// Visibility off, so all input stays readable.
			this.txtTitle.InvisibleChar = '●';
			this.hbox1.Add (this.txtTitle);
			Gtk.Box.BoxChild txtTitleChild = (Gtk.Box.BoxChild)this.hbox1 [this.txtTitle];
			txtTitleChild.Position = 0;
			// Container.Add on a Table attaches the child at left 0, right 1, top 0, bottom 1. Any
			// attach values left unset stay at those defaults, which is why the title cell sets
			// only the column and remains in row 0.
			this.table1.Add (this.hbox1);
			Gtk.Table.TableChild hbox1Cell = (Gtk.Table.TableChild)this.table1 [this.hbox1];
			hbox1Cell.LeftAttach = 1;
			hbox1Cell.RightAttach = 2;
			// YOptions Fill without Expand keeps each row at its natural height. XOptions stays at
			// its default of expand and fill, so column 1 takes the extra width.
			hbox1Cell.YOptions = Gtk.AttachOptions.Fill;

			this.hbox2 = new Gtk.HBox ();
			this.hbox2.Name = "hbox2";
			this.hbox2.Spacing = 6;
			this.txtAddress = new Gtk.Entry ();
			this.txtAddress.WidthRequest = 200;
			this.txtAddress.CanFocus = true;
			this.txtAddress.Name = "txtAddress";
			this.txtAddress.IsEditable = true;
			this.txtAddress.InvisibleChar = '●';
			this.hbox2.Add (this.txtAddress);
			Gtk.Box.BoxChild txtAddressChild = (Gtk.Box.BoxChild)this.hbox2 [this.txtAddress];
			txtAddressChild.Position = 0;
			this.table1.Add (this.hbox2);
			Gtk.Table.TableChild hbox2Cell = (Gtk.Table.TableChild)this.table1 [this.hbox2];
			hbox2Cell.TopAttach = 6;
			hbox2Cell.BottomAttach = 7;
			hbox2Cell.LeftAttach = 1;
			hbox2Cell.RightAttach = 2;
			hbox2Cell.YOptions = Gtk.AttachOptions.Fill;

			this.hbox3 = new Gtk.HBox ();
			this.hbox3.Name = "hbox3";
			this.hbox3.Spacing = 6;
			this.txtPhoneNumber = new Gtk.Entry ();
			this.txtPhoneNumber.WidthRequest = 200;
			this.txtPhoneNumber.CanFocus = true;
			this.txtPhoneNumber.Name = "txtPhoneNumber";
			this.txtPhoneNumber.IsEditable = true;
			this.txtPhoneNumber.InvisibleChar = '●';
			this.hbox3.Add (this.txtPhoneNumber);
			Gtk.Box.BoxChild txtPhoneNumberChild = (Gtk.Box.BoxChild)this.hbox3 [this.txtPhoneNumber];
			txtPhoneNumberChild.Position = 0;
			this.table1.Add (this.hbox3);
			Gtk.Table.TableChild hbox3Cell = (Gtk.Table.TableChild)this.table1 [this.hbox3];
			hbox3Cell.TopAttach = 7;
			hbox3Cell.BottomAttach = 8;
			hbox3Cell.LeftAttach = 1;
			hbox3Cell.RightAttach = 2;
			hbox3Cell.YOptions = Gtk.AttachOptions.Fill;

			this.hbox4 = new Gtk.HBox ();
			this.hbox4.Name = "hbox4";
			this.hbox4.Spacing = 6;
			this.txtFirstName = new Gtk.Entry ();
			this.txtFirstName.CanFocus = true;
			this.txtFirstName.Name = "txtFirstName";
			this.txtFirstName.IsEditable = true;
			this.txtFirstName.InvisibleChar = '●';
			this.hbox4.Add (this.txtFirstName);
			Gtk.Box.BoxChild txtFirstNameChild = (Gtk.Box.BoxChild)this.hbox4 [this.txtFirstName];
			txtFirstNameChild.Position = 0;
			this.table1.Add (this.hbox4);
			Gtk.Table.TableChild hbox4Cell = (Gtk.Table.TableChild)this.table1 [this.hbox4];
			hbox4Cell.TopAttach = 1;
			hbox4Cell.BottomAttach = 2;
			hbox4Cell.LeftAttach = 1;
			hbox4Cell.RightAttach = 2;
			hbox4Cell.YOptions = Gtk.AttachOptions.Fill;

			this.hbox5 = new Gtk.HBox ();
			this.hbox5.Name = "hbox5";
			this.hbox5.Spacing = 6;
			this.txtLastName = new Gtk.Entry ();
			this.txtLastName.CanFocus = true;
			this.txtLastName.Name = "txtLastName";
			this.txtLastName.IsEditable = true;
			this.txtLastName.InvisibleChar = '●';
			this.hbox5.Add (this.txtLastName);
			Gtk.Box.BoxChild txtLastNameChild = (Gtk.Box.BoxChild)this.hbox5 [this.txtLastName];
			txtLastNameChild.Position = 0;
			this.table1.Add (this.hbox5);
			Gtk.Table.TableChild hbox5Cell = (Gtk.Table.TableChild)this.table1 [this.hbox5];
			hbox5Cell.TopAttach = 2;
			hbox5Cell.BottomAttach = 3;
			hbox5Cell.LeftAttach = 1;
			hbox5Cell.RightAttach = 2;
			hbox5Cell.YOptions = Gtk.AttachOptions.Fill;

			this.hbox6 = new Gtk.HBox ();
			this.hbox6.Name = "hbox6";
			this.hbox6.Spacing = 6;
			this.txtLicenseCode = new Gtk.Entry ();
			this.txtLicenseCode.WidthRequest = 200;
			this.txtLicenseCode.CanFocus = true;
			this.txtLicenseCode.Name = "txtLicenseCode";
			this.txtLicenseCode.IsEditable = true;
			this.txtLicenseCode.InvisibleChar = '●';
			this.hbox6.Add (this.txtLicenseCode);
			Gtk.Box.BoxChild txtLicenseCodeChild = (Gtk.Box.BoxChild)this.hbox6 [this.txtLicenseCode];
			txtLicenseCodeChild.Position = 0;
			this.table1.Add (this.hbox6);
			Gtk.Table.TableChild hbox6Cell = (Gtk.Table.TableChild)this.table1 [this.hbox6];
			hbox6Cell.TopAttach = 8;
			hbox6Cell.BottomAttach = 9;
			hbox6Cell.LeftAttach = 1;
			hbox6Cell.RightAttach = 2;
			hbox6Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label1 = new Gtk.Label ();
			this.label1.Name = "label1";
			this.label1.Xalign = 1F;
			// UseMarkup must be true so the span is parsed as Pango markup and the asterisk shows
			// in red, instead of the tags appearing as literal text.
			this.label1.LabelProp = Catalog.GetString ("First name<span foreground=\"red\">*</span>:");
			this.label1.UseMarkup = true;
			this.table1.Add (this.label1);
			Gtk.Table.TableChild label1Cell = (Gtk.Table.TableChild)this.table1 [this.label1];
			label1Cell.TopAttach = 1;
			label1Cell.BottomAttach = 2;
			// Labels use Fill without Expand on the X axis, so column 0 stays only as wide as its
			// longest label.
			label1Cell.XOptions = Gtk.AttachOptions.Fill;
			label1Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label10 = new Gtk.Label ();
			this.label10.Name = "label10";
			this.label10.Xalign = 1F;
			// This label has no red asterisk because Commit does not require a license code.
			this.label10.LabelProp = Catalog.GetString ("License code:");
			this.table1.Add (this.label10);
			Gtk.Table.TableChild label10Cell = (Gtk.Table.TableChild)this.table1 [this.label10];
			label10Cell.TopAttach = 8;
			label10Cell.BottomAttach = 9;
			label10Cell.XOptions = Gtk.AttachOptions.Fill;
			label10Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label2 = new Gtk.Label ();
			this.label2.Name = "label2";
			this.label2.Xalign = 1F;
			this.label2.LabelProp = Catalog.GetString ("Last name<span foreground=\"red\">*</span>:");
			this.label2.UseMarkup = true;
			this.table1.Add (this.label2);
			Gtk.Table.TableChild label2Cell = (Gtk.Table.TableChild)this.table1 [this.label2];
			label2Cell.TopAttach = 2;
			label2Cell.BottomAttach = 3;
			label2Cell.XOptions = Gtk.AttachOptions.Fill;
			label2Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label3 = new Gtk.Label ();
			this.label3.Name = "label3";
			this.label3.Xalign = 1F;
			this.label3.LabelProp = Catalog.GetString ("Company/institution<span foreground=\"red\">*</span>:");
			this.label3.UseMarkup = true;
			this.table1.Add (this.label3);
			Gtk.Table.TableChild label3Cell = (Gtk.Table.TableChild)this.table1 [this.label3];
			label3Cell.TopAttach = 3;
			label3Cell.BottomAttach = 4;
			label3Cell.XOptions = Gtk.AttachOptions.Fill;
			label3Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label4 = new Gtk.Label ();
			this.label4.Name = "label4";
			this.label4.Xalign = 1F;
			this.label4.LabelProp = Catalog.GetString ("Department<span foreground=\"red\">*</span>:");
			this.label4.UseMarkup = true;
			this.table1.Add (this.label4);
			Gtk.Table.TableChild label4Cell = (Gtk.Table.TableChild)this.table1 [this.label4];
			label4Cell.TopAttach = 4;
			label4Cell.BottomAttach = 5;
			label4Cell.XOptions = Gtk.AttachOptions.Fill;
			label4Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label5 = new Gtk.Label ();
			this.label5.Name = "label5";
			this.label5.Xalign = 1F;
			this.label5.LabelProp = Catalog.GetString ("Email address<span foreground=\"red\">*</span>:");
			this.label5.UseMarkup = true;
			this.table1.Add (this.label5);
			Gtk.Table.TableChild label5Cell = (Gtk.Table.TableChild)this.table1 [this.label5];
			label5Cell.TopAttach = 5;
			label5Cell.BottomAttach = 6;
			label5Cell.XOptions = Gtk.AttachOptions.Fill;
			label5Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label6 = new Gtk.Label ();
			this.label6.Name = "label6";
			this.label6.Xalign = 1F;
			this.label6.LabelProp = Catalog.GetString ("Address<span foreground=\"red\">*</span>:");
			this.label6.UseMarkup = true;
			this.table1.Add (this.label6);
			Gtk.Table.TableChild label6Cell = (Gtk.Table.TableChild)this.table1 [this.label6];
			label6Cell.TopAttach = 6;
			label6Cell.BottomAttach = 7;
			label6Cell.XOptions = Gtk.AttachOptions.Fill;
			label6Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label7 = new Gtk.Label ();
			this.label7.Name = "label7";
			this.label7.Xalign = 1F;
			this.label7.LabelProp = Catalog.GetString ("Phone number<span foreground=\"red\">*</span>:");
			this.label7.UseMarkup = true;
			this.table1.Add (this.label7);
			Gtk.Table.TableChild label7Cell = (Gtk.Table.TableChild)this.table1 [this.label7];
			label7Cell.TopAttach = 7;
			label7Cell.BottomAttach = 8;
			label7Cell.XOptions = Gtk.AttachOptions.Fill;
			label7Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label9 = new Gtk.Label ();
			this.label9.Name = "label9";
			this.label9.Xalign = 1F;
			// label9 sets no attach values, so the defaults place it in row 0, column 0, beside
			// the title entry.
			this.label9.LabelProp = Catalog.GetString ("Title<span foreground=\"red\">*</span> (mr/mrs/dr/...):");
			this.label9.UseMarkup = true;
			this.table1.Add (this.label9);
			Gtk.Table.TableChild label9Cell = (Gtk.Table.TableChild)this.table1 [this.label9];
			label9Cell.XOptions = Gtk.AttachOptions.Fill;
			label9Cell.YOptions = Gtk.AttachOptions.Fill;

			// Department, email and institution entries go straight into table cells, without the
			// HBox wrapper used by the other inputs.
			this.txtDepartment = new Gtk.Entry ();
			this.txtDepartment.CanFocus = true;
			this.txtDepartment.Name = "txtDepartment";
			this.txtDepartment.IsEditable = true;
			this.txtDepartment.InvisibleChar = '●';
			this.table1.Add (this.txtDepartment);
			Gtk.Table.TableChild txtDepartmentCell = (Gtk.Table.TableChild)this.table1 [this.txtDepartment];
			txtDepartmentCell.TopAttach = 4;
			txtDepartmentCell.BottomAttach = 5;
			txtDepartmentCell.LeftAttach = 1;
			txtDepartmentCell.RightAttach = 2;
			txtDepartmentCell.YOptions = Gtk.AttachOptions.Fill;

			this.txtEmail = new Gtk.Entry ();
			this.txtEmail.CanFocus = true;
			this.txtEmail.Name = "txtEmail";
			this.txtEmail.IsEditable = true;
			this.txtEmail.InvisibleChar = '●';
			this.table1.Add (this.txtEmail);
			Gtk.Table.TableChild txtEmailCell = (Gtk.Table.TableChild)this.table1 [this.txtEmail];
			txtEmailCell.TopAttach = 5;
			txtEmailCell.BottomAttach = 6;
			txtEmailCell.LeftAttach = 1;
			txtEmailCell.RightAttach = 2;
			txtEmailCell.YOptions = Gtk.AttachOptions.Fill;

			this.txtInstitution = new Gtk.Entry ();
			this.txtInstitution.CanFocus = true;
			this.txtInstitution.Name = "txtInstitution";
			this.txtInstitution.IsEditable = true;
			this.txtInstitution.InvisibleChar = '●';
			this.table1.Add (this.txtInstitution);
			Gtk.Table.TableChild txtInstitutionCell = (Gtk.Table.TableChild)this.table1 [this.txtInstitution];
			txtInstitutionCell.TopAttach = 3;
			txtInstitutionCell.BottomAttach = 4;
			txtInstitutionCell.LeftAttach = 1;
			txtInstitutionCell.RightAttach = 2;
			txtInstitutionCell.YOptions = Gtk.AttachOptions.Fill;

			// Added first, so table1 becomes notebook page 0, the sign-up branch of Commit.
			this.notebook1.Add (this.table1);

			this.label11 = new Gtk.Label ();
			this.label11.Name = "label11";
			this.label11.LabelProp = Catalog.GetString ("New user sign up");
			// SetTabLabel replaces the notebook's default tab text for this page with label11.
			this.notebook1.SetTabLabel (this.table1, this.label11);
			this.label11.ShowAll ();

			// Two rows by two columns: email in row 0 and license code in row 1, with labels in
			// column 0 and inputs in column 1.
			this.table2 = new Gtk.Table (2, 2, false);
			this.table2.Name = "table2";
			this.table2.RowSpacing = 6;
			this.table2.ColumnSpacing = 6;
			this.table2.BorderWidth = 6;

			this.hbox7 = new Gtk.HBox ();
			this.hbox7.Name = "hbox7";
			this.hbox7.Spacing = 6;
			this.txtLicenseCodeRegistered = new Gtk.Entry ();
			this.txtLicenseCodeRegistered.WidthRequest = 200;
			this.txtLicenseCodeRegistered.CanFocus = true;
			this.txtLicenseCodeRegistered.Name = "txtLicenseCodeRegistered";
			this.txtLicenseCodeRegistered.IsEditable = true;
			this.txtLicenseCodeRegistered.InvisibleChar = '●';
			this.hbox7.Add (this.txtLicenseCodeRegistered);
			Gtk.Box.BoxChild txtLicenseCodeRegisteredChild = (Gtk.Box.BoxChild)this.hbox7 [this.txtLicenseCodeRegistered];
			txtLicenseCodeRegisteredChild.Position = 0;
			this.table2.Add (this.hbox7);
			Gtk.Table.TableChild hbox7Cell = (Gtk.Table.TableChild)this.table2 [this.hbox7];
			hbox7Cell.TopAttach = 1;
			hbox7Cell.BottomAttach = 2;
			hbox7Cell.LeftAttach = 1;
			hbox7Cell.RightAttach = 2;
			hbox7Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label16 = new Gtk.Label ();
			this.label16.Name = "label16";
			this.label16.Xalign = 1F;
			this.label16.LabelProp = Catalog.GetString ("Email address<span foreground=\"red\">*</span>:");
			this.label16.UseMarkup = true;
			this.table2.Add (this.label16);
			Gtk.Table.TableChild label16Cell = (Gtk.Table.TableChild)this.table2 [this.label16];
			label16Cell.XOptions = Gtk.AttachOptions.Fill;
			label16Cell.YOptions = Gtk.AttachOptions.Fill;

			this.label20 = new Gtk.Label ();
			this.label20.Name = "label20";
			this.label20.Xalign = 1F;
			this.label20.LabelProp = Catalog.GetString ("License code:");
			this.table2.Add (this.label20);
			Gtk.Table.TableChild label20Cell = (Gtk.Table.TableChild)this.table2 [this.label20];
			label20Cell.TopAttach = 1;
			label20Cell.BottomAttach = 2;
			label20Cell.XOptions = Gtk.AttachOptions.Fill;
			label20Cell.YOptions = Gtk.AttachOptions.Fill;

			this.txtEmailRegistered = new Gtk.Entry ();
			this.txtEmailRegistered.CanFocus = true;
			this.txtEmailRegistered.Name = "txtEmailRegistered";
			this.txtEmailRegistered.IsEditable = true;
			this.txtEmailRegistered.InvisibleChar = '●';
			// With only left and right set, the email entry sits in row 0, column 1, beside
			// label16.
			this.table2.Add (this.txtEmailRegistered);
			Gtk.Table.TableChild txtEmailRegisteredCell = (Gtk.Table.TableChild)this.table2 [this.txtEmailRegistered];
			txtEmailRegisteredCell.LeftAttach = 1;
			txtEmailRegisteredCell.RightAttach = 2;
			txtEmailRegisteredCell.YOptions = Gtk.AttachOptions.Fill;

			this.notebook1.Add (this.table2);
			Gtk.Notebook.NotebookChild table2Page = (Gtk.Notebook.NotebookChild)this.notebook1 [this.table2];
			// Position 1 makes this page index 1, which Commit treats as the registered-user page.
			table2Page.Position = 1;

			this.label12 = new Gtk.Label ();
			this.label12.Name = "label12";
			this.label12.LabelProp = Catalog.GetString ("Registered user");
			this.notebook1.SetTabLabel (this.table2, this.label12);
			this.label12.ShowAll ();

			this.vbox3.Add (this.notebook1);
			Gtk.Box.BoxChild notebook1Child = (Gtk.Box.BoxChild)this.vbox3 [this.notebook1];
			notebook1Child.Position = 1;
			// With Expand and Fill off, the notebook keeps its natural height inside vbox3, as do
			// both labels around it.
			notebook1Child.Expand = false;
			notebook1Child.Fill = false;

			this.label13 = new Gtk.Label ();
			this.label13.Name = "label13";
			this.label13.Xalign = 0F;
			// The line breaks in the text are written in by hand. UseMarkup is needed for the red
			// asterisk at the start.
			this.label13.LabelProp = Catalog.GetString ("<span foreground=\"red\">*</span>: mandatory field. \n- Fill in the license code when provided. When you installed Redshift on another PC or device, use the license code from that \ndevice (see Redshift Help/About dialog). Otherwise, please leave this box empty.\n- Personal information entered is only used for bug tracking, performance \n  enhancements and support and will never be distributed to other parties.");
			this.label13.UseMarkup = true;
			this.vbox3.Add (this.label13);
			Gtk.Box.BoxChild label13Child = (Gtk.Box.BoxChild)this.vbox3 [this.label13];
			label13Child.Position = 2;
			label13Child.Expand = false;
			label13Child.Fill = false;

			dialogBox.Add (this.vbox3);
			Gtk.Box.BoxChild vbox3Child = (Gtk.Box.BoxChild)dialogBox [this.vbox3];
			vbox3Child.Position = 0;
			vbox3Child.Expand = false;
			vbox3Child.Fill = false;

			Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5;
			// End layout packs the buttons against the right edge of the action area.
			actionArea.LayoutStyle = Gtk.ButtonBoxStyle.End;

			this.buttonCancel = new Gtk.Button ();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			// With UseStock on, "gtk-cancel" is read as a stock id, which supplies the localized
			// caption and icon.
			this.buttonCancel.Label = "gtk-cancel";
			// AddActionWidget ties the button to the Cancel response, so pressing it ends the
			// dialog with ResponseType.Cancel.
			this.AddActionWidget (this.buttonCancel, Gtk.ResponseType.Cancel);
			Gtk.ButtonBox.ButtonBoxChild buttonCancelChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea [this.buttonCancel];
			buttonCancelChild.Expand = false;
			buttonCancelChild.Fill = false;

			this.buttonOk = new Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			// Pressing OK gives ResponseType.Ok; Commit is not called from this class, so
			// validation happens only when code outside it calls Commit.
			this.AddActionWidget (this.buttonOk, Gtk.ResponseType.Ok);
			Gtk.ButtonBox.ButtonBoxChild buttonOkChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea [this.buttonOk];
			// Position 1 places OK after Cancel, so with End layout it is the rightmost button.
			buttonOkChild.Position = 1;
			buttonOkChild.Expand = false;
			buttonOkChild.Fill = false;

			// ShowAll on the dialog's child makes every widget created above visible; without it,
			// only the top-level window would appear.
			if (this.Child != null)
				this.Child.ShowAll ();
			// The default size of 696 by 468 applies when the window is first mapped, so it is set
			// before Show.
			this.DefaultWidth = 696;
			this.DefaultHeight = 468;
			this.Show ();
		}
	}
}
