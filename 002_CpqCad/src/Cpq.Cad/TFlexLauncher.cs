using System.Diagnostics;

namespace Cpq.Cad;

/// <summary>Starts T-FLEX CAD so that its CPQ add-in picks up the queued apply job.</summary>
public static class TFlexLauncher
{
    /// <returns>true if T-FLEX is already running or was started; false where it is not installed.</returns>
    public static bool TryStart()
    {
        try
        {
            if (Process.GetProcessesByName("TFlexCad").Length > 0)
                return true;
            var exe = FindExecutable();
            if (exe == null)
                return false;
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? FindExecutable()
    {
        foreach (var pf in new[] { Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
        {
            var vendor = string.IsNullOrEmpty(pf) ? "" : Path.Combine(pf, "Top Systems");
            if (!Directory.Exists(vendor))
                continue;
            var exe = Directory.GetDirectories(vendor, "T-FLEX CAD*")
                .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                .Select(d => Path.Combine(d, "Program", "TFlexCad.exe"))
                .FirstOrDefault(File.Exists);
            if (exe != null)
                return exe;
        }
        return null;
    }
}
