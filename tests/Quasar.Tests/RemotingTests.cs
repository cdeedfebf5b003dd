using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Quasar.Remoting;
using Xunit;

namespace Quasar.Tests
{
	public class RemotingTests
	{
		[Fact]
		public void SubnetRulesOfTheServerFilter()
		{
			var mask = IPAddress.Parse("255.255.255.0");
			Assert.Equal(IPAddress.Parse("192.0.2.255"), IPAddress.Parse("192.0.2.17").GetBroadcastAddress(mask));
			Assert.True(IPAddress.Parse("192.0.2.17").IsInSameSubnet(IPAddress.Parse("192.0.2.200"), mask));
			Assert.False(IPAddress.Parse("192.0.3.17").IsInSameSubnet(IPAddress.Parse("192.0.2.200"), mask));
			Assert.False(IPAddress.IPv6Loopback.IsInSameSubnet(IPAddress.Parse("192.0.2.200"), mask));
		}

		const string SquareSum =
			"function y = sq_sum(n : int)\n" +
			"    y = 0\n" +
			"    for i=1..n\n" +
			"        y = y + i*i\n" +
			"    endfor\n" +
			"endfunction\n";

		/// <summary>
		/// `Quasar.exe --server --port=N` (the default filter serves this machine only, as localhost:N)
		/// runs the main of two --remote clients at once (each compiles a parallel loop there), one whose
		/// assert fails and one importing a module whose output comes back (twice), then serves a client that
		/// calls remote_connect/remote_func and local_threads/async_func; without the attribute,
		/// remote_connect names the parameter the attribute reads.
		/// </summary>
		[Fact]
		public void LocalServerRunsRemoteMainThenServesASecondClient()
		{
			int port = new Random().Next(20000, 60000);
			string dir = Programs.NewDir("remoting-test-");
			string home = Programs.NewDir("remoting-home-");
			File.WriteAllText(Path.Combine(dir, "mycube.q"), "function y = my_cube(x : scalar)\n    y = x*x*x\nendfunction\n" +
				"function s = sum_cubes(n : int)\n    s = 0\n    for i=1..n\n        s = s + my_cube(i)\n    endfor\nendfunction\n");
			File.WriteAllText(Path.Combine(dir, "cubes.q"), "{!remoting_support enable=true}\nimport \"mycube.q\"\n" +
				"function [] = main()\n    s = 0\n    for i=1..10\n        s += my_cube(i)\n    endfor\n    print [1, 2, 3]\n    print \"sum of cubes 1..10 = \", sum_cubes(10), \" = \", s\nendfunction\n");
			File.WriteAllText(Path.Combine(dir, "pools.q"), "{!remoting_support enable=true}\n" + SquareSum +
				"function [] = main()\n    host = remote_connect(\"localhost:" + port + "\")\n    f = remote_func(host, sq_sum)\n" +
				"    print \"remote: \", f(10)\n    pool = local_threads(2)\n    g = async_func(sq_sum, 1)\n" +
				"    print \"threads: \", numel(pool), \", thread 1: \", g(4).wait()\nendfunction\n");
			foreach (int i in new[] { 1, 2, 3 })
				File.WriteAllText(Path.Combine(dir, "q" + i + ".q"), "{!remoting_support enable=true}\n" + SquareSum +
					"function [] = main()\n    assert(sq_sum(10) == " + (i < 3 ? 385 : 386) + ")\nendfunction\n");
			File.WriteAllText(Path.Combine(dir, "noattr.q"), SquareSum + "host = remote_connect(\"localhost:" + port + "\")\n");
			using (var server = Programs.Start("\"" + Path.Combine(Programs.BinDir, "Quasar.exe") + "\" --server --port=" + port, dir, home))
			{
				try
				{
					Assert.Equal("Starting local server (no remote connections allowed)...", server.StandardOutput.ReadLine());

					var runs = new[] { 1, 2 }.Select(i => Task.Run(() => Programs.Quasar("--remote=localhost:" + port + " q" + i + ".q", dir))).ToArray();
					Assert.All(runs, run => Assert.Matches(@"Passing module data: [0-9.]+ s\nProgram execution", run.Result));
					// the error of a remote main comes back (the client waited for ever on an answer it could not read)
					Assert.Contains("Assertion failed.", Programs.Quasar("--remote=localhost:" + port + " q3.q", dir));
					// an imported module, its function called in main's loop; the second run takes both modules from their cached binaries; a printed vector comes back (it hung the client)
					foreach (int run in new[] { 1, 2 })
						Assert.Contains("[1, 2, 3]\nsum of cubes 1..10 = 3025 = 3025", Programs.Quasar("--remote=localhost:" + port + " cubes.q", dir, home));
					string output = Programs.Quasar("pools.q", dir);
					Assert.Contains("remote: 385", output);
					Assert.Contains("threads: 2, thread 1: 30", output);
					Assert.Contains("requires {!remoting_support enable=true}", Programs.Quasar("noattr.q", dir));
					Assert.False(server.HasExited);
				}
				finally
				{
					if (!server.HasExited)
						server.Kill();
					server.WaitForExit(10000);
					Directory.Delete(dir, true);
					Directory.Delete(home, true);
				}
			}
		}
	}
}
