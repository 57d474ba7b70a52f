/*
 * Tests that drive CEmbeddedDB, CConnectionInternal and CBulkExportFile against a real database on
 * disk. Each test instance creates its own temp folder with a fresh database, and Dispose deletes
 * the folder recursively, so tests never share files. The tests cover the open, connect, close and
 * shutdown lifecycle, native errors arriving as ServerException with a known message prefix, and
 * CSV and tab export with progress reporting.
 */
namespace Obbetec.Data.GarveDex.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Xunit;

	public class EmbeddedDBTests : IDisposable
	{
		/// <summary>
		/// The "N" format gives 32 hex digits without dashes. xUnit builds a new instance for each
		/// test, so each test gets its own folder.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "garvedex-" + Guid.NewGuid().ToString("N"));
		readonly string path;

		public EmbeddedDBTests()
		{
			Directory.CreateDirectory(folder);
			path = Path.Combine(folder, "db");
			// Create runs on a throwaway instance, so every test starts with a closed database.
			using (CEmbeddedDB db = new CEmbeddedDB())
			{
				db.Create(path);
			}
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void CreatesOpensConnectsAndShutsDown()
		{
			using (CEmbeddedDB db = new CEmbeddedDB())
			using (CConnectionInternal conn = new CConnectionInternal())
			{
				db.OpenInProcess(path, 100, 100, 10);
				db.Connect(conn);
				// After Close the same instance can open again, and two instances may hold the
				// database at once with OpenShared, unlike OpenInProcess.
				db.Close();
				using (CEmbeddedDB other = new CEmbeddedDB())
				{
					db.OpenShared(path, 100, 100, 10, 1000);
					other.OpenShared(path, 100, 100, 10, 1000);
					other.Shutdown();
				}
				db.Shutdown();
				// Reopening after Shutdown shows that Shutdown released the database.
				db.OpenInProcess(path, 100, 100, 10);
			}
		}

		static void Fails(string message, Action call)
		{
			// Only the message prefix is checked, so any detail the native side appends does not
			// break the assertion.
			Assert.StartsWith(message, Assert.Throws<ServerException>(call).Message);
		}

		[Fact]
		public void NativeFailuresReachTheCaller()
		{
			using (CEmbeddedDB db = new CEmbeddedDB())
			using (CEmbeddedDB other = new CEmbeddedDB())
			using (CConnectionInternal conn = new CConnectionInternal())
			{
				Fails("Database already exists: " + path, () => db.Create(path));
				// The temp folder exists but is the database's parent, not a database.
				Fails("Not a database: " + folder, () => db.OpenInProcess(folder, 100, 100, 10));
				Fails("Database is not open", () => db.Connect(conn));
				db.OpenInProcess(path, 100, 100, 10);
				// A second in-process open of a path that db still holds is refused.
				Fails("Database is in use: " + path, () => other.OpenInProcess(path, 100, 100, 10));
			}
			// Disposing an instance that was never opened must not throw.
			new CEmbeddedDB().Dispose();
		}
	
		/// <summary>
		/// The file is read only after the exporter is disposed.
		/// </summary>
		string ExportTable(CConnectionInternal conn, string format, BULK_TRANSFER_CALLBACK callback)
		{
			string file = Path.Combine(folder, "people." + format);
			using (CBulkExportFile export = new CBulkExportFile())
			{
				export.Export(conn, "people", file, format, callback);
			}
			return File.ReadAllText(file);
		}

		[Fact]
		public void ExportsATableReportingProgress()
		{
			// A tab-separated people.tbl placed in the database directory becomes the people
			// table. Row 1 contains a comma and row 2 contains quotes.
			File.WriteAllText(Path.Combine(path, "people.tbl"), "1\tSmith, John\tok\n2\tsays \"hi\"\tx\n3\tplain\ty\n");
			List<string> progress = new List<string>();
			using (CEmbeddedDB db = new CEmbeddedDB())
			using (CConnectionInternal conn = new CConnectionInternal())
			{
				db.OpenInProcess(path, 100, 100, 10);
				db.Connect(conn);
				string csv = ExportTable(conn, "csv", delegate(ref int rowsWritten, ref int totalRows) { progress.Add(rowsWritten + "/" + totalRows); });
				// In CSV, a field containing a comma is quoted, embedded quotes are doubled (says
				// "hi" becomes "says ""hi"""), and plain fields stay bare.
				Assert.Equal("1,\"Smith, John\",ok\n2,\"says \"\"hi\"\"\",x\n3,plain,y\n", csv);
				// The callback fires once per row with the running count and the total.
				Assert.Equal(new[] { "1/3", "2/3", "3/3" }, progress);
			}
		}

		[Fact]
		public void ExportFailuresReachTheCaller()
		{
			File.WriteAllText(Path.Combine(path, "people.tbl"), "1\ta,b\n");
			using (CEmbeddedDB db = new CEmbeddedDB())
			using (CConnectionInternal conn = new CConnectionInternal())
			using (CConnectionInternal never = new CConnectionInternal())
			using (CBulkExportFile export = new CBulkExportFile())
			{
				db.OpenInProcess(path, 100, 100, 10);
				db.Connect(conn);
				// Tab format reproduces the source unchanged, without quoting the comma, and a
				// null callback is accepted.
				Assert.Equal("1\ta,b\n", ExportTable(conn, "tab", null));
				Fails("Table not found: missing", () => export.Export(conn, "missing", Path.Combine(folder, "out"), "csv", null));
				Fails("Unknown format: xml", () => export.Export(conn, "people", Path.Combine(folder, "out"), "xml", null));
				// never was constructed but never connected to a database.
				Fails("Connection is not open", () => export.Export(never, "people", Path.Combine(folder, "out"), "csv", null));
			}
		}
	}
}
