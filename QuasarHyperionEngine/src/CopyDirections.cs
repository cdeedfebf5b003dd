namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Direction of a device-to-device copy, seen from the device that is asked
    /// (<see cref="IComputationDevice.SupportsCopyToDevice(IComputationDevice, CopyDirections)"/>).
    /// </summary>
    public enum CopyDirections
    {
        /// <summary>The asked device reads from the other device.</summary>
        From,
        /// <summary>The asked device writes to the other device.</summary>
        To,
    }
}
