/*
 * Routes named RPC calls from a UI layer, each with JSON parameters, to the project, settings,
 * get-project, workspace and library-folder services, and returns each handler's result. After any
 * call that changes state, it pushes a parameterless "stateChanged" event. The constructor hands
 * every service getter and setter lambdas over the single _profile field, so a profile replaced in
 * one place is seen by all. OnProjectOpened is the shared callback that swaps in the new profile,
 * rebuilds the workspace session and starts job polling. The static Serialize methods build the
 * JSON envelopes for results, errors and pushes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Cpq.Core.Capture;
using Cpq.UI;

namespace Cpq.Cad;

/// <summary>Диспетчер RPC-вызовов приложения.</summary>
internal sealed class CadAppRpcHub : IDisposable
{
    /// <summary>
    /// Used as the dialog owner and as the control whose thread shows job-status snackbars.
    /// </summary>
    private readonly Form _owner;
    /// <summary>
    /// Takes an event name and a payload; every call in this class sends "stateChanged" with a null
    /// payload.
    /// </summary>
    private readonly Action<string, object> _push;
    private readonly CadProjectService _projects;
    private readonly ConnectionMonitor _monitor;
    private readonly JobPollService _jobs;
    private readonly CadSettingsOperations _settings;
    private readonly CadGetProjectOperations _getProject;
    /// <summary>
    /// Shared through closures: services read it via () =&gt; _profile, and the setters replace the
    /// field itself, so later reads see the new object.
    /// </summary>
    private DeviceProfile _profile;
    /// <summary>
    /// Null until EnsureWorkspace or OnProjectOpened creates it; set back to null when no project
    /// is open.
    /// </summary>
    private CadWorkspaceSession? _workspace;
    private string _activeTab = "project";

    /// <summary>
    /// Outgoing property names are camel-cased; incoming names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public CadAppRpcHub(Form owner, Action<string, object> push)
    {
        _owner = owner;
        _push = push;
        _profile = DeviceProfileStore.Load();
        _projects = new CadProjectService(owner, _profile, OnProjectOpened);
        // Declared before the monitor because the monitor's callback needs the settings object,
        // while the settings object needs the monitor. The null-conditional call drops any
        // connection report that arrives before the assignment below.
        CadSettingsOperations? settingsOps = null;
        _monitor = new ConnectionMonitor(
            () => _profile,
            (state, detail) => settingsOps?.SetConnectionDetail(state, detail),
            intervalMs: 15_000);
        settingsOps = new CadSettingsOperations(
            owner,
            () => _profile,
            p => _profile = p,
            _monitor,
            () =>
            {
                // After an outside profile change, the project service refreshes first, so the
                // pushed state is current.
                _projects.RefreshAfterExternalProfileChange();
                _push("stateChanged", null);
            });
        _settings = settingsOps;
        _getProject = new CadGetProjectOperations(owner, () => _profile, p => _profile = p, OnProjectOpened);
        // Polls every 15 s once started; OnProjectOpened starts it only when a project is open.
        _jobs = new JobPollService(() => _profile, OnJobStatus, 15_000);
        // Started last, after settingsOps is assigned, so its callback reaches the settings
        // object.
        _monitor.Start();
    }

    /// <summary>
    /// Stops only the job poller and the connection monitor.
    /// </summary>
    public void Dispose()
    {
        _jobs.Dispose();
        _monitor.Dispose();
    }

    /// <summary>
    /// A method name outside the switch throws InvalidOperationException. Handlers that use
    /// GetProperty (projectOpen, projectDelete, tabAction) throw when their key is missing, and
    /// then no push is sent.
    /// </summary>
    public object? Invoke(string method, JsonElement parms)
    {
        object? result = method switch
        {
            "getAppState" => BuildAppState(),
            "listProjects" => _projects.ListProjects(),
            "setWorkspaceTab" => SetWorkspaceTab(parms.TryGetProperty("tab", out JsonElement t) ? t.GetString() ?? "project" : "project"),
            "getWorkspaceUi" => GetWorkspaceUi(parms),
            "tabAction" => TabAction(parms),
            "getProjectDialogState" => _getProject.BuildState(),
            "submitGetProject" => SubmitGetProject(parms),
            "projectCreate" => RunVoid(() =>
            {
                string id = parms.TryGetProperty("projectId", out JsonElement pid) ? pid.GetString() ?? "" : "";
                string name = parms.TryGetProperty("displayName", out JsonElement dn) ? dn.GetString() ?? "" : "";
                _projects.CreateWithParams(id, name);
            }),
            "projectOpenFolder" => RunVoid(() =>
            {
                string path = parms.TryGetProperty("path", out JsonElement pth) ? pth.GetString() ?? "" : "";
                if (!string.IsNullOrWhiteSpace(path))
                    _projects.OpenFolderPath(path);
            }),
            "projectOpen" => RunVoid(() =>
            {
                string root = parms.GetProperty("root").GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(root)) _projects.OpenByRoot(root);
            }),
            "projectDelete" => RunVoid(() =>
            {
                string root = parms.GetProperty("root").GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(root)) _projects.DeleteByRoot(root);
            }),
            "openSettings" => null,
            "getCadSettings" => _settings.BuildView(),
            "saveCadSettings" => SaveCadSettings(parms),
            "cadSettingsAction" => RunSettingsAction(parms),
            "folderStatus" => LibraryFolderEngine.StatusView(),
            "folderLogin" => FolderLogin(parms),
            "folderOpen" => RunVoid(() => LibraryFolderEngine.OpenFolder()),
            _ => throw new InvalidOperationException("Unknown method: " + method),
        };

        // Runs only after the handler returns, so a throwing call pushes nothing. Read-only calls
        // such as getAppState and folderStatus never push.
        switch (method)
        {
            case "submitGetProject":
            case "projectCreate":
            case "projectDelete":
            case "projectOpen":
            case "projectOpenFolder":
            case "cadSettingsAction":
            case "saveCadSettings":
            case "setWorkspaceTab":
            case "tabAction":
                _push("stateChanged", null);
                break;
        }

        return result;
    }

    /// <summary>
    /// An empty error string from Login means success, and the current folder status is returned.
    /// Otherwise it returns an error-shaped object with the message, the default root, and null
    /// email and lastSync.
    /// </summary>
    private static object FolderLogin(JsonElement parms)
    {
        string apiUrl = parms.TryGetProperty("apiUrl", out var a) ? a.GetString() ?? "" : "";
        string email = parms.TryGetProperty("email", out var em) ? em.GetString() ?? "" : "";
        string password = parms.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "";
        string err = LibraryFolderEngine.Login(apiUrl, email, password, true);
        object status = LibraryFolderEngine.StatusView();
        if (err.Length == 0)
            return status;
        return new
        {
            state = "error",
            error = err,
            root = LibraryFolderEngine.DefaultRoot,
            email = (string?)null,
            lastSync = (string?)null,
        };
    }

    /// <summary>
    /// Lets an Action serve as a switch-expression arm, which must produce a value; the result is
    /// always null.
    /// </summary>
    private static object? RunVoid(Action action)
    {
        action();
        return null;
    }

    /// <summary>
    /// Renders the requested tab, or the active tab if none is given, without changing _activeTab.
    /// A blank selectedCaptureNodeId keeps the previous selection.
    /// </summary>
    private CadWorkspaceUiDto GetWorkspaceUi(JsonElement parms)
    {
        EnsureWorkspace();
        string tab = parms.TryGetProperty("tab", out JsonElement t) ? t.GetString() ?? _activeTab : _activeTab;
        if (parms.TryGetProperty("selectedCaptureNodeId", out JsonElement sel))
        {
            string? nid = sel.GetString();
            if (!string.IsNullOrWhiteSpace(nid))
                _workspace!.SelectedCaptureNodeId = nid;
        }

        return CadWorkspaceRenderer.Render(tab, _workspace!);
    }

    /// <summary>
    /// The node selection is applied before the action runs, so the action sees it. The tab is then
    /// re-rendered from the same session.
    /// </summary>
    private CadWorkspaceUiDto TabAction(JsonElement parms)
    {
        EnsureWorkspace();
        string tab = parms.GetProperty("tab").GetString() ?? "";
        string action = parms.GetProperty("action").GetString() ?? "";
        if (parms.TryGetProperty("nodeId", out JsonElement n))
        {
            string? nid = n.GetString();
            if (!string.IsNullOrWhiteSpace(nid))
                _workspace!.SelectedCaptureNodeId = nid;
        }

        string? filePath = parms.TryGetProperty("filePath", out JsonElement fp) ? fp.GetString() : null;
        CadWorkspaceActions.Execute(_owner, tab, action, _workspace!, filePath);
        return CadWorkspaceRenderer.Render(tab, _workspace!);
    }

    /// <summary>
    /// Absent fields become empty strings, except the DAV folder, which stays null. The RPC thread
    /// blocks until the submit completes.
    /// </summary>
    private CadGetProjectResultDto SubmitGetProject(JsonElement parms)
    {
        string apiBase = parms.TryGetProperty("apiBaseUrl", out JsonElement a) ? a.GetString() ?? "" : "";
        string code = parms.TryGetProperty("pairCode", out JsonElement c) ? c.GetString() ?? "" : "";
        string deviceName = parms.TryGetProperty("deviceName", out JsonElement d) ? d.GetString() ?? "" : "";
        string orgId = parms.TryGetProperty("orgId", out JsonElement o) ? o.GetString() ?? "" : "";
        string projectId = parms.TryGetProperty("projectId", out JsonElement p) ? p.GetString() ?? "" : "";
        string? davFolder = parms.TryGetProperty("selectedDavFolder", out JsonElement dav) ? dav.GetString() : null;

        return WaitOffUiContext(() => _getProject.SubmitAsync(
                apiBase,
                code,
                deviceName,
                orgId,
                projectId,
                davFolder));
    }

    /// <summary>
    /// Keeps the session while the trimmed profile id equals the session's id (ordinal); for
    /// example, "A " matches a session for "A". Any other id replaces the session and drops its
    /// selection.
    /// </summary>
    private void EnsureWorkspace()
    {
        string pid = _profile.ProjectId.Trim();
        if (_workspace == null || !pid.Equals(_workspace.ProjectId, StringComparison.Ordinal))
            _workspace = new CadWorkspaceSession(pid);
    }

    /// <summary>
    /// Stores the tab name as given, without validation.
    /// </summary>
    private CadAppStateDto SetWorkspaceTab(string tab)
    {
        _activeTab = tab;
        return BuildAppState();
    }

    private CadAppStateDto BuildAppState()
    {
        return new CadAppStateDto
        {
            ProjectOpen = _projects.IsProjectOpen,
            ProjectChip = _projects.ProjectChipText(),
            ActiveTab = _activeTab,
            Status = _projects.StatusText,
        };
    }

    /// <summary>
    /// The profile is stored and passed to the project service before IsProjectOpen is checked. If
    /// no project is open, the session created just above is discarded and the tab returns to
    /// "project". On open, only the "project" tab moves to "capture"; any other tab is kept.
    /// </summary>
    private void OnProjectOpened(DeviceProfile profile)
    {
        _profile = profile;
        _projects.SetProfile(profile);
        DeviceProfileStore.ApplyWorkspace(_profile);
        _workspace = new CadWorkspaceSession(_profile.ProjectId.Trim());
        if (_projects.IsProjectOpen)
        {
            _jobs.Start();
            if (_activeTab == "project")
                _activeTab = "capture";
        }
        else
        {
            _activeTab = "project";
            _workspace = null;
        }

        _push("stateChanged", null);
    }

    /// <summary>
    /// Absent fields are passed as empty strings.
    /// </summary>
    private CadSettingsViewDto SaveCadSettings(JsonElement parms) =>
        _settings.SaveFields(
            parms.TryGetProperty("apiBaseUrl", out JsonElement a) ? a.GetString() ?? "" : "",
            parms.TryGetProperty("orgId", out JsonElement o) ? o.GetString() ?? "" : "",
            parms.TryGetProperty("projectId", out JsonElement p) ? p.GetString() ?? "" : "",
            parms.TryGetProperty("deviceName", out JsonElement d) ? d.GetString() ?? "" : "");

    /// <summary>
    /// A missing action becomes an empty string; a missing pairCode or folderPath stays null.
    /// </summary>
    private CadSettingsActionResultDto RunSettingsAction(JsonElement parms) =>
        WaitOffUiContext(() => _settings.RunActionAsync(
            parms.TryGetProperty("action", out JsonElement a) ? a.GetString() ?? "" : "",
            parms.TryGetProperty("pairCode", out JsonElement pc) ? pc.GetString() : null,
            parms.TryGetProperty("folderPath", out JsonElement fp) ? fp.GetString() : null));

    /// <summary>
    /// Waits for an async call on the UI thread without its SynchronizationContext, so the awaits
    /// continue on the thread pool instead of waiting for this blocked thread (deadlock).
    /// </summary>
    private static T WaitOffUiContext<T>(Func<Task<T>> call)
    {
        var ui = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            return call().GetAwaiter().GetResult();
        }
        finally
        {
            // Restored in finally, so the UI context comes back even when the call throws.
            SynchronizationContext.SetSynchronizationContext(ui);
        }
    }

    /// <summary>
    /// Does nothing once the owner is disposed. Calls from other threads are queued to the owner's
    /// thread with BeginInvoke.
    /// </summary>
    private void OnJobStatus(string message)
    {
        if (_owner.IsDisposed)
            return;
        if (_owner.InvokeRequired)
            _owner.BeginInvoke(() => UiMsg.Snack(_owner, message, "", 4f));
        else
            UiMsg.Snack(_owner, message, "", 4f);
    }

    public static string SerializeRpcResult(int id, object? result) =>
        JsonSerializer.Serialize(new { @event = "rpc-result", id, result }, JsonOpts);

    public static string SerializeRpcError(int id, string error) =>
        JsonSerializer.Serialize(new { @event = "rpc-error", id, error }, JsonOpts);

    /// <summary>
    /// A dictionary lets the key be the literal "event"; the payload is serialized by its runtime
    /// type.
    /// </summary>
    public static string SerializePush(string eventName, object? payload) =>
        JsonSerializer.Serialize(new Dictionary<string, object?> { ["event"] = eventName, ["payload"] = payload }, JsonOpts);
}
