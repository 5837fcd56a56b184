using System.IO;

namespace Cpq.UI;

/// <summary>Finds the built HTML shell of a desktop app (<c>Assets/desktop-shell/&lt;app&gt;.html</c> next to the program).</summary>
public static class DesktopShellAssets
{
    public static bool TryResolveEntryHtml(string app, out string path)
    {
        path = Path.Combine(AppContext.BaseDirectory, "Assets", "desktop-shell", app + ".html");
        if (File.Exists(path))
            return true;
        path = "";
        return false;
    }
}
