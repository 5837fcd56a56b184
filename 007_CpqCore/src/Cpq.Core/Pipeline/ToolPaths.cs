/*
 * Resolves install locations: the folder holding this assembly, the viewer executable searched in
 * three places, and preview files under WebAssets beside either folder.
 */
using System.IO;

namespace Cpq.Core.Pipeline;

/// <summary>Пути установки: папка сборки Cpq.Core (add-in / Viewer), Cpq.Viewer.exe и его WebAssets.</summary>
public static class ToolPaths
{
    /// <summary>
    /// Falls back to the application base directory when the assembly location yields no directory.
    /// </summary>
    public static string InstallRoot =>
        Path.GetDirectoryName(typeof(ToolPaths).Assembly.Location) ?? AppContext.BaseDirectory;

    public static string ViewerExe
    {
        get
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var candidates = new[]
            {
                Path.Combine(InstallRoot, "Cpq.Viewer.exe"),
                Path.Combine(InstallRoot, "..", "Viewer", "Cpq.Viewer.exe"),
                Path.Combine(programFiles, "PlatformaCPQ", "CadDesktop", "Viewer", "Cpq.Viewer.exe"),
            };
            // The first candidate that exists wins. When none exists, the path beside the assembly
            // is returned anyway, so the returned file may be absent.
            return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        }
    }

    /// <summary>Файл превью из WebAssets/&lt;relative&gt; рядом со сборкой или с Viewer; null — нет файла.</summary>
    public static byte[]? LoadPreviewAsset(string relative)
    {
        // Looks in the assembly folder first, then in the viewer's folder; when both are the same
        // folder it is checked twice.
        foreach (var dir in new[] { InstallRoot, Path.GetDirectoryName(ViewerExe) ?? InstallRoot })
        {
            // Forward slashes become the platform separator, so "img/a.png" resolves to
            // WebAssets\img\a.png on Windows.
            var path = Path.Combine(dir, "WebAssets", relative.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(path))
                return File.ReadAllBytes(path);
        }

        return null;
    }
}
