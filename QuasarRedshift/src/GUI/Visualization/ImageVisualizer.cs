/*
 * Provides two visualizers that turn a matrix runtime value into a widget: an image viewer and a
 * curve plot. For each, CanHandle decides first whether the value fits; CreateWidget then builds a
 * widget, and UpdateWidget refills an existing one with new data. The image path checks the shape,
 * squeezes out leading unit dimensions when needed, shows the matrix with a text overlay of the
 * shape and then releases the value. The plot path replaces the plot's series with the value drawn
 * as a curve, titled with the expression. Neither class keeps state between calls.
 */
using System;
using System.Linq;

using Gtk;

using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Redshift.Reflection;
using Quasar.Runtime.GUI.Drawing;
using Quasar.Runtime.GUI.ImageViewer;
using Quasar.Runtime.GUI.Widgets;

using Cairo;
using Quasar.Computations.Runtime;
using Image = Gtk.Image;
using Plot = Quasar.Runtime.GUI.Plot;
using Matrix = Quasar.Computations.Math.Matrix;

namespace Quasar.Redshift.GUI.Visualization
{
    public class ImageVisualizer : IVisualizer
    {
        #region IVisualizer implementation

        public ImageVisualizer() { }

        /// <summary>
        /// Only Image requests for matrix values whose shape passes IsSupportedFormat are accepted;
        /// the squeeze flag is not needed here.
        /// </summary>
        public bool CanHandle(QValue data, VisualizerTypes type)
        {
            Matrix mat = data.value as Matrix;

            if (type == VisualizerTypes.Image && data.type == QValue.Types.QVT_MATRIX)
            {
                bool requiresSqueeze;
                return IsSupportedFormat(mat, out requiresSqueeze);
            }
            return false;
        }

        /// <summary>
        /// Accepts a 2-D image whose third dimension holds 1, 3 or 4 channels. It also accepts
        /// shapes with leading unit dimensions, which must be squeezed first. requiresSqueeze is
        /// set only for those shapes. For example, a 1x480x640x3 value is squeezed before display.
        /// </summary>
        bool IsSupportedFormat(Matrix mat, out bool requiresSqueeze)
        {
            requiresSqueeze = false;
            // The direct case has no size limit beyond more than one row and column, with channels
            // taken from the third dimension, e.g. 480x640x3.
            if (mat.dim1 > 1 && mat.dim2 > 1 && IsSupportedNumChannels(mat.dim3))
                return true;

            // The squeezable cases need both image extents above 16, so 8x8x3 is accepted directly
            // while 1x8x8x3 is rejected.
            if (mat.dim1 == 1 && mat.dim2 > 16 && mat.dim3 > 16 && IsSupportedNumChannels(mat.length(3)))
            {
                // can be squeezed
                requiresSqueeze = true;
                return true;
            }
            // Each further case needs one more leading unit dimension and reads both extents and
            // the channel count one dimension index later.
            if (mat.dim1 == 1 && mat.dim2 == 1 && mat.dim3 > 16 && mat.length(3) > 16 && IsSupportedNumChannels(mat.length(4)))
            {
                // can be squeezed
                requiresSqueeze = true;
                return true;
            }
            if (mat.dim1 == 1 && mat.dim2 == 1 && mat.dim3 == 1 && mat.length(3) > 16 && mat.length(4) > 16 && IsSupportedNumChannels(mat.length(5)))
            {
                // can be squeezed
                requiresSqueeze = true;
                return true;
            }
            return false;
        }

        private bool IsSupportedNumChannels(int numCh)
        {
            return numCh == 1 || numCh == 3 || numCh == 4;
        }

        public Widget CreateWidget(QValue data, string expression, QObject propertyBag)
        {
            // Toolbar buttons are shown unless the property bag holds "showToolbarButtons" with a
            // false value.
            bool showToolbarButtons = !propertyBag.Contains("showToolbarButtons") || propertyBag["showToolbarButtons"].ToBoolean();
            // The shape is taken before squeezing, so the overlay shows it as evaluated, e.g.
            // "Dimensions: 1x480x640x3" rather than the squeezed shape.
            int[] dims = ((Matrix)data.value).dims;

            bool requiresSqueeze;
            if (IsSupportedFormat((Matrix)data.value, out requiresSqueeze) && requiresSqueeze)
            {
                SqueezeData(ref data);
            }

            ImageViewerWidget widget = new ImageViewerWidget((Matrix)data.value, showToolbarButtons, true);
            widget.AddVectorLayer(CreateVectorLayer(dims));
            CoreLibrary.Release(data);
            return widget;
        }

        public bool UpdateWidget(Widget widget, QValue data, string expression)
        {
            // Follows the same steps as CreateWidget but reuses the viewer: the image is replaced
            // and old overlays are cleared before the new shape layer is added, so layers do not
            // pile up. Any other widget type gives false.
            int[] dims = ((Matrix)data.value).dims;

            bool requiresSqueeze;
            if (IsSupportedFormat((Matrix)data.value, out requiresSqueeze) && requiresSqueeze)
            {
                SqueezeData(ref data);
            }

            ImageViewerWidget imageViewerWidget = widget as ImageViewerWidget;
            if (imageViewerWidget != null)
            {
                imageViewerWidget.Image = (Matrix)data.value;
                imageViewerWidget.ClearVectorLayers();
                imageViewerWidget.AddVectorLayer(CreateVectorLayer(dims));
                CoreLibrary.Release(data);
                return true;
            }

            return false;
        }

        private static void SqueezeData(ref QValue data)
        {
            // Disposes the input and points the caller's variable at the squeezed result, so after
            // the call data refers only to the squeezed value.
            QValue squeezed = CoreLibrary.squeeze(data);
            data.Dispose();
            data = squeezed;
        }

        VectorLayer CreateVectorLayer(int[] dims)
        {
            VectorLayer layer = new VectorLayer();
            layer.setbrushcolor("white");
            // Draws white text in a 300x20 box at (10,10), with the dimensions joined by "x".
            layer.drawstring(string.Format("Dimensions: {0}", string.Join("x", dims)), new Rectangle(10, 10, 300, 20));
            return layer;
        }

        #endregion
    }

    public class FuncPlotVisualizer : IVisualizer
    {
        #region IVisualizer implementation

        public FuncPlotVisualizer() { }

        public bool CanHandle(QValue data, VisualizerTypes type)
        {
            Matrix mat = data.value as Matrix;
            // Plot requests are accepted for matrices with at most 16 rows, at most 65536 columns
            // and a third dimension of exactly 1.
            return type == VisualizerTypes.Plot && data.type == QValue.Types.QVT_MATRIX
                && mat.dim1 <= 16 && mat.dim2 <= 65536 && mat.dim3 == 1;
        }

        public Widget CreateWidget(QValue data, string expression, QObject propertyBag)
        {
            PlotWidget plotWidget = new PlotWidget(RendererTypes.OpenGL);
            // Filling the new widget goes through UpdateWidget, so creating and updating draw the
            // same way.
            UpdateWidget(plotWidget, data, expression);
            return plotWidget;
        }

        public bool UpdateWidget(Widget widget, QValue data, string expression)
        {
            PlotWidget plotWidget = widget as PlotWidget;
            if (plotWidget == null)
                return false;

            Plot plot = plotWidget.Plot;
            plot.title = expression;

            // The series list is emptied first, so each update starts from nothing; the value is
            // then passed as a one-element argument array and drawn as a curve.
            plot.Series.Clear();
            UILibrary.plot_ProcessArgs(plot, Plot.PlotTypes.Curve, new QValue[] { data });

            plotWidget.QueueDraw();
            return true;
        }

        #endregion
    }
}
