using System;
using Quasar.Interpreter;
using Quasar.Computations;

namespace Quasar.Computations.Runtime
{
    /// <summary>
    /// Provides Quasar bindings to adjust the runtime environment.
    /// </summary>
    [ClassVisible("quasar_rtapi", true)]
    public class RuntimeAPI : QObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Quasar.Computations.Runtime.RuntimeAPI"/> class.
        /// </summary>
        public RuntimeAPI()
        {
        }

        /// <summary>
        /// Section attributes on any kind of Quasar code ranging from single expressions to function blocks.
        /// Which attributes have an effect depends on the attribute API abstraction given by the engine.
        /// People wishing to extend the Quasar language can implement extensions given access to Quasars
        /// attribute interface.
        /// </summary>
        /// <param name="args">Attributes given by key-value pairs.</param>
        [MemberVisible]
        public virtual void sched(params QValue[] args) {}

        /// <summary>
        /// Runs the following block of code. Nesting attributes is not allowed.
        /// </summary>
        /// <param name="args">Attribute string parameters.</param>
        [MemberVisible]
        public virtual void run(params QValue[] args) {}

        /// <summary>
        /// Adjusts memory allocation flags.
        /// </summary>
        /// <param name="args">Attribute string parameters.</param>
        [MemberVisible]
        public virtual void alloc(params QValue[] args) {}

        /// <summary>
        /// Adjusts memory transfer flags.
        /// </summary>
        /// <param name="args">Attribute string parameters.</param>
        [MemberVisible]
        public virtual void transfer(params QValue[] args) {}

        /// <summary>
        /// Adjusts the kernel execution order to allow for more effective streamed execution.
        /// </summary>
        /// <param name="args">Attribute string parameters.</param>
        [MemberVisible]
        public virtual void kernel(params QValue[] args) {}

        /// <summary>
        /// Sets performance-related attributes.
        /// </summary>
        /// <param name="args">Attribute string parameters.</param>
        [MemberVisible]
        public virtual void perf(params QValue[] args) {}

        /// <summary>
        /// Enables debugging mode.
        /// </summary>
        /// <param name="args">Attribute string parameters.</param>
        [MemberVisible]
        public virtual void debug(params QValue[] args) {}

        /// <summary>
        /// Enables the Quasar engine shareing capabilities (via .NET Framework remoting).
        /// This allows two workspaces (for example running in GUIQuasar and in Quascript)
        /// to have a current instance each, which allows remote debugging or other remoted
        /// tasks (like the auto-completion gui in quasar). In order to enable the functionality,
        /// one needs to connect from another workspace using the connect command.
        /// </summary>
        /// <param name="args">Attribute string parameters.</param>
        [MemberVisible]
        public virtual void remoting_support(params QValue[] args) {
            // The result holds one slot per key in order, so a[0] is the "enable" value; it is
            // null when no such named argument was given.
            QValue[] a = ParseArgs(args, "enable");

            // Remoting is switched on only for a scalar that converts to true; other values leave
            // the current setting unchanged and never switch it off.
            if (a[0].type == QValue.Types.QVT_SCALAR && a[0].ToBoolean()) {
                // Only an EvaluationStack has the flag; any other stack type is left alone.
                EvaluationStack stack = CoreLibrary.ComputationEngine.EvaluationStack as EvaluationStack;
                if (stack != null) {
                    stack.EnableRemoting = true;
                }
            }
        }

        /// <summary>
        /// Used to store information about the author.
        /// </summary>
        /// <param name="args">Attribute string parameters.</param>
        [MemberVisible]
        public virtual void author(params QValue[] args) {}

        /// <summary>
        /// Used to store documentation about a function.
        /// </summary>
        /// <param name="args">Attribute string parameters.</param>
        [MemberVisible]
        public virtual void doc(params QValue[] args) {}

        /// <summary>
        /// Finds a key at or after startIndex; when the match sits exactly at startIndex the index
        /// moves on by one, so keys given in declared order are each searched from the next
        /// position.
        /// </summary>
        private static int ArrayIndexOf(string[] keys, string lookupString, ref int startIndex) {
            // The search never looks before startIndex, so once the front keys have been consumed,
            // an argument naming an earlier key is not found and is dropped.
            for (int i = startIndex; i < keys.Length; i++) {
                if (keys[i] == lookupString) {
                    if (i == startIndex)
                        ++startIndex;
                    return i;
                }
            }
            // -1 means no match; the caller then ignores that argument without raising an error.
            return -1;
        }

        /// <summary>
        /// Parses string constant arguments to QRT functions.
        /// </summary>
        /// <returns>Contents of the input parameters, that fit the specified keys.</returns>
        /// <param name="args">Arguments.</param>
        /// <param name="keys">Keys to parse.</param>
        protected QValue[] ParseArgs(QValue[] args, params string[] keys) {
            // The result has one entry per key, in key order; keys with no matching argument stay
            // null.
            QValue[] values = new QValue[keys.Length];

            int startIndex = 0;
            for (int i = startIndex; i < args.Length; i++) {
                // Only named parameters are accepted; a positional value raises ArgumentException.
                switch (args[i].type) {
                    case QValue.Types.QVT_NAMED_PARAM: {
                            var np = (QNamedParam)args[i].value;
						    int idx;
						    if ((idx = ArrayIndexOf(keys, np.paramName, ref startIndex)) >= 0) {
							// If the same key is given twice and still found, the later value
							// overwrites the earlier one.
							values[idx] = np.value;
						    }
                        }
                        break;
                    default:
                        throw new ArgumentException(string.Format("Wrong attribute argument: '{0}'", args[i].ToString()));
                }
            }

            return values;
        }
    }
}
