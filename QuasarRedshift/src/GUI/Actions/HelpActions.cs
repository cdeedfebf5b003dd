/*
 * Builds the help menu and wires its entries to handlers that open PDF manuals, the link
 * constants, the tutorial screen or context-sensitive documentation. CreateMainMenu must run
 * first: it registers custom icons, creates every action and appends their menu items, and until
 * then each action property is null, so an earlier RegisterHandlers call would throw a
 * NullReferenceException. RegisterHandlers subscribes every action except About and
 * CheckAppUpdates, which get no handler from this class. Each handler takes its target from
 * BuildConstants and passes it to RedshiftCore services.
 */
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.Properties;
using System;
using Gdk;
using Mono.Unix;
using Gtk;

namespace Quasar.Redshift.GUI.Actions
{
    public class HelpActions
    {
        public HelpActions()
        {}

        /// <summary>
        /// Each action stays null until CreateMainMenu assigns it; the private setters mean only
        /// this class replaces them.
        /// </summary>
        public Gtk.Action ReferenceManual{get; private set;}
        public Gtk.Action DocumentationBrowser {get; private set;}
        public Gtk.Action KnowledgeBase{get; private set;}
        public Gtk.Action OptimizationGuide{get; private set;}
        public Gtk.Action ExternalInterfaceReference{get; private set;}
        public Gtk.Action GraphicsLibrary{get; private set;}
        public Gtk.Action CUDASupportGuide{get; private set;}
        public Gtk.Action AlgoDiffManual{get; private set;}
        public Gtk.Action RemotingManual{get; private set;}
        public Gtk.Action PyQuasarReference{get; private set;}
        public Gtk.Action WhatsNew{get; private set;}
        public Gtk.Action ViewTutorials{get; private set;}
        public Gtk.Action Website{get; private set;}
        public Gtk.Action Bugs{get; private set;}
        public Gtk.Action LikeOnFacebook{get; private set;}
        public Gtk.Action About{get; private set;}
        public Gtk.Action CheckAppUpdates{get; private set;}

        public void CreateMainMenu(Menu menu)
        {
            // Registers image resources under their file names as stock ids; AddDefault makes the
            // factory visible to every widget, which lets the actions below name these ids and
            // have them found when their menu items are created.
            IconFactory iconFactory=new IconFactory();

            iconFactory.Add("Icon.Help.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Help.png")));
            iconFactory.Add("Icon.Facebook.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Facebook.png")));
            iconFactory.Add("Icon.Googlep.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Googlep.png")));
            iconFactory.Add("Menu.Help.Bug.png", new IconSet(RedshiftCore.Resources.GetIcon("Menu.Help.Bug.png")));
            iconFactory.Add("Menu.Help.Website.png", new IconSet(RedshiftCore.Resources.GetIcon("Menu.Help.Website.png")));
            iconFactory.Add("Menu.Help.Translate.png", new IconSet(RedshiftCore.Resources.GetIcon("Menu.Help.Translate.png")));
            iconFactory.AddDefault();
            
            // Gtk.Action takes an internal name, a translated label, a tooltip (none here) and a
            // stock id; a null stock id gives an item without an icon.
            ReferenceManual=new Gtk.Action("Reference manual", Catalog.GetString("Reference manual..."),
                                                        null, Stock.Help);
            
            DocumentationBrowser=new Gtk.Action("Documentation browser", Catalog.GetString("Documentation browser..."), 
                                                     null, "Icon.Help.png");
            
            // From here on most entries pass a null stock id; only ReferenceManual,
            // DocumentationBrowser, Website, Bugs, LikeOnFacebook and About name one.
            KnowledgeBase=new Gtk.Action("Knowledge base", Catalog.GetString("Knowledge base..."), null, null);
            
            OptimizationGuide=new Gtk.Action("Optimization guide", Catalog.GetString("Optimization guide..."),
                                                        null, null);
            
            ExternalInterfaceReference=new Gtk.Action("External interface reference", Catalog.GetString("External interface reference..."),
                                                        null, null);
            
            GraphicsLibrary=new Gtk.Action("Graphics library", Catalog.GetString("Graphics library..."), null, null);

            CUDASupportGuide=new Gtk.Action("CUDA support guide", Catalog.GetString("CUDA support guide..."), null, null);

            AlgoDiffManual=new Gtk.Action("Algorithmic differentiation manual", Catalog.GetString("Algorithmic differentiation manual..."), null, null);

            RemotingManual=new Gtk.Action("Remoting manual", Catalog.GetString("Remoting manual..."), null, null);

            PyQuasarReference=new Gtk.Action("PyQuasar reference manual", Catalog.GetString("PyQuasar reference manual..."),
                                             null, null);
            
            WhatsNew=new Gtk.Action("Whatsnew", Catalog.GetString("Release notes..."), null, null);

            ViewTutorials=new Gtk.Action("View tutorials", Catalog.GetString("View tutorials..."), null, null);
            
            Website=new Gtk.Action("Website", Catalog.GetString("Quasar Website"), null, "Menu.Help.Website.png");
            
            Bugs=new Gtk.Action("Bugs", Catalog.GetString("File a Bug"), null, "Menu.Help.Bug.png");
            
            LikeOnFacebook=new Gtk.Action("LikeFB", Catalog.GetString("Like Quasar on Facebook"), null, "Icon.Facebook.png");

            About=new Gtk.Action("About", Catalog.GetString("About"), null, Stock.About);
            
            CheckAppUpdates=new Gtk.Action("CheckUpdates", Catalog.GetString("Check for updates..."),null,null);

            // Ctrl+F1 opens the reference manual and plain F1 the documentation browser; the
            // remaining items get no shortcut.
            menu.Append(GtkExtensions.CreateAcceleratedMenuItem(ReferenceManual, Gdk.Key.F1, Gdk.ModifierType.ControlMask));
            menu.Append(GtkExtensions.CreateAcceleratedMenuItem(DocumentationBrowser, Gdk.Key.F1, Gdk.ModifierType.None));
            menu.Append(ViewTutorials.CreateMenuItem());
            
            // Separators split the menu into four groups: primary help and tutorials, release
            // notes with the manuals, web links, and updates with About.
            GtkExtensions.AppendSeparator(menu);
            
            menu.Append(WhatsNew.CreateMenuItem()); 
            menu.Append(KnowledgeBase.CreateMenuItem());            
            menu.Append(OptimizationGuide.CreateMenuItem());          
            menu.Append(ExternalInterfaceReference.CreateMenuItem());
            menu.Append(CUDASupportGuide.CreateMenuItem());
            menu.Append(RemotingManual.CreateMenuItem());
            menu.Append(GraphicsLibrary.CreateMenuItem());              
            menu.Append(AlgoDiffManual.CreateMenuItem());
            menu.Append(PyQuasarReference.CreateMenuItem());       
            
            GtkExtensions.AppendSeparator(menu);
            
            menu.Append(Website.CreateMenuItem());
            menu.Append(Bugs.CreateMenuItem());         
            menu.Append(LikeOnFacebook.CreateMenuItem());
            
            GtkExtensions.AppendSeparator(menu);
            
            menu.Append(CheckAppUpdates.CreateMenuItem());          
            menu.Append(About.CreateMenuItem());
        }

        /// <summary>
        /// Subscribing twice adds every handler twice, so one click would run it twice; call this
        /// once, after CreateMainMenu.
        /// </summary>
        public void RegisterHandlers()
        {
            ReferenceManual.Activated+=ReferenceManual_Activated;
            DocumentationBrowser.Activated+=DocumentationBrowser_Activated;
            ViewTutorials.Activated+=ViewTutorials_Activated;
            KnowledgeBase.Activated+=KnowledgeBase_Activated;
            OptimizationGuide.Activated+=OptimizationGuide_Activated;
            ExternalInterfaceReference.Activated+=ExternalInterfaceReference_Activated;
            CUDASupportGuide.Activated+=CUDASupportGuide_Activated;
            GraphicsLibrary.Activated+=GraphicsLibrary_Activated;
            AlgoDiffManual.Activated+=AlgoDiffManual_Activated;
            RemotingManual.Activated+=RemotingManual_Activated;
            PyQuasarReference.Activated+=PyQuasarReference_Activated;
            WhatsNew.Activated+=WhatsNew_Activated;
            Website.Activated+=Website_Activated;
            Bugs.Activated+=Bugs_Activated;
            LikeOnFacebook.Activated+=LikeOnFacebook_Activated;
        }

        /// <summary>
        /// ShowTutorials prepares the tutorial view and the main window is assigned to Parent
        /// before the modal Run; Destroy sits in finally so the screen is released even if setup or
        /// Run throws.
        /// </summary>
        void ViewTutorials_Activated(object sender, EventArgs e)
        {
            WelcomeScreen welcome=new WelcomeScreen();
            
            try
            {
                welcome.ShowTutorials();
                welcome.Parent=RedshiftCore.MainWindow.Window;
                welcome.Run();
            }
            finally
            {
                welcome.Destroy();
            }
        }

        /// <summary>
        /// Like the other manual handlers below, passes a BuildConstants path together with a
        /// human-readable document name to OpenPdf.
        /// </summary>
        void WhatsNew_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.OpenPdf(BuildConstants.WhatsNew, "Release notes");
        }

        void PyQuasarReference_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.OpenPdf(BuildConstants.PyQuasarReferenceGuide, "PyQuasar reference guide");
        }

        void ExternalInterfaceReference_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.OpenPdf(BuildConstants.ExternalInterfaceReference, "external interface reference");
        }

        void OptimizationGuide_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.OpenPdf(BuildConstants.OptimizationGuide, "optimization guide");
        }

        void KnowledgeBase_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.OpenPdf(BuildConstants.KnowledgeBase, "knowledge base");
        }

        void CUDASupportGuide_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.OpenPdf(BuildConstants.CUDASupportGuide, "CUDA support guide");
        }

        void GraphicsLibrary_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.OpenPdf(BuildConstants.Quasar_Graphics, "graphics library");
        }

        void AlgoDiffManual_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.OpenPdf(BuildConstants.AlgoDiffManual, "algorithmic differentiation manual");
        }

        void RemotingManual_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.OpenPdf(BuildConstants.RemotingManual, "remoting manual");
        }

        /// <summary>
        /// Hands ExecProcess the link constant together with the action's translated label, so the
        /// text shown in the menu is the text passed along.
        /// </summary>
        void LikeOnFacebook_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.ExecProcess(BuildConstants.FacebookLink, LikeOnFacebook.Label);
        }

        /// <summary>
        /// Picks help in three steps: the LoopOptimizerPad code listing when it has keyboard focus;
        /// otherwise a SourceCodeEditor from the workspace, if found and its
        /// ShowContextSpecificHelp(false) reports success; otherwise the full documentation window
        /// through Present(true).
        /// </summary>
        void DocumentationBrowser_Activated(object sender, EventArgs e)
        {
            if(RedshiftCore.LoopOptimizerPad.Widget.CodeListingView.HasFocus)
            {
                RedshiftCore.LoopOptimizerPad.Widget.CodeListingView.ShowContextSpecificHelp();
            }
            else
            {
                SourceCodeEditor sce;
                
                // The || short-circuits, so ShowContextSpecificHelp is called only when GetEditor
                // returned true and sce was never dereferenced after a failed lookup.
                if(!RedshiftCore.Workspace.GetEditor<SourceCodeEditor>(out sce) || !sce.ShowContextSpecificHelp(false))
                {
                    RedshiftCore.Documentation.Present(true);
                }
            }
        }

        void ReferenceManual_Activated(object sender, EventArgs e)
        {
            // Reached through Ctrl+F1 as well as from the menu item.
            RedshiftCore.System.OpenPdf(BuildConstants.QuickReferenceManual, "quick reference manual");
        }

        /// <summary>
        /// Like Website_Activated, gives ExecProcess a link constant plus the item's translated
        /// label.
        /// </summary>
        void Bugs_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.ExecProcess(BuildConstants.BugTrackerLink, Bugs.Label);
        }

        void Website_Activated(object sender, EventArgs e)
        {
            RedshiftCore.System.ExecProcess(BuildConstants.WebsiteLink, Website.Label);
        }
    }
}
