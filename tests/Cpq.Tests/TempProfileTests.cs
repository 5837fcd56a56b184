/*
 * Gives each test a fresh temp folder and points XDG_DATA_HOME and LOCALAPPDATA under it.
 * Disposing detaches the workspace root, clears SQLite pools and deletes the folder.
 */
using Cpq.Core.Workspace;

namespace Cpq.Tests;

/// <summary>A temp folder per test that holds the device profile, apply-jobs and stores (ProductDirs.LocalAppData).</summary>
public abstract class TempProfileTests : IDisposable
{
    protected readonly string Tmp;

    protected TempProfileTests(string prefix)
    {
        Tmp = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Tmp);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Tmp, "appdata"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Tmp, "appdata"));
    }

    public void Dispose()
    {
        ProjectWorkspace.SetRoot(null);
        // Pooled SQLite connections may still hold files in the folder open.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Tmp, true); } catch { }
    }
}
