using System;
using System.Collections.Generic;
using Gtk;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.Visualization;

namespace Quasar.Redshift.QuasarLink
{
	/// <summary>
	/// Display functions that the IDE itself calls on values of the debugging session: imshow
	/// through the runtime's image display, and disp, which shows a value with the IDE's
	/// visualizers in a window of its own. The helpers work between Initialize (session start or
	/// variable reset) and Uninitialize (session end), which also closes the windows opened by disp.
	/// </summary>
	public class DebugLibrary
	{
		IEvaluationStack evaluationStack;
		IRuntimeReductionEngine reductionEngine;
		readonly List<Window> windows = new List<Window>();

		/// <summary>
		/// Binds the helpers to the evaluation stack and the reduction engine of the session.
		/// </summary>
		public void Initialize(IEvaluationStack evaluationStack, IRuntimeReductionEngine reductionEngine)
		{
			this.evaluationStack = evaluationStack;
			this.reductionEngine = reductionEngine;
		}

		/// <summary>
		/// Unbinds the helpers from the session and closes the windows that disp opened.
		/// </summary>
		public void Uninitialize()
		{
			evaluationStack = null;
			reductionEngine = null;
			foreach (var window in windows.ToArray())
				window.Destroy();
			windows.Clear();
		}

		void CheckSession(string function)
		{
			if (evaluationStack == null || reductionEngine == null)
				throw new InvalidOperationException(function + ": there is no debugging session!");
		}

		/// <summary>
		/// Shows an image like the imshow function of a program; a range with two elements gives
		/// the values shown as black and white, any other range scales to the data.
		/// </summary>
		public QValue imshow(QValue image, QValue range)
		{
			CheckSession("imshow");
			return new QValue(QValue.Types.QVT_UNTYPEDOBJECT, UILibrary.imshow(image, range));
		}

		/// <summary>
		/// Shows a value in a new window with the first visualizer that handles the requested
		/// kind of view (the visualization assistant when none does); widget is the view created.
		/// </summary>
		public void disp(QValue value, VisualizerTypes type, out Widget widget)
		{
			CheckSession("disp");
			IVisualizer visualizer = VariableWatchPad.GetVisualizer(value, type) ?? new VisualizationAssistant(value);
			widget = visualizer.CreateWidget(value, string.Empty, null);

			var window = new Window(Mono.Unix.Catalog.GetString("Data viewer")) { DefaultWidth = 640, DefaultHeight = 480 };
			window.Add(widget);
			window.Destroyed += (s, e) => windows.Remove(window);
			windows.Add(window);
			window.ShowAll();
		}
	}
}
