/*
 * Command-line entry point for the Quasar Spectroscope debugger. Main parses options, initializes
 * the compiler and runtime systems, and then either runs a remote debugging server or builds a
 * Debugger, loads and runs an optional program, and starts the GTK main loop. The Debugger calls
 * DebugProc, which reads console commands with a line editor. Outside a terminal server session,
 * each command is sent to the GUI thread, and the console thread blocks until that command
 * finishes. The static debugger field is shared between Main and DebugProc, so Main must assign it
 * before any session starts.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Collections.Generic;
using Gtk;

using Quasar.Compiler;
using Quasar.Remoting;
using Quasar.Interpreter;
using Quasar.Profiler;
using Quasar.TypeSystem;

namespace Quasar.Spectroscope
{
	static class Program
	{
      /// <summary>
      /// Set by Main inside its using block and read by DebugProc, so it is only valid while that
      /// block is running.
      /// </summary>
      private static Debugger debugger;
      private static ConsoleColor inputTextColor = ConsoleColor.Yellow;

      /// <summary>
      /// One line editor is shared by every debugging session, so its history persists across
      /// sessions.
      /// </summary>
      static Mono.Terminal.LineEditor le = new Mono.Terminal.LineEditor("Quasar.Spectroscope");


      /// <summary>
      /// Console read loop for one debugging session. It exits on quit, on a confirmed end of
      /// session, or when a command throws a continue or end-session exception, and that sets
      /// exited.
      /// </summary>
      static void DebugProc(object val)
      {
         DebuggingSession session = (DebuggingSession)val;
         le.TabAtStartCompletes = false;
         Console.TreatControlCAsInput = false;

         var autoResetEvent = new AutoResetEvent(false);
         bool exited = false;
         while (!exited)
         {
            Console.ForegroundColor = inputTextColor;
            // A blank prompt signals that the debugger is still buffering a multi-line input, and
            // ":: " starts a fresh command.
            string prompt = debugger.IsInputBufferEmpty ? ":: " : "   ";
            string text;
            text = le.Edit(prompt, String.Empty);

            Console.ForegroundColor = ConsoleColor.White;

            // A null result from Edit, meaning end of console input, is handled like "quit".
            if (text == null || text == "quit" || text == "q")
            {
               if (session.isToplevel)
               {
                  // In a server-hosted session no GTK loop is running, so there is nothing to
                  // quit.
                  if (!RuntimeSystem.IsTerminalServerSession())
                     Application.Quit();

                  break;
               }
               else
               {
                  Console.WriteLine("Would you like to stop the debugging session? (Y/N)");
                  while ((text = le.Edit(prompt, String.Empty) ?? "y") != "y" && text != "n") ;
                  Console.WriteLine();

                  if (text == "y")
                  {
                     Console.ForegroundColor = ConsoleColor.Yellow;
                     Console.WriteLine("Debugging session terminated.");
                     session.endSessionEvent = true;
                     break;
                  }
                  continue;
               }
            }

            text = text.Trim();
            if (text.Length == 0) continue;

            // Runs one command and reports its errors. It also sets exited from whichever thread
            // runs it; with Invoke that is the GUI thread, and the console thread reads exited
            // only after WaitOne returns.
            EventHandler cmd = (a, c) =>
            {
               try
               {
                  debugger.SendCmd(text,wait: false);
               }
               catch (CompilerException cex)
               {
                  Console.ForegroundColor = ConsoleColor.Red;
                  Console.WriteLine("Compilation error:");
                  Console.WriteLine(cex.Message);
                  Console.WriteLine(cex.line_text);
                  Console.ForegroundColor = ConsoleColor.Gray;
               }
               catch (DebuggerEndSessionException)
               {
                  // For a top-level session, an end-session exception is ignored and the loop
                  // keeps reading.
                  if (!session.isToplevel)
                  {
                     Console.ForegroundColor = ConsoleColor.Yellow;
                     session.endSessionEvent = true;
                     exited = true;
                  }
               }
               catch (DebuggerContinueException)
               {
                  exited = true;
               }
               catch (DirectInterpreter.RuntimeError rex)
               {
                  Console.ForegroundColor = ConsoleColor.Red;
                  Console.WriteLine(String.Format("Runtime error: {0}", rex.Message));

                  if (rex.Program != null)
                  {
                     Console.WriteLine("{0}.q - line {1}: {2}", rex.Program.module_name, rex.LineNumber, rex.Program.GetCodeLine(rex.LineNumber));
                  }

                  Console.ForegroundColor = ConsoleColor.Gray;
               }
               catch (Exception ex)
               {
                  Console.ForegroundColor = ConsoleColor.Red;
                  Console.WriteLine(String.Format("Error: {0}", ex.Message));
                  Console.ForegroundColor = ConsoleColor.Gray;
               }
               finally
               {
                  // Signalled in finally so the WaitOne below is released even when the command
                  // throws; otherwise the console thread would hang.
                  autoResetEvent.Set();
               }
            };

            if (RuntimeSystem.IsTerminalServerSession())
            {
               // the GUI event loop is not active if this is a debugging session being hosted on a server
               cmd(null, EventArgs.Empty);
            }
            else
            {
               // invoke debugger command on the GUI thread
               Application.Invoke(cmd);
               // Blocks until that command has finished, so commands run one at a time and in
               // order, and exited is up to date before the loop condition is checked.
               autoResetEvent.WaitOne();
            }
         }
      }

      /// <summary>
      /// Holds every leftover non-option argument, including the program file, and is copied to
      /// RuntimeSystem.program_arguments.
      /// </summary>
      static List<string> program_arguments = new List<string>();


      /// <summary>
      /// The process exits from Error on a bad command line, returns after printing help, and
      /// returns after the server stops in server mode. Otherwise it hosts the interactive debugger
      /// until the GTK loop ends.
      /// </summary>
      static void Main(string[] args)
      {
         // A fixed culture makes number formatting and parsing use '.' as the decimal separator on
         // every system locale.
         Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

         string file = null;
         // GPU is the default, and it is changed to CPU further down when no CUDA device is found.
         var cpref = RuntimeSystem.ComputationPreference.GPU;
         bool use_doubleprecision = false;
         bool run_server = false;
         bool run_local = false;
         bool print_help = false;
         int? port = null;
         string bindToIP = null;

         var optionSet = new Mono.Options.OptionSet()
            {
                 { "debug", "enable debugging", v => { }},
                 { "cpu", "default to the CPU computation engine", v => {cpref = RuntimeSystem.ComputationPreference.CPU; }},
                 { "gpu:", "default to the GPU computation engine (optionally specifying an ordinal)", 
                    v => {
                             if (v != null)
                             { 
                                 cpref = RuntimeSystem.ComputationPreference.GPU;
                                 if(v != "gpu"){ 
                                    // A numeric value such as "--gpu:1" selects the device with
                                    // that ordinal; int.Parse throws on text that is not a number.
                                    RuntimeSystem.default_computation_device_ordinal = int.Parse(v); 
                                 }
                             }
                         }},
                 { "double", "use double precision floating point numbers (instead of single precision)", v => use_doubleprecision = v != null },
                 { "nogl", "disables OpenGL for visualization (uses GTK/Cairo instead)", v => ConfigurationSystem.Runtime["USE_OPENGL"] = v == null },
                 { "server:", "starts a Quasar Spectroscope daemon process (for remote debugging)",  v =>{run_server = true; run_local = (v =="local"); } },
                 { "port=", "sets the port used by the Quasar Spectroscope daemon process", v => port = int.Parse(v) },
                 { "bindto:", "binds to the specific IP address", v => bindToIP = v },
                 { "h|help", "show this message and exit", v => print_help = v != null },
            };

         try
         {
            // The first argument that is not an option becomes the program file.
            var rest = optionSet.Parse(args);
            if (rest.Count != 0)
               file = rest.First();

            program_arguments.AddRange(rest);
            RuntimeSystem.program_arguments = program_arguments.ToArray();
         }
         catch (Mono.Options.OptionException e)
         {
            // Error ends the process through Environment.Exit, so Main never continues with
            // partially parsed options.
            Error("could not parse command line", e.Message, ExitCode.WrongUsage, true);
         }

         if (print_help)
         {
            PrintHelp(optionSet);
            return;
         }

         // Both systems are initialized before the server branch, because both modes depend on
         // them; help returns earlier and skips this step.
         CompilerSystem.Initialize();
         RuntimeSystem.Initialize();

         if (run_server)
         {
            RunServer(run_local, port, bindToIP);
            return;
         }

         bool tsmd = RuntimeSystem.IsTerminalServerSession();
         Console.ForegroundColor = ConsoleColor.Yellow;
         // 8 * IntPtr.Size gives the process bitness, for example 8 * 8 = 64 in a 64-bit process.
         Console.WriteLine("{0} {1} - build date {2} - {3}-bit", System.Windows.Forms.Application.ProductName, System.Windows.Forms.Application.ProductVersion, RuntimeSystem.GetBuildDate(), 8 * IntPtr.Size);
         Console.WriteLine(Utils.AssemblyCopyright);
         Console.WriteLine("OS: " + Environment.OSVersion.ToString());
         Console.WriteLine();

         // as Quasar.exe: without a CUDA device the compiler targets the CPU (GPU kernels need NVCC)
         if (cpref == RuntimeSystem.ComputationPreference.GPU && Quasar.Computations.CUDA.CuMgr.NumDevices == 0)
         {
            Console.WriteLine("Warning: requested GPU compilation, but no devices available. Falling back to CPU.");
            cpref = RuntimeSystem.ComputationPreference.CPU;
         }

         // The scalar type set here decides whether programs compute in single or double
         // precision.
         Quasar.Computations.Runtime.RuntimeSettings runtimeSettings = new Quasar.Computations.Runtime.RuntimeSettings();
         runtimeSettings.TypeEnvironment = new TypeEnvironment();
         runtimeSettings.TypeEnvironment.ScalarType = use_doubleprecision ? ScalarTypes.Double : ScalarTypes.Single;

         try
         {
            // Assigning the static field is what makes the debugger reachable from DebugProc; it
            // is disposed when the block ends.
            using (debugger = new Debugger(DebugProc, runtimeSettings, cpref, null))
            {
               if (file != null)
               {
                  // Removes a single pair of surrounding quotes, for example "\"demo.q\"" (length
                  // 8) becomes Substring(1, 6) = "demo.q".
                  if (file.StartsWith("\"") && file.EndsWith("\""))
                     file = file.Substring(1, file.Length - 2);
                  // A bare file name such as "demo.q" becomes "./demo.q"; paths that already
                  // contain a directory stay unchanged.
                  if (Path.GetFileName(file) == file)
                     file = "./" + file;

                  debugger.Load(file);
               }

               // Only a loaded program is run; with no file, the debugger starts with just the
               // command prompt.
               if (file != null)
                  debugger.SendCmd("run");

               debugger.Start(!tsmd);

               // The GTK loop blocks here until Application.Quit is called, which DebugProc does
               // when the top-level session quits.
               if (!tsmd)
                  Application.Run();
            }
         }
         catch (Exception e)
         {
            // Errors from loading or running are printed as a message only, and execution then
            // continues to the finally block.
            Console.WriteLine(e.Message);
         }
         finally
         {
            // Runs on every path out of the try, including after an exception.
            RuntimeSystem.TerminationChecks();
         }


        }
        /// <summary>
        /// Writes the message to standard error, prefixed with the executable name, and then exits
        /// the process with the given code, so it never returns.
        /// </summary>
        static void Error(string message, string cause = null, ExitCode code = ExitCode.InternalCompilerError, bool showHelpMsg = false)
        {
            var stream = Console.Error;
            stream.Write(String.Format("{0}: ", AppDomain.CurrentDomain.FriendlyName));
            stream.WriteLine(message);

            if (cause != null)
                stream.WriteLine(cause);

            if (showHelpMsg)
                stream.WriteLine(String.Format("Try `{0} --help' for more information.", AppDomain.CurrentDomain.FriendlyName));

            Environment.Exit((int)code);
        }

        /// <summary>
        /// Prints the banner, usage line and option descriptions to standard output; Main returns
        /// right after calling it.
        /// </summary>
        static void PrintHelp(Mono.Options.OptionSet p)
        {
           Console.ForegroundColor = ConsoleColor.Red;
           Console.WriteLine("Quasar Spectroscope - Real-time Debugger v{0}", typeof(RuntimeSystem).Assembly.GetName().Version.ToString());
           Console.ForegroundColor = ConsoleColor.Yellow;
           Console.WriteLine("(C) 2011-{0} Northwind Labs", DateTime.Now.Year);
           Console.WriteLine();
           Console.ForegroundColor = ConsoleColor.White;

           Console.WriteLine();
           Console.WriteLine("Usage: {0} [PROGRAM.Q] [OPTIONS]", AppDomain.CurrentDomain.FriendlyName);
           Console.WriteLine();

           Console.WriteLine("Options:");
           p.WriteOptionDescriptions(Console.Out);
        }

        /// <summary>
        /// Runs a <see cref="RemoteDebuggingServer"/> instance.
        /// </summary>
        /// <param name="localConnectionsOnly">If set to <c>true</c> only connections originating from the local machine are permitted; if <c>false</c>, allows connections from remote machines too.</param>
        static void RunServer(bool localConnectionsOnly, int? port = null, string bindToIp = null)
        {
           // When no --port is given, the port comes from the SERVER_DEBUGGING_PORT compiler
           // configuration value.
           port = port ?? (int)ConfigurationSystem.Compiler["SERVER_DEBUGGING_PORT"];

           RuntimeSystem.UseRuntimeContextPerThread = false;

           ServerIncomingConnectionFilter connectionFilter = ServerIncomingConnectionFilter.Parse((string)ConfigurationSystem.Compiler["SERVER_DEBUGGING_CONNECTIONFILTER"]);
           // The "--server:local" form overrides any filter mode taken from configuration.
           if (localConnectionsOnly) connectionFilter.filterMode = ServerIncomingConnectionFilterModes.AcceptLocalOnly;

           if (connectionFilter.filterMode == ServerIncomingConnectionFilterModes.AcceptLocalOnly)
              Console.WriteLine("Starting local debugging server (no remote connections allowed)...");
           else
              Console.WriteLine("Starting debugging server on port {0}...", port.Value);

           // Runs the server with the given filter, port and optional bind address; RunServer
           // returns once this call returns.
           RemoteDebuggingServer.Run(connectionFilter, port.Value, bindToIp: bindToIp, spinLoop: true);
        }

    }
}
