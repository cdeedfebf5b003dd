using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;


namespace Quasar.Compiler
{
    /// <summary>
    /// Kernel function generator flags.
    /// </summary>
    public enum KernelFunctionGenProperties
    {
        /// <summary>
        /// Plain numbered keys, not bit flags: 0x3 is not 0x1 combined with 0x2, so the members
        /// must never be OR-ed.
        /// </summary>
        EnableOutOfBoundsChecks = 0x1,
        SupportsNestedKernelFunctionCalls = 0x2,
        SupportsFunctionPointerParameters = 0x3,
        SupportsStructsWithPointers = 0x4,
        SupportsHighlevelControlFlow = 0x5,
        SupportsDynKernelMemory = 0x6,
        SupportsRuntimeLoadBalancer = 0x7,
        SupportsHighlevelForLoops = 0x8,
        SupportsMatrixConstructors = 0x9,
        SupportsAutoCastAtomicOp = 0xA,
        SupportsClassConstructorArguments = 0xB,
        SupportsVariadicFunctionCall = 0xC,
        /// <summary>
        /// Set apart from the supports flags; it reports a use instead of a capability.
        /// </summary>
        UsesDynParallelism = 0x65
    }

    /// <summary>
    /// Target memory model.
    /// </summary>
    public enum KernelMemoryModels
    {
        /// <summary>
        /// Auto leaves the memory model for the generator to choose.
        /// </summary>
        Auto = 0,
        Concurrent = 0x1,
        Cooperative = 0x2,
        Stack = 0x3
    }


    /// <summary>
    /// Loop variable classification flags.
    /// </summary>
    [Flags]
    public enum LoopVariableClassification
    {
        /// <summary>
        /// Variable is not classified yet.
        /// </summary>
        NotSet = 0,
        /// <summary>
        /// Variable is used for input throughout loop body execution.
        /// </summary>
        Input = 1 << 0,
        /// <summary>
        /// Variable is used solely for output.
        /// </summary>
        Output = 1 << 1,
        /// <summary>
        /// Variable is used as input and output.
        /// </summary>
        InOut = Input | Output,
        /// <summary>
        /// Variable is assigned as new in every loop execution (but is not dependent on its previous value).
        /// </summary>
        New = 1 << 2,
        /// <summary>
        /// Variable isn't used outside the scope of the loop body and is assigned as new in every loop execution.
        /// </summary>
        Temp = Input | Output | New,
        /// <summary>
        /// Variable is a loop iterator variable.
        /// </summary>
        Iterator = 1 << 3,
        /// <summary>
        /// Variable wasn't created inside loop body and is used uninitialized before any write operation. Represents dependency between loop iterations.
        /// </summary>
        Dependency = 1 << 4,
        /// <summary>
        /// Variable created outside the loop block, used only for accessing but not writing inside loop block.
        /// </summary>
        GlobalConst = 1 << 5,
        /// <summary>
        /// Defines dependency inside an iteration resulting after a write operation.
        /// </summary>
        DependencyOnWrite = Dependency,
        /// <summary>
        /// Defines a dependency that results from previous iteration read.
        /// </summary>
        DependencyOnRead = 1 << 6,
        /// <summary>
        /// Variable is reassigned but these are assignment operation without any store/free-clauses as well as assignment within matrix constructor 
        /// that cannot be processed with atomic operations
        /// </summary>
        Reassign = 1 << 7,
        /// <summary>
        /// OutTemp has no doc comment; its bit is distinct from all others.
        /// </summary>
        OutTemp = 1 << 8,
        /// <summary>
        /// Under stops mode only. Variable is read, then assigned in a loop, and finally read at the end of loop executionIn. This dependency distance is 1 loop iteration.
        /// </summary>
        PrevItDependency = 1 << 9,
        /// <summary>
        /// Bits up to 1 &lt;&lt; 12 are in use; a new flag needs the next free bit, because Temp
        /// and InOut are combinations of existing bits.
        /// </summary>
        Collection = 1 << 10,
        /// <summary>
        /// Atomically updated.
        /// </summary>
        AtomicUpdate = 1 << 11,
        /// <summary>
        /// Variable is written by a single thread.
        /// </summary>
        Shared = 1 << 12
    }
}
