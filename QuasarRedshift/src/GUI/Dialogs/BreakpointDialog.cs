/*
 * Shows a modal dialog that edits a breakpoint's condition and action script and checks both
 * before the dialog is accepted. The constructor runs Build to create the widgets, loads the
 * breakpoint's values into the controls and attaches an auto-completion provider to the action
 * editor. The provider asks for a program structure, which is rebuilt on each request from the
 * current debug session. Key presses and caret moves in the editor are routed to that provider. OK
 * copies the control values into a new breakpoint through Commit, which compiles the condition and
 * then the action; the dialog returns Ok only when that succeeds, while Cancel closes it at once.
 */
using System;
using System.IO;

using Gtk;

using Quasar.Redshift.GUI.Providers;
using Mono.TextEditor;
using Mono.TextEditor.Highlighting;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.Reflection;
using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI.Dialogs
{
    public class BreakpointDialog : Dialog
    {
        /// <summary>
        /// The breakpoint that fills the controls; the OK path validates a new copy built from its
        /// line and file, so this instance is not written to here.
        /// </summary>
        Breakpoint bp;
        /// <summary>
        /// Created last in the constructor, after the handlers that use it are attached; those
        /// handlers rely on it existing by the time any editor event arrives.
        /// </summary>
        AutoCompletionProvider autoCompletionProvider;
        /// <summary>
        /// Last caret line seen, starting at 0, used to tell a move to another line from a move
        /// within the same line.
        /// </summary>
        int oldLineNumber;

        private VBox vbox2;
        private Frame frame1;
        private Alignment GtkAlignment2;
        private Label lblHitInfo;
        private Label GtkLabel2;
        private Frame frame2;
        private Alignment GtkAlignment3;
        private VBox vbox3;
        private CheckButton chkCondition;
        private ComboBoxEntry cmdCondition;
        private Label GtkLabel3;
        private Frame frame3;
        private Alignment GtkAlignment4;
        private VBox vbox4;
        private CheckButton chkAction;
        private ScrolledWindow scrolledwindow1;
        private Mono.TextEditor.TextEditor actionEditor;
        private Label GtkLabel5;
        private Button buttonCancel;
        private Button buttonOk;

        public BreakpointDialog(Breakpoint bp)
        {
            // Build has to run first: it creates every widget used below and puts the "{0}"/"{1}"
            // template into lblHitInfo that the label formatting further down fills in.
            this.Build();
            this.bp = bp;
            WindowPosition = WindowPosition.Center;
            // Paired with the unsubscription in BreakpointDialog_Destroyed, so the provider's
            // event does not keep pointing at this dialog.
            this.Destroyed += BreakpointDialog_Destroyed;
            // Build gives OK no response id, so this handler alone decides whether the dialog ends
            // with Ok.
            buttonOk.Clicked += buttonOk_Clicked;

            actionEditor.Options = new TextEditorOptions();
            actionEditor.Options.ShowInvalidLines = false;
            actionEditor.Options.ShowLineNumberMargin = false;
            actionEditor.Options.ShowFoldMargin = false;
            actionEditor.Options.ColorScheme = "TangoLight";
            actionEditor.KeyPressEvent += actionEditor_KeyPressEvent;
            actionEditor.Caret.PositionChanged += Caret_PositionChanged;

            Icon = RedshiftCore.Resources.GetIcon("Icon.Breakpoints.png");

            var p = new ResourceXmlProvider(typeof(ResourceManager).Assembly, "Quasar.Redshift.Resources.Syntax.xml");
            SyntaxMode m = SyntaxMode.Read(p.Open());
            SourceCodeEditor.InstallSyntaxMode();
            actionEditor.Document.MimeType = "text/x-quasar";

            lblHitInfo.LabelProp = string.Format(lblHitInfo.LabelProp, System.IO.Path.GetFileNameWithoutExtension(bp.Filename), bp.LineNumber);
            // The controls start as a copy of the breakpoint, so Commit writes back the same
            // values if the user changes nothing.
            chkCondition.Active = bp.ConditionActive;
            chkAction.Active = bp.ActionActive;
            cmdCondition.Entry.Text = bp.ConditionalExpressionString;
            actionEditor.Text = bp.ActionString;

            this.autoCompletionProvider = new AutoCompletionProvider(actionEditor, null);
            this.autoCompletionProvider.GetProgramStructure += autoCompletionProvider_GetProgramStructure;

        }

        /// <summary>
        /// Detaches the structure handler so the provider holds no reference to this dialog once it
        /// is destroyed.
        /// </summary>
        void BreakpointDialog_Destroyed(object sender, EventArgs e)
        {
            this.autoCompletionProvider.GetProgramStructure -= autoCompletionProvider_GetProgramStructure;
        }

        [GLib.ConnectBefore]
        private void Caret_PositionChanged(object sender, DocumentLocationEventArgs e)
        {
            // Hide tooltip when line number changed
            if (this.oldLineNumber != this.actionEditor.Caret.Line)
            {
                this.oldLineNumber = this.actionEditor.Caret.Line;
                this.autoCompletionProvider.HideTooltipWindow();
            }
            else if (this.autoCompletionProvider.IsTooltipActive()) // Update tooltip
            {
                this.autoCompletionProvider.ShowTooltipInfo();
            }
        }

        /// <summary>
        /// ConnectBefore makes this run before the editor's own key handling, so the provider sees
        /// each key first.
        /// </summary>
        [GLib.ConnectBefore]
        void actionEditor_KeyPressEvent(object o, KeyPressEventArgs args)
        {
            // Any chord that includes Ctrl lands here: plus zooms in, minus zooms out, and every
            // other Ctrl chord still goes to the provider.
            if ((args.Event.State & Gdk.ModifierType.ControlMask) > 0)
            {
                switch (args.Event.Key)
                {
                    case Gdk.Key.plus:
                        actionEditor.Options.ZoomIn();
                        break;
                    case Gdk.Key.minus:
                        actionEditor.Options.ZoomOut();
                        break;
                    default:
                        this.autoCompletionProvider.ProcessKey(args);
                        break;
                }
            }
            else if (args.Event.Key != Gdk.Key.Left && args.Event.Key != Gdk.Key.Right
                     && args.Event.Key != Gdk.Key.Down && args.Event.Key != Gdk.Key.Up
                     && args.Event.Key != Gdk.Key.Page_Up && args.Event.Key != Gdk.Key.Page_Down
                     && args.Event.Key != Gdk.Key.Home && args.Event.Key != Gdk.Key.End
                     && !Convert.ToBoolean(args.RetVal))
            {
                // Navigation keys, and events whose RetVal is already true, are left to the editor
                // alone; Convert.ToBoolean on a null RetVal gives false, so an unset RetVal counts
                // as unhandled.
                this.autoCompletionProvider.ProcessKey(args);
            }
        }

        /// <summary>
        /// Builds a new, empty structure on every request, without built-in functions. The
        /// session's built-ins and an import of the runtime assembly are added only while a debug
        /// session exists, so outside debugging completion has neither source to draw on.
        /// </summary>
        private void autoCompletionProvider_GetProgramStructure(out ProgramStructure source)
        {
            CompiledProgram cp = new CompiledProgram();
            source = new ProgramStructure(cp, ProgramStructure.CreateFlags.DoNotImportBuiltinFunctions);
            IDebugger debugger = RedshiftCore.Debugger.GetCurrentSession();
            if (debugger != null)
            {
                BuiltinFunctions builtinFunctions = new BuiltinFunctions(source, RedshiftCore.Debugger.GetCurrentSession().RuntimeReductionEngine);
                source.Children.Add(builtinFunctions);
                ModuleImport quasarCoreModuleImport = new ModuleImport(source, typeof(RuntimeSystem).Assembly.Location, true);
                quasarCoreModuleImport.IsFirstAppearance = true;
                source.Children.Add(quasarCoreModuleImport);
            }
        }

        /// <summary>
        /// Validation runs against a new breakpoint with the same line and file, so the dialog's
        /// breakpoint stays as it was; when Commit fails, Respond is not called and the dialog
        /// stays open for correction.
        /// </summary>
        private void buttonOk_Clicked(object sender, EventArgs e)
        {
            if (this.Commit(new Breakpoint(bp.Line, bp.Filename)))
                this.Respond(ResponseType.Ok);
        }

        /// <summary>
        /// The four control values are copied into the target before anything is compiled, so the
        /// target keeps them even when false is returned. Compiling happens only when the
        /// breakpoint is Active and the matching flag is set, otherwise the result is true. The
        /// condition is checked before the action: if both fail, only the condition error is shown
        /// and focus moves to the condition box.
        /// </summary>
        public bool Commit(Breakpoint bp)
        {
            bp.ConditionActive = chkCondition.Active;
            bp.ActionActive = chkAction.Active;
            bp.ConditionalExpressionString = cmdCondition.Entry.Text;
            bp.ActionString = actionEditor.Text;

            string errorMsg;
            if (bp.Active && bp.ConditionActive && !bp.TryCompileConditionExpression(out errorMsg))
            {
                RedshiftCore.System.ShowErrorMsg("Parsing error for breakpoint condition: ", errorMsg, this);
                cmdCondition.Entry.GrabFocus();
                return false;
            }
            if (bp.Active && bp.ActionActive && !bp.TryCompileAction(out errorMsg))
            {
                RedshiftCore.System.ShowErrorMsg("Compiler error for breakpoint action: ", errorMsg, this);
                actionEditor.GrabFocus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the widget tree: three titled frames stacked in vbox2 (General with the hit
        /// label, Condition with a check box and entry, Action with a check box and the scrolled
        /// editor) above the button row. It is virtual and called from the constructor, so an
        /// override runs before the rest of the constructor.
        /// </summary>
        protected virtual void Build()
        {
            Stetic.Gui.Initialize(this);
            this.Name = "Quasar.Redshift.GUI.Dialogs.BreakpointDialog";
            this.Title = Mono.Unix.Catalog.GetString("Breakpoint settings");
            this.TypeHint = Gdk.WindowTypeHint.Dialog;
            this.WindowPosition = WindowPosition.Center;
            this.Modal = true;
            this.BorderWidth = 4;

            VBox dialogVBox = this.VBox;
            dialogVBox.Name = "dialog1_VBox";
            dialogVBox.BorderWidth = 2;

            this.vbox2 = new VBox();
            this.vbox2.Name = "vbox2";
            this.vbox2.Spacing = 6;

            this.frame1 = new Frame();
            this.frame1.Name = "frame1";
            this.frame1.ShadowType = ShadowType.None;
            this.GtkAlignment2 = new Alignment(0f, 0f, 1f, 1f);
            this.GtkAlignment2.Name = "GtkAlignment2";
            this.GtkAlignment2.LeftPadding = 12;
            this.lblHitInfo = new Label();
            this.lblHitInfo.Name = "lblHitInfo";
            this.lblHitInfo.Xalign = 0f;
            // The placeholders stay unfilled here; the constructor replaces {0} with the file name
            // and {1} with the line number.
            this.lblHitInfo.LabelProp = Mono.Unix.Catalog.GetString("Hit at <i>{0}.q</i>, line {1}");
            this.lblHitInfo.UseMarkup = true;
            this.GtkAlignment2.Add(this.lblHitInfo);
            this.frame1.Add(this.GtkAlignment2);
            this.GtkLabel2 = new Label();
            this.GtkLabel2.Name = "GtkLabel2";
            this.GtkLabel2.LabelProp = Mono.Unix.Catalog.GetString("<b>General</b>");
            this.GtkLabel2.UseMarkup = true;
            this.frame1.LabelWidget = this.GtkLabel2;
            this.vbox2.Add(this.frame1);
            Box.BoxChild frame1Child = (Box.BoxChild)this.vbox2[this.frame1];
            frame1Child.Position = 0;
            frame1Child.Expand = false;
            frame1Child.Fill = false;

            this.frame2 = new Frame();
            this.frame2.Name = "frame2";
            this.frame2.ShadowType = ShadowType.None;
            this.GtkAlignment3 = new Alignment(0f, 0f, 1f, 1f);
            this.GtkAlignment3.Name = "GtkAlignment3";
            this.GtkAlignment3.LeftPadding = 12;
            this.vbox3 = new VBox();
            this.vbox3.Name = "vbox3";
            this.vbox3.Spacing = 6;
            this.chkCondition = new CheckButton();
            this.chkCondition.CanFocus = true;
            this.chkCondition.Name = "chkCondition";
            this.chkCondition.Label = Mono.Unix.Catalog.GetString("The breakpoint only hits when the following condition evaluates to true:");
            this.chkCondition.DrawIndicator = true;
            this.chkCondition.UseUnderline = true;
            this.vbox3.Add(this.chkCondition);
            Box.BoxChild chkConditionChild = (Box.BoxChild)this.vbox3[this.chkCondition];
            chkConditionChild.Position = 0;
            chkConditionChild.Expand = false;
            chkConditionChild.Fill = false;
            this.cmdCondition = ComboBoxEntry.NewText();
            this.cmdCondition.Name = "cmdCondition";
            this.vbox3.Add(this.cmdCondition);
            Box.BoxChild cmdConditionChild = (Box.BoxChild)this.vbox3[this.cmdCondition];
            cmdConditionChild.Position = 1;
            cmdConditionChild.Expand = false;
            cmdConditionChild.Fill = false;
            this.GtkAlignment3.Add(this.vbox3);
            this.frame2.Add(this.GtkAlignment3);
            this.GtkLabel3 = new Label();
            this.GtkLabel3.Name = "GtkLabel3";
            this.GtkLabel3.LabelProp = Mono.Unix.Catalog.GetString("<b>Condition</b>");
            this.GtkLabel3.UseMarkup = true;
            this.frame2.LabelWidget = this.GtkLabel3;
            this.vbox2.Add(this.frame2);
            Box.BoxChild frame2Child = (Box.BoxChild)this.vbox2[this.frame2];
            frame2Child.Position = 1;
            frame2Child.Expand = false;
            frame2Child.Fill = false;

            this.frame3 = new Frame();
            this.frame3.Name = "frame3";
            this.frame3.ShadowType = ShadowType.None;
            this.GtkAlignment4 = new Alignment(0f, 0f, 1f, 1f);
            this.GtkAlignment4.Name = "GtkAlignment4";
            this.GtkAlignment4.LeftPadding = 12;
            this.vbox4 = new VBox();
            this.vbox4.Name = "vbox4";
            this.vbox4.Spacing = 6;
            this.chkAction = new CheckButton();
            this.chkAction.CanFocus = true;
            this.chkAction.Name = "chkAction";
            this.chkAction.Label = Mono.Unix.Catalog.GetString("Perform the following actions:");
            this.chkAction.DrawIndicator = true;
            this.chkAction.UseUnderline = true;
            this.vbox4.Add(this.chkAction);
            Box.BoxChild chkActionChild = (Box.BoxChild)this.vbox4[this.chkAction];
            chkActionChild.Position = 0;
            chkActionChild.Expand = false;
            chkActionChild.Fill = false;
            this.scrolledwindow1 = new ScrolledWindow();
            this.scrolledwindow1.CanFocus = true;
            this.scrolledwindow1.Name = "scrolledwindow1";
            this.scrolledwindow1.ShadowType = ShadowType.In;
            Viewport viewport = new Viewport();
            viewport.ShadowType = ShadowType.None;
            this.actionEditor = new Mono.TextEditor.TextEditor();
            this.actionEditor.Events = Gdk.EventMask.ButtonPressMask;
            this.actionEditor.Name = "actionEditor";
            this.actionEditor.TabsToSpaces = false;
            this.actionEditor.SelectionAnchor = 0;
            this.actionEditor.HighlightSearchPattern = false;
            this.actionEditor.IsCaseSensitive = false;
            this.actionEditor.IsWholeWordOnly = false;
            viewport.Add(this.actionEditor);
            this.scrolledwindow1.Add(viewport);
            this.vbox4.Add(this.scrolledwindow1);
            Box.BoxChild scrolledwindow1Child = (Box.BoxChild)this.vbox4[this.scrolledwindow1];
            scrolledwindow1Child.Position = 1;
            this.GtkAlignment4.Add(this.vbox4);
            this.frame3.Add(this.GtkAlignment4);
            this.GtkLabel5 = new Label();
            this.GtkLabel5.Name = "GtkLabel5";
            this.GtkLabel5.LabelProp = Mono.Unix.Catalog.GetString("<b>Action</b>");
            this.GtkLabel5.UseMarkup = true;
            this.frame3.LabelWidget = this.GtkLabel5;
            this.vbox2.Add(this.frame3);
            // Unlike the first two frames, this one keeps the default Expand and Fill, so any
            // extra dialog height goes to the action editor.
            Box.BoxChild frame3Child = (Box.BoxChild)this.vbox2[this.frame3];
            frame3Child.Position = 2;

            dialogVBox.Add(this.vbox2);
            Box.BoxChild vbox2Child = (Box.BoxChild)dialogVBox[this.vbox2];
            vbox2Child.Position = 0;

            HButtonBox actionArea = this.ActionArea;
            actionArea.Name = "dialog1_ActionArea";
            actionArea.Spacing = 10;
            actionArea.BorderWidth = 5;
            actionArea.LayoutStyle = ButtonBoxStyle.End;

            this.buttonCancel = new Button();
            this.buttonCancel.CanDefault = true;
            this.buttonCancel.CanFocus = true;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseStock = true;
            this.buttonCancel.UseUnderline = true;
            this.buttonCancel.Label = "gtk-cancel";
            // Cancel is registered with a response id, so clicking it ends the dialog with Cancel
            // and runs no validation.
            this.AddActionWidget(this.buttonCancel, ResponseType.Cancel);
            ButtonBox.ButtonBoxChild buttonCancelChild = (ButtonBox.ButtonBoxChild)actionArea[this.buttonCancel];
            buttonCancelChild.Expand = false;
            buttonCancelChild.Fill = false;

            this.buttonOk = new Button();
            this.buttonOk.CanDefault = true;
            this.buttonOk.CanFocus = true;
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.UseStock = true;
            this.buttonOk.UseUnderline = true;
            this.buttonOk.Label = "gtk-ok";
            // OK is added as a plain child with no response id; its response comes only from
            // buttonOk_Clicked once Commit succeeds.
            actionArea.Add(this.buttonOk);
            ButtonBox.ButtonBoxChild buttonOkChild = (ButtonBox.ButtonBoxChild)actionArea[this.buttonOk];
            buttonOkChild.Position = 1;
            buttonOkChild.Expand = false;
            buttonOkChild.Fill = false;

            if (this.Child != null)
            {
                this.Child.ShowAll();
            }
            this.DefaultWidth = 548;
            this.DefaultHeight = 384;
            // The dialog is shown here, before the constructor has loaded the breakpoint's values
            // into the controls.
            this.Show();
        }
    }
}
