namespace Cpq.Core.Workspace;

/// <summary>Локальный пакет проекта для push на сервер: captures + bindings + tasks и базовая ревизия.</summary>
public sealed class LocalPack
{
    public string? BasePackRev { get; set; }
    public string? CapturesJson { get; set; }
    public string? BindingsJson { get; set; }
    public string? TasksJson { get; set; }
}
