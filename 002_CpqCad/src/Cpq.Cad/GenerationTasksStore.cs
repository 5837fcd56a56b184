/*
 * Stores a project's generation task map as indented camelCase JSON. Load reads the project index
 * database first and falls back to a per-project file, and Save writes the file and then the
 * database. The directory is the configured project workspace, or otherwise a per-user local
 * folder. A file-read map is copied into the database without being marked dirty, while Save marks
 * it dirty. A database failure in either path still leaves the file as the source. CreateDemo
 * builds a sample map with two tasks and does not save it.
 */
using System.Text.Json;
using Cpq.Core;
using Cpq.Core.GenerationTasks;
using Cpq.Core.Workspace;

namespace Cpq.Cad;

/// <summary>Локальное хранение Tasks Map проекта на диске CAD.</summary>
public static class GenerationTasksStore
{
    /// <summary>
    /// Null properties are left out on write, so unset optional task fields are absent from the
    /// JSON rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static string RootDir
    {
        get
        {
            if (ProjectWorkspace.IsConfigured)
            {
                var ws = ProjectWorkspace.TasksDir;
                return ws;
            }

            // This fallback folder is created on every read of the property, so callers can write
            // to it at once; the workspace branch above returns its path without creating it.
            var dir = Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "tasks");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// On all platforms '/' is an invalid file-name character, so an id "a/b" maps to
    /// "a_b.tasks.json".
    /// </summary>
    public static string PathFor(string projectId) =>
        Path.Combine(RootDir, Sanitize(projectId) + ".tasks.json");

    public static GenerationTaskMap? Load(string projectId)
    {
        try
        {
            // A blank database value falls through to the file, and so does any exception from the
            // lookup or from deserializing the stored JSON.
            var fromDb = ProjectIndexDb.TryGetTasksJson(projectId);
            if (!string.IsNullOrWhiteSpace(fromDb))
                return JsonSerializer.Deserialize<GenerationTaskMap>(fromDb, Options);
        }
        catch { /* fall through */ }

        var path = PathFor(projectId);
        if (!File.Exists(path)) return null;
        var json = File.ReadAllText(path);
        try
        {
            // Seeds the database with the file content. markDirty is false because the file
            // already holds it. Any failure is ignored and the file result is returned anyway.
            ProjectIndexDb.UpsertTasksJson(projectId, json, markDirty: false);
        }
        catch { }
        return JsonSerializer.Deserialize<GenerationTaskMap>(json, Options);
    }

    public static void Save(GenerationTaskMap map)
    {
        // The timestamp is set on the caller's own map object before serializing, so the caller
        // sees the new time too.
        map.UpdatedAtUtc = DateTimeOffset.UtcNow;
        var json = JsonSerializer.Serialize(map, Options);
        File.WriteAllText(PathFor(map.ProjectId), json);
        try
        {
            // The file is already written at this point. Only InvalidOperationException is caught
            // here; any other database exception propagates after the file write.
            ProjectIndexDb.UpsertTasksJson(map.ProjectId, json, markDirty: true);
        }
        catch (InvalidOperationException) { /* БД проекта не открыта — только файл */ }
    }

    /// <summary>
    /// Its dims value refers to ui:width and var:v_height, the same keys
    /// JobClient.EnqueueLocalApply uses when a job carries no computed values.
    /// </summary>
    public static GenerationTaskMap CreateDemo(string projectId, string? captureId = null)
    {
        return new GenerationTaskMap
        {
            ProjectId = projectId,
            CaptureId = captureId,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            Tasks = new List<CadGenTask>
            {
                new()
                {
                    Id = "t_post_noop",
                    Type = "NoOp",
                    ContextKind = "typeSpecific",
                    TargetType = "assembly",
                    Phase = "postDrive",
                    LoopCount = 1,
                    DisplayName = "Demo Post Drive NoOp",
                },
                new()
                {
                    Id = "t_drive_dims",
                    Type = "DriveMultipleDimensions",
                    ContextKind = "modelSpecific",
                    ComponentId = "n_root",
                    Phase = "preDrive",
                    LoopCount = 1,
                    DisplayName = "Drive root dims",
                    Properties = new Dictionary<string, string>
                    {
                        ["dims"] = "OverallWidth={ui:width}|OverallHeight={var:v_height}",
                    },
                },
            },
        };
    }

    private static string Sanitize(string id)
    {
        // Each invalid file-name character becomes '_', so different ids can map to the same file
        // name.
        foreach (var c in Path.GetInvalidFileNameChars())
            id = id.Replace(c, '_');
        return id;
    }
}
