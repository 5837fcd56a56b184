/*
 * Persists binding maps as JSON in two places: a per-project file and the project index database.
 * Load prefers the database copy and falls back to the file, copying it into the database. Save
 * and Clear change the file first and then the database, and still succeed when the database
 * throws InvalidOperationException.
 */
using Cpq.Core;
using Cpq.Core.Capture;
using Cpq.Core.Workspace;

namespace Cpq.Cad;

public static class BindingsStore
{
    public static string RootDir
    {
        get
        {
            // Uses the workspace's bindings folder when one is configured; otherwise it uses a
            // local app-data folder, created on every read.
            if (ProjectWorkspace.IsConfigured)
                return ProjectWorkspace.BindingsDir;
            string dir = System.IO.Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "bindings");
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string PathFor(string projectId)
    {
        // Each invalid file-name character becomes "_", so "a/b" becomes "a_b". A null or blank id
        // becomes "unknown".
        string safe = string.Join("_", (projectId ?? "unknown").Split(System.IO.Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safe)) safe = "unknown";
        return System.IO.Path.Combine(RootDir, safe + ".bindings.json");
    }

    /// <summary>
    /// Returns null only when the database has no copy and the file is missing. Any database error
    /// falls through to the file, but file read errors propagate.
    /// </summary>
    public static BindingMap? Load(string projectId)
    {
        try
        {
            var fromDb = ProjectIndexDb.TryGetBindingsJson(projectId);
            if (!string.IsNullOrWhiteSpace(fromDb))
                return CaptureSerializer.FromJsonBindings(fromDb);
        }
        catch
        {
            /* fallback file */
        }

        string path = PathFor(projectId);
        if (!System.IO.File.Exists(path)) return null;
        var json = System.IO.File.ReadAllText(path);
        try
        {
            // Not marked dirty, since the database copy now equals the file.
            ProjectIndexDb.UpsertBindingsJson(projectId, json, markDirty: false);
        }
        catch
        {
            /* ignore */
        }

        return CaptureSerializer.FromJsonBindings(json);
    }

    public static void Save(BindingMap map)
    {
        if (string.IsNullOrWhiteSpace(map.ProjectId))
            throw new ArgumentException("ProjectId required", nameof(map));
        string json = CaptureSerializer.ToJsonBindings(map);
        System.IO.File.WriteAllText(PathFor(map.ProjectId), json);
        try
        {
            // Marked dirty because this copy is newer than what the database held.
            ProjectIndexDb.UpsertBindingsJson(map.ProjectId, json, markDirty: true);
        }
        catch (InvalidOperationException)
        {
            /* БД проекта не открыта — только файл */
        }
    }

    public static void Clear(string projectId)
    {
        string path = PathFor(projectId);
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        try
        {
            // Writes an empty string, which Load treats as absent; with the file gone, Load then
            // returns null.
            ProjectIndexDb.UpsertBindingsJson(projectId, "", markDirty: false);
        }
        catch (InvalidOperationException)
        {
            /* БД проекта не открыта — только файл */
        }
    }
}
