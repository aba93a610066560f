using System;
using System.IO;

// the SQL Server stand-in, started once for all tests on a free port; each test uses databases of its own
static class StandIn
{
    /// <summary>
    /// The GUID gives each test run a fresh folder.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Keep this after Folder: static fields initialize in textual order, and this one reads
    /// Folder.
    /// </summary>
    public static readonly int Port = new SqlServer.Server(0, Folder).Start();

    public static string ConnectionString(string database)
    {
        return "sqlnet;Data Source=127.0.0.1," + Port + ";Initial Catalog=" + database + ";User ID=sa;Password=x";
    }
}
