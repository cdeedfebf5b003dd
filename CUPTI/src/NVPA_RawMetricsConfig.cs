namespace CUPTI
{
    using global::System.Runtime.InteropServices;

    public unsafe partial class NVPA_RawMetricsConfig
    {
        /// <summary>
        /// The native type is opaque: only pointers to it are passed, so its managed image has
        /// no fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 1)]
        public partial struct __Internal
        {
        }
    }
}
