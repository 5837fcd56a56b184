/*
 * Finds local project folders and turns each one into a LocalProjectInfo. Scan walks subfolders
 * recursively. Any folder holding the manifest or the database file counts as a project and is not
 * descended into. FromFolder reads the manifest and fills blank fields from the folder name. The
 * result is sorted by display name, ignoring case under the current culture.
 */
namespace Cpq.Core.Workspace;

/// <summary>Каталог локальных проектов: папки с project.lfw.json или project.lfw.db (по умолчанию Документы/PlatformaCPQ/Projects).</summary>
public static class LocalProjectCatalog
{
    public static string ProjectsRoot
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PlatformaCPQ", "Projects");

    /// <summary>Сведения о папке проекта (для любой папки: без манифеста Id = имя папки).</summary>
    public static LocalProjectInfo FromFolder(string folder)
    {
        var root = ProjectWorkspace.FullRoot(folder);
        var m = ProjectWorkspace.TryLoadManifest(root);
        // Without a readable manifest or project id, the folder name becomes the id, e.g.
        // ".../Projects/local/alpha" gives "alpha". DisplayName then falls back to that id.
        var pid = string.IsNullOrWhiteSpace(m?.ProjectId) ? new DirectoryInfo(root).Name : m!.ProjectId!;
        return new LocalProjectInfo
        {
            Root = root,
            HasDb = File.Exists(Path.Combine(root, ProjectWorkspace.DbFileName)),
            OrgId = string.IsNullOrWhiteSpace(m?.OrgId) ? null : m!.OrgId,
            ProjectId = pid,
            DisplayName = string.IsNullOrWhiteSpace(m?.DisplayName) ? pid : m!.DisplayName!,
        };
    }

    /// <summary>Проекты под root (null — <see cref="ProjectsRoot"/>) не глубже maxDepth уровней; внутрь проекта не спускаемся.</summary>
    public static List<LocalProjectInfo> Scan(string? root, int maxDepth)
    {
        var list = new List<LocalProjectInfo>();
        var start = string.IsNullOrWhiteSpace(root) ? ProjectsRoot : root!;
        // A missing start folder yields an empty list rather than an error.
        if (Directory.Exists(start))
            Walk(start, 1);
        return list.OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();

        void Walk(string dir, int depth)
        {
            // Children of the start folder are depth 1, so maxDepth 2 reaches Projects/org/project
            // but nothing deeper; maxDepth 0 or less finds nothing.
            if (depth > maxDepth) return;
            string[] subs;
            // Folders that cannot be listed (no access, removed during the scan) are skipped
            // silently, along with everything below them.
            try { subs = Directory.GetDirectories(dir); }
            catch { return; }
            foreach (var sub in subs)
            {
                if (File.Exists(Path.Combine(sub, ProjectWorkspace.ManifestFileName))
                    || File.Exists(Path.Combine(sub, ProjectWorkspace.DbFileName)))
                    list.Add(FromFolder(sub));
                else
                    Walk(sub, depth + 1);
            }
        }
    }
}
