/*
 * Reads a JSON state file under the product's local app data folder into an Info that says where
 * the project folder tree lives: a folder root, a drive letter, or a default folder in the user
 * profile. TryLoad parses the file, and TryResolveLive checks that the chosen folder exists.
 * ResolveProjectDirectory and ListProjectFolders search the top-level directories of a drive
 * letter or path for project folders. Filesystem access goes through wrappers that catch
 * exceptions and return null, false or empty lists, so callers see broken locations as absent. A
 * scored drive-letter scan, a UNC lookup through mpr.dll and a state-file rewrite are also defined
 * here.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cpq.Cad;

/// <summary>Locates the local project folder tree and the saved WebDAV drive state.</summary>
public static partial class WebDavDriveState
{
    public static string StatePath => Path.Combine(Cpq.Core.ProductDirs.LocalAppData, "WebDavDrive", "state.json");

    /// <summary>
    /// The default tree is the user profile folder joined with LibraryFolderEngine.FolderName.
    /// </summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), LibraryFolderEngine.FolderName);

    public sealed class Info
    {
        public string? FolderRoot { get; init; }
        public string DriveLetter { get; init; } = "";
        public string? ApiUrl { get; init; }
        public string? DavUrl { get; init; }
        public string? LocalDav { get; init; }
        public bool HealedFromLive { get; init; }
        public string? PreviousLetter { get; init; }

        /// <summary>
        /// Precedence is FolderRoot, then DriveLetter, then DefaultFolder, and the result always
        /// ends in a separator: DriveLetter "Z" gives "Z:\", and FolderRoot "D:\Lib" gives
        /// "D:\Lib\".
        /// </summary>
        public string RootPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FolderRoot))
                    return FolderRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!string.IsNullOrWhiteSpace(DriveLetter))
                    return DriveLetter.TrimEnd(':') + @":\";
                return DefaultFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
        }
    }

    public static Info? TryLoad()
    {
        try
        {
            if (!File.Exists(StatePath))
                return null;
            // Any read or parse failure, including a property whose type makes GetString throw,
            // falls into the catch and yields null.
            using var doc = JsonDocument.Parse(File.ReadAllText(StatePath));
            var root = doc.RootElement;
            // The letter is trimmed and loses any trailing colon, so "Z:" is stored as "Z".
            var letter = root.TryGetProperty("driveLetter", out var dl)
                ? (dl.GetString() ?? "").Trim().TrimEnd(':')
                : "";
            var folder = root.TryGetProperty("folderRoot", out var fr) ? fr.GetString() : null;
            string? localDav = null;
            if (root.TryGetProperty("localDav", out var l))
                localDav = l.GetString();
            // mappedUnc serves as the LocalDav value only when localDav is absent or blank.
            if (string.IsNullOrWhiteSpace(localDav) && root.TryGetProperty("mappedUnc", out var m))
                localDav = m.GetString();
            return new Info
            {
                DriveLetter = letter,
                FolderRoot = string.IsNullOrWhiteSpace(folder) ? null : folder,
                ApiUrl = root.TryGetProperty("apiUrl", out var a) ? a.GetString() : null,
                DavUrl = root.TryGetProperty("davUrl", out var d) ? d.GetString() : null,
                LocalDav = localDav
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the saved FolderRoot, or the default folder, and returns null unless that directory
    /// exists. The result carries only ApiUrl from the saved state; the drive letter and DAV
    /// addresses are cleared.
    /// </summary>
    public static Info? TryResolveLive(bool healStateFile = true)
    {
        var saved = TryLoad();
        var root = !string.IsNullOrWhiteSpace(saved?.FolderRoot)
            ? saved!.FolderRoot!
            : DefaultFolder;
        if (!DirectoryExistsSafe(root))
            return null;
        return new Info
        {
            FolderRoot = root,
            DriveLetter = "",
            ApiUrl = saved?.ApiUrl,
            DavUrl = null,
            LocalDav = null
        };
    }

    /// <summary>
    /// A null Info counts as not ready; otherwise the RootPath precedence decides which directory
    /// is probed.
    /// </summary>
    public static bool IsDriveReady(Info dav) => dav != null && DirectoryExistsSafe(dav.RootPath);

    /// <summary>Strip WebDAV-illegal segments (do not use Path.GetInvalidFileNameChars — match server).</summary>
    public static string SanitizeDavProjectName(string name)
    {
        // The nine listed characters become spaces, double spaces collapse, the ends are trimmed,
        // trailing dots and spaces are dropped, and the result is capped at 120 characters; a
        // cleaned input "A/B:  C." ends as "A B C".
        var s = CleanText(name);
        if (string.IsNullOrWhiteSpace(s))
            return "";
        foreach (var c in new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })
            s = s.Replace(c, ' ');
        while (s.Contains("  ", StringComparison.Ordinal))
            s = s.Replace("  ", " ");
        s = s.Trim().TrimEnd('.', ' ');
        return s.Length > 120 ? s[..120] : s;
    }

    /// <summary>
    /// Matches in order: exact "name (id)", exact name, a leaf ending in "(id)" or equal to the id,
    /// then a leaf starting with the name. For name "Kitchen" and id "42", "Kitchen (42)" wins over
    /// "Kitchen", which wins over "Old (42)", which wins over "Kitchen v2". Within each step, the
    /// first directory in enumeration order wins.
    /// </summary>
    public static string? ResolveProjectDirectory(string driveLetter, string? projectName, string? projectSlugOrId)
    {
        var root = NormalizeDriveRoot(driveLetter);
        if (root == null || !DirectoryExistsSafe(root))
            return null;

        var dirs = SafeListDirectories(root);
        if (dirs.Count == 0)
            return null;

        var want = SanitizeDavProjectName(projectName);
        var id = CleanText(projectSlugOrId);

        // The combined name is built only when both a name and an id are present; otherwise
        // ExactPathMatch skips it as blank.
        var wantWithId = !string.IsNullOrWhiteSpace(want) && !string.IsNullOrWhiteSpace(id)
            ? SanitizeDavProjectName(want + " (" + id + ")")
            : "";
        var hit = ExactPathMatch(wantWithId, dirs) ?? ExactPathMatch(want, dirs);
        if (hit != null)
            return hit;
        if (!string.IsNullOrWhiteSpace(id))
        {
            foreach (var n in dirs)
            {
                var leaf = SafeFileName(n);
                if (leaf.EndsWith("(" + id + ")", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(leaf, id, StringComparison.OrdinalIgnoreCase))
                    return n;
            }
        }
        if (!string.IsNullOrWhiteSpace(want))
        {
            foreach (var n in dirs)
            {
                if (SafeFileName(n).StartsWith(want, StringComparison.OrdinalIgnoreCase))
                    return n;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns full paths sorted case-insensitively, or an empty list when the root cannot be
    /// resolved or does not exist.
    /// </summary>
    public static IReadOnlyList<string> ListProjectFolders(string driveLetter)
    {
        var root = NormalizeDriveRoot(driveLetter);
        if (root == null || !DirectoryExistsSafe(root))
            return Array.Empty<string>();
        return SafeListDirectories(root)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string? NormalizeDriveRoot(string driveLetterOrPath)
    {
        // Input with a slash, or longer than 3 characters, is treated as a path and made absolute
        // with a trailing separator; shorter input is treated as a letter, so "zz:" becomes "Z:\".
        var spec = CleanText(driveLetterOrPath).Trim();
        if (spec.Length == 0)
            return null;
        // Absolute UNC path or folder
        if (spec.Contains('\\') || spec.Contains('/') || spec.Length > 3)
        {
            try
            {
                return Path.GetFullPath(spec.TrimEnd('\\', '/')) + Path.DirectorySeparatorChar;
            }
            catch
            {
                return null;
            }
        }
        var letter = spec.TrimEnd(':');
        if (letter.Length == 0)
            return null;
        if (letter.Length > 1)
            letter = letter[..1];
        return letter.ToUpperInvariant() + @":\";
    }

    private static string SafeFileName(string fullPath)
    {
        // Returns the last path segment after trailing slashes are removed, or "" if the path
        // cannot be parsed.
        try
        {
            return Path.GetFileName(CleanText(fullPath).TrimEnd('\\', '/')) ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Enumerate directories once (no per-step LINQ over the WebDAV VFS).</summary>
    private static List<string> SafeListDirectories(string root)
    {
        // A failed enumeration returns an empty list; entries with a NUL character, blank after
        // cleaning, or unnormalizable are skipped one by one.
        var list = new List<string>();
        string[]? raw = null;
        try
        {
            raw = Directory.GetDirectories(root);
        }
        catch
        {
            return list;
        }

        foreach (var path in raw)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || path.IndexOf('\0') >= 0)
                    continue;
                var clean = CleanText(path);
                if (string.IsNullOrWhiteSpace(clean))
                    continue;
                list.Add(Path.GetFullPath(clean));
            }
            catch
            {
                // skip entries that cannot be normalized
            }
        }

        return list;
    }

    /// <summary>
    /// Empty paths and paths containing NUL return false without touching the filesystem.
    /// </summary>
    private static bool DirectoryExistsSafe(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf('\0') >= 0)
                return false;
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    private static string? FindLiveDriveLetter(string? davUrl, string? localDav)
    {
        var candidates = new List<(string Letter, int Score)>();

        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady)
                    continue;
                var letter = drive.Name[..1].ToUpperInvariant();
                if (letter.Length == 0)
                    continue;
                if (drive.DriveType is DriveType.Fixed or DriveType.CDRom or DriveType.Ram)
                    continue;

                var root = letter + @":\";
                if (!DirectoryExistsSafe(root))
                    continue;

                var score = 0;
                if (drive.DriveType == DriveType.Network)
                    score += 10;

                var unc = TryGetUncPath(letter);
                if (!string.IsNullOrWhiteSpace(unc))
                {
                    if (unc.Contains("DavWWWRoot", StringComparison.OrdinalIgnoreCase))
                        score += 50;
                    if (unc.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                        || unc.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                        score += 25;
                    if (unc.Contains("18080", StringComparison.OrdinalIgnoreCase))
                        score += 25;
                    if (MatchesDavUrl(unc, davUrl) || MatchesDavUrl(unc, localDav))
                        score += 40;
                }

                if (!string.IsNullOrWhiteSpace(localDav)
                    && localDav.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                    && drive.DriveType == DriveType.Network)
                    score += 15;

                try
                {
                    var count = Directory.GetDirectories(root).Length;
                    if (count > 0)
                        score += Math.Min(count, 10);
                }
                catch
                {
                    // full enumeration optional — drive may still be valid
                }

                // Network drives always qualify with at least the base score.
                if (score < 10 && drive.DriveType == DriveType.Network)
                    score = 10;

                // A non-network drive with no matching UNC features and no subfolders scores 0 and
                // is not a candidate.
                if (score > 0)
                    candidates.Add((letter, score));
            }
            catch
            {
                // ignore broken volumes
            }
        }

        // The highest score wins, ties go to the alphabetically first letter, and the result is
        // null when there are no candidates.
        return candidates
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.Letter, StringComparer.OrdinalIgnoreCase)
            .Select(c => c.Letter)
            .FirstOrDefault();
    }

    private static bool MatchesDavUrl(string unc, string? davUrl)
    {
        if (string.IsNullOrWhiteSpace(davUrl))
            return false;
        try
        {
            if (!Uri.TryCreate(davUrl.Trim(), UriKind.Absolute, out var uri))
                return false;
            if (unc.Contains(uri.Host, StringComparison.OrdinalIgnoreCase))
                return true;
            if (uri.Port > 0 && unc.Contains(uri.Port.ToString(), StringComparison.Ordinal))
                return true;
        }
        catch
        {
            // ignore
        }

        return false;
    }

    /// <summary>
    /// Asks Windows for the remote name behind "X:". A return of 0 is success; on 234 the buffer
    /// grows to the reported length and the call is retried once; any other result gives null.
    /// </summary>
    private static string? TryGetUncPath(string driveLetter)
    {
        var local = $"{driveLetter.TrimEnd(':')}:";
        var sb = new StringBuilder(512);
        var len = sb.Capacity;
        var result = WNetGetConnection(local, sb, ref len);
        if (result == 0)
            return sb.ToString();
        if (result == 234)
        {
            sb.EnsureCapacity(len);
            len = sb.Capacity;
            if (WNetGetConnection(local, sb, ref len) == 0)
                return sb.ToString();
        }

        return null;
    }

    /// <summary>
    /// Keeps the existing JSON keys and overwrites only driveLetter and healedAtUtc. Without a
    /// file, it seeds apiUrl, davUrl and localDav from saved; a file whose root is not an object is
    /// replaced by an empty one. Any failure, such as an unwritable folder, is ignored.
    /// </summary>
    private static void TryHealDriveLetterInState(string newLetter, Info? saved)
    {
        try
        {
            JsonObject root;
            if (File.Exists(StatePath))
                root = JsonNode.Parse(File.ReadAllText(StatePath)) as JsonObject ?? new JsonObject();
            else
            {
                root = new JsonObject();
                if (!string.IsNullOrWhiteSpace(saved?.ApiUrl))
                    root["apiUrl"] = saved!.ApiUrl;
                if (!string.IsNullOrWhiteSpace(saved?.DavUrl))
                    root["davUrl"] = saved!.DavUrl;
                if (!string.IsNullOrWhiteSpace(saved?.LocalDav))
                    root["localDav"] = saved!.LocalDav;
            }

            // The letter is stored bare and uppercase, so "z:" is written as "Z".
            root["driveLetter"] = newLetter.Trim().TrimEnd(':').ToUpperInvariant();
            root["healedAtUtc"] = DateTimeOffset.UtcNow.ToString("o");

            var dir = Path.GetDirectoryName(StatePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(StatePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // State file is optional.
        }
    }

    /// <summary>
    /// Compares leaf names case-insensitively and returns the first full path that matches; a blank
    /// name matches nothing.
    /// </summary>
    private static string? ExactPathMatch(string want, List<string> dirs)
    {
        if (string.IsNullOrWhiteSpace(want))
            return null;
        foreach (var n in dirs)
        {
            if (string.Equals(SafeFileName(n), want, StringComparison.OrdinalIgnoreCase))
                return n;
        }

        return null;
    }

    /// <summary>
    /// Unicode import of WNetGetConnection; length is in characters and is updated by the call when
    /// the buffer is too small.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
}
