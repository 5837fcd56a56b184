namespace Cpq.Core.Workspace;

/// <summary>Манифест папки проекта: project.lfw.json (кто владелец проекта и последняя ревизия sync).</summary>
public sealed class WorkspaceManifest
{
    public string? OrgId { get; set; }
    public string? ProjectId { get; set; }
    public string? DisplayName { get; set; }
    public string? LastProjectRev { get; set; }
}
