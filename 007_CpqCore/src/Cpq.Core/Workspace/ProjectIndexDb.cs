/*
 * Keeps a project's captures, bindings and tasks JSON in its project_pack row of the local SQLite
 * file. It also tracks whether those changed since the last pack revision, and records the last
 * sync pull in project_sync and project_entity. Every method opens its own connection through
 * ProjectLocalDb.Connect, which throws unless the current workspace's database is open;
 * EnsureOpened opens it. Writers create the row on demand before updating. Local edits may raise
 * local_dirty; MarkPushOk and ApplyRemotePack clear it and set pack_rev. UpsertSyncPull also
 * copies the revision and org into the manifest.
 */
using Microsoft.Data.Sqlite;

namespace Cpq.Core.Workspace;

/// <summary>
/// Индекс проекта в project.lfw.db: captures / bindings / tasks (JSON), флаг локальных изменений и packRev
/// для синхронизации пакетом, плюс последний sync pull (ревизия, snapshot, сущности).
/// Без открытой БД методы бросают InvalidOperationException (вызывающие откатываются на JSON-файлы).
/// </summary>
public static class ProjectIndexDb
{
    /// <summary>
    /// Each getter returns null when there is no row or the column holds NULL.
    /// </summary>
    public static string? TryGetCapturesJson(string projectId) => GetText(projectId, "captures_json");
    public static string? TryGetBindingsJson(string projectId) => GetText(projectId, "bindings_json");
    public static string? TryGetTasksJson(string projectId) => GetText(projectId, "tasks_json");

    /// <summary>
    /// Writes captures and the primary master path in one statement. syncPending acts as markDirty,
    /// so the flag rises only when the captures text actually differs from the stored text.
    /// </summary>
    public static void UpsertCapturesJson(string projectId, string json, string? primaryMasterPath, bool syncPending)
        => Update(projectId, "captures_json = $a, primary_master_path = $b", syncPending, json, primaryMasterPath);

    /// <summary>
    /// With markDirty false the value is written and local_dirty keeps whatever it was.
    /// </summary>
    public static void UpsertBindingsJson(string projectId, string json, bool markDirty)
        => Update(projectId, "bindings_json = $a", markDirty, json, null);

    public static void UpsertTasksJson(string projectId, string json, bool markDirty)
        => Update(projectId, "tasks_json = $a", markDirty, json, null);

    /// <summary>Открыть БД текущей папки проекта, если она ещё не открыта.</summary>
    public static void EnsureOpened()
    {
        // Already open for the current folder: nothing to do. A changed root makes IsOpen false,
        // so the next call reopens.
        if (ProjectLocalDb.IsOpen) return;
        // Creates the database if missing and fills blank manifest fields, through CreateOrOpen.
        var st = ProjectLocalDb.OpenFromCurrentWorkspace(null);
        if (!st.Ok || !st.Open)
            throw new InvalidOperationException(st.Error ?? st.Message ?? "Локальная БД проекта не открыта");
    }

    public static bool IsLocalDirty(string projectId)
    {
        using var conn = ProjectLocalDb.Connect();
        using var cmd = Cmd(conn, "SELECT local_dirty FROM project_pack WHERE project_id = $p", projectId);
        // No row makes ExecuteScalar return null, which counts as not dirty.
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) != 0;
    }

    public static LocalPack BuildLocalPack(string projectId)
    {
        using var conn = ProjectLocalDb.Connect();
        using var cmd = Cmd(conn,
            "SELECT pack_rev, captures_json, bindings_json, tasks_json FROM project_pack WHERE project_id = $p", projectId);
        using var r = cmd.ExecuteReader();
        var pack = new LocalPack();
        // Without a row every part of the pack stays null, including BasePackRev.
        if (r.Read())
        {
            pack.BasePackRev = Str(r, 0);
            pack.CapturesJson = Str(r, 1);
            pack.BindingsJson = Str(r, 2);
            pack.TasksJson = Str(r, 3);
        }

        return pack;
    }

    /// <summary>Пакет принят сервером: локальных изменений больше нет, база — новая ревизия.</summary>
    public static void MarkPushOk(string projectId, string packRev)
        => Update(projectId, "pack_rev = $a, local_dirty = 0", false, packRev, null);

    /// <summary>
    /// Same column that BuildLocalPack returns as BasePackRev and that MarkPushOk and
    /// ApplyRemotePack overwrite.
    /// </summary>
    public static string? GetPackRev(string projectId) => GetText(projectId, "pack_rev");

    /// <summary>Пакет с сервера: то, что пришло, заменяет локальное; пустые части не трогаем.</summary>
    public static void ApplyRemotePack(string projectId, string packRev, string? capturesJson, string? bindingsJson, string? tasksJson)
    {
        using var conn = ProjectLocalDb.Connect();
        // EnsureRow goes in front of the update so that a pull into an empty database still lands;
        // both statements run in one ExecuteNonQuery.
        using (var cmd = Cmd(conn, EnsureRow +
                   "UPDATE project_pack SET pack_rev = $rev, local_dirty = 0, updated_utc = $now," +
                   " captures_json = COALESCE($c, captures_json), bindings_json = COALESCE($b, bindings_json)," +
                   " tasks_json = COALESCE($t, tasks_json) WHERE project_id = $p", projectId))
        {
            cmd.Parameters.AddWithValue("$rev", packRev);
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("o"));
            // Blank parts bind NULL and COALESCE keeps the stored value. For example, capturesJson
            // "" leaves captures_json unchanged while pack_rev still moves to the new revision and
            // local_dirty becomes 0.
            cmd.Parameters.AddWithValue("$c", NullIfBlank(capturesJson));
            cmd.Parameters.AddWithValue("$b", NullIfBlank(bindingsJson));
            cmd.Parameters.AddWithValue("$t", NullIfBlank(tasksJson));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Результат sync pull: ревизия и snapshot проекта, список сущностей; ревизия — и в project.lfw.json.</summary>
    public static void UpsertSyncPull(string projectId, string? orgId, string? projectRev, string? conflict, string? snapshotJson,
        IEnumerable<(string Kind, string Id, string Label)> entities)
    {
        using (var conn = ProjectLocalDb.Connect())
        using (var tx = conn.BeginTransaction())
        {
            using (var cmd = Cmd(conn,
                       "INSERT OR REPLACE INTO project_sync (project_id, org_id, project_rev, conflict, snapshot_json, synced_utc)" +
                       " VALUES ($p, $org, $rev, $conflict, $snap, $now)", projectId, tx))
            {
                cmd.Parameters.AddWithValue("$org", (object?)orgId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$rev", (object?)projectRev ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$conflict", (object?)conflict ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$snap", (object?)snapshotJson ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }

            // Old entities are deleted first, making the new list a full replacement; a null
            // entities sequence leaves the project with none.
            using (var del = Cmd(conn, "DELETE FROM project_entity WHERE project_id = $p", projectId, tx))
                del.ExecuteNonQuery();
            foreach (var e in entities ?? Enumerable.Empty<(string Kind, string Id, string Label)>())
            {
                using var ins = Cmd(conn,
                    "INSERT OR REPLACE INTO project_entity (project_id, kind, id, label) VALUES ($p, $k, $i, $l)", projectId, tx);
                // A null kind or id is stored as empty text to satisfy NOT NULL. Duplicates with
                // the same kind and id collapse through INSERT OR REPLACE, and the last label
                // wins.
                ins.Parameters.AddWithValue("$k", e.Kind ?? "");
                ins.Parameters.AddWithValue("$i", e.Id ?? "");
                ins.Parameters.AddWithValue("$l", (object?)e.Label ?? DBNull.Value);
                ins.ExecuteNonQuery();
            }

            tx.Commit();
        }

        // The manifest step runs after the commit and outside the transaction. A null Root throws
        // here although the database rows are already saved.
        var root = ProjectWorkspace.Root!;
        // A missing manifest is created for this project id. An existing but unreadable one yields
        // null and is left as is.
        var m = ProjectWorkspace.TryLoadManifest(root)
                ?? (File.Exists(Path.Combine(root, ProjectWorkspace.ManifestFileName)) ? null : new WorkspaceManifest { ProjectId = projectId });
        // A manifest belonging to another project id, compared ignoring case, is also left
        // untouched.
        if (m == null || !string.Equals(m.ProjectId, projectId, StringComparison.OrdinalIgnoreCase)) return; // нечитаемый манифест не затираем
        if (!string.IsNullOrWhiteSpace(projectRev)) m.LastProjectRev = projectRev;
        if (!string.IsNullOrWhiteSpace(orgId)) m.OrgId = orgId;
        ProjectWorkspace.SaveManifest(root, m);
    }

    /// <summary>
    /// The column name is spliced into the SQL text; the callers pass fixed column names.
    /// </summary>
    private static string? GetText(string projectId, string column)
    {
        using var conn = ProjectLocalDb.Connect();
        using var cmd = Cmd(conn, "SELECT " + column + " FROM project_pack WHERE project_id = $p", projectId);
        // The `as string` cast gives null both for a missing row and for a NULL value.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Записать колонки строки проекта ($a, $b); markDirty ставит флаг локальных изменений (не снимает его),
    /// если первая колонка ($a) в самом деле меняется.</summary>
    private static void Update(string projectId, string set, bool markDirty, string? a, string? b)
    {
        // SQLite evaluates every SET expression against the old row, so "col IS $a" compares the
        // stored value with the new one. IS treats two NULLs as equal. Writing the same JSON again
        // keeps local_dirty, different JSON sets it to 1, and nothing here ever resets it to 0.
        using var conn = ProjectLocalDb.Connect();
        using (var cmd = Cmd(conn, EnsureRow + "UPDATE project_pack SET " + set + ", updated_utc = $now" +
                                   (markDirty ? ", local_dirty = CASE WHEN " + set.Substring(0, set.IndexOf(' ')) + " IS $a THEN local_dirty ELSE 1 END" : "") +
                                   " WHERE project_id = $p", projectId))
        {
            // Blank $a is stored as NULL, so two blank writes in a row compare equal and do not
            // mark the row dirty.
            cmd.Parameters.AddWithValue("$a", NullIfBlank(a));
            // $b supplies the second column for set strings that use it, such as
            // primary_master_path; null binds NULL.
            cmd.Parameters.AddWithValue("$b", (object?)b ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Creates the row first so that every following UPDATE finds it; an existing row is left
    /// unchanged.
    /// </summary>
    private const string EnsureRow = "INSERT OR IGNORE INTO project_pack (project_id) VALUES ($p); ";

    /// <summary>
    /// A blank id throws before any SQL runs.
    /// </summary>
    private static SqliteCommand Cmd(SqliteConnection conn, string sql, string projectId, SqliteTransaction? tx = null)
    {
        if (string.IsNullOrWhiteSpace(projectId))
            throw new ArgumentException("ProjectId required", nameof(projectId));
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // $p is bound to the trimmed id, so " p1 " and "p1" address the same row.
        cmd.Parameters.AddWithValue("$p", projectId.Trim());
        return cmd;
    }

    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// Blank text becomes DBNull, so the writers store NULL and never an empty or whitespace
    /// string.
    /// </summary>
    private static object NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s!;
}
