/*
 * Starts the Electron UI in its "cad" mode and reports whether the launch succeeded.
 */
using System.Windows.Forms;
using Cpq.UI;

namespace Cpq.Cad
{
    internal static class CadElectronLauncher
    {
        public static bool TryLaunchUi()
        {
            return CpqElectronLauncher.TryLaunch("cad");
        }
    }
}
