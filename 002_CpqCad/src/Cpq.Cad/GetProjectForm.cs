/*
 * A modal dialog that pairs this device with the web API and binds the project to a folder on the
 * WebDAV drive. The constructor builds the fields, may adopt the API URL from the live drive
 * state, and lists the drive's project folders. The primary button runs RunGetAsync. That method
 * stores the fields in the profile, checks the drive, and pairs by code or by organization and
 * project id. It then syncs the project, resolves or creates the workspace folder, opens its
 * SQLite database, caches the snapshot and loads the pack. The profile is shared mutable state
 * that is saved at several points. The dialog returns OK only after every step succeeds.
 */
using System.Net.Http.Json;
using System.Windows.Forms;
using System.Text.Json;
using Cpq.Core.Workspace;
using Cpq.UI;

namespace Cpq.Cad;

public sealed class GetProjectForm : Form
{
    /// <summary>
    /// This is the caller's profile, changed in place. Pairing results stay in it even when a later
    /// step fails or the dialog is cancelled.
    /// </summary>
    private readonly DeviceProfile _profile;
    private readonly TextBox _apiUrl, _pairCode, _deviceName, _orgId, _projectId;
    private readonly Panel _davBanner;
    private readonly Label _status;
    private readonly GalleryButton _btnGet;
    private readonly ListBox _davFolders;
    private readonly Panel _legacyPanel;
    private readonly Label _legacyHint;
    private readonly Label _orgCaption;
    private readonly Label _projectCaption;

    public GetProjectForm(DeviceProfile profile)
    {
        _profile = profile;
        Text = "Получить проект";
        GalleryDialogShell.PrepareForm(this, GalleryDialogShell.DialogSize.Narrow);

        var header = GalleryDialogShell.CreateHeader("Получить проект из Web");
        _btnGet = WorkspaceChrome.PrimaryButton("Привязать и получить", 200, 32);
        // RunGetAsync catches its own exceptions, and it keeps the button disabled while it runs
        // so clicks cannot overlap.
        _btnGet.Click += async (_, _) => await RunGetAsync();
        var btnCancel = WorkspaceChrome.SecondaryButton("Отмена", 100, 32);
        btnCancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        var footer = WorkspaceChrome.CreateDialogFooter(_btnGet, btnCancel);
        AcceptButton = _btnGet;
        CancelButton = btnCancel;

        _status = WorkspaceChrome.CreateStatusBar("Введите код из кабинета и нажмите «Привязать и получить».");

        // This one drive lookup feeds the API URL default, the banner and the folder list below.
        var davHint = WebDavDriveState.TryResolveLive(true);
        if (davHint is not null && !string.IsNullOrWhiteSpace(davHint.ApiUrl))
        {
            // The drive's URL replaces the profile URL only when that is blank or contains
            // "localhost". For example, a localhost base becomes the drive's URL with trailing
            // slashes removed. This runs before the API field is created, so the field shows the
            // adopted value.
            if (string.IsNullOrWhiteSpace(_profile.ApiBaseUrl) ||
                _profile.ApiBaseUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                _profile.ApiBaseUrl = davHint.ApiUrl.TrimEnd('/');
        }

        var (shell, content) = GalleryDialogShell.CreateFormBody(scroll: true);

        content.Controls.Add(new Label
        {
            Height = 32,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            Text = "Код из кабинета → привязка → папка на диске WebDAV.",
            Margin = new Padding(0, 0, 0, 4),
        });

        content.Controls.Add(WorkspaceChrome.CreateFieldGroup("Адрес API", out _apiUrl, out _, _profile.ApiBaseUrl));
        content.Controls.Add(WorkspaceChrome.CreateFieldGroup("Код привязки (из Web)", out _pairCode, out _, ""));
        _pairCode.CharacterCasing = CharacterCasing.Upper;
        content.Controls.Add(WorkspaceChrome.CreateFieldGroup("Имя устройства", out _deviceName, out _,
            string.IsNullOrWhiteSpace(_profile.DeviceName) ? Environment.MachineName : _profile.DeviceName));

        // These legacy organization and project inputs are shown or hidden by
        // ApplyLegacySectionVisibility, depending on the API URL.
        _legacyPanel = new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 4), BackColor = System.Drawing.Color.Transparent };
        _legacyHint = new Label { Text = "Или вручную (legacy):", Height = 20, Dock = DockStyle.Top, Font = CpqTheme.StatusFont, ForeColor = CpqTheme.Muted };
        var orgRow = WorkspaceChrome.CreateFieldGroup("Организация", out _orgId, out _orgCaption, _profile.OrgId ?? "");
        var projRow = WorkspaceChrome.CreateFieldGroup("id проекта (для CAD)", out _projectId, out _projectCaption, _profile.ProjectId ?? "");
        _legacyPanel.Controls.Add(projRow);
        _legacyPanel.Controls.Add(orgRow);
        _legacyPanel.Controls.Add(_legacyHint);
        content.Controls.Add(_legacyPanel);
        ApplyLegacySectionVisibility(_profile.ApiBaseUrl);
        // Visibility is recomputed only when focus leaves the API field, not on each keystroke.
        _apiUrl.Leave += (_, _) => ApplyLegacySectionVisibility(_apiUrl.Text);

        var dav = davHint;
        // The banner is styled as a warning when no drive is found or it is not ready. RunGetAsync
        // later restyles it by changing its first child Label.
        _davBanner = WorkspaceChrome.CreateInfoBanner(
            DavStatusText(dav), warning: dav is null || !WebDavDriveState.IsDriveReady(dav));
        content.Controls.Add(_davBanner);

        _davFolders = new ListBox { BorderStyle = BorderStyle.None, Font = CpqTheme.UiFont };
        var davPane = WorkspaceChrome.CreateBoundedPane(
            "Папки на WebDAV (необязательно)",
            _davFolders,
            minHeight: 100);
        content.Controls.Add(davPane);
        RefreshDavFolderList(dav);

        GalleryDialogShell.Mount(this, header, shell, footer, _status);
    }

    private void ApplyLegacySectionVisibility(string? apiBaseUrl)
    {
        // When the helper says the legacy route is hidden for this URL, the whole panel is hidden.
        // The helper then also adjusts the hint, captions and fields one by one.
        var hide = CadAxisProdPairing.HideLegacyOrgProject(apiBaseUrl);
        _legacyPanel.Visible = !hide;
        CadAxisProdPairing.ApplyLegacyVisibility(apiBaseUrl,
            _legacyHint, _orgCaption, _orgId, _projectCaption, _projectId);
    }

    private static string DavStatusText(WebDavDriveState.Info? dav)
    {
        if (dav is null || !WebDavDriveState.IsDriveReady(dav))
            return "Папка библиотеки не найдена. Войдите в папку Платформа CPQ.";
        return $"Папка: {dav.RootPath}";
    }

    private void RefreshDavFolderList(WebDavDriveState.Info? dav)
    {
        _davFolders.Items.Clear();
        if (dav is null || !WebDavDriveState.IsDriveReady(dav))
        {
            // Placeholder entries begin with '—'. ResolveWorkspace ignores a selection with that
            // prefix, so a placeholder is never taken as a folder.
            _davFolders.Items.Add("— папка библиотеки не найдена —");
            _davFolders.Enabled = false;
            return;
        }

        _davFolders.Enabled = true;
        foreach (var name in WebDavDriveState.ListProjectFolders(dav.RootPath))
            _davFolders.Items.Add(name);
        if (_davFolders.Items.Count == 0)
            _davFolders.Items.Add("— в папке пока нет каталогов проекта —");
    }

    private void PersistFields()
    {
        // Trailing slashes are removed to keep a uniform base URL. A blank device name falls back
        // to the machine name. Blank organization or project fields keep the earlier profile
        // values instead of clearing them.
        _profile.ApiBaseUrl = _apiUrl.Text.Trim().TrimEnd('/');
        _profile.DeviceName = string.IsNullOrWhiteSpace(_deviceName.Text)
            ? Environment.MachineName
            : _deviceName.Text.Trim();
        if (!string.IsNullOrWhiteSpace(_orgId.Text))
            _profile.OrgId = _orgId.Text.Trim();
        if (!string.IsNullOrWhiteSpace(_projectId.Text))
            _profile.ProjectId = _projectId.Text.Trim();
    }

    private async Task RunGetAsync()
    {
        // Fields are stored before any check, so even a rejected attempt updates the in-memory
        // profile; it is only saved to disk after pairing succeeds.
        PersistFields();

        // The drive is resolved again because it may have been connected or removed since the
        // dialog opened; the banner and list are refreshed to match.
        var dav = WebDavDriveState.TryResolveLive(true);
        var offline = dav is null || !WebDavDriveState.IsDriveReady(dav);
        _davBanner.BackColor = offline ? CpqTheme.DangerSoft : CpqTheme.MutedSoft;
        if (_davBanner.Controls.Count > 0 && _davBanner.Controls[0] is Label lbl)
        {
            lbl.Text = DavStatusText(dav);
            lbl.ForeColor = offline ? CpqTheme.Danger : CpqTheme.Text;
        }

        RefreshDavFolderList(dav);

        if (dav is null || offline)
        {
            UiMsg.Alert(this,
                "Диск Платформы CPQ (WebDAV) не найден.\n\nПодключите диск Платформы CPQ и повторите.",
                Text);
            return;
        }

        if (string.IsNullOrWhiteSpace(_profile.ApiBaseUrl))
        {
            UiMsg.Alert(this, "Укажите адрес API.", Text);
            return;
        }

        var pairCode = _pairCode.Text.Trim();
        var useCode = !string.IsNullOrWhiteSpace(pairCode);
        // If the legacy route is hidden for this URL, a pairing code is required. Otherwise a code
        // is needed, or else an organization plus a project id.
        if (CadAxisProdPairing.HideLegacyOrgProject(_profile.ApiBaseUrl) && !useCode)
        {
            UiMsg.Alert(this, "Введите код привязки из Web.", Text);
            return;
        }
        // The organization may come from an earlier profile value, but the project id must be
        // present in the field.
        if (!useCode && (string.IsNullOrWhiteSpace(_profile.OrgId) || string.IsNullOrWhiteSpace(_projectId.Text)))
        {
            UiMsg.Alert(this, "Введите код привязки из Web\nили укажите организацию и Id проекта.", Text);
            return;
        }

        // The finally block re-enables the button on every exit, including the early returns
        // below.
        _btnGet.Enabled = false;
        _status.ForeColor = CpqTheme.Primary;
        _status.Text = "Привязка…";

        try
        {
            using var client = new CadAxisClient(_profile.ApiBaseUrl);
            CadAxisClient.PairResult pair;
            if (useCode)
                pair = await client.PairWithCodeAsync(pairCode, _profile.DeviceName);
            else
                pair = await client.PairAsync(_profile.OrgId, _profile.ProjectId, _profile.DeviceName);
            // Pairing counts as successful only when the HTTP call, the response status and a
            // non-blank device token all hold. Otherwise the server message is shown, or the raw
            // response if there is no message.
            if (!pair.HttpOk || !pair.Ok || string.IsNullOrWhiteSpace(pair.DeviceToken))
            {
                UiMsg.Alert(this, "Привязка не удалась:\n" + (pair.Message ?? pair.Raw), Text);
                _status.ForeColor = CpqTheme.Danger;
                _status.Text = "Ошибка привязки";
                return;
            }

            // Organization, project and revision values from the server replace the profile values
            // after cleaning. The profile is then saved, so the token is kept even if a later step
            // fails.
            _profile.DeviceToken = pair.DeviceToken;
            _profile.LastPairedUtc = DateTimeOffset.UtcNow;
            if (!string.IsNullOrWhiteSpace(pair.OrgId)) _profile.OrgId = WebDavDriveState.CleanText(pair.OrgId);
            if (!string.IsNullOrWhiteSpace(pair.ProjectId)) _profile.ProjectId = WebDavDriveState.CleanText(pair.ProjectId);
            if (!string.IsNullOrWhiteSpace(pair.ProjectRev)) _profile.LastProjectRev = WebDavDriveState.CleanText(pair.ProjectRev);

            _orgId.Text = _profile.OrgId;
            _projectId.Text = _profile.ProjectId;
            DeviceProfileStore.Save(_profile);

            _status.Text = "Синхронизация…";
            // A failed sync is not fatal. The project name then stays null, so the workspace is
            // resolved from the project id alone, and the revision keeps the value set by pairing.
            var sync = await client.SyncAsync(_profile.ProjectId, _profile.LastProjectRev, _profile.DeviceToken);
            var projectName = sync.HttpOk && sync.Ok ? WebDavDriveState.CleanText(TrySnapshotName(sync.Snapshot)) : null;
            if (sync.HttpOk && sync.Ok) _profile.LastProjectRev = WebDavDriveState.CleanText(sync.ProjectRev);

            var workspace = ResolveWorkspace(dav, projectName, _profile.ProjectId);
            // On this path the token is already saved, so the user can pick a folder from the list
            // and press the button again.
            if (string.IsNullOrWhiteSpace(workspace))
            {
                UiMsg.Alert(this,
                    "Не удалось сопоставить папку на диске WebDAV.\n\n" +
                    "Выберите папку проекта в списке и нажмите снова,\n" +
                    "либо убедитесь, что проект виден в корне " + dav.RootPath,
                    Text);
                _status.ForeColor = CpqTheme.Muted;
                _status.Text = "Выберите папку WebDAV в списке";
                return;
            }

            _profile.WorkspaceRoot = workspace;
            DeviceProfileStore.Save(_profile);

            // The database is labelled with the project id when the sync gave no name.
            var label = projectName ?? _profile.ProjectId;
            var created = ProjectLocalDb.CreateOrOpen(workspace, _profile.OrgId, _profile.ProjectId, label);
            if (!created.Ok || !created.Open)
            {
                UiMsg.Alert(this, created.Error ?? created.Message ?? "Не удалось открыть SQLite на WebDAV.", Text);
                return;
            }

            // The cached project is written only after a successful sync. Writing the raw snapshot
            // into the workspace is best effort.
            if (sync.HttpOk && sync.Ok)
            {
                ProjectStore.Save(new CachedProject
                {
                    OrgId = _profile.OrgId,
                    ProjectId = sync.ProjectId,
                    ProjectRev = sync.ProjectRev,
                    SyncedAtUtc = DateTimeOffset.UtcNow,
                    Message = sync.Message,
                    Snapshot = sync.Snapshot,
                    Entities = ProjectStore.ExtractEntities(sync.Snapshot),
                });
                try
                {
                    if (sync.Snapshot is { } snap)
                        ProjectWorkspace.WriteSyncSnapshot(snap.GetRawText());
                }
                catch { /* sync json optional */ }
            }

            _status.Text = "Загрузка pack…";
            try
            {
                // The pack step receives the profile, which is saved again afterwards. A non-blank
                // result is added to the status text. A pack error keeps the dialog open.
                var packOk = await ProjectPackSync.RunAsync(client, _profile, this);
                DeviceProfileStore.Save(_profile);
                _status.Text = $"Готово · {workspace}" + (string.IsNullOrWhiteSpace(packOk) ? "" : " · " + packOk);
            }
            catch (Exception exPack)
            {
                UiMsg.Alert(this, $"Pack: {exPack.Message}", Text);
                _status.ForeColor = CpqTheme.Danger;
                _status.Text = $"Pack: {exPack.Message}";
                return;
            }

            UiMsg.Snack(this, $"Проект получен · {Path.GetFileName(workspace)}", "", 3f);
            // This is the only path that closes the dialog with OK.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            UiMsg.Alert(this, ex.Message, Text);
            _status.ForeColor = CpqTheme.Danger;
            _status.Text = "Ошибка";
        }
        finally
        {
            _btnGet.Enabled = true;
        }
    }

    /// <summary>
    /// Tries three sources in order and returns a full path or null. First comes a list selection
    /// that exists on disk. Next is a match under the drive root by project name or id. Last, it
    /// creates a folder named from the sanitized project name, or from the project id if the name
    /// sanitizes to blank. An ArgumentException on any step also yields null.
    /// </summary>
    private string? ResolveWorkspace(WebDavDriveState.Info dav, string? projectName, string projectId)
    {
        try
        {
            var selected = _davFolders.SelectedItem as string;
            if (selected is not null && !selected.StartsWith('—'))
            {
                var cleaned = WebDavDriveState.CleanText(selected);
                if (!string.IsNullOrWhiteSpace(cleaned) && Directory.Exists(cleaned))
                    return Path.GetFullPath(cleaned);
            }

            var byName = WebDavDriveState.ResolveProjectDirectory(dav.RootPath, projectName, projectId);
            if (!string.IsNullOrWhiteSpace(byName)) return byName;

            var safeName = WebDavDriveState.SanitizeDavProjectName(projectName);
            if (string.IsNullOrWhiteSpace(safeName))
                safeName = WebDavDriveState.SanitizeDavProjectName(projectId);
            if (string.IsNullOrWhiteSpace(safeName)) return null;

            var davRoot = dav.RootPath;
            // A root path containing a null character is rejected before it is combined or
            // created.
            if (davRoot.IndexOf('\0') >= 0) return null;

            var root = Path.Combine(davRoot, safeName);
            try
            {
                Directory.CreateDirectory(root);
                // Creating the folder is best effort; any exception, or a folder that still does
                // not exist, leads to null.
                if (Directory.Exists(root)) return Path.GetFullPath(root);
            }
            catch { /* fall through */ }

            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static string? TrySnapshotName(JsonElement? snapshot)
    {
        // Reads "name", then "displayName", and only string values count. A snapshot that is
        // missing or is not a JSON object gives null.
        if (snapshot is not { ValueKind: JsonValueKind.Object } snap) return null;
        if (snap.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
            return n.GetString();
        if (snap.TryGetProperty("displayName", out var dn) && dn.ValueKind == JsonValueKind.String)
            return dn.GetString();
        return null;
    }

    /// <summary>
    /// Returns true only when the dialog closes with OK. The profile may still have been changed
    /// when it returns false.
    /// </summary>
    public static bool TryGet(IWin32Window owner, DeviceProfile profile)
    {
        using var dlg = new GetProjectForm(profile);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }
}
