/*
 * Dialog that picks a local project folder and creates or opens the project's SQLite database
 * there, returning the full path in ResultRoot. The static EnsureWorkspace is the startup path: it
 * applies the stored workspace, reuses an existing folder whose database opens, and only otherwise
 * shows the wizard, saving the chosen root to the profile and reopening the database from the
 * current workspace. A successful Finish has already created or opened the database before the
 * dialog closes with OK.
 */
using Cpq.Core.Workspace;
using Cpq.UI;

namespace Cpq.Cad;

/// <summary>
/// Мастер выбора папки проекта: путь на ПК + SQLite.
/// </summary>
public sealed class WorkspaceWizardForm : Form
{
    private readonly DeviceProfile _profile;
    private readonly TextBox _path;
    private readonly Label _hint;

    /// <summary>
    /// Set only when Finish succeeds, to the full path of the chosen folder; stays null when the
    /// dialog is cancelled or fails.
    /// </summary>
    public string? ResultRoot { get; private set; }

    public WorkspaceWizardForm(DeviceProfile profile)
    {
        _profile = profile;
        Text = "Папка проекта на этом ПК";
        GalleryDialogShell.PrepareForm(this);

        var header = GalleryDialogShell.CreateHeader(
            "Где хранить проект",
            "SQLite · masters · captures на этом ПК");

        // Prefers the profile's stored root and falls back to a root suggested from the
        // organisation and project ids.
        var defaultPath = !string.IsNullOrWhiteSpace(profile.WorkspaceRoot)
            ? profile.WorkspaceRoot!
            : ProjectWorkspace.SuggestDefaultRoot(profile.OrgId, profile.ProjectId);

        var (body, stack) = GalleryDialogShell.CreateFormBody();

        stack.Controls.Add(new Label
        {
            Height = 40,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            Text =
                "Папка на ПК для SQLite и masters. Клиент и add-in — одна база.\n" +
                $"Проект: «{profile.ProjectId ?? "—"}».",
        });

        // The helper assigns the text box through ref; this is allowed for a readonly field only
        // because it happens inside the constructor.
        stack.Controls.Add(WorkspaceChrome.CreatePathPickerRow("Папка проекта", ref _path, defaultPath, OnBrowse));

        _hint = new Label
        {
            Height = 36,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            Text = "Создаётся project.lfw.db + папки masters, captures, output, docs, sync.",
        };
        stack.Controls.Add(_hint);

        var cancel = WorkspaceChrome.SecondaryButton("Отмена");
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        var create = WorkspaceChrome.PrimaryButton("Создать и продолжить");
        create.Click += (_, _) => Finish();

        var footer = WorkspaceChrome.CreateDialogFooter(create, cancel);

        // Escape triggers cancel and Enter triggers create.
        CancelButton = cancel;
        AcceptButton = create;
        GalleryDialogShell.Mount(this, header, body, footer);
    }

    private void OnBrowse(object? sender, EventArgs e)
    {
        var initial = _path.Text;
        // A typed path that is not an existing folder is replaced by the suggested default as the
        // browser's starting point.
        if (!Directory.Exists(initial))
            initial = ProjectWorkspace.SuggestDefaultRoot(_profile.OrgId, _profile.ProjectId);

        using var dlg = new FolderBrowserDialog
        {
            Description = "Выберите папку для проекта",
            SelectedPath = initial
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _path.Text = dlg.SelectedPath;
    }

    private void Finish()
    {
        var root = (_path.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(root))
        {
            UiMsg.Alert(this, "Укажите папку.", "Папка проекта");
            return;
        }

        try
        {
            var ok = ProjectLocalDb.CreateOrOpen(root, _profile.OrgId, _profile.ProjectId, _profile.ProjectId);
            // Both flags must be set; the error text falls back to Message when Error is null.
            if (!ok.Ok || !ok.Open)
            {
                UiMsg.Alert(this, "Не удалось создать локальную БД:\n" + (ok.Error ?? ok.Message), "Папка проекта");
                return;
            }

            // GetFullPath resolves a relative entry against the current directory, e.g. "proj"
            // becomes the current directory plus "proj".
            ResultRoot = Path.GetFullPath(root);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Exceptions keep the dialog open with a message so the user can pick another folder.
            UiMsg.Alert(this, "Не удалось создать папку/БД:\n" + ex.Message, "Папка проекта");
        }
    }

    /// <summary>
    /// Показать мастер при старте CAD, если рабочая папка не задана.
    /// </summary>
    public static bool EnsureWorkspace(IWin32Window? owner, DeviceProfile profile)
    {
        DeviceProfileStore.ApplyWorkspace(profile);

        // A stored root whose folder exists and whose database opens skips the wizard entirely.
        if (!string.IsNullOrWhiteSpace(profile.WorkspaceRoot)
            && Directory.Exists(profile.WorkspaceRoot))
        {
            var ok = ProjectLocalDb.CreateOrOpen(profile.WorkspaceRoot!, profile.OrgId, profile.ProjectId, profile.ProjectId);
            if (ok.Ok && ok.Open)
                return true;
        }

        using var dlg = new WorkspaceWizardForm(profile);
        // Cancelling, or an empty result, returns false and leaves the profile's stored root
        // unchanged.
        if (dlg.ShowDialog(owner) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.ResultRoot))
            return false;

        // The chosen root is saved before reopening, and the return value depends only on that
        // reopen succeeding.
        profile.WorkspaceRoot = dlg.ResultRoot;
        DeviceProfileStore.Save(profile);
        var opened = ProjectLocalDb.OpenFromCurrentWorkspace(profile.ProjectId);
        return opened.Ok && opened.Open;
    }
}
