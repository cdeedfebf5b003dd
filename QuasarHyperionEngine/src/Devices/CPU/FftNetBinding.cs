/*
 * Defines enums whose values match the FFTW C library's constants: the transform sign, the planner
 * flag bits, and the real-to-real transform kinds.
 */
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.Utils;

using System;
using System.Runtime.CompilerServices;

namespace Quasar.HyperionEngine.Devices.CPU
{
    internal enum fftw_direction
    {
        Forward = -1,
        Backward = 1
    }
    /// <summary>
    /// Bits combine with |, and Measure is 0, so Measure is what is left when no other planner bit
    /// is set.
    /// </summary>
    [Flags]
    internal enum fftw_flags : uint
    {
        Measure = 0U,
        DestroyInput = 1U,
        Unaligned = 1 << 1,
        ConserveMemory = 1 << 2,
        Exhaustive = 1 << 3,
        PreserveInput = 1 << 4,
        Patient = 1 << 5,
        Estimate = 1 << 6
    }

    internal enum fftw_kind : uint
    {
        R2HC = 0U,
        HC2R = 1U,
        DHT = 2U,
        REDFT00 = 3U,
        REDFT01 = 4U,
        REDFT10 = 5U,
        REDFT11 = 6U,
        RODFT00 = 7U,
        RODFT01 = 8U,
        RODFT10 = 9U,
        RODFT11 = 10U
    }
}
