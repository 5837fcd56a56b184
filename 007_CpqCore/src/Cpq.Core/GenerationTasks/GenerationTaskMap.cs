/*
 * Plain data classes for a project's generation task map. The map holds an ordered list of tasks,
 * and each task carries its type, phase, loop count, free-form properties and conditions. Each
 * condition is described by its kind, a source key, an expected value or an expression.
 */
using System.Collections.Generic;

namespace Cpq.Core.GenerationTasks;

/// <summary>Карта задач генерации проекта.</summary>
public sealed class GenerationTaskMap
{
    public string SchemaVersion { get; set; } = "1";
    public string ProjectId { get; set; } = "";
    public string? CaptureId { get; set; }
    public System.DateTimeOffset UpdatedAtUtc { get; set; }
    public List<CadGenTask> Tasks { get; set; } = new();
}

public sealed class CadGenTask
{
    public string Id { get; set; } = "";
    /// <summary>Canonical type из <see cref="TaskCatalog"/>; по умолчанию <c>NoOp</c>.</summary>
    public string Type { get; set; } = "NoOp";
    public string ContextKind { get; set; } = "modelSpecific"; // modelSpecific | general
    public string Phase { get; set; } = "postDrive";
    public string? TargetType { get; set; } // SolidModel | Drawing | Assembly
    public string? ComponentId { get; set; }
    public string? DisplayName { get; set; }
    public int LoopCount { get; set; } = 1;
    /// <summary>
    /// Property keys are looked up ignoring case, so two keys that differ only in case collide.
    /// </summary>
    public Dictionary<string, string> Properties { get; set; } =
        new(System.StringComparer.OrdinalIgnoreCase);
    public List<TaskCondition> Conditions { get; set; } = new();
}

public sealed class TaskCondition
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "expr"; // expr | propEquals | propIn
    public string? SourceKey { get; set; }
    public string? Expected { get; set; }
    public string? Expression { get; set; }
}
