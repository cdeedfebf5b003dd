/*
 * Runs an external program and collects its standard output lines. SearchDirectories uses this to
 * run the linker in verbose mode once, pulls its SEARCH_DIR entries out of the printed script, and
 * caches them in a static list for later calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Quasar
{
    public static class Linker
    {
		private static List<string> SEARCH_DIR = null;

		/// <summary>
		/// Lines arrive through the OutputDataReceived handler; a null Data marks the end of the
		/// stream and is skipped.
		/// </summary>
		public static List<string> CallProcess(string name, string args)
		{
			List<string> Details = new List<string>();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = name;
            startInfo.Arguments = args;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardInput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = true;
                process.OutputDataReceived += (sender, e) => 
                {
                    if (e.Data != null)
                    {
                        Details.Add(e.Data);
                    }
                };

                if (!process.Start())
                {
                    throw new ApplicationException(String.Format("Error executing command {0} {1}", name, args));
                }

                process.BeginOutputReadLine();

                // Waits up to 2500 ms for the process to exit; a slower process makes this throw
                // ApplicationException.
                if (!process.WaitForExit(2500))
                {
                    throw new ApplicationException(String.Format("Error reading output for {0} {1}", name, args));
                }

                // Waits for queued output lines to be delivered.
                process.WaitForExit();

                process.CancelOutputRead();
            }

			return Details;
		}

		private static List<string> LinkerDetails()
		{
			return CallProcess("ld", "--verbose");
		}

		public static List<string> SearchDirectories
		{
			get
			{
				// An exception from the linker call leaves the cache null, so the next access
				// tries again.
				if (SEARCH_DIR == null)
				{
					
					List<string> details = LinkerDetails();

					List<string> dirs = new List<string>();
					// Captures the path after "=": the text SEARCH_DIR("=/usr/lib") adds
					// "/usr/lib".
					var r = new Regex(@"SEARCH_DIR\(""=(.+?)""\)");
					
					foreach (var line in details)
					{
						foreach (Match match in r.Matches(line))
							dirs.Add(match.Groups[1].ToString());
					}

					SEARCH_DIR = dirs;
				}

				return SEARCH_DIR;
			}
		}

    }
}
