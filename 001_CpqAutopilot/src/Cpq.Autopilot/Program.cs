/*
 * Chooses how Autopilot starts from its command-line flags, checked in a fixed order. --self-test
 * runs the self-test and returns its code. --electron-rpc runs the Electron RPC runner. Without
 * --webview-ui, it tries the Electron UI and returns 1 after an error box if that fails. With
 * --webview-ui, it opens the WebView shell when its HTML exists and AutopilotMainForm otherwise.
 */
using System;
using System.Windows.Forms;
using Cpq.UI;

namespace Cpq.Autopilot;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Flags are matched case-insensitively anywhere in args, and --self-test wins over every
        // other flag.
        if (Array.Exists(args, static a => string.Equals(a, "--self-test", StringComparison.OrdinalIgnoreCase)))
            return AutopilotSelfTest.Run();

        if (Array.Exists(args, static a => string.Equals(a, "--electron-rpc", StringComparison.OrdinalIgnoreCase)))
        {
            ApplicationConfiguration.Initialize();
            CpqTheme.ApplyGlobalMaterialTheme();
            return AutopilotElectronRpcRunner.Run();
        }

        var webviewMode = Array.Exists(args, static a => string.Equals(a, "--webview-ui", StringComparison.OrdinalIgnoreCase));
        if (!webviewMode)
        {
            // A successful Electron launch returns 0 at once, without initialising WinForms.
            if (AutopilotElectronLauncher.TryLaunchUi())
                return 0;
            // Visual styles are enabled only here, just before the error box is shown.
            ApplicationConfiguration.Initialize();
            MessageBox.Show(
                "Не удалось запустить Electron-оболочку Autopilot.\n\nПроверьте electron-runtime и app-electron.",
                "Платформа CPQ · Autopilot",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }

        ApplicationConfiguration.Initialize();
        CpqTheme.ApplyGlobalMaterialTheme();
        if (DesktopShellAssets.TryResolveEntryHtml("autopilot", out _))
            Application.Run(new AutopilotShellForm());
        else
            Application.Run(new AutopilotMainForm());
        return 0;
    }
}

/// <summary>
/// Turns on visual styles and GDI+-independent text rendering, and must run before any window is
/// created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
