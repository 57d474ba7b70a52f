namespace Obbetec.Data.GarveDex.Tests
{
	using System;
	using System.IO;
	using Xunit;

	public class EmbeddedDBTests : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), "garvedex-" + Guid.NewGuid().ToString("N"));
		readonly string path;

		public EmbeddedDBTests()
		{
			Directory.CreateDirectory(folder);
			path = Path.Combine(folder, "db");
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
				db.Close();
				using (CEmbeddedDB other = new CEmbeddedDB())
				{
					db.OpenShared(path, 100, 100, 10, 1000);
					other.OpenShared(path, 100, 100, 10, 1000);
					other.Shutdown();
				}
				db.Shutdown();
			}
		}

		static void Fails(string message, Action call)
		{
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
				Fails("Not a database: " + folder, () => db.OpenInProcess(folder, 100, 100, 10));
				Fails("Database is not open", () => db.Connect(conn));
				db.OpenInProcess(path, 100, 100, 10);
				Fails("Database is in use: " + path, () => other.OpenInProcess(path, 100, 100, 10));
			}
			new CEmbeddedDB().Dispose();
		}
	}
}
