/*
 * Starts an external garvedex-server on a free loopback port for each test and waits until it
 * accepts TCP connections. Each test then runs StressClient against that server and checks the
 * per-interval reports its callback collects. Dispose kills the server and waits for it to exit.
 */
namespace Obbetec.Data.GarveDex.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.InteropServices;
	using System.Threading;
	using Xunit;

	public class StressClientTests : IDisposable
	{
		/// <summary>
		/// Field initialisers run before the constructor body, so the port is set before the server
		/// starts.
		/// </summary>
		readonly int port = FreePort();
		readonly Process server;

		public StressClientTests()
		{
			server = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "garvedex-server"), port.ToString()) { UseShellExecute = false });
			// Failed connects are retried while tries is 0 to 99, sleeping 50 ms each time (about
			// 5 s in all). On the next failure the filter is false and the SocketException fails
			// the test.
			for (int tries = 0; ; tries++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", port))
					{
						break;
					}
				}
				catch (SocketException) when (tries < 100)
				{
					Thread.Sleep(50);
				}
			}
		}

		public void Dispose()
		{
			server.Kill();
			server.WaitForExit();
			server.Dispose();
		}

		static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int free = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return free;
		}

		/* Runs a stress test on two threads for at most 10 seconds; returns the reports, each {executions/s, errors/s}. */
		static List<int[]> Run(int port, int isProcedure, string command, int callbackFreq, int totalQueries, object cookie, Action<StressClient, GCHandle> onReport)
		{
			List<int[]> reports = new List<int[]>();
			using (StressClient client = new StressClient())
			{
				// The 2 and 10 are the thread count and the time limit in seconds. The cookie
				// comes back as the Target of the callback's GCHandle.
				client.SetAttributes(2, "127.0.0.1", port, isProcedure, command, callbackFreq, totalQueries, 10, delegate(int exec_sec, int error_sec, GCHandle userData)
				{
					reports.Add(new[] { exec_sec, error_sec });
					onReport(client, userData);
				}, cookie);
				client.Start();
			}
			return reports;
		}

		[Fact]
		public void RunsTheQueriesAndReportsToTheCaller()
		{
			object cookie = new object(), received = null;
			Stopwatch watch = Stopwatch.StartNew();
			List<int[]> reports = Run(port, 0, "select 1", 0, 50, cookie, (client, userData) => received = userData.Target);
			// 50 queries must finish well inside the 10-second limit.
			Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
			Assert.Same(cookie, received);
			Assert.Single(reports);
			Assert.True(reports[0][0] > 0);
			Assert.Equal(0, reports[0][1]);
		}

		[Fact]
		public void CancelFromTheCallbackEndsTheRun()
		{
			// A callback frequency of 1 with no query limit runs until cancelled; calling Cancel
			// from the report callback must stop the run after two reports.
			List<int[]> reports = Run(port, 1, "proc", 1, 0, null, (client, userData) => client.Cancel());
			Assert.Equal(2, reports.Count);
			Assert.True(reports[0][0] > 0);
		}

		[Fact]
		public void FailedQueriesCountAsErrors()
		{
			// Two failing setups: an empty procedure name against the live server, and a query
			// sent to a port where nothing listens. Each must report zero executions and some
			// errors.
			foreach (List<int[]> reports in new[] { Run(port, 1, "", 0, 20, null, delegate { }), Run(FreePort(), 0, "select 1", 0, 20, null, delegate { }) })
			{
				Assert.Equal(0, reports[0][0]);
				Assert.True(reports[0][1] > 0);
			}
		}
	}
}
