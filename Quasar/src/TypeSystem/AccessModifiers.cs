using System;

namespace Quasar.TypeSystem
{
    // Specifies how kernel is allowed to access its storage
    [Flags]
    public enum AccessModifiers : uint
    {
        /// <summary>
        /// Zero means no modifier is set, so a flag test against none is always false.
        /// </summary>
        none = 0,

        // Modifiers specifying behavior for the out-of-bandwidth accesses.
        circular = 1 << 0,      // storage is wrapped circularly
        mirror = 1 << 1,        // storage coordinates are mirrored
        clamped = 1 << 2,       // index value is clamped
        /// <summary>
        /// Bits 0 to 3 choose how an access outside the storage bounds is handled.
        /// </summary>
        @unchecked = 1 << 3,       // the data access is never performed at all (A READ (!) OP NEVER OCCURS)

        // Other modifiers
        @checked = 1 << 4,         // write or atomic operation will abort and stop the kernel execution in case of storage violation
        sat = 1 << 5,           // result of the write or atomic operation is clamped (saturated)
        @const = 1 << 6,        // marks the storage const 

        // HW textures support
        hwtex_nearest = 1 << 8,     // reads from read only buffers (or textures) use hardware nearest interpolation mode
        hwtex_linear = 1 << 9,      // reads from read only buffers (or textures) use hardware linear interpolation mode        
        /// <summary>
        /// These jump to bits 16 to 18, after bits 10 to 14 were taken by the modifiers below.
        /// </summary>
        hwtex_2c = 1 << 16,         // two component textures 
        hwtex_4c = 1 << 17,         // four component textures
        hwtex_const = 1 << 18,       // read from the texture memory using __ldg operations

        safe = 1 << 10,           // ensure no aliasing: all AA accesses must go through atomicity

        hwconst = 1 << 11,          // forcce storage to be mapped to constant memory wherever that is possible
        nocopy = 1 << 12,          // do not copy the storage

        @static = 1 << 13,          // static storage to be initialized only once (performance optimization)

        // CPU specific modifiers
        shared = 1 << 14,           // when RemoteRef is instantiated as non-shared this modifier forces it to share the memory

        @out = 1 << 19,             // output argument: the storage is only written, its initial value is not read

        // compiler-internal modifiers
        local = 1 << 20,            // thread-local (private) storage, e.g. the kernel's position variables
        global = 1 << 21,           // storage in global (device) memory
        @ref = 1 << 22,             // the variable refers to the storage of another one (by reference)
        hostmem = 1 << 23,          // storage in host memory
        dynamic = 1 << 24,          // the type is only known at run time
        param = 1 << 25,            // the storage is a parameter of the kernel function
        literal = 1 << 26,          // the value is a literal (compile-time) constant
        static_cast = 1 << 27,      // conversions use static_cast instead of autocast
        use_first_element = 1 << 28,        // specialization: the first element of the argument is used
        dont_use_first_element = 1 << 29,   // specialization: the first element of the argument is not used
        ConstantMatrixIndexer = 1 << 30,    // the matrix object (data pointer and dimensions) is not replaced inside the kernel

        address_space = shared | local | global, // union of the memory space modifiers

        access_flags = circular | mirror | clamped | @unchecked | @checked | sat | safe | hwtex_const, // union of all the modifiers afffecting access behavior

        hwtex_any = hwtex_nearest | hwtex_linear | hwtex_2c | hwtex_4c,
        /// <summary>
        /// Sets every bit, including bits no member names.
        /// </summary>
        all = uint.MaxValue,

        non_oblique_mask = 0xFFFFFFFF - @static
    }
}
