using Gtk;
using Quasar.Computations;

namespace Quasar.Redshift.GUI.Visualization
{
	/// <summary>
	/// Shows a value in the variable watch pad (or a debug tooltip) in one kind of view.
	/// </summary>
	public interface IVisualizer
	{
		/// <summary>Whether this visualizer shows <paramref name="data"/> in the view <paramref name="type"/>.</summary>
		bool CanHandle(QValue data, VisualizerTypes type);

		/// <summary>Creates the widget showing the value of <paramref name="expression"/>.</summary>
		Widget CreateWidget(QValue data, string expression, QObject propertyBag);

		/// <summary>Shows a new value in a widget made by this visualizer; false when it cannot.</summary>
		bool UpdateWidget(Widget widget, QValue data, string expression);
	}
}
