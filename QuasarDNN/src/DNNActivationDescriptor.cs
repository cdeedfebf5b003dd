using GASS.CUDA.DNN;
using Quasar.Computations;
using System.ComponentModel;

namespace Quasar.DNN
{
    /// <summary>
    /// The activation settings passed to the cudnn_activation_* functions: the activation
    /// function and its coefficient.
    /// </summary>
    [ClassVisible("qdnn_activation_descriptor")]
    [Category("Machine Learning/Deep learning")]
    public class DNNActivationDescriptor : DNNDescriptor<ActivationDescriptor>
    {
        private cudnnActivationMode mode_ = cudnnActivationMode.Relu;
        private double coef_;

        [MemberVisible, Description("'relu' (default), 'sigmoid', 'tanh', 'clippedrelu', 'elu' or 'identity'")]
        public string mode
        {
            get { return Interface.EnumValueToString(mode_); }
            set { Interface.EnumValueFromString(value, out mode_); Invalidate(); }
        }

        [MemberVisible, Description("The clipping threshold of 'clippedrelu', or the alpha of 'elu'")]
        public double coef
        {
            get { return coef_; }
            set { coef_ = value; Invalidate(); }
        }

        protected override void Apply(ActivationDescriptor descriptor)
        {
            descriptor.SetActivationDescriptor(mode_, cudnnNanPropagation.NotPropagateNan, coef_);
        }
    }
}
