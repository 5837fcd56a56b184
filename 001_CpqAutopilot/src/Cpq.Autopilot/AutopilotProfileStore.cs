/*
 * Stores the device profile as indented JSON in an Autopilot folder under the product's local app
 * data. AutopilotProfile gives every field a default, so a missing, unreadable or
 * null-deserialising file still yields a usable profile. Null properties are omitted when saving.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cpq.Core.AppSuite;
using Cpq.Core;

namespace Cpq.Autopilot;

/// <summary>Профиль устройства.</summary>
public sealed class AutopilotProfile
{
    public string ApiBaseUrl { get; set; } = "http://localhost:3001";
    public string? DeviceToken { get; set; }
    public string DeviceName { get; set; } = Environment.MachineName;
    public string CadSystem { get; set; } = "SOLIDWORKS";
    public string[] Tags { get; set; } = Array.Empty<string>();
    public string? WorkspaceRoot { get; set; }
    public string? ProjectId { get; set; }
}

public static class AutopilotProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Each read creates the directory if it is absent, so Save can write without a separate setup
    /// step.
    /// </summary>
    public static string ProfilePath
    {
        get
        {
            var dir = Path.Combine(ProductDirs.LocalAppData, "Autopilot");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "device-profile.json");
        }
    }

    public static AutopilotProfile Load()
    {
        try
        {
            if (!File.Exists(ProfilePath))
                return new AutopilotProfile();
            return JsonSerializer.Deserialize<AutopilotProfile>(File.ReadAllText(ProfilePath), JsonOptions)
                   ?? new AutopilotProfile();
        }
        catch
        {
            return new AutopilotProfile();
        }
    }

    public static void Save(AutopilotProfile profile)
    {
        File.WriteAllText(ProfilePath, JsonSerializer.Serialize(profile, JsonOptions));
    }
}
