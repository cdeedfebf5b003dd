/*
 * Mirrors the FFTW library's real-to-real transform kinds, planner flags and directions as C#
 * enums, so the numbers must equal FFTW's C constants.
 */
using System;

namespace Quasar.Computations.CPU
{
    internal enum fftw_kind : uint
    {
        R2HC = 0,
        HC2R = 1,
        DHT = 2,
        REDFT00 = 3,
        REDFT01 = 4,
        REDFT10 = 5,
        REDFT11 = 6,
        RODFT00 = 7,
        RODFT01 = 8,
        RODFT10 = 9,
        RODFT11 = 10
    }

    [Flags]
    internal enum fftw_flags : uint
    {
        /// <summary>
        /// Measure is zero, so ORing it changes nothing: Measure | Patient == Patient.
        /// </summary>
        Measure = 0U,
        DestroyInput = 1U << 0,
        Unaligned = 1U << 1,
        ConserveMemory = 1U << 2,
        Exhaustive = 1U << 3,
        PreserveInput = 1U << 4,
        Patient = 1U << 5,
        Estimate = 1U << 6
    }

    internal enum fftw_direction : int
    {
        Forward = -1,
        Backward = 1
    }
}
