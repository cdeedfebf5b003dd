/*
 * Puts a LoopOptimizerWidget in a docking frame item and adds a menu toggle that stays in step
 * with the item's visibility. Initialize creates the widget and item, so it must run before
 * Present, Open or Widget are used. When the code listing view asks to be shown, the pad becomes
 * visible without taking focus.
 */
using System;

using Gtk;
using Gdk;
using Mono.Unix;
using MonoDevelop.Components.Docking;

using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.Widgets;

namespace Quasar.Redshift.GUI.Pads
{
    public class LoopOptimizerPad : IDockPad
    {
        LoopOptimizerWidget widget;        
        DockItem doc_item;

        public LoopOptimizerPad()
        {
        }

        public void Initialize(DockFrame workspace, Gtk.Menu padMenu, string location)
        {
            widget = new LoopOptimizerWidget();
            doc_item = workspace.AddItem("Optimizer");
            doc_item.Label = Catalog.GetString("Code workbench");
            doc_item.DefaultLocation = location;
            doc_item.Widget.WidthRequest = 640;            
            doc_item.Behavior = DockItemBehavior.NeverHorizontal;
            doc_item.Content = widget;
            doc_item.Visible = true;
            doc_item.Icon = RedshiftCore.Resources.GetIcon("Icon.LoopOptimizer.png");

            widget.CodeListingView.OnPresent += new EventHandler(CodeListingView_OnPresent);
            widget.Show();

            ToggleAction show_doc = padMenu.AppendToggleAction("Optimizer", Catalog.GetString("Code workbench"), null, "Icon.LoopOptimizer.png", Gdk.Key.F6, Gdk.ModifierType.None);
            // Turning the toggle off only hides the item; turning it on also brings the item
            // forward with focus.
            show_doc.Activated += (a, b) =>
            {
                doc_item.Visible = show_doc.Active;
                if (doc_item.Visible)
                    doc_item.Present(true);
            };

            // Keeps the menu check in step when the docking frame itself opens or closes the pad.
            doc_item.VisibleChanged += (a, b) => show_doc.Active = doc_item.Visible;

            RedshiftCore.InitializeLoopOptimizerPad(this);
        }

        void CodeListingView_OnPresent(object sender, EventArgs e)
        {
            Present(false);
        }

        /// <summary>
        /// With focus false, the item is only made visible and is not brought forward.
        /// </summary>
        public void Present(bool focus)
        {
            doc_item.Visible = true;
            if (focus)
            {
                doc_item.SetFocus();
                doc_item.Present(true);
            }
        }

        /// <summary>
        /// Loads the file into the widget without showing the pad.
        /// </summary>
        public void Open(string filename, LineNumberRange lineNumber)
        {
            widget.LoadFileAtLineNumber(filename, lineNumber);
        }

        public LoopOptimizerWidget Widget { get { return widget; } }
    }    
}
