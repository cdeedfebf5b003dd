using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Quasar.Runtime.GUI.Drawing;
using Quasar.UI;
using Quasar.UI.OpenGL;
using Quasar.UI.Win;
using Quasar.UI.Win.Controls;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The UI module (Quasar.UI.dll) through its functions: form() opens a qform, add_slider puts a
	/// qslider on it, and the slider's value, range and onchange event behave as documented; a qdisplay
	/// prints text, the screens are listed, and the module import exports the functions and classes.
	/// GTK runs on one thread of its own (UiThread); without a DISPLAY an Xvfb server is started.
	/// </summary>
	[Collection("GTK")]
	public class UITests
	{
		[Fact]
		public void FormWithSlider()
		{
			UiThread.Run(() =>
			{
				Form frm = Interface.form(new QValue("Slider test"));
				Assert.NotNull(frm);
				Slider slider = frm.add_slider("gain", 0.25, 0.0, 1.0);
				UiThread.Pump();

				Assert.True(frm.visible);
				Assert.Equal(0, frm.closed());
				Assert.StartsWith("Slider test", frm.title);
				Assert.Same(frm, slider.parent);
				Assert.Same(frm.Widget, slider.Widget.Toplevel);
				Assert.True(slider.Widget.IsRealized);

				Assert.Equal("gain", slider.text);
				Assert.Equal(0.0, slider.minvalue);
				Assert.Equal(1.0, slider.maxvalue);
				Assert.Equal(0.25, slider.value, 6);
				// Values outside the range are clamped; GTK keeps the value one page (a thousandth of the
				// range) below the upper bound.
				slider.value = 3;
				Assert.Equal(0.999, slider.value, 6);
				slider.value = -1;
				Assert.Equal(0.0, slider.value, 6);
				slider.value = 0.5;
				Assert.Equal(0.5, slider.value, 6);

				frm.close();
				UiThread.Pump();
				Assert.Equal(1, frm.closed());
				Assert.False(frm.visible);
			});
		}

		/// <summary>
		/// On a form opened with show:=false, the slider reads its default value, and a value set
		/// before the form is shown is the one it shows.
		/// </summary>
		[Fact]
		public void SliderValueBeforeTheFormIsShown()
		{
			UiThread.Run(() =>
			{
				Form frm = Interface.form(new QValue("Hidden"), (QValue)new QNamedParam("show", new QValue(false)));
				Slider slider = frm.add_slider("gain", 0.25, 0.0, 1.0);
				Assert.Equal(0.25, slider.value, 6);
				slider.value = 0.5;
				frm.show();
				UiThread.Pump();
				Assert.Equal(0.5, slider.value, 6);

				frm.close();
				UiThread.Pump();
			});
		}

		[Fact]
		public void SliderRaisesOnchangeForUserChangesOnly()
		{
			UiThread.Run(() =>
			{
				UiThread.EnsureEngine();
				Form frm = Interface.form(new QValue("Events"));
				Slider slider = frm.add_slider("level", 0, 0, 10);
				UiThread.Pump();

				int changes = 0;
				slider.onchange.evt += args => changes++;

				// Set from code: no event.
				slider.value = 4;
				Assert.Equal(0, changes);

				// Moved through the GTK scale, as the user does: one event.
				var scale = FindChild<Gtk.Scale>(slider.Widget);
				scale.Value = 7;
				UiThread.Pump();
				Assert.Equal(1, changes);
				Assert.Equal(7.0, slider.value, 6);

				frm.close();
				UiThread.Pump();
			});
		}

		[Fact]
		public void ScreensAreListed()
		{
			UiThread.Run(() =>
			{
				UiThread.EnsureEngine();
				Screen scr = Interface.default_screen();
				Assert.True(scr.width > 0 && scr.height > 0);

				Matrix screens = Interface.get_screens();
				Assert.Equal(1, screens.dim1);
				Assert.True(screens.dim2 >= 1);

				Matrix monitors = scr.monitors;
				Assert.Equal(0, monitors.numel % 4);
				Assert.True(monitors.numel >= 4);
			});
		}

		[Fact]
		public void DisplayPrintsText()
		{
			UiThread.Run(() =>
			{
				Form frm = Interface.form(new QValue("Display"));
				Display display = frm.add_display();
				display.print(new QValue("hello"), new QValue(" world"));
				display.print(new QValue("again"));
				UiThread.Pump();

				var text = FindChild<Gtk.TextView>(display.Widget);
				Assert.NotNull(text);
				Assert.Equal("hello world\nagain\n", text.Buffer.Text);

				frm.close();
				UiThread.Pump();
			});
		}

		[Fact]
		public void ComboBoxWithoutItemsKeepsItsSelection()
		{
			UiThread.Run(() =>
			{
				UiThread.EnsureEngine();
				var combo = new ComboBox();
				combo.selectedtext = "first";
				Assert.Equal(-1, combo.selectedindex);
			});
		}

		[Fact]
		public void DisplayAspectIsClearedWithZero()
		{
			UiThread.Run(() =>
			{
				Form frm = Interface.form(new QValue("Aspect"));
				Display display = frm.add_display();
				UiThread.Pump();

				display.set_aspect(1.5);
				Assert.Equal(1.5, display.get_aspect());
				display.set_aspect(0);
				Assert.Equal(0.0, display.get_aspect());
				// The current cell is empty: its aspect is stored for when it gets a widget.
				display.set_subplot_aspect(0);

				frm.close();
				UiThread.Pump();
			});
		}

		[Fact]
		public void VectorLayer3dDrawsFromAnOffsetWithoutCount()
		{
			UiThread.Run(() =>
			{
				UiThread.EnsureEngine();
				var layer = new GL3dVectorLayer();
				Matrix p = CoreLibrary.ComputationEngine.MatrixFactory.New(AllocationFlags.None, new[] { 0f, 0f, 0f, 1f, 1f, 1f }, 2, 3);
				var args = new[] { new QValue(QValue.Types.QVT_MATRIX, p), new QValue(3.0) };
				layer.drawpoints(args);
				layer.fillvoxels(args);
				layer.clear();
				p.Release();
			});
		}

		[Fact]
		public void VectorLayerClearReleasesTheImagesItDrew()
		{
			UiThread.Run(() =>
			{
				UiThread.EnsureEngine();
				Matrix img = CoreLibrary.ComputationEngine.MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, typeof(float), 4, 4, 3);
				Matrix location = CoreLibrary.ComputationEngine.MatrixFactory.New(AllocationFlags.None, new[] { 1f, 1f }, 1, 2);
				var layer = new VectorLayer();
				layer.drawimage(location, img);
				// Painting creates the layer's image for the surface, which holds the matrix too.
				using (var target = new Cairo.ImageSurface(Cairo.Format.Rgb24, 8, 8))
				using (var g = new Cairo.Context(target))
				using (var surf = new CairoDrawingSurface2D(g, 8, 8, false))
					layer.Paint(surf, new Cairo.Rectangle(0, 0, 8, 8));

				// clear gives back what the layer held; the program's own reference stays valid.
				layer.clear();
				Assert.False(img.IsDisposed);
				img.Release();
				Assert.True(img.IsDisposed);
				location.Release();
			});
		}

		[Fact]
		public void OpenGLDisplayRasterizesLayersAtTheImageSize()
		{
			UiThread.Start();
			string output = ModuleProgramTests.Run(@"import ""Quasar.UI.dll""
type vtx : class
    position : vec3
end
frm = form(""gl"")
d = frm.add_display()
gl = d.create_opengl_renderer()
frm.show()
gl.background_color = [0,0,1,1]
gl.draw_backfaces = true
V = vec[vtx](3)
V[0] = vtx(position:=[-0.9,0,-0.9])
V[1] = vtx(position:=[-0.8,0,-0.9])
V[2] = vtx(position:=[-0.9,0,-0.8])
corner = qvectorlayer3d()
corner.filltriangles(V)
gl.add(corner, ""layer"")
layer = qvectorlayer3d()
layer.setcolor([1,0,0,1])
P = [[-0.5,0,-0.5], [0.5,0,-0.5], [0.5,0,0.5], [-0.5,0,0.5]]
layer.fillindexedtriangles(P, int([0,1,2, 0,2,3]))
gl.add(layer, ""layer"")
c = zeros(64,64,3)
gl.rasterize(c, zeros(64,64,1))
print ""quad: "", c[40,24,:], "" "", c[24,40,:], "" background: "", c[2,2,:]
frm.close()
");
			// A square of two triangles in the middle of a 64x64 image, on the blue background; the
			// small triangle of vertex records is drawn before it.
			Assert.Contains("quad: [1, 0, 0] [1, 0, 0] background: [0, 0, 1]", output);
		}

		[Fact]
		public void ModuleExportsFunctionsAndClasses()
		{
			var rec = new ImportRecorder();
			var asm = typeof(Interface).Assembly;
			ExternalInterface.ImportDllModule(asm.Location, rec, null, null, asm, false, false);

			foreach (var f in new[] { "form", "msgbox", "default_screen", "get_screens", "uigetdir", "uigetfile", "uiputfile" })
				Assert.Contains(f, rec.Functions);
			foreach (var c in new[] { "qcontrol", "qcontrolcontainer", "qform", "qscreen", "qslider", "qcheckbox", "qbutton", "qdisplay", "qgldisplay", "qvectorlayer3d" })
				Assert.True(rec.Types.ContainsKey(c), c + " is not exported");
			foreach (var m in new[] { "add_slider", "add_checkbox", "add_button", "add_display" })
				Assert.Contains("qcontrolcontainer." + m, rec.Methods);
			Assert.Contains("qform.wait", rec.Methods);
		}

		/// <summary>
		/// Records what a module import announces: functions, classes and their methods.
		/// </summary>
		class ImportRecorder : IModuleImportInterface
		{
			public readonly HashSet<string> Functions = new HashSet<string>();
			public readonly HashSet<string> Methods = new HashSet<string>();
			public readonly Dictionary<string, QTypeInfo> Types = new Dictionary<string, QTypeInfo>();

			public void OnFunctionImport(string name, TypedMethodInfo methodInfo, string moduleFileName, bool isOverloaded) { Functions.Add(name); }
			public void OnVariableImport(string name, QValue value, QTypeInfo type)
			{
				if (value.type == QValue.Types.QVT_TYPEINFO)
					Types[name] = (QTypeInfo)value.value;
			}
			public void OnClassImport(TypedObjectInfo objectInfo) { }
			public void OnMethodImport(TypedObjectInfo objectInfo, TypedMethodInfo methodInfo, MethodInfo dotNetMethod) { Methods.Add(objectInfo.name + "." + dotNetMethod.Name); }
			public void OnFieldImport(TypedObjectInfo objectInfo, TypedFieldInfo fieldInfo, MemberInfo dotNetField) { }
			public bool FindType(string typeName, out QTypeInfo typeInfo) { return Types.TryGetValue(typeName, out typeInfo); }
			public T QueryObject<T>() where T : class { return null; }
			public void OnBeginModule(Type type) { }
			public void OnEndModule() { }
		}

		static T FindChild<T>(Gtk.Widget w) where T : Gtk.Widget
		{
			if (w is T)
				return (T)w;
			var c = w as Gtk.Container;
			if (c != null)
				foreach (Gtk.Widget child in c.Children)
				{
					var found = FindChild<T>(child);
					if (found != null)
						return found;
				}
			return null;
		}
	}

	/// <summary>
	/// The tests that use the runtime's global state (its main thread, GTK, the debugging directory)
	/// run one after the other in this collection. Its fixture starts the GTK thread before any of them
	/// runs, so that thread (not a test thread) becomes the runtime's main thread.
	/// </summary>
	[CollectionDefinition("GTK")]
	public class GtkCollection : ICollectionFixture<GtkCollection.GtkThread>
	{
		public class GtkThread
		{
			public GtkThread() { UiThread.Start(); }
		}
	}

	/// <summary>
	/// The thread that owns GTK for the UI tests: it starts Xvfb when there is no DISPLAY, initializes
	/// GTK through the runtime (so it becomes the runtime's main thread) and runs the actions handed to
	/// it, one at a time.
	/// </summary>
	static class UiThread
	{
		static readonly BlockingCollection<System.Action> work = new BlockingCollection<System.Action>();
		static Thread thread;
		static Process xvfb;
		static Exception initError;

		static readonly ManualResetEventSlim started = new ManualResetEventSlim();

		/// <summary>
		/// Starts the GTK thread (once) and waits until it has initialized GTK and the runtime;
		/// an initialization error is reported by the UI tests.
		/// </summary>
		public static void Start()
		{
			lock (work)
			{
				if (thread == null)
				{
					thread = new Thread(Loop) { IsBackground = true, Name = "GTK" };
					thread.Start();
				}
			}
			Assert.True(started.Wait(TimeSpan.FromSeconds(30)), "The GTK thread did not start in time.");
		}

		public static void Run(System.Action action)
		{
			Start();
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				work.Add(() =>
				{
					try
					{
						if (initError != null)
							throw new InvalidOperationException(initError.Message, initError);
						action();
					}
					catch (Exception e) { error = e; }
					finally { done.Set(); }
				});
				Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "The GTK thread did not finish in time.");
			}
			if (error != null)
				throw new Exception("On the GTK thread: " + error.Message, error);
		}

		/// <summary>
		/// Handles the pending GTK events (and those they cause), so that shown windows are realized.
		/// </summary>
		public static void Pump()
		{
			for (int i = 0; i < 20; i++)
			{
				while (Gtk.Application.EventsPending())
					Gtk.Application.RunIteration(false);
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// A CPU computation engine for the functions that create matrices or fire events.
		/// </summary>
		public static void EnsureEngine()
		{
			IComputationEngine ce = CoreLibrary.ComputationEngine;
			if (ce == null)
			{
				var settings = new RuntimeSettings { TypeEnvironment = new TypeEnvironment() };
				ce = RuntimeSystem.CreateComputationEngine(RuntimeSystem.ComputationPreference.CPU, settings);
				CoreLibrary.run(ce, ce.EvaluationStack);
			}
			Interface.run(ce, ce.EvaluationStack);
		}

		static void Loop()
		{
			try
			{
				if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
					StartXvfb();
				RuntimeSystem.Initialize();
				if (!RuntimeSystem.InitializeGtk())
					throw new InvalidOperationException("GTK could not be initialized on " + Environment.GetEnvironmentVariable("DISPLAY"));
				if (!RuntimeSystem.IsMainThread())
					throw new InvalidOperationException("Another thread initialized the runtime first; the UI tests need to own its main thread.");
			}
			catch (Exception e)
			{
				initError = e;
			}
			started.Set();
			// Between the actions the GTK loop runs, as on the runtime's main thread: work that other
			// threads post to it (Gtk.Application.Invoke) is done.
			while (true)
			{
				System.Action item;
				if (work.TryTake(out item, 10))
					item();
				else if (initError == null)
					while (Gtk.Application.EventsPending())
						Gtk.Application.RunIteration(false);
			}
		}

		static void StartXvfb()
		{
			for (int n = 90; n < 110; n++)
			{
				if (File.Exists("/tmp/.X11-unix/X" + n) || File.Exists("/tmp/.X" + n + "-lock"))
					continue;
				xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + n + " -screen 0 1280x1024x24 -nolisten tcp -terminate")
				{
					UseShellExecute = false,
					RedirectStandardError = true,
				});
				for (int t = 0; t < 100 && !File.Exists("/tmp/.X11-unix/X" + n) && !xvfb.HasExited; t++)
					Thread.Sleep(50);
				if (xvfb.HasExited)
					continue;
				Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
				// -terminate: Xvfb ends when its last client (this process's GTK) disconnects, also when the
				// test host is ended without ProcessExit. SIGTERM (not Kill) lets Xvfb remove its socket and lock file.
				AppDomain.CurrentDomain.ProcessExit += (s, e) => Process.Start("kill", xvfb.Id.ToString()).WaitForExit();
				return;
			}
			throw new InvalidOperationException("Could not start Xvfb (package xvfb).");
		}
	}
}
