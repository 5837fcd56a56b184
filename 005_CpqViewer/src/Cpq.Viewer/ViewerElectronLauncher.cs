/*
 * Starts the Electron shell in its "viewer" mode and reports whether the launch succeeded.
 */
using Cpq.UI;

namespace Cpq.Viewer;

internal static class ViewerElectronLauncher
{
    public static bool TryLaunchUi() => CpqElectronLauncher.TryLaunch("viewer");
}
