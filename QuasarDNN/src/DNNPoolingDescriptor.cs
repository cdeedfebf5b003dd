using GASS.CUDA.DNN;
using Quasar.Computations;
using System;
using System.ComponentModel;

namespace Quasar.DNN
{
    /// <summary>
    /// The pooling settings passed to the cudnn_pooling_* functions: the mode, and the window,
    /// padding and stride per spatial dimension (2 values for 2D pooling, 3 for 3D).
    /// </summary>
    [ClassVisible("qdnn_pooling_descriptor")]
    [Category("Machine Learning/Deep learning")]
    public class DNNPoolingDescriptor : DNNDescriptor<PoolingDescriptor>
    {
        private int[] window_ = { 2, 2 };
        private int[] padding_ = { 0, 0 };
        private int[] stride_ = { 2, 2 };
        private cudnnPoolingMode mode_ = cudnnPoolingMode.Max;

        /// <summary>
        /// Number of spatial dimensions pooled over (2 or 3), given by the window.
        /// </summary>
        public int dims
        {
            get { return window_.Length; }
        }

        [MemberVisible, Description("'max' (default), 'averagecountincludepadding', 'averagecountexcludepadding' or 'maxdeterministic'")]
        public string mode
        {
            get { return Interface.EnumValueToString(mode_); }
            set { Interface.EnumValueFromString(value, out mode_); Invalidate(); }
        }

        [MemberVisible, Description("Pooling window per spatial dimension (default [2,2])")]
        public QValue window
        {
            get { return new QValue(window_); }
            set { window_ = ToIntVector(value, "window"); Invalidate(); }
        }

        [MemberVisible, Description("Zero padding per spatial dimension (default [0,0])")]
        public QValue padding
        {
            get { return new QValue(padding_); }
            set { padding_ = ToIntVector(value, "padding"); Invalidate(); }
        }

        [MemberVisible, Description("Window stride per spatial dimension (default [2,2])")]
        public QValue stride
        {
            get { return new QValue(stride_); }
            set { stride_ = ToIntVector(value, "stride"); Invalidate(); }
        }

        protected override void Apply(PoolingDescriptor descriptor)
        {
            if (padding_.Length != window_.Length || stride_.Length != window_.Length)
                throw new ArgumentException("qdnn_pooling_descriptor: window, padding and stride should have the same length!");
            if (window_.Length == 2)
                descriptor.SetPooling2dDescriptor(mode_, cudnnNanPropagation.NotPropagateNan, window_[0], window_[1], padding_[0], padding_[1], stride_[0], stride_[1]);
            else
                descriptor.SetPoolingNdDescriptor(mode_, cudnnNanPropagation.NotPropagateNan, window_.Length, window_, padding_, stride_);
        }
    }
}
