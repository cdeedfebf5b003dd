namespace Quasar.Runtime.GUI.ImageViewer {
	using System.Collections.Generic;
	using OpenTK;
	using Quasar.Computations.Math;
	using Quasar.GUI;
	using Quasar.Runtime.GUI.Drawing;

	public enum RenderingModes {
		Mode2D,
		Mode3D,
	}

	/// <summary>
	/// Contract the image viewer reads its view state from; every member is read-only, so the
	/// viewer never changes the host through it.
	/// </summary>
	public interface IImageViewerHost {
		double Zoom { get; }
		double InternalZoom { get; }
		double HorizontalScrollPosition { get; }
		double VerticalScrollPosition { get; }
		/// <summary>
		/// Manual gamma correction specified by the user
		/// </summary>
		double ManualGamma { get; }

		/// <summary>
		/// Returns one Vector4 filter; CalculateColorMap returns an array of Vector4 entries.
		/// </summary>
		Vector4 CalculateColorFilter();
		Vector4[] CalculateColorMap();

		/// <summary>
		/// Processes the image
		/// </summary>
		/// <returns>Computed matrix</returns>
		Matrix ProcessImage();

		InterpolationModes InterpolationMode { get; }
		IEnumerable<MarkerPoint> Points { get; }
		IEnumerable<VectorLayer> VectorLayers { get; }
	}
}
