using System;
using System.Linq;

using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;

namespace Quasar.CompMath
{
    using Compiler = Quasar.Compiler.Compiler;

    /// <summary>
    /// Represents the actual ComMath Plugin.
    /// </summary>
    public static class Interface
    {
        // Thread-local storage for ComputationEngine and EvaluationStack instances
        [ThreadStatic]
        private static IComputationEngine ce;
        /// <summary>
        /// Each thread keeps its own engine and stack, so calling run on one thread does not
        /// replace the values on another.
        /// </summary>
        [ThreadStatic]
        private static IEvaluationStack es;
        public static int seed;

        /// <summary>
        /// Called from the module's launcher, this function implements all necessary functionality
        /// exposed by this module.
        /// </summary>        
        public static void run(IComputationEngine ce, IEvaluationStack es, IModuleImportInterface ii)
        {
            Interface.ce = ce;
            Interface.es = es;

            // Query a reference to the Quasar compiler
            Compiler compilerRef = ii.QueryObject<Compiler>();
            if (compilerRef != null)
            {
                // Register an auto-differentiation code provider and all reformulation rules
                AutoDiffProvider adp = new AutoDiffProvider(compilerRef);
            }

            // Set on every call, whether or not a compiler was found.
            seed = 600;
        }

        /// <summary>
        /// Called on interpreter termination.
        /// </summary>
        public static void cleanup()
        {
        }
    }
}
