/*
 * A Windows Forms control that lists the project folders found by the local catalog scan and lets
 * the user open, create, fetch over WebDAV or delete a project. Opening from the list, from a
 * browsed folder or from a new project all go through OpenRoot, while the WebDAV fetch has its own
 * path. On success both paths write into the shared DeviceProfile, save it with
 * DeviceProfileStore.Save, call the onOpened callback and rescan the list. The profile object is
 * changed in place, so the host sees the changes through its own reference. SetProfile replaces
 * that object and rescans.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cpq.Cad;

public sealed class ProjectHomeForm : UserControl
{
    /// <summary>
    /// Called after a successful open or fetch, and also before deleting the active project, with
    /// the cleared profile, so the host can drop its workspace.
    /// </summary>
    private readonly Action<DeviceProfile> _onOpened;
    private readonly ListView _list;
    private readonly Label _status;
    /// <summary>
    /// Not readonly because SetProfile swaps it. The open and delete paths write WorkspaceRoot,
    /// ProjectId, OrgId and LastProjectRev straight into this object.
    /// </summary>
    private DeviceProfile _profile;

    public ProjectHomeForm(DeviceProfile profile, Action<DeviceProfile> onOpened)
    {
        _profile = profile;
        _onOpened = onOpened;
        BackColor = UI.CpqTheme.Background;
        Font = UI.CpqTheme.UiFont;

        // The list pane goes into the returned panes container, and body holds panes, the status
        // bar and the command strip.
        var body = UI.WorkspaceChrome.CreateTabBody(out var panes);
        var top = UI.WorkspaceChrome.CreateCommandStrip(48, true);
        top.Controls.Add(Mk("Обновить", 96, false, (_, _) => RefreshList()));
        top.Controls.Add(Mk("Получить…", 110, true, (_, _) => GetFromWeb()));
        top.Controls.Add(Mk("Открыть…", 100, false, (_, _) => BrowseOpen()));
        top.Controls.Add(Mk("Создать…", 100, false, (_, _) => CreateNew()));

        _list = new ListView();
        UI.WorkspaceChrome.StyleListView(_list);
        _list.Columns.Add("Название", 200);
        _list.Columns.Add("Project Id", 160);
        _list.Columns.Add("БД", 70);
        _list.Columns.Add("Путь", 360);
        _list.FullRowSelect = true;
        _list.MultiSelect = false;
        _list.DoubleClick += (_, _) => OpenSelected();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) OpenSelected();
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => OpenSelected());
        menu.Items.Add("Удалить…", null, (_, _) => DeleteSelected());
        _list.ContextMenuStrip = menu;

        var listPane = UI.WorkspaceChrome.CreatePane(
            "Локальные проекты · " + ShortProjectsRoot(), _list);
        panes.Controls.Add(listPane);

        _status = UI.WorkspaceChrome.CreateStatusBar("Локальная папка + SQLite project.lfw.db");
        _status.Paint += StatusBarTopLine;
        body.Controls.Add(panes);
        body.Controls.Add(_status);
        body.Controls.Add(top);
        Controls.Add(body);
        Load += (_, _) => RefreshList();
    }

    /// <summary>
    /// Draws a one-pixel border-coloured line across the top edge of the status bar.
    /// </summary>
    private static void StatusBarTopLine(object sender, PaintEventArgs e)
    {
        if (sender is not Control c) return;
        using var pen = new Pen(UI.CpqTheme.Border);
        e.Graphics.DrawLine(pen, 0, 0, c.Width, 0);
    }

    private static string ShortProjectsRoot()
    {
        var r = Core.Workspace.LocalProjectCatalog.ProjectsRoot;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (r.StartsWith(home, StringComparison.OrdinalIgnoreCase))
            return "Documents" + r[home.Length..];
        return r;
    }

    public void SetProfile(DeviceProfile profile)
    {
        _profile = profile;
        RefreshList();
    }

    /// <summary>
    /// Builds a command button 32 pixels high and w pixels wide, in primary or secondary style,
    /// with the handler attached.
    /// </summary>
    private static Control Mk(string text, int w, bool primary, EventHandler click)
    {
        Control b = primary
            ? UI.WorkspaceChrome.PrimaryButton(text, w, 32)
            : UI.WorkspaceChrome.SecondaryButton(text, w, 32);
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Rebuilds the whole list from a fresh catalog scan and writes the project count and the
    /// active ProjectId (or "не выбран") to the status bar.
    /// </summary>
    private void RefreshList()
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        // Creates the catalog root first, so the scan has a folder to read on first run.
        Directory.CreateDirectory(Core.Workspace.LocalProjectCatalog.ProjectsRoot);
        var projects = Core.Workspace.LocalProjectCatalog.Scan(null, 4);
        foreach (var p in projects)
        {
            var it = new ListViewItem(p.DisplayName);
            it.SubItems.Add(string.IsNullOrWhiteSpace(p.ProjectId) ? "—" : p.ProjectId);
            it.SubItems.Add(p.HasDb ? "OK" : "—");
            it.SubItems.Add(p.Root);
            // Selected reads this Tag back to recover the LocalProjectInfo behind a row.
            it.Tag = p;
            // Marks the current workspace row. Only the profile path is made absolute, while
            // p.Root is compared exactly as the scan returned it, ignoring case.
            if (!string.IsNullOrWhiteSpace(_profile.WorkspaceRoot)
                && string.Equals(Path.GetFullPath(_profile.WorkspaceRoot), p.Root, StringComparison.OrdinalIgnoreCase))
            {
                it.Selected = true;
                it.ForeColor = UI.CpqTheme.Cta;
            }

            _list.Items.Add(it);
        }

        _list.EndUpdate();
        var active = string.IsNullOrWhiteSpace(_profile.ProjectId) ? "не выбран" : _profile.ProjectId;
        _status.Text = projects.Count + " проект(ов) · активный: " + active;
    }

    /// <summary>
    /// Returns null when no row is selected or the row's Tag is not a LocalProjectInfo. MultiSelect
    /// is off, so at most one row is selected.
    /// </summary>
    private Core.Workspace.LocalProjectInfo? Selected()
    {
        if (_list.SelectedItems.Count == 0) return null;
        return _list.SelectedItems[0].Tag as Core.Workspace.LocalProjectInfo;
    }

    private void OpenSelected()
    {
        var sel = Selected();
        if (sel == null) { UiMsg.Alert(this, "Выберите проект в списке.", "Проект"); return; }
        OpenRoot(sel.Root, sel.OrgId, sel.ProjectId, sel.DisplayName);
    }

    private void GetFromWeb()
    {
        // The dialog is given _profile, and the checks below read WorkspaceRoot from that same
        // object, so the dialog must assign the folder through it.
        if (!GetProjectForm.TryGet(this, _profile))
            return;

        // A blank or missing folder stops here, before anything is saved.
        if (string.IsNullOrWhiteSpace(_profile.WorkspaceRoot)
            || !Directory.Exists(_profile.WorkspaceRoot))
        {
            UiMsg.Alert(this, "Папка проекта на WebDAV не назначена.", "Проект");
            RefreshList();
            return;
        }

        try
        {
            // The profile is persisted before the workspace is applied and before the host is
            // notified.
            DeviceProfileStore.Save(_profile);
            DeviceProfileStore.ApplyWorkspace(_profile);
            _status.Text = "Открыт (WebDAV): " + _profile.ProjectId + " · " + _profile.WorkspaceRoot;
            UiMsg.Snack(this, "Проект с Web получен и открыт", "", 2.5f);
            _onOpened(_profile);
            RefreshList();
        }
        catch (Exception ex)
        {
            UiMsg.Alert(this, ex.Message, "Проект");
        }
    }

    private void DeleteSelected()
    {
        var sel = Selected();
        if (sel == null)
        {
            UiMsg.Alert(this, "Выберите проект в списке.", "Проект");
            return;
        }

        var root = Path.GetFullPath(sel.Root);
        var catalogRoot = Path.GetFullPath(Core.Workspace.LocalProjectCatalog.ProjectsRoot);
        // Refuses to delete the catalog root itself, because the recursive delete below would
        // remove every project under it.
        if (string.Equals(root, catalogRoot, StringComparison.OrdinalIgnoreCase))
        {
            UiMsg.Alert(this,
                "Нельзя удалить корневой каталог проектов:\n" + catalogRoot +
                "\n\nУкажите отдельную папку проекта (org/project), а не сам каталог проектов.",
                "Проект");
            return;
        }

        if (!Directory.Exists(root))
        {
            UiMsg.Alert(this, "Папка проекта уже отсутствует:\n" + root, "Проект");
            RefreshList();
            return;
        }

        // The confirmation name falls back from DisplayName to ProjectId to the folder name.
        var name = string.IsNullOrWhiteSpace(sel.DisplayName) ? sel.ProjectId : sel.DisplayName;
        if (string.IsNullOrWhiteSpace(name)) name = new DirectoryInfo(root).Name;

        // Button2 (No) is the default, so pressing Enter does not delete.
        var res = MessageBox.Show(this,
            "Удалить проект «" + name + "» вместе с локальной папкой?\n\n" + root +
            "\n\nБудут удалены project.lfw.json, project.lfw.db, captures, bindings, masters и остальные файлы.\n" +
            "Это действие нельзя отменить.",
            "Удаление проекта", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

        if (res != DialogResult.Yes)
            return;

        try
        {
            // Checks whether the folder being deleted is the open workspace, comparing full paths
            // without regard to case.
            var wasActive = !string.IsNullOrWhiteSpace(_profile.WorkspaceRoot)
                && string.Equals(Path.GetFullPath(_profile.WorkspaceRoot), root, StringComparison.OrdinalIgnoreCase);

            if (wasActive)
            {
                // Detaches the workspace and clears the SQLite connection pools so pooled
                // connections to project.lfw.db release the file before the delete. A
                // pool-clearing error is ignored.
                Core.Workspace.ProjectWorkspace.SetRoot(null);
                try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); } catch { }
                _profile.WorkspaceRoot = "";
                _profile.ProjectId = "";
                _profile.LastProjectRev = null;
                DeviceProfileStore.Save(_profile);
                // The host is told about the cleared profile before the folder disappears.
                _onOpened(_profile);
            }

            Directory.Delete(root, true);
            UiMsg.Snack(this, "Проект удалён", "", 2.5f);
            RefreshList();
        }
        catch (Exception ex)
        {
            // A partial delete can leave files behind, so the list is rescanned to show what
            // remains.
            UiMsg.Alert(this, "Не удалось удалить папку проекта:\n\n" + ex.Message, "Проект");
            RefreshList();
        }
    }

    private void BrowseOpen()
    {
        // The dialog starts in the current workspace if it exists, otherwise in the catalog root.
        using var dlg = new FolderBrowserDialog
        {
            Description = "Папка проекта (с project.lfw.json или project.lfw.db)",
            SelectedPath = Directory.Exists(_profile.WorkspaceRoot)
                ? _profile.WorkspaceRoot
                : Core.Workspace.LocalProjectCatalog.ProjectsRoot,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var info = Core.Workspace.LocalProjectCatalog.FromFolder(dlg.SelectedPath);
        OpenRoot(info.Root, info.OrgId, info.ProjectId, info.DisplayName);
    }

    private void CreateNew()
    {
        // The default Project Id is "project-" followed by today's date in yyyyMMdd form. A blank
        // title falls back to the trimmed id.
        if (!UI.SimpleInputDialog.TryGetTwo(this, "Новый проект",
                "Project Id", "project-" + DateTime.Now.ToString("yyyyMMdd"),
                "Название", "", out var pid, out var title, "Создать"))
            return;
        var projectId = pid.Trim();
        var displayName = string.IsNullOrWhiteSpace(title) ? projectId : title.Trim();
        // Projects without an org in the profile are filed under "local".
        var orgId = string.IsNullOrWhiteSpace(_profile.OrgId) ? "local" : _profile.OrgId.Trim();
        var root = Core.Workspace.ProjectWorkspace.SuggestDefaultRoot(orgId, projectId);
        OpenRoot(root, orgId, projectId, displayName, create: true);
    }

    /// <summary>
    /// Opens or creates the project's SQLite database, then points the profile at root and notifies
    /// the host. Any exception is shown as an alert and leaves the profile untouched.
    /// </summary>
    private void OpenRoot(string root, string orgId, string projectId, string displayName, bool create = false)
    {
        try
        {
            Core.Workspace.ProjectLocalDbStatus db;
            // The database is created when creation is requested or when project.lfw.db is
            // missing, with blank org and project ids replaced by "local" and the folder name.
            if (create || !File.Exists(Path.Combine(root, "project.lfw.db")))
            {
                db = Core.Workspace.ProjectLocalDb.CreateOrOpen(
                    root,
                    string.IsNullOrWhiteSpace(orgId) ? "local" : orgId,
                    string.IsNullOrWhiteSpace(projectId) ? new DirectoryInfo(root).Name : projectId,
                    displayName);
            }
            else
            {
                db = Core.Workspace.ProjectLocalDb.Open(root);
            }

            // Both Ok and Open must be true; the alert prefers Error, then Message.
            if (!db.Ok || !db.Open)
            {
                UiMsg.Alert(this, db.Error ?? db.Message ?? "Не удалось открыть локальную БД.", "Проект");
                return;
            }

            // Non-blank manifest values override the profile fields. Without a manifest, the
            // passed ids are applied only when projectId is non-blank. In both cases a field with
            // no new value keeps its old one.
            var m = Core.Workspace.ProjectWorkspace.TryLoadManifest(root);
            _profile.WorkspaceRoot = root;
            if (m != null)
            {
                if (!string.IsNullOrWhiteSpace(m.OrgId)) _profile.OrgId = m.OrgId;
                if (!string.IsNullOrWhiteSpace(m.ProjectId)) _profile.ProjectId = m.ProjectId;
                if (!string.IsNullOrWhiteSpace(m.LastProjectRev)) _profile.LastProjectRev = m.LastProjectRev;
            }
            else if (!string.IsNullOrWhiteSpace(projectId))
            {
                _profile.ProjectId = projectId;
                if (!string.IsNullOrWhiteSpace(orgId)) _profile.OrgId = orgId;
            }

            DeviceProfileStore.Save(_profile);
            _status.Text = "Открыт: " + _profile.ProjectId + " · " + db.DbPath;
            UiMsg.Snack(this, "Проект загружен из локальной папки и SQLite", "", 2.5f);
            _onOpened(_profile);
            RefreshList();
        }
        catch (Exception ex)
        {
            UiMsg.Alert(this, ex.Message, "Проект");
        }
    }
}
