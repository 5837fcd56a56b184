/*
 * Keeps one current project root as process-wide static state and derives subfolders, the manifest
 * path and the snapshot path from it. FullRoot normalises paths, so the same folder given with
 * relative parts or a trailing separator compares equal. The subfolder properties and
 * WriteSyncSnapshot throw until a root is set and create folders on access. The manifest is read
 * and written as camelCase JSON, and read errors turn into null.
 */
using System.Text.Json;

namespace Cpq.Core.Workspace;

/// <summary>
/// Текущая папка проекта на ПК: project.lfw.db, project.lfw.json, masters, captures, bindings, tasks, output, docs, sync.
/// Клиент CAD и add-in работают с одной папкой (путь берётся из device-profile).
/// </summary>
public static class ProjectWorkspace
{
    public const string DbFileName = "project.lfw.db";
    public const string ManifestFileName = "project.lfw.json";

    private static readonly string[] LayoutDirs = { "masters", "captures", "bindings", "tasks", "output", "docs", "sync" };

    /// <summary>
    /// Case-insensitive names let manifests with differently cased keys load; null properties are
    /// left out when saving.
    /// </summary>
    internal static readonly JsonSerializerOptions ManifestOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private static string? _root;

    /// <summary>
    /// _root is assigned only in SetRoot, which ProjectLocalDb.OpenDb calls after creating the
    /// schema.
    /// </summary>
    public static bool IsConfigured => _root != null;

    public static string? Root => _root;

    /// <summary>
    /// Each access creates the folder if it is missing.
    /// </summary>
    public static string CapturesDir => Sub("captures");
    public static string BindingsDir => Sub("bindings");
    public static string TasksDir => Sub("tasks");
    public static string SyncDir => Sub("sync");

    /// <summary>Сменить текущую папку проекта (null — папка не выбрана).</summary>
    public static void SetRoot(string? root)
        => _root = string.IsNullOrWhiteSpace(root) ? null : FullRoot(root!);

    public static void EnsureLayout(string root)
    {
        var full = FullRoot(root);
        // CreateDirectory does nothing for existing folders, so calling this on an existing
        // project leaves its contents unchanged.
        Directory.CreateDirectory(full);
        foreach (var d in LayoutDirs)
            Directory.CreateDirectory(Path.Combine(full, d));
    }

    /// <summary>Папка по умолчанию: каталог проектов / org / project.</summary>
    public static string SuggestDefaultRoot(string? orgId, string? projectId)
        => Path.Combine(LocalProjectCatalog.ProjectsRoot, Safe(orgId, "local"), Safe(projectId, "project"));

    public static WorkspaceManifest? TryLoadManifest(string root)
    {
        try
        {
            // A missing file, an unreadable file or invalid JSON all return null; callers tell
            // them apart by checking File.Exists themselves.
            var path = Path.Combine(root, ManifestFileName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<WorkspaceManifest>(File.ReadAllText(path), ManifestOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces the whole manifest file; the root folder must already exist.
    /// </summary>
    internal static void SaveManifest(string root, WorkspaceManifest manifest)
        => File.WriteAllText(Path.Combine(root, ManifestFileName), JsonSerializer.Serialize(manifest, ManifestOptions));

    /// <summary>Последний snapshot проекта с сервера: sync/snapshot.json текущей папки.</summary>
    public static void WriteSyncSnapshot(string json)
    {
        if (!IsConfigured)
            throw new InvalidOperationException("Папка проекта не выбрана");
        // Overwrites snapshot.json each time; SyncDir creates the sync folder if needed.
        File.WriteAllText(Path.Combine(SyncDir, "snapshot.json"), json);
    }

    /// <summary>
    /// For example, " C:\P\alpha\ " becomes "C:\P\alpha"; relative paths resolve against the
    /// process's current directory.
    /// </summary>
    internal static string FullRoot(string root)
        => Path.GetFullPath(root.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static string Sub(string name)
    {
        if (!IsConfigured)
            throw new InvalidOperationException("Папка проекта не выбрана");
        var dir = Path.Combine(_root!, name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string Safe(string? id, string fallback)
    {
        // Splits on invalid file-name characters and joins with "_", e.g. "acme/eu" → "acme_eu". A
        // blank result falls back, so a null org gives "local".
        var safe = string.Join("_", (id ?? "").Trim().Split(Path.GetInvalidFileNameChars()));
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe;
    }
}
