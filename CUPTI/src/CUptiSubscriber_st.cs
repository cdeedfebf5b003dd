namespace CUPTI
{
    using global::System;

    /// <summary>
    /// Opaque subscriber handle (CUpti_SubscriberHandle) returned by cuptiSubscribe. The wrapper
    /// only carries the native address; CUPTI owns what it points to.
    /// </summary>
    public unsafe class CUptiSubscriber_st
    {
        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps the handle value; a null pointer leaves __Instance at zero.
        /// </summary>
        public CUptiSubscriber_st(void* native)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
    }
}
