/*
 * Writes a scene description straight to GLB. Materials become PBR entries. Each prototype with
 * geometry becomes one mesh: its positions, normals and 32-bit indices are appended to one shared
 * 4-byte-aligned binary stream, each with its own buffer view and accessor. The node tree is then
 * flattened recursively, and meshes are linked to nodes by prototype id. Finally the collected
 * lists are serialized as the JSON chunk and wrapped with the binary stream in the same header and
 * chunk layout as GltfToGlbConverter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cpq.Core.Models;

namespace Cpq.Core.Gltf;

/// <summary>
/// Минимальный экспортёр GLB 2.0: позиции + нормали + индексы, материалы PBR
/// (base color, metallic, roughness). Без текстур, скелета, анимаций.
/// </summary>
public static class SimpleGlbWriter
{
    public static byte[] FromScene(CadSceneIR ir)
    {
        var bin = new MemoryStream();
        var bufferViews = new List<object>();
        var accessors = new List<object>();
        var matsJson = new List<object>();
        var meshesJson = new List<object>();
        var nodesJson = new List<object>();
        // Maps prototype id to mesh index ignoring case. For a repeated id, the earlier mesh stays
        // in the list, but nodes link to the later one.
        var meshIndexByProto = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Materials are added in ir.Materials order, so the index ResolveMaterial finds in that
        // list is also the JSON material index.
        for (int i = 0; i < ir.Materials.Count; i++)
        {
            var m = ir.Materials[i];
            var bc = m.Pbr.BaseColor;
            matsJson.Add(new
            {
                name = m.Name,
                pbrMetallicRoughness = new
                {
                    baseColorFactor = new[] { bc[0], bc[1], bc[2], bc.Length > 3 ? bc[3] : 1.0 },
                    metallicFactor = m.Pbr.Metallic,
                    roughnessFactor = m.Pbr.Roughness,
                },
            });
        }
        if (matsJson.Count == 0)
            matsJson.Add(new { name = "Default" }); // ResolveMaterial без материалов даёт 0 — индекс должен быть в массиве

        foreach (CadMeshPrototype proto in ir.Prototypes)
        {
            DriveGeometry g = proto.Geometry;
            // A prototype without positions or triangles gets no mesh and no map entry, so nodes
            // naming it are written without a mesh.
            if (g.Positions.Length == 0 || g.Triangles.Length == 0) continue;

            Align4(bin);
            int posOff = (int)bin.Length;
            WriteFloats(bin, g.Positions);
            int posBytes = g.Positions.Length * 4;
            // Supplied normals are used only when their count matches the positions; otherwise
            // flat normals are generated.
            float[] normals = g.Normals != null && g.Normals.Length == g.Positions.Length
                ? g.Normals
                : GenerateFlatNormals(g.Positions, g.Triangles);
            Align4(bin);
            int nrmOff = (int)bin.Length;
            WriteFloats(bin, normals);
            int nrmBytes = normals.Length * 4;
            Align4(bin);
            int idxOff = (int)bin.Length;
            // Indices are written as unsigned 32-bit values, four bytes each.
            WriteIndices(bin, g.Triangles);
            int idxBytes = g.Triangles.Length * 4;

            // The vertex data views and the index view carry different target codes, matching the
            // component types on the accessors below.
            int posView = bufferViews.Count; bufferViews.Add(new { buffer = 0, byteOffset = posOff, byteLength = posBytes, target = 34962 });
            int nrmView = bufferViews.Count; bufferViews.Add(new { buffer = 0, byteOffset = nrmOff, byteLength = nrmBytes, target = 34962 });
            int idxView = bufferViews.Count; bufferViews.Add(new { buffer = 0, byteOffset = idxOff, byteLength = idxBytes, target = 34963 });

            // Only the position accessor gets min and max bounds.
            var (min, max) = Bounds(g.Positions);
            int posAcc = accessors.Count; accessors.Add(new { bufferView = posView, componentType = 5126, count = g.Positions.Length / 3, type = "VEC3", min, max });
            int nrmAcc = accessors.Count; accessors.Add(new { bufferView = nrmView, componentType = 5126, count = normals.Length / 3, type = "VEC3" });
            // Count is the number of indices, three per triangle, not the number of triangles.
            int idxAcc = accessors.Count; accessors.Add(new { bufferView = idxView, componentType = 5125, count = g.Triangles.Length, type = "SCALAR" });

            int meshIdx = meshesJson.Count;
            meshesJson.Add(new
            {
                name = proto.Id,
                primitives = new[]
                {
                    new
                    {
                        attributes = new { POSITION = posAcc, NORMAL = nrmAcc },
                        indices = idxAcc,
                        material = ResolveMaterial(g.AppearanceName, ir),
                    },
                },
            });
            meshIndexByProto[proto.Id] = meshIdx;
        }

        // Children are written before their parent, so the returned root index belongs to the last
        // node.
        int rootIndex = BuildNodes(ir.Root, nodesJson, meshIndexByProto);

        var root = new Dictionary<string, object?>
        {
            ["asset"] = new { version = "2.0", generator = "Cpq.Core.SimpleGlbWriter" },
            ["buffers"] = new[] { new { byteLength = (int)bin.Length } },
            ["bufferViews"] = bufferViews,
            ["accessors"] = accessors,
            ["materials"] = matsJson,
            ["meshes"] = meshesJson,
            ["nodes"] = nodesJson,
            ["scenes"] = new[] { new { nodes = new[] { rootIndex } } },
            ["scene"] = 0,
        };

        // Anonymous object properties serialize with their names exactly as written, which gives
        // the camelCase glTF keys.
        string json = JsonSerializer.Serialize(root);
        byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
        int jsonPad = (4 - jsonBytes.Length % 4) % 4;
        // Every write is made of 4-byte values after Align4, so the stream length is already a
        // multiple of 4 and binPad comes out 0.
        int binPad = (4 - (int)bin.Length % 4) % 4;
        int total = 12 + 8 + jsonBytes.Length + jsonPad + 8 + (int)bin.Length + binPad;

        using var glb = new MemoryStream(total);
        using var bw = new BinaryWriter(glb);
        // Header, then the JSON chunk padded with spaces, then the BIN chunk padded with zeros.
        bw.Write(0x46546C67);
        bw.Write(2);
        bw.Write(total);
        bw.Write(jsonBytes.Length + jsonPad);
        bw.Write(0x4E4F534A);
        bw.Write(jsonBytes);
        for (int i = 0; i < jsonPad; i++) bw.Write((byte)0x20);
        bw.Write((int)bin.Length + binPad);
        bw.Write(0x004E4942);
        bw.Write(bin.ToArray());
        for (int i = 0; i < binPad; i++) bw.Write((byte)0);
        return glb.ToArray();
    }

    /// <summary>
    /// Post-order: recurses into the children first and then appends this node, so every child
    /// index is lower than its parent's.
    /// </summary>
    private static int BuildNodes(DriveNode node, List<object> nodes, Dictionary<string, int> meshIndexByProto)
    {
        var childIdx = new List<int>();
        if (node.Children != null)
            foreach (DriveNode ch in node.Children)
                childIdx.Add(BuildNodes(ch, nodes, meshIndexByProto));

        object? meshRef = null;
        if (!string.IsNullOrEmpty(node.Model) && meshIndexByProto.TryGetValue(node.Model!, out int mi))
            meshRef = mi;

        // Transform is used only when it has exactly 16 values, and it is written unchanged;
        // anything else becomes the identity matrix.
        double[]? m = node.Transform != null && node.Transform.Length == 16
            ? node.Transform
            : new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        var entry = new Dictionary<string, object?>
        {
            ["name"] = node.Name,
            ["matrix"] = m,
        };
        if (meshRef != null) entry["mesh"] = meshRef;
        if (childIdx.Count > 0) entry["children"] = childIdx.ToArray();
        // User data goes into extras only when it has entries.
        if (node.UserData != null && node.UserData.Count > 0)
            entry["extras"] = node.UserData;

        int idx = nodes.Count;
        nodes.Add(entry);
        return idx;
    }

    private static void Align4(Stream s)
    {
        // Pads with zeros up to the next multiple of 4; for example, a length of 10 gets two
        // bytes.
        long pad = (4 - s.Length % 4) % 4;
        for (int i = 0; i < pad; i++) s.WriteByte(0);
    }

    private static void WriteFloats(Stream s, float[] data)
    {
        var b = new byte[4];
        foreach (float f in data)
        {
            BitConverter.GetBytes(f).CopyTo(b, 0);
            s.Write(b, 0, 4);
        }
    }

    private static void WriteIndices(Stream s, int[] data)
    {
        var b = new byte[4];
        foreach (int i in data)
        {
            BitConverter.GetBytes((uint)i).CopyTo(b, 0);
            s.Write(b, 0, 4);
        }
    }

    private static (float[] min, float[] max) Bounds(float[] pos)
    {
        var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
        var max = new[] { float.MinValue, float.MinValue, float.MinValue };
        // Scans x, y, z triples; a trailing partial triple is ignored.
        for (int i = 0; i + 2 < pos.Length; i += 3)
            for (int a = 0; a < 3; a++)
            {
                min[a] = Math.Min(min[a], pos[i + a]);
                max[a] = Math.Max(max[a], pos[i + a]);
            }
        return (min, max);
    }

    private static float[] GenerateFlatNormals(float[] pos, int[] tris)
    {
        var normals = new float[pos.Length];
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            // Each index is multiplied by 3 to reach that vertex's x component in the flat
            // position array.
            int i0 = tris[t] * 3, i1 = tris[t + 1] * 3, i2 = tris[t + 2] * 3;
            float ax = pos[i1] - pos[i0], ay = pos[i1 + 1] - pos[i0 + 1], az = pos[i1 + 2] - pos[i0 + 2];
            float bx = pos[i2] - pos[i0], by = pos[i2 + 1] - pos[i0 + 1], bz = pos[i2 + 2] - pos[i0 + 2];
            // Cross product of the two edges, so the winding order decides the direction: (0,0,0),
            // (1,0,0), (0,1,0) gives (0,0,1).
            float nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
            float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Degenerate triangles keep their unnormalized, near-zero normal.
            if (len > 1e-8f) { nx /= len; ny /= len; nz /= len; }
            // A vertex shared by several triangles keeps the normal of the last triangle that uses
            // it; vertices used by no triangle stay at zero.
            foreach (int ii in new[] { i0, i1, i2 })
            {
                normals[ii] = nx; normals[ii + 1] = ny; normals[ii + 2] = nz;
            }
        }
        return normals;
    }

    private static int ResolveMaterial(string? name, CadSceneIR ir)
    {
        // Name matching ignores case and takes the first match; an empty name or no match falls
        // back to material 0.
        if (string.IsNullOrEmpty(name) || ir.Materials.Count == 0) return 0;
        for (int i = 0; i < ir.Materials.Count; i++)
            if (string.Equals(ir.Materials[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return i;
        return 0;
    }
}
