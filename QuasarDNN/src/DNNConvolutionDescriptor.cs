using GASS.CUDA.DNN;
using GASS.Types;
using Quasar.Computations;
using Quasar.TypeSystem;
using System;
using System.ComponentModel;

namespace Quasar.DNN
{
    /// <summary>
    /// The convolution settings passed to the cudnn_convolution_* functions: padding, stride and
    /// dilation per spatial dimension (2 values for 2D, 3 for 3D), the mode and the data type of
    /// the computation. The backward functions also keep here the algorithm and workspace size
    /// cuDNN chose for the last call.
    /// </summary>
    [ClassVisible("qdnn_conv_descriptor")]
    [Category("Machine Learning/Deep learning")]
    public class DNNConvolutionDescriptor : DNNDescriptor<ConvolutionDescriptor>
    {
        private int[] padding_ = { 0, 0 };
        private int[] stride_ = { 1, 1 };
        private int[] dilation_ = { 1, 1 };
        private cudnnConvolutionMode mode_ = cudnnConvolutionMode.CrossCorrelation;
        private cudnnDataType computeType;

        public cudnnConvolutionBwdDataAlgo _cudnnbwDataAlgo;
        public cudnnConvolutionBwdFilterAlgo _cudnnbwFilterAlgo;
        public SizeT bwDataWorkspaceSize;
        public SizeT bwFilterWorkspaceSize;

        /// <summary>
        /// The computation type starts as the engine's scalar type (double, otherwise float).
        /// </summary>
        public DNNConvolutionDescriptor()
        {
            IComputationEngine engine = CoreLibrary.ComputationEngine;
            computeType = engine != null && engine.TypeEnvironment.ScalarType == ScalarTypes.Double ? cudnnDataType.Double : cudnnDataType.Float;
        }

        [MemberVisible, Description("Zero padding per spatial dimension (default [0,0])")]
        public QValue padding
        {
            get { return new QValue(padding_); }
            set { padding_ = ToIntVector(value, "padding"); Invalidate(); }
        }

        [MemberVisible, Description("Filter stride per spatial dimension (default [1,1])")]
        public QValue stride
        {
            get { return new QValue(stride_); }
            set { stride_ = ToIntVector(value, "stride"); Invalidate(); }
        }

        [MemberVisible, Description("Filter dilation per spatial dimension (default [1,1])")]
        public QValue dilation
        {
            get { return new QValue(dilation_); }
            set { dilation_ = ToIntVector(value, "dilation"); Invalidate(); }
        }

        [MemberVisible, Description("'crosscorrelation' (default) or 'convolution' (flipped filter)")]
        public string mode
        {
            get { return Interface.EnumValueToString(mode_); }
            set { Interface.EnumValueFromString(value, out mode_); Invalidate(); }
        }

        [MemberVisible, Description("Data type of the computation: 'float', 'double' or 'half'")]
        public string computation_datatype
        {
            get { return Interface.EnumValueToString(computeType); }
            set { Interface.EnumValueFromString(value, out computeType); Invalidate(); }
        }

        public cudnnDataType GetCudnnDataTypeForConvDesc()
        {
            return computeType;
        }

        protected override void Apply(ConvolutionDescriptor descriptor)
        {
            if (stride_.Length != padding_.Length || dilation_.Length != padding_.Length)
                throw new ArgumentException("qdnn_conv_descriptor: padding, stride and dilation should have the same length!");
            if (padding_.Length == 2)
                descriptor.SetConvolution2dDescriptor(padding_[0], padding_[1], stride_[0], stride_[1], dilation_[0], dilation_[1], mode_, computeType);
            else
                descriptor.SetConvolutionNdDescriptor(padding_.Length, padding_, stride_, dilation_, mode_, computeType);
        }

        /// <summary>
        /// Lets cuDNN pick the fastest backward-data algorithm for these tensors and reads the
        /// workspace size it needs (_cudnnbwDataAlgo, bwDataWorkspaceSize).
        /// </summary>
        public void UpdateBackwardData(Interface.DNNContext ctx, FilterDescriptor wDesc, TensorDescriptor dyDesc, TensorDescriptor dxDesc)
        {
            ConvolutionDescriptor convDesc = GetDescriptor(ctx.deviceId);
            _cudnnbwDataAlgo = ctx.dnn.GetConvolutionBackwardDataAlgorithm(wDesc, dyDesc, convDesc, dxDesc, cudnnConvolutionBwdDataPreference.PreferFastest, 0);
            bwDataWorkspaceSize = ctx.dnn.GetConvolutionBackwardDataWorkspaceSize(wDesc, dyDesc, convDesc, dxDesc, _cudnnbwDataAlgo);
        }

        /// <summary>
        /// Lets cuDNN pick the fastest backward-filter algorithm for these tensors and reads the
        /// workspace size it needs (_cudnnbwFilterAlgo, bwFilterWorkspaceSize).
        /// </summary>
        public void UpdateBackwardFilter(Interface.DNNContext ctx, TensorDescriptor xDesc, TensorDescriptor dyDesc, FilterDescriptor dwDesc)
        {
            ConvolutionDescriptor convDesc = GetDescriptor(ctx.deviceId);
            _cudnnbwFilterAlgo = ctx.dnn.GetConvolutionBackwardFilterAlgorithm(xDesc, dyDesc, convDesc, dwDesc, cudnnConvolutionBwdFilterPreference.PreferFastest, 0);
            bwFilterWorkspaceSize = ctx.dnn.GetConvolutionBackwardFilterWorkspaceSize(xDesc, dyDesc, convDesc, dwDesc, _cudnnbwFilterAlgo);
        }
    }
}
