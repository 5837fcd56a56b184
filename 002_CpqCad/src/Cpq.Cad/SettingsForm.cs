/*
 * A settings and diagnostics dialog for the CAD client: it edits the shared device profile, pairs
 * the device with the API to get a token, pulls a project snapshot into the local cache and
 * workspace, and tries out the CAD job queue. Nearly every action first calls PersistFromUi, so
 * the profile matches the text boxes and is saved before it is read. Pairing and sync update the
 * profile, refresh the status labels, tick the connection monitor and then call the owner's
 * workspace callback. A token that starts with "local-" is made offline, and sync and the queue
 * actions refuse it. SetConnectionDetail can be called from any thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cpq.Core.Workspace;
using Cpq.UI;

namespace Cpq.Cad;

/// <summary>Настройки и диагностика синхронизации CAD ↔ Web.</summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// Belongs to the caller and is changed in place. Every change is written back through
    /// DeviceProfileStore.Save.
    /// </summary>
    private readonly DeviceProfile _profile;
    private readonly ConnectionMonitor _monitor;
    /// <summary>
    /// Called after the project folder changes, after a successful or local pairing, and after a
    /// completed sync, so the owner can reload what depends on the workspace.
    /// </summary>
    private readonly Action _onWorkspaceChanged;
    private readonly TextBox _apiUrl;
    private readonly TextBox _orgId;
    private readonly TextBox _projectId;
    private readonly TextBox _deviceName;
    private readonly Label _status;
    private readonly Label _connDetail;
    private readonly Label _syncInfo;
    private readonly Label _jobInfo;
    private readonly ListBox _entities;
    private readonly GalleryButton _btnPair;
    private readonly GalleryButton _btnSync;

    public SettingsForm(DeviceProfile profile, ConnectionMonitor monitor, Action onWorkspaceChanged)
    {
        _profile = profile;
        _monitor = monitor;
        _onWorkspaceChanged = onWorkspaceChanged;
        Text = "Настройки";
        GalleryDialogShell.PrepareForm(this, GalleryDialogShell.DialogSize.Standard);

        var header = GalleryDialogShell.CreateHeader("Настройки", "Подключение · синхронизация · очередь");

        var (panel, form) = GalleryDialogShell.CreateFormBody(scroll: true);

        _status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(1200, 0),
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            BackColor = Color.Transparent,
            Text = StatusText(),
            Margin = new Padding(0, 0, 0, 2),
        };
        // Status colour follows the token: the warning colour when there is no token, the success
        // colour when there is one.
        ApplyStatusStyle();

        _connDetail = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(1200, 0),
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            BackColor = Color.Transparent,
            Text = "Проверка связи: —",
            Margin = new Padding(0, 0, 0, 12),
        };

        _btnPair = WorkspaceChrome.PrimaryButton("Привязать", 130);
        _btnPair.Click += OnPairClick;

        _btnSync = WorkspaceChrome.SecondaryButton("Синхронизировать", 150);
        _btnSync.Click += OnSyncClick;

        var btnViewer = WorkspaceChrome.SecondaryButton("Открыть Viewer", 150);
        btnViewer.Click += (_, _) => LaunchViewer();

        var btnWorkspace = WorkspaceChrome.SecondaryButton("Папка проекта…", 140);
        btnWorkspace.Click += (_, _) =>
        {
            PersistFromUi();
            // WorkspaceRoot is cleared before the wizard runs and restored from prevRoot if
            // EnsureWorkspace returns false, so a cancelled choice keeps the earlier folder. The
            // profile is saved in both cases.
            var prevRoot = _profile.WorkspaceRoot;
            _profile.WorkspaceRoot = null;
            if (!WorkspaceWizardForm.EnsureWorkspace(this, _profile))
                _profile.WorkspaceRoot = prevRoot;
            DeviceProfileStore.Save(_profile);
            // If the project's local database is open, its path is shown. Otherwise the chosen
            // folder is shown, or a dash when there is none.
            var st = ProjectLocalDb.StatusFor(_profile.ProjectId);
            _syncInfo.Text = st.Open
                ? "БД: " + st.DbPath
                : "Папка проекта: " + (_profile.WorkspaceRoot ?? "—");
            _onWorkspaceChanged();
        };

        var btnReset = WorkspaceChrome.TertiaryButton("Сбросить токен", 130);
        btnReset.Click += (_, _) =>
        {
            // Resetting clears the token and both timestamps. PersistFromUi then saves them
            // together with any field edits.
            _profile.DeviceToken = null;
            _profile.LastPairedUtc = null;
            _profile.LastHeartbeatUtc = null;
            PersistFromUi();
            _status.Text = StatusText();
            ApplyStatusStyle();
            // The returned task is not awaited, so the snackbar shows without waiting for the
            // monitor tick.
            _monitor.TickAsync();
            UiMsg.Snack(this, "Токен сброшен");
        };

        var rowPairing = WorkspaceChrome.CreateFormActionStrip();
        rowPairing.Controls.Add(_btnPair);
        rowPairing.Controls.Add(_btnSync);
        rowPairing.Controls.Add(btnWorkspace);

        var rowSystem = WorkspaceChrome.CreateFormActionStrip();
        rowSystem.Controls.Add(btnViewer);
        rowSystem.Controls.Add(btnReset);

        var btnEnqueue = WorkspaceChrome.SecondaryButton("Очередь (демо)", 140);
        btnEnqueue.Click += OnEnqueueDemoClick;

        var btnPoll = WorkspaceChrome.PrimaryButton("Забрать задание", 150);
        btnPoll.Click += OnPollJobClick;

        _jobInfo = new Label
        {
            Height = 22,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            BackColor = Color.Transparent,
            Text = "Задание: —",
            Margin = new Padding(0, 0, 0, 4),
        };

        var rowQueue = WorkspaceChrome.CreateFormActionStrip();
        rowQueue.Controls.Add(btnEnqueue);
        rowQueue.Controls.Add(btnPoll);

        _syncInfo = new Label
        {
            Height = 20,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            BackColor = Color.Transparent,
            Text = "Локальный проект: (пусто)",
            Margin = new Padding(0, 0, 0, 4),
        };

        _entities = new ListBox
        {
            Font = CpqTheme.UiFont,
            BorderStyle = BorderStyle.None,
            IntegralHeight = false,
        };

        // The org and project groups are kept in variables so that refreshLegacyFields can hide or
        // show them as a whole.
        var orgGroup = WorkspaceChrome.CreateFieldGroup("Организация", out _orgId, value: _profile.OrgId ?? "");
        var projectGroup = WorkspaceChrome.CreateFieldGroup("id проекта (для CAD)", out _projectId, value: _profile.ProjectId ?? "");

        // ── Подключение ─────────────────────────────────────
        form.Controls.Add(WorkspaceChrome.CreateSectionHeading("Подключение", firstSection: true));
        form.Controls.Add(WorkspaceChrome.CreateFieldPair(
            "Адрес API", out _apiUrl, _profile.ApiBaseUrl,
            "Имя устройства", out _deviceName, _profile.DeviceName));
        form.Controls.Add(orgGroup);
        form.Controls.Add(projectGroup);

        // Hides the org and project fields when HideLegacyOrgProject is true for the typed API
        // address. It runs once at build time and again on Leave, so the fields change only when
        // focus leaves the address box.
        void refreshLegacyFields()
        {
            var hide = CadAxisProdPairing.HideLegacyOrgProject(_apiUrl.Text);
            orgGroup.Visible = !hide;
            projectGroup.Visible = !hide;
        }

        refreshLegacyFields();
        _apiUrl.Leave += (_, _) => refreshLegacyFields();
        form.Controls.Add(rowPairing);
        form.Controls.Add(rowSystem);
        form.Controls.Add(_status);
        form.Controls.Add(_connDetail);

        // ── Очередь CAD ─────────────────────────────────────
        form.Controls.Add(WorkspaceChrome.CreateSectionHeading("Очередь CAD", firstSection: false));
        form.Controls.Add(rowQueue);
        form.Controls.Add(_jobInfo);

        // ── Локальный кэш проекта ───────────────────────────
        form.Controls.Add(WorkspaceChrome.CreateSectionHeading("Локальный кэш проекта", firstSection: false));
        form.Controls.Add(_syncInfo);
        _entities.Dock = DockStyle.Fill;
        var entitiesPane = WorkspaceChrome.CreateBoundedPane("Сущности (последняя синхронизация)", _entities, 120);
        form.Controls.Add(entitiesPane);

        var btnOk = WorkspaceChrome.PrimaryButton("Готово", 120, 32);
        btnOk.Click += (_, _) =>
        {
            PersistFromUi();
            DialogResult = DialogResult.OK;
            Close();
        };
        var footer = WorkspaceChrome.CreateDialogFooterPrimaryOnly(btnOk);

        GalleryDialogShell.Mount(this, header, panel, footer);

        // The cache view is filled when the form is first shown rather than in the constructor,
        // and then the form is centred on its owner.
        Shown += (_, _) =>
        {
            RefreshProjectStoreUi();
            CenterToParent();
        };
    }

    /// <summary>
    /// IsDisposed stops updates after the dialog closes. From a non-UI thread, the call is
    /// re-posted through BeginInvoke and runs again on the UI thread. The label colour comes from
    /// ConnectionMonitor.ColorFor for the given state.
    /// </summary>
    public void SetConnectionDetail(ConnectionState state, string detail)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
            BeginInvoke(new Action(() => SetConnectionDetail(state, detail)));
        else
        {
            _connDetail.Text = "Проверка связи: " + detail;
            _connDetail.ForeColor = ConnectionMonitor.ColorFor(state);
        }
    }

    /// <summary>
    /// Builds the status line from the profile. With a token of "abc123456789", the tail is its
    /// last 8 characters, "23456789". A token shorter than 8 characters is shown whole. The pack
    /// revision, template version and payload hash are added only when present.
    /// </summary>
    private string StatusText()
    {
        if (string.IsNullOrEmpty(_profile?.DeviceToken))
            return "Статус: не привязан — нажмите «Привязать»";

        var t = _profile.DeviceToken!;
        var tail = t[^Math.Min(8, t.Length)..];
        var packPart = "";
        if (!string.IsNullOrWhiteSpace(_profile.LastPackRev))
            packPart += " · pack " + _profile.LastPackRev;
        if (_profile.LastTemplateVersion is { } tv)
            packPart += " · tpl v" + tv;
        if (!string.IsNullOrWhiteSpace(_profile.LastPayloadHash))
            packPart += " · hash " + _profile.LastPayloadHash.Trim()[..Math.Min(8, _profile.LastPayloadHash.Trim().Length)];

        // The "u" format gives a universal sortable date. A null LastPairedUtc leaves that part
        // empty.
        return $"Статус: привязан · …{tail} · {_profile.LastPairedUtc:u}{packPart}";
    }

    private void ApplyStatusStyle()
    {
        // Returns without doing anything if the status label has not been set yet.
        if (_status == null) return;
        _status.ForeColor = string.IsNullOrEmpty(_profile?.DeviceToken)
            ? CpqTheme.Warning
            : CpqTheme.Success;
    }

    /// <summary>
    /// Copies the trimmed text boxes into the profile and saves it. A blank device name falls back
    /// to the machine name. Because every handler calls this first, edits are saved even when the
    /// action later fails validation.
    /// </summary>
    private void PersistFromUi()
    {
        _profile.ApiBaseUrl = _apiUrl.Text.Trim();
        _profile.OrgId = _orgId.Text.Trim();
        _profile.ProjectId = _projectId.Text.Trim();
        _profile.DeviceName = string.IsNullOrWhiteSpace(_deviceName.Text)
            ? Environment.MachineName
            : _deviceName.Text.Trim();
        DeviceProfileStore.Save(_profile);
    }

    /// <summary>
    /// Shows the local database state and the last cached sync for the profile's project. Any
    /// exception is caught and its message is put in the info label, so the list may be left partly
    /// filled or empty.
    /// </summary>
    private void RefreshProjectStoreUi()
    {
        try
        {
            // The list is cleared first, so the early returns leave it empty rather than stale.
            _entities.Items.Clear();
            if (string.IsNullOrWhiteSpace(_profile.ProjectId))
            {
                _syncInfo.Text = "Локальный проект: не указан";
                return;
            }

            var dbStatus = ProjectLocalDb.StatusFor(_profile.ProjectId);
            var dbLine = dbStatus.Open
                ? "SQLite: " + dbStatus.DbPath + (dbStatus.LocalDirty ? " · есть локальные изменения" : "")
                : "SQLite: не открыта (укажите папку проекта)";

            var cached = ProjectStore.Load(_profile.ProjectId);
            if (cached == null)
            {
                _syncInfo.Text = dbLine + " · кэш sync пуст";
                return;
            }

            // A null entity list counts as empty. In that case the placeholder row is added below.
            var entities = cached.Entities ?? new List<EntitySummary>();
            _syncInfo.Text = $"{dbLine} · rev={cached.ProjectRev} · {cached.SyncedAtUtc:u} · сущностей {entities.Count}";

            foreach (var e in entities)
            {
                _entities.Items.Add($"[{e.Kind}] {e.Label} ({e.Id})");
            }

            if (_entities.Items.Count == 0)
                _entities.Items.Add("(нет сущностей)");
        }
        catch (Exception ex)
        {
            _syncInfo.Text = "Ошибка чтения кэша: " + ex.Message;
        }
    }

    /// <summary>
    /// Pairs the device with the API. On success it stores the returned token and any org, project
    /// and revision. If the request cannot reach the API, it may create a local token instead, but
    /// only in legacy mode with no pairing code.
    /// </summary>
    private async void OnPairClick(object? sender, EventArgs e)
    {
        PersistFromUi();
        if (string.IsNullOrWhiteSpace(_profile.ApiBaseUrl))
        {
            UiMsg.Alert(this, "Укажите адрес API.", "Платформа CPQ · CAD");
            return;
        }

        // A null result means the code dialog was cancelled. An empty code is allowed only when
        // the legacy org and project are both filled and the legacy fields are not hidden.
        var code = CadAxisPairCodeDialog.Ask(this);
        if (code == null)
            return;
        var hideLegacy = CadAxisProdPairing.HideLegacyOrgProject(_profile.ApiBaseUrl);
        // With hideLegacy false, an empty code, and org and project both set, the check passes and
        // pairing runs with the org and project instead of a code.
        if (string.IsNullOrWhiteSpace(code)
            && (hideLegacy || string.IsNullOrWhiteSpace(_profile.OrgId) || string.IsNullOrWhiteSpace(_profile.ProjectId)))
        {
            UiMsg.Alert(this, hideLegacy
                ? "Введите код привязки из ЛК."
                : "Укажите код привязки или организацию и проект.", "Платформа CPQ · CAD");
            return;
        }

        // The button stays disabled while the request runs. The finally block turns it back on for
        // every outcome.
        _btnPair.Enabled = false;
        try
        {
            using var client = new CadAxisClient(_profile.ApiBaseUrl);
            var pair = await CadAxisPairing.RunAsync(
                client, code, _profile.OrgId, _profile.ProjectId, _profile.DeviceName);
            // Success needs a good HTTP status, Ok, and a non-blank token. The returned org and
            // project replace the profile values and text boxes only when they are not blank.
            if (pair.HttpOk && pair.Ok && !string.IsNullOrWhiteSpace(pair.DeviceToken))
            {
                _profile.DeviceToken = pair.DeviceToken;
                _profile.LastPairedUtc = DateTimeOffset.UtcNow;
                if (!string.IsNullOrWhiteSpace(pair.OrgId)) _profile.OrgId = pair.OrgId;
                if (!string.IsNullOrWhiteSpace(pair.ProjectId))
                {
                    _profile.ProjectId = pair.ProjectId;
                    _projectId.Text = _profile.ProjectId;
                }
                if (!string.IsNullOrWhiteSpace(pair.OrgId))
                    _orgId.Text = _profile.OrgId;
                if (!string.IsNullOrWhiteSpace(pair.ProjectRev)) _profile.LastProjectRev = pair.ProjectRev;
                DeviceProfileStore.Save(_profile);
                _status.Text = StatusText();
                ApplyStatusStyle();
                // The monitor tick is awaited before the workspace step, so the connection state
                // is current when the folder wizard may appear.
                await _monitor.TickAsync();
                EnsureProjectWorkspace();
                _onWorkspaceChanged();
                UiMsg.Snack(this, "Привязка выполнена", "", 2.5f);
                return;
            }

            // A failure reported by the server shows its message, or the raw response, and never
            // falls back to a local token.
            UiMsg.Alert(this, "Привязка не удалась:\n" + (pair.Message ?? pair.Raw), "Платформа CPQ · CAD");
            return;
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or System.Threading.Tasks.TaskCanceledException)
        {
            /* API недоступен — ниже локальный токен, только для сценария без регулярной связи */
        }
        catch (Exception ex)
        {
            // Any other exception is shown and ends the handler without a local token.
            UiMsg.Alert(this, ex.Message, "Платформа CPQ · CAD");
            return;
        }
        finally
        {
            _btnPair.Enabled = true;
        }

        // Reached only after an HttpRequestException or TaskCanceledException. If a code was typed
        // or legacy fields are hidden, no local token is made.
        if (hideLegacy || !string.IsNullOrWhiteSpace(code))
        {
            UiMsg.Alert(this, "Привязка не удалась. Локальный токен не создан.", "Платформа CPQ · CAD");
            return;
        }

        // The local token is "local-" followed by 32 hex digits from a new GUID. This prefix is
        // what sync, enqueue and poll check before they refuse to run.
        _profile.DeviceToken = "local-" + Guid.NewGuid().ToString("N");
        _profile.LastPairedUtc = DateTimeOffset.UtcNow;
        DeviceProfileStore.Save(_profile);
        _status.Text = StatusText();
        ApplyStatusStyle();
        await _monitor.TickAsync();
        EnsureProjectWorkspace();
        _onWorkspaceChanged();
        UiMsg.Snack(this, "Локальная привязка (API недоступен)", "", 2.5f);
    }

    /// <summary>
    /// Fetches the project snapshot from the last known revision, saves it to the local cache and
    /// workspace, updates the revision data in the profile, then runs binding health and the pack
    /// step.
    /// </summary>
    private async void OnSyncClick(object? sender, EventArgs e)
    {
        PersistFromUi();
        if (string.IsNullOrWhiteSpace(_profile.ApiBaseUrl)
            || string.IsNullOrWhiteSpace(_profile.ProjectId))
        {
            UiMsg.Alert(this, "Укажите адрес API и проект.", "Платформа CPQ · CAD");
            return;
        }

        _btnSync.Enabled = false;
        try
        {
            // Local tokens are refused before any network call is made.
            if (!string.IsNullOrEmpty(_profile.DeviceToken)
                && _profile.DeviceToken.StartsWith("local-", StringComparison.OrdinalIgnoreCase))
            {
                UiMsg.Alert(
                    this,
                    "Локальный токен не синхронизируется с Web.\n" +
                    "Привяжите устройство к API (код привязки).", "Платформа CPQ · CAD");
                return;
            }

            using var client = new CadAxisClient(_profile.ApiBaseUrl);
            var result = await client.SyncAsync(
                _profile.ProjectId,
                _profile.LastProjectRev,
                _profile.DeviceToken);

            if (!result.HttpOk || !result.Ok)
            {
                UiMsg.Snack(this, "Ошибка синхронизации: " + result.Message, "", 3.5f);
                return;
            }

            // If no project folder is chosen, the fetched result is dropped: nothing is cached and
            // LastProjectRev keeps its old value.
            if (!EnsureProjectWorkspace())
                return;

            // The cache record uses the project id returned by the server, not the one in the
            // profile.
            var entities = ProjectStore.ExtractEntities(result.Snapshot);
            ProjectStore.Save(new CachedProject
            {
                OrgId = _profile.OrgId,
                ProjectId = result.ProjectId,
                ProjectRev = result.ProjectRev,
                SyncedAtUtc = DateTimeOffset.UtcNow,
                Message = result.Message,
                Snapshot = result.Snapshot,
                Entities = entities,
            });

            try
            {
                // The snapshot file is written only when a snapshot came back. A write failure is
                // swallowed and does not stop the sync.
                if (result.Snapshot.HasValue)
                    Cpq.Core.Workspace.ProjectWorkspace.WriteSyncSnapshot(result.Snapshot!.Value.GetRawText());
            }
            catch
            {
                /* кэш file:// опционально */
            }

            // The project revision is always replaced. The pack revision, template version and
            // hash keep their earlier values when the result has null for them.
            _profile.LastProjectRev = result.ProjectRev;
            _profile.LastPackRev = result.PackRev ?? _profile.LastPackRev;
            _profile.LastTemplateVersion = result.TemplateVersion ?? _profile.LastTemplateVersion;
            _profile.LastPayloadHash = result.PayloadHash ?? _profile.LastPayloadHash;
            DeviceProfileStore.Save(_profile);

            BindingHealthAfterSync.Run(_profile.ProjectId);

            var packLine = "";
            try
            {
                // A pack failure does not fail the sync. Its message becomes the bracketed note in
                // the final snackbar. The profile is saved again after the pack step.
                packLine = await ProjectPackSync.RunAsync(client, _profile, this);
                DeviceProfileStore.Save(_profile);
            }
            catch (Exception ex)
            {
                packLine = "pack: " + ex.Message;
            }

            RefreshProjectStoreUi();
            _onWorkspaceChanged();
            UiMsg.Snack(this, "Синхронизировано rev=" + result.ProjectRev
                + (string.IsNullOrWhiteSpace(packLine) ? "" : " (" + packLine + ")"), "", 3.5f);
        }
        catch (Exception ex)
        {
            // Exceptions outside the inner try blocks end the sync with a snackbar instead of an
            // alert.
            UiMsg.Snack(this, "Синхронизация недоступна: " + ex.Message, "", 3.5f);
        }
        finally
        {
            _btnSync.Enabled = true;
        }
    }

    /// <summary>
    /// Runs the workspace wizard for the profile. It returns false, with a snackbar, when no folder
    /// is set. Otherwise the info label shows the folder, replaced by the database path when the
    /// database is open.
    /// </summary>
    private bool EnsureProjectWorkspace()
    {
        PersistFromUi();
        if (!WorkspaceWizardForm.EnsureWorkspace(this, _profile))
        {
            UiMsg.Snack(this, "Папка проекта не выбрана — данные не сохранены в workspace", "", 3f);
            return false;
        }

        _syncInfo.Text = "Папка проекта: " + (_profile.WorkspaceRoot ?? "—");
        var st = ProjectLocalDb.StatusFor(_profile.ProjectId);
        if (st.Open)
            _syncInfo.Text = "БД: " + st.DbPath;
        return true;
    }

    /// <summary>
    /// Asks the server to queue a demo job for this device. It needs a server-issued token, not a
    /// local one. Errors go to the job label.
    /// </summary>
    private async void OnEnqueueDemoClick(object? sender, EventArgs e)
    {
        PersistFromUi();
        if (string.IsNullOrWhiteSpace(_profile.DeviceToken)
            || _profile.DeviceToken!.StartsWith("local-", StringComparison.OrdinalIgnoreCase))
        {
            UiMsg.Alert(this, "Нужна привязка к API (не локальный токен).", "Платформа CPQ · CAD");
            return;
        }

        try
        {
            using var client = new CadAxisClient(_profile.ApiBaseUrl);
            var r = await client.EnqueueDemoAsync(_profile.DeviceToken);
            _jobInfo.Text = r.Ok
                ? "Задание: демо в очереди — нажмите «Забрать задание»"
                : "Задание: ошибка — " + r.Message;
            UiMsg.Snack(this, r.Ok ? "Демо-задание добавлено" : (r.Message ?? "ошибка"), "", 2.5f);
        }
        catch (Exception ex)
        {
            _jobInfo.Text = "Задание: " + ex.Message;
        }
    }

    /// <summary>
    /// Takes the next queued job, applies it locally, reports the result back, and tries to start
    /// the CAD application.
    /// </summary>
    private async void OnPollJobClick(object? sender, EventArgs e)
    {
        PersistFromUi();
        if (string.IsNullOrWhiteSpace(_profile.DeviceToken)
            || _profile.DeviceToken!.StartsWith("local-", StringComparison.OrdinalIgnoreCase))
        {
            UiMsg.Alert(this, "Нужна привязка к API (не локальный токен).", "Платформа CPQ · CAD");
            return;
        }

        try
        {
            using var client = new CadAxisClient(_profile.ApiBaseUrl);
            var (ok, job, msg) = await JobClient.PollNextAsync(client, _profile.DeviceToken);
            if (!ok)
            {
                _jobInfo.Text = "Задание: ошибка опроса — " + msg;
                return;
            }

            // A successful poll with no job means the queue is empty, which is not treated as an
            // error.
            if (job == null)
            {
                _jobInfo.Text = "Задание: очередь пуста";
                UiMsg.Snack(this, "Нет заданий", "", 2f);
                return;
            }

            // The job's project id is used when set. Otherwise the profile's project is used.
            var projectId = string.IsNullOrWhiteSpace(job.ProjectId) ? _profile.ProjectId : job.ProjectId;
            var (path, status, resultJson) = JobClient.EnqueueLocalApply(projectId, job);

            // "failed" and "failure" are reported as "failure". Every other local status is
            // reported as "partial", so "ok" also becomes "partial".
            var reportStatus = status == "failed" || status == "failure" ? "failure" : "partial";

            var (reported, reportMsg) = await JobClient.CompleteAsync(
                client, _profile.DeviceToken, job, reportStatus, resultJson);

            // The CAD launch is tried whether or not the report succeeded. Its result only changes
            // the suffix on the label and snackbar.
            var tflexLine = TFlexLauncher.TryStart() ? " · T-FLEX запущен" : " · откройте T-FLEX";

            _jobInfo.Text = reported
                ? $"Задание: {job.JobId} · {reportStatus} → {path}{tflexLine}"
                : "Задание: " + job.JobId + " — " + reportMsg;

            UiMsg.Snack(this, reported
                ? "Задание передано в CAD" + tflexLine
                : reportMsg, "", 3.5f);
        }
        catch (Exception ex)
        {
            _jobInfo.Text = "Задание: " + ex.Message;
        }
    }

    /// <summary>
    /// Looks for the viewer in this order: next to this program, in a sibling Viewer folder, then
    /// in two Program Files locations. GetFullPath resolves the ".." before the existence check,
    /// and the first file that exists is used.
    /// </summary>
    private void LaunchViewer()
    {
        var local = Path.Combine(AppContext.BaseDirectory, "Cpq.Viewer.exe");
        var parent = Path.Combine(AppContext.BaseDirectory, "..", "Viewer", "Cpq.Viewer.exe");
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var installed = Path.Combine(pf, "PlatformaCPQ", "CadDesktop", "Viewer", "Cpq.Viewer.exe");
        var legacy = Path.Combine(pf, "MidaNex", "CadDesktop", "Viewer", "Cpq.Viewer.exe");

        var viewer = new[] { local, parent, installed, legacy }
            .Select(Path.GetFullPath)
            .FirstOrDefault(File.Exists);

        if (viewer == null)
        {
            UiMsg.Alert(this, "Cpq.Viewer.exe не найден. Установите модуль Viewer.", "Платформа CPQ · CAD");
            return;
        }

        // Starts the viewer through the shell. The returned Process, which may be null, is
        // disposed right away because it is not tracked.
        Process.Start(new ProcessStartInfo
        {
            FileName = viewer,
            UseShellExecute = true,
        })?.Dispose();
    }
}
