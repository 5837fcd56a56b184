/*
 * Decides whether the legacy organisation/project pairing fields are hidden and applies that to
 * controls: they are hidden only for an https API address that is not local.
 */
using System.Windows.Forms;

namespace Cpq.Cad
{
    public static class CadAxisProdPairing
    {
        public static bool HideLegacyOrgProject(string apiBaseUrl)
        {
            string a = (apiBaseUrl ?? "").Trim();
            // An empty, plain-http or localhost address returns false, so the fields stay visible.
            if (a.Length == 0) return false;
            if (a.IndexOf("localhost", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (a.IndexOf("127.0.0.1", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return a.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase);
        }

        public static void ApplyLegacyVisibility(string apiBaseUrl, params Control[] controls)
        {
            bool hide = HideLegacyOrgProject(apiBaseUrl);
            foreach (Control c in controls)
            {
                // Null entries in the params array are skipped.
                if (c != null)
                    c.Visible = !hide;
            }
        }
    }
}
