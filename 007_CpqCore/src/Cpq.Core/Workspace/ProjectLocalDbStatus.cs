/*
 * Result of opening the project database or of a status query: success and open flags, error and
 * message text, database path, and the local-changes flag.
 */
namespace Cpq.Core.Workspace;

/// <summary>Результат открытия / состояние локальной БД проекта (project.lfw.db).</summary>
public sealed class ProjectLocalDbStatus
{
    public bool Ok { get; set; }
    public bool Open { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public string? DbPath { get; set; }
    public bool LocalDirty { get; set; }
}
