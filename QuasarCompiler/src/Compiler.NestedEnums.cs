using System;
using System.IO;

using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Compiler.FunctionTransforms;
using static Quasar.Computations.QValue;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Compiler
{
    /// <summary>
    /// Compiler is the central point for compilation Quasar programs. To begin compilation create instance of this
    /// class and then feed lines of a program to compile via <see cref="ProcessLine" />.
    /// </summary>
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        internal partial class EvaluationStack
        {
            /// <summary>
            /// Gets the number of entries in the stack
            /// </summary>
            protected int Count { get { return stack.Count; } }

            /// <summary>
            /// Checks whether the specified type info presents a slice type.
            /// </summary>
            /// <param name="typeInfo">Type information object.</param>
            private static bool IsSliceType(QTypeInfo typeInfo)
            {
                // Only the runtime type is tested, so subclasses of SliceTypeInfo also count as
                // slice types.
                return typeInfo is SliceTypeInfo;
            }
        }

        /// <summary>
        /// Callback used to infer the result type of a builtin function.
        /// </summary>
        private delegate QTypeInfo BuiltinFunctionTypeInferenceDelegate(ITypeInferenceCallback cb, QValue[] args);

        /// <summary>
        /// The phases of the compilation process.
        /// </summary>
        public enum CompilationPhases
        {
            /// <summary>
            /// The values rise in the order the phases run, from 0 to 5, so a phase can be compared
            /// with another by its number.
            /// </summary>
            Initialization = 0,
            Parsing = 1,
            CompilationAndOptimization = 2,
            KernelCompilation = 3,
            BackendCompilation = 4,
            /// <summary>
            /// Finished is the last value; a progress handler can treat it as the end of
            /// compilation.
            /// </summary>
            Finished = 5
        }

        /// <summary>
        /// Represents a callback invoked when the compilation progress changes.
        /// </summary>
        public delegate void CompilationProgressChangedDelegate(Compiler compiler, CompilationPhases stage, int progressVal, int progressMax);

        /// <summary>
        /// Represents a callback invoked when the compilation stage changes.
        /// </summary>
        public delegate void CompilationStageChangedDelegate(Compiler compiler, CompilationPhases stage, string moduleName);

        /// <summary>
        /// Represents a custom loader for module files.
        /// </summary>
        public delegate CustomFileLoaderResult CustomFileLoaderDelegate(ICompiledProgram referringModule, ref string moduleFileName, string moduleName, out TextReader reader);

        /// <summary>
        /// Result of a custom file loader.
        /// </summary>
        public enum CustomFileLoaderResult
        {
            /// <summary>
            /// Zero is the default value, so an unset or default result reads as Success.
            /// </summary>
            Success = 0,
            /// <summary>
            /// With this result, the loader may have changed the module file name passed by
            /// reference.
            /// </summary>
            ModuleFileNameResolved = 1
        }

        /// <summary>
        /// Marker types used for optimizer remarks.
        /// </summary>
        internal enum MarkerTypes { None, ForceParallel, ForceSerial, ForceInterpreted, LoopParallelism }

        /// <summary>
        /// Scopes of memory fences.
        /// </summary>
        internal enum MemoryFences
        {
            /// <summary>
            /// The scopes widen with the value: block, then grid, then system.
            /// </summary>
            block = 0,
            grid = 1,
            system = 2
        }

        /// <summary>
        /// Represents a callback invoked when a compiler message is shown.
        /// </summary>
        public delegate bool OnShowInformationCallback(CompilerMessage message, bool isTopHandler);

        /// <summary>
        /// Results of processing a line.
        /// </summary>
        [Flags]
        public enum ProcessLineResults
        {
            /// <summary>
            /// OK is zero, so it cannot be tested with HasFlag; compare the whole value with OK
            /// instead.
            /// </summary>
            OK = 0,
            /// <summary>
            /// The other values are powers of two so that several results can be combined in one
            /// value, for example Comment | Skip gives 3.
            /// </summary>
            Comment = 1,
            Skip = 2,
            ReadMore = 4,
            Empty = 8,
            EndOfFile = 16
        }

        /// <summary>
        /// Scopes of synchronization barriers.
        /// </summary>
        internal enum SynchronizationBarriers
        {
            /// <summary>
            /// The scopes widen with the value, from warp at 0 up to host at 4.
            /// </summary>
            warp = 0,
            block = 1,
            grid = 2,
            multi_grid = 3,
            host = 4
        }

        /// <summary>
        /// The internal variable history item
        /// </summary>
        public struct VariableHistoryItem
        {
            /// <summary>
            /// The variable name.
            /// </summary>
            public string varName;

            /// <summary>
            /// The compile-time value obtained.
            /// </summary>
            public QValue varType;

            /// <summary>
            /// The compilation flags.
            /// </summary>
            public VariableInfo.Flags flags;

            /// <summary>
            /// Number of accesses during compilation.
            /// </summary>
            public int accessCount;

            /// <summary>
            /// if set, this variable was defined within a closure scope.
            /// </summary>
            public bool isClosureVariable;
        }
    }
}
