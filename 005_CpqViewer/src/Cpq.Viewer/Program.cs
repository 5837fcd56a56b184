/*
 * Picks one of three launch modes from the command-line flags. With --electron-rpc it runs a
 * hidden backend that talks to the Electron shell over standard input and output. Without
 * --webview-ui it tries to start the Electron shell and shows an error box if that fails. With
 * --webview-ui it runs a WinForms window itself.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Cpq.UI;

namespace Cpq.Viewer;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // This flag is checked first, so it wins even when --webview-ui is also passed.
        if (args.Any(a => string.Equals(a, "--electron-rpc", StringComparison.OrdinalIgnoreCase)))
        {
            ApplicationConfiguration.Initialize();
            CpqTheme.ApplyGlobalMaterialTheme();
            return ViewerElectronRpcRunner.Run();
        }

        if (!args.Any(a => string.Equals(a, "--webview-ui", StringComparison.OrdinalIgnoreCase)))
        {
            if (ViewerElectronLauncher.TryLaunchUi())
            {
                return 0;
            }

            ApplicationConfiguration.Initialize();
            MessageBox.Show(
                "Не удалось запустить Electron-оболочку Viewer.\n\nПроверьте electron-runtime и app-electron.",
                CpqTheme.ProductViewer,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // A nonzero exit code tells the caller that no UI could be started.
            return 1;
        }

        ApplicationConfiguration.Initialize();
        CpqTheme.ApplyGlobalMaterialTheme();
        // The shell form is used only when a "viewer" entry HTML resolves; otherwise the classic
        // main form runs.
        if (DesktopShellAssets.TryResolveEntryHtml("viewer", out _))
        {
            System.Windows.Forms.Application.Run(new ViewerShellForm());
        }
        else
        {
            System.Windows.Forms.Application.Run(new MainForm());
        }

        return 0;
    }
}
