using System;
using System.IO;
using SqlServerStandIn;

namespace ElreRia.UpgradePackage.Tests
{
    // The SQL Server stand-in, listening in the test process on a free port over a temporary folder
    public class SqlServerFixture : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly TdsServer server;

        public SqlServerFixture()
        {
            server = new TdsServer(0, folder);
        }

        public string Name { get { return "127.0.0.1," + server.Port; } }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
