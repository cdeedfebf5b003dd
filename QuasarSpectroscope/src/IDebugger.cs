/*
 * Declares the contract for a debugger that loads and compiles Quasar modules, runs and steps
 * them, manages breakpoints by source line or instruction pointer, evaluates expressions, edits
 * globals and drives profiling. Callers subscribe to its events to follow compilation, breaks,
 * profiling and parallel execution, and the delegate types at the end fix those event signatures.
 * Two delegates take ref bool parameters so that subscribers can hand a verdict back to whoever
 * raised the event. The interface extends IDisposable, so instances are released through Dispose.
 */
using System;
using System.Collections.Generic;

using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Interpreter;
using static Quasar.Interpreter.DirectInterpreter;
using static Quasar.Interpreter.ParallelDoInterpreter;
using Quasar.Profiler;

namespace Quasar.Spectroscope {
  public interface IDebugger: IDisposable {
    event ProgramCompiledDelegate OnCompilationFinished;
    event ProgramCompilationStarted OnCompilationStart;
    /// <summary>
    /// Stage events carry the phase, the module name and whether the compile is full or background,
    /// while progress events carry a value and its maximum.
    /// </summary>
    event CompilationStageChangedDelegate OnCompilationStageChanged;
    event CompilationProgressChangedDelegate OnCompilationProgressChanged;
    event DebuggerDelegate OnDebuggerBreak;
    event DebuggerDelegate OnDebuggerContinue;
    event DebuggerDelegate OnDebuggerFinished;
    event DebuggerDelegate OnResetVariables;
    event ProfilerDelegate OnProfileStart;
    event ProfilerDelegate OnProfileEnd;
    event DebuggerDelegate OnCloseAll;
    event ParallelDebugEventDelegate OnParallelDebugEvent;
    event ProgramEditAndContinueDelegate OnProgramEditAndContinue;
    event GetModuleOutdatedDelegate OnGetModuleOutdated;
    event DebuggerDelegate OnHandleEventLoop;
    event DebuggerDelegate OnDebuggerCatastrophy;

    bool Attached { get; set; }
    bool IsInputBufferEmpty { get; }
    bool IsProfiling { get; }
    CompilerSettings CompilerSettings { get; }
    Computations.Runtime.RuntimeSettings RuntimeSettings { get; }
    DebuggerSettings DebuggerSettings { get; }
    Compiler.Compiler.CustomFileLoaderDelegate CustomFileLoader { get; set; }
    CompiledProgram.Pool Pool { get; }
    IContext[] Contexts { get; }
    IRuntimeReductionEngine RuntimeReductionEngine { get; }
    IEvaluationStack EvaluationStack { get; }
    void ClearProgramPool();
    void AddCompilerStateChangedCallback(CompilationStageChangedDelegate compilationStageChanged);

    void Reset();
    /// <summary>
    /// Only text is required: callback defaults to null and wait to false, so a caller can send a
    /// command without a completion handler.
    /// </summary>
    void SendCmd(string text, EventHandler<DebuggerEventArgs> callback = null, bool wait = false);
    void RegisterCmd(string cmdName, CommandHandlerDelegate handler);
    /// <summary>
    /// Reports success as a bool; profilingKernelName is optional and defaults to null.
    /// </summary>
    bool Load(string qModule, bool attachDebugger, bool breakIfNoMain, ProfilingModes profilingMode,
      string profilingKernelName = null);
    void Step(StepModes stepMode);
    void Stop();
    /// <summary>
    /// line_number is passed by ref so the callee can write back a different line, which fits the
    /// BreakpointMoved result.
    /// </summary>
    BreakpointSetResults SetBreakpoint(string filename, ref int line_number, bool value);
    bool GetBreakpoint(string filename, ref int line_number);
    /// <summary>
    /// The ip variants take the address by value, so no adjusted position comes back to the caller.
    /// </summary>
    BreakpointSetResults SetBreakpointByIp(string filename, int ip, bool value);
    bool GetBreakpointByIp(string filename, int ip);
    List<int> GetBreakpointsByIpRange(string filename, Range ipRange);
    bool ClearAllBreakpoints(string filename);
    ICompiledProgram this[string module_name] { get; }
    void MoveCursor(string filename, int line_number);
    /// <summary>
    /// throwExceptionIfNotFound decides whether a missing module raises an exception.
    /// </summary>
    ICompiledProgram FindModule(ICompiledProgram root, string qModule, bool throwExceptionIfNotFound);
    void DeleteGlobalVariable(string name);
    void RenameGlobalVariable(string old_name, string new_name);
    IContext GetGlobalContext();
    void UpdateProgram(ICompiledProgram newProgram, Dictionary<string, int[]> moduleMapping);
    void SetParallelEmulationParams(ParallelEmulationParams parallelEmulationParams);
    IContext ElevatedContext { get; set; }
    StepStrategies StepStrategy { get; set; }
    bool EnableCUDAProfilingTools { get; set; }
    QValue EvaluateExpression(string expression);
    IContext[] GetContextsForModule(string filename);
    string DisassembleModule(string qModule, DisassemblerFormat format, string funcName);
    bool IsEvaluatingExpression { get; }
  }

  public enum StepStrategies {
    LineNumber,
    Ip
  }

  public enum BreakpointSetResults {
    Ok,
    SourceFileNotLoaded,
    BreakpointMoved,
    Failed,
    FailedDueToUnsupportedKernelFunction
  }

  public enum BreakTypes {
    None,
    Breakpoint,
    StepOver,
    StepOut,
    Stop,
    HandledError,
    UnhandledError,
  }

  public delegate void CommandHandlerDelegate(IDebugger debugger, string commandName, string[] args);
  public delegate void CompilationProgressChangedDelegate(IDebugger debugger,
    Compiler.Compiler.CompilationPhases stage, int progressVal, int progressMax);
  public delegate void CompilationStageChangedDelegate(IDebugger debugger,
    Compiler.Compiler.CompilationPhases stage, string moduleName, CompilationMode mode);
  /// <summary>
  /// Seven of the interface's events share this shape, from break and continue to catastrophy, each
  /// passing a sender plus DebuggerEventArgs.
  /// </summary>
  public delegate void DebuggerDelegate(object sender, DebuggerEventArgs args);
  /// <summary>
  /// outdated is ref, so handlers report staleness by assigning it; with several subscribers, each
  /// handler sees the value the previous one left.
  /// </summary>
  public delegate void GetModuleOutdatedDelegate(IDebugger debugger, string moduleFileName, string moduleName, ref bool outdated);
  public delegate void ParallelDebugEventDelegate(IDebugger debugger, ParallelDebugEvents evt,
    BlockProcessor blockProcessor);
  public delegate void ProfilerDelegate(IDebugger debugger, ICompiledProgram program, ProfilerBase profiler);
  public delegate void ProgramCompiledDelegate(IDebugger debugger,
    string programName, ICompiledProgram program, List<CompilerMessage> messages, CompilationMode mode);
  public delegate void ProgramCompilationStarted(IDebugger debugger,
    string programName, DebuggerEventArgs args, CompilationMode mode);
  /// <summary>
  /// editAndContinueSuccessful is ref in the same way, so subscribers report back the outcome of
  /// replacing oldProgram with newProgram.
  /// </summary>
  public delegate void ProgramEditAndContinueDelegate(IDebugger debugger, string programName,
    ICompiledProgram oldProgram, ICompiledProgram newProgram, List<CompilerMessage> messages,
    ref bool editAndContinueSuccessful);
}
