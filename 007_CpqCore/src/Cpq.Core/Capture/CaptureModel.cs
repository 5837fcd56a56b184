namespace Cpq.Core.Capture;

/// <summary>
/// Nodes form a flat list. The tree comes only from ParentId, and a root has a null or empty
/// ParentId.
/// </summary>
public sealed class CaptureGraph
{
    public string CaptureId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string CadSystem { get; set; } = "";
    public DateTimeOffset CapturedAtUtc { get; set; }
    public string? SourceNote { get; set; }
    public MasterRef Master { get; set; } = new();
    public List<CaptureNode> Nodes { get; set; } = new();
}
/// <summary>
/// CaptureStore keys a graph in its library by Path, normalized with NormPath and compared
/// case-insensitively.
/// </summary>
public sealed class MasterRef
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string? ContentHash { get; set; }
    public string? Rev { get; set; }
}
public sealed class CaptureNode
{
    public string Id { get; set; } = "";
    public string? ParentId { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? FilePath { get; set; }
    public int? InstanceIndex { get; set; }
    public bool Captured { get; set; } = true;
    public List<CadParameter> Parameters { get; set; } = new();
}
public sealed class CadParameter
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Value { get; set; }
    public string? Unit { get; set; }
    public string? CadType { get; set; }
    public string? FragmentName { get; set; }
}
public sealed class CaptureLibrary
{
    public string ProjectId { get; set; } = "";
    public string? PrimaryMasterPath { get; set; }
    public List<CaptureGraph> Models { get; set; } = new();
}
public sealed class BindingMap
{
    public string ProjectId { get; set; } = "";
    public string? CaptureId { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public List<ParamBinding> Bindings { get; set; } = new();
}
/// <summary>Ok must stay 0 (bindings read without "health" are applied); the add-ins' Unknown/Bound/Healthy mean Ok.</summary>
public enum BindingHealth { Ok, OK = Ok, Bound = Ok, Healthy = Ok, Unknown = Ok, BrokenCad, BrokenEntity }
/// <summary>
/// CadParameterId can be overwritten by BindingRemapper when the parameter is found again by
/// CadAddress. Health defaults to Ok.
/// </summary>
public sealed class ParamBinding
{
    public string Id { get; set; } = "";
    public string CaptureNodeId { get; set; } = "";
    public string CadParameterId { get; set; } = "";
    public string? CadAddress { get; set; }
    public string? ParamKind { get; set; }
    public string? TargetKind { get; set; }
    public string? TargetKey { get; set; }
    public string? Expression { get; set; }
    public string? UnitsPolicy { get; set; }
    public string? Comment { get; set; }
    public BindingHealth Health { get; set; }
    public string? HealthDetail { get; set; }
}
/// <summary>Project entity (ui/var/const/table/macro…) a binding targets; Cpq.Cad.EntitySummary derives from it.</summary>
public class ProjectEntityRef
{
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Name { get; set; }
}
public interface ICaptureSource { CaptureGraph CaptureStructure(string projectId); }
