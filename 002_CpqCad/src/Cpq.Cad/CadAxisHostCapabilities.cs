/*
 * Builds the capability tags this host announces: "gen-tasks" always, plus one apply tag for each
 * CAD system the task catalog implements anything on, filtered by the CAD system named in the
 * saved device profile.
 */
using System;
using System.Collections.Generic;

namespace Cpq.Cad
{
    public static class CadAxisHostCapabilities
    {
        public static string[] Current()
        {
            var list = new List<string> { "gen-tasks" };
            bool anySw = false;
            bool anyTf = false;
            foreach (Cpq.Core.GenerationTasks.TaskCatalogEntry e in Cpq.Core.GenerationTasks.TaskCatalog.All)
            {
                if (e.ImplementedOnSolidWorks) anySw = true;
                if (e.ImplementedOnTFlex) anyTf = true;
            }

            DeviceProfile profile = DeviceProfileStore.Load();
            string cad = profile.CadSystem ?? "";

            // Matching is substring and case-insensitive, so a CadSystem of "SolidWorks Premium"
            // yields solidworks-apply when any catalog entry supports SolidWorks; a null CadSystem
            // matches nothing.
            if (anySw && cad.IndexOf("SOLIDWORKS", StringComparison.OrdinalIgnoreCase) >= 0)
                list.Add("solidworks-apply");
            if (anyTf && (cad.IndexOf("T-FLEX", StringComparison.OrdinalIgnoreCase) >= 0
                          || cad.IndexOf("TFlex", StringComparison.OrdinalIgnoreCase) >= 0))
                list.Add("tflex-apply");

            // Fallback: если CadSystem не совпал с ожидаемым — объявим обе таски,
            // если хотя бы одна поддержана каталогом.
            if (!list.Contains("solidworks-apply") && !list.Contains("tflex-apply"))
            {
                if (anySw) list.Add("solidworks-apply");
                if (anyTf) list.Add("tflex-apply");
            }
            // Example: CadSystem "KOMPAS" with both systems implemented gives all three tags; with
            // neither implemented, only gen-tasks.
            return list.ToArray();
        }
    }
}
