/*
 * Enables a catalog task in the toolbox only if it is implemented on T-FLEX, when the CAD system
 * name contains "T-FLEX" or "TFlex" (any case); for any other system, it is always enabled.
 */
using Cpq.Core.GenerationTasks;

namespace Cpq.Cad;

/// <summary>Фильтр Toolbox для T-FLEX CAD (enabled только implementedOnTFlex).</summary>
public static class GenerationTasksTflexFilter
{
    public static bool ToolboxEnabled(TaskCatalogEntry entry, string cadSystem)
    {
        var sys = cadSystem ?? "";
        var isTflex = sys.IndexOf("T-FLEX", StringComparison.OrdinalIgnoreCase) >= 0
                      || sys.IndexOf("TFlex", StringComparison.OrdinalIgnoreCase) >= 0;
        return !isTflex || entry.ImplementedOnTFlex;
    }
}
