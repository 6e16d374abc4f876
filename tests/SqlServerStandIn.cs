using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using SDK.TALTANO.Common;

/// <summary>Runs stubs/sqlserver.py on 127.0.0.1:1433 for the tests, with its own data and password.</summary>
public class SqlServerStandIn : IDisposable
{
    public readonly string Password = "Test-" + Guid.NewGuid().ToString("N");
    private readonly string _data = Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid().ToString("N"));
    private readonly Process _process;

    public SqlServerStandIn()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the build output until a folder holds the script. If none does,
        // GetDirectoryName eventually returns null and Path.Combine throws.
        while (!File.Exists(Path.Combine(root, "stubs", "sqlserver.py")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
        // UseShellExecute must be false for EnvironmentVariables to reach the child.
        var start = new ProcessStartInfo("python3", "stubs/sqlserver.py") { WorkingDirectory = root, UseShellExecute = false };
        start.EnvironmentVariables["MSSQL_SA_PASSWORD"] = Password;
        start.EnvironmentVariables["SQLSERVER_DATA"] = _data;
        _process = Process.Start(start);
        // Each failed connect sleeps 100 ms. Once i reaches 100, the filter no longer matches and
        // the SocketException escapes, failing the fixture after about 10 seconds.
        for (int i = 0; ; i++)
        {
            try { using (new TcpClient("127.0.0.1", 1433)) return; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>A SqlHelper holding the connection string of a database created for the caller.</summary>
    public SqlHelper NewDatabase()
    {
        string name = "db" + Guid.NewGuid().ToString("N");
        // The returned bool is not checked.
        SqlHelper.CreateDatabase(name, "sa", Password);
        return new SqlHelper(new SqlConnectionStringBuilder
        {
            DataSource = ".", InitialCatalog = name, UserID = "sa", Password = Password
        }.ConnectionString);
    }

    public void Dispose()
    {
        // Waits for exit so the process is gone before its data directory is removed.
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(_data, true);
    }
}
