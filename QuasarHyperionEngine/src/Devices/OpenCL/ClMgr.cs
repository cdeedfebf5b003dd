using System;
using System.Collections.Generic;
using OpenCL.Net;
using System.Linq;

namespace Quasar.HyperionEngine.Devices.OpenCL
{
    /// <summary>
    /// Manages OpenCL resources
    /// </summary>
    public static class ClMgr
    {

        /// <summary>
        /// Gets the number of OpenCL devices in the system.
        /// </summary>
        public static int NumDevices
        {

            get
            {

                try
                {

                    int numDevices = 0;

                    ErrorCode err;

                    // Ordinals count devices across all platforms in platform order, so a device's
                    // ordinal depends on how many devices earlier platforms report.
                    foreach (Platform p in Cl.GetPlatformIDs(out err))
                    {

                        numDevices += Cl.GetDeviceIDs(p, DeviceType.All, out err).Count();

                    }

                    return numDevices;

                }
                catch (Exception)
                {

                    // Any failure while enumerating, such as having no OpenCL runtime installed,
                    // is reported as zero devices rather than thrown.
                    return 0;

                }

            }

        }

        /// <summary>
        /// Gets a list of ordinals of devices in the system that satisfy the specified search criteria.
        /// </summary>
        /// <param name="attribute">Attribute to search for.</param>
        /// <param name="searchString">
        /// String used in the search. Devices that have the specified <paramref name="attribute"/> set to a value 
        /// containing this string will be returned. Case insensitive. If null, all devices are returned.
        /// </param>
        /// <returns>List of device ordinals that match the search criteria.</returns>
        public static IList<int> GetDeviceOrdinals(DeviceInfo attribute, string searchString)
        {

            ErrorCode err;

            // The ordinal advances for every device, matched or not, so returned ordinals stay
            // consistent with GetDeviceByOrdinal and NumDevices.
            int devIndex = 0;

            List<int> ordinals = new List<int>();

            // Both sides are upper-cased once so the Contains test is case insensitive.
            if (searchString != null)
                searchString = searchString.ToUpper();

            foreach (Platform p in Cl.GetPlatformIDs(out err))
            {

                foreach (Device dev in Cl.GetDeviceIDs(p, DeviceType.All, out err))
                {

                    // A null search string matches every device; the attribute is then never
                    // queried.
                    if (searchString == null) // return all devices if no search string is specified
                        ordinals.Add(devIndex);
                    else
                    { // search through device attribute for search string
                        string attributeString;

                        attributeString = Cl.GetDeviceInfo(dev, attribute, out err).ToString().ToUpper();

                        if (attributeString.Contains(searchString))
                            ordinals.Add(devIndex);

                    }

                    devIndex++;

                }

            }

            return ordinals;

        }

        /// <summary>
        /// Returns a list of OpenCL device ordinals of the NVidia devices in the system.
        /// </summary>
        /// <returns>List of device ordinals corresponding to NVidia devices in the system.</returns>
        public static IList<int> GetNVidiaDeviceOrdinals()
        {
            return GetDeviceOrdinals(DeviceInfo.Vendor, "NVIDIA");
        }

        /// <summary>
        /// Returns a list of OpenCL device ordinals of the Intel HD devices in the system.
        /// </summary>
        /// <returns>List of device ordinals corresponding to Intel HD devices in the system.</returns>
        public static IList<int> GetIntelHDDeviceOrdinals()
        {
            return GetDeviceOrdinals(DeviceInfo.Name, "HD Graphics");
        }

        /// <summary>
        /// Returns a list of OpenCL device ordinals of the Intel CPU devices in the system.
        /// </summary>
        /// <returns>List of device ordinals corresponding to Intel CPU devices in the system.</returns>
        public static IList<int> GetIntelCPUDeviceOrdinals()
        {
            return GetDeviceOrdinals(DeviceInfo.Name, "Intel(R) Core(TM)");
        }

        /// <summary>
        /// Returns a list of the ordinals of all OpenCL devices in the system.
        /// </summary>
        /// <returns>List of device ordinals.</returns>
        public static IList<int> GetAllDeviceOrdinals()
        {
            return GetDeviceOrdinals(DeviceInfo.Name, null);
        }

        /// <summary>
        /// Gets the OpenCL device object for the device with the requested ordinal.
        /// </summary>
        /// <param name="requestedOrdinal">Ordinal for devices on system.</param>
        /// <returns>OpenCLDevice object of the device with the specified ordinal.</returns>
        /// <exception cref="InvalidOperationException">Is thrown if the requested ordinal does not exist.</exception>
        public static Device GetDeviceByOrdinal(int requestedOrdinal)
        {

            ErrorCode err;
            int index = 0;

            foreach (Platform p in Cl.GetPlatformIDs(out err))
            {

                // Invalid platforms are skipped here but are still counted by NumDevices and
                // GetDeviceOrdinals, so ordinals can disagree when such a platform has devices.
                if (!Cl.IsValid(p))
                    continue; // invalid platform

                foreach (Device dev in Cl.GetDeviceIDs(p, DeviceType.All, out err))
                {

                    // The index is incremented on every device, so ordinal 0 is the first device
                    // of the first valid platform.
                    if (index++ == requestedOrdinal)
                        return dev;

                }

            }

            throw new InvalidOperationException(string.Format("The requested OpenCL device with ordinal {0} does not exist!", requestedOrdinal));

        }

        /// <summary>
        /// Returns a value indicating a specific aspect of an 
        /// OpenCL device.
        /// </summary>
        /// <typeparam name="T">Type of data that will be returned.</typeparam>
        /// <param name="openclDevice">OpenCL device to query.</param>
        /// <param name="info">Enumeration value indicating what data aspect to query.</param>
        /// <returns>Returns the requested data.</returns>
        /// <exception cref="OpenCL.Net.Cl.Exception">
        /// Is thrown if the OpenCL API fails for some reason.
        /// </exception>
        public static T GetDeviceProperty<T>(Device openclDevice, DeviceInfo info) where T : struct
        {

            ErrorCode err;

            // The info buffer is disposed after the value is cast out of it, so the returned value
            // must not refer to the buffer.
            using (InfoBuffer buf = Cl.GetDeviceInfo(openclDevice,
                info, out err))
            {

                VerifyErrorCode(err);

                return buf.CastTo<T>();

            }

        }

        /// <summary>
        /// Returns a value indicating a specific aspect of an 
        /// OpenCL device.
        /// </summary>
        /// <typeparam name="T">Type of data that will be returned.</typeparam>
        /// <param name="openclDevice">OpenCL device to query.</param>
        /// <param name="info">Enumeration value indicating what data aspect to query.</param>
        /// <param name="length">Number of elements to read (i.e., the length of the returned vector).</param>
        /// <returns>Returns the requested data.</returns>
        /// <exception cref="OpenCL.Net.Cl.Exception">
        /// Is thrown if the OpenCL API fails for some reason.
        /// </exception>
        public static T[] GetDeviceProperty<T>(Device openclDevice, DeviceInfo info, int length) where T : struct
        {

            ErrorCode err;

            using (InfoBuffer buf = Cl.GetDeviceInfo(openclDevice,
                info, out err))
            {

                VerifyErrorCode(err);

                return buf.CastToArray<T>(length);

            }

        }

        /// <summary>
        /// Returns a string-representation indicating a specific aspect of an 
        /// OpenCL device.
        /// </summary>
        /// <param name="openclDevice">OpenCL device to query.</param>
        /// <param name="info">Enumeration value indicating what data aspect to query.</param>
        /// <returns>Returns the requested data.</returns>
        public static string GetDeviceProperty(Device openclDevice, DeviceInfo info)
        {

            ErrorCode err;

            using (InfoBuffer buf = Cl.GetDeviceInfo(openclDevice,
                info, out err))
            {

                VerifyErrorCode(err);

                return buf.ToString();

            }

        }

        /// <summary>
        /// Any non-success code becomes a Cl.Exception carrying the code.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        internal static void VerifyErrorCode(ErrorCode errorCode)
        {

            if (errorCode != ErrorCode.Success)
                throw new Cl.Exception(errorCode, "OpenCL error: " + errorCode.ToString());

        }

        /// <summary>
        /// Returns the OpenCL context handle for the given computation engine.
        /// </summary>
        /// <param name="engine">IComputationEnginge object to query,</param>
        /// <returns>OpenCL context handle</returns>
        public static IntPtr GetOpenCLContext(Quasar.Computations.IComputationEngine engine)
        {
            // Only the first OpenCL device in the engine's pool is used; First throws if the pool
            // holds no ClDevice.
            ClDevice dev = ((ComputationEngine)engine).ClDevPool.Devices.OfType<ClDevice>().First();
            return Cl.GetHandle(dev.context);
        }

        /// <summary>
        /// Returns the valid OpenCL command queue handle for the given computation unit.
        /// The unit is specified by it's core ID. The core ID is relative to the ClDevice
        /// it is a part of.
        /// </summary>
        /// <param name="engine">IComputationEnginge object to query,</param>
        /// <param name="unitId">Core ID (relative to underlying ClDevice) of IComputationUnit object.</param>
        /// <returns>OpenCL command queue handle</returns>
        public static IntPtr GetOpenCLCommandQueue(Quasar.Computations.IComputationEngine engine, int unitId)
        {
            ClDevice dev = ((ComputationEngine)engine).ClDevPool.Devices.OfType<ClDevice>().First();
            // unitId indexes that first device's units; an out-of-range id throws from ElementAt.
            ClComputationUnit unit = (ClComputationUnit)dev.Units.ElementAt(unitId);
            return Cl.GetHandle(unit.CommandQueue);
        }

    }
}
