/*
 * Shows a list of local project folders, lets the user pick one from the list or browse to a
 * folder, and opens it as the desktop session's workspace. EnsureSelected is the static entry
 * point: it reuses the saved session when that session is complete and no flag asks for the
 * picker, and otherwise shows the dialog. The list is rebuilt on Load and on Refresh from the
 * project catalogue, with the current workspace highlighted. Both the Open button and
 * double-clicking go through ApplyAndClose, which sets DialogResult to OK only after the session
 * has opened the project.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Cpq.Core.Capture;
using Cpq.Core.Workspace;

namespace Cpq.SolidWorks.Addin;

/// <summary>Выбор локального проекта перед работой в CAD.</summary>
public sealed class ProjectPickerDialog : Form
{
    private readonly ListView _list;
    private readonly Label _hint;
    /// <summary>
    /// Kept in step with the list's selection, and also set to a project picked through the folder
    /// browser.
    /// </summary>
    private LocalProjectInfo? _selected;

    public LocalProjectInfo? Selected => _selected;

    public ProjectPickerDialog()
    {
        Text = "Платформа CPQ · Выбор проекта";
        Width = 720;
        Height = 480;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.FromArgb(245, 245, 244);

        var header = new Label
        {
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(16, 12, 16, 8),
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(28, 25, 23),
            Text = "Локальные проекты",
            BackColor = Color.White,
        };

        _hint = new Label
        {
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(16, 4, 16, 4),
            ForeColor = Color.FromArgb(87, 83, 78),
            Text = $"Каталог: {LocalProjectCatalog.ProjectsRoot}",
        };

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            Font = new Font("Segoe UI", 9.5f),
        };
        _list.Columns.Add("Название", 180);
        _list.Columns.Add("Project Id", 140);
        _list.Columns.Add("БД", 50);
        _list.Columns.Add("Путь", 300);
        _list.DoubleClick += (_, _) => AcceptIfSelected();
        _list.SelectedIndexChanged += (_, _) =>
        {
            // Each row's Tag holds its LocalProjectInfo, so clearing the selection sets this back
            // to null.
            _selected = _list.SelectedItems.Count > 0
                ? _list.SelectedItems[0].Tag as LocalProjectInfo
                : null;
        };

        var buttons = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(16, 12, 16, 12),
            BackColor = AddinChrome.Surface,
        };

        var btnOk = AddinChrome.PrimaryButton("Открыть", 110, (_, _) => AcceptIfSelected());
        var btnBrowse = AddinChrome.OutlineButton("Папка…", 100, (_, _) => BrowseFolder());
        var btnCancel = AddinChrome.OutlineButton("Отмена", 100, (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        });
        var btnRefresh = AddinChrome.OutlineButton("Обновить", 100, (_, _) => RefreshList());

        foreach (var btn in new[] { btnOk, btnBrowse, btnCancel })
            btn.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Left;

        buttons.Controls.AddRange(new Control[] { btnRefresh, btnBrowse, btnOk, btnCancel });

        // The action buttons are placed right to left from the panel's right edge with 8-pixel
        // gaps, and Refresh is pinned 16 pixels from the left. For a 704-wide panel and a 110-wide
        // OK button, OK starts at 578.
        buttons.Resize += (_, _) =>
        {
            int y = 12;
            btnOk.Top = y;
            btnCancel.Top = y;
            btnBrowse.Top = y;
            btnRefresh.Top = y;
            btnOk.Left = buttons.ClientSize.Width - btnOk.Width - 16;
            btnCancel.Left = btnOk.Left - btnCancel.Width - 8;
            btnBrowse.Left = btnCancel.Left - btnBrowse.Width - 8;
            btnRefresh.Left = 16;
        };

        // The filling list is added first, so the header and hint docked to the top and the button
        // panel docked to the bottom take their edges before the list fills what remains.
        Controls.Add(_list);
        Controls.Add(buttons);
        Controls.Add(_hint);
        Controls.Add(header);

        AcceptButton = btnOk;
        CancelButton = btnCancel;

        Load += (_, _) => RefreshList();
    }

    /// <summary>
    /// Skips the dialog only if all three flags are false and the saved session has a project id
    /// and a workspace root that exists on disk. Any one flag forces the picker. Returns true only
    /// when the picker closes with OK; load errors are shown in a message box and give false.
    /// </summary>
    public static bool EnsureSelected(IWin32Window? owner = null, bool forcePicker = false, bool pickIfMissing = false, bool promptIfMissing = false)
    {
        try
        {
            var prof = DesktopSession.Load();
            if (!forcePicker && !pickIfMissing && !promptIfMissing
                && !string.IsNullOrWhiteSpace(prof.ProjectId)
                && !string.IsNullOrWhiteSpace(prof.WorkspaceRoot)
                && Directory.Exists(prof.WorkspaceRoot))
            {
                DesktopSession.ApplyWorkspace(prof);
                return true;
            }

            using var dlg = new ProjectPickerDialog();
            var result = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
            return result == DialogResult.OK;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не удалось выбрать проект:\n" + ex.Message, "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// A blank id, or any failure to load the session, gives null.
    /// </summary>
    public static string? CurrentProjectId
    {
        get
        {
            try
            {
                var id = DesktopSession.Load().ProjectId;
                return string.IsNullOrWhiteSpace(id) ? null : id;
            }
            catch
            {
                return null;
            }
        }
    }

    private void RefreshList()
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        // Created before scanning so that the catalogue root exists even on the first run.
        Directory.CreateDirectory(LocalProjectCatalog.ProjectsRoot);
        var items = LocalProjectCatalog.Scan(null, 4);
        var current = DesktopSession.Load().WorkspaceRoot;

        foreach (var p in items)
        {
            var row = new ListViewItem(p.DisplayName);
            row.SubItems.Add(string.IsNullOrWhiteSpace(p.ProjectId) ? "—" : p.ProjectId);
            row.SubItems.Add(p.HasDb ? "да" : "нет");
            row.SubItems.Add(p.Root);
            row.Tag = p;

            // Paths are compared in full form and without regard to case; the row for the current
            // workspace is preselected and drawn in a different colour.
            if (!string.IsNullOrWhiteSpace(current)
                && string.Equals(Path.GetFullPath(current), p.Root, StringComparison.OrdinalIgnoreCase))
            {
                row.Selected = true;
                row.ForeColor = Color.FromArgb(180, 83, 9);
            }

            _list.Items.Add(row);
        }

        _list.EndUpdate();
        _hint.Text = $"{items.Count} проект(ов) · {LocalProjectCatalog.ProjectsRoot}";
        // When there are no projects, the count and path text is replaced with guidance on how to
        // create or open a project.
        if (items.Count == 0)
            _hint.Text = $"Нет локальных проектов. Создайте в CAD (вкладка Проект) или откройте папку с project.lfw.db.";
    }

    private void AcceptIfSelected()
    {
        if (_selected == null)
        {
            MessageBox.Show(this, "Выберите проект в списке или откройте папку.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ApplyAndClose(_selected);
    }

    private void BrowseFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Папка проекта (project.lfw.json или project.lfw.db)",
            SelectedPath = Directory.Exists(LocalProjectCatalog.ProjectsRoot)
                ? LocalProjectCatalog.ProjectsRoot
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        // The chosen folder is opened as given, without first checking that it holds project
        // files.
        var info = LocalProjectCatalog.FromFolder(dlg.SelectedPath);
        ApplyAndClose(info);
    }

    /// <summary>
    /// If opening the project throws, the error is shown and the dialog stays open, so the user can
    /// pick again; OK is set only after the session has accepted the project.
    /// </summary>
    private void ApplyAndClose(LocalProjectInfo info)
    {
        try
        {
            DesktopSession.OpenLocalProject(info.Root, info.OrgId, info.ProjectId, info.DisplayName);
            _selected = info;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
