using System.Runtime.InteropServices;
using MySql.Data.MySqlClient;

namespace NorvaVel.Reports.Tests;

/// <summary>The MariaDB of scripts/mariadb.sh, or the server named by WEBREPORTS_TEST_MYSQL.</summary>
internal static class TestDatabase
{
    /// <summary>The test server, no database named.</summary>
    public static MySqlConnectionStringBuilder Server() => new(Environment.GetEnvironmentVariable("WEBREPORTS_TEST_MYSQL")
        ?? "server=127.0.0.1;port=3306;user=webreports;password=webreports");

    /// <summary>A database of a fresh name on the test server.</summary>
    public static MySqlConnectionStringBuilder Fresh() => new(Server().ConnectionString) { Database = "webreports_test_" + Guid.NewGuid().ToString("N") };
}

/// <summary>
/// The test DSNs, one per test class that runs reports through Standard ODBC (WebReportsApi,
/// WebReportsJobs), in a system odbc.ini of their own beside a copy of the installed driver list.
/// unixODBC reads ODBCSYSINI once per process, so it is set as the test assembly loads, before any
/// test connects. Each DSN names a database of its own; names follow the process id, so
/// an assembly loaded twice in the process writes the same DSNs.
/// </summary>
internal static class OdbcDsn
{
    private static readonly string[] Names = ["WebReportsApi", "WebReportsJobs"];
    public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norvavel-odbc-" + Environment.ProcessId)).FullName;

    /// <summary>The database the DSN names, on the test server.</summary>
    public static MySqlConnectionStringBuilder Database(string dsn) => new(TestDatabase.Server().ConnectionString) { Database = $"webreports_odbc_{Environment.ProcessId}_{dsn.ToLowerInvariant()}" };

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Write()
    {
        File.Copy("/etc/odbcinst.ini", Path.Combine(Folder, "odbcinst.ini"), true);
        File.WriteAllText(Path.Combine(Folder, "odbc.ini"), string.Concat(Names.Select(name => Database(name) is var db
            ? $"[{name}]\nDriver = MariaDB Unicode\nServer = {db.Server}\nPort = {db.Port}\nDatabase = {db.Database}\n" : "")));
        setenv("ODBCSYSINI", Folder, 1);
    }
}
