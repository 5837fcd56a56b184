/*
 * Stores a device profile as JSON under the local app data folder and connects it to the project
 * workspace. Load reads the profile and, as a side effect, points ProjectWorkspace at the saved
 * root and tries to open the project database. Save writes the profile and then applies it the
 * same way. OpenLocalProject fills the profile from a folder and saves it. Since CurrentProjectId
 * calls Load, reading it also reapplies the workspace.
 */
using System;
using System.IO;
using System.Text.Json;
using Cpq.Core.Workspace;

namespace Cpq.Core.Capture;

/// <summary>
/// Персистентный «сессионный» профиль Desktop: deviceToken и выбранный проект/воркспейс.
/// Хранится в %LocalAppData%\CadDesktop\device-profile.json.
/// </summary>
public static class DesktopSession
{
    /// <summary>
    /// No naming policy is set, so properties are written under their C# names; reads ignore case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static string ProfilePath
    {
        get
        {
            var dir = Path.Combine(ProductDirs.LocalAppData, "CadDesktop");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "device-profile.json");
        }
    }

    public static Profile Load()
    {
        try
        {
            // A missing file or any read or parse failure gives a blank Profile; after a failure
            // the workspace is not applied.
            if (!File.Exists(ProfilePath)) return new Profile();
            var json = File.ReadAllText(ProfilePath);
            var prof = JsonSerializer.Deserialize<Profile>(json, JsonOptions) ?? new Profile();
            ApplyWorkspace(prof);
            return prof;
        }
        catch
        {
            return new Profile();
        }
    }

    /// <summary>Подключить текущий воркспейс Library/ по сохранённому пути.</summary>
    public static void ApplyWorkspace(Profile profile)
    {
        // A blank root is passed as null. Database opening is attempted only when the workspace
        // ends up configured, and its failures are swallowed.
        ProjectWorkspace.SetRoot(string.IsNullOrWhiteSpace(profile.WorkspaceRoot) ? null : profile.WorkspaceRoot);
        if (ProjectWorkspace.IsConfigured)
        {
            try
            {
                // The project id is passed both as the id and as the display name.
                ProjectLocalDb.CreateOrOpen(
                    profile.WorkspaceRoot,
                    profile.OrgId,
                    profile.ProjectId,
                    profile.ProjectId);
            }
            catch
            {
                // БД откроется позже при синхронизации
            }
        }
    }

    public static string? CurrentProjectId
    {
        get
        {
            var id = Load().ProjectId?.Trim();
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }
    }

    public static void Save(Profile profile)
    {
        var json = JsonSerializer.Serialize(profile, JsonOptions);
        File.WriteAllText(ProfilePath, json);
        ApplyWorkspace(profile);
    }

    /// <summary>Открыть папку проекта как локальный каталог (без привязки к серверу).</summary>
    public static void OpenLocalProject(string root, string orgId, string projectId, string? displayName = null)
    {
        var full = Path.GetFullPath(root);
        Directory.CreateDirectory(full);
        // A blank projectId takes the folder name, so root "D:\Work\Kitchen" gives "Kitchen"; a
        // blank org becomes "local".
        var pid = string.IsNullOrWhiteSpace(projectId)
            ? new DirectoryInfo(full).Name
            : projectId.Trim();
        var org = string.IsNullOrWhiteSpace(orgId) ? "local" : orgId.Trim();

        var p = Load();
        p.WorkspaceRoot = full;
        p.ProjectId = pid;
        p.OrgId = org;
        if (string.IsNullOrWhiteSpace(p.DeviceName))
            p.DeviceName = Environment.MachineName;

        try
        {
            // The database is opened here with the caller's display name. Save then applies the
            // workspace, which calls CreateOrOpen again with the project id as the display name.
            ProjectLocalDb.CreateOrOpen(full, org, pid, displayName ?? pid);
        }
        catch
        {
            // БД создастся при первом use
        }

        Save(p);
    }

    public sealed class Profile
    {
        public string? DeviceToken { get; set; }
        public string? WorkspaceRoot { get; set; }
        public string ApiBaseUrl { get; set; } = "";
        public string OrgId { get; set; } = "";
        public string ProjectId { get; set; } = "";
        public string DeviceName { get; set; } = "";
    }
}
