/*
 * Keeps per-project capture libraries, each a list of CaptureGraph entries with one primary master
 * path, plus the path and parameter helpers that edit them. LoadLibrary tries the project index
 * database first, then the .library.json file, then a legacy single-graph .capture.json, carrying
 * older sources forward as it goes. SaveLibrary writes the JSON file, the database row and a
 * single-graph mirror of the primary. Graphs are identified by their master path passed through
 * NormPath and compared ignoring case. The edit helpers change objects only in memory, so callers
 * persist the result with SaveLibrary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Cpq.Core.Workspace;

namespace Cpq.Core.Capture;

/// <summary>
/// Локальный кэш PARAM-дерева на ПК Desktop; при наличии ProjectLocalDb — каталог Library/captures.
/// </summary>
public static class CaptureStore
{
    /// <summary>Каталог JSON capture: Library/captures или %LocalAppData%/CadDesktop/captures.</summary>
    public static string RootDir
    {
        // Recomputed, and the folder created, on every access, so it follows a workspace root
        // switched at runtime.
        get
        {
            var dir = ProjectWorkspace.IsConfigured
                ? ProjectWorkspace.CapturesDir
                : Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "captures");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string SafeProjectId(string projectId)
    {
        // Each invalid file-name character becomes a split point joined back with "_": "acme/p1"
        // gives "acme_p1". Null, empty or whitespace-only ids give "unknown".
        var safe = string.Join("_", (projectId ?? "unknown").Split(Path.GetInvalidFileNameChars()));
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }

    /// <summary>
    /// The legacy single-graph file. SaveLibrary also rewrites it as a mirror of the primary graph.
    /// </summary>
    public static string PathFor(string projectId)
        => Path.Combine(RootDir, $"{SafeProjectId(projectId)}.capture.json");

    /// <summary>Библиотека: primary + все другие мастер-файлы (архив проекта локально).</summary>
    public static string LibraryPathFor(string projectId)
        => Path.Combine(RootDir, $"{SafeProjectId(projectId)}.library.json");

    /// <summary>
    /// Writes camelCase and reads names ignoring case, so files with either casing deserialize;
    /// null members are omitted.
    /// </summary>
    private static readonly JsonSerializerOptions LibOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Returns the primary graph, or the first one when the primary path is blank or not found;
    /// null for an empty library. Because LoadLibrary may migrate older sources, this call can
    /// write to disk.
    /// </summary>
    public static CaptureGraph? Load(string projectId)
    {
        var lib = LoadLibrary(projectId);
        if (lib.Models.Count == 0) return null;
        var primary = FindByMasterPath(lib, lib.PrimaryMasterPath);
        return primary ?? lib.Models[0];
    }

    /// <summary>
    /// The saved graph becomes primary. If it has no master path, PrimaryMasterPath becomes "" and
    /// Load falls back to Models[0], which is this graph since UpsertModel inserts unmatched graphs
    /// at the front.
    /// </summary>
    public static void Save(CaptureGraph graph)
    {
        if (string.IsNullOrWhiteSpace(graph.ProjectId))
            throw new ArgumentException("ProjectId required", nameof(graph));

        var lib = LoadLibrary(graph.ProjectId);
        UpsertModel(lib, graph);
        lib.PrimaryMasterPath = NormPath(graph.Master?.Path);
        SaveLibrary(lib);
    }

    public static CaptureLibrary LoadLibrary(string projectId)
    {
        // 1) Основной источник: SQLite (синхронизируется с сервером).
        try
        {
            // A blank JSON string, which Clear stores, counts as absent and falls through to the
            // files. Any exception from reading or parsing also falls through.
            var libJson = ProjectIndexDb.TryGetCapturesJson(projectId);
            if (!string.IsNullOrWhiteSpace(libJson))
            {
                var library = JsonSerializer.Deserialize<CaptureLibrary>(libJson, LibOptions);
                if (library != null)
                {
                    // A blank stored project id is replaced with the requested one, and a null
                    // model list becomes empty, so callers never see null Models.
                    library.ProjectId = string.IsNullOrWhiteSpace(library.ProjectId)
                        ? projectId : library.ProjectId;
                    library.Models ??= new List<CaptureGraph>();
                    return library;
                }
            }
        }
        catch
        {
            // fall through
        }

        // Second source: the library file mirrored by SaveLibrary.
        var libraryPath = LibraryPathFor(projectId);
        if (File.Exists(libraryPath))
        {
            try
            {
                var library = JsonSerializer.Deserialize<CaptureLibrary>(File.ReadAllText(libraryPath), LibOptions);
                if (library != null)
                {
                    library.ProjectId = string.IsNullOrWhiteSpace(library.ProjectId)
                        ? projectId : library.ProjectId;
                    library.Models ??= new List<CaptureGraph>();
                    // Одноразовая миграция json → sqlite
                    try
                    {
                        // Copies the file's content into the database with syncPending false,
                        // whereas SaveLibrary passes true. If this copy fails, the file's library
                        // is still returned.
                        ProjectIndexDb.UpsertCapturesJson(
                            projectId,
                            JsonSerializer.Serialize(library, LibOptions),
                            library.PrimaryMasterPath,
                            syncPending: false);
                    }
                    catch
                    {
                        // ignore
                    }
                    return library;
                }
            }
            catch
            {
                // fall through
            }
        }

        // Legacy single file
        var legacy = CaptureSerializer.ReadFile(PathFor(projectId));
        // A legacy graph, when present, becomes the only model and the primary and is saved
        // through SaveLibrary, so the next call reads it from the database or the library file.
        // Without one, an empty library is returned and nothing is written.
        var lib = new CaptureLibrary { ProjectId = projectId };
        if (legacy != null)
        {
            legacy.ProjectId = projectId;
            lib.Models.Add(legacy);
            lib.PrimaryMasterPath = NormPath(legacy.Master?.Path);
            SaveLibrary(lib);
        }

        return lib;
    }

    public static void SaveLibrary(CaptureLibrary library)
    {
        if (string.IsNullOrWhiteSpace(library.ProjectId))
            throw new ArgumentException("ProjectId required", nameof(library));

        // Every model is stamped with the library's ProjectId before serializing, so contained
        // graphs never disagree with their library.
        library.Models ??= new List<CaptureGraph>();
        foreach (var m in library.Models)
            m.ProjectId = library.ProjectId;

        // Serialized once and used for both the file and the database row; the file is written
        // first.
        var json = JsonSerializer.Serialize(library, LibOptions);

        // SQLite — основное хранилище; плоский json — зеркало для обратной совместимости.
        File.WriteAllText(LibraryPathFor(library.ProjectId), json);

        try
        {
            ProjectIndexDb.UpsertCapturesJson(
                library.ProjectId,
                json,
                library.PrimaryMasterPath,
                syncPending: true);
        }
        catch when (!ProjectLocalDb.IsOpen)
        {
            // без БД — только файлы; ошибку открытой БД не глотаем: Load читает её первой и вернул бы прежнюю библиотеку
        }

        // The primary graph, or else the first one, is mirrored to the legacy single-graph file.
        // With no models the mirror is deleted, so it never holds a graph the library no longer
        // contains.
        var primary = FindByMasterPath(library, library.PrimaryMasterPath)
                      ?? library.Models.FirstOrDefault();

        if (primary != null)
            CaptureSerializer.WriteFile(PathFor(library.ProjectId), primary);
        else if (File.Exists(PathFor(library.ProjectId)))
            File.Delete(PathFor(library.ProjectId));
    }

    public static void UpsertModel(CaptureLibrary library, CaptureGraph graph)
    {
        // An empty key never matches, so graphs without a master path are always added. A match is
        // replaced in place and keeps its position; a new graph goes to index 0, where Load looks
        // when the primary is blank.
        var key = NormPath(graph.Master?.Path);
        var idx = library.Models.FindIndex(m =>
            string.Equals(NormPath(m.Master?.Path), key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(key));
        if (idx >= 0)
            library.Models[idx] = graph;
        else
            library.Models.Insert(0, graph);
    }

    /// <summary>
    /// Removes every graph whose normalized master path equals the key; an empty masterPath removes
    /// all graphs that have none. If the primary was removed, the first remaining model becomes
    /// primary, or "" when none remain. Returns false and leaves the primary untouched when nothing
    /// matched.
    /// </summary>
    public static bool RemoveModel(CaptureLibrary library, string masterPath, bool removeChildrenInfo)
    {
        var key = NormPath(masterPath);
        var before = library.Models.Count;
        library.Models.RemoveAll(m =>
            string.Equals(NormPath(m.Master?.Path), key, StringComparison.OrdinalIgnoreCase));
        if (library.Models.Count == before)
            return false;

        if (string.Equals(NormPath(library.PrimaryMasterPath), key, StringComparison.OrdinalIgnoreCase))
            library.PrimaryMasterPath = NormPath(library.Models.FirstOrDefault()?.Master?.Path);

        return true;
    }

    /// <summary>
    /// A blank path returns null at once, so a blank PrimaryMasterPath never matches a graph that
    /// lacks a master.
    /// </summary>
    public static CaptureGraph? FindByMasterPath(CaptureLibrary library, string? masterPath)
    {
        var key = NormPath(masterPath);
        if (string.IsNullOrEmpty(key)) return null;
        return library.Models.FirstOrDefault(m =>
            string.Equals(NormPath(m.Master?.Path), key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Scans in list order and returns the first graph whose master or any node file is the active
    /// document.
    /// </summary>
    public static CaptureGraph? FindMatchingActive(CaptureLibrary library, string? activeFilePath)
    {
        foreach (var m in library.Models)
        {
            if (MatchesActiveDocument(m, activeFilePath))
                return m;
        }

        return null;
    }

    /// <summary>
    /// The database row is set to "" rather than removed, and LoadLibrary treats that as absent.
    /// With both files also gone, the next LoadLibrary returns an empty library. Database errors
    /// are swallowed only while no project database is open.
    /// </summary>
    public static void Clear(string projectId)
    {
        var primary = PathFor(projectId);
        if (File.Exists(primary)) File.Delete(primary);

        var lib = LibraryPathFor(projectId);
        if (File.Exists(lib)) File.Delete(lib);

        try { ProjectIndexDb.UpsertCapturesJson(projectId, "", null, syncPending: false); }
        catch when (!ProjectLocalDb.IsOpen) { /* без БД — только файлы */ }
    }

    /// <summary>Синтетика с демо-пути (не продукт).</summary>
    public static bool IsDemoStub(CaptureGraph? graph)
    {
        // Recognizes the root id and name that DemoCaptureFactory.Create gives its root node;
        // renaming either there stops detection here.
        if (graph?.Nodes == null || graph.Nodes.Count == 0) return false;
        return graph.Nodes.Any(n =>
            string.Equals(n.Id, "n_root", StringComparison.Ordinal) &&
            string.Equals(n.Name, "DemoAssembly", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Реальный capture или null; убирает демо-модель из библиотеки (остальные модели остаются).</summary>
    public static CaptureGraph? LoadReal(string projectId)
    {
        // When the chosen graph is the demo, it is removed and the library saved, then Load runs
        // again. This repeats until a non-demo graph is chosen or the library empties, in which
        // case everything is cleared and null is returned.
        var graph = Load(projectId);
        if (graph == null) return null;
        if (!IsDemoStub(graph)) return graph;
        var lib = LoadLibrary(projectId);
        RemoveModel(lib, graph.Master?.Path ?? "", removeChildrenInfo: false);
        if (lib.Models.Count > 0)
        {
            SaveLibrary(lib);
            return LoadReal(projectId);
        }
        Clear(projectId);
        return null;
    }

    [Obsolete("Demo stubs are forbidden in product UI. Use Load / LoadReal.")]
    public static CaptureGraph LoadOrDemo(string projectId)
        => LoadReal(projectId) ?? DemoCaptureFactory.Create(projectId);

    public static bool MatchesActiveDocument(CaptureGraph? graph, string? activeFilePath)
    {
        if (graph == null || string.IsNullOrWhiteSpace(activeFilePath)) return false;
        var active = NormPath(activeFilePath);
        // Rejects the case where normalization trims away everything, such as a bare root
        // separator.
        if (active.Length == 0) return false;
        if (string.Equals(NormPath(graph.Master?.Path), active, StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (var node in graph.Nodes)
        {
            if (string.Equals(NormPath(node.FilePath), active, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>Мастер-файл недоступен по сохранённому пути (папка переименована / USB).</summary>
    public static bool IsMissing(CaptureNode node)
        => !string.IsNullOrWhiteSpace(node.FilePath) && !File.Exists(node.FilePath);

    /// <summary>
    /// A blank master path counts as missing as well as a path whose file does not exist.
    /// </summary>
    public static bool IsMasterMissing(CaptureGraph graph)
        => string.IsNullOrWhiteSpace(graph.Master?.Path) || !File.Exists(graph.Master.Path);

    /// <summary>
    /// Resolves to an absolute path (relative input uses the current directory) and strips trailing
    /// separators, so "C:\CAD\Masters\" and "C:\CAD\Masters" compare equal. If GetFullPath throws,
    /// the raw text is only trimmed.
    /// </summary>
    public static string NormPath(string? p)
    {
        try
        {
            return string.IsNullOrWhiteSpace(p) ? "" : Path.GetFullPath(p).TrimEnd('\\', '/');
        }
        catch
        {
            return (p ?? "").Trim();
        }
    }

    /// <summary>
    /// После ручного переноса мастера: пересчитать пути во всём дереве (корень + файлы в той же папке).
    /// </summary>
    public static bool ChangeMasterLocation(CaptureLibrary library, string? oldMasterPath, string newFilePath)
    {
        // Finds the graph by its old master path, which must be non-blank to match. It sets the
        // master to the new path and renames it from the new file name, rewrites node paths, and
        // moves the primary pointer. Only objects in memory change.
        if (library == null || string.IsNullOrWhiteSpace(newFilePath)) return false;
        var oldKey = NormPath(oldMasterPath);
        var graph = FindByMasterPath(library, oldMasterPath);
        if (graph == null) return false;

        var newFull = NormPath(newFilePath);
        var oldFolder = !string.IsNullOrEmpty(oldKey)
            ? Path.GetDirectoryName(oldKey) ?? "" : "";
        var newFolder = Path.GetDirectoryName(newFull) ?? "";

        if (graph.Master != null)
        {
            graph.Master.Path = newFull;
            graph.Master.Name = Path.GetFileNameWithoutExtension(newFull);
        }

        foreach (var node in graph.Nodes)
        {
            var fp = NormPath(node.FilePath);
            if (string.IsNullOrEmpty(fp)) continue;
            // The node for the old master file itself takes the new path and a name taken from the
            // new file.
            if (string.Equals(fp, oldKey, StringComparison.OrdinalIgnoreCase))
            {
                node.FilePath = newFull;
                node.Name = Path.GetFileNameWithoutExtension(newFull);
            }
            else if (!string.IsNullOrEmpty(oldFolder) &&
                     fp.StartsWith(oldFolder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Nodes under the old master's folder keep their relative path under the new
                // folder: with the master moving from C:\A\Top.grb to D:\B\Top.grb,
                // C:\A\sub\Part.grb becomes D:\B\sub\Part.grb. Nodes outside that folder are left
                // alone.
                var rel = fp.Substring(oldFolder.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
                node.FilePath = Path.Combine(newFolder, rel);
            }
        }

        if (string.Equals(NormPath(library.PrimaryMasterPath), oldKey, StringComparison.OrdinalIgnoreCase))
            library.PrimaryMasterPath = newFull;

        return true;
    }

    /// <summary>Перенести всю папку проекта (grb + подсборки); переписать пути в capture.</summary>
    public static int ChangeFolderLocation(CaptureLibrary library, string oldFolder, string newFolder)
    {
        if (library == null || string.IsNullOrWhiteSpace(oldFolder) || string.IsNullOrWhiteSpace(newFolder))
            return 0;
        // The trailing separator stops C:\Proj from matching masters inside C:\Proj2.
        var oldBase = NormPath(oldFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var newBase = NormPath(newFolder).TrimEnd('\\', '/');
        var changed = 0;

        // Each master under the old base keeps its relative path under the new base:
        // C:\Proj\asm\Top.grb becomes E:\Proj\asm\Top.grb. ChangeMasterLocation then also moves
        // that graph's nodes. The result counts relocated models.
        foreach (var m in library.Models.ToList())
        {
            var mp = NormPath(m.Master?.Path);
            if (string.IsNullOrEmpty(mp) || !mp.StartsWith(oldBase, StringComparison.OrdinalIgnoreCase))
                continue;
            var rel = mp.Substring(oldBase.Length);
            var newPath = Path.Combine(newBase, rel);
            if (ChangeMasterLocation(library, mp, newPath))
                changed++;
        }

        return changed;
    }

    /// <summary>
    /// A parameter matches on Id, or on Name together with CadType (null treated as ""), both
    /// ignoring case. A match is replaced at its position; otherwise the parameter is appended.
    /// </summary>
    public static void UpsertNodeParameter(CaptureNode node, CadParameter param)
    {
        node.Parameters ??= new List<CadParameter>();
        var idx = node.Parameters.FindIndex(p =>
            string.Equals(p.Id, param.Id, StringComparison.OrdinalIgnoreCase)
            || (string.Equals(p.Name, param.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.CadType ?? "", param.CadType ?? "", StringComparison.OrdinalIgnoreCase)));
        if (idx >= 0)
            node.Parameters[idx] = param;
        else
            node.Parameters.Add(param);
    }

    /// <summary>
    /// An Id match ignores type, and a null cadType lets a name match in any type. Every matching
    /// parameter is removed, and the result reports whether any were.
    /// </summary>
    public static bool RemoveNodeParameter(CaptureNode node, string idOrName, string? cadType)
    {
        if (node.Parameters == null || node.Parameters.Count == 0) return false;
        return node.Parameters.RemoveAll(p =>
            string.Equals(p.Id, idOrName, StringComparison.OrdinalIgnoreCase)
            || (string.Equals(p.Name, idOrName, StringComparison.OrdinalIgnoreCase)
                && (cadType == null || string.Equals(p.CadType ?? "", cadType, StringComparison.OrdinalIgnoreCase)))) > 0;
    }

    /// <summary>
    /// Uses the same matching rule as RemoveNodeParameter.
    /// </summary>
    public static bool IsParameterCaptured(CaptureNode node, string idOrName, string? cadType)
    {
        if (node?.Parameters == null) return false;
        return node.Parameters.Any(p =>
            string.Equals(p.Id, idOrName, StringComparison.OrdinalIgnoreCase)
            || (string.Equals(p.Name, idOrName, StringComparison.OrdinalIgnoreCase)
                && (cadType == null || string.Equals(p.CadType ?? "", cadType, StringComparison.OrdinalIgnoreCase))));
    }
}
