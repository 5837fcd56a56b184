using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Cpq.UI;

/// <summary>
/// Starts the Electron shell of a desktop app ("cad", "viewer", "autopilot", "folder"): the Electron runtime in
/// <c>electron-runtime/</c> runs the app in <c>app-electron/</c>, both next to the program. The shell spawns this
/// program with <c>--electron-rpc</c> as its backend; the program's own arguments (e.g. a package path) are passed on.
/// </summary>
public static class CpqElectronLauncher
{
    public static bool TryLaunch(string app)
    {
        var baseDir = AppContext.BaseDirectory;
        var runtime = Path.Combine(baseDir, "electron-runtime",
            Environment.OSVersion.Platform == PlatformID.Win32NT ? "electron.exe" : "electron");
        var appDir = Path.Combine(baseDir, "app-electron");
        if (!File.Exists(runtime) || !Directory.Exists(appDir))
            return false;

        var args = new List<string> { appDir, "--cpq-app=" + app };
        args.AddRange(Environment.GetCommandLineArgs().Skip(1));
        try
        {
            using var process = Process.Start(new ProcessStartInfo(runtime)
            {
                Arguments = string.Join(" ", args.Select(Quote)),
                WorkingDirectory = baseDir,
                UseShellExecute = false,
            });
            return process != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string Quote(string arg) =>
        arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? arg
            : "\"" + Regex.Replace(arg, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\""; // косые черты перед " и в конце удваиваются
}
