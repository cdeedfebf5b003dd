using System;

namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen
    {
        /// <summary>
        /// Properties of a generated expression, used when statements are substituted into each
        /// other and when the C++ output is formatted.
        /// </summary>
        [Flags]
        public enum ExpressionFlags
        {
            None = 0,

            /// <summary>
            /// The expression may have side effects; it is not substituted freely.
            /// </summary>
            Default = None,

            /// <summary>
            /// Evaluating the expression changes no state, so it may be substituted into its users.
            /// </summary>
            HasNoSideEffects = 1,

            /// <summary>
            /// The expression must stay where it is defined and never be substituted.
            /// </summary>
            DisableSubstitution = 2,

            /// <summary>
            /// The expression is emitted as written, without the C++ workaround casts.
            /// </summary>
            SuppressCppWorkaround = 4
        }
    }
}
