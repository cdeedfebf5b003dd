using System;
using System.Collections.Generic;
using Process = System.Diagnostics.Process;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Interpreter;
using Quasar.Remoting;
using Quasar.Spectroscope;
using Quasar.TypeSystem;
using Xunit;

namespace Quasar.Tests
{
	[Collection("GTK")]
	public class SpectroscopeDebuggerTests
	{
		const string Program =
			"function [] = main()\n" +  // 1
			"    a = 1\n" +               // 2
			"    b = a + 41\n" +          // 3  <- breakpoint
			"    c = b * 2\n" +           // 4  <- step over lands here
			"    print c\n" +             // 5
			"endfunction\n";

		/// <summary>Starts `mono Spectroscope.exe args` without a display, in a fresh folder and home (so the default configuration applies).</summary>
		static Process StartSpectroscope(string args, string dir)
		{
			var psi = Programs.StartInfo("\"" + Path.Combine(Programs.BinDir, "Spectroscope.exe") + "\" " + args, dir, dir);
			psi.EnvironmentVariables.Remove("DISPLAY");
			return Process.Start(psi);
		}

		[Fact]
		public void ConsoleDebuggerBreaksAtStopStepsListsPrintsAndQuits()
		{
			string dir = Programs.NewDir("spectroscope-test-");
			try
			{
				// a loop the compiler parallelises runs on the CPU when there is no GPU (its kernel is not built with NVCC)
				File.WriteAllText(Path.Combine(dir, "prog.q"), Program.Replace("    c = b * 2\n",
					"    v = zeros(8)\n    for i = 0..7\n        v[i] = i*2\n    endfor\n    stop\n    c = b * 2\n"));
				using (var p = StartSpectroscope("prog.q", dir))
				{
					// at the stop (line 8): print, step over twice (each step runs on with r), list, print, quit
					p.StandardInput.Write("print a + 100\nprint v\nso\nr\nso\nr\nl\nprint c + 1000\nq\ny\n");
					p.StandardInput.Close();
					var err = p.StandardError.ReadToEndAsync();
					var stdout = p.StandardOutput.ReadToEndAsync();
					bool exited = p.WaitForExit(60000);
					if (!exited)
						p.Kill();
					Assert.True(exited, "Spectroscope.exe did not finish within 60 s");
					string output = stdout.Result + err.Result;
					Assert.Contains("prog.q - Line 8: stop", output);
					Assert.Contains("101", output);
					Assert.Contains("[0, 2, 4, 6, 8, 10, 12, 14]", output);
					Assert.Contains("c = 84", output);
					Assert.Contains("1084", output);
					Assert.Contains("Debugging session terminated.", output);
					Assert.DoesNotContain("Error", output);
					Assert.DoesNotContain("Program finished!", output);   // quit ends the program before its print
				}
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void DebugServerProcessAcceptsALoopbackClient()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			string dir = Programs.NewDir("spectroscope-test-");
			using (var p = StartSpectroscope("--server --port:" + port + " --bindto:" + IPAddress.Loopback, dir))
			{
				try
				{
					string line;
					while ((line = p.StandardOutput.ReadLine()) != null && line != "Up and running") ;
					Assert.Equal("Up and running", line);

					string file = Path.Combine(dir, "remote.q");
					File.WriteAllText(file, RemoteProgram);
					var output = new StringWriter();
					var stdOut = Console.Out;
					using (var client = new RemoteDebuggingClient(IPAddress.Loopback.ToString(), port))
					{
						// as the IDE's Local/Remote session: server-side settings, a local environment sent over,
						// its default device CUDA (without one the server compiles the loop for the CPU)
						RuntimeSettings settings = client.CreateRuntimeSettings();
						settings.TypeEnvironment = new TypeEnvironment();
						var breaks = new RemoteBreaks();
						Console.SetOut(output);   // the server's print comes back to the client's writer
						try
						{
							using (var debugger = new ThreadedDebugger(ThreadedDebugger.OperationalModes.RemoteProxy, () =>
							{
								IDebugger server = client.CreateDebugger(breaks.DebugProc, settings, new ComputationDeviceInfo { target = ModuleTargets.CUDA });
								server.OnDebuggerContinue += breaks.Continued;
								server.OnDebuggerFinished += breaks.Finished;
								return server;
							}))
							{
								// as the IDE: its settings, commands queued, the breakpoint set once the program is loaded
								debugger.CompilerSettings.EnableIncrementalCompilation = true;
								debugger.SendCmd("load \"" + file + "\"");
								Assert.True(breaks.finished.WaitOne(60000), "not loaded");
								int breakLine = 7;
								Assert.Equal(BreakpointSetResults.Ok, debugger.SetBreakpoint(file, ref breakLine, true));
								debugger.SendCmd("run");

								Assert.True(breaks.broken.WaitOne(60000), "no break at line 7");
								Assert.Equal(20, debugger.EvaluateExpression("a").ToDouble());
								debugger.Step(DirectInterpreter.StepModes.StepOver);
								Assert.True(breaks.broken.WaitOne(60000), "no break after the step");
								Assert.Equal(41, debugger.EvaluateExpression("b").ToDouble());
								debugger.Step(DirectInterpreter.StepModes.Continue);
								Assert.True(breaks.finished.WaitOne(60000), "main did not finish");
							}
						}
						finally
						{
							Console.SetOut(stdOut);
						}
					}
					Assert.Contains("b = 41", output.ToString());
					Assert.Contains("[0, 2, 4, 6]", output.ToString());
				}
				finally
				{
					p.Kill();
					p.WaitForExit(10000);
					Directory.Delete(dir, true);
				}
			}
		}

		const string RemoteProgram =
			"function y = twice(x : scalar)\n" +   // 1
			"    y = 2 * x\n" +                     // 2
			"endfunction\n" +                       // 3
			"function [] = main()\n" +              // 4
			"    a = twice(5)\n" +                  // 5
			"    a = a + twice(a / 2)\n" +          // 6
			"    b = 2 * a + 1\n" +                 // 7  <- breakpoint
			"    print \"b = \", b\n" +             // 8  <- step over lands here
			"    v = zeros(4)\n    for i = 0..3\n        v[i] = i*2\n    endfor\n    print v\n" +
			"endfunction\n";

		/// <summary>
		/// The client's handlers, called back by the server: as the IDE's DebugProc, a break lasts
		/// until the debugger reports that it goes on (after a step or continue).
		/// </summary>
		sealed class RemoteBreaks : MarshalByRefObject
		{
			public readonly AutoResetEvent broken = new AutoResetEvent(false), finished = new AutoResetEvent(false);
			readonly ManualResetEvent continued = new ManualResetEvent(false);

			public void DebugProc(object session)
			{
				continued.Reset();
				broken.Set();
				continued.WaitOne();
			}

			public void Continued(object sender, DebuggerEventArgs args)
			{
				continued.Set();
			}

			public void Finished(object sender, DebuggerEventArgs args)
			{
				finished.Set();
			}
		}

		/// <summary>
		/// The debugger shows the compiler's message for a program that does not compile (and does
		/// not run it), and names a missing file, from the command line and from `load`.
		/// </summary>
		[Fact]
		public void ConsoleDebuggerShowsCompileErrorsAndMissingFiles()
		{
			string dir = Programs.NewDir("spectroscope-test-");
			try
			{
				File.WriteAllText(Path.Combine(dir, "bad.q"), "for i=1..3\n    print i\nend\nfor j=1..2\n    print j\nendfunction\n");
				foreach (var (args, input, message) in new[] {
					("bad.q", "load nosuch.q\nq\n", "Module 'nosuch.q' not found!"),
					("nosuch.q", "q\n", "Module './nosuch.q' not found!") })
					using (var p = StartSpectroscope(args, dir))
					{
						p.StandardInput.Write(input);
						p.StandardInput.Close();
						var err = p.StandardError.ReadToEndAsync();
						string output = p.StandardOutput.ReadToEnd();
						Assert.True(p.WaitForExit(60000));
						output += err.Result;
						Assert.Contains(message, output);
						Assert.DoesNotContain("Value cannot be null", output);
						Assert.DoesNotContain("given key", output);
						if (args == "bad.q")
							Assert.Contains("bad.q - Line 6: `endfunction` without `function`!", output);
					}
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void BreaksAtBreakpointStepsOverAndReadsVariables()
		{
			CompilerSystem.Initialize();
			RuntimeSystem.Initialize();

			string dir = Programs.NewDir("spectroscope-test-");
			string file = Path.Combine(dir, "breaktest.q");
			File.WriteAllText(file, Program);

			var settings = new RuntimeSettings();
			settings.TypeEnvironment = new TypeEnvironment();
			settings.TypeEnvironment.ScalarType = ScalarTypes.Double;

			var breaks = new List<DebuggerEventArgs>();
			var seen = new List<string>();
			var errors = new List<Exception>();
			var output = new StringWriter();
			Debugger debugger = null;

			// Runs on its own thread for each break, while the interpreter waits; returning ends the
			// nested session and the program goes on. Typed commands go through SendCmd as the
			// console's input loop sends them.
			ParameterizedThreadStart debugProc = state =>
			{
				try
				{
					var session = (DebuggingSession)state;
					Assert.False(session.isToplevel);
					if (breaks.Count == 1)
					{
						seen.Add("a=" + debugger.EvaluateExpression("a").ToDouble());
						debugger.SendCmd("print a + 100");
						debugger.SendCmd("l");   // lists the variables of the frame
						debugger.SendCmd("so");
						// run continues the program (no top-level session exists, as when Main runs a file)
						Assert.Throws<DebuggerContinueException>(() => debugger.SendCmd("r"));
					}
					else
					{
						seen.Add("b=" + debugger.EvaluateExpression("b").ToDouble());
						session.endSessionEvent = true;   // what q and y do
					}
				}
				catch (Exception ex)
				{
					errors.Add(ex);
				}
			};

			var stdOut = RuntimeSystem.GetThreadPoolObj<TextWriter>(6);
			try
			{
				using (debugger = new Debugger(debugProc, settings, RuntimeSystem.ComputationPreference.CPU, null))
				{
					RuntimeSystem.SetThreadPoolObj<TextWriter>(6, output);
					debugger.OnDebuggerBreak += (sender, args) => breaks.Add(args);

					Assert.True(debugger.Load(file, true, false, ProfilingModes.None));

					ICompiledProgram program = debugger.FindModule(null, file, true);
					Assert.NotNull(program);
					int line = 3;
					Assert.Equal(BreakpointSetResults.Ok, debugger.SetBreakpoint(program.source_filename, ref line, true));
					Assert.Equal(3, line);
					Assert.True(debugger.GetBreakpoint(program.source_filename, ref line));

					Assert.Throws<DebuggerEndSessionException>(() => debugger.SendCmd("run"));
				}
			}
			finally
			{
				RuntimeSystem.SetThreadPoolObj(6, stdOut);
				Directory.Delete(dir, true);
			}

			Assert.Empty(errors);
			Assert.Equal(2, breaks.Count);
			Assert.Equal(BreakTypes.Breakpoint, breaks[0].BreakType);
			Assert.Equal(3, (int)breaks[0].LineNumber.end);
			Assert.Equal(BreakTypes.StepOver, breaks[1].BreakType);
			Assert.Equal(4, (int)breaks[1].LineNumber.end);
			Assert.Equal(new[] { "a=1", "b=42" }, seen);
			string printed = output.ToString();
			Assert.Contains("101", printed);
			Assert.Contains("a = 1", printed);
			Assert.DoesNotContain("84", printed);   // the session ended before print c
		}

		/// <summary>
		/// An exception in the nested input loop of a break reaches the command that ran the program,
		/// and the break's session is gone: the next run runs the program again.
		/// </summary>
		[Fact]
		public void ExceptionInBreakEndsTheBreakSession()
		{
			CompilerSystem.Initialize();
			RuntimeSystem.Initialize();

			string dir = Programs.NewDir("spectroscope-test-");
			string file = Path.Combine(dir, "breaktest.q");
			File.WriteAllText(file, Program);

			var settings = new RuntimeSettings();
			settings.TypeEnvironment = new TypeEnvironment();
			settings.TypeEnvironment.ScalarType = ScalarTypes.Double;

			int breaks = 0;
			var output = new StringWriter();
			Debugger debugger = null;
			// the first break's input loop fails; the second one returns, so the program goes on
			ParameterizedThreadStart debugProc = state =>
			{
				if (++breaks == 1)
					throw new InvalidOperationException("input failed");
			};

			var stdOut = RuntimeSystem.GetThreadPoolObj<TextWriter>(6);
			try
			{
				using (debugger = new Debugger(debugProc, settings, RuntimeSystem.ComputationPreference.CPU, null))
				{
					RuntimeSystem.SetThreadPoolObj<TextWriter>(6, output);
					Assert.True(debugger.Load(file, true, false, ProfilingModes.None));
					int line = 3;
					Assert.Equal(BreakpointSetResults.Ok, debugger.SetBreakpoint(debugger.FindModule(null, file, true).source_filename, ref line, true));

					Assert.Throws<InvalidOperationException>(() => debugger.SendCmd("run"));
					debugger.SendCmd("run");
				}
			}
			finally
			{
				RuntimeSystem.SetThreadPoolObj(6, stdOut);
				Directory.Delete(dir, true);
			}

			Assert.Equal(2, breaks);
			Assert.Contains("84", output.ToString());
		}
	}
}
