/*
 * Enumerations for back-end C++ build settings and for function lookup. CPU architecture, tuning
 * and optimization members carry BackEndCompilerOption attributes with gcc, clang and msvc option
 * strings. The C++ standard members carry Description text, and two Flags enums combine bits.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Quasar.Compiler
{
    [Obfuscation(Exclude = true)]
    public enum BackEndCPUArchitectures
    {
        /// <summary>
        /// IA32 is 0, and its attribute has no arguments.
        /// </summary>
        [BackEndCompilerOption()]
        IA32 = 0,
        [BackEndCompilerOption(gcc: "-msse", clang: "-msse", msvc: "/arch:SSE")]
        SSE,
        [BackEndCompilerOption(gcc: "-msse2", clang: "-msse2", msvc: "/arch:SSE")]
        SSE2,
        /// <summary>
        /// One attribute string can hold several switches, as with -msse3 -mssse3 here.
        /// </summary>
        [BackEndCompilerOption(gcc: "-msse3 -mssse3", clang: "-msse3 -mssse3", msvc: "/arch:SSE")]
        SSE3,
        [BackEndCompilerOption(gcc: "-msse4.1 -msse4.2", clang: "-msse4.1 -msse4.2", msvc: "/arch:SSE")]
        SSE4,
        [BackEndCompilerOption(gcc: "-mavx", clang: "-mavx", msvc: "/arch:AVX")]
        AVX,
        [BackEndCompilerOption(gcc: "-mavx2", clang: "-mavx2", msvc: "/arch:AVX2")]
        AVX2
    }

    public enum BackEndCPUCppStandards
    {
        [Description("C++11")]
        Cpp11 = 0,
        [Description("C++14")]
        Cpp14,
        [Description("C++17")]
        Cpp17,
        [Description("C++20")]
        Cpp20,
    }

    [Obfuscation(Exclude =true)]
    public enum BackEndCPUTunings
    {
        /// <summary>
        /// Most tunings give only a gcc string; PentiumPro, Pentium4, Core2, Corei7, Corei7AVX and
        /// Atom also give a clang -march string.
        /// </summary>
        [BackEndCompilerOption(gcc: "-mtune=generic")]
        Generic = 0,
        [BackEndCompilerOption(gcc: "-mtune=native")]
        Native,
        [BackEndCompilerOption(gcc: "-mtune=i386")]
        i386,
        [BackEndCompilerOption(gcc: "-mtune=i486")]
        i486,
        [BackEndCompilerOption(gcc: "-mtune=i586")]
        i586,
        [BackEndCompilerOption(gcc: "-mtune=pentium-mmx")]
        PentiumMMX,
        [BackEndCompilerOption(gcc: "-mtune=pentiumpro", clang:"-march=pentiumpro")]
        PentiumPro,
        [BackEndCompilerOption(gcc: "-mtune=i868")]
        i868,
        [BackEndCompilerOption(gcc: "-mtune=pentium2")]
        Pentium2,
        [BackEndCompilerOption(gcc: "-mtune=pentium3")]
        Pentium3,
        [BackEndCompilerOption(gcc: "-mtune=pentium4", clang:"-march=pentium4")]
        Pentium4,
        [BackEndCompilerOption(gcc: "-mtune=core2", clang: "-march=core2")]
        Core2,
        [BackEndCompilerOption(gcc: "-mtune=corei7", clang:"-march=corei7")]
        Corei7,
        [BackEndCompilerOption(gcc: "-mtune=corei7-avx", clang:"-march=corei7-avx")]
        Corei7AVX,
        [BackEndCompilerOption(gcc: "-mtune=atom", clang:"-march=atom")]
        Atom
    }

    [Obfuscation(Exclude = true)]
    public enum BackEndFloatingPointModels
    {
        /// <summary>
        /// Precise is 0 and has no attribute.
        /// </summary>
        Precise = 0,
        Fast,
        Strict
    }

    [Obfuscation(Exclude = true)]
    public enum BackEndOptimizationModes
    {
        /// <summary>
        /// Debug is 0, so the zero value selects the -g, -g and /Zi switches rather than an -O
        /// level.
        /// </summary>
        [BackEndCompilerOption(clang: "-g", gcc:"-g", msvc:"/Zi")]
        Debug = 0,
        [BackEndCompilerOption(clang: "-O0", gcc:"-O0", msvc:"/O0")]
        O0,
        [BackEndCompilerOption(clang: "-O1", gcc:"-O1",msvc:"/O1" )]
        O1,
        [BackEndCompilerOption(clang: "-O2", gcc:"-O2", msvc: "/O2")]
        O2,
        [BackEndCompilerOption(clang: "-O3", gcc:"-O3", msvc:"/O3")]
        O3,
        [BackEndCompilerOption(clang: "-O4", gcc:"-O4", msvc:"/O4")]
        O4
    }

    [Flags]
    public enum FunctionImplementedFlags
    {
        /// <summary>
        /// CheckAll is 3, that is 1 | 2, so HasFlag(CheckUserFunctions) is true for it.
        /// </summary>
        CheckBuiltinFunctions = 1,
        CheckUserFunctions = 2,
        CheckAll = 3
    }
    
    public enum ImplementationLayer
    {
        /// <summary>
        /// Backend is 0 and Interpreter is 1.
        /// </summary>
        Backend,
        Interpreter
    }

    [Flags]
    public enum FunctionParameterTypes
    {
        /// <summary>
        /// Bits combine: InOut is 3 and All is 7, so (p &amp; FunctionParameterTypes.Out) != 0
        /// holds for Out, InOut and All but not for Closure.
        /// </summary>
        In = 1, 
        Out = 2, 
        InOut = 1|2, 
        Closure = 4, 
        All = 1|2|4
    }
}
