/*
 * Builds a fixed demo scene with no CAD connection. The root is named after the constructor
 * argument and holds a Frame group with one side panel plus a door leaf. Each of these is a scaled
 * and moved copy of a unit cube. Two prototypes share the same cube shape but carry different
 * appearance names, which pick the Steel or Door material. Native glTF export always reports
 * false, so the export pipeline builds the GLB from this scene.
 */
using Cpq.Core.Models;

namespace Cpq.Core.Adapters;

/// <summary>
/// Демо-адаптер без открытого CAD: сборка DemoAssembly из коробок (двойник DemoCaptureFactory).
/// Prototypes[0] — единичный куб ±1, его берут как заглушку адаптеры КОМПАС и T-FLEX.
/// </summary>
public sealed class DemoCadAdapter : ICADAdapter
{
    private readonly string _name;

    public DemoCadAdapter(string name)
    {
        // Blank or whitespace names fall back to DemoAssembly, so the document and the root node
        // always have a name.
        _name = string.IsNullOrWhiteSpace(name) ? "DemoAssembly" : name;
    }

    public CadDocumentInfo GetActiveDocument() => new() { Name = _name, FilePath = null, Is3D = true };

    public bool TryNativeGltfExport(string glbPath, ExportOptions options, out string error)
    {
        error = "Демо-сборка: нативного экспорта glTF нет, GLB строится из сцены";
        return false;
    }

    public CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress>? progress)
    {
        progress?.Report(new ExportProgress { Percent = 18, Stage = "Демо-сборка", Detail = _name });
        // материал сетки GLB берётся из AppearanceName прототипа: по кубу на материал деталей
        var box = new CadMeshPrototype { Id = "Steel", Geometry = Box("Steel"), BBox = new[] { -1.0, -1, -1, 1, 1, 1 } };
        var root = new DriveNode
        {
            Name = _name,
            UserData = new Dictionary<string, string> { ["source"] = "demo" },
            Children = new List<DriveNode>
            {
                new()
                {
                    Name = "Frame",
                    Children = new List<DriveNode>
                    {
                        Part("SidePanel", "Steel", 0.02, 0.4, 0.3, -0.58, 0.4, 0),
                    },
                },
                Part("DoorLeaf", "Door", 0.28, 0.39, 0.01, -0.28, 0.4, 0.31),
            },
        };

        return new CadSceneIR
        {
            Document = GetActiveDocument(),
            Materials =
            {
                new DriveMaterial { Name = "Default", Pbr = new DrivePbr { BaseColor = new[] { 0.72, 0.74, 0.76, 1.0 }, Metallic = 0.35, Roughness = 0.45 } },
                new DriveMaterial { Name = "Steel", Pbr = new DrivePbr { BaseColor = new[] { 0.55, 0.58, 0.62, 1.0 }, Metallic = 0.8, Roughness = 0.35 } },
                new DriveMaterial { Name = "Door", Pbr = new DrivePbr { BaseColor = new[] { 0.71, 0.33, 0.04, 1.0 }, Metallic = 0, Roughness = 0.6 } },
            },
            Prototypes = { box, new CadMeshPrototype { Id = "Door", Geometry = Box("Door"), BBox = box.BBox } },
            Root = root,
            TriangleCount = 2 * box.Geometry.Triangles.Length / 3,
            Metadata = { ["lod"] = options.Lod.ToString(), ["cad"] = "Demo" },
        };
    }

    /// <summary>
    /// Column-major 4×4 matrix. The diagonal scales the ±1 cube by half-extents sx, sy, sz, and
    /// elements 12–14 hold the translation. For example, SidePanel becomes 0.04 × 0.8 × 0.6 centred
    /// at (−0.58, 0.4, 0). Model and Appearance both take the material name, which is also a
    /// prototype Id.
    /// </summary>
    private static DriveNode Part(string name, string material, double sx, double sy, double sz, double tx, double ty, double tz) => new()
    {
        Name = name,
        Model = material,
        Appearance = material,
        Transform = new[] { sx, 0, 0, 0, 0, sy, 0, 0, 0, 0, sz, 0, tx, ty, tz, 1 },
    };

    /// <summary>Куб ±1: 24 вершины (нормали по граням), 12 треугольников против часовой стрелки снаружи.</summary>
    private static DriveGeometry Box(string appearance)
    {
        var pos = new List<float>();
        var nrm = new List<float>();
        var tri = new List<int>();
        for (var axis = 0; axis < 3; axis++)
        {
            for (var sign = -1; sign <= 1; sign += 2)
            {
                // Index of this face's first vertex; each face adds four vertices of three floats.
                var start = pos.Count / 3;
                foreach (var (a, b) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    for (var k = 0; k < 3; k++)
                    {
                        var n = k == axis ? sign : 0;
                        // The face axis gets the sign, axis (axis+1)%3 gets a and axis (axis+2)%3
                        // gets b. For example, axis 0 with sign +1 yields corners (1,−1,−1),
                        // (1,1,−1), (1,1,1), (1,−1,1), with normal (1,0,0).
                        pos.Add(n + (k == (axis + 1) % 3 ? a : 0) + (k == (axis + 2) % 3 ? b : 0));
                        nrm.Add(n);
                    }
                }

                // The negative face reverses the order so its winding also faces outward; for the
                // +X face, the first triangle's cross product is (4,0,0).
                tri.AddRange(sign > 0
                    ? new[] { start, start + 1, start + 2, start, start + 2, start + 3 }
                    : new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
        }

        return new DriveGeometry { Positions = pos.ToArray(), Normals = nrm.ToArray(), Triangles = tri.ToArray(), AppearanceName = appearance };
    }
}
