/*
 * Reads and writes a ZIP package in which manifest.json names the other entries. Open reads the
 * manifest first and uses its ScenePath, ModelPath, GlbPath and JsxPath, falling back to fixed
 * names, to load scene, model, GLB and JSX; every other file goes into ExtraFiles. Save writes the
 * same layout into a temp file and then swaps it over the target. Entry names are converted to
 * forward slashes and matched ignoring case, both when finding core entries and when filtering
 * extras.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Cpq.Core.Models;

namespace Cpq.Core.Archive;

/// <summary>
/// Контейнер проекта/модели: фирменный .cpq (ZIP: manifest.json, Model.json, Scene.json, model.glb).
/// Устаревшее расширение .logicFlow читается.
/// </summary>
public sealed class CpqPackage
{
    public const string Extension = ".cpq";
    public const string LegacyExtension = ".logicFlow";
    public const string OpenFilter = "Пакет модели (*.cpq;*.logicFlow)|*.cpq;*.logicFlow";
    public const string SaveFilter = "Пакет модели (*.cpq)|*.cpq";
    public const string ContentType = "application/x-cpq-package";

    /// <summary>
    /// Matches either extension ignoring case, so "Shop.CPQ" and "old.LOGICFLOW" both count; a null
    /// or empty path gives false.
    /// </summary>
    public static bool IsPackageFile(string? path) =>
        !string.IsNullOrEmpty(path) &&
        (path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
         || path.EndsWith(LegacyExtension, StringComparison.OrdinalIgnoreCase));

    public CpqManifest Manifest { get; set; } = new();
    public DriveScene? Scene { get; set; }
    public DriveModelFile? Model { get; set; }
    /// <summary>
    /// Lookups ignore case, in line with how entries are found in the archive.
    /// </summary>
    public Dictionary<string, byte[]> ExtraFiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Встроенный glTF (model.glb) из архива; null если в пакете нет GLB.</summary>
    public byte[]? GlbBytes { get; set; }

    /// <summary>JSX-исходник из архива; null если в пакете нет файла по Manifest.JsxPath.</summary>
    public string? JsxSource { get; set; }

    public static CpqPackage Open(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Archive not found", path);

        var package = new CpqPackage();
        // The manifest must be read before anything else, because its paths choose the other entry
        // names. A missing manifest yields a default one, and each null path falls back to its
        // fixed name.
        using var zip = ZipFile.OpenRead(path);

        package.Manifest = ReadEntryJson<CpqManifest>(zip, "manifest.json") ?? new CpqManifest();
        package.Scene = ReadEntryJson<DriveScene>(zip, package.Manifest.ScenePath ?? "Scene.json");
        package.Model = ReadEntryJson<DriveModelFile>(zip, package.Manifest.ModelPath ?? "Model.json");
        package.GlbBytes = ReadEntryBytes(zip, package.Manifest.GlbPath ?? "model.glb");
        // JSX has no default entry name, so it is read only when the manifest names it; the bytes
        // are decoded as UTF-8.
        var jsxName = package.Manifest.JsxPath;
        if (!string.IsNullOrEmpty(jsxName))
        {
            var jsxBytes = ReadEntryBytes(zip, jsxName);
            if (jsxBytes != null)
                package.JsxSource = Encoding.UTF8.GetString(jsxBytes);
        }

        // Directory entries (names ending in '/') carry no data and are skipped. Core entries are
        // filtered with the same manifest paths used above so they are not stored twice.
        foreach (var entry in zip.Entries)
        {
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                continue;
            // Backslashes become '/' so the name compares equal to the core set and to the keys
            // Save writes back.
            var name = entry.FullName.Replace('\\', '/');
            if (IsCoreEntry(name, package.Manifest))
                continue;
            package.ExtraFiles[name] = ReadEntryBytes(zip, name) ?? Array.Empty<byte>();
        }

        return package;
    }

    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Пакет пишется целиком во временный файл и только потом подменяет прежний.
        var tmp = path + ".tmp";
        // A leftover temp file from an earlier interrupted save is removed first, because Create
        // mode builds a new file rather than overwriting one.
        if (File.Exists(tmp))
            File.Delete(tmp);

        using var zip = ZipFile.Open(tmp, ZipArchiveMode.Create);

        // The manifest is always written, so a reopened package keeps its paths even when scene or
        // model are null.
        WriteJson(zip, "manifest.json", Manifest);
        if (Scene != null)
            WriteJson(zip, Manifest.ScenePath ?? "Scene.json", Scene);
        if (Model != null)
            WriteJson(zip, Manifest.ModelPath ?? "Model.json", Model);

        // A null or zero-length GLB writes no entry, which makes Open return null GlbBytes later.
        if (GlbBytes is { Length: > 0 })
            WriteBytes(zip, Manifest.GlbPath ?? "model.glb", GlbBytes);

        // Source is written only when the manifest also has a JsxPath; without a path, Open would
        // never look for it.
        if (!string.IsNullOrEmpty(JsxSource) && !string.IsNullOrEmpty(Manifest.JsxPath))
            WriteBytes(zip, Manifest.JsxPath, Encoding.UTF8.GetBytes(JsxSource));

        foreach (var kvp in ExtraFiles)
            WriteBytes(zip, kvp.Key.Replace('\\', '/'), kvp.Value);

        // Disposing here writes the archive's central directory and releases the temp file. It
        // must happen before the swap, or the target would receive an incomplete, still-locked
        // file; the later using-disposal then does nothing.
        zip.Dispose();
        // File.Replace swaps the existing target with no backup file (null). File.Move handles the
        // first save, when there is nothing to replace.
        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
    }

    /// <summary>
    /// With no target, a fresh GUID-named folder under the temp path's CpqPreview is used. An
    /// existing target directory is deleted with all its contents before extraction.
    /// </summary>
    public static string ExtractToDirectory(string archivePath, string? targetDirectory = null)
    {
        var dir = targetDirectory ?? Path.Combine(Path.GetTempPath(), "CpqPreview", Guid.NewGuid().ToString("N"));
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(dir);
        ZipFile.ExtractToDirectory(archivePath, dir);
        return dir;
    }

    /// <summary>
    /// Builds the core-name set from the manifest each time, applying the same defaults as Open and
    /// Save, and compares ignoring case.
    /// </summary>
    private static bool IsCoreEntry(string name, CpqManifest m)
    {
        var core = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "manifest.json",
            m.ScenePath ?? "Scene.json",
            m.ModelPath ?? "Model.json",
            m.GlbPath ?? "model.glb"
        };
        if (!string.IsNullOrEmpty(m.JsxPath))
            core.Add(m.JsxPath);
        return core.Contains(name);
    }

    /// <summary>
    /// A missing entry yields default (null for these reference types); JSON parse errors are not
    /// caught and propagate out of Open.
    /// </summary>
    private static T? ReadEntryJson<T>(ZipArchive zip, string entryName)
    {
        var entry = FindEntry(zip, entryName);
        if (entry == null)
            return default;
        using var stream = entry.Open();
        return CpqJson.Deserialize<T>(stream);
    }

    /// <summary>
    /// Copies the whole decompressed entry into memory.
    /// </summary>
    private static byte[]? ReadEntryBytes(ZipArchive zip, string entryName)
    {
        var entry = FindEntry(zip, entryName);
        if (entry == null)
            return null;
        using var stream = entry.Open();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Both sides are slash-normalized and compared ignoring case; the first matching entry wins.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive zip, string entryName)
    {
        var normalized = entryName.Replace('\\', '/');
        return zip.Entries.FirstOrDefault(e =>
            string.Equals(e.FullName.Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase));
    }

    private static void WriteJson<T>(ZipArchive zip, string name, T value)
    {
        var bytes = Encoding.UTF8.GetBytes(CpqJson.Serialize(value));
        WriteBytes(zip, name, bytes);
    }

    private static void WriteBytes(ZipArchive zip, string name, byte[] bytes)
    {
        var entry = zip.CreateEntry(name.Replace('\\', '/'), CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(bytes, 0, bytes.Length);
    }
}
