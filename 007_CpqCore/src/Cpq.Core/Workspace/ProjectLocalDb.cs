/*
 * Opens the project's SQLite file, creates its three tables, and remembers which file is open so
 * ProjectIndexDb can connect to it. CreateOrOpen and Open first build the folder layout;
 * CreateOrOpen also fills blank manifest fields. OpenDb then runs the schema, makes the folder the
 * current workspace root and stores the path. IsOpen holds only while that path matches the
 * current root's database and the file exists, so changing the root or deleting the file closes it
 * implicitly. The open methods return failures as a status instead of throwing; Connect throws.
 */
using Microsoft.Data.Sqlite;

namespace Cpq.Core.Workspace;

/// <summary>
/// Локальная SQLite-база проекта (project.lfw.db в папке проекта). Открытие делает папку текущей
/// (<see cref="ProjectWorkspace.Root"/>); данные ведёт <see cref="ProjectIndexDb"/>.
/// </summary>
public static class ProjectLocalDb
{
    /// <summary>
    /// Every statement is IF NOT EXISTS, so running the schema on each open leaves existing tables
    /// and data alone. local_dirty defaults to 0, so a freshly inserted row counts as clean.
    /// </summary>
    private const string Schema = @"
CREATE TABLE IF NOT EXISTS project_pack (
    project_id          TEXT PRIMARY KEY,
    captures_json       TEXT,
    primary_master_path TEXT,
    bindings_json       TEXT,
    tasks_json          TEXT,
    pack_rev            TEXT,
    local_dirty         INTEGER NOT NULL DEFAULT 0,
    updated_utc         TEXT
);
CREATE TABLE IF NOT EXISTS project_sync (
    project_id    TEXT PRIMARY KEY,
    org_id        TEXT,
    project_rev   TEXT,
    conflict      TEXT,
    snapshot_json TEXT,
    synced_utc    TEXT
);
CREATE TABLE IF NOT EXISTS project_entity (
    project_id TEXT NOT NULL,
    kind       TEXT NOT NULL,
    id         TEXT NOT NULL,
    label      TEXT,
    PRIMARY KEY (project_id, kind, id)
);";

    /// <summary>Путь БД, открытой (схема создана) в последний раз.</summary>
    private static string? _openedPath;

    /// <summary>
    /// Null when no workspace root is set, which keeps IsOpen false.
    /// </summary>
    private static string? CurrentDbPath
        => ProjectWorkspace.IsConfigured ? Path.Combine(ProjectWorkspace.Root!, ProjectWorkspace.DbFileName) : null;

    /// <summary>БД текущей папки проекта открыта и файл на месте.</summary>
    public static bool IsOpen
        => _openedPath != null
           && string.Equals(_openedPath, CurrentDbPath, StringComparison.OrdinalIgnoreCase)
           && File.Exists(_openedPath);

    /// <summary>Создать папку проекта (структура, манифест, БД) или открыть существующую.</summary>
    public static ProjectLocalDbStatus CreateOrOpen(string root, string? orgId, string? projectId, string? displayName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root))
                return Fail("Папка проекта не задана");
            var full = ProjectWorkspace.FullRoot(root);
            // Checked before EnsureLayout and OpenDb, because opening creates the file; it only
            // chooses the status message.
            var existed = File.Exists(Path.Combine(full, ProjectWorkspace.DbFileName));
            ProjectWorkspace.EnsureLayout(full);

            // Манифест: заполняем только то, чего в нём ещё нет; нечитаемый (повреждён, занят) не затираем.
            var m = ProjectWorkspace.TryLoadManifest(full)
                    ?? (File.Exists(Path.Combine(full, ProjectWorkspace.ManifestFileName)) ? null : new WorkspaceManifest());
            // The manifest is written only when some field is blank; arguments never override
            // fields the manifest already holds.
            if (m != null && (string.IsNullOrWhiteSpace(m.ProjectId) || string.IsNullOrWhiteSpace(m.OrgId) || string.IsNullOrWhiteSpace(m.DisplayName)))
            {
                // For example, root "C:\P\alpha" with no projectId, orgId or displayName gives
                // ProjectId "alpha", OrgId "local" and DisplayName "alpha".
                var pid = string.IsNullOrWhiteSpace(projectId) ? new DirectoryInfo(full).Name : projectId!.Trim();
                m.ProjectId = string.IsNullOrWhiteSpace(m.ProjectId) ? pid : m.ProjectId;
                m.OrgId = string.IsNullOrWhiteSpace(m.OrgId) ? (string.IsNullOrWhiteSpace(orgId) ? "local" : orgId!.Trim()) : m.OrgId;
                m.DisplayName = string.IsNullOrWhiteSpace(m.DisplayName)
                    ? (string.IsNullOrWhiteSpace(displayName) ? m.ProjectId : displayName!.Trim())
                    : m.DisplayName;
                ProjectWorkspace.SaveManifest(full, m);
            }

            return OpenDb(full, existed ? "Открыта локальная БД" : "Создана локальная БД");
        }
        catch (Exception ex)
        {
            // Any exception from paths, IO or SQLite becomes a failed status; the current root
            // changes only after the schema has run.
            return Fail(ex.Message);
        }
    }

    /// <summary>Открыть существующую папку проекта (project.lfw.db должен быть).</summary>
    public static ProjectLocalDbStatus Open(string root)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root))
                return Fail("Папка проекта не задана");
            var full = ProjectWorkspace.FullRoot(root);
            // Unlike CreateOrOpen, this never creates the database file or writes the manifest.
            if (!File.Exists(Path.Combine(full, ProjectWorkspace.DbFileName)))
                return Fail("Нет " + ProjectWorkspace.DbFileName + " в папке " + full);
            ProjectWorkspace.EnsureLayout(full);
            return OpenDb(full, "Открыта локальная БД");
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>Открыть БД папки, уже выбранной как текущая (<see cref="ProjectWorkspace.SetRoot"/>).</summary>
    public static ProjectLocalDbStatus OpenFromCurrentWorkspace(string? projectId)
    {
        if (!ProjectWorkspace.IsConfigured)
            return Fail("Папка проекта не выбрана");
        // Goes through CreateOrOpen, so a missing database is created; org and display name fall
        // back to "local" and the project id.
        return CreateOrOpen(ProjectWorkspace.Root!, null, projectId, null);
    }

    public static ProjectLocalDbStatus StatusFor(string? projectId)
    {
        // When not open, reports status without touching the database.
        if (!IsOpen)
            return new ProjectLocalDbStatus
            {
                Ok = false,
                DbPath = CurrentDbPath,
                Message = ProjectWorkspace.IsConfigured ? "Локальная БД не открыта" : "Папка проекта не выбрана"
            };
        var st = new ProjectLocalDbStatus { Ok = true, Open = true, DbPath = _openedPath, Message = "Локальная БД открыта" };
        try
        {
            // Looks up the dirty flag only for a non-blank id; a query failure sets Ok to false
            // while Open stays true.
            st.LocalDirty = !string.IsNullOrWhiteSpace(projectId) && ProjectIndexDb.IsLocalDirty(projectId!);
        }
        catch (Exception ex)
        {
            st.Ok = false;
            st.Error = ex.Message;
        }

        return st;
    }

    /// <summary>Соединение с БД текущей папки (из пула; перед удалением папки — SqliteConnection.ClearAllPools).</summary>
    internal static SqliteConnection Connect()
    {
        if (!IsOpen)
            throw new InvalidOperationException("Локальная БД проекта не открыта");
        // Each call opens a new connection, which the caller owns and must dispose.
        return Connect(_openedPath!);
    }

    private static SqliteConnection Connect(string dbPath)
    {
        // ReadWriteCreate would create a missing file, so connecting to a vanished path would
        // yield an empty database; IsOpen's File.Exists check stops that for the public Connect.
        var cs = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadWriteCreate };
        var conn = new SqliteConnection(cs.ToString());
        conn.Open();
        return conn;
    }

    private static ProjectLocalDbStatus OpenDb(string full, string message)
    {
        var dbPath = Path.Combine(full, ProjectWorkspace.DbFileName);
        using (var conn = Connect(dbPath))
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = Schema;
            // The schema runs before SetRoot, so a failure here leaves the previous workspace
            // current.
            cmd.ExecuteNonQuery();
        }

        // Setting the root first makes CurrentDbPath equal dbPath, so IsOpen becomes true as soon
        // as _openedPath is stored.
        ProjectWorkspace.SetRoot(full);
        _openedPath = dbPath;
        return new ProjectLocalDbStatus { Ok = true, Open = true, DbPath = dbPath, Message = message };
    }

    /// <summary>
    /// Error and Message carry the same text, and both flags are false.
    /// </summary>
    private static ProjectLocalDbStatus Fail(string error)
        => new() { Ok = false, Open = false, Error = error, Message = error };
}
