using System;
using System.Collections;
using System.Collections.Generic;
using Quasar.HyperionEngine.Devices.Managed;

namespace Quasar.HyperionEngine.MemoryResourceMgr
{
    /// <summary>
    /// Names a range of the engine's memory managers (by their index, see <see cref="IAllocator.Id"/>)
    /// together with the devices and the pool they serve. A pool of one memory manager has
    /// id_first == id_last; <see cref="All"/> covers every manager. Enumerating a pool yields
    /// the manager indices it covers, casting it to int gives its first index (-1 for null).
    /// </summary>
    public sealed class DeviceMemoryPool : IEnumerable<int>
    {
        private readonly IComputationDevice[] devices;
        private readonly MemoryPool pool;

        /// <summary>
        /// First and last memory manager index covered by this pool.
        /// </summary>
        public readonly int id_first;
        public readonly int id_last;

        private static readonly DeviceMemoryPool all = new DeviceMemoryPool(new IComputationDevice[0], MemoryPool.All, 0, int.MaxValue);

        public DeviceMemoryPool(IComputationDevice device, MemoryPool pool, int id)
            : this(new[] { device }, pool, id, id)
        {
        }

        public DeviceMemoryPool(IComputationDevice[] devices, MemoryPool pool, int id)
            : this(devices, pool, id, id)
        {
        }

        private DeviceMemoryPool(IComputationDevice[] devices, MemoryPool pool, int id_first, int id_last)
        {
            this.devices = devices;
            this.pool = pool;
            this.id_first = id_first;
            this.id_last = id_last;
        }

        /// <summary>
        /// The pool that covers the memory managers of every device.
        /// </summary>
        public static DeviceMemoryPool All
        {
            get { return all; }
        }

        /// <summary>
        /// The host (managed) memory pool of the current engine.
        /// </summary>
        public static DeviceMemoryPool Managed
        {
            get { return ComputationEngine.Current.ManagedDevPool; }
        }

        /// <summary>
        /// The memory pool of the given managed device.
        /// </summary>
        public static DeviceMemoryPool GetManaged(ManagedDevice device)
        {
            return device.GetMemoryManagers()[0].DeviceMemoryPool;
        }

        /// <summary>
        /// Devices that share the memory of this pool; the first is the primary one.
        /// </summary>
        public IComputationDevice[] Devices
        {
            get { return devices; }
        }

        /// <summary>
        /// The device that owns the memory, null for <see cref="All"/>.
        /// </summary>
        public IComputationDevice PrimaryDevice
        {
            get { return devices.Length > 0 ? devices[0] : null; }
        }

        /// <summary>
        /// Number of memory managers covered by this pool.
        /// </summary>
        public int NumDevices
        {
            get { return id_last == int.MaxValue ? ComputationEngine.Current.MemoryMgrs.Length - id_first : id_last - id_first + 1; }
        }

        public MemoryPool Pool
        {
            get { return pool; }
        }

        /// <summary>
        /// Tells whether the pool holds host memory of the managed device (manager index 0).
        /// </summary>
        public bool ContainsManagedDevice()
        {
            return id_first == 0;
        }

        /// <summary>
        /// Tells whether the memory manager with index id belongs to this pool.
        /// </summary>
        public bool Contains(int id)
        {
            return id >= id_first && id <= id_last;
        }

        /// <summary>
        /// The memory manager of the first index of this pool.
        /// </summary>
        public IMemoryMgr GetMemoryMgr(ComputationEngine engine)
        {
            return engine.MemoryMgrs[id_first];
        }

        public static explicit operator int(DeviceMemoryPool pool)
        {
            return pool == null ? -1 : pool.id_first;
        }

        #region IEnumerable Members

        /// <summary>
        /// Yields the covered memory manager indices; a range open to the end (as for
        /// <see cref="All"/>) stops at the number of managers of the current engine.
        /// </summary>
        public IEnumerator<int> GetEnumerator()
        {
            int last = id_last;
            if (last == int.MaxValue)
                last = ComputationEngine.Current.MemoryMgrs.Length - 1;
            for (int i = id_first; i <= last; i++)
                yield return i;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region Object Members

        public override bool Equals(object obj)
        {
            var other = obj as DeviceMemoryPool;
            return other != null && other.pool == pool && other.id_first == id_first && other.id_last == id_last;
        }

        public override int GetHashCode()
        {
            return ((int)pool * 397) ^ id_first ^ (id_last << 16);
        }

        public override string ToString()
        {
            if (pool == MemoryPool.All)
                return "all";
            string name = PrimaryDevice != null ? PrimaryDevice.Name : "?";
            return id_first == id_last
                ? String.Format("{0}:{1}[{2}]", name, pool, id_first)
                : String.Format("{0}:{1}[{2}-{3}]", name, pool, id_first, id_last);
        }

        #endregion
    }
}
