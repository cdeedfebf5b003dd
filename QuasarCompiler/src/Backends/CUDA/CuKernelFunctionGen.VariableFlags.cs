using System;

namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen
    {
        /// <summary>
        /// Properties of a variable of the generated kernel code. They decide whether the variable
        /// is declared, may be substituted or eliminated, and how its memory is accessed.
        /// </summary>
        [Flags]
        public enum VariableFlags
        {
            None = 0,

            /// <summary>
            /// The variable is kept even when its value could be propagated into its users.
            /// </summary>
            IsProtected = 0x0001,

            /// <summary>
            /// A temporary created by the generator.
            /// </summary>
            IsTemporary = 0x0002,

            IsInputArg = 0x0004,
            IsOutputArg = 0x0008,

            /// <summary>
            /// An implicit kernel argument such as a position or block index.
            /// </summary>
            IsSpecialInputArg = 0x0010,

            /// <summary>
            /// Any argument of the kernel function (input, output, implicit or closure): its value
            /// lives in the argument, so its assignments are never inlined like a temporary's.
            /// </summary>
            IsArgument = IsInputArg | IsOutputArg | IsSpecialInputArg | IsClosureArg,

            /// <summary>
            /// A closure variable passed to the kernel.
            /// </summary>
            IsClosureArg = 0x0040,

            /// <summary>
            /// The variable refers to memory shared with other threads, so updates must be atomic.
            /// </summary>
            IsMemoryReference = 0x0080,

            /// <summary>
            /// The variable holds a reference counted object.
            /// </summary>
            IsRefCountable = 0x0100,

            /// <summary>
            /// A reference was added to the object, so it must be released again.
            /// </summary>
            IsAddreffed = 0x0200,

            /// <summary>
            /// The variable lives in the loop index register.
            /// </summary>
            IsLoopIndexRegister = 0x0400,

            /// <summary>
            /// A cooperative thread group object.
            /// </summary>
            Cooperative = 0x0800,

            /// <summary>
            /// The variable is declared elsewhere; no declaration is emitted for it.
            /// </summary>
            NoDeclaration = 0x1000,

            /// <summary>
            /// The defining expression is never substituted into the users of the variable.
            /// </summary>
            NoSubstitution = 0x2000,

            /// <summary>
            /// The variable is not removed when it appears unused.
            /// </summary>
            ProtectElimination = 0x4000
        }
    }
}
