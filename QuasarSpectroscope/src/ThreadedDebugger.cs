using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Quasar.Compiler;
using Quasar.Interpreter;
using Quasar.Computations;
using Quasar.Profiler;
using System.Threading;
using System.Globalization;
using Quasar.Remoting;
using Quasar.Computations.Runtime;
using CoreUtils = Quasar.Computations.CoreUtils;

namespace Quasar.Spectroscope {
	/// <summary>
	/// Physical separation of the debugger into two threads. One is the QUASAR_DEBUGGER_THREAD, which runs the back-end,
	/// and the other one runs the front-end and is the main GTK thread.
	/// During times of heavy load, only the debugger thread is doing any work, and the main thread is unresponsive!
	/// </summary>
	public class ThreadedDebugger : MarshalByRefObject, IDebugger, IRemoteSessionContext, IDisposable {
		private IDebugger proxy;
		private Thread thread;
		private readonly BlockingCollection<Task> inorderQueue;
		private readonly BlockingCollection<Task> outoforderQueue;
		AutoResetEvent terminationEvent;

		private abstract class Task {
			public abstract bool Run();
		}

		private class TaskWithReturn<T> : Task {
			public T returnValue;
			private AutoResetEvent evt;
			private Func<T> func;
			public Exception ex;

			public TaskWithReturn(Func<T> func, AutoResetEvent evt) {
				this.func = func;
				this.evt = evt;
			}

			public override bool Run() {
				try {
					returnValue = func();
				} catch(Exception e) {
					ex = e;
				} finally {
					try {
						// A waiter that timed out disposes the event; if it did so before
						// CancelWait ran, Set throws ObjectDisposedException, which is ignored
						// here.
						if(evt != null)	evt.Set();
					} catch(ObjectDisposedException) {
						/* Ignore */
					}
				}
				return true;
			}

			public void CancelWait() {
				this.evt = null;
			}
		}

		private class TaskWithNoReturn : Task {
			private Action action;
			private AutoResetEvent evt;
			public Exception ex;

			public TaskWithNoReturn(Action action, AutoResetEvent evt) {
				this.action = action;
				this.evt = evt;
			}

			public override bool Run() {
				try {
					action();
				} catch(Exception e) {
					ex = e;
				} finally {
					try {
						if(evt != null) evt.Set();
					} catch(ObjectDisposedException) {
						/* Ignore */
					}
				}
				return true;
			}

			public void CancelWait() {
				this.evt = null;
			}
		}

		private class Termination : Task {
			public override bool Run() {
				return false;
			}
		}

		// this controls the processing loop when calling WaitEvent
		private const int waitInterval = 1; // wait time between succesive loops in ms.
		private const int maxTimeout = 5000; // abort after a total of maxTimeout ms. (5 sec)

		public enum OperationalModes {
			/// <summary>
			/// All communication occurs in the same AppDomain.
			/// </summary>
			Local,
			
			/// <summary>
			/// ThreadedDebugger is marshalled to the remote AppDomain, but data from the remote end (e.g. Process object) is returned by-value
			/// and the session callbacks are invoked in the remote AppDomain.
			/// </summary>
			Remote,
			
			/// <summary>
			/// ThreadedDebugger is marshalled to the remote AppDomain, but data from the remote end (e.g. Process object) is returned
			/// as a new remote reference that is marshalled back, and invoke back as callbacks to the session.
			/// </summary>
			RemoteProxy
		}

		// this defines if we're running local or remote, and how are session callbacks handled (if remote)
		private readonly OperationalModes operationalMode;

		public ThreadedDebugger(OperationalModes operationalMode, Func<IDebugger> proxyCreator) {
			this.operationalMode = operationalMode;
			this.inorderQueue = new BlockingCollection<Task>();
			this.outoforderQueue = new BlockingCollection<Task>();
			this.thread = new Thread(new ParameterizedThreadStart(this.ThreadProc));
			this.thread.Start();
			// The event is created after the thread starts, but ThreadProc only touches it after a
			// Termination task runs, and that task is only queued by Dispose, after the
			// constructor has returned.
			this.terminationEvent = new AutoResetEvent(false);

			this.Pool = new CompiledProgram.Pool(); // note that referencing RuntimeSystem.Instance.Pool from the main GUI thread is 
													// not OK, since the main GUI thread might be shut down after the QVM_THREAD already finished!

			DispatchAndWait(() => {
				this.proxy = proxyCreator();
			}, allowTimeout: false, inOrder: true);

			// These subscriptions happen after proxy exists; back-end events raised while the
			// proxy is being created are not forwarded.
			this.proxy.OnCompilationFinished += proxy_OnCompilationFinished;
			this.proxy.OnCompilationStart += proxy_OnCompilationStart;
			this.proxy.OnCompilationStageChanged += proxy_OnCompilationStageChanged;
			this.proxy.OnCompilationProgressChanged += proxy_OnCompilationProgressChanged;
			this.proxy.OnDebuggerBreak += proxy_OnDebuggerBreak;
			this.proxy.OnDebuggerContinue += proxy_OnDebuggerContinue;
			this.proxy.OnDebuggerFinished += proxy_OnDebuggerFinished;
			this.proxy.OnGetModuleOutdated += proxy_OnGetModuleOutdated;
			this.proxy.OnParallelDebugEvent += proxy_OnParallelDebugEvent;
			this.proxy.OnProfileEnd += proxy_OnProfileEnd;
			this.proxy.OnProfileStart += proxy_OnProfileStart;
			this.proxy.OnProgramEditAndContinue += proxy_OnProgramEditAndContinue;
			this.proxy.OnResetVariables += proxy_OnResetVariables;
			this.proxy.OnCloseAll += proxy_OnCloseAll;
			this.proxy.OnHandleEventLoop += proxy_OnHandleEventLoop;
			this.proxy.OnDebuggerCatastrophy += proxy_OnDebuggerCatastrophy;
		}

		private void ThreadProc(object obj) {
			// A fixed culture makes a number like 1.0 format and parse with a dot on this thread,
			// whatever the user's locale is.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US"); // talking with the computational engines requires 1.0f (en-US format)

			/* Process tasks on our queues forever */
			BlockingCollection<Task>[] queues = new BlockingCollection<Task>[] { inorderQueue, outoforderQueue };
			for(; ; ) {
				Task fn;
				// TakeFromAny checks inorderQueue before outoforderQueue, so when both hold work
				// the in-order task runs first; the outer loop runs tasks one at a time on this
				// thread.
				BlockingCollection<Task>.TakeFromAny(queues, out fn);
				// Only a Termination task returns false; a task that throws has its exception
				// stored and still returns true, so one failing task never stops the loop.
				if(!fn.Run()) {
					terminationEvent.Set();
					break;
				}
			}
		}

		public CompiledProgram.Pool Pool {
			get;
			private set;
		}

		/// <summary>
		/// Overwrites the ThreadedDebugger reference in eventargs with the front-end reference of this object.
		/// </summary>
		private DebuggerEventArgs DispatchEventArgs(DebuggerEventArgs argsIn) {
			// The event is passed on with this object as the debugger, so GUI handlers call back
			// through the thread dispatch and not straight into the back-end.
			DebuggerEventArgs argsOut = new DebuggerEventArgs(
				debugger: this,
				program: argsIn.Program, 
				lineNumber: argsIn.LineNumber, 
				debuggingFlags: argsIn.DebuggingFlags, 
				breakType: argsIn.BreakType, 
				runtimeErrorInfo: argsIn.RuntimeErrorInfo
			);
			// BreakType is set again after the constructor call, so the value from argsIn is the
			// one that is kept.
			argsOut.BreakType = argsIn.BreakType;
			argsOut.RetVal = argsIn.RetVal;
			return argsOut;
		}

		public void proxy_OnCloseAll(object sender, DebuggerEventArgs args) {
			if(OnCloseAll != null)
				DispatchAndWaitForGUI(() => {
					OnCloseAll(sender, DispatchEventArgs(args)); }
					, inOrder: false);
		}

		public void proxy_OnResetVariables(object sender, DebuggerEventArgs args) {
			if(OnResetVariables != null)
				DispatchAndWaitForGUI(() => { 
					OnResetVariables(sender, DispatchEventArgs(args));
				}, inOrder: false);
		}

		public void proxy_OnProgramEditAndContinue(IDebugger debugger, string programName, ICompiledProgram oldProgram, ICompiledProgram newProgram, List<CompilerMessage> messages, ref bool _editAndContinueSuccessful) {
			if(OnProgramEditAndContinue != null) {
				// The ref value is copied into a local because a lambda cannot capture a ref
				// parameter; the value the GUI handler changes is copied back after the call.
				bool editAndContinueSuccessful = _editAndContinueSuccessful;
				DispatchAndWaitForGUI(() => 
					OnProgramEditAndContinue(this, programName, oldProgram, newProgram, messages, ref editAndContinueSuccessful),
					inOrder: false);
				_editAndContinueSuccessful = editAndContinueSuccessful;
			}
		}

		public void proxy_OnProfileStart(IDebugger debugger, ICompiledProgram program, ProfilerBase _profiler) {
			if(OnProfileStart != null) {
				// Assigning the parameter back after the call has no effect outside this method,
				// because _profiler is passed by value.
				ProfilerBase profiler = _profiler;
				DispatchAndWaitForGUI(() => OnProfileStart(this, program, profiler), inOrder: false);
				_profiler = profiler;
			}
		}

		public void proxy_OnProfileEnd(IDebugger debugger, ICompiledProgram program, ProfilerBase _profiler) {
			if(OnProfileEnd != null) {
				ProfilerBase profiler = _profiler;
				DispatchAndWaitForGUI(() => OnProfileEnd(this, program, profiler), inOrder: false);
				_profiler = profiler;
			}
		}

		public void proxy_OnParallelDebugEvent(IDebugger debugger, ParallelDebugEvents evt, Interpreter.ParallelDoInterpreter.BlockProcessor blockProcessor) {
			if(OnParallelDebugEvent != null)
				DispatchAndWaitForGUI(() => OnParallelDebugEvent(this, evt, blockProcessor), inOrder: false);
		}

		public void proxy_OnGetModuleOutdated(IDebugger debugger, string moduleFileName, string moduleName, ref bool _outdated) {
			if(OnGetModuleOutdated != null) {
				bool outdated = _outdated;
				DispatchAndWaitForGUI(() => OnGetModuleOutdated(this, moduleFileName, moduleName, ref outdated), inOrder: false);
				_outdated = outdated;
			}
		}

		public void proxy_OnDebuggerFinished(object sender, DebuggerEventArgs args) {
			if(OnDebuggerFinished != null)
				DispatchAndWaitForGUI(() => {
					OnDebuggerFinished(sender, DispatchEventArgs(args));
				}, inOrder: false);
		}

		public void proxy_OnDebuggerContinue(object sender, DebuggerEventArgs args) {
			if(OnDebuggerContinue != null)
				DispatchAndWaitForGUI(() => {
					OnDebuggerContinue(sender, DispatchEventArgs(args));
				}, inOrder: false);
		}

		public void proxy_OnDebuggerBreak(object sender, DebuggerEventArgs args) {
			if(OnDebuggerBreak != null)
				DispatchAndWaitForGUI(() => {
					OnDebuggerBreak(sender, DispatchEventArgs(args));
				}, inOrder: false);
		}

		public void proxy_OnCompilationStart(IDebugger debugger, string programName, DebuggerEventArgs args, CompilationMode mode) {
			if(OnCompilationStart != null)
				DispatchAndWaitForGUI(() => {
					OnCompilationStart(this, programName, DispatchEventArgs(args), mode);
				}, inOrder: false);
		}

		public void proxy_OnCompilationFinished(IDebugger debugger, string programName, ICompiledProgram program, List<CompilerMessage> messages, CompilationMode mode) {
			if(OnCompilationFinished != null)
				DispatchAndWaitForGUI(() => {
					OnCompilationFinished(this, programName, program, messages, mode);
				}, inOrder: false);
		}

		public void proxy_OnCompilationProgressChanged(IDebugger debugger, Compiler.Compiler.CompilationPhases stage, int progressVal, int progressMax) {
			if(OnCompilationProgressChanged != null)
				DispatchAndWaitForGUI(() => {
					OnCompilationProgressChanged(this, stage, progressVal, progressMax);
				}, inOrder: false);
		}

		public void proxy_OnCompilationStageChanged(IDebugger debugger, Compiler.Compiler.CompilationPhases stage, string moduleName, CompilationMode compilationMode) {
			if(OnCompilationStageChanged != null)
				DispatchAndWaitForGUI(() => {
					OnCompilationStageChanged(this, stage, moduleName, compilationMode);
				}, inOrder: false);
		}

		public void proxy_OnHandleEventLoop(object sender, DebuggerEventArgs args) {
			Task item;
			BlockingCollection<Task>[] queues = new BlockingCollection<Task>[] { inorderQueue, outoforderQueue };
			// TryTakeFromAny returns -1 when both queues are empty, so this drains every task that
			// is pending now and then returns without blocking, which lets the back-end serve
			// front-end requests while it is busy in a long operation.
			while(BlockingCollection<Task>.TryTakeFromAny(queues, out item) >= 0) {
				item.Run();
			}
		}

		public void proxy_OnDebuggerCatastrophy(object sender, DebuggerEventArgs args) {
			if(OnDebuggerCatastrophy != null)
				DispatchAndWaitForGUI(() => 
					OnDebuggerCatastrophy(sender, args),
					inOrder: false);
		}

		// Dispatch to QUASAR_DEBUGGER_THREAD
		private void Dispatch(Action action) {
			// This is fire-and-forget. No event is set, so an exception from the action is stored
			// on the task and never reaches the caller.
			inorderQueue.Add(new TaskWithNoReturn(action, null));
		}

		// Dispatch to QUASAR_DEBUGGER_THREAD and wait for completition
		private void DispatchAndWait(Action action, bool allowTimeout = true, bool inOrder = false) {
			using(AutoResetEvent evt = new AutoResetEvent(false)) {
				TaskWithNoReturn task = new TaskWithNoReturn(action, evt);
				(inOrder ? inorderQueue : outoforderQueue).Add(task);
				if(!WaitEvent(evt, allowTimeout)) {
					// Timedout
					task.CancelWait();
				}
				if(task.ex != null)
					throw task.ex;
			}
		}

		// This waits on an event handler that will be called when an operation we are dispatch finish. It not only waits but 
		// also processes the GUI task while waiting. In deep debbuging, it's necessary to execute GTK tasks, otherwise the GUI
		// won't respond. If the thread that call this function is not the main gui thread, then the function processes the 
		// task queue while it is waiting for the event handler. Once the max timeout has expired, it will return false, meaning
		// the operation has not been completed.
		bool WaitEvent(AutoResetEvent evt, bool allowTimeout = true) {
			// With waitInterval at 1 ms, 1500 rounds give a timeout of about 1.5 seconds plus the
			// time spent on GTK events or tasks. This is not maxTimeout. When allowTimeout is
			// false, i still counts down but the loop keeps going until the event fires.
			int i = 1500;
			if(RuntimeSystem.IsMainThread()) {
				/* Let the main thread keep processing the GTK event loop */
				while(!evt.WaitOne(waitInterval) && (!allowTimeout || i > 0)) {
					// At most 128 GTK iterations run per round, so a flood of GTK events cannot
					// hold off the next check of evt.
					for(int k = 0; k < 128 && Gtk.Application.EventsPending(); k++)
						Gtk.Application.RunIteration(false);
					i--;
				}
				/* Don't forget to check the remaining events before quitting */
				for(int k = 0; k < 128 && Gtk.Application.EventsPending(); k++)
					Gtk.Application.RunIteration(false);
			} else {
				/* Process the queued tasks from here, since this is not the main thread */
				while(!evt.WaitOne(waitInterval) && (!allowTimeout || i > 0)) {
					Task task;
					// Only out-of-order tasks run here. In-order tasks stay queued for the
					// debugger thread, so their order relative to each other is kept.
					if(outoforderQueue.TryTake(out task))
						task.Run();
					i--;
				}
			}

			// A result of false means the counter ran out before the event was set. A timed-out
			// call can still return true if the event fires while i is still above zero.
			return i > 0;
		}

		// Dispatch to QUASAR_DEBUGGER_THREAD and wait for completition
		private T DispatchAndWait<T>(Func<T> func, bool allowTimeout = true, bool inOrder = false) {
			TaskWithReturn<T> task;
			T returnValue;
			using(AutoResetEvent evt = new AutoResetEvent(false)) {
				task = new TaskWithReturn<T>(func, evt);
				(inOrder ? inorderQueue : outoforderQueue).Add(task);
				if(!WaitEvent(evt, allowTimeout)) {
					// Timedout
					task.CancelWait();
				}
				if(task.ex != null)
					throw task.ex;
				returnValue = task.returnValue;
			}
			return returnValue;
		}

		// Execute a given action inside of the main GTK thread. If this is called from the main GTK thread, then there's no need to
		// dispatch the given action to the GTK thread, since we already are inside of it. If we are calling this from another thread,
		// then we can Invoke the action using GTK's Invoke. In order to wait for the result, we use an AutoResetEvent that we pass to the 
		// dispatched operation. This event is set when the operation has finished. If we are not inside of the main GTK thread, this function
		// may consume the actions enqueued in the queue of debugger actions (therefore making it work somehow as the main GTK thread until the 
		// action we have dispatched is completed). If the action raises any exceptions, this function will throw them.
		private void DispatchAndWaitForGUI(Action action, bool inOrder = false) {
			// In Remote mode events are not sent to GTK. They go back through the debugger queues
			// and time out like any other dispatched call.
			if(operationalMode == OperationalModes.Remote) {
				DispatchAndWait(action, allowTimeout: true, inOrder: inOrder);
				return;
			}
			// Calling the action directly on the main thread avoids a deadlock: Invoke would queue
			// it behind this very call and the wait would never end.
			if(RuntimeSystem.IsMainThread()) {
				/* Just invoke directly, since we're already on the main thread */
				action();
			} else {
				using(AutoResetEvent evt = new AutoResetEvent(false)) {
					Exception ex = null;
					Gtk.Application.Invoke((a, b) => {
						try {
							action();
						} catch(Exception e) {
							ex = e;
						} finally {
							evt.Set();
						}
					});
					// This wait has no timeout. While the GUI handles the event, this thread runs
					// queued out-of-order tasks, so the GUI can still make calls into the
					// debugger.
					while(!evt.WaitOne(waitInterval)) {
						Task task;
						if(outoforderQueue.TryTake(out task))
							task.Run();
					}
					if(ex != null)
						throw ex;
				}
			}
		}

		public event ProgramCompiledDelegate OnCompilationFinished;
		public event ProgramCompilationStarted OnCompilationStart;
		public event DebuggerDelegate OnDebuggerBreak;
		public event DebuggerDelegate OnDebuggerContinue;
		public event DebuggerDelegate OnDebuggerFinished;
		public event DebuggerDelegate OnResetVariables;
		public event ProfilerDelegate OnProfileStart;
		public event ProfilerDelegate OnProfileEnd;
		public event DebuggerDelegate OnCloseAll;
		public event ParallelDebugEventDelegate OnParallelDebugEvent;
		public event ProgramEditAndContinueDelegate OnProgramEditAndContinue;
		public event GetModuleOutdatedDelegate OnGetModuleOutdated;
		public event DebuggerDelegate OnHandleEventLoop;
		public event DebuggerDelegate OnDebuggerCatastrophy;
		public event CompilationStageChangedDelegate OnCompilationStageChanged;
		public event CompilationProgressChangedDelegate OnCompilationProgressChanged;

		public bool Attached {
			// This getter and the other plain getters below read proxy on the calling thread with
			// no dispatch.
			get {
				return proxy.Attached;
			}
			set {
				Dispatch(() => {
					proxy.Attached = value;
				});
			}
		}
		public bool IsInputBufferEmpty {
			get {
				return proxy.IsInputBufferEmpty;
			}
		}

		public bool IsProfiling {
			get {
				return proxy.IsProfiling;
			}
		}

		public CompilerSettings CompilerSettings {
			get {
				return proxy.CompilerSettings;
			}
		}

		public RuntimeSettings RuntimeSettings {
			get {
				return proxy.RuntimeSettings;
			}
		}

		public DebuggerSettings DebuggerSettings {
			get {
				return proxy.DebuggerSettings;
			}
		}

		public Compiler.Compiler.CustomFileLoaderDelegate CustomFileLoader {
			get {
				return proxy.CustomFileLoader;
			}
			set {
				proxy.CustomFileLoader = value;
			}
		}

		public IRuntimeReductionEngine RuntimeReductionEngine {
			get {
				return proxy.RuntimeReductionEngine;
			}
		}

		public IEvaluationStack EvaluationStack {
			get {
				return proxy.EvaluationStack;
			}
		}

		public IContext[] Contexts {
			get {
				// allowTimeout false means this blocks until the back-end answers, even while a
				// long operation is running.
				var contexts = DispatchAndWait(() => proxy.Contexts, allowTimeout: false);
				if(operationalMode == OperationalModes.Remote)
					return CoreUtils.Map(contexts, ctx => new RemoteContext(ctx, this));
				else
					return contexts;
			}
		}

		/// <summary>
		/// The returned Context doesn not own the stack and global variable objects, but instead references the
		/// corresponding objects of the backend.
		/// </summary>
		public IContext[] GetContextsForModule(string filename) {
			return DispatchAndWait(()=> proxy.GetContextsForModule(filename));
		}

		public void ClearProgramPool() {
			Dispatch(() => {
				proxy.ClearProgramPool();
			});
		}

		public void AddCompilerStateChangedCallback(CompilationStageChangedDelegate compilationStageChanged) {
			proxy.AddCompilerStateChangedCallback(compilationStageChanged);
		}

		public IContext ElevatedContext {
			get {
				return proxy.ElevatedContext;
			}
			set {
				// The comparison reads proxy on the calling thread. The assignment itself runs on
				// the debugger thread, and the value returned is only there to pick the Func
				// overload.
				if(proxy.ElevatedContext != value) {
					DispatchAndWait(() => {
						var v = value;
						proxy.ElevatedContext = v;
						return v;
					});
				}
			}
		}
		public StepStrategies StepStrategy {
			get {
				return proxy.StepStrategy;
			}
			set {
				if(proxy.StepStrategy != value) {
					DispatchAndWait(() => {
						var v = value;
						proxy.StepStrategy = v;
						return v;
					});
				}
			}
		}

		public bool EnableCUDAProfilingTools {
			get {
				return proxy.EnableCUDAProfilingTools;
			}
			set {
				if(proxy.EnableCUDAProfilingTools != value) {
					DispatchAndWait(() => {
						var v = value;
						proxy.EnableCUDAProfilingTools = v;
						return v;
					});
				}
			}
		}

		public void Reset() {
			Dispatch(() => {
				proxy.Reset();
			});
		}

		public void SendCmd(string text, EventHandler<DebuggerEventArgs> callback = null, bool wait=false) {
			// Both paths use the in-order queue, so commands run in the order they were sent; with
			// wait set, the call can still return after about 1.5 s with the command still
			// pending.
			if(!wait) {
				Dispatch(() => {
					proxy.SendCmd(text, callback, false);
				});
			} else {
				DispatchAndWait(() => {
					proxy.SendCmd(text, callback, false);
				}, allowTimeout:true, inOrder:true);
			}
			
		}

		public class RegisterCmdWrapper : MarshalByRefObject {
			private CommandHandlerDelegate handler;

			public RegisterCmdWrapper(CommandHandlerDelegate handler) {
				this.handler = handler;
			}

			public void Invoke(IDebugger debugger, string commandName, string[] args) {
				// The handler is posted to GTK and not awaited, so Invoke returns before the
				// handler has run.
				Gtk.Application.Invoke((a, b) => {
					handler(debugger, commandName, args);
				});
			}
		}

		public void RegisterCmd(string cmdName, CommandHandlerDelegate handler) {
			// Wrapping the handler in a MarshalByRefObject lets the back-end call it across
			// domains and have it run on the GTK thread.
			proxy.RegisterCmd(cmdName, new RegisterCmdWrapper(handler).Invoke);
		}

		public bool Load(String qModule, bool attachDebugger, bool breakIfNoMain, ProfilingModes profilingMode, string profilingKernelName = null) {
			return DispatchAndWait(() => {
				return proxy.Load(qModule, attachDebugger, breakIfNoMain, profilingMode, profilingKernelName);
			});
		}

		public void Step(DirectInterpreter.StepModes stepMode) {
			Dispatch(() => {
				proxy.Step(stepMode);
			});
		}

		public void Stop() {
			DispatchAndWait(() => {
				proxy.Stop();
			});
		}

		public BreakpointSetResults SetBreakpoint(string filename, ref int line_number, bool value) {
			// The line number is copied into a local because the lambda cannot capture a ref
			// parameter; the back-end may move it, for example to a valid line.
			int l = line_number;
			var r = DispatchAndWait(() => proxy.SetBreakpoint(filename, ref l, value));
			line_number = l;
			return r;
		}

		public bool GetBreakpoint(string filename, ref int line_number) {
			int l = line_number;
			var r = DispatchAndWait(() => proxy.GetBreakpoint(filename, ref l));
			line_number = l;
			return r;
		}


		public BreakpointSetResults SetBreakpointByIp(string filename, int ip, bool value) {
			return DispatchAndWait(() => proxy.SetBreakpointByIp(filename, ip, value));
		}

		public bool GetBreakpointByIp(string filename, int ip) {
			return DispatchAndWait(() => proxy.GetBreakpointByIp(filename, ip));
		}

		public List<int> GetBreakpointsByIpRange(string filename, Compiler.Range ipRange) {
			return DispatchAndWait(() => proxy.GetBreakpointsByIpRange(filename, ipRange));
		}

		public bool ClearAllBreakpoints(string filename) {
			return DispatchAndWait(() => proxy.ClearAllBreakpoints(filename));
		}

		public ICompiledProgram this[String module_name] {
			get {
				return proxy[module_name];
			}
		}

		public void MoveCursor(string filename, int line_number) {
			DispatchAndWait(() => {
				proxy.MoveCursor(filename, line_number);
			});
		}

		public ICompiledProgram FindModule(ICompiledProgram root, string qModule, bool throwExceptionIfNotFound) {
			return proxy.FindModule(root, qModule, throwExceptionIfNotFound);
		}

		public void DeleteGlobalVariable(String name) {
			DispatchAndWait(() => {
				proxy.DeleteGlobalVariable(name);
			});
		}

		public void RenameGlobalVariable(String old_name, String new_name) {
			DispatchAndWait(() => {
				proxy.RenameGlobalVariable(old_name, new_name);
			});
		}

		public IContext GetGlobalContext() {
			return proxy.GetGlobalContext();
		}

		public void UpdateProgram(ICompiledProgram newProgram, Dictionary<string, int[]> moduleMapping) {
			DispatchAndWait(() => {
				proxy.UpdateProgram(newProgram, moduleMapping);
			});
		}

		public void SetParallelEmulationParams(Interpreter.ParallelEmulationParams parallelEmulationParams) {
			DispatchAndWait(() => {
				proxy.SetParallelEmulationParams(parallelEmulationParams);
			});
		}

		public string DisassembleModule(string qModule, DisassemblerFormat format, string funcName) {
			string retVal = null;
			// A timeout leaves retVal null.
			DispatchAndWait(() => {
				retVal = proxy.DisassembleModule(qModule, format, funcName);
			});
			return retVal;
		}

		public QValue EvaluateExpression(string expression) {
			return DispatchAndWait(() => {
				var v = proxy.EvaluateExpression(expression);
				if(operationalMode == OperationalModes.Remote)
					v = QRemoteObj.WrapAsRemoteObj(v, this);
				else if(operationalMode == OperationalModes.RemoteProxy && v.type == QValue.Types.QVT_REMOTEOBJ) {
					using(QRemoteObjProxy remoteProxy = new QRemoteObjProxy((QRemoteObj)v.value)) {
						v = remoteProxy.Evaluate();
						v.Retain();
					}
				}
				return v;
			});
		}

		public bool IsEvaluatingExpression {
			get {
				return proxy.IsEvaluatingExpression;
			}
		}

		object IRemoteSessionContext.PerformAction(ActionDelegate action) {
			object result = null;
			DispatchAndWait(() => {
				result = action();
			});
			return result;
		}

		/// <summary>
		/// The delegate runs on a thread-pool thread. The caller waits with no timeout, running
		/// out-of-order tasks so that the callee can call back into the debugger without a
		/// deadlock. Any exception is thrown again on the caller's thread.
		/// </summary>
		private void CallAsync(Action action) {
			Exception exception = null;
			using(AutoResetEvent evt = new AutoResetEvent(false)) {
				AsyncCallback callback = (ar) => {
					try {
						action.EndInvoke(ar);
					} catch(Exception e) {
						exception = e;
					} finally {
						evt.Set();
					}
				};
				// BeginInvoke on a delegate is not supported on .NET Core, so this path relies on
				// the .NET Framework.
				action.BeginInvoke(callback, action.Target);
				while(!evt.WaitOne(waitInterval)) {
					Task task;
					if(outoforderQueue.TryTake(out task))
						task.Run();
				}
			}
			if(exception != null)
				throw exception;
		}

		public class QLambdaDelegateWrapper : MarshalByRefObject {
			QLambdaDelegate del;
			ThreadedDebugger debugger;
			public QLambdaDelegateWrapper(QLambdaDelegate del, ThreadedDebugger debugger) {
				this.del = del;
				this.debugger = debugger;
			}
			public void Call(params QValue[] args) {
				// Each argument is wrapped so that its data is reached through this debugger from
				// the other domain.
				debugger.CallAsync(() => del(CoreUtils.Map(args, arg => QRemoteObj.WrapAsRemoteObj(arg, debugger))));
			}
		}
		public class QFunction1ArgWrapper : MarshalByRefObject {
			function_1arg del;
			ThreadedDebugger debugger;
			public QFunction1ArgWrapper(function_1arg del, ThreadedDebugger debugger) {
				this.del = del;
				this.debugger = debugger;
			}
			public QValue Call(QValue arg) {
				QValue result = default(QValue);
				debugger.CallAsync(() => result = del(QRemoteObj.WrapAsRemoteObj(arg, debugger)));
				return result;
			}
		}
		public class QFunction2ArgWrapper : MarshalByRefObject {
			function_2args del;
			ThreadedDebugger debugger;
			public QFunction2ArgWrapper(function_2args del, ThreadedDebugger debugger) {
				this.del = del;
				this.debugger = debugger;
			}
			public QValue Call(QValue arg1, QValue arg2) {
				QValue result = default(QValue);
				debugger.CallAsync(() => result = del(QRemoteObj.WrapAsRemoteObj(arg1, debugger), QRemoteObj.WrapAsRemoteObj(arg2, debugger)));
				return result;
			}
		}
		public class QFunction3ArgWrapper : MarshalByRefObject {
			function_3args del;
			ThreadedDebugger debugger;
			public QFunction3ArgWrapper(function_3args del, ThreadedDebugger debugger) {
				this.del = del;
				this.debugger = debugger;
			}
			public QValue Call(QValue arg1, QValue arg2, QValue arg3) {
				QValue result = default(QValue);
				debugger.CallAsync(() => result = del(
					QRemoteObj.WrapAsRemoteObj(arg1, debugger), 
					QRemoteObj.WrapAsRemoteObj(arg2, debugger), 
					QRemoteObj.WrapAsRemoteObj(arg3, debugger)));
				return result;
			}
		}
		Delegate IRemoteSessionContext.CreateRemoteCallable(Delegate function, IServer server) {
			// A null result outside Remote mode means no wrapper is created. Delegate types not
			// listed below throw NotSupportedException.
			if(operationalMode != OperationalModes.Remote)
				return null;
			else if(function is QLambdaDelegate)
				return (QLambdaDelegate)(new QLambdaDelegateWrapper((QLambdaDelegate)function, this).Call);
			else if(function is function_1arg)
				return (function_1arg)(new QFunction1ArgWrapper((function_1arg)function, this).Call);
			else if(function is function_2args)
				return (function_2args)(new QFunction2ArgWrapper((function_2args)function, this).Call);
			else if(function is function_3args)
				return (function_3args)(new QFunction3ArgWrapper((function_3args)function, this).Call);
			else
				throw new NotSupportedException();
		}

		public IRemoteSessionContext RemoteSessionContext {
			get { return (IRemoteSessionContext)proxy; }
		}

		public void Dispose() {
			if(thread != null) {
				try {
					// The proxy is disposed on its own thread, ahead of the termination task. The
					// finally block makes sure the thread is told to stop even if disposal throws
					// or times out.
					DispatchAndWait(() => {
						proxy.Dispose();
					}, allowTimeout: true, inOrder: true);
				} finally {
					inorderQueue.Add(new Termination());
					// Waits at most maxTimeout, 5000 ms. thread is cleared even if the loop has
					// not stopped, so a second Dispose does nothing.
					terminationEvent.WaitOne(maxTimeout);
					thread = null;
				}
			}
		}
	}
}
