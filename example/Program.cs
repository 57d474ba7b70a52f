/*
 * Parses command-line arguments into a StressClient, starts it, then disposes it, passing Report
 * as the callback that prints execution and error rates.
 */
namespace Obbetec.Data.GarveDex.Example
{
	using System;
	using System.Runtime.InteropServices;

	/* Example.exe SERVER PORT COMMAND [THREADS] [SECONDS]: stress-tests a server, printing each report. */
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("usage: Example.exe SERVER PORT COMMAND [THREADS] [SECONDS]");
				return 2;
			}
			// THREADS defaults to 4 and SECONDS to 5 when omitted; int.Parse throws on non-numeric
			// input.
			int threads = args.Length > 3 ? int.Parse(args[3]) : 4;
			int seconds = args.Length > 4 ? int.Parse(args[4]) : 5;
			using (StressClient client = new StressClient())
			{
				client.SetAttributes(threads, args[0], int.Parse(args[1]), 0, args[2], 1, 0, seconds, Report, null);
				client.Start();
			}
			return 0;
		}

		static void Report(int exec_sec, int error_sec, GCHandle userData)
		{
			Console.WriteLine("{0} executions/s, {1} errors/s", exec_sec, error_sec);
		}
	}
}
