/*
 * Runs one engine command from the command line and prints its result. An optional leading --proxy
 * option fills the ProxyConfiguration. The cleanup command runs on its own. Every other command
 * creates a JalvatroEngineManager and goes through Run against its engine. The exit code is 0 on
 * success, 1 when a command throws and 2 on a usage error. The manager is shut down on every path
 * once it exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using cdscommon;

namespace Jalvatro.Example
{
	/// <summary>
	/// Does the caller's part: starts the engine back end, runs one command, prints its result and
	/// shuts the back end down. The log goes to standard error.
	/// </summary>
	internal static class Program
	{
		private const string Usage = "usage: Example.exe [--proxy auto|HOST:PORT] "
			+ "version | check FILE... | spam FILE | legit FILE | rating | license | trial | activate URL CODE | cleanup | update";

		private static int Main(string[] args)
		{
			// The true argument sends trace output to standard error, so log lines stay apart from
			// the results printed on standard output.
			Trace.Listeners.Add(new ConsoleTraceListener(true));

			ProxyConfiguration proxy = new ProxyConfiguration();
			int first = 0;
			// The option counts only as the first argument and only with a value after it. A lone
			// "--proxy" becomes the command itself and ends in the usage text from Run.
			if (args.Length >= 2 && args[0] == "--proxy")
			{
				if (args[1] == "auto")
				{
					proxy.Type = ProxyConfiguration.ProxyType.Auto;
				}
				else
				{
					// The value must be HOST:PORT with a numeric port; for example,
					// "proxy.local:8080" gives Server "proxy.local" and Port 8080.
					string[] hostAndPort = args[1].Split(':');
					proxy.Type = ProxyConfiguration.ProxyType.Manual;
					proxy.Server = hostAndPort[0];
					proxy.Port = int.Parse(hostAndPort[1]);
				}
				first = 2;
			}
			if (args.Length <= first)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}

			string command = args[first];
			// Operands are the arguments after the command; for example, "--proxy auto check a.eml
			// b.eml" gives first 2, command "check" and operands {a.eml, b.eml}.
			string[] operands = new string[args.Length - first - 1];
			Array.Copy(args, first + 1, operands, 0, operands.Length);

			// Cleanup returns before a manager exists, so neither the engine nor the updater is
			// started for it.
			if (command == "cleanup")
			{
				JalvatroEngineManager.PerformCleanup();
				Console.WriteLine("cleaned up");
				return 0;
			}

			JalvatroEngineManager manager = new JalvatroEngineManager(proxy);
			try
			{
				return Run(manager, command, operands);
			}
			catch (Exception ex)
			{
				// A missing operand, such as "spam" with no file, also lands here as an exception,
				// giving exit code 1.
				Console.WriteLine("{0} failed: {1}", command, ex.Message);
				return 1;
			}
			finally
			{
				// This also runs when Run returns the usage code 2. It stops the updater and the
				// engine.
				manager.Shutdown();
			}
		}

		private static int Run(JalvatroEngineManager manager, string command, string[] operands)
		{
			// The engine is captured once, so "update" can later see whether the manager has
			// replaced it.
			IJalvatroEngine engine = manager.Engine;
			switch (command)
			{
				case "version":
					Console.WriteLine("{0} {1}", engine.DllPath, engine.DllVersion);
					return 0;
				case "check":
					foreach (string file in operands)
					{
						string analysis;
						MessageDisposition disposition = engine.CheckMessage(File.ReadAllText(file), false, out analysis);
						Console.WriteLine("{0}: {1} ({2})", file, disposition, analysis);
					}
					return 0;
				case "spam":
				case "legit":
					engine.AssertMessage(File.ReadAllText(operands[0]),
						command == "spam" ? MessageDisposition.Definite_Spam : MessageDisposition.Definite_NotSpam);
					Console.WriteLine("asserted {0} as {1}", operands[0], command);
					return 0;
				case "rating":
					int rating;
					bool rated = engine.QueryUserRating(out rating);
					Console.WriteLine("rating: {0}", rated ? rating.ToString() : "not available");
					return 0;
				case "license":
					LicenseStatus status;
					int trialDaysLeft;
					int messageId;
					// The line prints both whether the query succeeded and the status the manager
					// kept afterwards.
					bool known = engine.QueryLicenseState(out status, out trialDaysLeft, out messageId);
					Console.WriteLine("queried: {0}, status: {1}, trial days left: {2}, message: {3}, last status: {4}",
						known, status, trialDaysLeft, messageId, manager.LastLicenseStatus);
					return 0;
				case "trial":
					Console.WriteLine("trial licence: {0}", engine.AcquireTrialLicense());
					return 0;
				case "activate":
					Console.WriteLine("activation: {0}", engine.ActivateLicense(operands[0], Environment.MachineName, operands[1]));
					return 0;
				case "update":
					// The manager has asked for an update at its start; an installed one creates the engine anew.
					DateTime deadline = DateTime.UtcNow.AddSeconds(30);
					// This is a reference comparison that polls every 100 ms. It ends at the first
					// replacement or after 30 seconds, roughly 300 checks.
					while (manager.Engine == engine && DateTime.UtcNow < deadline)
					{
						Thread.Sleep(100);
					}
					Console.WriteLine(manager.Engine == engine ? "no update" : "engine updated and created anew");
					return 0;
				default:
					Console.Error.WriteLine(Usage);
					return 2;
			}
		}
	}
}
