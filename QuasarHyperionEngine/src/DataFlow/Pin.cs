/*
 * Keeps one shared pin per pinnable object, or per graph when the object belongs to one, on one or
 * more device memory pools, and counts its references, readers and writers. Get reuses the pin
 * stored on the object and adds the new pool if it is not already locked there, or creates a new
 * pin and stores it on the object. Wrapper gives computations a pin together with raw device
 * pointers. Apply links a command to the pin and reports the pinned state to the object. Each Get
 * must be balanced by a Dispose, and the last Dispose unpins every locked pool and clears the
 * object's Pin slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using Quasar.Utils;


namespace Quasar.HyperionEngine.DataFlow
{
    /// <summary>
    /// A pin of a virtual memory object which is transferred to a device and is locked there.
    /// The pin is released on a certain event or when manually disposed by the application.
    /// </summary>
    public sealed class Pin : IDisposable
    {
        /// <summary>
        /// The pinned handle, which is the object's graph when it has one. It gets Addref in the
        /// constructor and Release in the final Dispose.
        /// </summary>
        private readonly IPinnable obj;
        /// <summary>
        /// Count of users that write. ReadWriteMode and Apply only check whether it is above zero.
        /// </summary>
        private int writeCount;
        /// <summary>
        /// Count of users that read. ReadWriteMode only checks whether it is above zero.
        /// </summary>
        private int readCount;
        /// <summary>
        /// markDirty and noCopy hold only the mode of the most recent Get and are overwritten on
        /// each call, not merged.
        /// </summary>
        private bool markDirty;
        private bool noCopy;
        /// <summary>
        /// A pin on one pool uses singleLock alone. When LockAdd adds a second, distinct pool, both
        /// move into locks and singleLock becomes null, so only one of the two fields is in use at
        /// a time.
        /// </summary>
        private MemoryResourceMgr.DeviceMemoryPool singleLock = null;
        private List<MemoryResourceMgr.DeviceMemoryPool> locks = null;
        /// <summary>
        /// Starts at 1 for the Get that creates the pin. Later Gets and each concurrent Wrapper add
        /// one, and the teardown in Dispose runs only when the count reaches zero.
        /// </summary>
        private int refCount = 1;
        /// <summary>
        /// Commands that have applied this pin. SyncHost waits on them, and Dispose(cmd, mode)
        /// removes one of them.
        /// </summary>
        private readonly List<Command> cmds = new List<Command>();

        private Pin(IPinnableObject obj, MemoryResourceMgr.DeviceMemoryPool target, Computations.ReadWriteModes readWriteMode)
        {
            this.singleLock = target;

            // Objects in the same graph resolve to the graph, so they share a single pin and a
            // single Addref.
            this.obj = (IPinnable)obj.Graph ?? obj;            
            this.obj.Addref();

            // For example, WriteOnly gives writeCount 1, readCount 0, markDirty true and noCopy
            // true, while ReadWrite gives both counts 1, markDirty true and noCopy false.
            if (readWriteMode.HasFlag(Computations.ReadWriteModes.WriteOnly))
                writeCount++;
            if (readWriteMode.HasFlag(Computations.ReadWriteModes.ReadOnly))
                readCount++;
            markDirty = readWriteMode.HasFlag(Computations.ReadWriteModes.WriteOnly);
            noCopy = !readWriteMode.HasFlag(Computations.ReadWriteModes.ReadOnly);

            ComputationEngine.Log(LogMsg.Pinning, "oid {0} ### creating pin RW={1} (target {2})", 
                this.obj.GetOid(), readWriteMode, target);       
        }

        public static Pin Get(IPinnableObject obj, MemoryResourceMgr.DeviceMemoryPool target, Computations.ReadWriteModes readWriteMode)
        {        
            // Resolves the handle the same way as the constructor, so that every object of a graph
            // finds the same stored pin.
            var handle = (IPinnable)obj.Graph ?? obj;
            var pin = handle.Pin;
            if (pin != null)
            {
                // Each extra Get adds one reference, which must be balanced by one Dispose.
                pin.refCount++;
                if (readWriteMode.HasFlag(Computations.ReadWriteModes.WriteOnly))
                    Interlocked.Increment(ref pin.writeCount);
                if (readWriteMode.HasFlag(Computations.ReadWriteModes.ReadOnly))
                    Interlocked.Increment(ref pin.readCount);
                pin.markDirty = readWriteMode.HasFlag(Computations.ReadWriteModes.WriteOnly);
                pin.noCopy = !readWriteMode.HasFlag(Computations.ReadWriteModes.ReadOnly);

                ComputationEngine.Log(LogMsg.Pinning, "oid {0} ### adding pinning target RW={1} (target {2})", handle.GetOid(), pin.writeCount, target);
                // Pools are treated as duplicates when both Devices and Pool match, so pinning
                // twice to the same pool adds no second lock entry.
                if (!pin.LockExists(target))
                    pin.LockAdd(target);
                return pin;
            }
            else
            {
                pin = new Pin(obj, target, readWriteMode);
                // Stores the pin on the handle so that the next Get reuses it; the final Dispose
                // sets the slot back to null.
                pin.obj.Pin = pin;
                return pin;
            }            
        }

        /// <summary>
        /// A value of true maps to ReadWrite and false maps to ReadOnly.
        /// </summary>
        public static Pin Get(IPinnableObject obj, MemoryResourceMgr.DeviceMemoryPool target, bool readWriteMode)
        {
            return Get(obj, target, readWriteMode ? Computations.ReadWriteModes.ReadWrite : Computations.ReadWriteModes.ReadOnly);
        }

        private bool LockExists(MemoryResourceMgr.DeviceMemoryPool target)
        {
            if (singleLock != null)
                return (singleLock.Devices == target.Devices && singleLock.Pool == target.Pool);

            for (int i=0; i<locks.Count; i++)
                if (locks[i].Devices == target.Devices && locks[i].Pool == target.Pool)
                    return true;
            return false;
        }

        private void LockAdd(MemoryResourceMgr.DeviceMemoryPool target)
        {
            if (singleLock != null)
            {
                locks = new List<MemoryResourceMgr.DeviceMemoryPool>();
                locks.Add(singleLock);
                singleLock = null;
            }
            locks.Add(target);            
        }

        /// <summary>
        /// Readers add 1 and writers add 2 before the cast. For example, readCount 2 with
        /// writeCount 0 gives 1, and readCount 1 with writeCount 1 gives 3.
        /// </summary>
        public Computations.ReadWriteModes ReadWriteMode { get { return (Computations.ReadWriteModes)((readCount > 0 ? 1 : 0) | (writeCount > 0 ? 2 : 0)); } }
        public bool MarkDirty { get { return markDirty; } }
        public bool NoCopy { get { return noCopy; } }
        public ICollection<Command> Cmds { get { return cmds; } }
        public int Oid { get { return obj.GetOid(); } }

        sealed internal class Wrapper : Computations.IPin
        {
            public Pin pin;
            public readonly IPinnableObject obj;
            public readonly MemoryResourceMgr.DeviceMemoryPool devMemPool;

            public Wrapper(ComputationEngine engine, IPinnableObject obj, MemoryResourceMgr.DeviceMemoryPool devMemPool, Computations.ReadWriteModes readWriteMode)
            {
                this.obj = obj;
                this.pin = Pin.Get(obj, devMemPool, readWriteMode);
                this.devMemPool = devMemPool;
                // In concurrent mode the wrapper takes a second reference on top of the one from
                // Get and gives the pin to a Command on the pool's primary device. Otherwise it
                // allocates and transfers right here in the constructor.
                if (engine.RuntimeSettings.EnableConcurrentKernelExecution)
                {
                    pin.refCount++;
                    using (var cmd = new Command(engine, devMemPool.PrimaryDevice))
                        cmd.Add(pin, devMemPool.Pool);
                }
                else
                {
                    // Allocates only when the pool has no allocation yet, and transfers only when
                    // IsTransferNeeded says so. IsNoCopy passes true only for a pure WriteOnly
                    // mode.
                    if (!((IPinnable)obj).IsAllocated(devMemPool))
                        ((IPinnable)obj).AcquireDeviceResources(devMemPool);
                    if (((IPinnable)obj).IsTransferNeeded(devMemPool))
                        ((IPinnable)obj).TransferTo(devMemPool, null, Pin.IsNoCopy(readWriteMode));
                }

                // Any mode that includes writing marks the pool dirty, in both branches.
                if (readWriteMode.HasFlag(Computations.ReadWriteModes.WriteOnly))
                    ((IPinnable)obj).MarkDirty(devMemPool);
            }

            /// <summary>
            /// Converts the unified pointer to the raw form for the requested API. An unlisted
            /// pointer type, or a zero raw pointer, throws InvalidOperationException.
            /// </summary>
            public IntPtr GetPointer(Computations.PointerTypes pointerType)
            {
                var unifiedPtr = obj.GetUnifiedPointer(devMemPool);
                var ptr = IntPtr.Zero;
                switch (pointerType)
                {
                    case Computations.PointerTypes.CPUPointer:
                        ptr = Devices.CPU.CpuDevice.UnifiedPointerToRaw(unifiedPtr);
                        break;
                    case Computations.PointerTypes.CUDADevicePointer:
                        ptr = new IntPtr((long)Devices.CUDA.CuDevice.UnifiedPointerToRaw(unifiedPtr));
                        break;
                    case Computations.PointerTypes.OpenCLPointer:
                        ptr = Devices.OpenCL.ClDevice.UnifiedPointerToRaw(unifiedPtr);
                        break;
                }
                if (ptr == IntPtr.Zero)
                    throw new InvalidOperationException();
                return ptr;
            }

            public Computations.IRefCountable Target { get { return obj; } }

            public void Lock(Computations.ReadWriteModes readWriteMode)
            {
                if (readWriteMode.HasFlag(Computations.ReadWriteModes.ReadOnly))
                    Interlocked.Increment(ref pin.readCount);
                if (readWriteMode.HasFlag(Computations.ReadWriteModes.WriteOnly))
                    Interlocked.Increment(ref pin.writeCount);
            }

            /// <summary>
            /// Returns true only if every count it decremented reached zero. For example, ReadWrite
            /// with readCount 1 and writeCount 2 gives read 0 and write 1, so the result is false.
            /// The reference count is left unchanged.
            /// </summary>
            public bool Unlock(Computations.ReadWriteModes readWriteMode)
            {
                var released = true;
                if (readWriteMode.HasFlag(Computations.ReadWriteModes.ReadOnly))
                    released &= (Interlocked.Decrement(ref pin.readCount) == 0);
                if (readWriteMode.HasFlag(Computations.ReadWriteModes.WriteOnly))
                    released &= (Interlocked.Decrement(ref pin.writeCount) == 0);
                return released;
            }

            /// <summary>
            /// Drops the single reference that Get took for this wrapper.
            /// </summary>
            public void Dispose()
            {
                pin.Dispose();
            }
        }

        public static Computations.ReadWriteModes GetRWMode(TypeSystem.AccessModifiers mod)
        {
            // const takes priority when both flags are set, and a modifier with neither flag maps
            // to ReadWrite.
            if ((mod & TypeSystem.AccessModifiers.@const) != 0) return Computations.ReadWriteModes.ReadOnly;
            else if ((mod & TypeSystem.AccessModifiers.@out) != 0) return Computations.ReadWriteModes.WriteOnly;
            return Computations.ReadWriteModes.ReadWrite;
        }

        public static bool IsNoCopy(Computations.ReadWriteModes readWriteMode)
        {
            // Only the exact WriteOnly mode counts; ReadWrite returns false.
            return (readWriteMode == Computations.ReadWriteModes.WriteOnly);
        }

        internal void Apply(ComputationEngine engine, Command cmd, MemoryPool pool)
        {
            // A command that is already registered is skipped unless there are writers. With
            // writers it is added and applied again, so cmds can hold the same command more than
            // once.
            if (cmds.Contains(cmd) && this.writeCount == 0)
                return;
            this.cmds.Add(cmd);

            var device = cmd.Device;

            // Maps the command's device and the given pool to a device pool, then reports it as
            // pinned with the current mode and the command's stream.
            var devPool = engine.GetDeviceMemoryPool(device, pool);
            obj.OnPinnedStateChanged(devPool, true, this.ReadWriteMode, cmd.GetExecutionStream());
            
            if (writeCount > 0) // RW or WO
                obj.MarkDirty(devPool);
        }

        internal void Dispose(Command cmd, Computations.ReadWriteModes rwMode)
        {
            // Removes one occurrence of cmd, lowers the counts that rwMode names, and then drops
            // one reference.
            this.cmds.Remove(cmd);
            if (rwMode.HasFlag(Computations.ReadWriteModes.WriteOnly))
                --writeCount;
            if (rwMode.HasFlag(Computations.ReadWriteModes.ReadOnly))
                --readCount;
            Dispose();
        }

        public void Dispose()
        {
            // Only the last reference reaches the teardown below.
            if ((--refCount) != 0)
                return;

            ComputationEngine.Log(LogMsg.Pinning, "oid {0} ### disposing pin", obj.GetOid());

            // Reports every locked pool as unpinned, with mode 0 and no stream.
            if (singleLock != null)            
                obj.OnPinnedStateChanged(singleLock, false, 0, null);
            else
            foreach (var l in locks)
                obj.OnPinnedStateChanged(l, false, 0, null);

            // Balances the constructor's Addref and clears the slot, so the next Get creates a
            // fresh pin.
            obj.Release();
            obj.Pin = null;
        }

        public void SyncHost()
        {
            // Loops over a copy, so cmds can change while a wait is in progress without breaking
            // the loop.
            foreach (var cmd in cmds.ToArray())
                cmd.WaitForCommandCompletion(null);
        }
    }
}
