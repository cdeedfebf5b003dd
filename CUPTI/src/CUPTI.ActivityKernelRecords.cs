/*
 * Wraps three native CUPTI activity records: a kernel record, a kernel record for CUDA dynamic
 * parallelism, and a preemption record. Each record is a class that holds the address of a
 * fixed-size block, and an explicit __Internal struct describes that block's layout. A wrapper
 * either borrows an existing block, through the pointer constructor or __CreateInstance(IntPtr),
 * or owns a block it allocates with Marshal.AllocHGlobal and registers in its type's static
 * NativeToManagedMap. Dispose removes the map entry, frees only owned blocks and zeroes the
 * address, so a second call does nothing. The kernel record's properties read and write native
 * fields in place through a pointer cast. The nested CacheConfig struct keeps its own one-byte
 * copy of a cache-config union, and its Config class wraps that byte in a block using the same
 * ownership scheme.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    /// <summary>
    /// &lt;summary&gt;An activity record for kernel.
    /// This activity can not be produced for a kernel that uses CUDA dynamic
    /// parallelism.&lt;/summary&gt;
    /// </summary>
    public  unsafe class CUptiActivityKernel4 : IDisposable
    {
        /// <summary>
        /// Address of the native record; every property below dereferences it directly. It is
        /// IntPtr.Zero after Dispose, or when the wrapper was built from a null pointer.
        /// </summary>
        public IntPtr __Instance { get; protected set; }
        
        /// <summary>
        /// True only when this wrapper allocated the block itself and so must free it in Dispose.
        /// Borrowed blocks leave it false and remain the responsibility of their owner.
        /// </summary>
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Wraps an existing record without copying it. The result neither owns the memory nor
        /// appears in NativeToManagedMap, so the block must outlive the wrapper.
        /// </summary>
        internal static CUptiActivityKernel4 __CreateInstance(global::System.IntPtr native,
            bool skipVTables = false)
        {
            return new CUptiActivityKernel4(native.ToPointer(), skipVTables);
        }
        
        /// <summary>
        /// Copies a record held by value into fresh unmanaged memory that the new wrapper owns and
        /// registers.
        /// </summary>
        internal static CUptiActivityKernel4 __CreateInstance(global::CUPTI.CUptiActivityKernel4.__Internal native,
            bool skipVTables = false)
        {
            return new CUptiActivityKernel4(native, skipVTables);
        }
        
        /// <summary>
        /// Allocates sizeof(__Internal) bytes, which is 144 for this layout, and copies the struct
        /// into them bitwise. The caller takes ownership of the returned block.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.CUptiActivityKernel4.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel4.__Internal));
            *(global::CUPTI.CUptiActivityKernel4.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// Chains to the pointer constructor with the copied block first, so __Instance is set
        /// before it is marked owned and used as the map key.
        /// </summary>
        private CUptiActivityKernel4(global::CUPTI.CUptiActivityKernel4.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Borrowing constructor that stores the address as given. A null pointer returns early and
        /// leaves __Instance at IntPtr.Zero, which makes a later Dispose return at once.
        /// </summary>
        public CUptiActivityKernel4(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
        
        public CUptiActivityKernel4()
        {
            // Marshal.AllocHGlobal does not clear the block, so any field read before it is
            // written holds whatever bytes were there.
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel4.__Internal));
            __ownsNativeInstance = true;
            // Keyed by the new block's address; Dispose removes this entry before freeing the
            // block.
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Copy constructor that gives the new wrapper its own owned block and copies all 144 bytes
        /// from _0's block. Pointer fields such as name are copied as addresses, so both records
        /// then refer to the same string memory.
        /// </summary>
        public CUptiActivityKernel4(global::CUPTI.CUptiActivityKernel4 _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel4.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityKernel4.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityKernel4.__Internal*) _0.__Instance);
        }
        
        /// <summary>
        /// Forwards to the virtual overload so a derived class can extend the cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        /// <summary>
        /// Runs in a fixed order: the map entry is removed, the block is freed if owned, and
        /// __Instance is zeroed last. A repeated call therefore sees IntPtr.Zero and returns
        /// instead of freeing the same block twice.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiActivityKernel4 __dummy;
            // TryRemove tolerates wrappers that were never registered, such as borrowing ones, and
            // simply finds nothing for them.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            // Frees only blocks this wrapper allocated; a borrowed block is left for its owner.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
        
        /// <summary>
        /// &lt;summary&gt;Explicit cache configuration.
        /// cacheConfigRequested: The cache configuration requested.
        /// cacheConfigExecuted: The cache configuration used.
        /// sharedMemoryConfig: The shared memory configuration used.&lt;/summary&gt;
        public struct CacheConfig
        {
            /// <summary>
            /// The struct's own one-byte copy of the cache-config union. Assigning a CacheConfig
            /// copies this byte, and nothing here writes back into an outer record's native memory.
            /// </summary>
            private global::CUPTI.CUptiActivityKernel4.CacheConfig.__Internal __instance;
            
            /// <summary>
            /// Returns the union by value, so callers receive a copy of the byte rather than a
            /// reference to it.
            /// </summary>
            internal global::CUPTI.CUptiActivityKernel4.CacheConfig.__Internal __Instance
            {
                get
                {
                    return __instance;
                }
            }
            
            /// <summary>
            /// Reads the byte at the given address into a new CacheConfig. Later changes at that
            /// address do not reach the copy.
            /// </summary>
            internal static CUptiActivityKernel4.CacheConfig __CreateInstance(global::System.IntPtr native,
                bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityKernel4.CacheConfig(native.ToPointer(), skipVTables);
            }
            
            /// <summary>
            /// Wraps a union value that has already been copied out of native memory.
            /// </summary>
            internal static CUptiActivityKernel4.CacheConfig __CreateInstance(
                global::CUPTI.CUptiActivityKernel4.CacheConfig.__Internal native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityKernel4.CacheConfig(native, skipVTables);
            }
            
            private CacheConfig(global::CUPTI.CUptiActivityKernel4.CacheConfig.__Internal native,
                bool skipVTables = false)
                : this()
            {
                __instance = native;
            }
            
            private CacheConfig(void* native, bool skipVTables = false)
                : this()
            {
                // Dereferences the pointer once, so it must point at a readable cache-config byte
                // when this runs.
                __instance = *(global::CUPTI.CUptiActivityKernel4.CacheConfig.__Internal*) native;
            }
            
            /// <summary>
            /// Copy constructor that uses the native copy routine. The source byte is first copied
            /// into the local __arg0 to give it a stable address. __instance is pinned with fixed
            /// for the call because a field of a struct may live in movable memory.
            /// </summary>
            public CacheConfig(global::CUPTI.CUptiActivityKernel4.CacheConfig _0)
            {
                __instance = new global::CUPTI.CUptiActivityKernel4.CacheConfig.__Internal();
                var __arg0 = _0.__Instance;
                var __arg0Ptr = new System.IntPtr(&__arg0);
                fixed (global::CUPTI.CUptiActivityKernel4.CacheConfig.__Internal* __instancePtr = &__instance)
                {
                    // The native routine writes into __instance through the pinned pointer. Its
                    // return value is not used.
                    global::CUPTI.CUptiActivityKernel4.CacheConfig.__Internal.cctor(new System.IntPtr(__instancePtr), __arg0Ptr);
                }
            }
            
            /// <summary>
            /// &lt;summary&gt;The configuration requested/used.&lt;/summary&gt;
            public byte Both
            {
                // Reads the whole union byte, which is the same storage that config exposes.
                get
                {
                    return __instance.both;
                }
                
                // Writing Both replaces the byte that config also reads, since both sit at offset
                // 0.
                set
                {
                    __instance.both = value;
                }
            }
            
            /// <summary>
            /// &lt;summary&gt;The configuration requested/used.&lt;/summary&gt;
            public global::CUPTI.CUptiActivityKernel4.CacheConfig.Config config
            {
                // Each read wraps the current byte in a new owned Config block that is registered
                // in Config.NativeToManagedMap. The caller should Dispose it to free the block and
                // remove the entry. Edits made through the returned Config do not flow back into
                // this struct.
                get
                {
                    return global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__CreateInstance(__instance.config);
                }
                
                set
                {
                    // The byte is taken from value's native block, so a null Config has nothing to
                    // copy and is rejected.
                    if (value is null) throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Copies one byte out of value's block. The value must still be live, because
                    // after Dispose its __Instance is IntPtr.Zero.
                    __instance.config = *(global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal*) value.__Instance;
                }
            }
            
            /// <summary>
            /// &lt;summary&gt;The configuration requested/used.&lt;/summary&gt;
            public unsafe class Config : IDisposable
            {
                /// <summary>
                /// Address of the one-byte native config block; it is IntPtr.Zero after Dispose or
                /// after construction from null.
                /// </summary>
                public IntPtr __Instance { get; protected set; }
                
                protected bool __ownsNativeInstance;
                
                /// <summary>
                /// Borrows the byte at the given address without copying or registering it.
                /// </summary>
                internal static CUptiActivityKernel4.CacheConfig.Config __CreateInstance(global::System.IntPtr native,
                    bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityKernel4.CacheConfig.Config(native.ToPointer(), skipVTables);
                }
                
                internal static CUptiActivityKernel4.CacheConfig.Config __CreateInstance(
                    global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityKernel4.CacheConfig.Config(native, skipVTables);
                }
                
                /// <summary>
                /// Allocates a single byte, the size of Config.__Internal, and copies the value
                /// into it. The caller owns the block.
                /// </summary>
                private static void* __CopyValue(global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal));
                    *(global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal*) ret = native;
                    return ret.ToPointer();
                }
                
                /// <summary>
                /// Takes ownership of the copied byte and registers it, so Dispose frees it.
                /// </summary>
                private Config(global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal native,
                    bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }
                
                /// <summary>
                /// Borrowing constructor; a null pointer leaves __Instance at IntPtr.Zero.
                /// </summary>
                protected Config(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new IntPtr(native);
                }
                
                public Config()
                {
                    // The one-byte block is not cleared, so requested and executed read an
                    // arbitrary value until one of them is written.
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }
                
                /// <summary>
                /// Allocates its own byte and copies the single byte from _0, so the two wrappers
                /// can then change independently.
                /// </summary>
                public Config(global::CUPTI.CUptiActivityKernel4.CacheConfig.Config _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal*) _0.__Instance);
                }
                
                public void Dispose()
                {
                    Dispose(disposing: true);
                }
                
                /// <summary>
                /// Uses the same order as the outer records: unregister, free the block only if
                /// owned, then zero the address so repeated calls do nothing.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    global::CUPTI.CUptiActivityKernel4.CacheConfig.Config __dummy;
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    if (__ownsNativeInstance)
                        Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }
                
                /// <summary>
                /// A one-byte layout in which requested and executed both sit at offset 0. They
                /// alias the same byte, so writing either one changes what the other reads.
                /// </summary>
                [StructLayout(LayoutKind.Explicit, Size = 1)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal byte requested;

                    [FieldOffset(0)]
                    internal byte executed;
                    
                    /// <summary>
                    /// Imported from the native CUPTI library under its exported name. It takes the
                    /// destination address first and the source address second.
                    /// </summary>
                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="??0<unnamed-type-config>@<unnamed-type-cacheConfig>@CUpti_ActivityKernel4@@QEAA@AEBU012@@Z")]
                    internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
                }
                
                /// <summary>
                /// Holds only Config wrappers that own their block, keyed by that block's address.
                /// </summary>
                internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityKernel4.CacheConfig.Config> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityKernel4.CacheConfig.Config>();
            }
            
            /// <summary>
            /// The cache-config union, one byte wide. both is the raw byte, and config is the same
            /// byte seen through Config.__Internal.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 1)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal byte both;

                [FieldOffset(0)]
                internal global::CUPTI.CUptiActivityKernel4.CacheConfig.Config.__Internal config;
                
                /// <summary>
                /// Native copy routine called by the CacheConfig copy constructor, with the
                /// destination address first and the source address second.
                /// </summary>
                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint="??0<unnamed-type-cacheConfig>@CUpti_ActivityKernel4@@QEAA@AEBT01@@Z")]
                internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
            }
        }
        
        /// <summary>
        /// Native kernel record, 144 bytes. Its last field, sharedMemoryExecuted, starts at 140 and
        /// is 4 bytes long, which gives the declared Size (140 + 4 = 144). The offsets must match
        /// the native layout exactly, because the properties read raw memory.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 144)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            /// <summary>
            /// Occupies byte 4 only. sharedMemoryConfig follows at 5, and the 2-byte
            /// registersPerThread fills 6 and 7, so the two 4-byte partitioned-cache fields start
            /// aligned at 8 and 12.
            /// </summary>
            [FieldOffset(4)]
            internal global::CUPTI.CUptiActivityKernel4.CacheConfig.__Internal cacheConfig;

            [FieldOffset(5)]
            internal byte sharedMemoryConfig;

            [FieldOffset(6)]
            internal ushort registersPerThread;

            [FieldOffset(8)]
            internal global::CUPTI.CUptiActivityPartitionedGlobalCacheConfig partitionedGlobalCacheRequested;

            [FieldOffset(12)]
            internal global::CUPTI.CUptiActivityPartitionedGlobalCacheConfig partitionedGlobalCacheExecuted;

            /// <summary>
            /// start, end and completed are three consecutive 8-byte fields at offsets 16, 24 and
            /// 32.
            /// </summary>
            [FieldOffset(16)]
            internal ulong start;

            [FieldOffset(24)]
            internal ulong end;

            [FieldOffset(32)]
            internal ulong completed;

            /// <summary>
            /// deviceId, contextId and streamId are consecutive 4-byte fields at offsets 40, 44 and
            /// 48.
            /// </summary>
            [FieldOffset(40)]
            internal uint deviceId;

            [FieldOffset(44)]
            internal uint contextId;

            [FieldOffset(48)]
            internal uint streamId;

            /// <summary>
            /// The six grid and block dimensions are contiguous 4-byte ints running from 52 to 72.
            /// </summary>
            [FieldOffset(52)]
            internal int gridX;

            [FieldOffset(56)]
            internal int gridY;

            [FieldOffset(60)]
            internal int gridZ;

            [FieldOffset(64)]
            internal int blockX;

            [FieldOffset(68)]
            internal int blockY;

            [FieldOffset(72)]
            internal int blockZ;

            [FieldOffset(76)]
            internal int staticSharedMemory;

            [FieldOffset(80)]
            internal int dynamicSharedMemory;

            [FieldOffset(84)]
            internal uint localMemoryPerThread;

            [FieldOffset(88)]
            internal uint localMemoryTotal;

            /// <summary>
            /// correlationId ends at 96, which lets the 8-byte gridId start on an 8-byte boundary.
            /// </summary>
            [FieldOffset(92)]
            internal uint correlationId;

            [FieldOffset(96)]
            internal long gridId;

            /// <summary>
            /// Address of a native ANSI string. The 8 bytes up to reserved0 at 112 fit a 64-bit
            /// pointer.
            /// </summary>
            [FieldOffset(104)]
            internal IntPtr name;

            [FieldOffset(112)]
            internal IntPtr reserved0;

            /// <summary>
            /// queued and submitted are 8-byte fields at offsets 120 and 128.
            /// </summary>
            [FieldOffset(120)]
            internal ulong queued;

            [FieldOffset(128)]
            internal ulong submitted;

            /// <summary>
            /// Four single bytes at offsets 136 to 139 bring the offset to 140 for the final 4-byte
            /// field.
            /// </summary>
            [FieldOffset(136)]
            internal byte launchType;

            [FieldOffset(137)]
            internal byte isSharedMemoryCarveoutRequested;

            [FieldOffset(138)]
            internal byte sharedMemoryCarveoutRequested;

            [FieldOffset(139)]
            internal byte padding;

            [FieldOffset(140)]
            internal uint sharedMemoryExecuted;
            
            /// <summary>
            /// Imported native copy routine for the whole record, with the destination address
            /// first and the source address second.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityKernel4@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }
        
        /// <summary>
        /// Holds only wrappers that own their block, keyed by the block's address. Entries are
        /// added by the owning constructors and removed in Dispose.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityKernel4> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityKernel4>();

        /// <summary>
        /// Reads and writes the 4-byte field at offset 40 in place. A write is visible to any other
        /// code holding the same record address.
        /// </summary>
        public uint DeviceId
        {
            get
            {
                return ((__Internal*) __Instance)->deviceId;
            }

            set
            {
                ((__Internal*) __Instance)->deviceId = value;
            }
        }

        public uint StreamId
        {
            get
            {
                return ((__Internal*) __Instance)->streamId;
            }

            set
            {
                ((__Internal*) __Instance)->streamId = value;
            }
        }

        /// <summary>
        /// Signed 4-byte field at offset 80, directly after staticSharedMemory at 76.
        /// </summary>
        public int DynamicSharedMemory
        {
            get
            {
                return ((__Internal*) __Instance)->dynamicSharedMemory;
            }

            set
            {
                ((__Internal*) __Instance)->dynamicSharedMemory = value;
            }
        }

        public int StaticSharedMemory
        {
            get
            {
                return ((__Internal*) __Instance)->staticSharedMemory;
            }

            set
            {
                ((__Internal*) __Instance)->staticSharedMemory = value;
            }
        }

        /// <summary>
        /// Reads a null-terminated ANSI string at the stored address; PtrToStringAnsi returns null
        /// when that address is IntPtr.Zero.
        /// </summary>
        public string Name
        {
            get
            {
                return Marshal.PtrToStringAnsi(((__Internal*) __Instance)->name);
            }

            // Stores the address of a newly allocated ANSI copy of value, or IntPtr.Zero for a
            // null value. That copy is a separate block from the record, so Dispose, which frees
            // only the record's own block, does not release it.
            set
            {
                ((__Internal*) __Instance)->name = Marshal.StringToHGlobalAnsi(value);
            }
        }

        public uint LocalMemoryPerThread
        {
            get
            {
                return ((__Internal*) __Instance)->localMemoryPerThread;
            }

            set
            {
                ((__Internal*) __Instance)->localMemoryPerThread = value;
            }
        }

        /// <summary>
        /// The 2-byte field at offset 6. Values above 65535 cannot be stored.
        /// </summary>
        public ushort RegistersPerThread
        {
            get
            {
                return ((__Internal*) __Instance)->registersPerThread;
            }

            set
            {
                ((__Internal*) __Instance)->registersPerThread = value;
            }
        }

        /// <summary>
        /// The byte at offset 5, just after the one-byte cacheConfig union.
        /// </summary>
        public byte SharedMemoryConfig
        {
            get
            {
                return ((__Internal*) __Instance)->sharedMemoryConfig;
            }

            set
            {
                ((__Internal*) __Instance)->sharedMemoryConfig = value;
            }
        }

        /// <summary>
        /// The 4-byte field at offset 92, the last one before the 8-byte gridId.
        /// </summary>
        public uint CorrelationId
        {
            get
            {
                return ((__Internal*) __Instance)->correlationId;
            }

            set
            {
                ((__Internal*) __Instance)->correlationId = value;
            }
        }

        /// <summary>
        /// gridX, gridY and gridZ sit at 52, 56 and 60. Each is a signed int, so negative values
        /// are stored as given.
        /// </summary>
        public int GridZ
        {
            get
            {
                return ((__Internal*) __Instance)->gridZ;
            }

            set
            {
                ((__Internal*) __Instance)->gridZ = value;
            }
        }

        public int GridY
        {
            get
            {
                return ((__Internal*) __Instance)->gridY;
            }

            set
            {
                ((__Internal*) __Instance)->gridY = value;
            }
        }

        public int GridX
        {
            get
            {
                return ((__Internal*) __Instance)->gridX;
            }

            set
            {
                ((__Internal*) __Instance)->gridX = value;
            }
        }

        /// <summary>
        /// blockX, blockY and blockZ sit at 64, 68 and 72, directly after the grid dimensions.
        /// </summary>
        public int BlockZ
        {
            get
            {
                return ((__Internal*) __Instance)->blockZ;
            }

            set
            {
                ((__Internal*) __Instance)->blockZ = value;
            }
        }

        public int BlockY
        {
            get
            {
                return ((__Internal*) __Instance)->blockY;
            }

            set
            {
                ((__Internal*) __Instance)->blockY = value;
            }
        }

        public int BlockX
        {
            get
            {
                return ((__Internal*) __Instance)->blockX;
            }

            set
            {
                ((__Internal*) __Instance)->blockX = value;
            }
        }

        /// <summary>
        /// Unsigned 8-byte field at offset 16, read and written in place.
        /// </summary>
        public ulong Start
        {
            get
            {
                return ((__Internal*) __Instance)->start;
            }

            set
            {
                ((__Internal*) __Instance)->start = value;
            }
        }

        public ulong End
        {
            get
            {
                return ((__Internal*) __Instance)->end;
            }

            set
            {
                ((__Internal*) __Instance)->end = value;
            }
        }

        /// <summary>
        /// Signed 8-byte field at offset 96.
        /// </summary>
        public long GridId
        {
            get
            {
                return ((__Internal*) __Instance)->gridId;
            }

            set
            {
                ((__Internal*) __Instance)->gridId = value;
            }
        }

        /// <summary>
        /// Unsigned 8-byte field at offset 32, after start and end.
        /// </summary>
        public ulong Completed
        {
            get
            {
                return ((__Internal*) __Instance)->completed;
            }

            set
            {
                ((__Internal*) __Instance)->completed = value;
            }
        }

        public uint ContextId
        {
            get
            {
                return ((__Internal*) __Instance)->contextId;
            }

            set
            {
                ((__Internal*) __Instance)->contextId = value;
            }
        }

        /// <summary>
        /// The first 4 bytes of the record.
        /// </summary>
        public global::CUPTI.CUptiActivityKind Kind
        {
            get
            {
                return ((__Internal*) __Instance)->kind;
            }

            set
            {
                ((__Internal*) __Instance)->kind = value;
            }
        }

        public uint LocalMemoryTotal
        {
            get
            {
                return ((__Internal*) __Instance)->localMemoryTotal;
            }

            set
            {
                ((__Internal*) __Instance)->localMemoryTotal = value;
            }
        }

        /// <summary>
        /// The 4-byte enum at offset 12, directly after PartitionedGlobalCacheRequested at 8.
        /// </summary>
        public global::CUPTI.CUptiActivityPartitionedGlobalCacheConfig PartitionedGlobalCacheExecuted
        {
            get
            {
                return ((__Internal*) __Instance)->partitionedGlobalCacheExecuted;
            }

            set
            {
                ((__Internal*) __Instance)->partitionedGlobalCacheExecuted = value;
            }
        }

        public global::CUPTI.CUptiActivityPartitionedGlobalCacheConfig PartitionedGlobalCacheRequested
        {
            get
            {
                return ((__Internal*) __Instance)->partitionedGlobalCacheRequested;
            }

            set
            {
                ((__Internal*) __Instance)->partitionedGlobalCacheRequested = value;
            }
        }
    }
    
    /// <summary>
    /// &lt;summary&gt;An activity record for a kernel launched by CUDA dynamic
    /// parallelism.&lt;/summary&gt;
    /// </summary>
    public  unsafe class CUptiActivityCdpKernel : IDisposable
    {
        /// <summary>
        /// Address of the native dynamic-parallelism kernel record. It is IntPtr.Zero after Dispose
        /// or after construction from null.
        /// </summary>
        public IntPtr __Instance { get; protected set; }
        
        /// <summary>
        /// True only for blocks this wrapper allocated and must free.
        /// </summary>
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Borrows an existing record without copying or registering it, so the block must outlive
        /// the wrapper.
        /// </summary>
        internal static CUptiActivityCdpKernel __CreateInstance(global::System.IntPtr native,
            bool skipVTables = false)
        {
            return new CUptiActivityCdpKernel(native.ToPointer(), skipVTables);
        }
        
        internal static CUptiActivityCdpKernel __CreateInstance(global::CUPTI.CUptiActivityCdpKernel.__Internal native,
            bool skipVTables = false)
        {
            return new CUptiActivityCdpKernel(native, skipVTables);
        }
        
        /// <summary>
        /// Allocates 144 bytes and copies the struct into them. The caller owns the result.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.CUptiActivityCdpKernel.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityCdpKernel.__Internal));
            *(global::CUPTI.CUptiActivityCdpKernel.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// Copies the value into an owned block, then registers it so Dispose can free it.
        /// </summary>
        private CUptiActivityCdpKernel(global::CUPTI.CUptiActivityCdpKernel.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Borrowing constructor; a null pointer leaves __Instance at IntPtr.Zero.
        /// </summary>
        public CUptiActivityCdpKernel(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
        
        public CUptiActivityCdpKernel()
        {
            // The new block is not cleared, so every field holds whatever bytes were there until
            // written.
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityCdpKernel.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Copies all 144 bytes from _0's block into a new owned block. The name address is shared
        /// rather than duplicated.
        /// </summary>
        public CUptiActivityCdpKernel(global::CUPTI.CUptiActivityCdpKernel _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityCdpKernel.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityCdpKernel.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityCdpKernel.__Internal*) _0.__Instance);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        /// <summary>
        /// Unregisters the record, frees the block only if owned, then zeroes the address, so
        /// repeated calls return at once.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiActivityCdpKernel __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
        
        /// <summary>
        /// &lt;summary&gt;Explicit cache configuration.
        /// cacheConfigRequested: The cache configuration requested.
        /// cacheConfigExecuted: The cache configuration used.
        /// sharedMemoryConfig: The shared memory configuration used.&lt;/summary&gt;
        public struct CacheConfig
        {
            /// <summary>
            /// A private one-byte copy of the union. Changes to it never reach an outer record's
            /// memory.
            /// </summary>
            private global::CUPTI.CUptiActivityCdpKernel.CacheConfig.__Internal __instance;
            
            internal global::CUPTI.CUptiActivityCdpKernel.CacheConfig.__Internal __Instance
            {
                get
                {
                    return __instance;
                }
            }
            
            /// <summary>
            /// Copies the byte at the given address into a new CacheConfig.
            /// </summary>
            internal static CUptiActivityCdpKernel.CacheConfig __CreateInstance(global::System.IntPtr native,
                bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityCdpKernel.CacheConfig(native.ToPointer(), skipVTables);
            }
            
            internal static CUptiActivityCdpKernel.CacheConfig __CreateInstance(
                global::CUPTI.CUptiActivityCdpKernel.CacheConfig.__Internal native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityCdpKernel.CacheConfig(native, skipVTables);
            }
            
            private CacheConfig(global::CUPTI.CUptiActivityCdpKernel.CacheConfig.__Internal native,
                bool skipVTables = false)
                : this()
            {
                __instance = native;
            }
            
            private CacheConfig(void* native, bool skipVTables = false)
                : this()
            {
                __instance = *(global::CUPTI.CUptiActivityCdpKernel.CacheConfig.__Internal*) native;
            }
            
            /// <summary>
            /// Calls the native copy routine on a pinned __instance, using a local copy of the
            /// source byte so its address is stable.
            /// </summary>
            public CacheConfig(global::CUPTI.CUptiActivityCdpKernel.CacheConfig _0)
            {
                __instance = new global::CUPTI.CUptiActivityCdpKernel.CacheConfig.__Internal();
                var __arg0 = _0.__Instance;
                var __arg0Ptr = new System.IntPtr(&__arg0);
                fixed (global::CUPTI.CUptiActivityCdpKernel.CacheConfig.__Internal* __instancePtr = &__instance)
                {
                    global::CUPTI.CUptiActivityCdpKernel.CacheConfig.__Internal.cctor(new System.IntPtr(__instancePtr), __arg0Ptr);
                }
            }
            
            /// <summary>
            /// &lt;summary&gt;The configuration requested/used.&lt;/summary&gt;
            public byte Both
            {
                // Reads the whole union byte, which config shares.
                get
                {
                    return __instance.both;
                }
                
                set
                {
                    __instance.both = value;
                }
            }
            
            /// <summary>
            /// &lt;summary&gt;The configuration requested/used.&lt;/summary&gt;
            public global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config config
            {
                // Each read creates a new owned Config block that the caller should Dispose.
                get
                {
                    return global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__CreateInstance(__instance.config);
                }
                
                set
                {
                    // The byte is read from value's native block, so null is rejected.
                    if (value is null) throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    __instance.config = *(global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal*) value.__Instance;
                }
            }
            
            /// <summary>
            /// &lt;summary&gt;The configuration requested/used.&lt;/summary&gt;
            public unsafe class Config : IDisposable
            {
                /// <summary>
                /// Address of the one-byte config block; it is IntPtr.Zero after Dispose.
                /// </summary>
                public IntPtr __Instance { get; protected set; }
                
                protected bool __ownsNativeInstance;
                
                internal static CUptiActivityCdpKernel.CacheConfig.Config __CreateInstance(global::System.IntPtr native,
                    bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config(native.ToPointer(), skipVTables);
                }
                
                internal static CUptiActivityCdpKernel.CacheConfig.Config __CreateInstance(
                    global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config(native, skipVTables);
                }
                
                /// <summary>
                /// Allocates one byte and copies the value into it for the caller to own.
                /// </summary>
                private static void* __CopyValue(global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal));
                    *(global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal*) ret = native;
                    return ret.ToPointer();
                }
                
                /// <summary>
                /// Takes ownership of the copied byte and registers it under its address.
                /// </summary>
                private Config(global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal native,
                    bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }
                
                protected Config(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new IntPtr(native);
                }
                
                /// <summary>
                /// Allocates one byte that is not cleared before use.
                /// </summary>
                public Config()
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }
                
                /// <summary>
                /// Copies the single byte from _0 into a newly owned block.
                /// </summary>
                public Config(global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal*) _0.__Instance);
                }
                
                public void Dispose()
                {
                    Dispose(disposing: true);
                }
                
                /// <summary>
                /// Frees only an owned byte and zeroes the address, so it is safe to call twice.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config __dummy;
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    if (__ownsNativeInstance)
                        Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }
                
                /// <summary>
                /// requested and executed overlap at offset 0, so they read and write the same
                /// single byte.
                /// </summary>
                [StructLayout(LayoutKind.Explicit, Size = 1)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal byte requested;

                    [FieldOffset(0)]
                    internal byte executed;
                    
                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="??0<unnamed-type-config>@<unnamed-type-cacheConfig>@CUpti_ActivityCdpKernel@@QEAA@AEBU012@@Z")]
                    internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
                }
                
                /// <summary>
                /// Registry of owning Config wrappers, keyed by their one-byte block's address.
                /// </summary>
                internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityCdpKernel.CacheConfig.Config> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityCdpKernel.CacheConfig.Config>();
            }
            
            /// <summary>
            /// One-byte union in which both and config share offset 0.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 1)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal byte both;

                [FieldOffset(0)]
                internal global::CUPTI.CUptiActivityCdpKernel.CacheConfig.Config.__Internal config;
                
                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint="??0<unnamed-type-cacheConfig>@CUpti_ActivityCdpKernel@@QEAA@AEBT01@@Z")]
                internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
            }
        }
        
        /// <summary>
        /// Native record, 144 bytes. It matches the other kernel layout for its first 8 bytes, then
        /// places start directly at 8, so every later offset differs from that layout. name at 136
        /// plus 8 bytes ends at 144.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 144)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal global::CUPTI.CUptiActivityCdpKernel.CacheConfig.__Internal cacheConfig;

            [FieldOffset(5)]
            internal byte sharedMemoryConfig;

            [FieldOffset(6)]
            internal ushort registersPerThread;

            /// <summary>
            /// start and end are 8-byte fields at offsets 8 and 16.
            /// </summary>
            [FieldOffset(8)]
            internal ulong start;

            [FieldOffset(16)]
            internal ulong end;

            [FieldOffset(24)]
            internal uint deviceId;

            [FieldOffset(28)]
            internal uint contextId;

            [FieldOffset(32)]
            internal uint streamId;

            /// <summary>
            /// The six grid and block dimensions are contiguous ints from 36 to 56.
            /// </summary>
            [FieldOffset(36)]
            internal int gridX;

            [FieldOffset(40)]
            internal int gridY;

            [FieldOffset(44)]
            internal int gridZ;

            [FieldOffset(48)]
            internal int blockX;

            [FieldOffset(52)]
            internal int blockY;

            [FieldOffset(56)]
            internal int blockZ;

            [FieldOffset(60)]
            internal int staticSharedMemory;

            [FieldOffset(64)]
            internal int dynamicSharedMemory;

            [FieldOffset(68)]
            internal uint localMemoryPerThread;

            [FieldOffset(72)]
            internal uint localMemoryTotal;

            [FieldOffset(76)]
            internal uint correlationId;

            /// <summary>
            /// gridId and parentGridId are signed 8-byte fields at 80 and 88.
            /// </summary>
            [FieldOffset(80)]
            internal long gridId;

            [FieldOffset(88)]
            internal long parentGridId;

            /// <summary>
            /// queued, submitted and completed are 8-byte fields at 96, 104 and 112.
            /// </summary>
            [FieldOffset(96)]
            internal ulong queued;

            [FieldOffset(104)]
            internal ulong submitted;

            [FieldOffset(112)]
            internal ulong completed;

            /// <summary>
            /// parentBlockX, Y and Z are unsigned 4-byte fields at 120, 124 and 128.
            /// </summary>
            [FieldOffset(120)]
            internal uint parentBlockX;

            [FieldOffset(124)]
            internal uint parentBlockY;

            [FieldOffset(128)]
            internal uint parentBlockZ;

            /// <summary>
            /// Fills 132 to 135 so that name begins at 136, an 8-byte boundary.
            /// </summary>
            [FieldOffset(132)]
            internal uint pad;

            [FieldOffset(136)]
            internal IntPtr name;
            
            /// <summary>
            /// Imported native copy routine for the record, with the destination address first.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityCdpKernel@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }
        
        /// <summary>
        /// Holds only owning wrappers, keyed by their block's address. Dispose removes each entry.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityCdpKernel> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityCdpKernel>();
    }
    
    /// <summary>
    /// &lt;summary&gt;Activity record for preemption.&lt;/summary&gt;
    /// </summary>
    public  unsafe class CUptiActivityPreemption : IDisposable
    {
        /// <summary>
        /// Address of the native preemption record; it is IntPtr.Zero after Dispose or after
        /// construction from null.
        /// </summary>
        public IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Wraps an existing record without copying or registering it.
        /// </summary>
        internal static CUptiActivityPreemption __CreateInstance(global::System.IntPtr native,
            bool skipVTables = false)
        {
            return new CUptiActivityPreemption(native.ToPointer(), skipVTables);
        }
        
        internal static CUptiActivityPreemption __CreateInstance(global::CUPTI.CUptiActivityPreemption.__Internal native,
            bool skipVTables = false)
        {
            return new CUptiActivityPreemption(native, skipVTables);
        }
        
        /// <summary>
        /// Allocates 40 bytes and copies the struct into them for the caller to own.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.CUptiActivityPreemption.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityPreemption.__Internal));
            *(global::CUPTI.CUptiActivityPreemption.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// Copies the value into an owned block and registers it for later cleanup.
        /// </summary>
        private CUptiActivityPreemption(global::CUPTI.CUptiActivityPreemption.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Borrowing constructor; null leaves __Instance at IntPtr.Zero.
        /// </summary>
        public CUptiActivityPreemption(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
        
        public CUptiActivityPreemption()
        {
            // The 40-byte block is not cleared before use.
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityPreemption.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Copies all 40 bytes from _0's block into a new owned block.
        /// </summary>
        public CUptiActivityPreemption(global::CUPTI.CUptiActivityPreemption _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityPreemption.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityPreemption.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityPreemption.__Internal*) _0.__Instance);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        /// <summary>
        /// Unregisters the record, frees the block only if owned, and zeroes the address, so a
        /// repeated call does nothing.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiActivityPreemption __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
        
        /// <summary>
        /// Native preemption record, 40 bytes. pad at 36 plus 4 bytes ends at 40, a multiple of the
        /// 8-byte timestamp and gridId fields.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            /// <summary>
            /// A second 4-byte enum directly after kind, which places timestamp at offset 8.
            /// </summary>
            [FieldOffset(4)]
            internal global::CUPTI.CUptiActivityPreemptionKind preemptionKind;

            [FieldOffset(8)]
            internal ulong timestamp;

            /// <summary>
            /// Signed 8-byte field at offset 16.
            /// </summary>
            [FieldOffset(16)]
            internal long gridId;

            /// <summary>
            /// blockX, blockY and blockZ are unsigned 4-byte fields at 24, 28 and 32.
            /// </summary>
            [FieldOffset(24)]
            internal uint blockX;

            [FieldOffset(28)]
            internal uint blockY;

            [FieldOffset(32)]
            internal uint blockZ;

            /// <summary>
            /// Fills the last 4 bytes so the record size is 40.
            /// </summary>
            [FieldOffset(36)]
            internal uint pad;
            
            /// <summary>
            /// Imported native copy routine, with the destination address first and the source
            /// address second.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityPreemption@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }
        
        /// <summary>
        /// Holds only owning preemption wrappers, keyed by their block's address.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityPreemption> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityPreemption>();
    }
}
