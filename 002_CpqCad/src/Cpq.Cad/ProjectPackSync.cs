/*
 * Keeps a project's captures, bindings and generation tasks in step between the local index
 * database and the server as one pack. RunAsync pushes first when the index is marked dirty,
 * asking the user what to do on a conflict. It then always pulls using the last known pack
 * revision. A changed pull is applied to the index, and WriteMirrorsFromIndex rewrites the JSON
 * files from it. Server failures are returned as "; "-joined status text rather than thrown.
 * profile.LastPackRev is updated in place and not saved here.
 */
using System.Windows.Forms;

namespace Cpq.Cad;

/// <summary>Синхронизация captures + bindings пакетом между ПК и сервером.</summary>
public static class ProjectPackSync
{
    /// <summary>
    /// A missing ProjectId or DeviceToken returns a short message without touching the index or the
    /// server.
    /// </summary>
    public static async System.Threading.Tasks.Task<string> RunAsync(CadAxisClient client, DeviceProfile profile,
        IWin32Window? owner = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(profile.ProjectId))
            return "projectId required";
        if (string.IsNullOrWhiteSpace(profile.DeviceToken))
            return "deviceToken required";

        // The index must be opened before any of the ProjectIndexDb calls below.
        Core.Workspace.ProjectIndexDb.EnsureOpened();
        var pid = profile.ProjectId;
        var messages = new List<string>();

        if (Core.Workspace.ProjectIndexDb.IsLocalDirty(pid))
        {
            var local = Core.Workspace.ProjectIndexDb.BuildLocalPack(pid);
            // Only sections the index pack left null are filled from the files on disk. Each
            // helper returns null on empty data or an error, so such sections are sent as null.
            local.CapturesJson ??= TrySerializeCaptures(pid);
            local.BindingsJson ??= TrySerializeBindings(pid);
            local.TasksJson ??= TrySerializeTasks(pid);
            // The pack's base revision is sent with the push. A Conflict result means the server
            // rejected it, and its PackRev is used for the overwrite retry.
            var push = await client.PutPackAsync(pid, profile.DeviceToken,
                local.BasePackRev, local.CapturesJson, local.BindingsJson, local.TasksJson, ct).ConfigureAwait(false);

            if (push.Ok && !string.IsNullOrWhiteSpace(push.PackRev))
            {
                Core.Workspace.ProjectIndexDb.MarkPushOk(pid, push.PackRev);
                profile.LastPackRev = push.PackRev;
                messages.Add("push ok");
            }
            else if (push.Conflict)
            {
                // Without an owner window no dialog is shown, and the conflict resolves to Pull,
                // so the local changes are not pushed.
                PackConflictChoice choice = owner == null
                    ? PackConflictChoice.Pull
                    : PackConflictDialog.Ask(owner, true);
                if (choice == PackConflictChoice.Cancel)
                {
                    messages.Add("conflict cancelled");
                    return string.Join("; ", messages);
                }

                if (choice == PackConflictChoice.Push)
                {
                    // Retries with the revision from the conflict response as the base,
                    // overwriting the server pack with the same local payload.
                    push = await client.PutPackAsync(pid, profile.DeviceToken, push.PackRev,
                        local.CapturesJson, local.BindingsJson, local.TasksJson, ct).ConfigureAwait(false);
                    if (push.Ok && !string.IsNullOrWhiteSpace(push.PackRev))
                    {
                        Core.Workspace.ProjectIndexDb.MarkPushOk(pid, push.PackRev);
                        profile.LastPackRev = push.PackRev;
                        messages.Add("push overwrite ok");
                    }
                    else
                    {
                        messages.Add("push overwrite: " + (push.Message ?? "failed"));
                    }
                }
                else
                {
                    // Choosing Pull skips the push, and the pull below may replace the local index
                    // contents with the server pack.
                    messages.Add("push conflict — pulling server pack");
                }
            }
            else
            {
                // Other push failures are recorded, and the pull still runs.
                messages.Add("push: " + (push.Message ?? "failed"));
            }
        }

        // Uses the revision from this run's push or an earlier sync, falling back to the index's
        // stored revision.
        var pull = await client.GetPackAsync(pid, profile.DeviceToken,
            profile.LastPackRev ?? Core.Workspace.ProjectIndexDb.GetPackRev(pid), ct).ConfigureAwait(false);
        // The pack is applied only when the server reports a change with a payload. An Ok, changed
        // response without a payload adds no message.
        if (pull.Ok && !pull.Unchanged && pull.HasPayload)
        {
            // A missing revision is stored as "0".
            Core.Workspace.ProjectIndexDb.ApplyRemotePack(pid, pull.PackRev ?? "0",
                pull.CapturesJson, pull.BindingsJson, pull.TasksJson);
            WriteMirrorsFromIndex(pid);
            profile.LastPackRev = pull.PackRev;
            messages.Add("pack pull ok");
        }
        else if (pull.Ok && pull.Unchanged)
        {
            messages.Add("pack unchanged");
        }
        else if (!pull.Ok)
        {
            messages.Add("pack: " + (pull.Message ?? "failed"));
        }

        return string.Join("; ", messages);
    }

    /// <summary>Зеркало из index (mirror).</summary>
    public static void WriteMirrorsFromIndex(string projectId)
    {
        try
        {
            var json = Core.Workspace.ProjectIndexDb.TryGetCapturesJson(projectId);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var lib = System.Text.Json.JsonSerializer.Deserialize<Core.Capture.CaptureLibrary>(json, Core.Archive.CpqJson.Options);
                if (lib != null)
                {
                    // The library is stamped with the given projectId before it is written,
                    // whatever the stored JSON said.
                    lib.ProjectId = projectId;
                    File.WriteAllText(CaptureStore.LibraryPathFor(projectId), System.Text.Json.JsonSerializer.Serialize(lib, Core.Archive.CpqJson.Options));
                    // The primary capture is the model matching PrimaryMasterPath, or else the
                    // first model. Nothing is written when the library has no models.
                    var primary = CaptureStore.FindByMasterPath(lib, lib.PrimaryMasterPath)
                                  ?? lib.Models?.FirstOrDefault();
                    if (primary != null)
                        Core.Capture.CaptureSerializer.WriteFile(CaptureStore.PathFor(projectId), primary);
                }
            }
        }
        catch { }

        try
        {
            var b = Core.Workspace.ProjectIndexDb.TryGetBindingsJson(projectId);
            if (!string.IsNullOrWhiteSpace(b))
                File.WriteAllText(BindingsStore.PathFor(projectId), b);
        }
        catch { }

        try
        {
            var t = Core.Workspace.ProjectIndexDb.TryGetTasksJson(projectId);
            if (!string.IsNullOrWhiteSpace(t))
                File.WriteAllText(GenerationTasksStore.PathFor(projectId), t);
        }
        catch { }
    }

    private static string? TrySerializeCaptures(string projectId)
    {
        try
        {
            var lib = CaptureStore.LoadLibrary(projectId);
            // An empty library serializes to null, so it is left out of the pack instead of being
            // sent as empty.
            return lib.Models == null || lib.Models.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(lib, Core.Archive.CpqJson.Options);
        }
        catch
        {
            return null;
        }
    }

    private static string? TrySerializeBindings(string projectId)
    {
        try
        {
            var b = BindingsStore.Load(projectId);
            return b == null ? null : Core.Capture.CaptureSerializer.ToJsonBindings(b);
        }
        catch
        {
            return null;
        }
    }

    private static string? TrySerializeTasks(string projectId)
    {
        try
        {
            var tasks = GenerationTasksStore.Load(projectId);
            return tasks == null ? null : System.Text.Json.JsonSerializer.Serialize(tasks, Core.Archive.CpqJson.Options);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>Snapshot проекта в памяти.</summary>
public sealed class CachedProject
{
    public string OrgId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    /// <summary>
    /// Starts at "0" until a snapshot supplies a revision.
    /// </summary>
    public string ProjectRev { get; set; } = "0";
    public List<EntitySummary> Entities { get; set; } = [];
    public DateTimeOffset SyncedAtUtc { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Null when no snapshot JSON has been attached.
    /// </summary>
    public System.Text.Json.JsonElement? Snapshot { get; set; }
}

/// <summary>Сущность для списка в окне загрузки.</summary>
public sealed class EntitySummary : Cpq.Core.Capture.ProjectEntityRef
{
}
