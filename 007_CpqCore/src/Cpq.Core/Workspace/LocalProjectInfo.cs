namespace Cpq.Core.Workspace;

/// <summary>Папка проекта на этом ПК (строка списка «Проекты»).</summary>
public sealed class LocalProjectInfo
{
    public bool HasDb { get; set; }
    public string Root { get; set; } = "";
    public string? OrgId { get; set; }
    public string ProjectId { get; set; } = "";
    public string DisplayName { get; set; } = "";
}
