/*
 * Enumerations of back-end compiler choices for CPU and CUDA targets, CUDA architecture and PTX
 * levels, and assembly-listing output. Description attributes carry display text, and Category
 * attributes carry one tag string for each concrete CPU compiler. BackEndCompilerOption attributes
 * carry option strings; where their arguments are named, the names are msvc, gcc and clang.
 */
using System.ComponentModel;
using System.Reflection;

namespace Quasar.Compiler
{
    [Obfuscation(Exclude = true)]
    public enum CPUBackEndCompiler
    {
        /// <summary>
        /// Default is 0, the value of an unassigned field of this type, so an unset choice reads as
        /// auto-detect.
        /// </summary>
        [Description("Auto detect")]
        Default = 0,
        /// <summary>
        /// Values are given explicitly, so reordering members keeps each number; changing a number
        /// changes what any stored or cast integer maps to.
        /// </summary>
        [Description("Visual C/C++ 9 (VS2008)")]
        [Category("VS90_PRESENT")]
        MicrosoftVisualC_9 = 1,
        [Description("Visual C/C++ 10 (VS2010)")]
        [Category("VS100_PRESENT")]
        MicrosoftVisualC_10 = 2,
        [Description("Visual C/C++ 11 (VS2012)")]
        [Category("VS110_PRESENT")]
        MicrosoftVisualC_11 = 3,
        [Description("Visual C/C++ 12 (VS2013)")]
        [Category("VS120_PRESENT")]
        MicrosoftVisualC_12 = 4,
        [Description("Visual C/C++ 14 (VS2015)")]
        [Category("VS140_PRESENT")]
        MicrosoftVisualC_14 = 5,
        [Description("Visual C/C++ 15 (VS2017)")]
        [Category("VS150_PRESENT")]
        MicrosoftVisualC_15 = 6,
        [Description("Visual C/C++ 16 (VS2019)")]
        [Category("VS160_PRESENT")]
        MicrosoftVisualC_16 = 7,
        [Description("Visual C/C++ 17 (VS2022)")]
        [Category("VS170_PRESENT")]
        MicrosoftVisualC_17 = 8,
        [Description("GNU C/C++ Compiler")]
        [Category("GCC_PRESENT")]
        GnuGCompiler_4 = 9,
        [Description("Intel C/C++ Compiler 11")]
        [Category("ICC11_PRESENT")]
        IntelC_11 = 10,
        [Description("Intel C/C++ Compiler 12")]
        [Category("ICC12_PRESENT")]
        IntelC_12 = 11,
        [Description("Intel C/C++ Compiler 13")]
        [Category("ICC13_PRESENT")]
        IntelC_13 = 12,
        [Description("Intel C/C++ Compiler 14")]
        [Category("ICC14_PRESENT")]
        IntelC_14 = 13,
        [Description("Intel C/C++ Compiler 15")]
        [Category("ICC15_PRESENT")]
        IntelC_15 = 14,

        [Description("Clang++")]
        [Category("CLANG_PRESENT")]
        Clang = 15,

        /// <summary>
        /// LLVM, like Default and DefaultDebug, has no Category, unlike the members numbered 1 to
        /// 15.
        /// </summary>
        [Description("LLVM")]
        LLVM = 16,


        /// <summary>
        /// DefaultDebug is 17, a separate value from Default, so a test for Default alone does not
        /// match it.
        /// </summary>
        [Description("Auto detect (debugging mode)")]
        DefaultDebug = 17,

    }

    [Obfuscation(Exclude = true)]
    public enum CUDABackEndCompiler
    {
        [Description("NVIDIA CUDA compiler")]
        NVidiaC = 0,
        [Description("NVIDIA Runtime CUDA compiler")]
        NVidiaRTC,
        [Description("LLVM")]
        LLVM
    }

    public enum BackEndCUDATargetGPUArchitectures
    {
        /// <summary>
        /// Members after Default number themselves in order: sm_13 is 1 and sm_86 is 19, so
        /// inserting a member shifts every later value.
        /// </summary>
        Default = 0,
        sm_13,
        sm_20,
        sm_21,
        sm_30,
        sm_32,
        sm_35,
        sm_37,
        sm_50,
        sm_52,
        sm_53,
        sm_60,
        sm_61,
        sm_62,
        sm_70,
        sm_71,
        sm_72,
        sm_75,
        sm_80,
        sm_86
    }

    public enum BackEndCUDAPTXVersion
    {
        /// <summary>
        /// Implicit numbering again: ptx12 is 1 and ptx61 is 17, so inserting a member renumbers
        /// all that follow.
        /// </summary>
        Default = 0,
        ptx12,
        ptx13,
        ptx14,
        ptx20,
        ptx21,
        ptx22,
        ptx23,
        ptx30,
        ptx31,
        ptx32,
        ptx40,
        ptx41,
        ptx42,
        ptx43,
        ptx50,
        ptx60,
        ptx61,
    }

    public enum BackEndGenerateAssemblySettings
    {
        /// <summary>
        /// Off gives empty strings for msvc and gcc and passes no clang argument.
        /// </summary>
        [BackEndCompilerOption(msvc: "", gcc: "")]
        [Description("Off")]
        Off = 0,
        [BackEndCompilerOption("/FA", "-S", "-S")]
        [Description("Assembly code")]
        AssemblyCode,
        [BackEndCompilerOption("/FAc", "-S", "-S")]
        [Description("Assembly with machine code")]
        AssemblyWithMachine,
        [BackEndCompilerOption(msvc: "/FAs", gcc: "-S -fverbose-asm", clang: "-S")]
        [Description("Assembly with source code")]
        AssemblyWithSource
    }
}
