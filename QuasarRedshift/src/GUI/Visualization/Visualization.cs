/*
 * Shows numeric values in the debugger GUI: MatrixVisualizer displays real or complex matrices as
 * a scrollable 2-D table, and StringVisualizer displays any string, matrix or cell matrix as
 * read-only text. For a matrix, CreateWidget builds a GridView. The GridView picks two dimensions
 * as table rows and columns, and fixes every other dimension at an index the user sets with a spin
 * button. Cells are drawn on demand by a cell data function that reads the current mat, rowsDim,
 * colsDim and dimVals fields. So changing any of these and redrawing (or rebuilding through
 * UpdateContent) changes what is shown. UpdateWidget reuses an existing view only when the new
 * value has identical dimensions, and moves value ownership from the old value to the new one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Linq;
using System.IO;

using gtk = global::Gtk;
using glib = global::GLib;
using gnome = global::Mono.Unix;
using gdk = global::Gdk;
using pango = global::Pango;

using Quasar;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler.Expressions;
using Quasar.Runtime.GUI;

namespace Quasar.Redshift.GUI.Visualization
{
    public class MatrixVisualizer : IVisualizer
    {
        /// <summary>
        /// Any int is at most int.MaxValue, so the row extent never makes CanHandle reject a value;
        /// only the column extent is limited.
        /// </summary>
        private const int MAX_MATRIX_ROWS = int.MaxValue;
        /// <summary>
        /// Column limit; CanHandle skips it for 1-D values, since such a vector may be laid out
        /// with its long extent as rows.
        /// </summary>
        private const int MAX_MATRIX_COLS = 2048;

        #region IVisualizer implementation

        /// <summary>
        /// Accepts only the default visualizer type and non-null real or complex matrix data.
        /// GetDims is evaluated only after the type checks pass, so values of other types never
        /// reach its NotSupportedException.
        /// </summary>
        public bool CanHandle (QValue data, VisualizerTypes type)
        {
            return type == VisualizerTypes.Default &&
                    (data.type == QValue.Types.QVT_MATRIX || 
                     data.type == QValue.Types.QVT_COMPLEXMATRIX ||
                     data.type == QValue.Types.QVT_MATRIX) &&
                    data.value != null &&
                    GetDims(data)[0] <= MAX_MATRIX_ROWS && (GetDims(data)[1] <= MAX_MATRIX_COLS || GetNDims(data) == 1);
        }

        public gtk.Widget CreateWidget (QValue data, string expression, QObject propertyBag)
        {
            return CreateGridView(data, expression);
        }

        /// <summary>
        /// Returns false to make the caller build a new widget when the widget is not a GridView or
        /// the extents differ in any dimension. SequenceEqual also compares dimension counts, so a
        /// 3x4 value cannot reuse a 3x4x2 view.
        /// </summary>
        public bool UpdateWidget (gtk.Widget widget, QValue data, string expression)
        {
            GridView gv = widget as GridView;
            if (gv == null || !GetDims(gv.mat).SequenceEqual(GetDims(data))) return false;

            // The previous value is kept so its reference can be released after the swap, in the
            // finally block, even if refreshing throws.
            QValue old = gv.mat;

            try
            {
                gv.expression = expression;
                gv.mat = data;
                // Passing true forces min/max to be recomputed, so the coloring follows the new
                // data instead of the range of the first value shown.
                gv.UpdateContent(data, true);

                // The view now holds a reference to the new value; it is released again when the
                // next UpdateWidget disposes it as old, or when the scrolled window is destroyed.
                data.Retain();

                widget.QueueDraw();
            }
            finally
            {
                old.Dispose();
            }

            return true;
        }
        #endregion

        #region Private methods
        private GridView CreateGridView(QValue matrix, string expression)
        {
            return new GridView(matrix, expression);
        }

        /// <summary>
        /// Returns the extent of each dimension of a real or complex matrix; any other value type
        /// throws NotSupportedException.
        /// </summary>
        private static int[] GetDims(QValue mat)
        {
            switch (mat.type)
            {
                case QValue.Types.QVT_MATRIX:
                    return ((Matrix)mat).dims;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    return ((ComplexMatrix)mat).dims;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The dimension count comes from CoreLibrary.ndims rather than dims.Length, so a vector
        /// can report 1 while GetDims still returns at least two extents (the constructor reads
        /// dims[1] in that case).
        /// </summary>
        private static int GetNDims(QValue mat)
        {
            return CoreLibrary.ndims(mat).ToInt32();
        }
        #endregion

        /// <summary>
        /// GtkWidget for visualizing real values matrix
        /// </summary>
        private class GridView : gtk.VBox, IWatchAutoCompletionProvider
        {
            /// <summary>
            /// Index into the dims array of the dimension laid out as table columns; rowsDim below
            /// defaults to 0, so the initial view is dimension 0 by dimension 1.
            /// </summary>
            private int colsDim = 1;

            #region Public fields
            public gtk.HBox hbox;
            public gtk.TreeView treeView;
            /// <summary>
            /// Value currently displayed; the cell data and edit callbacks read this field at
            /// draw/edit time rather than the value passed when they were created.
            /// </summary>
            public QValue mat;
            public string expression;
            /// <summary>
            /// Current index for every dimension, all starting at 0. The entries at rowsDim and
            /// colsDim are overwritten per cell, so only the others select the slice.
            /// </summary>
            public int[] dimVals;
            #endregion

            #region Private fields
            private gtk.Label[] labels;
            private gtk.Label[] sizes;
            private gtk.SpinButton[] spinButtons;
            private gtk.ComboBox rowCombo;
            private gtk.ComboBox colCombo;
            private int rowsDim;
            private gtk.ScrolledWindow scrolledWindow;
            private gtk.Toolbar toolbar;
            /// <summary>
            /// Four color stops, ordered from low to high values, that InterpolateColor blends
            /// across for the cell backgrounds.
            /// </summary>
            private Cairo.Color[] colormap = new Cairo.Color[] { new Cairo.Color(0, 0, 1), new Cairo.Color(1, 0, 1), new Cairo.Color(1, 0, 0), new Cairo.Color(1, 1, 1) };
            private double minVal;
            private double maxVal;
            /// <summary>
            /// False until the first min/max computation, so later rebuilds keep the original range
            /// unless updateRange is passed.
            /// </summary>
            private bool rangeSet;
            #endregion

            #region Action buttons
            private gtk.Action SwapXY = new gtk.Action("Swap rows and columns", gnome.Catalog.GetString("Transpose"),
                    gnome.Catalog.GetString("Swap rows and columns"), "Icon.SwapXY.png");

            private gtk.ToggleAction UseColoring = new gtk.ToggleAction("Colored", gnome.Catalog.GetString("Use background color"),
                    gnome.Catalog.GetString("Use colors for visualization"), "Icon.Color.Swatch.png");
            /// <summary>
            /// Static, so the coloring choice is shared by every GridView; each view copies it into
            /// its toggle when its table is mapped.
            /// </summary>
            static bool useColoring = false;
            
            private gtk.Action ExportAsCSVAction = new gtk.Action("Export as CSV", gnome.Catalog.GetString("Export current view as CSV file"),
                    null, "Icon.Export.Table.png");
            private gtk.Action SaveIntoVariableAction = new gtk.Action("Save into variable", gnome.Catalog.GetString("Save into variable..."), null, "Icon.Locals.png");
            private gtk.Action UndockAction = new gtk.Action("Undock", gnome.Catalog.GetString("Undock viewer"), null, "Icon.Undock.png");
            #endregion

            /// <summary>
            /// Names for the first six dimensions; GetAxisName derives letters for higher ones.
            /// </summary>
            private readonly string[] axisNames = new string[] { "x", "y", "z", "w", "v", "u" };

            #region Constructors
            public GridView(QValue mat, string expression)
            {
                this.mat = mat;
                this.expression = expression;
                // dims may have more entries than ndims reports (see GetNDims), which the vector
                // branch below relies on.
                var dims = GetDims(mat);
                int ndims = GetNDims(mat);

                var iconFactory = new gtk.IconFactory();
                iconFactory.Add("Icon.SwapXY.png", new gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.SwapXY.png")));
                iconFactory.Add("Icon.Color.Swatch.png", new gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Color.Swatch.png")));
                iconFactory.Add("Icon.Export.Table.png", new gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Export.Table.png")));
                iconFactory.Add("Icon.Undock.png", new gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Undock.png")));
                iconFactory.Add("Icon.Locals.png", new gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Locals.png")));

                iconFactory.AddDefault();

                // rowsDim starts at 0 and colsDim at 1. For a 1-D value whose second extent
                // exceeds 512 the two are swapped, so that extent becomes the rows. Example: dims
                // {1, 1000} gives a table of 1000 rows and one data column instead of one row of
                // 1000 columns.
                if (ndims == 1 && dims[1] > 512)
                {
                    // Set vector horizontal by default
                    CoreUtils.Swap(ref this.rowsDim, ref this.colsDim);
                }
                else if (ndims > 2)
                {
                    // Only the default 0/1 choice is tested; a view with no extent-1 axis among
                    // these two keeps them.
                    if (dims[rowsDim] == 1 || dims[colsDim] == 1)
                    {
                        // Initial view has degenerated first dimension,
                        // reset to the first two not degenerated dimensions
                        this.rowsDim = this.colsDim = -1;
                        // Takes the first two dimensions with extent above 1, in order, and stops
                        // once both are found. Example: dims {1, 5, 1, 7} gives rowsDim 1 and
                        // colsDim 3.
                        for (int i = 0; i < dims.Length && (this.rowsDim == -1 || this.colsDim == -1); i++)
                        {
                            if (dims[i] > 1)
                            {
                                if (this.rowsDim == -1)
                                {
                                    this.rowsDim = i;
                                }
                                else if (this.colsDim == -1)
                                {
                                    this.colsDim = i;
                                }
                            }
                        }
                        // Only one dimension exceeds 1, so the columns fall back to dimension 0,
                        // or to 1 if the rows already use 0. Example: dims {1, 1, 4} gives rowsDim
                        // 2 and colsDim 0.
                        if (this.colsDim == -1)
                        {
                            this.colsDim = this.rowsDim == 0 ? 1 : 0;
                        }
                    }
                }

                //hbox with dimension selectors
                this.hbox = new gtk.HBox();
                // The hbox is shared by the axis combos, the per-dimension spin buttons that
                // UpdateContent adds and removes, and the toolbar packed at its end.
                this.PackStart(this.hbox, false, false, 2);

                // Store dime
                this.dimVals = new int[ndims];

                // Add rows/columns selection menu
                if (ndims > 2)
                {
                    // Create selectors for dimensions supporting up to 6 dimensions
                    string[] names = Enumerable.Range(0, ndims).Select(d => this.GetAxisName(d)).ToArray();
                    // Combo entry i is dimension i, so the Active index is the dimension number
                    // itself and can be assigned to rowsDim/colsDim directly.
                    this.rowCombo = new gtk.ComboBox(names);
                    this.colCombo = new gtk.ComboBox(names);

                    this.hbox.PackStart(gtk.Label.New("Rows:"), false, false, 2);
                    this.hbox.PackStart(this.rowCombo, false, false, 4);
                    this.hbox.PackStart(gtk.Label.New("Columns:"), false, false, 2);
                    this.hbox.PackStart(this.colCombo, false, false, 4);
                    this.rowCombo.Show();
                    this.colCombo.Show();
                    // The initial selections are set before the Changed handlers are attached, so
                    // they do not trigger a rebuild or the duplicate-axis error.
                    this.rowCombo.Active = this.rowsDim;
                    this.colCombo.Active = this.colsDim;
                    this.rowCombo.Changed += RowCombo_Changed;
                    this.colCombo.Changed += ColCombo_Changed;
                }

                // Toobar with actions
                this.toolbar = new gtk.Toolbar();
                // Packed at the end with expand/fill so the toolbar stays right of the selectors
                // and spin buttons packed at the start.
                this.hbox.PackEnd(this.toolbar, true, true, 0);
                this.toolbar.ToolbarStyle = gtk.ToolbarStyle.Icons;
                this.toolbar.Add(SwapXY.CreateToolBarItem());
                this.toolbar.Add(UndockAction.CreateToolBarItem());
                this.toolbar.Add(UseColoring.CreateToolBarItem());
                this.toolbar.Add(new gtk.SeparatorToolItem());
                this.toolbar.Add(ExportAsCSVAction.CreateToolBarItem());
                this.toolbar.Add(SaveIntoVariableAction.CreateToolBarItem());
                this.toolbar.IconSize = gtk.IconSize.SmallToolbar;
                this.toolbar.HeightRequest = 30;
                this.toolbar.Show();

                // Data table in a scrolling window
                this.scrolledWindow = new gtk.ScrolledWindow();
                // The table area expands and fills everything below the hbox.
                this.PackEnd(this.scrolledWindow, true, true, 0);

                // Builds the spin buttons and tree view for the initial axes; it needs
                // scrolledWindow, toolbar actions and dimVals to exist already.
                UpdateContent(mat);

                // Releases the displayed value's reference when the view goes away. Errors from
                // Dispose are swallowed, and mat becomes QValue.Empty so later reads do not touch
                // the released value.
                this.scrolledWindow.Destroyed += delegate {
                    try{
                        this.mat.Dispose();
                    }catch(Exception){}
                    this.mat = QValue.Empty;
                };

                // Syncs this view's toggle with the shared static flag each time it is mapped, so
                // a newly shown view uses the last coloring choice made in any view.
                this.scrolledWindow.Mapped += delegate {
                    UseColoring.Active = useColoring;
                };

                this.SwapXY.Activated += SwapXY_Activated;
                this.UseColoring.Toggled += UseColoring_Toggled;
                this.ExportAsCSVAction.Activated += ExportAsCSVAction_Activated;
                this.UndockAction.Activated += UndockAction_Activated;
                this.SaveIntoVariableAction.Activated += SaveIntoVariableAction_Activated;

                this.ShowAll();
            }

            /// <summary>
            /// Only a redraw is needed because the cell data function reads useColoring while
            /// drawing each cell.
            /// </summary>
            void UseColoring_Toggled(object sender, EventArgs e)
            {
                useColoring = UseColoring.Active;
                this.treeView.QueueDraw();
            }

            /// <summary>
            /// The fields are swapped before the combos are updated. The Changed handlers then find
            /// Active already equal to the field and do nothing, avoiding a duplicate-axis error or
            /// a second rebuild.
            /// </summary>
            void SwapXY_Activated(object sender, EventArgs e)
            {
                CoreUtils.Swap<int>(ref rowsDim, ref colsDim);
                if (colCombo != null)
                    colCombo.Active = colsDim;
                if (rowCombo != null)
                    rowCombo.Active = rowsDim;
                DestroyContent();
                UpdateContent(mat);
            }
            
            /// <summary>
            /// Stores the displayed value under a user-given name in the first context of the
            /// current debugger session. The name is checked by IsValidVariableName before the
            /// dialog returns it; null means the user cancelled.
            /// </summary>
            void SaveIntoVariableAction_Activated (object sender, EventArgs e)
            {
                var name = RedshiftCore.System.ShowInputBoxDialog(gnome.Catalog.GetString("Save into variable"), gnome.Catalog.GetString("Enter variable name"), IsValidVariableName);
                if(name != null)
                {
                    var session = RedshiftCore.Debugger.GetCurrentSession();
                    var ctxt = session.Contexts.FirstOrDefault();
                    if(ctxt != null)
                    {
                        // The context keeps its own reference to the value, separate from the one
                        // this view releases when destroyed.
                        mat.Retain();
                        try
                        {
                            ctxt.Add(name, mat);
                            RedshiftCore.Debugger.RaiseUpdateVariables();
                        }
                        catch (Exception err)
                        {
                            RedshiftCore.System.ShowErrorMsg(gnome.Catalog.GetString("Save into variable"), err.Message);
                        }
                    }
                }
            }

            /// <summary>
            /// Validation callback for the input dialog: false plus a message keeps the dialog from
            /// accepting the name.
            /// </summary>
            private bool IsValidVariableName(string value, out string message)
            {
                message = null;
                if (!PostFixExpressionParser.IsVariableName(value, false))
                {
                    message = "An invalid variable name was specified!";
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Rejects choosing the row dimension for the columns and restores the previous
            /// selection. Restoring fires Changed again, but Active then equals colsDim, so that
            /// second call does nothing.
            /// </summary>
            void ColCombo_Changed(object sender, EventArgs e)
            {
                if (colCombo.Active == rowsDim)
                {
                    RedshiftCore.System.ShowErrorMsg(gnome.Catalog.GetString("Select column dimension"), gnome.Catalog.GetString("The same dimension is selected for both rows and cols!"));
                    colCombo.Active = colsDim;
                }
                else if (colCombo.Active != colsDim)
                {
                    this.colsDim = colCombo.Active;
                    DestroyContent();
                    UpdateContent(mat);
                }
            }
            
            /// <summary>
            /// Mirror of ColCombo_Changed for the row selector; a real change updates rowsDim and
            /// rebuilds the table.
            /// </summary>
            void RowCombo_Changed(object sender, EventArgs e)
            {
                if (rowCombo.Active == colsDim)
                {
                    RedshiftCore.System.ShowErrorMsg(gnome.Catalog.GetString("Select row dimension"), gnome.Catalog.GetString("The same dimension is selected for both rows and cols!"));
                    rowCombo.Active = rowsDim;
                }
                else if (rowCombo.Active != rowsDim)
                {
                    this.rowsDim = rowCombo.Active;
                    DestroyContent();
                    UpdateContent(mat);
                }
            }
            
            /// <summary>
            /// Writes the currently visible 2-D slice to a CSV file: one line per table row and
            /// comma-separated values per column. The other dimensions stay fixed at their
            /// spin-button values. The action is enabled only for real matrices with primitive
            /// elements (see UpdateContent).
            /// </summary>
            void ExportAsCSVAction_Activated (object sender, EventArgs e)
            {
                string fileName = null;
                var filter = new gtk.FileFilter();
                filter.Name = "Comma separated value files (*.csv)";
                filter.AddPattern("*.csv");
                var matrix = (Matrix)mat;
                if(RedshiftCore.System.ShowSaveFileDialog(gnome.Catalog.GetString("Export current view as CSV"), 
                    new[]{filter}, ".csv", ref fileName))
                {
                    try
                    {
                        // At least two slots so rowsDim/colsDim can be written even for a 1-D
                        // value; the extra slots start at the current slice indices.
                        int[] ii = new int[Math.Max(2, matrix.numdims)];
                        for(int i = 0; i < matrix.numdims; i++)
                        {
                            ii[i] = dimVals[i];
                        }
                        using(var tw = new StreamWriter(fileName))
                        {
                            for(int r = 0; r < matrix.length(rowsDim); r++)
                            {
                                for(int c = 0; c < matrix.length(colsDim); c++)
                                {
                                    if(c > 0) tw.Write(",");
                                    if(matrix.numdims > 1)
                                    {
                                        ii[rowsDim] = r;
                                        ii[colsDim] = c;
                                    }
                                    else
                                    {
                                        // For a 1-D value laid out with one axis of extent 1, one
                                        // of r and c is always 0, so Max gives the running element
                                        // index. Example: r 0 and c 7 give element 7.
                                        ii[0] = Math.Max(c, r);
                                    }
                                    // Primitive elements are written as numbers through the
                                    // indexer; other element types use the same short text form
                                    // the table cells show.
                                    if(matrix.elemType.IsPrimitive)
                                    {
                                        tw.Write(matrix[ii].ToString());
                                    }
                                    else
                                    {
                                        tw.Write(StringVisualizer.ToShortString(matrix.GetAt(ii)));
                                    }
                                }
                                tw.WriteLine();
                            }
                        }
                    }
                    catch(Exception err)
                    {
                        // Errors in opening or writing the file are reported with the file name
                        // only; a partly written file may remain.
                        RuntimeSystem.ShowErrorMsg(string.Format(gnome.Catalog.GetString("An error occurred wile exporting CSV \"{0}\"!"),
                            System.IO.Path.GetFileName(fileName)), err.Message);
                    }
                }
            }
            
            /// <summary>
            /// Opens the same value in a separate viewer through the debugger's disp helper. The
            /// new view gets this view's expression for building watch expressions, and its own
            /// undock button is disabled.
            /// </summary>
            void UndockAction_Activated (object sender, EventArgs e)
            {
                gtk.Widget w;
                RedshiftCore.Debugger.Helpers.disp(mat, VisualizerTypes.Default, out w);
                var gv = w as GridView;
                if(gv != null)
                {
                    gv.UndockAction.Sensitive = false;
                    gv.expression = this.expression;
                }
            }
            #endregion

            #region Methods
            /// <summary>
            /// Destroys the per-dimension widgets and the tree view and nulls the arrays, so
            /// calling it twice in a row is harmless. The scrolled window and combos are kept.
            /// </summary>
            private void DestroyContent()
            {
                if (spinButtons != null)
                {
                    Array.ForEach(spinButtons, delegate(gtk.SpinButton widget)
                    {
                        if (widget != null) widget.Destroy();
                    });
                }
                if (labels != null)
                {
                    Array.ForEach(labels, delegate(gtk.Label widget)
                    {
                        if (widget != null) widget.Destroy();
                    });
                }
                if (sizes != null)
                {
                    Array.ForEach(sizes, delegate(gtk.Label widget)
                    {
                        if (widget != null) widget.Destroy();
                    });
                }
                if (treeView != null) treeView.Destroy();
                spinButtons = null;
                labels = null;
                sizes = null;
                treeView = null;
            }

            /// <summary>
            /// An event triggered when the autocompletion is changed.
            /// The data shown reflects what part of the index is shown currently
            /// </summary>
            public event EventHandler AutoCompletionTextChanged;

            /// <summary>
            /// Gets the text which is to be added as autocompletion text
            /// </summary>
            public string AutoCompletionText { get; set; }
            #endregion

            #region Private methods
            /// <summary>
            /// Dimensions 0–5 use axisNames. Higher ones map to letters from 'a' + (d - 4), so
            /// dimension 6 is "c" and 7 is "d".
            /// </summary>
            private string GetAxisName(int d)
            {
                return d < axisNames.Length ? axisNames[d] : new string((char)('a' + (d - 4)), 1);
            }
            /// <summary>
            /// Rebuilds the spin buttons and the tree view for the current rowsDim/colsDim.
            /// updateRange forces recomputing the min/max used for coloring. It must run after any
            /// axis change, because the table's shape and column count depend on the chosen axes.
            /// </summary>
            public void UpdateContent(QValue qvMat, bool updateRange = false)
            {
                DestroyContent();
                // Create a control with spin buttons for every dimension other than the rows and columns
                var dims = GetDims(qvMat);
                int ndims = GetNDims(qvMat);

                this.spinButtons = new gtk.SpinButton[ndims];
                this.labels = new gtk.Label[ndims];
                this.sizes = new gtk.Label[ndims];
                for (int d = 0; d < ndims; d++)
                {
                    // Only dimensions that are neither rows nor columns get a selector; their
                    // array slots for the two table axes stay null.
                    if (d != this.rowsDim && d != this.colsDim)
                    {
                        // A per-iteration copy, so each ValueChanged closure writes its own
                        // dimension rather than the final loop value.
                        int index = d;
                        // The spin range is 0 to extent-1, and the size label shows that maximum
                        // index. Example: extent 5 gives 0..4 and "/ 4".
                        this.spinButtons[d] = new gtk.SpinButton(0, dims[d] - 1, 1);
                        this.spinButtons[d].Value = dimVals[index];
                        this.sizes[d] = gtk.Label.New(string.Format("/ {0}", dims[d] - 1));
                        this.labels[d] = gtk.Label.New(this.GetAxisName(d) + ":");

                        this.hbox.PackStart(this.labels[d], false, false, 2);
                        this.hbox.PackStart(this.spinButtons[d], false, false, 2);
                        this.hbox.PackStart(this.sizes[d], false, false, 4);

                        // Changing a slice index only updates dimVals, the autocompletion text and
                        // a redraw; the cell data function then reads the new slice without
                        // rebuilding the table.
                        this.spinButtons[index].ValueChanged += delegate
                        {
                            dimVals[index] = spinButtons[index].ValueAsInt;
                            UpdateAutoCompletionText();
                            treeView.QueueDraw();
                        };
                    }
                }

                this.treeView = new gtk.TreeView();
                this.treeView.EnableGridLines = gtk.TreeViewGridLines.Both;
                treeView.EnableSearch = false;

                // Heavy stuffs start here
                bool useFixedHeight = false;
                // 64*64*16 = 65536 elements or more switches the tree view and, below, each column
                // to fixed sizing so rows need not be measured one by one.
                if (CoreUtils.Prod(GetDims(qvMat)) >= 64 * 64 * 16)
                {
                    // Enable optimizations for really big matrices
                    treeView.FixedHeightMode = true;
                    useFixedHeight = true;
                }

                int rows = dims[rowsDim];
                int cols = dims[colsDim];
                var matrix = qvMat.value as Matrix;

                // One extra model column: column 0 shows the row number, and data column k is
                // model column k+1.
                LargeTableModel tableModel = new LargeTableModel (rows, cols + 1);
                if (matrix != null && matrix.elemType.IsPrimitive)
                {
                    // The range is taken over the whole matrix, not just the visible slice, so
                    // colors stay comparable across slices.
                    if (!rangeSet || updateRange)
                    {
                        this.minVal = matrix.Minimum();
                        this.maxVal = matrix.Maximum();
                        this.rangeSet = true;
                    }
                }
                // Coloring and CSV export are enabled only for real matrices with primitive
                // elements.
                this.UseColoring.Sensitive = qvMat.type == QValue.Types.QVT_MATRIX && matrix.elemType.IsPrimitive;
                this.ExportAsCSVAction.Sensitive = this.UseColoring.Sensitive;
                
                this.UpdateAutoCompletionText();

                bool editable = IsEditable;
                // colIndex 0 is the row-number column with an empty header and grey background;
                // later columns are headed by their 0-based data index.
                for (int colIndex = 0; colIndex <= cols; colIndex++)
                {
                    var column = GtkExtensions.NewColumn (colIndex > 0 ? (colIndex - 1).ToString () : string.Empty, 60);
                    var cellText = new gtk.CellRendererText ();
                    column.PackStart (cellText, true);
                    if (colIndex == 0)
                    {
                        cellText.BackgroundGdk = new gdk.Color(224, 224, 224);
                    }
                    // Maps the table column to the matrix index along colsDim; -1 marks the
                    // row-number column.
                    int xcol = colIndex - 1;
                    if(colIndex > 0 && editable)
                    {
                        cellText.Editable = true;
                        // Writes an edited cell back into the matrix at the index built the same
                        // way as for drawing. Text that does not parse as a double is ignored,
                        // leaving the value unchanged.
                        cellText.Edited += delegate(object o, gtk.EditedArgs args)
                        {
                            var path = new gtk.TreePath(args.Path);
                            gtk.TreeIter iter;
                            if(treeView.Model.GetIter(out iter, path))
                            {
                                // Model column 0 holds the row index, used as the position along
                                // rowsDim.
                                int yrow = (int)treeView.Model.GetValue(iter, 0);
                                int[] idx = new int[Math.Max(2, ndims)];
                                for(int i = 0; i < ndims; i++)
                                {
                                    idx[i] = dimVals[i];
                                }
                                if(ndims > 1)
                                {
                                    idx[rowsDim] = yrow;
                                    idx[colsDim] = xcol;
                                }
                                else
                                {
                                    idx[0] = Math.Max(xcol, yrow);
                                }
                                if(mat.type == QValue.Types.QVT_MATRIX)
                                {
                                    double dval;
                                    // BeginWrite is called before the indexed assignment into the
                                    // displayed matrix.
                                    if(double.TryParse(args.NewText, out dval))
                                    {
                                        ((Matrix)mat).BeginWrite();
                                        ((Matrix)mat)[idx] = dval;
                                    }
                                }
                            }
                        };
                    }

                    if (useFixedHeight)
                    {
                        column.Sizing = gtk.TreeViewColumnSizing.Fixed;
                    }

                    this.treeView.AppendColumn (column);

                    // Called for every visible cell on each draw. It rebuilds the full index from
                    // dimVals plus this cell's row and column, then shows a row number, a real
                    // value (optionally colored), a short text form, or a complex value.
                    column.SetCellDataFunc (cellText, delegate (gtk.TreeViewColumn treeColumn, gtk.CellRenderer cell, gtk.TreeModel treeModel, gtk.TreeIter iter) {
                        // Print the cell value, or the exception message if it cannot be read
                        var rmatrix = mat.value as Matrix;
                        // Both casts read the current mat, so after UpdateWidget replaces it the
                        // existing columns show the new value.
                        var cmatrix = mat.value as ComplexMatrix;
                        try {
                            int yrow = (int)treeModel.GetValue (iter, 0);

                            int[] idx = new int[Math.Max(2, ndims)];
                            for (int i = 0; i < ndims; i++)
                            {
                                idx[i] = dimVals[i];
                            }
                            if(ndims > 1)
                            {
                                idx[rowsDim] = yrow;
                                idx[colsDim] = xcol;
                            }
                            else
                            {
                                idx[0] = Math.Max(xcol, yrow);
                            }

                            // The row-number column shows the model row index instead of a matrix
                            // value.
                            if(xcol < 0)
                            {
                                ((gtk.CellRendererText)cell).Text = yrow.ToString();
                            }
                            else if(rmatrix != null && rmatrix.elemType.IsPrimitive)
                            {
                                rmatrix.BeginRead();
                                double value = rmatrix[idx];

                                ((gtk.CellRendererText)cell).Text = value.ToString();
                                 
                                // Coloring is skipped when all values are equal to avoid dividing
                                // by zero. Otherwise the position runs from 0 to 3 across the four
                                // stops. Example: min 0, max 10, value 5 gives 1.5, halfway
                                // between the second and third colors, then brightness 0.9 is
                                // applied.
                                if (useColoring && minVal != maxVal)
                                {
                                    cell.CellBackgroundGdk = CairoExtensions.ToGtkColor(CairoExtensions.ColorAdjustBrightness(CairoExtensions.InterpolateColor(colormap, (value - minVal) * (colormap.Length - 1) / (maxVal - minVal)), 0.9));
                                }
                                else
                                {
                                    // The plain base color is set explicitly, since the renderer
                                    // is reused for many cells and would otherwise keep a previous
                                    // cell's color.
                                    cell.CellBackgroundGdk = treeView.Style.BaseColors[0];
                                }
                            }
                            else if (rmatrix != null)
                            {
                                rmatrix.BeginRead();
                                ((gtk.CellRendererText)cell).Text = StringVisualizer.ToShortString(rmatrix.GetAt(idx));
                            }
                            else if (cmatrix != null)
                            {
                                cmatrix.BeginRead();
                                ((gtk.CellRendererText)cell).Text = cmatrix[idx].ToString();
                            }
                        } catch(Exception e) {
                            ((gtk.CellRendererText)cell).Text = e.Message;
                        }
                    });
                }

                // The adapter wraps the rows by cols+1 LargeTableModel built above as the GTK tree
                // model.
                this.treeView.Model = new gtk.TreeModelAdapter(tableModel);
                // Button-press events are enabled so the double-click handler below receives them.
                this.treeView.Events = this.treeView.Events | gdk.EventMask.ButtonPressMask;
                this.scrolledWindow.Add(this.treeView);
                this.hbox.ShowAll();
                this.treeView.Show();
                this.treeView.QueueDraw();
                // Attached to each newly built tree view; earlier ones were destroyed in
                // DestroyContent.
                this.treeView.ButtonPressEvent += treeView_ButtonPressEvent;
            }
            
            /// <summary>
            /// Editing is allowed only for real matrices with primitive elements; the double-click
            /// watch is allowed only when this is false.
            /// </summary>
            private bool IsEditable
            {
                get
                {
                    return mat.type == QValue.Types.QVT_MATRIX && ((Matrix)mat.value).elemType.IsPrimitive;
                }
            }

            /// <summary>
            /// Builds an index suffix for the watch window from the current slice, with ":" for the
            /// two table axes. Example: three dimensions, rows 0, cols 1 and dimVals[2] 4 give
            /// "[:,:,4]". Subscribers are then notified.
            /// </summary>
            private void UpdateAutoCompletionText()
            {
                // Only update when there are more then 2 dimensions
                if (GetNDims(mat) > 2)
                {
                    // With two dimensions or fewer the old text is kept and no event is raised.
                    StringBuilder sb = new StringBuilder();
                    sb.Append("[");

                    for (int i = 0; i < this.dimVals.Length; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(",");
                        }

                        if (i == this.rowsDim || i == this.colsDim)
                        {
                            sb.Append(":");
                        }
                        else
                        {
                            sb.Append(this.dimVals[i]);
                        }
                    }

                    sb.Append("]");

                    this.AutoCompletionText = sb.ToString();

                    if (this.AutoCompletionTextChanged != null)
                    {
                        this.AutoCompletionTextChanged(this, EventArgs.Empty);
                    }
                }
            }
            #endregion
            
            /// <summary>
            /// ConnectBefore runs this handler before the tree view's default button handling. A
            /// double left-click on a non-editable view adds a watch for the clicked element, built
            /// from expression and the element's index.
            /// </summary>
            [GLib.ConnectBefore]
            void treeView_ButtonPressEvent (object o, gtk.ButtonPressEventArgs args)
            {
                if(args.Event.Button == 1 && args.Event.Type == gdk.EventType.TwoButtonPress &&
                    !IsEditable)
                {
                    gtk.TreeModel model = this.treeView.Model;
                    gtk.TreePath path;
                    gtk.TreeIter iter;
                    gtk.TreeViewColumn col;
                    
                    if(this.treeView.GetPathAtPos((int)args.Event.X, (int)args.Event.Y, out path, out col) &&
                        model.GetIter(out iter, path))
                    {
                        // Subtracting 1 skips the row-number column; a click there gives -1 and is
                        // ignored.
                        int colNum = Array.IndexOf(treeView.Columns, col) - 1;
                        int rowNum = (int)model.GetValue(iter, 0);
                        if(colNum >= 0)
                        {
                            string expr;
                            int nd = GetNDims(mat);
                            if(nd == 1)
                            {
                                expr = string.Format("{0}[{1}]", expression, Math.Max(rowNum, colNum));
                            }
                            else if(nd <= 2)
                            {
                                // Indices are written in dimension order, so a swapped view
                                // exchanges them. Example: rowsDim 1, table row 3, column 5 gives
                                // "expr[5,3]".
                                expr = string.Format("{0}[{1},{2}]", expression, rowsDim == 0 ? rowNum : colNum, rowsDim == 0 ? colNum : rowNum);
                            }
                            else
                            {
                                var sb = new System.Text.StringBuilder();
                                sb.AppendFormat("{0}[", expression);
                                for(int n = 0; n < nd; n++)
                                {
                                    if(n > 0) sb.Append(",");
                                    // Each dimension gets the clicked row or column when it is a
                                    // table axis, else its slice index; 4 dimensions could give
                                    // "expr[2,0,7,1]".
                                    sb.Append(n == rowsDim ? rowNum : n == colsDim ? colNum : dimVals[n]);
                                }
                                sb.Append("]");
                                expr = sb.ToString();
                            }
                            // The clicked element's expression is added to the variable watch; the
                            // second argument is passed as true.
                            RedshiftCore.VariableWatch.AddWatch(expr, true);
                        }
                    }
                }
            }
        } // GridView
    } // MatrixVisualizer

    /// <summary>
    /// Text fallback visualizer: shows the ToString form of strings, real matrices and cell
    /// matrices in a read-only text view.
    /// </summary>
    public class StringVisualizer : IVisualizer
    {
        #region IVisualizer implementation

        public bool CanHandle(QValue data, VisualizerTypes type)
        {
            return type == VisualizerTypes.Default &&
                    (data.type == QValue.Types.QVT_STRING ||
                     data.type == QValue.Types.QVT_MATRIX ||
                     data.type == QValue.Types.QVT_CELLMATRIX);
        }

        public gtk.Widget CreateWidget(QValue data, string expression, QObject propertyBag)
        {
            return new TextViewWidget(data.ToString());
        }

        /// <summary>
        /// A widget of any other kind returns false; otherwise its text is replaced in place.
        /// </summary>
        public bool UpdateWidget(gtk.Widget widget, QValue data, string expression)
        {
            TextViewWidget tv = widget as TextViewWidget;
            if (tv == null) return false;

            tv.Text = data.ToString();

            return true;
        }
        #endregion
        #region Static methods
        /// <summary>
        /// Converts a value to its ToString form and passes it through Utils_II.TrimTrailingEOL;
        /// the matrix table and CSV export use it for non-primitive elements.
        /// </summary>
        public static string ToShortString(QValue value)
        {
            string limited = value.ToString();
            return Utils_II.TrimTrailingEOL(limited);
        }
        #endregion
        /// <summary>
        /// GtkWidget for visualizing text
        /// </summary>
        public class TextViewWidget : gtk.VBox
        {
            public readonly gtk.TextView textView;
            private readonly gtk.ScrolledWindow scrolledWindow = new gtk.ScrolledWindow();

            /// <summary>
            /// The text view is not editable and sits in a scrolled window so long text can scroll.
            /// </summary>
            public TextViewWidget(string text)
            {
                this.textView = new gtk.TextView();
                this.textView.Buffer.Text = text;
                this.textView.Editable = false;

                this.PackEnd(this.scrolledWindow, true, true, 0);
                this.scrolledWindow.Add(this.textView);
                this.ShowAll();
            }
            /// <summary>
            /// Reads and writes the text view's buffer directly, so setting it replaces the whole
            /// displayed text.
            /// </summary>
            public string Text
            {
                get
                {
                    return this.textView.Buffer.Text;
                }
                set
                {
                    this.textView.Buffer.Text = value;
                }
            }
        }
    }
}
