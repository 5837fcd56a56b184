/*
 * Turns glTF input into a single binary GLB. A file that already is GLB is passed through
 * unchanged, a ZIP is unpacked, and anything else is parsed as glTF JSON. For a ZIP, an embedded
 * .glb is returned as is; otherwise the .gltf is read and its external buffers are served from the
 * archive through a resolver. The JSON path loads every buffer from a data URI, the resolver or a
 * file next to the .gltf. It then merges the buffers into one 4-byte-aligned blob, rewrites
 * bufferViews to point into that blob, and writes the GLB header, JSON chunk and BIN chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cpq.Core.Gltf;

/// <summary>
/// Полный glTF (JSON + внешние .bin / data-URI) → GLB (магия glTF).
/// </summary>
public static class GltfToGlbConverter
{
    public static byte[] FromFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("glTF file not found", path);
        byte[] bytes = File.ReadAllBytes(path);
        // Input that already starts with the glTF magic is returned unchanged, without validation.
        if (bytes.Length >= 4 && bytes[0] == 'g' && bytes[1] == 'l' && bytes[2] == 'T' && bytes[3] == 'F')
            return bytes;
        if (bytes.Length >= 2 && bytes[0] == 0x50 && bytes[1] == 0x4B) // ZIP
            return FromZip(bytes);
        // JSON is recognized only by its first byte being a brace, a bracket or whitespace;
        // external buffers are then looked up relative to the file's folder.
        if (bytes.Length >= 1 && (bytes[0] == '{' || bytes[0] == '[' || char.IsWhiteSpace((char)bytes[0])))
            return FromGltfJson(Encoding.UTF8.GetString(bytes), Path.GetDirectoryName(path) ?? ".");
        throw new InvalidDataException("Unrecognized glTF payload (magic=" + DescribeMagic(bytes) + ")");
    }

    /// <summary>
    /// ZIP с .gltf (+.bin) или уже готовым .glb.
    /// </summary>
    public static byte[] FromZip(byte[] zipBytes)
    {
        using var ms = new MemoryStream(zipBytes);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        ZipArchiveEntry? primary = null;
        // Takes the first .gltf or .glb entry in archive order and ignores any others.
        foreach (ZipArchiveEntry e in zip.Entries)
        {
            if (e.Name.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)
                || e.Name.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
            {
                primary = e; break;
            }
        }
        if (primary == null) throw new InvalidDataException("ZIP has no .gltf/.glb entry");
        if (primary.Name.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
        {
            using Stream s = primary.Open();
            using var m = new MemoryStream();
            s.CopyTo(m);
            return m.ToArray();
        }
        string json;
        using (Stream js = primary.Open())
        using (var sr = new StreamReader(js, Encoding.UTF8))
            json = sr.ReadToEnd();
        // Every file entry is stored twice, case-insensitively: under its bare name and under its
        // full path with forward slashes. A later entry with the same bare name replaces an
        // earlier one.
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry e in zip.Entries)
        {
            // Directory entries have an empty Name and are skipped.
            if (string.IsNullOrEmpty(e.Name)) continue;
            using Stream es = e.Open();
            using var content = new MemoryStream();
            es.CopyTo(content);
            files[e.Name] = content.ToArray();
            files[e.FullName.Replace('\\', '/')] = content.ToArray();
        }
        // No base directory is passed, so a buffer the resolver cannot find ends in
        // FileNotFoundException instead of a disk lookup.
        return FromGltfJson(json, null, uri =>
        {
            // The bare file name is tried first, so a uri like sub/mesh.bin finds any entry named
            // mesh.bin before the full path is tried.
            string name = Path.GetFileName(uri.Replace('\\', '/'));
            if (files.TryGetValue(name, out byte[]? bytes)) return bytes;
            if (files.TryGetValue(uri, out bytes)) return bytes;
            return null;
        });
    }

    /// <param name="resolveExternal">Разрешить uri внешнего .bin (из ZIP без файловой системы).</param>
    public static byte[] FromGltfJson(string json, string? baseDir, Func<string, byte[]?>? resolveExternal = null)
    {
        var root = JsonNode.Parse(json)?.AsObject()
            ?? throw new InvalidDataException("Invalid glTF JSON");
        var buffersArr = root["buffers"]?.AsArray()
            ?? throw new InvalidDataException("glTF has no buffers");

        // Собираем один бинарный блоб: buffers[0] = весь BIN, каждый buffer[i] →
        // смещение в слитом блобе; bufferViews переадресуем из старых buffer* в 0 со смещением.
        var merged = new MemoryStream();
        var newBuffers = new JsonArray();
        var offsets = new List<(int oldIdx, int offset, int len)>();
        // Example: buffers of 10 and 8 bytes land at offsets 0 and 12, because two zero bytes pad
        // the first to a multiple of 4; the blob then ends at 20.
        for (int i = 0; i < buffersArr.Count; i++)
        {
            JsonObject buf = buffersArr[i]!.AsObject();
            byte[] data = LoadBufferBytes(buf, baseDir, resolveExternal);
            while ((merged.Length & 3) != 0) merged.WriteByte(0); // выравнивание по 4
            int start = (int)merged.Length;
            merged.Write(data, 0, data.Length);
            offsets.Add((i, start, data.Length));
        }
        while ((merged.Length & 3) != 0) merged.WriteByte(0);
        byte[] bin = merged.ToArray();

        // The single merged buffer has only byteLength and no uri, which is how a GLB refers to
        // its own BIN chunk.
        var newBuffer = new JsonObject { ["byteLength"] = bin.Length };
        newBuffers.Add(newBuffer);
        root["buffers"] = newBuffers;

        var views = root["bufferViews"]?.AsArray();
        if (views != null)
        {
            foreach (JsonNode? v in views)
            {
                if (v is not JsonObject vo) continue;
                // A view with no buffer field is treated as buffer 0, and a missing byteOffset as
                // 0.
                int oldBuf = vo["buffer"]?.GetValue<int>() ?? 0;
                int viewOffset = vo["byteOffset"]?.GetValue<int>() ?? 0;
                if (oldBuf < 0 || oldBuf >= offsets.Count)
                    throw new InvalidDataException("bufferView references missing buffer");
                var seg = offsets[oldBuf];
                vo["buffer"] = 0;
                // Continuing the example, a view on buffer 1 with byteOffset 4 becomes buffer 0
                // with byteOffset 16.
                vo["byteOffset"] = seg.offset + viewOffset;
            }
        }

        string newJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        byte[] jsonBytes = Encoding.UTF8.GetBytes(newJson);
        // Chunks must be 4-byte aligned: a 101-byte JSON text gets 3 padding bytes, while a
        // 100-byte one gets none.
        int jsonPad = (4 - jsonBytes.Length % 4) % 4;
        int binPad = (4 - bin.Length % 4) % 4;
        // The total is the 12-byte header plus two 8-byte chunk headers plus both padded chunk
        // bodies.
        int total = 12 + 8 + jsonBytes.Length + jsonPad + 8 + bin.Length + binPad;
        using var outMs = new MemoryStream(total);
        using var bw = new BinaryWriter(outMs);
        // Header: magic, version 2 and total length, each written by BinaryWriter as a
        // little-endian 32-bit integer.
        bw.Write(0x46546C67);
        bw.Write(2);
        bw.Write(total);
        // JSON chunk: padded length and chunk type, then the text padded with spaces.
        bw.Write(jsonBytes.Length + jsonPad);
        bw.Write(0x4E4F534A);
        bw.Write(jsonBytes);
        for (int i = 0; i < jsonPad; i++) bw.Write((byte)0x20);
        // BIN chunk: padded length and chunk type, then the blob padded with zeros.
        bw.Write(bin.Length + binPad);
        bw.Write(0x004E4942);
        bw.Write(bin);
        for (int i = 0; i < binPad; i++) bw.Write((byte)0);
        return outMs.ToArray();
    }

    private static byte[] LoadBufferBytes(JsonObject buf, string? baseDir, Func<string, byte[]?>? resolveExternal)
    {
        string? uri = buf["uri"]?.GetValue<string>();
        // A buffer without a uri is accepted only if it declares no positive byteLength, and then
        // it contributes no bytes.
        if (string.IsNullOrEmpty(uri))
        {
            int bl = buf["byteLength"]?.GetValue<int>() ?? 0;
            if (bl <= 0) return Array.Empty<byte>();
            throw new InvalidDataException("glTF buffer has no uri");
        }
        if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return DecodeDataUri(uri);
        uri = Uri.UnescapeDataString(uri); // внешний uri в glTF — с %-кодированием (пробелы, кириллица)
        // The resolver is asked first; a null answer falls through to the file system.
        if (resolveExternal != null)
        {
            byte[]? ext = resolveExternal(uri);
            if (ext != null) return ext;
        }
        if (string.IsNullOrEmpty(baseDir))
            throw new FileNotFoundException("External buffer not found: " + uri);
        // Tries the uri as a relative path under baseDir first, then just its file name directly
        // in baseDir. ResolveInside returns null for either one if it lands outside baseDir.
        string? path = ResolveInside(baseDir!, uri.Replace('/', Path.DirectorySeparatorChar));
        if (path == null || !File.Exists(path))
            path = ResolveInside(baseDir!, Path.GetFileName(uri));
        if (path == null || !File.Exists(path))
            throw new FileNotFoundException("External buffer not found: " + uri, path ?? uri);
        return File.ReadAllBytes(path);
    }

    private static string? ResolveInside(string baseDir, string relative)
    {
        // The trailing separator stops a sibling folder such as a2 from passing the prefix check
        // for base folder a.
        string root = Path.GetFullPath(baseDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            root += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // The comparison is ordinal, so a difference in letter case alone makes the path count as
        // outside.
        return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
    }

    private static byte[] DecodeDataUri(string uri)
    {
        // Everything after the first base64, marker is decoded; a data URI without that marker is
        // rejected.
        int base64At = uri.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
        if (base64At < 0) throw new InvalidDataException("Unsupported data URI buffer");
        return Convert.FromBase64String(uri.Substring(base64At + "base64,".Length));
    }

    public static string DescribeMagic(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return "empty";
        // Shows up to eight bytes as dashed hex plus their printable ASCII, with dots for other
        // bytes; for example, bytes 0x00 0x41 give 00-41 ('.A').
        int n = Math.Min(8, bytes.Length);
        string hex = BitConverter.ToString(bytes, 0, n);
        string ascii = new string(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(bytes, n), b => b >= 32 && b < 127 ? (char)b : '.').ToArray());
        return hex + " ('" + ascii + "')";
    }
}
