using GASS.CUDA.DNN;
using Quasar.Computations;
using Quasar.Computations.Math;
using System;
using System.ComponentModel;

namespace Quasar.DNN
{
    /// <summary>
    /// Common part of the cuDNN descriptor objects (qdnn_*_descriptor). The settings live in the
    /// object; the native descriptors are kept per DNN context (one per stream, indexed by
    /// DNNContext.deviceId), created on first use and written again after a setting changed.
    /// </summary>
    public abstract class DNNDescriptor<T> : QObject where T : class, IDisposable, new()
    {
        /// <summary>
        /// Layout of the data tensors the descriptor is used with; the functions build their
        /// tensor descriptors with it.
        /// </summary>
        public cudnnTensorFormat _dataTensorformat = cudnnTensorFormat.NCHW;

        private T[] descriptors = new T[0];
        private bool[] upToDate = new bool[0];

        [MemberVisible, Description("Layout of the data tensors: 'nchw' (default) or 'nhwc'")]
        public string tensor_format
        {
            get { return Interface.EnumValueToString(_dataTensorformat); }
            set { Interface.EnumValueFromString(value, out _dataTensorformat); }
        }

        /// <summary>
        /// Writes the settings into a native descriptor; the CUDA context it belongs to is current.
        /// </summary>
        protected abstract void Apply(T descriptor);

        /// <summary>
        /// Marks the native descriptors of all contexts out of date (called when a setting changes).
        /// </summary>
        protected void Invalidate()
        {
            Array.Clear(upToDate, 0, upToDate.Length);
        }

        /// <summary>
        /// Makes the native descriptor of the given context match the settings, creating it on
        /// first use.
        /// </summary>
        public void Update(int deviceId)
        {
            if (deviceId >= descriptors.Length)
            {
                int count = System.Math.Max(deviceId + 1, Interface.GetContextCount());
                Array.Resize(ref descriptors, count);
                Array.Resize(ref upToDate, count);
            }
            if (upToDate[deviceId])
                return;

            Interface.GetContext(deviceId).Select();
            if (descriptors[deviceId] == null)
                descriptors[deviceId] = new T();
            Apply(descriptors[deviceId]);
            upToDate[deviceId] = true;
        }

        /// <summary>
        /// The native descriptor of the given context, up to date with the settings.
        /// </summary>
        public T GetDescriptor(int deviceId)
        {
            Update(deviceId);
            return descriptors[deviceId];
        }

        /// <summary>
        /// Reads a vector setting (e.g. [1,1]) as integers.
        /// </summary>
        protected static int[] ToIntVector(QValue value, string name)
        {
            if (value.type != QValue.Types.QVT_MATRIX)
                throw new ArgumentException(string.Format("{0} should be a vector!", name));
            Matrix m = (Matrix)value;
            m.BeginRead();
            return (int[])GenericTypes.Cast(m.raw, typeof(int));
        }

        public override void Dispose()
        {
            for (int i = 0; i < descriptors.Length; i++)
                Interface.DisposeSafe(ref descriptors[i]);
            base.Dispose();
        }
    }
}
