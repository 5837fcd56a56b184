/*
 * Builds the capability list this workstation reports. It always includes autopilot, documents and
 * gen-tasks, plus an apply capability for each CAD that has implemented tasks in the catalog. The
 * CAD name chooses which one is added. If the name matches neither CAD, every CAD with tasks is
 * listed, so an empty name with both kinds of task gives solidworks-apply and tflex-apply.
 */
using Cpq.Core.GenerationTasks;

namespace Cpq.Autopilot;

/// <summary>Upload host capabilities to Platform CAD claim/poll.</summary>
public static class AutopilotCapabilities
{
    public static string[] Current(string cadSystem)
    {
        var list = new List<string> { "autopilot", "documents", "gen-tasks" };
        var hasSw = false;
        var hasTfx = false;
        foreach (var task in TaskCatalog.All)
        {
            if (task.ImplementedOnSolidWorks)
                hasSw = true;
            if (task.ImplementedOnTFlex)
                hasTfx = true;
        }

        var cad = cadSystem ?? "";
        // The match is a case-insensitive substring test, so "SolidWorks Premium" qualifies.
        if (hasSw && cad.IndexOf("SOLIDWORKS", StringComparison.OrdinalIgnoreCase) >= 0)
            list.Add("solidworks-apply");
        if (hasTfx
            && (cad.IndexOf("T-FLEX", StringComparison.OrdinalIgnoreCase) >= 0
                || cad.IndexOf("TFlex", StringComparison.OrdinalIgnoreCase) >= 0))
            list.Add("tflex-apply");

        if (!list.Contains("solidworks-apply") && !list.Contains("tflex-apply"))
        {
            if (hasSw)
                list.Add("solidworks-apply");
            if (hasTfx)
                list.Add("tflex-apply");
        }

        return list.ToArray();
    }
}
