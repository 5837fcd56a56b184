using System.Text.Json;
using System.Text.Json.Serialization;
using Cpq.Core.GenerationTasks;

namespace Cpq.Core.Generate;

public sealed class ApplyJobDocument
{
    public string SchemaVersion { get; set; } = "1";
    public string JobId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string? CapturePath { get; set; }
    public string? BindingsPath { get; set; }
    public string Mode { get; set; } = "run";
    /// <summary>full | part | subtree | selection. Session targets this node; missing intents nodes become MasterCopy unchanged.</summary>
    public string Scope { get; set; } = "full";
    /// <summary>Global redirect target id (part / subtree root), or explicit selection list.</summary>
    public List<string> NodeIds { get; set; } = new();
    public Dictionary<string, string> ComputedValues { get; set; } = new();
    public string ErrorPolicy { get; set; } = "failFast";
    public string? PlatformJobId { get; set; }
    public string? TasksPath { get; set; }
    public List<CadGenTask>? Tasks { get; set; }

    /// <summary>
    /// Derived from Scope and never serialized. Any value other than "full" (including empty)
    /// counts as partial.
    /// </summary>
    [JsonIgnore]
    public bool IsPartialScope =>
        !string.Equals(Scope, "full", StringComparison.OrdinalIgnoreCase);
}

public static class PlanScopeUtil
{
    public static PlanRequest FromStrings(string? scope, IEnumerable<string>? nodeIds)
    {
        var r = new PlanRequest();
        // Blank ids are dropped and the rest trimmed, so " a ", "" and "b" become ["a","b"].
        var ids = (nodeIds ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
        r.NodeIds = ids;
        switch ((scope ?? "full").Trim().ToLowerInvariant())
        {
            case "part":
            case "thispart":
            case "this-part":
                r.Scope = PlanScopeType.Part;
                break;
            case "subtree":
            case "to-here":
            case "tohere":
                r.Scope = PlanScopeType.Subtree;
                break;
            case "selection":
            case "sel":
                r.Scope = PlanScopeType.Selection;
                break;
            // Unknown or missing scope falls back to Full, and any supplied node ids are
            // discarded.
            default:
                r.Scope = PlanScopeType.Full;
                r.NodeIds = new List<string>();
                break;
        }
        return r;
    }

    public static string ToJobScope(PlanScopeType scope) => scope switch
    {
        PlanScopeType.Part => "part",
        PlanScopeType.Subtree => "subtree",
        PlanScopeType.Selection => "selection",
        _ => "full",
    };
}

public static class ApplyJobIO
{
    /// <summary>
    /// Reading uses the same options, and case-insensitive matching is not enabled, so job files
    /// must use camelCase keys. Null properties are omitted on write.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string PendingDir
    {
        get
        {
            var d = Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "apply-jobs", "pending");
            // The directory is created on every access, so callers never see a missing folder.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    public static string DoneDir
    {
        get
        {
            var d = Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "apply-jobs", "done");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    public static string WritePending(ApplyJobDocument job)
    {
        if (string.IsNullOrWhiteSpace(job.JobId))
            job.JobId = "job_" + Guid.NewGuid().ToString("N").Substring(0, 10);
        // A job with an existing JobId overwrites its earlier pending file.
        var path = Path.Combine(PendingDir, job.JobId + ".apply.json");
        File.WriteAllText(path, JsonSerializer.Serialize(job, Options));
        return path;
    }

    public static ApplyJobDocument? Read(string path)
        => JsonSerializer.Deserialize<ApplyJobDocument>(File.ReadAllText(path), Options);

    public static void MarkDone(string pendingPath, string? resultNote)
    {
        var name = Path.GetFileName(pendingPath);
        var dest = Path.Combine(DoneDir, name);
        // Any earlier done file with the same name is removed first, because File.Move fails when
        // the destination exists.
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(pendingPath, dest);
        if (!string.IsNullOrEmpty(resultNote))
        {
            // The note is stored beside the done file as "<name>.result.txt".
            File.WriteAllText(dest + ".result.txt", resultNote);
            // Also record for CLI / smoke test (stable path, avoids MCP roundtrip).
            WriteLastResult(resultNote);
        }
    }

    /// <summary>Итог задания: из очереди — в выполненные (и при ошибке, чтобы не блокировать следующие), иначе только lastResult.</summary>
    public static void Finish(string pendingPath, bool moveToDone, string note)
    {
        // Moving to done removes the file from the pending folder. Without the move, the job stays
        // pending and only the last result is updated.
        if (moveToDone)
            MarkDone(pendingPath, note);
        else
            WriteLastResult(note);
    }

    /// <summary>Last engine apply result. `cad-desktop pending-last-result`.</summary>
    public static string LastResultPath
    {
        get
        {
            var d = Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "apply-jobs");
            Directory.CreateDirectory(d);
            return Path.Combine(d, "last-result.txt");
        }
    }

    public static void WriteLastResult(string note)
    {
        // The first line is a universal sortable timestamp; the note follows on the next line.
        File.WriteAllText(LastResultPath, DateTimeOffset.Now.ToString("u") + Environment.NewLine + note);
    }

    public static string? ReadLastResult()
        => File.Exists(LastResultPath) ? File.ReadAllText(LastResultPath) : null;
}
