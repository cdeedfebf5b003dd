/*
 * Static helpers that build and wire GTK# menu items, toolbar and dock buttons from actions,
 * reorder and query NodeView and tree models, draw simple Cairo paths, and validate port entries.
 * Most methods are extension methods on the widget or model they change. Several builders swap a
 * menu item's child for an HBox of label and icon. Icon names starting with "gtk-" use GTK stock
 * images, others go through the project's resource lookup. The tree-model visitors, the CSV export
 * and the tooltip handler all read the row object from column 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using MonoDevelop.Components.Docking;
using Gtk;
using Gdk;
using Cairo;

using Mono.Unix;
using Mono.TextEditor;

using Quasar.Redshift.Core;


using Action = Gtk.Action;
using Image = Gtk.Image;
using Window = Gtk.Window;

namespace Quasar.Redshift.GUI
{
    public static class GtkExtensions
    {
        #region Mouse Buttons

        /// <summary>
        /// GDK numbers mouse buttons from 1, so these values can be compared directly with a button
        /// event's Button field.
        /// </summary>
        public const int MouseLeftButton = 1;
        public const int MouseMiddleButton = 2;
        public const int MouseRightButton = 3;

        #endregion

        #region MenuItem

        /// <summary>
        /// ConnectProxy ties the button to the action, so activating the button fires the action.
        /// The label is emptied so only the icon shows, and the action's label moves into the
        /// tooltip.
        /// </summary>
        public static DockToolButton CreateDockToolBarItem( this Action action )
        {
            DockToolButton toolbtn = new DockToolButton ( action.StockId );
            action.ConnectProxy ( toolbtn );
            toolbtn.Show();

            toolbtn.TooltipText = action.Label;
            toolbtn.Label = String.Empty;
            toolbtn.Image.Show();

            return toolbtn;
        }

        /// <summary>
        /// Same as the plain Action overload, but for toggle actions, and without the explicit Show
        /// of the button image.
        /// </summary>
        public static DockToolToggleButton CreateDockToolBarItem( this ToggleAction action )
        {
            DockToolToggleButton toolbtn = new DockToolToggleButton (action.StockId);
            action.ConnectProxy ( toolbtn );
            toolbtn.Show();

            toolbtn.TooltipText = action.Label;
            toolbtn.Label = String.Empty;

            return toolbtn;
        }

        /// <summary>
        /// The icon is requested at 16 pixels. Only the label expands in the box. The returned
        /// button is not shown, so the caller must call Show or ShowAll.
        /// </summary>
        public static Button CreateButton ( string label, string iconName )
        {
            HBox box = new HBox();
            box.PackStart ( new Image(ResourceManager.GetIcon( iconName, 16)), false, false, 2 );
            box.PackStart ( Label.New(label), false, true, 2);

            Button button = new Button();
            button.Add(( box ));

            return button;
        }

        /// <summary>
        /// The widget is shown before it is wrapped. Inserting at NItems puts the item after the
        /// last existing tool item.
        /// </summary>
        public static void AddWidgetItem( this Toolbar tb, Widget w )
        {
            w.Show();
            ToolItem item = new ToolItem();
            item.Add(w);
            item.Show();
            tb.Insert( item, tb.NItems );
        }

        /// <summary>
        /// Pass visible = false to add an item that stays hidden until the caller shows it.
        /// </summary>
        public static void AppendItem ( this Toolbar tb, ToolItem item, bool visible = true )
        {
            if (visible)
                item.Show();

            tb.Insert( item, tb.NItems );
        }

        public static void InsertItem ( this Toolbar tb, ToolItem item, int pos )
        {
            item.Show();
            tb.Insert( item, pos );
        }


        public static void AppendSeparator ( this Menu menu )
        {
            var item = new SeparatorMenuItem();
            item.Show();
            menu.Append( item );
        }

        public static void InsertSeparator ( this Menu menu, int position )
        {
            var item = new SeparatorMenuItem();
            item.Show();
            menu.Insert( item, position );
        }

        public static MenuItem AppendItem ( this Menu menu, MenuItem item )
        {
            menu.Append ( item );
            return item;
        }

        /// <summary>
        /// Radio items appended one after another share one group: the first item in an empty menu
        /// starts a group, and each later item joins the group of the menu's last child.
        /// </summary>
        public static RadioMenuItem AppendRadioMenuItem ( this Menu menu, string text )
        {
            RadioMenuItem item;
            if(menu.Children.Length == 0)
                item = new RadioMenuItem ( text );
            else
            {
                RadioMenuItem group = menu.Children[menu.Children.Length - 1] as RadioMenuItem;
                item = new RadioMenuItem ( group, text );
            }
            menu.Append( item );
            return item;
        }

        /// <summary>
        /// True when this action is the group's active member, that is, when the group's current
        /// value equals this action's own value.
        /// </summary>
        public static bool IsSelected ( this RadioAction action )
        {
            return action.Value == action.CurrentValue;
        }

        /// <summary>
        /// Setting the group's current value to this action's value makes it the active radio
        /// action.
        /// </summary>
        public static void Select ( this RadioAction action )
        {
            action.CurrentValue = action.Value;
        }

        /// <summary>
        /// The action is returned so the caller can handle its Activated signal. It is not added to
        /// any ActionGroup here.
        /// </summary>
        public static Action AppendAction ( this Menu menu, string actionName, string actionLabel, string actionTooltip, string actionIcon )
        {
            Action item = new Action ( actionName, actionLabel, actionTooltip, actionIcon );
            menu.AppendItem( (MenuItem) item.CreateMenuItem() );

            return item;
        }

        public static ToggleAction AppendToggleAction ( this Menu menu, string actionName, string actionLabel, string actionTooltip, string actionIcon )
        {
            ToggleAction item = new ToggleAction(actionName, actionLabel, actionTooltip, actionIcon);
            menu.AppendItem( (MenuItem) item.CreateMenuItem() );

            return item;
        }

        /// <summary>
        /// Builds a toggle item with a keyboard accelerator. When an icon is given, the item's
        /// child is replaced with an HBox holding the label and the image. With iconPosition Right
        /// the label comes first; any other position puts the icon first and the label after it
        /// with 4 pixels of padding.
        /// </summary>
        public static ToggleAction AppendToggleAction ( this Menu menu, string actionName, string actionLabel, string actionTooltip, string actionIcon, Gdk.Key key, ModifierType modifierType, PositionType iconPosition = PositionType.Left )
        {
            ToggleAction action = new ToggleAction ( actionName, actionLabel, actionTooltip, actionIcon );

            MenuItem item = action.CreateAcceleratedMenuItem( key, modifierType );

            if (actionIcon != null)
            {
                HBox hbox = new HBox();
                var label = Label.New(action.Label);
                label.Xalign = 0;

                if (iconPosition == PositionType.Right)
                    hbox.PackStart(label, true, true, 0);

                if (actionIcon.StartsWith("gtk-"))
                    hbox.PackStart(new Image(action.StockId, IconSize.SmallToolbar), false, false, 2);
                else
                    hbox.PackStart(new Image(RedshiftCore.Resources.GetIcon(action.StockId)), false, false, 2);

                if (iconPosition != PositionType.Right)
                    hbox.PackStart(label, true, true, 4);

                // Clear destroys the AccelLabel that CreateAcceleratedMenuItem configured. The
                // accelerator was added to the item itself and stays registered.
                item.Clear();
                item.Add(hbox);
                hbox.ShowAll();
            }

            menu.AppendItem( item );

            return action;
        }

        /// <summary>
        /// Same label-and-icon layout as the accelerated overload, but with no accelerator, and it
        /// defaults to an icon on the right. When StockId is null only the label is packed.
        /// </summary>
        public static MenuItem CreateMenuItemWithIcon ( this ToggleAction action, PositionType iconPosition = PositionType.Right )
        {
            MenuItem item = ( MenuItem ) action.CreateMenuItem();
            HBox hbox = new HBox();
            var label = Label.New(action.Label);
            label.Xalign = 0;

            if(iconPosition == PositionType.Right )
                hbox.PackStart (label, true, true, 0 );

            if (action.StockId != null)
            {
                if (action.StockId.StartsWith("gtk-"))
                    hbox.PackStart( new Image(action.StockId, IconSize.SmallToolbar), false, false, 2 );
                else
                    hbox.PackStart( new Image(RedshiftCore.Resources.GetIcon(action.StockId)), false, false, 2 );
            }

            if (iconPosition != PositionType.Right)
                hbox.PackStart (label, true, true, 4 );

            item.Clear();
            item.Add(hbox);
            hbox.ShowAll();

            return item;
        }


        public static ToggleAction InsertToggleAction ( this Menu menu, string actionName, string actionLabel, string actionTooltip, string actionIcon, int position )
        {
            ToggleAction item = new ToggleAction(actionName, actionLabel, actionTooltip, actionIcon);
            menu.Insert( item.CreateMenuItem(), position );

            return item;
        }

        /// <summary>
        /// Keeps a menu ordered by ordinal text comparison. The item goes before the first child
        /// whose label sorts after its own. Example: children "Alpha" and "Delta" plus a new
        /// "Beta": "Alpha" compares below, "Delta" above, so Beta is inserted at index 1. Because
        /// the comparison is ordinal, "Zeta" sorts before "alpha".
        /// </summary>
        public static MenuItem AppendMenuItemSorted( this Menu menu, MenuItem item )
        {
            var text = item.GetText();

            for(int i = 0; i < menu.Children.Length; i++)
            {
                var sibling = menu.Children[i] as MenuItem;
                if (String.CompareOrdinal(sibling.GetText(), text) > 0)
                {
                    menu.Insert( item, i );
                    return item;
                }
            }

            menu.AppendItem( item );
            return item;
        }

        #endregion

        #region NodeView

        /// <summary>
        /// Moves the selected node one place up by removing it and adding it back at index - 1. It
        /// is selected again because removal drops the selection. Nothing moves for the first node
        /// or when no node is selected, but focus always returns to the view.
        /// </summary>
        public static void MoveSelectedNodeOneUp ( this NodeView nodeView )
        {
            var node = nodeView.NodeSelection.SelectedNode;
            if (node != null )
            {
                int index = nodeView.NodeStore.IndexOf(node);
                if (index > 0)
                {
                    nodeView.NodeStore.RemoveNode( node );
                    nodeView.NodeStore.AddNode( node, index - 1 );
                    nodeView.NodeSelection.SelectNode( node );
                }
            }

            nodeView.GrabFocus();
        }

        /// <summary>
        /// Example with A, B, C and A selected: index 0; after removal the store is B, C; adding at
        /// index 1 gives B, A, C. Nothing happens for the last node.
        /// </summary>
        public static void MoveSelectedNodeOneDown ( this NodeView nodeView )
        {
            var node = nodeView.NodeSelection.SelectedNode;
            if (node != null )
            {
                int index = nodeView.NodeStore.IndexOf(node);
                if (index < nodeView.NodeStore.GetCount() - 1)
                {
                    nodeView.NodeStore.RemoveNode( node );
                    nodeView.NodeStore.AddNode( node, index + 1 );
                    nodeView.NodeSelection.SelectNode( node );
                }
            }

            nodeView.GrabFocus();
        }

        /// <summary>
        /// After removal the selection goes to the model's first row, not to a neighbour of the
        /// removed node. Nothing is selected when the store is now empty.
        /// </summary>
        public static void RemoveSelectedNode ( this NodeView nodeView )
        {
            var node = nodeView.NodeSelection.SelectedNode;
            if (node != null)
            {
                nodeView.NodeStore.RemoveNode( node );

                TreeIter iter;
                if (nodeView.Model.GetIterFirst( out iter))
                {
                    TreePath path = nodeView.Model.GetPath( iter );
                    nodeView.NodeSelection.SelectNode( nodeView.NodeStore.GetNode( path ) );
                    path.Dispose();
                }
            }

            nodeView.GrabFocus();
        }

        /// <summary>
        /// Returns the text of the first Label among the item's direct children, and AccelLabel
        /// counts as a Label. Items whose label sits inside an HBox, as built by the icon helpers,
        /// give String.Empty.
        /// </summary>
        public static string GetText ( this MenuItem item )
        {
            foreach (Widget child in item.AllChildren)
            {
                if (child is Label)
                    return ( child as Label ).Text;
            }

            return String.Empty;
        }

        /// <summary>
        /// Sets Pango markup on the first direct Label child only. Items without such a child are
        /// left unchanged.
        /// </summary>
        public static void SetMarkup( this MenuItem item, string markup )
        {
            foreach (Widget child in item.AllChildren)
            {
                if (child is Label)
                {
                    ( child as Label ).Markup = markup;
                    break;
                }
            }
        }

        /// <summary>
        /// Underscores mark mnemonics in GTK labels, so they are stripped before the label is used
        /// as a tooltip.
        /// </summary>
        public static ToolItem CreateToolBarItem( this Action action )
        {
            ToolItem item = (ToolItem) action.CreateToolItem();
            item.TooltipText = action.Label.Replace( "_", String.Empty );
            return item;
        }

        /// <summary>
        /// Pointing the AccelLabel's AccelWidget at the item makes the label display the
        /// accelerator added below. The key is bound to the item's "activate" signal in the shared
        /// RedshiftCore.Actions.AccelGroup, so it only fires in windows that group is attached to.
        /// </summary>
        public static ImageMenuItem CreateAcceleratedMenuItem( this Action action, Gdk.Key key, ModifierType mods )
        {
            ImageMenuItem item = (ImageMenuItem) action.CreateMenuItem();
            (item.Child as AccelLabel).AccelWidget = item;
            item.AddAccelerator( "activate", RedshiftCore.Actions.AccelGroup, new AccelKey(key, mods, AccelFlags.Visible) );
            return item;
        }

        /// <summary>
        /// Toggle-action counterpart of the method above; the cast assumes CreateMenuItem returns a
        /// CheckMenuItem.
        /// </summary>
        public static CheckMenuItem CreateAcceleratedMenuItem( this ToggleAction action, Gdk.Key key, ModifierType mods )
        {
            CheckMenuItem item = (CheckMenuItem) action.CreateMenuItem();
            (item.Child as AccelLabel).AccelWidget = item;
            item.AddAccelerator( "activate", RedshiftCore.Actions.AccelGroup, new AccelKey(key, mods, AccelFlags.Visible) );

            return item;
        }

        /// <summary>
        /// The label always comes first and the icon follows it. Unlike the toggle variants, the
        /// icon is always looked up through RedshiftCore.Resources, with no "gtk-" stock branch.
        /// </summary>
        public static MenuItem CreateRadioMenuItemWithIcon( this RadioAction action )
        {
            MenuItem item = (MenuItem) action.CreateMenuItem();
            HBox hbox = new HBox();
            var label = Label.New(action.Label);
            label.Xalign = 0;

            hbox.PackStart (label, true, true, 0 );

            if (action.StockId != null)
                hbox.PackStart( new Image(RedshiftCore.Resources.GetIcon(action.StockId)), false, false, 2 );

            item.Clear();
            item.Add(hbox);
            hbox.ShowAll();

            return item;
        }

        /// <summary>
        /// Attaches an empty Menu, which the caller fills through the returned item's Submenu
        /// property.
        /// </summary>
        public static MenuItem CreateSubMenuItem ( this Action action )
        {
            MenuItem item = (MenuItem) action.CreateMenuItem();
            Menu menu = new Menu();
            item.Submenu = menu;

            return item;
        }

        /// <summary>
        /// Linear search that matches by reference, not by Equals. Returns -1 when the node is
        /// absent. Each call enumerates the store.
        /// </summary>
        public static int IndexOf(this NodeStore nodeStore, ITreeNode node)
        {
            int count = 0;
            foreach (object obj in nodeStore)
            {
                if (object.ReferenceEquals( obj, node ) )
                    return count;

                count++;
            }

            return -1;
        }

        /// <summary>
        /// Returns null for any index outside the store, including negative ones.
        /// </summary>
        public static ITreeNode ElementAt ( this NodeStore nodeStore, int index )
        {
            int count = 0;
            foreach (object obj in nodeStore)
            {
                if (index == count)
                    return (ITreeNode) obj;

                count++;
            }

            return null;
        }

        /// <summary>
        /// Converts the iter to a path for TreeView.ExpandRow. With openAll set, all descendants
        /// are expanded too.
        /// </summary>
        public static void ExpandRow( this TreeView treeView, TreeModel treeModel, TreeIter treeIter, bool openAll )
        {
            var treePath = treeModel.GetPath( treeIter );
            treeView.ExpandRow( treePath, openAll );
        }

        public static void ExpandRow( this TreeView treeView, TreeIter treeIter, bool openAll )
        {
            treeView.ExpandRow( treeView.Model, treeIter, openAll );
        }

        public static void SelectRow( this TreeView treeView, TreeIter treeIter )
        {
            treeView.Selection.SelectIter( treeIter );
        }

        /// <summary>
        /// The iter must come from treeStore, and treeStore must be the model the view displays,
        /// because the expansion below resolves paths through treeView.Model.
        /// </summary>
        public static void EnsureVisible ( this TreeView treeView, TreeModel treeStore, TreeIter treeIter )
        {
            // Determine whether we need to expand rows upwards to bring this row into visibility.
            TreeIter parentIter = treeIter;

            // The list fills from the nearest parent outward. For a row at path 2:0:3 it holds
            // 2:0, then 2.
            var ancestors = new List<TreeIter>();
            while ( treeStore.IterParent ( out parentIter, parentIter ) )
                ancestors.Add ( parentIter );

            // Expand from the outermost ancestor inward so each parent is open before its child.
            for ( int i = ancestors.Count - 1; i >= 0; i-- )
                treeView.ExpandRow ( ancestors[i], false );

            // Scrolls to the row in the first column. useAlign false scrolls only as far as needed
            // to bring the row into view.
            treeView.ScrollToCell( treeStore.GetPath( treeIter ), treeView.Columns[0], false, 0.0f, 0.0f );
        }

        public static void EnsureVisible ( this TreeView treeView, TreeIter treeIter )
        {
            treeView.EnsureVisible( treeView.Model, treeIter );
        }

        /// <summary>
        /// Only scrolls. Unlike the TreeView overload, it expands no ancestors.
        /// </summary>
        public static void EnsureVisible ( this NodeView nodeView, TreeIter treeIter )
        {
            nodeView.ScrollToCell ( nodeView.Model.GetPath( treeIter ), nodeView.Columns [ 0 ], false, 0.0f, 0.0f );
        }

        /// <summary>
        /// Counts by enumerating the store, so each call walks it. The move-down helper depends on
        /// this count.
        /// </summary>
        public static int GetCount ( this NodeStore nodeStore )
        {
            return nodeStore.Cast<object>().Count();
        }

        #endregion

        #region Cairo

        /// <summary>
        /// Only builds a closed path. The caller must Stroke or Fill it. MoveTo does not clear an
        /// existing path, so previous segments are kept.
        /// </summary>
        public static void DrawRectangle ( this Context g, double x, double y, double width, double height )
        {
            double x1 = x + width;
            double y1 = y + height;

            g.MoveTo( new PointD (x, y) );
            g.LineTo( new PointD (x1, y) );
            g.LineTo( new PointD (x1, y1) );
            g.LineTo( new PointD (x, y1) );
            g.LineTo( new PointD (x, y) );
            g.ClosePath();
        }

        /// <summary>
        /// The half-pixel shift centres the shape on pixels so one-pixel strokes render sharply.
        /// NewPath drops any earlier path.
        /// </summary>
        public static void DrawCircle ( this Context cr, double x, double y, double radius )
        {
            x += 0.5;
            y += 0.5;
            cr.NewPath();
            cr.Arc (x, y, radius, 0, 2 * Math.PI);
            cr.ClosePath();
        }

        /// <summary>
        /// Example x = 0, y = 0, size = 10: after the shift and shrink, x = y = 0.5 and size = 8,
        /// giving corners (4.5, 0.5), (8.5, 4.5), (4.5, 8.5) and (0.5, 4.5).
        /// </summary>
        public static void DrawDiamond ( this Context cr, double x, double y, double size )
        {
            x += 0.5;
            y += 0.5;
            size -= 2;
            cr.NewPath();
            cr.MoveTo ( x + size / 2, y );
            cr.LineTo ( x + size, y + size / 2 );
            cr.LineTo ( x + size / 2, y + size );
            cr.LineTo ( x, y + size / 2 );
            cr.LineTo ( x + size / 2, y );
            cr.ClosePath();
        }

        /// <summary>
        /// Builds a right-pointing arrow whose head takes half the width and whose shaft is 40% of
        /// the height. Example x = y = 0, size = 14: the origin becomes 2.5, size 10, branch height
        /// 3. The head runs (7.5, 2.5), (12.5, 7.5), (7.5, 12.5), and the shaft spans y 5.5 to 9.5
        /// from x 2.5 to 7.5.
        /// </summary>
        public static void  DrawArrow ( this Context cr, double x, double y, double size )
        {
            y += 2.5;
            x += 2.5;
            size -= 4;

            const double tipSizePercentage = 0.5;
            const double middlePercentage = 0.4;
            double arrowBranchHeight = ((size - (size * middlePercentage)) / 2);

            cr.NewPath();
            cr.MoveTo   ( x + (size * tipSizePercentage), y );
            cr.LineTo   ( x + size, y + size / 2 );
            cr.LineTo   ( x + (size * tipSizePercentage), y + size );
            cr.RelLineTo( 0, -arrowBranchHeight );
            cr.RelLineTo( -size * tipSizePercentage, 0 );
            cr.RelLineTo( 0, -size * middlePercentage );
            cr.RelLineTo( size * tipSizePercentage, 0 );
            cr.RelLineTo( 0, -arrowBranchHeight );
            cr.ClosePath();
        }
        #endregion

        #region ListStore

        /// <summary>
        /// IterNChildren with no argument counts the top-level rows.
        /// </summary>
        public static int GetCount ( this ListStore model )
        {
            return model.IterNChildren();
        }

        /// <summary>
        /// Column 0 is cast to T, so rows holding another type throw InvalidCastException.
        /// Remove(ref iter) already moves iter to the following row and returns false after the
        /// last one, so IterNext is only called when nothing was removed and no row is skipped.
        /// </summary>
        public static void RemoveIf<T> ( this ListStore model, Predicate<T> condition )
        {
            TreeIter iter;
            if (!model.GetIterFirst( out iter ))
                return;

            bool valid;
            do
            {
                T val = (T) model.GetValue( iter, 0 );
                if (condition( val ))
                    valid = model.Remove( ref iter );
                else
                    valid = model.IterNext( ref iter );
            }
            while (valid);
        }

        /// <summary>
        /// Returns the zero-based position of the first top-level row whose column-0 value matches,
        /// or -1 when there is none or the store is empty.
        /// </summary>
        public static int IndexOf<T> ( this ListStore model, Predicate<T> condition )
        {
            TreeIter iter;

            if (!model.GetIterFirst( out iter ))
                return -1;

            int i = 0;

            do
            {
                T val = (T) model.GetValue ( iter, 0 );
                if (condition( val ))
                    return i;

                i++;
            }
            while (i > 0 && model.IterNext( ref iter ));

            return -1;
        }

        #endregion

        #region TreeModel

        /// <summary>
        /// DepthFirst visits a row's children before the row itself, and BreadthFirst visits them
        /// after it. With neither flag set, only one level is walked. Reversed walks siblings from
        /// last to first. Setting both DepthFirst and BreadthFirst visits each child subtree twice.
        /// </summary>
        [Flags]
        public enum VisitorStrategy
        {
            DepthFirst = 1,
            BreadthFirst = 1 << 1,
            OneLevel = 1 << 2,
            Reversed = 1 << 3
        }

        /// <summary>
        /// Visits all children of the given iter. Hands back results to the visitor
        /// delegate. The visitor delegate has to return <code>true</code> to stop the
        /// iteration process. This method returns <code>true</code> if the iteration
        /// was cancelled by the visitor callback. Otherwise <code>false</code> is returned.
        /// </summary>
        public static bool VisitChildren<T> ( this TreeModel model, TreeIter parent, VisitorStrategy stragegy, TreeVisitorDelegate<T> visitor )
        {
            // Returns false immediately for a row without children, so the visitor is never called
            // for it.
            TreeIter iter;

            if (!model.IterChildren( out iter, parent ))
                return false;

            bool reverse = stragegy.HasFlag(VisitorStrategy.Reversed);
            if (reverse)
            {
                // For reverse order, the first child's path has its last index replaced by the
                // child count minus one. A parent at path 3 with 4 children goes from 3:0 to 3:3.
                TreePath path = model.GetPath( iter );
                int[] indices = (int[]) path.Indices.Clone();
                indices[indices.Length - 1] = model.IterNChildren( parent ) - 1;
                if (!model.GetIter( out iter, new TreePath(indices) ))
                    return false;
            }

            do
            {
                T val = (T) model.GetValue( iter, 0 );

                // A true result from a nested call means the visitor asked to stop, and it is
                // passed straight up so the whole walk ends.
                if (stragegy.HasFlag( VisitorStrategy.DepthFirst ) && model.VisitChildren( iter, stragegy, visitor ))
                    return true;

                if (visitor( iter, val ))
                    return true;

                if (stragegy.HasFlag( VisitorStrategy.BreadthFirst )  && model.VisitChildren( iter, stragegy, visitor ))
                    return true;
            }
            while (( !reverse && model.IterNext( ref iter )) || ( reverse && model.IterPrevious( ref iter )));

            return false;
        }


        /// <summary>
        /// Visits all rows in given model. Hands back results to the visitor
        /// delegate. The visitor delegate has to return <code>true</code> to stop the
        /// iteration process. This method returns <code>true</code> if the iteration
        /// was cancelled by the visitor callback. Otherwise <code>false</code> is returned.
        /// </summary>
        public static bool Visit<T> ( this TreeModel model, VisitorStrategy stragegy, TreeVisitorDelegate<T> visitor )
        {
            // Works like VisitChildren but starts from the top-level rows, beginning with the last
            // one when Reversed is set.
            TreeIter iter;
            bool reverse = stragegy.HasFlag(VisitorStrategy.Reversed);

            if ( (!reverse && model.GetIterFirst(out iter))  || (reverse && model.GetIterLast(out iter)) )
            {
                do
                {
                    T val = (T) model.GetValue( iter, 0 );

                    if (stragegy.HasFlag( VisitorStrategy.DepthFirst ) && model.VisitChildren( iter, stragegy, visitor ))
                        return true;

                    if (visitor( iter, val ))
                        return true;

                    if (stragegy.HasFlag( VisitorStrategy.BreadthFirst )  && model.VisitChildren( iter, stragegy, visitor ))
                        return true;
                }
                while ((!reverse && model.IterNext( ref iter )) || (reverse && model.IterPrevious( ref iter )));
            }

            return false;
        }

        /// <summary>
        /// Return true to stop the walk. The iter belongs to the visited model and the object is
        /// that row's column-0 value.
        /// </summary>
        public delegate bool TreeVisitorDelegate<T> ( TreeIter iter, T obj );
        /// <summary>
        /// Visits, in the given order, every row of the store whose value in column 0 is a T,
        /// handing the store and the row to the visitor. The walk always covers the whole store.
        /// </summary>
        public static void Visit<T> ( this TreeStore store, VisitorStrategy stragegy, TreeStoreVisitorDelegate visitor )
        {
            ((TreeModel)store).Visit<object>( stragegy, (iter, obj) => {
                if (obj is T)
                    visitor( store, iter );
                return false;
            });
        }

        /// <summary>
        /// Called with the store and a row whose column-0 value is of the requested type. It has no
        /// way to stop the walk.
        /// </summary>
        public delegate void TreeStoreVisitorDelegate ( TreeStore store, TreeIter iter );

        #endregion

        #region Widget

        /// <summary>
        /// Creates a ContextMenuHelper for the widget and handler. The instance is not stored here,
        /// and the method returns nothing that could detach the handler.
        /// </summary>
        public static void AddContextMenu ( this Widget widget, EventHandler<ContextMenuEventArgs> handler )
        {
            new ContextMenuHelper ( widget, handler );
        }

        #endregion

        #region Container

        /// <summary>
        /// Each child is removed and then destroyed, so widgets cleared this way cannot be reused.
        /// </summary>
        public static void Clear ( this Container container )
        {
            foreach (Widget child in container.Children)
            {
                container.Remove ( child );
                child.Destroy ();
            }
        }

        #endregion

        #region TreeView

        /// <summary>
        /// A sort model that wraps a view's current model and sorts it when a column header is
        /// clicked. Each column gets a sort function keyed by its position at construction time.
        /// Rows of a plain model are read from column 0. For a NodeView, paths from the model given
        /// to the sort function are looked up in its NodeStore.
        /// </summary>
        class TreeViewSorter<T> : TreeModelSort where T : TreeNode
        {
            private readonly TreeView tv;
            private readonly NodeStore ns;

            public TreeViewSorter ( TreeView tv, TreeViewComparer<T> comparer ) : base ( tv.Model )
            {
                this.tv = tv;
                ns = tv as NodeView != null ? ( tv as NodeView ).NodeStore : null;

                foreach ( var c in tv.Columns )
                {
                    // The position is stored in the column's Data so the click handler can find
                    // this sort id even after the user reorders the columns.
                    int index = Array.IndexOf ( tv.Columns.ToArray (), c );

                    c.Clickable = true;
                    c.Reorderable = true;
                    c.Clicked += col_Clicked;

                    c.Data["index"] = index;

                    if ( ns == null )
                    {
                        SetSortFunc ( index, delegate ( TreeModel model, TreeIter a, TreeIter b )
                        {
                            T x = ( T ) model.GetValue ( a, 0 );
                            T y = ( T ) model.GetValue ( b, 0 );

                            return comparer ( x, y, index );
                        } );
                    }
                    else
                    {
                        SetSortFunc ( index, delegate ( TreeModel model, TreeIter a, TreeIter b )
                        {
                            TreePath pathA = model.GetPath ( a );
                            TreePath pathB = model.GetPath ( b );

                            T x = ( T ) ns.GetNode( pathA );
                            T y = ( T ) ns.GetNode( pathB );

                            return comparer ( x, y, index );
                        } );
                    }
                }
            }


            /// <summary>
            /// ConnectBefore runs this before the column's default click handling. Clicking the
            /// column that already shows the indicator flips its order. Clicking another column
            /// keeps that column's last SortOrder and clears the indicator everywhere else.
            /// SetSortColumnId then sorts by the stored index.
            /// </summary>
            [GLib.ConnectBefore]
            void col_Clicked(object sender, EventArgs e)
            {
                TreeViewColumn col = (TreeViewColumn) sender;
                int index = 0;

                foreach ( var c in tv.Columns )
                {
                    if (c == col)
                    {
                        if ( c.SortIndicator )
                            c.SortOrder = c.SortOrder == SortType.Ascending ? SortType.Descending : SortType.Ascending;

                        c.SortIndicator = true;
                        SetSortColumnId( ( int ) c.Data["index"], c.SortOrder );
                        ChangeSortColumn();
                    }
                    else
                        c.SortIndicator  = false;

                    index++;
                }
            }
        }

        /// <summary>
        /// Compares two row objects for the column at the given construction-time position,
        /// returning a negative, zero or positive value.
        /// </summary>
        public delegate int TreeViewComparer<T> ( T a, T b, int column );

        #endregion

        #region TreeView/TreeModel

        /// <summary>
        /// Creates a fixed-width, user-resizable column with no cell renderer attached. The caller
        /// must add one.
        /// </summary>
        public static TreeViewColumn NewColumn ( string title, int defaultWidth )
        {
            TreeViewColumn column = new TreeViewColumn
            {
                Title = title,
                Resizable = true,
                Sizing = TreeViewColumnSizing.Fixed,
                FixedWidth = defaultWidth
            };

            return column;
        }

        /// <summary>
        /// The iter must belong to tv.Model, which is the sort model after MakeAutoSortable. A
        /// value of another type throws InvalidCastException.
        /// </summary>
        public static T GetValueForIter<T> ( this TreeView tv, TreeIter iter, int column = 0 )
        {
            return ( T ) tv.Model.GetValue ( iter, column );
        }

        /// <summary>
        /// Uses single-selection GetSelected and returns default(T) when no row is selected. Use
        /// GetSelectedNodes for views that allow several selected rows.
        /// </summary>
        public static T GetSelectedValue<T> ( this TreeView tv, int column = 0 )
        {
            TreeIter iter;
            if ( tv.Selection.GetSelected ( out iter ) )
                return GetValueForIter<T> ( tv, iter, column );

            return default ( T );
        }

        public static T GetSelectedValue<T> ( this ComboBox cb, int column = 0 )
        {
            TreeIter iter;
            if ( cb.GetActiveIter ( out iter ) )
                return ( T ) cb.Model.GetValue( iter, column );

            return default ( T );
        }

        /// <summary>
        /// Collects column values for all selected rows, in the order SelectedForeach reports them.
        /// The list is empty when nothing is selected.
        /// </summary>
        public static IList<T> GetSelectedNodes<T> ( this TreeView tv, int column = 0 ) where T : class
        {
            var vals = new List<T>();
            tv.Selection.SelectedForeach ( delegate ( TreeModel model, TreePath path, TreeIter iter )
            {
                vals.Add ( tv.GetValueForIter<T>( iter, column ) );
            } );

            return vals;
        }

        /// <summary>
        /// Looks only at top-level rows. An empty model produces path -1, which GetIter rejects, so
        /// the method returns false.
        /// </summary>
        public static bool GetIterLast ( this TreeModel model, out TreeIter iter )
        {
            TreePath path = new TreePath ( new int[]{ model.IterNChildren() - 1 } );

            return model.GetIter( out iter, path );
        }

        /// <summary>
        /// Works at any depth. Path.Prev fails on a first sibling, and then iter is left unchanged
        /// and false is returned.
        /// </summary>
        public static bool IterPrevious ( this TreeModel model, ref TreeIter iter )
        {
            TreePath path = model.GetPath ( iter );
            if (!path.Prev())
                return false;

            return model.GetIter( out iter, path );
        }

        public delegate bool CharacterMatchDelegate ( char ch );

        /// <summary>
        /// Searches the whole tree depth-first for a column-0 value that is the same object as
        /// node, and stops at the first hit. When there is no hit, it returns false and iter is a
        /// default TreeIter.
        /// </summary>
        public static bool IterForNode ( this TreeModel model, out TreeIter iter, object node )
        {
            TreeIter resultIter = new TreeIter();
            bool result = false;

            model.Visit<object>( VisitorStrategy.DepthFirst, delegate ( TreeIter v, object obj )
            {
                if (object.ReferenceEquals( obj, node ) )
                {
                    resultIter = v;
                    result = true;
                    return true;
                }
                return false;
            } );

            iter = resultIter;

            return result;
        }

        /// <summary>
        /// The sorter wraps whatever model and columns the view has at this moment, so call it
        /// after both are set up. Columns added later get no sort function, and iters taken from
        /// tv.Model afterwards belong to the sort model.
        /// </summary>
        public static void MakeAutoSortable<T>(this TreeView tv, TreeViewComparer<T> comparer) where T : TreeNode
        {
            tv.Model = new TreeViewSorter<T>(tv, comparer);
        }

        /// <summary>
        /// The handler expects every row's column-0 value to implement IColumnText.
        /// </summary>
        public static void SetupAutoTooltips(this TreeView tv)
        {
            tv.QueryTooltip += Tv_QueryTooltip;
            tv.HasTooltip = true;
        }

        /// <summary>
        /// Measures the cell of the first visible row in the first column. Returns 0 when no rows
        /// are visible.
        /// </summary>
        public static int GetHeaderHeight(this TreeView tv)
        {
            TreePath start, end;
            if (tv.GetVisibleRange(out start, out end))
                return tv.GetCellArea(start, tv.Columns[0]).Height;

            return 0;
        }

        /// <summary>
        /// Writes one line of column titles, then one line per top-level row built from
        /// IColumnText.GetColumnText for each column index. Values are joined by commas exactly as
        /// returned, and an existing file is overwritten.
        /// </summary>
        public static void ExportCSV ( this TreeView tv, string fileName )
        {
            using (StreamWriter w = new StreamWriter( fileName ))
            {
                w.WriteLine( String.Join( ",", tv.Columns.Select(column => column.Title)) );

                TreeIter iter;
                if (tv.Model.GetIterFirst( out iter ))
                {
                    do
                    {
                        var ct = (IColumnText) tv.Model.GetValue ( iter, 0 );
                        w.WriteLine( String.Join( ",", Enumerable.Range( 0, tv.Columns.Length ).Select(r => ct.GetColumnText(r)) ));
                    }
                    while (tv.Model.IterNext( ref iter ));
                }
            }
        }

        /// <summary>
        /// The pointer Y is shifted by the height from GetHeaderHeight before the row lookup. The
        /// column's index in tv.Columns selects the text, which is set as Pango markup. RetVal true
        /// tells GTK to show the tooltip.
        /// </summary>
        [GLib.ConnectBefore]
        static void Tv_QueryTooltip(object o, QueryTooltipArgs args)
        {
            var tv = ( TreeView ) o;
            TreePath path;
            TreeViewColumn column;
            TreeIter iter;

            if (tv.GetPathAtPos( args.X, args.Y - tv.GetHeaderHeight(), out path, out column ) &&
                tv.Model.GetIter( out iter, path ))
            {
                int index = Array.IndexOf(tv.Columns, column);
                if (index >= 0)
                {
                    var ct = (IColumnText) tv.Model.GetValue( iter, 0 );
                    args.Tooltip.Markup = ct.GetColumnText(index);
                    args.RetVal = true;
                }
            }
        }

        #endregion

        #region Widgets

        /// <summary>
        /// Forwards to ChildrenOfType in Quasar.Runtime.GUI.GtkExtensions.
        /// </summary>
        public static IEnumerable<T> ChildrenOfType<T>(this Widget parent) where T : Widget
        {
            return Quasar.Runtime.GUI.GtkExtensions.ChildrenOfType<T>(parent);
        }

        #endregion

        #region TextEditor

        /// <summary>
        /// Expands the caret position into the surrounding run of characters accepted by match,
        /// within the caret's line. Example, line "foo.bar baz" with the caret before "r" (column
        /// 7) and IsLetter: the start moves back to 4, stopping at '.', and the end moves forward
        /// to 7. That gives prefix "foo.", selection "bar" and postfix " baz", with insertOffset
        /// reduced by 2. With IsLetterOrDot the selection becomes "foo.bar".
        /// </summary>
        public static void DetectWord ( this TextEditor textEditor, ref int insertOffset, out string prefix, out string selection, out string postfix, CharacterMatchDelegate match )
        {
            DocumentLocation location = textEditor.OffsetToLocation(insertOffset);
            string lineText = textEditor.GetLineText(location.Line);
            // DocumentLocation columns are 1-based, so subtracting one gives an index into
            // lineText.
            int startOffset = location.Column - 1;
            int endOffset = startOffset;

            while (startOffset > 0 && match (lineText.Substring( startOffset - 1, 1)[0] ))
            {
                startOffset--;
                insertOffset--;
            }

            while (endOffset < lineText.Length && match (lineText.Substring( endOffset, 1)[0] ))
                endOffset++;

            prefix = lineText.Substring( 0, startOffset );
            selection = lineText.Substring( startOffset, endOffset - startOffset );
            postfix = lineText.Substring( endOffset );
        }

        /// <summary>
        /// Word characters here are letters, digits and underscore.
        /// </summary>
        public static bool IsLetter ( char p )
        {
            return char.IsLetterOrDigit( p ) || p == '_';
        }

        public static bool IsLetterOrDot ( char p )
        {
            return IsLetter ( p ) || p == '.';
        }

        #endregion

        #region Entry

        /// <summary>
        /// Re-entry guard shared by every entry using the port handler. DeleteText and InsertText
        /// inside the handler raise TextInserted again, and the guard makes that nested call return
        /// at once.
        /// </summary>
        private static bool isEditing;

        /// <summary>
        /// Filters typed or pasted text down to digits and checks the range when focus leaves. The
        /// two handlers must be attached together.
        /// </summary>
        public static void AddPortValidationHandler ( this Entry portEntry )
        {
            portEntry.TextInserted += PortEntry_TextInserted;
            portEntry.FocusOutEvent += PortEntry_FocusOutEvent;
        }

        private static void PortEntry_FocusOutEvent ( object o, FocusOutEventArgs args )
        {
            Entry portEntry = (Entry) o;
            int port;

            // Accepted range is 1024 to 49151 inclusive: "80" and empty text are rejected, "8080"
            // is accepted. Focus is pulled back to the entry after the error.
            if (!int.TryParse( portEntry.Text, out port ) || port < 1024 || port > 49151)
            {
                RedshiftCore.System.ShowErrorMsg( Catalog.GetString( "Invalid port number" ), Catalog.GetString( "Only valid port numbers in the range 1024 - 49151 are accepted!" ), portEntry.GetParentWindow() );
                portEntry.GrabFocus();
            }
        }

        /// <summary>
        /// Treats args.Position as the end of the text just inserted. It deletes that span and
        /// inserts only its digits. Example: pasting "8a0" at position 2 leaves Position 5, so
        /// characters 2 to 5 are deleted and "80" is inserted at 2.
        /// </summary>
        private static void PortEntry_TextInserted ( object o, TextInsertedArgs args )
        {
            Entry portEntry = (Entry) o;
            if ( isEditing )
                return;

            try
            {
                isEditing = true;

                var filtered = new string(args.Text.Where(char.IsDigit).ToArray());

                int pos = args.Position;
                portEntry.DeleteText(pos - args.Text.Length, pos);

                if (filtered.Length > 0)
                    portEntry.InsertText(filtered, ref pos);

                args.RetVal = 1;
            }
            finally
            {
                isEditing = false;
            }
        }

        /// <summary>
        /// Walks up the Parent chain to the nearest Gtk.Window. Returns null when the widget is not
        /// inside one.
        /// </summary>
        public static Window GetParentWindow(this Widget widget)
        {
            while (!( widget is Window ) && widget != null)
                widget = widget.Parent;

            return ( Window ) widget;
        }

        #endregion
    }
}
