/*
 * Main CAD window: a header with a project chip and a settings button above a tab control that
 * holds just the project tab until a project is open. Tab content is built lazily by
 * EnsureSelectedTab when a tab becomes selected, and each page is tagged with the trimmed project
 * id so it is rebuilt only when the id changes or InvalidateWorkspaceTabs clears it. The project
 * home reports an opened project through OnProjectOpened, which checks the folder, the id and the
 * local database before setting _projectOpen and starting job polling. The profile is reloaded
 * from DeviceProfileStore after the settings dialog closes, the connection monitor starts on
 * Shown, and both background services are disposed on FormClosed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Cpq.Core.Security;
using Cpq.Core.Workspace;
using Cpq.UI;
using MaterialSurface;

namespace Cpq.Cad;

public sealed class MainForm : Form
{
    private readonly Label _projectChipLabel;
    private readonly Panel _projectChip;
    private readonly TabControl _tabs;
    private readonly TabPage _tabProject;
    private readonly TabPage _tabCapture;
    private readonly TabPage _tabRules;
    private readonly TabPage _tabTasks;
    private readonly TabPage _tabRun;
    private readonly TabPage _tabDebug;
    /// <summary>
    /// Replaced by OnProjectOpened and reloaded after settings; the monitor and the job poller read
    /// it through lambdas, so they see each reassignment without being recreated.
    /// </summary>
    private DeviceProfile _profile;
    private readonly ConnectionMonitor _monitor;
    private readonly JobPollService _jobs;
    /// <summary>
    /// Created lazily on the project tab and kept so later profile changes can be pushed to it with
    /// SetProfile.
    /// </summary>
    private ProjectHomeForm? _projectHome;
    /// <summary>
    /// Non-null only while the settings dialog is shown modally, so connection-state callbacks
    /// reach it only during that time.
    /// </summary>
    private SettingsForm? _settings;
    /// <summary>
    /// Gates the work tabs, the tab-change redirect and the job-status snackbars; it is true only
    /// after OnProjectOpened passes all its checks.
    /// </summary>
    private bool _projectOpen;

    public MainForm()
    {
        _profile = DeviceProfileStore.Load();
        // Neither service runs yet: the monitor is started in the Shown handler and the job poller
        // only once a project opens.
        _monitor = new ConnectionMonitor(() => _profile, OnConnectionState, 15000);
        _jobs = new JobPollService(() => _profile, OnJobStatus, 15000);
        Text = CpqTheme.ProductCadWithBuild(GetType().Assembly);
        MinimumSize = new Size(1040, 720);
        Size = new Size(1240, 820);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;
        // If icon extraction throws, the form simply keeps its default icon.
        try
        {
            var ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (ico != null)
                Icon = ico;
        }
        catch
        {
            // ignore
        }

        var header = CpqTheme.CreateHeaderCard(56);
        header.Padding = new Padding(16, 10, 16, 10);
        var title = new Label
        {
            AutoSize = true,
            Text = "Платформа CPQ · CAD",
            Font = CpqTheme.BrandFont,
            ForeColor = CpqTheme.Primary,
            Location = new Point(16, 16),
            BackColor = Color.Transparent,
        };
        header.Controls.Add(title);

        // The label gets its own Click handler because a click on a child control does not raise
        // the panel's Click event; both send the user to the project tab.
        _projectChip = WorkspaceChrome.CreateProjectChip(ProjectChipText(), out _projectChipLabel);
        _projectChip.Location = new Point(180, 14);
        _projectChip.Cursor = Cursors.Hand;
        _projectChip.Click += (_, _) =>
        {
            _tabs.SelectedTab = _tabProject;
            EnsureSelectedTab();
        };
        _projectChipLabel.Click += (_, _) =>
        {
            _tabs.SelectedTab = _tabProject;
            EnsureSelectedTab();
        };
        header.Controls.Add(_projectChip);

        var btnSettings = WorkspaceChrome.PrimaryButton("Настройки", 110, 32);
        btnSettings.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnSettings.Click += (_, _) => OpenSettings();
        header.Controls.Add(btnSettings);
        // Keeps the button 16 px from the right edge and stretches the chip up to 12 px before it,
        // never narrower than 160. Example: client width 1240 gives w = 1224, button left 1114 for
        // width 110, chip width 1114 − 180 − 12 = 922.
        header.Resize += (_, _) =>
        {
            var w = header.ClientSize.Width - 16;
            btnSettings.Left = w - btnSettings.Width;
            btnSettings.Top = 12;
            _projectChip.Width = Math.Max(160, btnSettings.Left - _projectChip.Left - 12);
            _projectChipLabel.Width = _projectChip.Width;
        };

        // The click lambdas above capture the field, not its value, so assigning it here, before
        // any click can fire, is enough.
        _tabs = new TabControl { Dock = DockStyle.Fill };
        WorkspaceChrome.StyleOwnerDrawTabs(_tabs);
        _tabProject = MakeTabPage("Проект");
        _tabCapture = MakeTabPage("Захват");
        _tabRules = MakeTabPage("Правила модели");
        _tabTasks = MakeTabPage("Задачи генерации");
        _tabRun = MakeTabPage("Запуск");
        _tabDebug = MakeTabPage("Отладка");

        // Only the project tab is added now; ApplyWorkTabsVisibility adds the other pages once a
        // project is open.
        _tabs.TabPages.Add(_tabProject);

        // Setting SelectedTab inside this handler raises the event again; the nested call finds
        // the project tab selected and passes straight to EnsureSelectedTab.
        _tabs.SelectedIndexChanged += (_, _) =>
        {
            if (!_projectOpen && _tabs.SelectedTab != _tabProject)
            {
                _tabs.SelectedTab = _tabProject;
                UiMsg.Snack(this, "Сначала откройте проект", "", 2f);
            }

            EnsureSelectedTab();
        };

        Controls.Add(_tabs);
        Controls.Add(header);
        FormClosed += (_, _) =>
        {
            _jobs.Dispose();
            _monitor.Dispose();
        };
        // Startup always begins with no open project, so the chip shows the placeholder and the
        // work tabs are removed before the monitor starts.
        Shown += (_, _) =>
        {
            _projectOpen = false;
            RefreshProjectChrome();
            _tabs.SelectedTab = _tabProject;
            EnsureSelectedTab();
            _monitor.Start();
        };
    }

    /// <summary>
    /// UseVisualStyleBackColor is turned off because otherwise the visual-style background replaces
    /// the BackColor set here.
    /// </summary>
    private static TabPage MakeTabPage(string title) =>
        new TabPage(title)
        {
            BackColor = CpqTheme.Background,
            Padding = new Padding(0),
            UseVisualStyleBackColor = false,
        };

    /// <summary>
    /// Example: project open, ProjectId " p1 ", existing root "C:\Work\Alpha" gives "Проект: Alpha
    /// · C:\Work\Alpha (p1)". If the root does not exist, or reading it throws, the project id is
    /// used as the folder name.
    /// </summary>
    private string ProjectChipText()
    {
        if (!_projectOpen || string.IsNullOrWhiteSpace(_profile.ProjectId))
            return "Проект: —";

        var projectId = _profile.ProjectId.Trim();
        var rootRaw = string.IsNullOrWhiteSpace(_profile.WorkspaceRoot)
            ? "—"
            : _profile.WorkspaceRoot.Trim();
        string folderName;
        try
        {
            folderName = Directory.Exists(rootRaw)
                ? new DirectoryInfo(rootRaw).Name
                : projectId;
        }
        catch
        {
            folderName = projectId;
        }

        return $"Проект: {folderName} · {rootRaw} ({projectId})";
    }

    private void RefreshProjectChrome()
    {
        _projectChipLabel.Text = ProjectChipText();
        ApplyWorkTabsVisibility();
    }

    /// <summary>До открытия проекта — только «Проект»; после — полный набор вкладок.</summary>
    private void ApplyWorkTabsVisibility()
    {
        // Removing a page disposes its children and clears its Tag, so re-adding it later forces
        // EnsureSelectedTab to build fresh content.
        void Ensure(TabPage page, bool show)
        {
            if (show)
            {
                if (!_tabs.TabPages.Contains(page))
                    _tabs.TabPages.Add(page);
                return;
            }

            if (!_tabs.TabPages.Contains(page))
                return;

            WinFormsSafe.DisposeChildren(page);
            page.Tag = null;
            _tabs.TabPages.Remove(page);
        }

        Ensure(_tabCapture, _projectOpen);
        Ensure(_tabRules, _projectOpen);
        Ensure(_tabTasks, _projectOpen);
        Ensure(_tabRun, _projectOpen);
        Ensure(_tabDebug, _projectOpen);

        if (!_projectOpen)
            _tabs.SelectedTab = _tabProject;
    }

    /// <summary>
    /// The profile is applied to the workspace first, and the database must report IsOpen; on any
    /// failed check the chrome is still refreshed, which removes the work tabs and leaves the
    /// project tab selected.
    /// </summary>
    private void OnProjectOpened(DeviceProfile profile)
    {
        _profile = profile;
        DeviceProfileStore.ApplyWorkspace(_profile);
        _projectOpen = !string.IsNullOrWhiteSpace(_profile.WorkspaceRoot)
                       && Directory.Exists(_profile.WorkspaceRoot)
                       && !string.IsNullOrWhiteSpace(_profile.ProjectId)
                       && ProjectLocalDb.IsOpen;
        RefreshProjectChrome();
        // Clears content built for any earlier project even when the id is the same, so every work
        // tab is rebuilt against the newly opened workspace.
        InvalidateWorkspaceTabs();
        if (!_projectOpen)
            return;
        _jobs.Start();
        // The explicit EnsureSelectedTab covers the case where the capture tab was already
        // selected and no change event fires.
        _tabs.SelectedTab = _tabCapture;
        EnsureSelectedTab();
    }

    private void OpenSettings()
    {
        try
        {
            // The callback lets the settings dialog refresh the main window while it is still
            // open; the same refresh is repeated after it closes.
            using var f = new SettingsForm(_profile, _monitor, () =>
            {
                _profile = DeviceProfileStore.Load();
                RefreshProjectChrome();
                InvalidateWorkspaceTabs();
                _projectHome?.SetProfile(_profile);
            });

            _settings = f;
            f.ShowDialog(this);
            _settings = null;
        }
        catch (Exception ex)
        {
            // The stack trace is shown along with the message; after the error the profile is
            // still reloaded below.
            MessageBox.Show(
                $"Не удалось открыть Настройки:\n\n{ex.Message}\n\n{ex.StackTrace}",
                "Платформа CPQ · CAD",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        // Runs whether the dialog succeeded or failed, so the window always reflects the stored
        // profile after settings.
        _profile = DeviceProfileStore.Load();
        RefreshProjectChrome();
        InvalidateWorkspaceTabs();
        _projectHome?.SetProfile(_profile);
    }

    private void EnsureSelectedTab()
    {
        var page = _tabs.SelectedTab;
        if (page == null)
            return;

        if (page == _tabProject)
        {
            // The home control is rebuilt when it was never created or the page has lost its
            // controls; otherwise only its profile is updated.
            if (_projectHome == null || page.Controls.Count == 0)
            {
                WinFormsSafe.DisposeChildren(page);
                _projectHome = new ProjectHomeForm(_profile, OnProjectOpened);
                _projectHome.Dock = DockStyle.Fill;
                page.Controls.Add(_projectHome);
            }
            else
            {
                _projectHome.SetProfile(_profile);
            }
            return;
        }

        if (!_projectOpen)
            return;

        var pid = _profile.ProjectId.Trim();
        // When the page already holds content for the same project id it is left as is, so
        // switching between tabs keeps user state.
        if (page.Tag as string == pid && page.Controls.Count > 0)
            return;

        WinFormsSafe.DisposeChildren(page);
        UserControl content;
        if (page == _tabCapture)
            content = new CaptureForm(pid);
        else if (page == _tabRules)
            content = new ModelRulesForm(pid);
        else if (page == _tabTasks)
            content = new GenerationTasksForm(pid);
        else if (page == _tabRun)
            content = new RunForm(pid);
        else if (page == _tabDebug)
            content = new DebugForm(pid);
        else
            content = new UserControl();
        // Any page not matched above gets an empty UserControl, so the selected page is never left
        // blank without content.
        content.Dock = DockStyle.Fill;
        page.Controls.Add(content);
        page.Tag = pid;
    }

    /// <summary>
    /// May be called off the UI thread, so the snackbar is marshalled with BeginInvoke; messages
    /// are dropped once the form is disposed or no project is open.
    /// </summary>
    private void OnJobStatus(string message)
    {
        if (IsDisposed || !_projectOpen)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => UiMsg.Snack(this, message, "", 4f)));
            return;
        }

        UiMsg.Snack(this, message, "", 4f);
    }

    private void OnConnectionState(ConnectionState state, string detail)
    {
        // Connection updates are forwarded only while the settings dialog is shown; otherwise they
        // are discarded.
        _settings?.SetConnectionDetail(state, detail);
    }

    private void InvalidateWorkspaceTabs()
    {
        // All five work pages are cleared, including ones currently removed from the tab control,
        // before only the selected page is rebuilt.
        foreach (var page in new[] { _tabCapture, _tabRules, _tabTasks, _tabRun, _tabDebug })
        {
            page.Tag = null;
            WinFormsSafe.DisposeChildren(page);
        }

        EnsureSelectedTab();
    }

    internal static System.Text.Json.JsonElement BuildOfflineDemoSnapshot(string projectId)
    {
        // In this $$ raw string single braces are literal JSON and double braces interpolate the
        // project id.
        using var doc = JsonDocument.Parse($$"""
        {
          "name": "Offline demo {{projectId}}",
          "settings": { "cadAxis": { "enabled": true } },
          "entities": [
            { "kind": "ui", "id": "width", "label": "Ширина", "name": "width" },
            { "kind": "var", "id": "v_height", "label": "Высота", "name": "height" },
            { "kind": "const", "id": "c_mat", "label": "Материал", "name": "material" },
            { "kind": "table", "id": "t_limits", "label": "limits", "name": "limits" }
          ]
        }
        """);
        // Clone is needed because the JsonDocument is disposed on return; the cloned element no
        // longer depends on it.
        return doc.RootElement.Clone();
    }
}
