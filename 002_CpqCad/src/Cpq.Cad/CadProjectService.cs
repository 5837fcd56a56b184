/*
 * Manages the locally opened project: it keeps the current device profile and status text, lists
 * local project folders, opens or creates a project folder with its SQLite database, and deletes
 * project folders. Opening and deleting the active project write the profile to DeviceProfileStore
 * and report it to onOpened; errors are shown to the user through UiMsg rather than thrown.
 * SetProfile and RefreshAfterExternalProfileChange replace the held profile when it changes
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cpq.Core.Workspace;

namespace Cpq.Cad;

/// <summary>Проект — только папка + SQLite проекта.</summary>
internal sealed class CadProjectService
{
    private readonly Form _owner;
    private readonly Action<DeviceProfile> _onOpened;
    /// <summary>
    /// Replaced wholesale by SetProfile or a reload; other methods mutate it in place before
    /// saving.
    /// </summary>
    private DeviceProfile _profile;
    private string _status = "";

    public CadProjectService(Form owner, DeviceProfile profile, Action<DeviceProfile> onOpened)
    {
        _owner = owner;
        _profile = profile;
        _onOpened = onOpened;
    }

    public DeviceProfile Profile => _profile;

    /// <summary>
    /// Swaps the held profile without saving it.
    /// </summary>
    public void SetProfile(DeviceProfile profile)
    {
        _profile = profile;
    }

    public string StatusText => _status;

    /// <summary>
    /// Open means a workspace directory that still exists, a non-blank project id and an open
    /// project database.
    /// </summary>
    public bool IsProjectOpen =>
        !string.IsNullOrWhiteSpace(_profile.WorkspaceRoot)
        && Directory.Exists(_profile.WorkspaceRoot)
        && !string.IsNullOrWhiteSpace(_profile.ProjectId)
        && ProjectLocalDb.IsOpen;

    /// <summary>
    /// Shows the folder name, full root and id after the label, e.g. root C:\P\Pump with id 42
    /// gives Pump · C:\P\Pump (42); if the folder is gone or its name can't be read, the id
    /// replaces the name.
    /// </summary>
    public string ProjectChipText()
    {
        if (!IsProjectOpen)
            return "Проект: —";
        string id = _profile.ProjectId.Trim();
        string root = _profile.WorkspaceRoot.Trim();
        string display;
        try
        {
            display = Directory.Exists(root) ? new DirectoryInfo(root).Name : id;
        }
        catch
        {
            display = id;
        }

        return "Проект: " + display + " · " + root + " (" + id + ")";
    }

    public List<ProjectRowDto> ListProjects()
    {
        // The projects root is created first so the scan has a directory to read.
        Directory.CreateDirectory(LocalProjectCatalog.ProjectsRoot);
        // A row is selected when the profile's workspace, as a full path, equals its root ignoring
        // case; a blank project id becomes empty.
        return LocalProjectCatalog.Scan(null, 4)
            .Select(p => new ProjectRowDto
            {
                DisplayName = p.DisplayName,
                ProjectId = string.IsNullOrWhiteSpace(p.ProjectId) ? "" : p.ProjectId,
                HasDb = p.HasDb,
                Root = p.Root,
                Selected = !string.IsNullOrWhiteSpace(_profile.WorkspaceRoot)
                    && string.Equals(Path.GetFullPath(_profile.WorkspaceRoot), p.Root, StringComparison.OrdinalIgnoreCase)
            })
            .ToList();
    }

    /// <summary>
    /// Reloads the profile from the store, dropping any unsaved in-memory changes.
    /// </summary>
    public void RefreshAfterExternalProfileChange()
    {
        _profile = DeviceProfileStore.Load();
    }

    /// <summary>
    /// A blank display name uses the id, and a blank profile org becomes "local"; the folder comes
    /// from ProjectWorkspace.SuggestDefaultRoot and the database is created or opened there.
    /// </summary>
    public void CreateWithParams(string projectId, string displayName)
    {
        string id = projectId.Trim();
        if (string.IsNullOrWhiteSpace(id))
        {
            UiMsg.Alert(_owner, "Укажите Project Id.", "Проект");
            return;
        }

        string name = string.IsNullOrWhiteSpace(displayName)
            ? id
            : displayName.Trim();
        string org = string.IsNullOrWhiteSpace(_profile.OrgId) ? "local" : _profile.OrgId.Trim();
        string root = ProjectWorkspace.SuggestDefaultRoot(org, id);
        OpenRoot(root, org, id, name, create: true);
    }

    /// <summary>
    /// Rejects a blank or missing folder with an alert; otherwise reads the folder's ids and name
    /// from the catalog and opens it.
    /// </summary>
    public void OpenFolderPath(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            UiMsg.Alert(_owner, "Папка не найдена:\n" + folderPath, "Проект");
            return;
        }

        LocalProjectInfo info = LocalProjectCatalog.FromFolder(folderPath);
        OpenRoot(info.Root, info.OrgId, info.ProjectId, info.DisplayName);
    }

    /// <summary>
    /// Same as OpenFolderPath without the existence check.
    /// </summary>
    public void OpenByRoot(string root)
    {
        LocalProjectInfo info = LocalProjectCatalog.FromFolder(root);
        OpenRoot(info.Root, info.OrgId, info.ProjectId, info.DisplayName);
    }

    /// <summary>
    /// Normalises the path, refuses to delete the projects root itself or a folder that is already
    /// gone, then deletes.
    /// </summary>
    public void DeleteByRoot(string root)
    {
        root = Path.GetFullPath(root);
        string projectsRoot = Path.GetFullPath(LocalProjectCatalog.ProjectsRoot);
        if (string.Equals(root, projectsRoot, StringComparison.OrdinalIgnoreCase))
        {
            UiMsg.Alert(_owner, "Нельзя удалить корневой каталог проектов:\n" + projectsRoot, "Проект");
            return;
        }

        if (!Directory.Exists(root))
        {
            UiMsg.Alert(_owner, "Папка проекта уже отсутствует:\n" + root, "Проект");
            return;
        }

        DeleteByRootInternal(root);
    }

    public void DeleteByRootConfirmed(string root)
    {
        DeleteByRoot(root);
    }

    /// <summary>
    /// If the folder is the active workspace, the workspace is detached and SQLite pools are
    /// cleared first so pooled connections don't hold the database file during deletion; the
    /// profile is then cleared, saved and reported.
    /// </summary>
    private void DeleteByRootInternal(string root)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_profile.WorkspaceRoot)
                && string.Equals(Path.GetFullPath(_profile.WorkspaceRoot), root, StringComparison.OrdinalIgnoreCase))
            {
                ProjectWorkspace.SetRoot(null);
                try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); } catch { }
                _profile.WorkspaceRoot = "";
                _profile.ProjectId = "";
                _profile.LastProjectRev = null;
                DeviceProfileStore.Save(_profile);
                _onOpened(_profile);
            }

            // Deletes recursively; any failure, including in the detach step, is shown as an
            // alert.
            Directory.Delete(root, true);
            UiMsg.Snack(_owner, "Проект удалён", "", 2.5f);
        }
        catch (Exception ex)
        {
            UiMsg.Alert(_owner, "Не удалось удалить папку проекта:\n\n" + ex.Message, "Проект");
        }
    }

    /// <summary>
    /// Creates the database when asked or when project.lfw.db is missing, defaulting org to "local"
    /// and id to the folder name; otherwise opens the existing one.
    /// </summary>
    private void OpenRoot(
        string root,
        string orgId,
        string projectId,
        string displayName,
        bool create = false)
    {
        try
        {
            ProjectLocalDbStatus st;
            bool dbExists = File.Exists(Path.Combine(root, "project.lfw.db"));
            if (create || !dbExists)
            {
                st = ProjectLocalDb.CreateOrOpen(
                    root,
                    string.IsNullOrWhiteSpace(orgId) ? "local" : orgId,
                    string.IsNullOrWhiteSpace(projectId) ? new DirectoryInfo(root).Name : projectId,
                    displayName);
            }
            else
            {
                st = ProjectLocalDb.Open(root);
            }

            if (!st.Ok || !st.Open)
            {
                UiMsg.Alert(_owner, st.Error ?? st.Message ?? "Не удалось открыть локальную БД.", "Проект");
                return;
            }

            // A workspace manifest's non-blank values override the profile; without one, the
            // passed project and org ids are used when a project id is given.
            WorkspaceManifest? manifest = ProjectWorkspace.TryLoadManifest(root);
            _profile.WorkspaceRoot = root;
            if (manifest != null)
            {
                if (!string.IsNullOrWhiteSpace(manifest.OrgId)) _profile.OrgId = manifest.OrgId;
                if (!string.IsNullOrWhiteSpace(manifest.ProjectId)) _profile.ProjectId = manifest.ProjectId;
                if (!string.IsNullOrWhiteSpace(manifest.LastProjectRev)) _profile.LastProjectRev = manifest.LastProjectRev;
            }
            else if (!string.IsNullOrWhiteSpace(projectId))
            {
                _profile.ProjectId = projectId;
                if (!string.IsNullOrWhiteSpace(orgId)) _profile.OrgId = orgId;
            }

            // The profile is saved and onOpened called only after the database opened.
            DeviceProfileStore.Save(_profile);

            _status = "Открыт: " + _profile.ProjectId + " · " + st.DbPath;

            UiMsg.Snack(_owner, "Проект загружен из локальной папки и SQLite", "", 2.5f);

            _onOpened(_profile);
        }
        catch (Exception ex)
        {
            UiMsg.Alert(_owner, ex.Message, "Проект");
        }
    }
}

internal sealed class ProjectRowDto
{
    public string DisplayName { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public bool HasDb { get; set; }
    public string Root { get; set; } = "";
    public bool Selected { get; set; }
}
