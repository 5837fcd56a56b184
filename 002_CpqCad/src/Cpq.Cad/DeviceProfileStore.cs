/*
 * Stores the desktop device profile as indented JSON in a fixed file under the local app-data
 * directory, and applies its workspace root to ProjectWorkspace. Load returns defaults on any
 * failure, and it applies the workspace only for a profile read from disk. Save writes the file
 * and updates the root, but does not open the local project database.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cpq.Core;
using Cpq.Core.Workspace;

namespace Cpq.Cad;

/// <summary>Профиль устройства: подключение к серверу и синхронизация пакетов.</summary>
public sealed class DeviceProfile
{
    public string ApiBaseUrl { get; set; } = "http://localhost:3001";
    public string OrgId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string DeviceName { get; set; } = System.Environment.MachineName;
    public string CadSystem { get; set; } = "T-FLEX";
    public string? DeviceToken { get; set; }
    public DateTimeOffset? LastPairedUtc { get; set; }
    public DateTimeOffset? LastHeartbeatUtc { get; set; }
    public string? LastProjectRev { get; set; }
    public string? LastPackRev { get; set; }
    public int? LastTemplateVersion { get; set; }
    public string? LastPayloadHash { get; set; }

    public string? WorkspaceRoot { get; set; }
}

public static class DeviceProfileStore
{
    /// <summary>
    /// Null properties such as DeviceToken are left out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string ProfilePath
    {
        // Each access creates the directory if it is missing, so writers need no separate check.
        get
        {
            var dir = Path.Combine(ProductDirs.LocalAppData, "CadDesktop");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "device-profile.json");
        }
    }

    public static DeviceProfile Load()
    {
        try
        {
            var path = ProfilePath;
            if (File.Exists(path))
            {
                // A file containing JSON null still yields a default profile.
                var profile = JsonSerializer.Deserialize<DeviceProfile>(File.ReadAllText(path), JsonOptions) ?? new DeviceProfile();
                ApplyWorkspace(profile);
                return profile;
            }
        }
        catch
        {
        }
        return new DeviceProfile();
    }

    public static void Save(DeviceProfile profile)
    {
        var json = JsonSerializer.Serialize(profile, JsonOptions);
        File.WriteAllText(ProfilePath, json);
        // A blank root is passed as null.
        ProjectWorkspace.SetRoot(string.IsNullOrWhiteSpace(profile.WorkspaceRoot) ? null : profile.WorkspaceRoot);
    }

    /// <summary>Применить workspaceRoot из профиля.</summary>
    public static void ApplyWorkspace(DeviceProfile profile)
    {
        ProjectWorkspace.SetRoot(string.IsNullOrWhiteSpace(profile.WorkspaceRoot) ? null : profile.WorkspaceRoot);
        // The local database is opened only when a root is configured. Errors while opening it are
        // ignored, and the project id is passed for both of the last two arguments.
        if (ProjectWorkspace.IsConfigured)
        {
            try
            {
                ProjectLocalDb.CreateOrOpen(profile.WorkspaceRoot, profile.OrgId, profile.ProjectId,
                    profile.ProjectId);
            }
            catch
            {
            }
        }
    }
}
