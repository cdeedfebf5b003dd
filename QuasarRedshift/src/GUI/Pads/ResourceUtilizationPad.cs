/*
 * Builds a dockable pad that plots live GPU and CPU readings (utilization, temperature, used
 * memory, power and fan speed) as scrolling line charts. Initialize registers the dock item and
 * its menu toggle, chooses a GPU provider based on whether an nvidia-smi executable is present,
 * and fills a combo box with the categories for which some meter exists. Picking an entry
 * unsubscribes the previous meters, collects every matching meter across providers, and
 * UpdatePlots builds one plot per meter. While the pad is mapped, a one-second GLib timer pulls
 * readings from every provider and pushes each into the plot at its meter's globalId.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Gtk;

using MonoDevelop.Components.Docking;

using Quasar;
using Quasar.Hardware;
using Quasar.Computations.Math;

using Quasar.Runtime.GUI.Drawing;
using static Quasar.Runtime.GUI.Plot;
using Quasar.Runtime.GUI.Widgets;

using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Pads
{
	public class ResourceUtilizationPad : IDockPad
	{
		protected DockItem resutil_item;
		protected PlotWidget[] plotWidgets;
		protected IResourceMonitorProvider[] monitorProviders;
		/// <summary>
		/// Decides whether the polling timer keeps running; OnUpdate returns it to GLib.
		/// </summary>
		protected Boolean isMapped = false;
		/// <summary>
		/// Meters of the selected category, subscribed by UpdatePlots; null until the first combo
		/// selection.
		/// </summary>
		protected ResourceMeter[] meters;
		/// <summary>
		/// One 1x100 row of samples per meter, used as the y values of that meter's series.
		/// </summary>
		protected Matrix[] serieVals;

		protected ScrolledWindow scrolledWindow = new ScrolledWindow();
		protected VBox plotContainer = new VBox();
		protected VBox vbox = new VBox();
		protected Viewport viewport = new Viewport() { ShadowType = ShadowType.None };
		protected ComboBox comboDisplay = ComboBox.NewText();
		public ResourceUtilizationPad()
		{
			
		}

		public void Initialize(DockFrame workspace, Menu padMenu, string location)
		{
			resutil_item = workspace.AddItem("ResourceUtilization");
			resutil_item.Label = Mono.Unix.Catalog.GetString("Resources");
			resutil_item.DefaultLocation = location;
			resutil_item.Content = vbox;
			resutil_item.Visible = true;
			resutil_item.Icon = RedshiftCore.Resources.GetIcon("Icon.Brick.png");

			viewport.Add(plotContainer);
			scrolledWindow.ShadowType = ShadowType.EtchedIn;
			scrolledWindow.VscrollbarPolicy = PolicyType.Automatic;
			scrolledWindow.HscrollbarPolicy = PolicyType.Never;
			scrolledWindow.Add(viewport);
			// When the main window goes away, Close unsubscribes the meters and disposes the
			// providers.
			RedshiftCore.MainWindow.Window.Destroyed += Window_Destroyed;

			HBox hbdisplay = new HBox();
			hbdisplay.PackStart(Label.New("Display: "), false, false, 0);
			hbdisplay.PackStart(comboDisplay, true, true, 2);
			vbox.PackStart(hbdisplay, false, false, 0);

			vbox.PackStart(scrolledWindow, true, true, 2);
			// Mapping starts the update timer; unmapping lets it stop on its next tick.
			vbox.Mapped += ScrolledWindow_Mapped;
			vbox.Unmapped += ScrolledWindow_Unmapped;
			RedshiftCore.InitializeResourceUtilizationPad(this);

			ToggleAction show_resutil = padMenu.AppendToggleAction(
				"ResourceUtilization", Mono.Unix.Catalog.GetString("Resource utilization"), null, "Icon.Brick.png",
				Gdk.Key.R, Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask, PositionType.Left
			);
			// The action and the dock item mirror each other's visibility, so either the menu or
			// the dock can hide the pad.
			show_resutil.Activated += (a, b) => resutil_item.Visible = show_resutil.Active;
			resutil_item.VisibleChanged += (a, b) => show_resutil.Active = resutil_item.Visible;
			show_resutil.Active = resutil_item.Visible;

			// && binds tighter than ||, so this reads as (Windows and the exe in the system
			// folder) or (Unix and /usr/bin/nvidia-smi).
			Boolean NVSMIAvailable =
				RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows
				&& File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe"))
				|| RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix
				&& File.Exists("/usr/bin/nvidia-smi");

			monitorProviders = new IResourceMonitorProvider[]
			{
				NVSMIAvailable
					? (IResourceMonitorProvider)new NVIDIASMIMonitorProvider()
					: (IResourceMonitorProvider)new NVIDIAResourceMonitorProvider(),
				new CPUResourceMonitorProvider(),
			};
			ResourceCategory[] resourceCategories = new[]
			{
				ResourceCategory.Utilization,
				ResourceCategory.Temperature,
				ResourceCategory.UsedMemory,
				ResourceCategory.Power,
				ResourceCategory.FanSpeed,
			};
			// Only categories that some provider has a meter for get a combo entry; shownCategories
			// holds the category of each entry.
			List<ResourceCategory> shownCategories = new List<ResourceCategory>();
			foreach(ResourceCategory category in resourceCategories)
			{
				// The first meter found for a category across all providers supplies the combo
				// label's name and unit.
				ResourceMeter meter = monitorProviders
					.SelectMany(m => m.EnumerateMeters()).FirstOrDefault(m => m.resourceCategory == category);
				if(meter != null)
				{
					comboDisplay.AppendText(string.Format("{0} ({1})", meter.meterName, meter.unit));
					shownCategories.Add(category);
				}
			}
			comboDisplay.Changed += (a, b) =>
			{
				if(meters != null)
					Unsubscribe();

				// comboDisplay.Active indexes shownCategories, because entries were appended in
				// the same order as the categories were added there.
				meters = monitorProviders
					.SelectMany(m => m.EnumerateMeters()).Where(m => m.resourceCategory == shownCategories[comboDisplay.Active])
					.ToArray();
				UpdatePlots();
			};
			// Changing Active from its unset state raises Changed, which subscribes the first
			// category's meters and builds the initial plots.
			comboDisplay.Active = 0;

			vbox.ShowAll();
		}

		[GLib.ConnectBefore]
		private void Window_Destroyed(object sender, EventArgs e)
		{
			Close();
		}

		public void Close()
		{
			Unsubscribe();
			foreach(IResourceMonitorProvider monitorProvider in monitorProviders)
				monitorProvider.Dispose();
			// An empty array makes any later readout loop in OnUpdate iterate nothing.
			monitorProviders = new IResourceMonitorProvider[0];
		}

		public IEnumerable<IResourceMonitorProvider> ResourceMonitorProviders
		{
			get { return monitorProviders; }
		}
		
		private void UpdatePlots()
		{
			// Shared x values 0..99, one per sample; with one sample per second the plot spans
			// about 100 seconds.
			Matrix time = new Matrix(
				Enumerable.Range(0, 100).Select(v => (Double)v).ToArray(),
				new int[2] { 1, 100 });
			plotWidgets = new PlotWidget[meters.Length];
			serieVals = new Matrix[meters.Length];
			plotContainer.Clear();

			for(Int32 i = 0; i < meters.Length; i++)
			{
				ResourceMeter meter = meters[i];
				// globalId ties each meter's readings to plotWidgets[i] and serieVals[i] in
				// OnUpdate.
				meter.globalId = i;
				meter.monitor.Subscribe(meter);
				// Starts at all zeros, so a new plot shows a flat line until readings scroll in.
				serieVals[i] = new Matrix(Enumerable.Repeat(0, 100).Select(v => (Double)v).ToArray(), new int[2] { 1, 100 });
				PlotWidget plot = new PlotWidget(RendererTypes.Cairo)
				{
					HeightRequest = 160,
				};
				plot.Plot.title = String.Empty;
				
				plot.Plot.left_margin = 80;
				plot.Plot.right_margin = 30;
				plot.Plot.top_margin = 30;
				plot.Plot.bottom_margin = 30;

				plot.Plot.xaxis.label = Mono.Unix.Catalog.GetString("Time (s)");
				plot.Plot.yaxis.label = meter.deviceName;

				plot.Plot.xaxis.range.min = 0;
				plot.Plot.xaxis.range.max = 100;
				plot.Plot.xaxis.range.step = 50;
				plot.Plot.yaxis.range.min = 0;

				// Utilization (percent) and temperature readings get a fixed 0..100 axis in eight
				// steps of 12.5; other categories keep the plot's own maximum.
				if(meter.resourceCategory == ResourceCategory.Temperature || meter.resourceCategory == ResourceCategory.Utilization)
				{
					plot.Plot.yaxis.range.max = 100;
					plot.Plot.yaxis.range.step = 12.5;
				}

				plot.Plot.Series.Add(new Serie(time, serieVals[i])
				{
					line_width = 1,
				});
				plotWidgets[i] = plot;
				plotContainer.PackStart(plot, false, false, 0);
				plot.Show();
			}
		}

		private void Unsubscribe()
		{
			foreach(ResourceMeter meter in meters)
				meter.monitor.Unsubscribe(meter);
		}

		private void ScrolledWindow_Mapped(object sender, EventArgs e)
		{
			GLib.Timeout.Add(1000, OnUpdate);
			isMapped = true;
		}

		private void ScrolledWindow_Unmapped(object sender, EventArgs e)
		{
			isMapped = false;
		}

		private Boolean OnUpdate()
		{
			foreach(ResourceMeterValue value in monitorProviders.SelectMany(p => p.Readout()))
			{
				Int32 index = value.Meter.globalId;

				// Readings whose globalId is not below the current plot count are dropped; with
				// two plots, a meter still carrying globalId 2 from an earlier selection is
				// skipped.
				if(index < plotWidgets.Length)
				{
					PlotWidget plot = plotWidgets[index];
					Serie serie = plot.Plot.Series[0];

					// Shifts every sample one slot left, discarding index 0, then writes the
					// newest reading at the last index: with 100 samples, the old yvals[1] becomes
					// yvals[0] and the new value lands at yvals[99].
					for(Int32 i = 0; i < serie.yvals.Length - 1; i++)
						serie.yvals[i] = serie.yvals[i + 1];
					serie.yvals[serie.yvals.Length - 1] = value.Value;
					plotWidgets[index].Update();
				}
			}
			// Returning false removes this GLib timeout, so polling ends after an unmap; the next
			// map adds a fresh timer.
			return isMapped;
		}
	}
}
