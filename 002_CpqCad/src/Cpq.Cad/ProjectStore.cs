/*
 * Keeps a per-project JSON cache on disk and turns project snapshots into entity lists for the CAD
 * dialogs. Save writes the cached project to a file named from the sanitized id under RootDir,
 * then hands the same snapshot and entity tuples to the local index database; Load reads that file
 * back. LoadSnapshotElement and LoadEntityRefs both look first at the cached snapshot and then at
 * snapshot.json in the workspace sync directory. LoadEntityRefs merges both sources and removes
 * duplicates. ExtractEntities reads either a consolidated entities array or separate ui,
 * computation, macro and settings sections.
 */
using System.Text.Json;
using Cpq.Core;
using Cpq.Core.Capture;
using Cpq.Core.Workspace;

namespace Cpq.Cad;

/// <summary>
/// Локальный срез проекта (snapshot = координаты в sync). Диалоги CAD читают его через
/// <see cref="LoadEntityRefs"/> и <see cref="LoadSnapshotElement"/> — без отдельного ZIP-дампа.
/// </summary>
public static class ProjectStore
{
    /// <summary>
    /// Shared by Save and Load: output is indented, null properties are left out when writing, and
    /// property names match regardless of case when reading.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// With a configured workspace, files go into its sync directory. Otherwise a per-user folder
    /// under local app data is used, and CreateDirectory runs on every access, doing nothing when
    /// the folder already exists.
    /// </summary>
    public static string RootDir
    {
        get
        {
            if (ProjectWorkspace.IsConfigured)
                return ProjectWorkspace.SyncDir;
            var dir = Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "projects");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string PathFor(string projectId)
    {
        // Each invalid file-name character becomes a split point, and joining with "_" replaces
        // it, so "a/b" becomes "a_b". A null id becomes "unknown".
        var safe = string.Join("_", (projectId ?? "unknown").Split(Path.GetInvalidFileNameChars()));
        // An empty or whitespace id would otherwise produce a bare ".json" name.
        if (string.IsNullOrWhiteSpace(safe)) safe = "unknown";
        return Path.Combine(RootDir, safe + ".json");
    }

    /// <summary>
    /// Returns null when the file is missing or when reading or parsing throws. A null Entities
    /// list is replaced with an empty one, so callers can enumerate it without a check.
    /// </summary>
    public static CachedProject? Load(string projectId)
    {
        try
        {
            var p = PathFor(projectId);
            if (!File.Exists(p)) return null;
            // Deserialize returns null for a file containing the JSON literal null, and the null
            // check below allows for that.
            var cached = JsonSerializer.Deserialize<CachedProject>(File.ReadAllText(p), JsonOptions);
            if (cached != null && cached.Entities == null)
                cached.Entities = new List<EntitySummary>();
            return cached;
        }
        catch
        {
            return null;
        }
    }

    public static void Save(CachedProject project)
    {
        // A blank id is rejected before anything is written, because PathFor would map it to the
        // shared "unknown" file.
        if (string.IsNullOrWhiteSpace(project.ProjectId))
            throw new ArgumentException("ProjectId required", nameof(project));
        var p = PathFor(project.ProjectId);
        var json = JsonSerializer.Serialize(project, JsonOptions);
        // The JSON file is written before the index update, so a database failure below cannot
        // stop the file from being saved.
        File.WriteAllText(p, json);
        // Одна запись с координатами (changelog в snapshot). Отдельное зеркало ProjectIndex / refs.json не ведём.
        try
        {
            // Only Kind, Id and Label go to the index, and a null entity list gives an empty set
            // of tuples.
            var entityTuples = (project.Entities ?? new()).Select(e => (e.Kind, e.Id, e.Label)).ToList();
            string? snapJson = null;
            if (project.Snapshot is { } snapEl)
                snapJson = snapEl.GetRawText();
            // Any exception from the index update is swallowed, so Save still completes once the
            // file is on disk.
            ProjectIndexDb.UpsertSyncPull(
                project.ProjectId,
                project.OrgId,
                project.ProjectRev,
                conflict: null,
                snapshotJson: snapJson,
                entityTuples);
        }
        catch
        {
            // локальная БД не должна держать sync
        }
    }

    public static void Clear(string projectId)
    {
        // Only the JSON file is removed; the index database is not touched here.
        var p = PathFor(projectId);
        if (File.Exists(p)) File.Delete(p);
    }

    /// <summary>Snapshot в памяти (cache) или в локальном sync/snapshot.json.</summary>
    public static JsonElement? LoadSnapshotElement(string? projectId)
    {
        // A blank id returns null straight away instead of letting Load fall back to the "unknown"
        // file.
        if (string.IsNullOrWhiteSpace(projectId))
            return null;
        var cached = Load(projectId);
        // A cached snapshot of kind Undefined or Null counts as absent. Clone gives an element
        // that does not depend on the lifetime of the document it came from.
        if (cached?.Snapshot is { } snap && snap.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            return snap.Clone();
        try
        {
            // The sync snapshot.json is consulted only when the cache has no usable snapshot. Read
            // or parse errors are ignored and lead to null.
            if (ProjectWorkspace.IsConfigured)
            {
                var path = Path.Combine(ProjectWorkspace.SyncDir, "snapshot.json");
                if (File.Exists(path))
                {
                    // The document is disposed when this scope ends, which is why the root element
                    // is cloned before it is returned.
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    return doc.RootElement.Clone();
                }
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    /// <summary>Сущности проекта для выбора в IF / PROPERTY BUILDER.</summary>
    public static List<ProjectEntityRef> LoadEntityRefs(string? projectId)
    {
        // The list keeps insertion order. The seen set compares keys case-insensitively, so
        // entries that differ only in case are added once.
        var list = new List<ProjectEntityRef>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddRange(IEnumerable<EntitySummary> src)
        {
            foreach (var e in src)
            {
                // ExtractEntities can add a "settings" entry for cadAxis, and it is left out of
                // the picker list.
                if (string.Equals(e.Kind, "settings", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Name is used in the key, falling back to Label. For example, a var with id "v1"
                // and name "width" gets the key "var|v1|width", so the same entity found in both
                // the cache and snapshot.json appears once.
                var key = $"{e.Kind}|{e.Id}|{e.Name ?? e.Label}";
                if (!seen.Add(key)) continue;
                list.Add(new ProjectEntityRef
                {
                    Kind = e.Kind ?? "",
                    Id = e.Id ?? "",
                    Label = e.Label ?? "",
                    Name = string.IsNullOrWhiteSpace(e.Name) ? null : e.Name,
                });
            }
        }

        // The cached snapshot takes priority, and the cached Entities list is used only when there
        // is no snapshot.
        var cached = Load(projectId);
        if (cached?.Snapshot is { } snap && snap.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            AddRange(ExtractEntities(snap));
        else if (cached?.Entities is { Count: > 0 })
            AddRange(cached.Entities);

        // The sync snapshot.json is then merged in as well. Its entries are subject to the same
        // deduplication, and any read or parse error is ignored.
        try
        {
            if (ProjectWorkspace.IsConfigured)
            {
                var path = Path.Combine(ProjectWorkspace.SyncDir, "snapshot.json");
                if (File.Exists(path))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    AddRange(ExtractEntities(doc.RootElement.Clone()));
                }
            }
        }
        catch
        {
            // ignore
        }

        return list;
    }

    public static List<EntitySummary> ExtractEntities(JsonElement? snapshot)
    {
        var list = new List<EntitySummary>();
        // A null, Undefined or Null snapshot yields an empty list.
        if (snapshot is null || snapshot.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return list;

        var root = snapshot.Value;
        // When the snapshot wraps its content in a "blueprint" object, that object is read instead
        // of the top level.
        if (root.TryGetProperty("blueprint", out var bp) && bp.ValueKind == JsonValueKind.Object)
            root = bp;

        // entities[] — actual consolidated entities: var/const/table/macro/ui.
        // Используем точный kind из DSL/projector чтобы группировка в pickers
        // показывала «Переменная»/«Константа»/«Таблица» вместо общего «var».
        if (root.TryGetProperty("entities", out var entEl) && entEl.ValueKind == JsonValueKind.Array)
        {
            // When the entities array exists, only it is read and the method returns at the end of
            // the loop. The other sections and the settings entry are then not produced.
            foreach (var e in entEl.EnumerateArray())
            {
                var kind = Prop(e, "kind") ?? "entity";
                var id = Prop(e, "id") ?? "";
                var name = Prop(e, "name");
                // Label falls back through name, then key, then id, so it is never null here.
                var label = Prop(e, "label") ?? Prop(e, "name") ?? Prop(e, "key") ?? id;
                // Name fallback: the key comes first. For var, const, table and macro the label is
                // used next. For ui, an id such as "panel.width" passes LooksLikeDslName and is
                // used; otherwise the label is used.
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = Prop(e, "key");
                    if (string.IsNullOrWhiteSpace(name) && (kind == "var" || kind == "const" || kind == "table" || kind == "macro"))
                        name = label;
                    if (string.IsNullOrWhiteSpace(name) && kind == "ui")
                        name = LooksLikeDslName(id) ? id : label;
                }

                list.Add(new EntitySummary
                {
                    Kind = kind,
                    Id = id,
                    Label = label ?? "",
                    Name = name,
                });
            }
            return list;
        }

        // Without an entities array, the list is built section by section: ui widgets, then
        // computation arrays, then macros. A settings entry is placed at the front last.
        if (root.TryGetProperty("ui", out var ui) && ui.TryGetProperty("widgets", out var widgets) && widgets.ValueKind == JsonValueKind.Array)
        {
            foreach (var w in widgets.EnumerateArray())
            {
                // The widget's key, name or id becomes both the Name and the fallback for Id and
                // Label, and "" is used when none is a string.
                var key = Prop(w, "key") ?? Prop(w, "name") ?? Prop(w, "id") ?? "";
                list.Add(new EntitySummary
                {
                    Kind = "ui",
                    Id = Prop(w, "id") ?? key,
                    Label = Prop(w, "label") ?? key,
                    Name = key,
                });
            }
        }

        if (root.TryGetProperty("computation", out var comp))
        {
            AddNamedArray(list, comp, "variables", "var");
            AddNamedArray(list, comp, "constants", "const");
            AddNamedArray(list, comp, "tables", "table");
        }

        if (root.TryGetProperty("macros", out var macros) && macros.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in macros.EnumerateArray())
            {
                // A macro's name falls back to title and then id, and the title is preferred for
                // the Label.
                var name = Prop(m, "name") ?? Prop(m, "title") ?? Prop(m, "id") ?? "";
                list.Add(new EntitySummary
                {
                    Kind = "macro",
                    Id = Prop(m, "id") ?? name,
                    Label = Prop(m, "title") ?? name,
                    Name = name,
                });
            }
        }

        // The cadAxis entry goes to index 0. Only a JSON true shows "true"; any other value,
        // including the string "true", shows "false".
        if (root.TryGetProperty("settings", out var settings) && settings.TryGetProperty("cadAxis", out var cadAxis) &&
            cadAxis.TryGetProperty("enabled", out var en))
        {
            list.Insert(0, new EntitySummary
            {
                Kind = "settings",
                Id = "cadAxis",
                Label = "cadAxis.enabled = " + (en.ValueKind == JsonValueKind.True ? "true" : "false"),
                Name = "cadAxis",
            });
        }

        return list;
    }

    /// <summary>
    /// True only for non-blank strings made up entirely of letters, digits, '.' and '_'. For
    /// example, "panel.width" passes and "a-b" fails.
    /// </summary>
    static bool LooksLikeDslName(string? s) =>
        !string.IsNullOrWhiteSpace(s)
        && !(s.Contains('-') && s.Length > 20)
        && s.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '_');

    /// <summary>
    /// A missing or non-array property adds nothing. Each item's name falls back to key, then id,
    /// and it fills Label and Name, while Id falls back to that name.
    /// </summary>
    static void AddNamedArray(List<EntitySummary> list, JsonElement parent, string prop, string kind)
    {
        if (!parent.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return;
        foreach (var v in arr.EnumerateArray())
        {
            var name = Prop(v, "name") ?? Prop(v, "key") ?? Prop(v, "id") ?? "";
            list.Add(new EntitySummary
            {
                Kind = kind,
                Id = Prop(v, "id") ?? name,
                Label = name,
                Name = name,
            });
        }
    }

    /// <summary>
    /// Returns a value only for string-kinded properties. Numbers, objects and other kinds give
    /// null, so the ?? chains in callers move on to the next candidate.
    /// </summary>
    static string? Prop(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
