/*
 * Launches the Electron UI in "autopilot" mode and returns the launcher's success flag.
 */
using Cpq.UI;

namespace Cpq.Autopilot;

internal static class AutopilotElectronLauncher
{
    public static bool TryLaunchUi() => CpqElectronLauncher.TryLaunch("autopilot");
}
