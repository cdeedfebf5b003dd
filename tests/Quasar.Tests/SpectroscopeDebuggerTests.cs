using System;
using System.Collections.Generic;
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

		[Fact]
		public void BreaksAtBreakpointStepsOverAndReadsVariables()
		{
			CompilerSystem.Initialize();
			RuntimeSystem.Initialize();

			string dir = Path.Combine(Path.GetTempPath(), "spectroscope-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "breaktest.q");
			File.WriteAllText(file, Program);

			var settings = new RuntimeSettings();
			settings.TypeEnvironment = new TypeEnvironment();
			settings.TypeEnvironment.ScalarType = ScalarTypes.Double;

			var breaks = new List<DebuggerEventArgs>();
			var seen = new List<string>();
			var errors = new List<Exception>();
			Debugger debugger = null;

			// Runs on its own thread for each break, while the interpreter waits; returning ends the
			// nested session and the program goes on.
			ParameterizedThreadStart debugProc = state =>
			{
				try
				{
					var session = (DebuggingSession)state;
					Assert.False(session.isToplevel);
					if (breaks.Count == 1)
					{
						seen.Add("a=" + debugger.EvaluateExpression("a").ToDouble());
						debugger.SendCmd("l");   // lists the variables of the frame
						debugger.Step(DirectInterpreter.StepModes.StepOver);
					}
					else
					{
						seen.Add("b=" + debugger.EvaluateExpression("b").ToDouble());
					}
				}
				catch (Exception ex)
				{
					errors.Add(ex);
				}
			};

			try
			{
				using (debugger = new Debugger(debugProc, settings, RuntimeSystem.ComputationPreference.CPU, null))
				{
					debugger.OnDebuggerBreak += (sender, args) => breaks.Add(args);

					Assert.True(debugger.Load(file, true, false, ProfilingModes.None));

					ICompiledProgram program = debugger.FindModule(null, file, true);
					Assert.NotNull(program);
					int line = 3;
					Assert.Equal(BreakpointSetResults.Ok, debugger.SetBreakpoint(program.source_filename, ref line, true));
					Assert.Equal(3, line);
					Assert.True(debugger.GetBreakpoint(program.source_filename, ref line));

					debugger.SendCmd("run");
				}
			}
			finally
			{
				Directory.Delete(dir, true);
			}

			Assert.Empty(errors);
			Assert.Equal(2, breaks.Count);
			Assert.Equal(BreakTypes.Breakpoint, breaks[0].BreakType);
			Assert.Equal(3, (int)breaks[0].LineNumber.end);
			Assert.Equal(BreakTypes.StepOver, breaks[1].BreakType);
			Assert.Equal(4, (int)breaks[1].LineNumber.end);
			Assert.Equal(new[] { "a=1", "b=42" }, seen);
		}

		[Fact]
		public void DebugServerAcceptsALoopbackClient()
		{
			CompilerSystem.Initialize();
			RuntimeSystem.Initialize();

			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			// Without spinLoop the server registers its channel and services and returns.
			RemoteDebuggingServer.Run(ServerIncomingConnectionFilter.Parse("AcceptAll"), port, bindToIp: "127.0.0.1");

			using (var client = new RemoteDebuggingClient("127.0.0.1", port))
			{
				Assert.NotNull(client.server);
				RuntimeSettings settings = client.CreateRuntimeSettings();
				Assert.NotNull(settings);
			}
		}
	}
}
