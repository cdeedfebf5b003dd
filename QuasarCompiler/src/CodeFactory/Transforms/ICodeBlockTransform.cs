using System;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    /// <summary>
    /// For logging purposes by the compiler
    /// </summary>
    public delegate void ReportingDelegate(LineNumberRange lineNumber, string format, params object[] args);

    /// <summary>
    /// Flags for the different transform types
    /// </summary>
    [Flags]
    public enum CodeBlockTransformFlags
    {
        /// <summary>
        /// Zero value, so HasFlag(None) is true for every value; test for None with equality
        /// instead.
        /// </summary>
        None                    = 0,

        RequiresDataFlow        = 0x00000001,
        RequiresControlFlow     = 0x00000002,
        RequiresBasicBlocks     = 0x00000004,
        RequiresTypeInference   = 0x00000008,
        RequiresControlDataFlow = 0x00000013,

        /// <summary>
        /// The Retains bits sit above the Requires bits, so one value can carry both groups without
        /// overlap.
        /// </summary>
        RetainsDataFlow         = 0x00000020,
        RetainsControlFlow      = 0x00000040,
        RetainsBasicBlocks      = 0x00000080,
        RetainsTypeInference    = 0x00000100,
        RetainsControlDataFlow  = 0x00000260,

    }

    /// <summary>
    /// Generic interface for code block transform passes
    /// </summary>
    public interface ICodeBlockTransform
    {
        /// <summary>
        /// Combination of Requires and Retains bits that the pass runner reads before calling
        /// Transform.
        /// </summary>
        CodeBlockTransformFlags Flags { get; }

        /// <summary>
        /// Attempts to apply the transform. Returns true iff successful.
        /// </summary>
        bool Transform(CodeBlock cb, IContextProvider contextProvider);

        /// <summary>
        /// Checks if the transform can be applied safely.
        /// </summary>
        Logic.Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider);
    }

}
