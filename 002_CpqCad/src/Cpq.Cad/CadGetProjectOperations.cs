/*
 * Backs the "get project" dialog: it reports dialog state and runs the full fetch of a project
 * onto the WebDAV drive. SubmitAsync validates the form's inputs, pairs the device with the API,
 * syncs the project snapshot, picks or creates a workspace folder on the drive, opens the
 * project's SQLite database there and downloads the pack. The profile is read and written through
 * the getProfile and setProfile delegates and saved to DeviceProfileStore at milestones; onOpened
 * runs only after every required step succeeds. Each early return carries an Alert and a freshly
 * built State for redrawing the dialog.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cpq.Core.Workspace;

namespace Cpq.Cad
{
    /// <summary>
    /// Dialog fields as BuildState fills them; DavFolders is empty when no ready drive is found.
    /// </summary>
    internal sealed class CadGetProjectDialogStateDto
    {
        public string ApiBaseUrl { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string OrgId { get; set; } = "";
        public string ProjectId { get; set; } = "";
        public bool HideLegacyOrgProject { get; set; }
        public bool DavReady { get; set; }
        public string DavBanner { get; set; } = "";
        public string[] DavFolders { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Outcome of SubmitAsync: Ok is set only on full success, Alert holds a message to show, Toast
    /// a short success note, and State the dialog refill.
    /// </summary>
    internal sealed class CadGetProjectResultDto
    {
        public bool Ok { get; set; }
        public string Alert { get; set; }
        public string Status { get; set; } = "";
        public string Toast { get; set; }
        public CadGetProjectDialogStateDto State { get; set; }
    }

    internal sealed class CadGetProjectOperations
    {
        private readonly Form _owner;
        private readonly Func<DeviceProfile> _getProfile;
        private readonly Action<DeviceProfile> _setProfile;
        /// <summary>
        /// Called with the final profile once a project has been fetched and opened.
        /// </summary>
        private readonly Action<DeviceProfile> _onOpened;

        public CadGetProjectOperations(
            Form owner,
            Func<DeviceProfile> getProfile,
            Action<DeviceProfile> setProfile,
            Action<DeviceProfile> onOpened)
        {
            _owner = owner;
            _getProfile = getProfile;
            _setProfile = setProfile;
            _onOpened = onOpened;
        }

        /// <summary>
        /// Reads the current profile and probes the live WebDAV drive, then maps both to the dialog
        /// DTO.
        /// </summary>
        public CadGetProjectDialogStateDto BuildState()
        {
            DeviceProfile p = _getProfile();
            WebDavDriveState.Info dav = WebDavDriveState.TryResolveLive(true);
            // A drive that reports its own API URL replaces an empty or localhost ApiBaseUrl, with
            // any trailing slash removed; the change goes through setProfile but is not saved to
            // the store here.
            if (dav != null && !string.IsNullOrWhiteSpace(dav.ApiUrl)
                && (string.IsNullOrWhiteSpace(p.ApiBaseUrl)
                    || p.ApiBaseUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase)))
            {
                p.ApiBaseUrl = dav.ApiUrl.TrimEnd('/');
                _setProfile(p);
            }

            // Blank device names show the machine name, and HideLegacyOrgProject is true only for
            // remote https API addresses.
            return new CadGetProjectDialogStateDto
            {
                ApiBaseUrl = p.ApiBaseUrl ?? "",
                DeviceName = string.IsNullOrWhiteSpace(p.DeviceName)
                    ? Environment.MachineName
                    : p.DeviceName,
                OrgId = p.OrgId ?? "",
                ProjectId = p.ProjectId ?? "",
                HideLegacyOrgProject = CadAxisProdPairing.HideLegacyOrgProject(p.ApiBaseUrl),
                DavBanner = DavStatusText(dav),
                DavReady = dav != null && WebDavDriveState.IsDriveReady(dav),
                DavFolders = ListDavFolders(dav)
            };
        }

        /// <summary>
        /// Steps run in order and most failures return at once with an Alert; a failed sync does
        /// not stop the flow. Intermediate Status values are overwritten, so the returned Status
        /// names the last step reached.
        /// </summary>
        public async Task<CadGetProjectResultDto> SubmitAsync(
            string apiBaseUrl,
            string pairCode,
            string deviceName,
            string orgId,
            string projectId,
            string selectedDavFolder)
        {
            var result = new CadGetProjectResultDto();
            DeviceProfile p = _getProfile();
            // Form inputs are pushed through setProfile before any check, so they take effect even
            // when a check below fails; blank org or project ids keep the stored values.
            p.ApiBaseUrl = apiBaseUrl.Trim().TrimEnd('/');
            p.DeviceName = string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName.Trim();
            if (!string.IsNullOrWhiteSpace(orgId)) p.OrgId = orgId.Trim();
            if (!string.IsNullOrWhiteSpace(projectId)) p.ProjectId = projectId.Trim();
            _setProfile(p);

            WebDavDriveState.Info dav = WebDavDriveState.TryResolveLive(true);
            // A ready WebDAV drive is required first, since the workspace and database both live
            // on it.
            if (dav == null || !WebDavDriveState.IsDriveReady(dav))
            {
                result.Alert = "Диск Платформы CPQ (WebDAV) не найден.\n\nПодключите диск Платформы CPQ и повторите.";
                result.State = BuildState();
                return result;
            }

            if (string.IsNullOrWhiteSpace(p.ApiBaseUrl))
            {
                result.Alert = "Укажите адрес API.";
                result.State = BuildState();
                return result;
            }

            string code = pairCode.Trim();
            bool pairWithCode = !string.IsNullOrWhiteSpace(code);
            // For remote https APIs only code pairing is accepted; the org/project route is
            // accepted only when both ids are set.
            if (CadAxisProdPairing.HideLegacyOrgProject(p.ApiBaseUrl) && !pairWithCode)
            {
                result.Alert = "Введите код привязки из Web.";
                result.State = BuildState();
                return result;
            }

            if (!pairWithCode
                && (string.IsNullOrWhiteSpace(p.OrgId) || string.IsNullOrWhiteSpace(p.ProjectId)))
            {
                result.Alert = "Введите код привязки из Web\nили укажите организацию и Id проекта.";
                result.State = BuildState();
                return result;
            }

            result.Status = "Привязка…";
            try
            {
                using var client = new CadAxisClient(p.ApiBaseUrl);
                CadAxisClient.PairResult pr = pairWithCode
                    ? await client.PairWithCodeAsync(code, p.DeviceName)
                    : await client.PairAsync(p.OrgId, p.ProjectId, p.DeviceName);

                // Pairing counts as successful only with an HTTP success, an ok flag and a
                // non-blank device token; the message falls back to the raw response text.
                if (!pr.HttpOk || !pr.Ok || string.IsNullOrWhiteSpace(pr.DeviceToken))
                {
                    result.Alert = "Привязка не удалась:\n" + (pr.Message ?? pr.Raw);
                    result.Status = "Ошибка привязки";
                    result.State = BuildState();
                    return result;
                }

                // Ids and revision returned by pairing override the typed values after CleanText,
                // and the profile is saved before sync so the token survives a later failure.
                p.DeviceToken = pr.DeviceToken;
                p.LastPairedUtc = DateTimeOffset.UtcNow;
                if (!string.IsNullOrWhiteSpace(pr.OrgId))
                    p.OrgId = WebDavDriveState.CleanText(pr.OrgId);
                if (!string.IsNullOrWhiteSpace(pr.ProjectId))
                    p.ProjectId = WebDavDriveState.CleanText(pr.ProjectId);
                if (!string.IsNullOrWhiteSpace(pr.ProjectRev))
                    p.LastProjectRev = WebDavDriveState.CleanText(pr.ProjectRev);
                DeviceProfileStore.Save(p);
                _setProfile(p);

                result.Status = "Синхронизация…";
                var sync = await client.SyncAsync(p.ProjectId, p.LastProjectRev, p.DeviceToken);
                // If sync fails the flow continues: there is no snapshot name, LastProjectRev
                // keeps the paired value, and the cache step below is skipped.
                string snapshotName = sync.HttpOk && sync.Ok
                    ? WebDavDriveState.CleanText(TrySnapshotName(sync.Snapshot))
                    : null;
                if (sync.HttpOk && sync.Ok)
                    p.LastProjectRev = WebDavDriveState.CleanText(sync.ProjectRev);

                // Workspace choice order: the folder selected in the list, then a folder matched
                // by snapshot name or project id, then a new folder created under the drive root.
                string workspace = ResolveWorkspace(dav, selectedDavFolder, snapshotName, p.ProjectId);
                if (string.IsNullOrWhiteSpace(workspace))
                {
                    result.Alert =
                        "Не удалось сопоставить папку на диске WebDAV.\n\n"
                        + "Выберите папку проекта в списке и нажмите снова,\nлибо убедитесь, что проект виден в корне " + dav.RootPath;
                    result.Status = "Выберите папку WebDAV в списке";
                    result.State = BuildState();
                    return result;
                }

                p.WorkspaceRoot = workspace;
                DeviceProfileStore.Save(p);
                _setProfile(p);

                // The database is labelled with the snapshot name, or the project id when sync
                // gave none.
                string dbDisplay = snapshotName ?? p.ProjectId;
                ProjectLocalDbStatus st = ProjectLocalDb.CreateOrOpen(
                    workspace, p.OrgId, p.ProjectId, dbDisplay);
                if (!st.Ok || !st.Open)
                {
                    result.Alert = st.Error ?? st.Message ?? "Не удалось открыть SQLite на WebDAV.";
                    result.State = BuildState();
                    return result;
                }

                if (sync.HttpOk && sync.Ok)
                {
                    // Caches the synced project with entities extracted from the snapshot; writing
                    // the snapshot file into the workspace is best effort and its errors are
                    // ignored.
                    ProjectStore.Save(new CachedProject
                    {
                        OrgId = p.OrgId,
                        ProjectId = sync.ProjectId,
                        ProjectRev = sync.ProjectRev,
                        SyncedAtUtc = DateTimeOffset.UtcNow,
                        Message = sync.Message,
                        Snapshot = sync.Snapshot,
                        Entities = ProjectStore.ExtractEntities(sync.Snapshot)
                    });
                    try
                    {
                        if (sync.Snapshot.HasValue)
                            ProjectWorkspace.WriteSyncSnapshot(sync.Snapshot.Value.GetRawText());
                    }
                    catch { }
                }

                result.Status = "Загрузка pack…";
                try
                {
                    // The pack step gets the client, profile and owner form; the profile is saved
                    // and pushed again afterwards, and a non-blank summary is appended to the
                    // final status.
                    string summary = await ProjectPackSync.RunAsync(client, p, _owner);
                    DeviceProfileStore.Save(p);
                    _setProfile(p);
                    result.Status = "Готово · " + workspace
                        + (string.IsNullOrWhiteSpace(summary) ? "" : " · " + summary);
                }
                catch (Exception packEx)
                {
                    // A pack failure ends the flow without calling onOpened, even though the
                    // workspace and database are already set up.
                    result.Alert = "Pack: " + packEx.Message;
                    result.Status = "Pack: " + packEx.Message;
                    result.State = BuildState();
                    return result;
                }

                // onOpened runs only here, after pairing, workspace, database and pack all
                // succeeded.
                _onOpened(p);
                result.Ok = true;
                result.Toast = "Проект получен · " + System.IO.Path.GetFileName(workspace);
                result.State = BuildState();
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception from the steps above becomes an Alert with a generic error
                // Status and refreshed State.
                result.Alert = ex.Message;
                result.Status = "Ошибка";
                result.State = BuildState();
                return result;
            }
        }

        /// <summary>
        /// Banner text: the drive root path when the drive is ready, otherwise a not-found message.
        /// </summary>
        private static string DavStatusText(WebDavDriveState.Info dav)
        {
            if (dav == null || !WebDavDriveState.IsDriveReady(dav))
                return "Папка библиотеки не найдена. Войдите в папку Платформа CPQ.";
            return "Папка: " + dav.RootPath;
        }

        /// <summary>
        /// Lists project folders under the drive root, or none when no ready drive exists.
        /// </summary>
        private static string[] ListDavFolders(WebDavDriveState.Info dav)
        {
            if (dav == null || !WebDavDriveState.IsDriveReady(dav))
                return Array.Empty<string>();
            return WebDavDriveState.ListProjectFolders(dav.RootPath).ToArray();
        }

        /// <summary>
        /// Returns a full directory path or null; dav is only passed here after SubmitAsync
        /// confirmed a ready drive.
        /// </summary>
        private static string ResolveWorkspace(
            WebDavDriveState.Info dav,
            string selectedDavFolder,
            string projectName,
            string projectId)
        {
            try
            {
                // A selected entry counts only when it is non-blank, does not start with an em
                // dash and exists on disk.
                if (!string.IsNullOrWhiteSpace(selectedDavFolder)
                    && !selectedDavFolder.StartsWith('—')
                    && System.IO.Directory.Exists(selectedDavFolder))
                {
                    return System.IO.Path.GetFullPath(selectedDavFolder);
                }

                string sync = WebDavDriveState.ResolveProjectDirectory(dav.RootPath, projectName, projectId);
                if (!string.IsNullOrWhiteSpace(sync))
                    return sync;

                // Otherwise a folder name is made from the sanitised snapshot name, falling back
                // to the sanitised project id; with neither, there is no workspace.
                string folderName = WebDavDriveState.SanitizeDavProjectName(projectName);
                if (string.IsNullOrWhiteSpace(folderName))
                    folderName = WebDavDriveState.SanitizeDavProjectName(projectId);
                if (string.IsNullOrWhiteSpace(folderName))
                    return null;

                string root = dav.RootPath;
                // A root containing a NUL character is rejected before Path.Combine.
                if (root.IndexOf('\0') >= 0)
                    return null;
                string dest = System.IO.Path.Combine(root, folderName);
                try
                {
                    // Creation errors are swallowed; the path is returned only if the directory
                    // exists afterwards.
                    System.IO.Directory.CreateDirectory(dest);
                    if (System.IO.Directory.Exists(dest))
                        return System.IO.Path.GetFullPath(dest);
                }
                catch { }

                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the snapshot's display name: the string property name, else displayName; null for
        /// a missing or non-object snapshot or for non-string values.
        /// </summary>
        private static string TrySnapshotName(JsonElement? snapshot)
        {
            if (snapshot == null || snapshot.Value.ValueKind != JsonValueKind.Object)
                return null;

            JsonElement root = snapshot.Value;
            if (root.TryGetProperty("name", out JsonElement name)
                && name.ValueKind == JsonValueKind.String)
            {
                return name.GetString();
            }

            if (root.TryGetProperty("displayName", out JsonElement displayName)
                && displayName.ValueKind == JsonValueKind.String)
            {
                return displayName.GetString();
            }

            return null;
        }
    }
}
