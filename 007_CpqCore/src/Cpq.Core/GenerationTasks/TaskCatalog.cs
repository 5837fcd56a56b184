/*
 * Holds the fixed list of known task types, each with its category, display name, the CAD systems
 * that implement it and the phases it may run in. The list is built once and searched by type name
 * ignoring case. The runner reads the implementation flags, and phase checks read the allowed
 * phases.
 */
namespace Cpq.Core.GenerationTasks;

/// <summary>Known task types (UI + platform validation). SolidWorks executes SW-capable types; TFlex executes TF-capable types.</summary>
public sealed class TaskCatalogEntry
{
    public string Type { get; set; } = "";
    public string Category { get; set; } = "General";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>TFlex Drive/LM list: DriveMultipleDimensions, CreateConfiguration, SwitchConfiguration.</summary>
    public bool ImplementedOnTFlex { get; set; }
    public bool ImplementedOnSolidWorks { get; set; }
    public HashSet<TaskPhase> AllowedPhases { get; set; } = new();
}

public static class TaskCatalog
{
    /// <summary>
    /// Filled once by Build when the class is first used.
    /// </summary>
    private static readonly List<TaskCatalogEntry> Entries = Build();

    public static IReadOnlyList<TaskCatalogEntry> All => Entries;

    /// <summary>
    /// Returns the first entry whose type matches ignoring case, or null for a null or unknown
    /// type.
    /// </summary>
    public static TaskCatalogEntry? Find(string? type) =>
        Entries.FirstOrDefault(e => string.Equals(e.Type, type, StringComparison.OrdinalIgnoreCase));

    public static bool IsPhaseAllowed(string? type, TaskPhase phase)
    {
        var e = Find(type);
        // Unknown types are allowed only in PostDrive. For example, a custom type passes for
        // PostDrive and fails for PreDrive, and CreateMates fails for PreDrive because its entry
        // lists only PostDrive.
        return e != null ? e.AllowedPhases.Contains(phase) : phase == TaskPhase.PostDrive;
    }

    private static List<TaskCatalogEntry> Build()
    {
        // Local factory: the trailing phases become the entry's allowed set, and Description stays
        // empty for every entry.
        TaskCatalogEntry E(string type, string cat, string name, bool tflex, bool solidWorks,
            params TaskPhase[] phases) => new()
        {
            Type = type,
            Category = cat,
            DisplayName = name,
            ImplementedOnTFlex = tflex,
            ImplementedOnSolidWorks = solidWorks,
            AllowedPhases = new HashSet<TaskPhase>(phases),
        };

        var list = new List<TaskCatalogEntry>();
        // NoOp is the only entry allowed in every phase listed here. It is flagged for SolidWorks
        // but not for TFlex.
        list.Add(E("NoOp", "General", "No-Op (stub)", tflex: false, solidWorks: true,
            TaskPhase.PreCopy, TaskPhase.PostCopy, TaskPhase.PreDrive, TaskPhase.PostDrive, TaskPhase.PreClose, TaskPhase.PostClose));

        // These three are the only types flagged for both TFlex and SolidWorks.
        list.Add(E("DriveMultipleDimensions", "Parts", "Drive Multiple Dimensions", true, true, TaskPhase.PreDrive, TaskPhase.PostDrive));
        list.Add(E("CreateConfiguration", "Parts", "Create Configuration", true, true, TaskPhase.PreDrive, TaskPhase.PostDrive));
        list.Add(E("SwitchConfiguration", "Parts", "Switch Configuration", true, true, TaskPhase.PreDrive, TaskPhase.PostDrive));

        list.Add(E("InsertComponent", "Assemblies", "Insert Component", tflex: false, solidWorks: true, TaskPhase.PreDrive, TaskPhase.PostDrive));
        list.Add(E("CreateMates", "Assemblies", "Create Mates", tflex: false, solidWorks: true, TaskPhase.PostDrive));
        list.Add(E("InsertLibraryFeature", "Parts", "Insert Library Feature", tflex: false, solidWorks: true, TaskPhase.PreDrive, TaskPhase.PostDrive));
        list.Add(E("ReplaceComponent", "Assemblies", "Replace Component", tflex: false, solidWorks: true, TaskPhase.PreDrive, TaskPhase.PostDrive));
        list.Add(E("ExportAdditionalFormat", "File System", "Export Additional Format", tflex: false, solidWorks: true, TaskPhase.PostDrive, TaskPhase.PreClose));
        list.Add(E("AutoArrangeDimensions", "Drawings", "Auto Arrange Dimensions", tflex: false, solidWorks: true, TaskPhase.PostDrive));
        list.Add(E("AutoBalloonView", "Drawings", "Auto Balloon View", tflex: false, solidWorks: true, TaskPhase.PostDrive));
        list.Add(E("RescaleAndPositionView", "Drawings", "Rescale And Position View", tflex: false, solidWorks: true, TaskPhase.PostDrive));

        return list;
    }
}
