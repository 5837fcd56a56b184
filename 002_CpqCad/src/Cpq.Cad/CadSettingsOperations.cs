/*
 * Backs the CAD settings screen. Each public call reads the current device profile through the
 * supplied getter, performs one settings action, and returns a freshly built view snapshot with
 * optional toast or alert text. Profile changes are written to DeviceProfileStore first and then
 * handed back through the setter, so the stored file and the owner's copy agree. RunActionAsync
 * dispatches named actions to pairing, project sync, workspace selection, viewer launch, token
 * reset and the demo job queue. Connection and job status lines live in fields between calls, so
 * the next view still shows the latest monitor detail and job outcome.
 */
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Cpq.Core;
using Cpq.Core.Workspace;
using Cpq.UI;

namespace Cpq.Cad;

/// <summary>
/// Keeps no profile of its own. Every operation fetches the profile through the getter, so a view
/// built at any time reflects what the owner currently holds.
/// </summary>
internal sealed class CadSettingsOperations
{
    private readonly Form _owner;
    /// <summary>
    /// Getter and setter for the owner's current profile. Operations mutate the returned instance
    /// in place and pass it back through the setter after saving it.
    /// </summary>
    private readonly Func<DeviceProfile> _getProfile;
    private readonly Action<DeviceProfile> _setProfile;
    private readonly ConnectionMonitor _monitor;
    /// <summary>
    /// Invoked after the workspace root or the synced project data changes, so the owner can react
    /// to the new state.
    /// </summary>
    private readonly Action _onWorkspaceChanged;
    /// <summary>
    /// Last connection state and the connection and job status lines. They persist between calls
    /// and are only copied into the view, never recomputed from the profile.
    /// </summary>
    private ConnectionState _connState;
    private string _jobInfo = "Задание: —";
    private string _connDetail = "Проверка связи: —";

    public CadSettingsOperations(
        Form owner,
        Func<DeviceProfile> getProfile,
        Action<DeviceProfile> setProfile,
        ConnectionMonitor monitor,
        Action onWorkspaceChanged)
    {
        _owner = owner;
        _getProfile = getProfile;
        _setProfile = setProfile;
        _monitor = monitor;
        _onWorkspaceChanged = onWorkspaceChanged;
    }

    /// <summary>
    /// Called by the owner when a connection check finishes. It stores the state and detail for the
    /// next BuildView, which shows the state as its enum name.
    /// </summary>
    public void SetConnectionDetail(ConnectionState state, string detail)
    {
        _connState = state;
        _connDetail = "Проверка связи: " + detail;
    }

    /// <summary>
    /// Rebuilds the whole view from the current profile on every call. ReadProjectStoreUi supplies
    /// the sync line and entity list and never throws. Paired is true for any non-empty token,
    /// including tokens starting with local-, which the sync and job actions still refuse.
    /// </summary>
    public CadSettingsViewDto BuildView()
    {
        var p = _getProfile();
        var (syncInfo, entities) = ReadProjectStoreUi(p);
        return new CadSettingsViewDto
        {
            ApiBaseUrl = p.ApiBaseUrl ?? "",
            OrgId = p.OrgId ?? "",
            ProjectId = p.ProjectId ?? "",
            DeviceName = string.IsNullOrWhiteSpace(p.DeviceName) ? Environment.MachineName : p.DeviceName,
            HideLegacyOrgProject = CadAxisProdPairing.HideLegacyOrgProject(p.ApiBaseUrl),
            StatusText = StatusText(p),
            Paired = !string.IsNullOrEmpty(p.DeviceToken),
            ConnectionDetail = _connDetail,
            ConnectionState = _connState.ToString(),
            SyncInfo = syncInfo,
            JobInfo = _jobInfo,
            Entities = entities
        };
    }

    /// <summary>
    /// Trims the inputs. A blank device name falls back to the machine name, so the stored name is
    /// never empty.
    /// </summary>
    public CadSettingsViewDto SaveFields(string apiBaseUrl, string orgId, string projectId, string deviceName)
    {
        var p = _getProfile();
        p.ApiBaseUrl = apiBaseUrl.Trim();
        p.OrgId = orgId.Trim();
        p.ProjectId = projectId.Trim();
        p.DeviceName = string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName.Trim();
        // Saved before the setter runs, then the view is rebuilt from the same instance.
        DeviceProfileStore.Save(p);
        _setProfile(p);
        return BuildView();
    }

    /// <param name="pairCode">SES-… из ЛК; org/project могут быть пустыми.</param>
    public async Task<CadSettingsActionResultDto> RunActionAsync(string action, string? pairCode, string? folderPath)
    {
        // Action names are matched exactly and case-sensitively. close only rebuilds the view, and
        // any unlisted name throws InvalidOperationException instead of returning a result.
        switch (action)
        {
            case "close":
                return new CadSettingsActionResultDto { View = BuildView() };

            case "pair":
                return await PairAsync(pairCode);

            case "sync":
                return await SyncAsync();

            case "workspace":
                return PickWorkspace(folderPath);

            case "viewer":
                // The toast appears only when a viewer executable was found and started. Otherwise
                // LaunchViewer has already shown its own message box.
                return new CadSettingsActionResultDto { View = BuildView(), Toast = LaunchViewer() ? "Viewer запущен" : null };

            case "clearToken":
                return ClearToken();

            case "queueDemo":
                return await EnqueueDemoAsync();

            case "pollJob":
                return await PollJobAsync();

            default:
                throw new InvalidOperationException("Unknown settings action: " + action);
        }
    }

    /// <summary>
    /// Requires an API address and a non-blank code before any network call. Org and project may be
    /// blank; they are filled from the server reply when it returns them.
    /// </summary>
    private async Task<CadSettingsActionResultDto> PairAsync(string? pairCode)
    {
        var result = new CadSettingsActionResultDto();
        var p = _getProfile();

        if (string.IsNullOrWhiteSpace(p.ApiBaseUrl))
        {
            result.Alert = "Укажите адрес API.";
            result.View = BuildView();
            return result;
        }

        var code = pairCode ?? "";
        if (string.IsNullOrWhiteSpace(code))
        {
            result.Alert = "Введите код привязки.";
            result.View = BuildView();
            return result;
        }

        try
        {
            using var client = new CadAxisClient(p.ApiBaseUrl);
            var pair = await CadAxisPairing.RunAsync(client, code, p.OrgId, p.ProjectId, p.DeviceName);
            // Success needs the HTTP call, the server flag and a non-blank token together.
            // Anything else, including an exception from the client, falls through to the single
            // failure alert below, and the profile is left unchanged.
            if (pair.HttpOk && pair.Ok && !string.IsNullOrWhiteSpace(pair.DeviceToken))
            {
                p.DeviceToken = pair.DeviceToken;
                p.LastPairedUtc = DateTimeOffset.UtcNow;
                // Server values override local ones only when present, so a reply without org or
                // project keeps what the user typed.
                if (!string.IsNullOrWhiteSpace(pair.OrgId)) p.OrgId = pair.OrgId;
                if (!string.IsNullOrWhiteSpace(pair.ProjectId)) p.ProjectId = pair.ProjectId;
                if (!string.IsNullOrWhiteSpace(pair.ProjectRev)) p.LastProjectRev = pair.ProjectRev;
                DeviceProfileStore.Save(p);
                _setProfile(p);
                // The monitor is ticked after the new token is stored. The workspace check result
                // is not used here; the change callback runs either way.
                await _monitor.TickAsync();
                EnsureProjectWorkspace(p);
                _onWorkspaceChanged();
                result.Toast = "Привязка выполнена";
                result.View = BuildView();
                return result;
            }
        }
        catch
        {
        }

        result.Alert = "Привязка не удалась. Локальный токен не создан.";
        result.View = BuildView();
        return result;
    }

    /// <summary>
    /// Requires an API address and a project id, and rejects tokens beginning with local- in any
    /// letter case. It then asks the server for changes since LastProjectRev.
    /// </summary>
    private async Task<CadSettingsActionResultDto> SyncAsync()
    {
        var result = new CadSettingsActionResultDto();
        var p = _getProfile();

        if (string.IsNullOrWhiteSpace(p.ApiBaseUrl) || string.IsNullOrWhiteSpace(p.ProjectId))
        {
            result.Alert = "Укажите адрес API и проект.";
            result.View = BuildView();
            return result;
        }

        if (!string.IsNullOrEmpty(p.DeviceToken) &&
            p.DeviceToken.StartsWith("local-", StringComparison.OrdinalIgnoreCase))
        {
            result.Alert = "Локальный токен не синхронизируется с Web.\n" +
                           "Привяжите устройство к API (код привязки).";
            result.View = BuildView();
            return result;
        }

        try
        {
            using var client = new CadAxisClient(p.ApiBaseUrl);
            var sync = await client.SyncAsync(p.ProjectId, p.LastProjectRev, p.DeviceToken);
            // A server-side failure is reported as a toast, not an alert, and nothing local is
            // changed.
            if (!sync.HttpOk || !sync.Ok)
            {
                result.Toast = "Ошибка синхронизации: " + sync.Message;
                result.View = BuildView();
                return result;
            }

            // The workspace must exist before anything is cached. If it does not, the fetched data
            // is dropped and LastProjectRev stays old, so the next sync asks from the same
            // revision again.
            if (!EnsureProjectWorkspace(p))
            {
                result.Toast = "Папка проекта не выбрана — данные не сохранены в workspace";
                result.View = BuildView();
                return result;
            }

            var entities = ProjectStore.ExtractEntities(sync.Snapshot);
            // The cache stores the project id and revision from the reply, with org taken from the
            // profile.
            ProjectStore.Save(new CachedProject
            {
                OrgId = p.OrgId,
                ProjectId = sync.ProjectId,
                ProjectRev = sync.ProjectRev,
                SyncedAtUtc = DateTimeOffset.UtcNow,
                Message = sync.Message,
                Snapshot = sync.Snapshot,
                Entities = entities
            });

            if (sync.Snapshot is { } snap)
            {
                // Writing the raw snapshot into the workspace is best effort; a failure here does
                // not stop the sync.
                try { ProjectWorkspace.WriteSyncSnapshot(snap.GetRawText()); } catch { /* ignore */ }
            }

            p.LastProjectRev = sync.ProjectRev;
            // Optional reply values that come back null keep the previously stored ones. For
            // example, a reply without PackRev leaves the earlier pack revision in place.
            p.LastPackRev = sync.PackRev ?? p.LastPackRev;
            p.LastTemplateVersion = sync.TemplateVersion ?? p.LastTemplateVersion;
            p.LastPayloadHash = sync.PayloadHash ?? p.LastPayloadHash;
            DeviceProfileStore.Save(p);
            _setProfile(p);

            BindingHealthAfterSync.Run(p.ProjectId);

            string packPart = "";
            // Pack sync has its own catch, so a pack error only becomes part of the toast, e.g.
            // "Синхронизировано rev=12 (pack: …)", while the project sync still counts as done.
            // ConfigureAwait(true) keeps the continuation on the form's UI context.
            try
            {
                packPart = await ProjectPackSync.RunAsync(client, p, _owner).ConfigureAwait(true);
                // Saved again after the pack step, which receives the profile instance, so
                // anything it set on the profile is persisted.
                DeviceProfileStore.Save(p);
                _setProfile(p);
            }
            catch (Exception pex)
            {
                packPart = "pack: " + pex.Message;
            }

            _onWorkspaceChanged();

            result.Toast = "Синхронизировано rev=" + sync.ProjectRev +
                (string.IsNullOrWhiteSpace(packPart) ? "" : " (" + packPart + ")");
        }
        catch (Exception ex)
        {
            // Any exception from the client or the local stores before this point lands here; the
            // view is still rebuilt below.
            result.Toast = "Синхронизация недоступна: " + ex.Message;
        }

        result.View = BuildView();
        return result;
    }

    /// <summary>
    /// The folder is chosen outside this class and passed in. Only an existing directory is
    /// accepted, and it is stored as a full path.
    /// </summary>
    private CadSettingsActionResultDto PickWorkspace(string? folderPath)
    {
        var result = new CadSettingsActionResultDto();
        var p = _getProfile();

        if (!string.IsNullOrWhiteSpace(folderPath) && System.IO.Directory.Exists(folderPath))
        {
            p.WorkspaceRoot = Path.GetFullPath(folderPath);
            DeviceProfileStore.Save(p);
            _setProfile(p);
            _onWorkspaceChanged();
            result.View = BuildView();
            return result;
        }

        result.Alert = "Выберите папку проекта (кнопка «Папка проекта…»).";
        result.View = BuildView();
        return result;
    }

    /// <summary>
    /// Clears the token and pairing and heartbeat times but keeps org, project and stored
    /// revisions.
    /// </summary>
    private CadSettingsActionResultDto ClearToken()
    {
        var result = new CadSettingsActionResultDto();
        var p = _getProfile();
        p.DeviceToken = null;
        p.LastPairedUtc = null;
        p.LastHeartbeatUtc = null;
        DeviceProfileStore.Save(p);
        _setProfile(p);
        // The monitor tick is started but not awaited, so the returned view does not wait for it.
        _ = _monitor.TickAsync();
        result.Toast = "Токен сброшен";
        result.View = BuildView();
        return result;
    }

    private async Task<CadSettingsActionResultDto> EnqueueDemoAsync()
    {
        var result = new CadSettingsActionResultDto();
        var p = _getProfile();

        // Same guard as PollJobAsync: a blank token or a token starting with local- is refused
        // before any network call.
        if (string.IsNullOrWhiteSpace(p.DeviceToken) ||
            p.DeviceToken.StartsWith("local-", StringComparison.OrdinalIgnoreCase))
        {
            result.Alert = "Нужна привязка к API (не локальный токен).";
            result.View = BuildView();
            return result;
        }

        try
        {
            using var client = new CadAxisClient(p.ApiBaseUrl);
            var r = await client.EnqueueDemoAsync(p.DeviceToken);
            // The job line is kept in _jobInfo until the next job action. An exception only
            // updates that line and produces no toast.
            _jobInfo = r.Ok
                ? "Задание: демо в очереди — нажмите «Забрать задание»"
                : "Задание: ошибка — " + r.Message;
            result.Toast = r.Ok ? "Демо-задание добавлено" : r.Message ?? "ошибка";
        }
        catch (Exception ex)
        {
            _jobInfo = "Задание: " + ex.Message;
        }

        result.View = BuildView();
        return result;
    }

    private async Task<CadSettingsActionResultDto> PollJobAsync()
    {
        var result = new CadSettingsActionResultDto();
        var p = _getProfile();

        if (string.IsNullOrWhiteSpace(p.DeviceToken) ||
            p.DeviceToken.StartsWith("local-", StringComparison.OrdinalIgnoreCase))
        {
            result.Alert = "Нужна привязка к API (не локальный токен).";
            result.View = BuildView();
            return result;
        }

        try
        {
            using var client = new CadAxisClient(p.ApiBaseUrl);
            // Three outcomes are handled in turn: polling failed, the queue is empty (job is
            // null), or there is a job to apply.
            var (polled, job, pollMsg) = await JobClient.PollNextAsync(client, p.DeviceToken);
            if (!polled)
            {
                _jobInfo = "Задание: ошибка опроса — " + pollMsg;
                result.View = BuildView();
                return result;
            }

            if (job is null)
            {
                _jobInfo = "Задание: очередь пуста";
                result.Toast = "Нет заданий";
                result.View = BuildView();
                return result;
            }

            // The job's own project id wins; a blank one falls back to the profile's project.
            var (path, kind, payloadStr) = JobClient.EnqueueLocalApply(
                string.IsNullOrWhiteSpace(job.ProjectId) ? p.ProjectId : job.ProjectId, job);

            // Maps the local apply kind to the status reported back. failed or failure becomes
            // failure; any other kind is reported as partial.
            var reportStatus = kind is "failed" or "failure" ? "failure" : "partial";
            var (reported, reportMsg) = await JobClient.CompleteAsync(
                client, p.DeviceToken, job, reportStatus, payloadStr);

            // Launch is attempted whether or not the report succeeded, and the suffix text says
            // whether the start worked.
            var launch = TFlexLauncher.TryStart() ? " · T-FLEX запущен" : " · откройте T-FLEX";
            _jobInfo = reported
                ? $"Задание: {job.JobId} · {reportStatus} → {path}{launch}"
                : "Задание: " + job.JobId + " — " + reportMsg;
            result.Toast = reported ? "Задание передано в CAD" + launch : reportMsg;
        }
        catch (Exception ex)
        {
            _jobInfo = "Задание: " + ex.Message;
        }

        result.View = BuildView();
        return result;
    }

    /// <summary>
    /// Checks candidate locations in order: next to this executable, a sibling Viewer folder, then
    /// two install folders under Program Files. The first path that exists wins.
    /// </summary>
    private bool LaunchViewer()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Cpq.Viewer.exe"),
            Path.Combine(AppContext.BaseDirectory, "..", "Viewer", "Cpq.Viewer.exe"),
            Path.Combine(programFiles, "PlatformaCPQ", "CadDesktop", "Viewer", "Cpq.Viewer.exe"),
            Path.Combine(programFiles, "MidaNex", "CadDesktop", "Viewer", "Cpq.Viewer.exe")
        }.Select(Path.GetFullPath).ToArray();

        var viewer = candidates.FirstOrDefault(File.Exists);
        if (viewer is null)
        {
            UiMsg.Alert(_owner,
                "Cpq.Viewer.exe не найден. Установите модуль Viewer.",
                "Платформа CPQ · CAD");
            return false;
        }

        // Started through the shell. The returned Process, if any, is disposed at once because it
        // is not tracked.
        Process.Start(new ProcessStartInfo { FileName = viewer, UseShellExecute = true })?.Dispose();
        return true;
    }

    /// <summary>
    /// Only checks that a workspace root is set and exists on disk; it creates nothing.
    /// </summary>
    private bool EnsureProjectWorkspace(DeviceProfile p)
    {
        if (!string.IsNullOrWhiteSpace(p.WorkspaceRoot) && Directory.Exists(p.WorkspaceRoot))
            return true;
        return false;
    }

    /// <summary>
    /// Shows the last eight characters of the token; for example, abcdefgh12345678 shows …12345678,
    /// and shorter tokens are shown whole. Pack, template and hash parts are appended only when
    /// stored, and the hash is cut to its first eight trimmed characters.
    /// </summary>
    private static string StatusText(DeviceProfile profile)
    {
        if (string.IsNullOrEmpty(profile.DeviceToken))
            return "Статус: не привязан — нажмите «Привязать»";

        var tail = profile.DeviceToken.Length <= 8
            ? profile.DeviceToken
            : profile.DeviceToken[^8..];
        var extra = "";
        if (!string.IsNullOrWhiteSpace(profile.LastPackRev))
            extra += " · pack " + profile.LastPackRev;
        if (profile.LastTemplateVersion.HasValue)
            extra += " · tpl v" + profile.LastTemplateVersion;
        if (!string.IsNullOrWhiteSpace(profile.LastPayloadHash))
            extra += " · hash " + profile.LastPayloadHash!.Trim()[..Math.Min(8, profile.LastPayloadHash.Trim().Length)];
        return $"Статус: привязан · …{tail} · {profile.LastPairedUtc:u}" + extra;
    }

    /// <summary>
    /// Never throws: any error becomes the sync line text with an empty entity list. Without a
    /// project id it reports that and skips both the database and the cache.
    /// </summary>
    private static (string syncInfo, string[] entities) ReadProjectStoreUi(DeviceProfile profile)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(profile.ProjectId))
                return ("Локальный проект: не указан", Array.Empty<string>());

            var db = ProjectLocalDb.StatusFor(profile.ProjectId);
            var dbPart = db.Open
                ? $"SQLite: {db.DbPath}{(db.LocalDirty ? " · есть локальные изменения" : "")}"
                : "SQLite: не открыта (укажите папку проекта)";

            var cached = ProjectStore.Load(profile.ProjectId);
            if (cached is null)
                return (dbPart + " · кэш sync пуст", Array.Empty<string>());

            var entities = cached.Entities ?? new List<EntitySummary>();
            var info = $"{dbPart} · rev={cached.ProjectRev} · {cached.SyncedAtUtc:u} · сущностей {entities.Count}";
            // An empty entity list shows one placeholder line, so the list is never blank once a
            // cache exists.
            var lines = entities.Count == 0
                ? new[] { "(нет сущностей)" }
                : entities.Select(e => $"[{e.Kind}] {e.Label} ({e.Id})").ToArray();
            return (info, lines);
        }
        catch (Exception ex)
        {
            return ("Ошибка чтения кэша: " + ex.Message, Array.Empty<string>());
        }
    }
}

/// <summary>
/// View state sent to the settings page. The defaults match what the screen shows before any data
/// arrives, including the Disconnected state name.
/// </summary>
internal sealed class CadSettingsViewDto
{
    public string ApiBaseUrl { get; set; } = "";
    public string OrgId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public bool HideLegacyOrgProject { get; set; }
    public string StatusText { get; set; } = "";
    public bool Paired { get; set; }
    public string ConnectionDetail { get; set; } = "Проверка связи: —";
    public string ConnectionState { get; set; } = nameof(Cpq.Cad.ConnectionState.Disconnected);
    public string SyncInfo { get; set; } = "";
    public string JobInfo { get; set; } = "Задание: —";
    public string[] Entities { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Every action result carries a view. Alert is used for missing input, refused actions and failed
/// pairing; Toast carries outcome notices.
/// </summary>
internal sealed class CadSettingsActionResultDto
{
    public CadSettingsViewDto View { get; set; } = new();
    public string? Toast { get; set; }
    public string? Alert { get; set; }
}
