namespace Cpq.Core.Workspace;

public sealed class LocalProjectInfo { public bool HasDb { get; set; } public string Root { get; set; } = ""; public string? OrgId { get; set; } public string ProjectId { get; set; } = ""; public string DisplayName { get; set; } = ""; }
public sealed class ProjectLocalDbStatus { public bool Ok { get; set; } public bool Open { get; set; } public string? Error { get; set; } public string? Message { get; set; } public string? DbPath { get; set; } public bool LocalDirty { get; set; } }
public sealed class WorkspaceManifest { public string? OrgId { get; set; } public string? ProjectId { get; set; } public string? LastProjectRev { get; set; } }
public static class ProjectWorkspace
{
    public static bool IsConfigured => false;
    public static string? Root => null;
    public static string CapturesDir => "";
    public static string BindingsDir => "";
    public static string TasksDir => "";
    public static string SyncDir => "";
    public static void SetRoot(string? root) { }
    public static void EnsureLayout(string root) { }
    public static string SuggestDefaultRoot(string? orgId, string? projectId) => "";
    public static WorkspaceManifest? TryLoadManifest(string root) => null;
    public static void WriteSyncSnapshot(string json) { }
}
public static class ProjectLocalDb
{
    public static bool IsOpen => false;
    public static ProjectLocalDbStatus CreateOrOpen(string root, string? orgId, string? projectId, string? displayName) => new();
    public static ProjectLocalDbStatus Open(string root) => new();
    public static ProjectLocalDbStatus OpenFromCurrentWorkspace(string? projectId) => new();
    public static ProjectLocalDbStatus StatusFor(string? projectId) => new();
}
public static class LocalProjectCatalog
{
    public static string ProjectsRoot => "";
    public static LocalProjectInfo? FromFolder(string folder) => null;
    public static List<LocalProjectInfo> Scan(string? root, int maxDepth) => new();
}
public sealed class LocalPack { public string? BasePackRev { get; set; } public string? CapturesJson { get; set; } public string? BindingsJson { get; set; } public string? TasksJson { get; set; } }
public static class ProjectIndexDb
{
    public static string? TryGetCapturesJson(string projectId) => null;
    public static string? TryGetBindingsJson(string projectId) => null;
    public static string? TryGetTasksJson(string projectId) => null;
    public static void UpsertCapturesJson(string projectId, string json, string? primaryMasterPath, bool syncPending) { }
    public static void UpsertBindingsJson(string projectId, string json, bool setAsActive) { }
    public static void UpsertTasksJson(string projectId, string json, bool markDirty) { }
    public static void EnsureOpened() { }
    public static bool IsLocalDirty(string projectId) => false;
    public static LocalPack BuildLocalPack(string projectId) => new();
    public static void MarkPushOk(string projectId, string packRev) { }
    public static string? GetPackRev(string projectId) => null;
    public static void ApplyRemotePack(string projectId, string packRev, string? capturesJson, string? bindingsJson, string? tasksJson) { }
    public static void UpsertSyncPull(string projectId, string? orgId, string? projectRev, string? conflict, string? snapshotJson, IEnumerable<(string Kind, string Id, string Label)> entities) { }
}
