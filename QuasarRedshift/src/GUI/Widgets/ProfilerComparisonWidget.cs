/*
 * Shows several profiling runs side by side, one per computation device, and uses the first run in
 * the array as the baseline for every speed-up figure. Build lays out a header row and two empty
 * tree views, and the constructor calls it. Initialize then fills three areas: an overview table
 * with one row per run, a tree of hot source lines and a tree of kernels. In the trees, each
 * top-level row summarises all devices and has one child row per device. Each row's cells are held
 * as a positional array in MyTreeNode, and cell data functions turn that array into markup text
 * or, for BarDisplay values, Cairo-drawn bars.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;

using Gtk;
using Cairo;
using Mono.Unix;

using Quasar.Compiler;
using Quasar.Profiler;
using Quasar.Redshift.Core;
using Quasar.Computations;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI.Widgets
{
  [System.ComponentModel.ToolboxItem(true)]
  public class ProfilerComparisonWidget : global::Gtk.Bin
  {
    /// <summary>
    /// Runs being compared, in the order given to Initialize; index 0 is the baseline and index i
    /// matches row i+1 of the overview table and child row i under each tree entry.
    /// </summary>
    private ExtendedProfiler[] profilingData;
    private Gtk.VBox vbox2;
    private Gtk.HBox hbox1;
    private Gtk.Table tableOverview;
    private Gtk.Label label1;
    private Gtk.Label label2;
    private Gtk.Label label3;
    private Gtk.Label label4;
    private Gtk.Label label5;
    private Gtk.Label label6;
    private Gtk.Frame codeLineFrame;
    private Gtk.Alignment GtkAlignment2;
    private Gtk.ScrolledWindow GtkScrolledWindow;
    /// <summary>
    /// Tree of source lines whose CPU time passes the filter in Initialize; columns are added
    /// there, not in Build.
    /// </summary>
    private Gtk.NodeView tvFunctionSummary;
    private Gtk.Label GtkLabel2;
    private Gtk.Frame codeLineFrame2;
    private Gtk.Alignment GtkAlignment4;
    private Gtk.ScrolledWindow GtkScrolledWindow1;
    /// <summary>
    /// Tree of kernel launches, filled from the kernel comparison summary in Initialize.
    /// </summary>
    private Gtk.NodeView tvKernelSummary;
    private Gtk.Label GtkLabel8;

    public ExtendedProfiler[] ProfilingData
    {
      get { return profilingData; }
    }
    public ProfilerComparisonWidget()
    {
      this.Build();
    }
    /// <summary>
    /// Expects at least one run in p. Each call appends another full set of columns to both tree
    /// views and attaches labels to the table.
    /// </summary>
    public void Initialize(ExtendedProfiler[] p)
    {
      // Row 0 holds the headers created in Build, so the table needs one more row than there are
      // runs.
      this.tableOverview.NRows = 1 + (uint) p.Length;
      this.profilingData = p;
      var times = new double[p.Length];
      var timesGPU = new double[p.Length];
      for (int i = 0; i < p.Length; i++)
      {
        // Totals are summed over every profiled entry of the run, giving one CPU and one GPU
        // figure per device.
        times[i] = p[i].Data.Values.Sum((u) => u.timeElapsedCPU.Sum());
        timesGPU[i] = p[i].Data.Values.Sum((u) => u.timeElapsedGPU.Sum());

        var labelDevice = new Gtk.Label(p[i].DeviceInfo.deviceName);
        labelDevice.SetAlignment(0.0f, 0.5f);

        var labelTotalTime = new Gtk.Label(times[i].ToString("0.000") + " ms");
        labelTotalTime.SetAlignment(1.0f, 0.5f);

        var labelTotalTimeGPU = new Gtk.Label(timesGPU[i].ToString("0.000") + " ms");
        labelTotalTimeGPU.SetAlignment(1.0f, 0.5f);

        var labelUtilizationGPU = new Gtk.Label();
        // The 1e-8 in the divisor avoids division by zero when a run recorded no CPU time. For
        // example, 150 ms GPU over 200 ms CPU shows as 75.0%.
        labelUtilizationGPU.Markup = FormatPercentage(timesGPU[i] * 100.0 / (1e-8 + times[i]));
        labelUtilizationGPU.SetAlignment(1.0f, 0.5f);

        this.tableOverview.Attach(labelDevice, 0, 1, (uint)(1 + i), (uint)(2 + i));
        this.tableOverview.Attach(labelTotalTime, 1, 2, (uint)(1 + i), (uint)(2 + i));
        this.tableOverview.Attach(labelTotalTimeGPU, 2, 3, (uint)(1 + i), (uint)(2 + i));
        this.tableOverview.Attach(labelUtilizationGPU, 3, 4, (uint)(1 + i), (uint)(2 + i));
        // Run 0 is the baseline, so only later rows get comparison cells; their columns stay empty
        // on row 1.
        if (i >= 1)
        {
          var labelComparisonCPU = new Gtk.Label();
          // Percent faster than the baseline: a baseline of 300 ms against 200 ms gives
          // 100·300/200 − 100 = 50.0%, and a slower run gives a negative value shown in red.
          labelComparisonCPU.Markup = FormatPercentage(
              100.0 * times[0] / (1e-8 + times[i]) - 100.0);
          labelComparisonCPU.SetAlignment(1.0f, 0.5f);
          this.tableOverview.Attach(labelComparisonCPU, 4, 5, (uint)(1 + i), (uint)(2 + i));

          var labelComparisonGPU = new Gtk.Label();
          labelComparisonGPU.Markup = FormatPercentage(
              100.0 * timesGPU[0] / (1e-8 + timesGPU[i]) - 100.0);
          labelComparisonGPU.SetAlignment(1.0f, 0.5f);
          this.tableOverview.Attach(labelComparisonGPU, 5, 6, (uint)(1 + i), (uint)(2 + i));
        }
        var buttonViewProfile = Gtk.Button.NewWithLabel("Open profile");
        // Copied into a per-iteration local because the for-loop variable i is shared by all
        // iterations; a handler that captured i would read p.Length when clicked and index past
        // the end.
        var profilerInfo = p[i];
        buttonViewProfile.Clicked += (a, b) =>
        {
          RedshiftCore.Profiler.Pad.OpenFile(profilerInfo);
        };
        this.tableOverview.Attach(buttonViewProfile, 6, 7, (uint)(1 + i), (uint)(2 + i));
      }

      // Labels attached after the widget is shown are not visible until ShowAll is called on them.
      this.tableOverview.ShowAll();

      var stringLabels = new String[]{
					Catalog.GetString ("File"), 
					Catalog.GetString ("Line number"),
					Catalog.GetString ("Execution time"),
          Catalog.GetString ("Speedup"),
          Catalog.GetString ("Time comparison"), 
					Catalog.GetString ("# calls"),
					Catalog.GetString ("ms / call"),
					Catalog.GetString ("Code")
				};

      // Pixel widths, matched by position to stringLabels; both arrays must have the same length.
      var columnWidths = new Int32[] { 190, 60, 150, 100, 100, 60, 60, 250 };

      for (int i = 0; i < stringLabels.Length; i++)
      {
        // Per-iteration copy so each cell data function reads its own slot of MyTreeNode.values
        // rather than the final loop value.
        var columnIndex = i;
        var col = GtkExtensions.NewColumn(stringLabels[i], columnWidths[i]);
        CellRenderer cell;
        // Column 4, "Time comparison", holds a BarDisplay and is drawn by the custom renderer; all
        // other columns are markup text.
        if (i == 4)
          cell = new CustomCellRenderer();
        else
          cell = new Gtk.CellRendererText();

        col.PackStart(cell, true);

        col.SetCellDataFunc(cell, delegate (TreeViewColumn column, CellRenderer cell2,
            TreeModel model, Gtk.TreeIter iter)
            {
              var node = (MyTreeNode)model.GetValue(iter, 0);
              var textRenderer = cell2 as Gtk.CellRendererText;
              object o = node.values[columnIndex];
              var bars = o as BarDisplay;
              if (textRenderer != null)
              {
                // Every other value is shown as Pango markup, so strings placed in a node must
                // already be escaped, which is why the code column goes through EscapeText.
                textRenderer.Markup = o.ToString();
              } else
              {
                ((CustomCellRenderer)cell2).Draw = delegate (
                  Context ctx, Cairo.Rectangle rect)
                {
                  if (bars == null) return;
                  // Draws one horizontal band per device, stacked top to bottom. Band k starts at
                  // rect.Y + k·height/n, is 2 pixels shorter than its share of the height, and its
                  // width is the device's fraction of the cell width.
                  for (int k = 0; k < bars.levels.Length; k++)
                  {
                    var rect2 = new Cairo.Rectangle(
                      rect.X,
                      Math.Floor(rect.Y + k * rect.Height / bars.levels.Length + 1),
                      bars.levels[k] * rect.Width,
                      Math.Floor(rect.Height / bars.levels.Length - 2));
                    // Colour channels are switched on by the bits of k+1: device 0 is blue, device
                    // 1 green and device 2 cyan.
                    ctx.SetSourceRGB(((k + 1) & 4) * 255, ((k + 1) & 2) * 255, ((k + 1) & 1) * 255);
                    ctx.Rectangle(rect2);
                    ctx.Fill();
                  }
                };
              }
            });
        tvFunctionSummary.AppendColumn(col);
      }

      var tv = new Gtk.TreeStore(typeof(MyTreeNode));
      this.tvFunctionSummary.Model = tv;

      // Only lines that were called and whose smallest time across all runs exceeds 10.0 are
      // listed. A line that is fast on any single device is therefore dropped.
      var lineEntries = new List<ExtendedProfiler.ProfilerComparisonEntry>(ExtendedProfiler.CollectLineLevelComparison(p,
          x => x.numCalls > 0 && x.timeElapsedCPU.Min() > 10.0));
      // Largest time on any device among listed lines, so the longest bar in the table fills its
      // cell. An empty list gives 0, and no bars are built then.
      var maxTime = lineEntries.Count == 0 ? 0.0 : lineEntries.Max((x) => x.timeElapsedCPU.Max());
      foreach (var entry in lineEntries)
      {
        var iter = tv.AppendValues(
            new MyTreeNode(
            System.IO.Path.GetFileName(entry.program.source_filename),
            entry.lineNumber,
            entry.timeElapsedCPU.Min().ToString("0.000") + " ms",
            FormatPercentage(entry.timeElapsedCPU.Skip(1).Select((q, index) => 100.0 * entry.timeElapsedCPU[0] / (1e-8 + q) - 100.0).Max()),
            new BarDisplay(entry.timeElapsedCPU.Map<double, double>((q) => q / (1e-8 + maxTime))),
            entry.numCalls.ToString("0"),
            string.Empty,
            string.Format("<tt>{0}</tt>", GLib.Markup.EscapeText(
                entry.program.GetCodeLine(entry.lineNumber).Trim()))
            ));
        // One child row per run, in the same order as p, so child i lines up with the device's bar
        // in the parent.
        for (int i = 0; i < p.Length; i++)
        {
          tv.AppendValues(iter,
              new MyTreeNode(
              String.Format("    <i>{0}</i>", Shorten(p[i].DeviceInfo.deviceName)),
              string.Empty,
              String.Format(entry.timeElapsedCPU[i] == entry.timeElapsedCPU.Min() ? "<b>{0}</b>" : "{0}",
              (entry.timeElapsedCPU[i].ToString("0.000") + " ms")),
              i == 0 ? string.Empty :
              FormatPercentage(100.0 * entry.timeElapsedCPU[0] / (1e-8 + entry.timeElapsedCPU[i]) - 100.0),
              string.Empty,
              entry.numCalls.ToString("0"),
              (entry.timeElapsedCPU[i] / entry.numCalls).ToString("0.000"),
              string.Empty
              ));
        }
      }

      stringLabels = new String[]{
					Catalog.GetString ("Module name"), 
					Catalog.GetString ("Kernel name"), 
					Catalog.GetString ("CPU/GPU"), 
					Catalog.GetString ("Total duration"),
          Catalog.GetString ("# launches"),
          Catalog.GetString ("Avg duration"),
          Catalog.GetString ("Speed-up"),
          string.Empty
				};
      // Column 7 is the bar column; its header text is empty.
      columnWidths = new Int32[] { 100, 100, 60, 60, 60, 60, 60, 120 };

      for (int i = 0; i < stringLabels.Length; i++)
      {
        var columnIndex = i;
        var col = GtkExtensions.NewColumn(stringLabels[i], columnWidths[i]);
        CellRenderer cell;
        // Unlike the line tree, bars here sit in the last column.
        if (i == 7)
          cell = new CustomCellRenderer();
        else
          cell = new Gtk.CellRendererText();

        col.PackStart(cell, true);

        col.SetCellDataFunc(cell, delegate (TreeViewColumn column, CellRenderer cell2,
            TreeModel model, Gtk.TreeIter iter)
            {
              var node = (MyTreeNode)model.GetValue(iter, 0);
              var textRenderer = cell2 as Gtk.CellRendererText;
              object o = node.values[columnIndex];
              var bars = o as BarDisplay;
              if (textRenderer != null)
              {
                textRenderer.Markup = o.ToString();
              } else
              {
                ((CustomCellRenderer)cell2).Draw = delegate (
                  Context ctx, Cairo.Rectangle rect)
                {
                  if (bars == null) return;

                  for (int k = 0; k < bars.levels.Length; k++)
                  {
                    var rect2 = new Cairo.Rectangle(
                      rect.X,
                      Math.Floor(rect.Y + k * rect.Height / bars.levels.Length + 1),
                      bars.levels[k] * 100.0,
                      Math.Floor(rect.Height / bars.levels.Length - 2));
                    ctx.SetSourceRGB(((k + 1) & 4) * 255, ((k + 1) & 2) * 255, ((k + 1) & 1) * 255);
                    ctx.Rectangle(rect2);
                    ctx.Fill();
                  }
                };
              }
            });
        tvKernelSummary.AppendColumn(col);
      }

      var tv2 = new Gtk.TreeStore(typeof(MyTreeNode));
      this.tvKernelSummary.Model = tv2;
      
      var q2 = ExtendedProfiler.CollectKernelComparisonSummary(p, 20);
      var q2s = q2.ToArray();
      // Largest total duration of any kernel on any device, used to scale the bars. Entries whose
      // totalDuration is null count as 0.
      var maxDuration = q2s.DefaultIfEmpty().Max((q) => q.totalDuration == null ? 0 : q.totalDuration.Max());
      foreach (var entry in q2s)
      {
        var iter = tv2.AppendValues(
            new MyTreeNode(
            entry.moduleName,
            entry.kernelName,
            entry.isGPULaunch ? "GPU" : "CPU",
            Misc.FormatTime(entry.totalDuration.Min()),
            string.Empty,
            Misc.FormatTime(entry.totalDuration.
                Select((q, index) => q / entry.numLaunches[index]).
                Min()),
            FormatPercentage(entry.totalDuration.Skip(1).Select((q, index) =>
                100L * entry.totalDuration[0] / (1e-8 + q) - 100.0).Max()),
            new BarDisplay(
            entry.totalDuration.Map<long, double>((q) => q / (1e-8 + maxDuration)))
            ));
        for (int i = 0; i < p.Length; i++)
        {
          tv2.AppendValues(iter,
              new MyTreeNode(
              String.Format("    <i>{0}</i>", Shorten(p[i].DeviceInfo.deviceName)),
              string.Empty,
              string.Empty,
              Misc.FormatTime(entry.totalDuration[i]),
              entry.numLaunches[i].ToString(),
              Misc.FormatTime(entry.totalDuration[i] / entry.numLaunches[i]),
              i == 0 ? string.Empty :
              FormatPercentage(100L * entry.totalDuration[0] / (1e-8 + entry.totalDuration[i]) - 100.0),
              string.Empty
              ));
        }
      }
    }

    /// <summary>
    /// Drops the reference to the profiling runs before the GTK widget is torn down, so this widget
    /// no longer keeps them alive.
    /// </summary>
    public override void Destroy()
    {
      this.profilingData = null;
      base.Destroy();
    }

    /// <summary>
    /// Returns Pango markup, not plain text. Negative values are wrapped in a red span, so −12.34
    /// becomes a red "-12.3%" and 7.06 becomes "7.1%".
    /// </summary>
    static string FormatPercentage(double p)
    {
      if (p < 0)
        return String.Format("<span color=\"red\">{0:0.0}%</span>", p);
      else
        return p.ToString("0.0") + "%";
    }

    /// <summary>
    /// Keeps device names in child rows narrow: a name longer than 20 characters is cut to its
    /// first 20 and followed by "...", so at most 23 characters are shown.
    /// </summary>
    static string Shorten(string p)
    {
      if (p.Length > 20) return p.Substring(0, 20) + "...";
      else return p;
    }

    /// <summary>
    /// Builds the fixed layout: the overview table on top, then the two framed tree views stacked
    /// in one vertical box.
    /// </summary>
    protected virtual void Build()
    {
      Stetic.Gui.Initialize(this);
      Stetic.BinContainer.Attach(this);
      this.Name = "Quasar.Redshift.GUI.Widgets.ProfilerComparisonWidget";
      this.vbox2 = new Gtk.VBox();
      this.vbox2.Name = "vbox2";
      this.vbox2.Spacing = 6;
      this.hbox1 = new Gtk.HBox();
      this.hbox1.Name = "hbox1";
      this.hbox1.Spacing = 6;
      // Created with 3 rows and 7 columns; Initialize later resets the row count to match the
      // number of runs. Column 6 holds the "Open profile" buttons and gets no header.
      this.tableOverview = new Gtk.Table(3, 7, false);
      this.tableOverview.Name = "tableOverview";
      this.tableOverview.RowSpacing = 6;
      this.tableOverview.ColumnSpacing = 6;
      this.tableOverview.BorderWidth = 6;

      this.label1 = new Gtk.Label();
      this.label1.Name = "label1";
      this.label1.LabelProp = Catalog.GetString("<b>Computation device</b>");
      this.label1.UseMarkup = true;
      // Header labels go in row 0; for label1 the default attach values place it in column 0, and
      // later labels set LeftAttach and RightAttach to reach columns 1 to 5.
      this.tableOverview.Add(this.label1);
      var w1 = (Gtk.Table.TableChild)this.tableOverview[this.label1];
      w1.XOptions = Gtk.AttachOptions.Fill;
      w1.YOptions = Gtk.AttachOptions.Fill;

      this.label2 = new Gtk.Label();
      this.label2.Name = "label2";
      this.label2.LabelProp = Catalog.GetString("<b>Total CPU time</b>");
      this.label2.UseMarkup = true;
      this.tableOverview.Add(this.label2);
      var w2 = (Gtk.Table.TableChild)this.tableOverview[this.label2];
      w2.LeftAttach = 1;
      w2.RightAttach = 2;
      w2.XOptions = Gtk.AttachOptions.Fill;
      w2.YOptions = Gtk.AttachOptions.Fill;

      this.label3 = new Gtk.Label();
      this.label3.Name = "label3";
      this.label3.LabelProp = Catalog.GetString("<b>Total GPU time</b>");
      this.label3.UseMarkup = true;
      this.tableOverview.Add(this.label3);
      var w3 = (Gtk.Table.TableChild)this.tableOverview[this.label3];
      w3.LeftAttach = 2;
      w3.RightAttach = 3;
      w3.XOptions = Gtk.AttachOptions.Fill;
      w3.YOptions = Gtk.AttachOptions.Fill;

      this.label4 = new Gtk.Label();
      this.label4.Name = "label4";
      this.label4.LabelProp = Catalog.GetString("<b>GPU Utilization</b>");
      this.label4.UseMarkup = true;
      this.tableOverview.Add(this.label4);
      var w4 = (Gtk.Table.TableChild)this.tableOverview[this.label4];
      w4.LeftAttach = 3;
      w4.RightAttach = 4;
      w4.XOptions = Gtk.AttachOptions.Fill;
      w4.YOptions = Gtk.AttachOptions.Fill;

      this.label5 = new Gtk.Label();
      this.label5.Name = "label5";
      this.label5.LabelProp = Catalog.GetString("<b>Speed up CPU</b>");
      this.label5.UseMarkup = true;
      this.tableOverview.Add(this.label5);
      var w5 = (Gtk.Table.TableChild)this.tableOverview[this.label5];
      w5.LeftAttach = 4;
      w5.RightAttach = 5;
      w5.XOptions = Gtk.AttachOptions.Fill;
      w5.YOptions = Gtk.AttachOptions.Fill;

      this.label6 = new Gtk.Label();
      this.label6.Name = "label6";
      this.label6.LabelProp = Catalog.GetString("<b>Speed up GPU</b>");
      this.label6.UseMarkup = true;
      this.tableOverview.Add(this.label6);
      var w6 = (Gtk.Table.TableChild)this.tableOverview[this.label6];
      w6.LeftAttach = 5;
      w6.RightAttach = 6;
      w6.XOptions = Gtk.AttachOptions.Fill;
      w6.YOptions = Gtk.AttachOptions.Fill;

      this.hbox1.Add(this.tableOverview);
      var w7 = (Gtk.Box.BoxChild)this.hbox1[this.tableOverview];
      w7.Position = 0;
      // The overview keeps its natural size, and the two tree frames share the remaining height.
      w7.Expand = false;
      this.vbox2.Add(this.hbox1);
      var w8 = (Gtk.Box.BoxChild)this.vbox2[this.hbox1];
      w8.Position = 0;
      w8.Expand = false;

      this.codeLineFrame = new Gtk.Frame();
      this.codeLineFrame.Name = "codeLineFrame";
      this.codeLineFrame.BorderWidth = 5;
      this.GtkAlignment2 = new Gtk.Alignment(0F, 0F, 1F, 1F);
      this.GtkAlignment2.Name = "GtkAlignment2";
      this.GtkAlignment2.LeftPadding = 12;
      this.GtkScrolledWindow = new Gtk.ScrolledWindow();
      this.GtkScrolledWindow.Name = "GtkScrolledWindow";
      // No horizontal scrolling, so the tree columns must fit the width set by the column widths
      // in Initialize.
      this.GtkScrolledWindow.HscrollbarPolicy = Gtk.PolicyType.Never;
      this.GtkScrolledWindow.ShadowType = Gtk.ShadowType.In;
      this.GtkScrolledWindow.BorderWidth = 5;
      this.tvFunctionSummary = new Gtk.NodeView();
      this.tvFunctionSummary.CanFocus = true;
      this.tvFunctionSummary.Name = "tvFunctionSummary";
      this.GtkScrolledWindow.Add(this.tvFunctionSummary);
      this.GtkAlignment2.Add(this.GtkScrolledWindow);
      this.codeLineFrame.Add(this.GtkAlignment2);
      this.GtkLabel2 = new Gtk.Label();
      this.GtkLabel2.Name = "GtkLabel2";
      this.GtkLabel2.LabelProp = Catalog.GetString("<b>Function summary</b>");
      this.GtkLabel2.UseMarkup = true;
      this.codeLineFrame.LabelWidget = this.GtkLabel2;
      this.vbox2.Add(this.codeLineFrame);
      var w9 = (Gtk.Box.BoxChild)this.vbox2[this.codeLineFrame];
      w9.Position = 1;

      this.codeLineFrame2 = new Gtk.Frame();
      this.codeLineFrame2.Name = "codeLineFrame2";
      this.codeLineFrame2.BorderWidth = 5;
      this.GtkAlignment4 = new Gtk.Alignment(0F, 0F, 1F, 1F);
      this.GtkAlignment4.Name = "GtkAlignment4";
      this.GtkAlignment4.LeftPadding = 12;
      this.GtkScrolledWindow1 = new Gtk.ScrolledWindow();
      this.GtkScrolledWindow1.Name = "GtkScrolledWindow1";
      this.GtkScrolledWindow1.HscrollbarPolicy = Gtk.PolicyType.Never;
      this.GtkScrolledWindow1.ShadowType = Gtk.ShadowType.In;
      this.GtkScrolledWindow1.BorderWidth = 5;
      this.tvKernelSummary = new Gtk.NodeView();
      this.tvKernelSummary.CanFocus = true;
      this.tvKernelSummary.Name = "tvKernelSummary";
      this.GtkScrolledWindow1.Add(this.tvKernelSummary);
      this.GtkAlignment4.Add(this.GtkScrolledWindow1);
      this.codeLineFrame2.Add(this.GtkAlignment4);
      this.GtkLabel8 = new Gtk.Label();
      this.GtkLabel8.Name = "GtkLabel8";
      this.GtkLabel8.LabelProp = Catalog.GetString("<b>Kernel summary</b>");
      this.GtkLabel8.UseMarkup = true;
      this.codeLineFrame2.LabelWidget = this.GtkLabel8;
      this.vbox2.Add(this.codeLineFrame2);
      var w10 = (Gtk.Box.BoxChild)this.vbox2[this.codeLineFrame2];
      w10.Position = 2;

      this.Add(this.vbox2);
      if (this.Child != null)
      {
        // Child widgets are made visible here, but the widget itself is then hidden, so the owner
        // must show it.
        this.Child.ShowAll();
      }
      this.Hide();
    }

    /// <summary>
    /// Tree row whose values array is read by column position; every node must supply one value per
    /// column, eight in both trees.
    /// </summary>
    class MyTreeNode : TreeNode
    {
      public readonly object[] values;
      public MyTreeNode(params object[] values)
      {
        this.values = values;
      }
    }

    /// <summary>
    /// Per-device bar lengths as fractions of the table's maximum, drawn as stacked bands by the
    /// custom renderer.
    /// </summary>
    class BarDisplay
    {
      public readonly double[] levels;
      public BarDisplay(double[] levels)
      {
        this.levels = levels;
      }
    }
  }
}
