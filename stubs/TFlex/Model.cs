// Stand-in for the T-FLEX CAD .NET API (TFlexAPI): T-FLEX CAD can't be had here.
// A plain document model of its own, written from the add-in's calls: variables, 3D operations
// whose bodies are boxes sized by numbers or variables and tessellate to triangles, 3D fragments,
// regenerate and save. A document is a JSON file (any extension, e.g. .grb):
// {"variables":[{"name":"width","expression":"120","external":true}],
//  "operations":[{"name":"Плита","type":"Extrusion","visible":true,"box":["width","40","10"],"origin":[0,0,0]}],
//  "fragments":[{"name":"Опора","filePath":"support.grb"}]}
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using TFlex.Model.Model3D;
using TFlex.Model.Model3D.Geometry;

namespace TFlex.Configuration
{
    public enum FacetType { Low, Medium, High }
}

namespace TFlex.Model
{
    public class ObjectId
    {
        private readonly long _value;
        public ObjectId(long value) { _value = value; }
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }

    public class ModelObject
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public ObjectId ObjectId { get; set; } = new ObjectId(0);
    }

    public class Variable
    {
        internal Document Owner;
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool External { get; set; }
        public bool IsText => Expression != null && Expression.StartsWith("\"", StringComparison.Ordinal);
        public string TextValue => IsText ? Expression.Trim('"') : RealValue.ToString(CultureInfo.InvariantCulture);
        public double RealValue => Owner.Evaluate(Expression);
    }

    public class Document
    {
        private readonly List<Variable> _variables = new List<Variable>();
        internal readonly List<Operation> Ops = new List<Operation>();
        private bool _changing;

        public string FileName { get; private set; }
        public bool Changed { get; private set; }
        public IEnumerable Operations => Ops;

        public static Document Open(string fileName)
        {
            var doc = new Document { FileName = Path.GetFullPath(fileName) };
            var root = JsonNode.Parse(File.ReadAllText(fileName));
            foreach (var v in root?["variables"]?.AsArray() ?? new JsonArray())
                doc._variables.Add(new Variable
                {
                    Owner = doc,
                    Name = (string)v["name"],
                    Expression = (string)v["expression"] ?? "0",
                    External = (bool?)v["external"] ?? false
                });
            long id = 1;
            foreach (var o in root?["operations"]?.AsArray() ?? new JsonArray())
                doc.Ops.Add(new Operation
                {
                    Name = (string)o["name"], DisplayName = (string)o["type"], ObjectId = new ObjectId(id++),
                    Visible = (bool?)o["visible"] ?? true, VisibleInScene = (bool?)o["visible"] ?? true,
                    Box = o["box"]?.AsArray().Select(x => x.ToString()).ToArray() ?? new[] { "10", "10", "10" },
                    Origin = o["origin"]?.AsArray().Select(x => (double)x).ToArray() ?? new double[3],
                    Owner = doc
                });
            foreach (var f in root?["fragments"]?.AsArray() ?? new JsonArray())
            {
                var path = (string)f["filePath"];
                doc.Ops.Add(new Fragment3D
                {
                    Name = (string)f["name"], DisplayName = "Fragment", ObjectId = new ObjectId(id++), Owner = doc,
                    FilePath = path == null || Path.IsPathRooted(path) ? path : Path.Combine(Path.GetDirectoryName(doc.FileName), path)
                });
            }
            doc.Regenerate();
            return doc;
        }

        public IEnumerable<Variable> GetVariables() => _variables;

        public Variable FindVariable(string name) =>
            _variables.FirstOrDefault(v => string.Equals(v.Name, (name ?? "").TrimStart('$'), StringComparison.OrdinalIgnoreCase));

        public void BeginChanges(string name) => _changing = true;

        public void EndChanges()
        {
            _changing = false;
            Changed = true;
        }

        /// <summary>Пересчёт: тела операций заново строятся из выражений.</summary>
        public bool Regenerate()
        {
            foreach (var op in Ops)
                if (op is not Fragment3D)
                {
                    var size = op.Box.Select(Evaluate).ToArray();
                    op.Geometry = new OperationGeometryData { Solid = new ModelSolid() };
                    op.Geometry.Solid.Bodies.Add(new ModelBody { Min = op.Origin, Size = size });
                }
            return true;
        }

        public bool Save() => SaveAs(FileName);

        public bool SaveAs(string fileName)
        {
            var root = new JsonObject
            {
                ["variables"] = new JsonArray(_variables.Select(v => (JsonNode)new JsonObject
                    { ["name"] = v.Name, ["expression"] = v.Expression, ["external"] = v.External }).ToArray()),
                ["operations"] = new JsonArray(Ops.Where(o => o is not Fragment3D).Select(o => (JsonNode)new JsonObject
                {
                    ["name"] = o.Name, ["type"] = o.DisplayName, ["visible"] = o.Visible,
                    ["box"] = new JsonArray(o.Box.Select(b => (JsonNode)b).ToArray()),
                    ["origin"] = new JsonArray(o.Origin.Select(b => (JsonNode)b).ToArray())
                }).ToArray()),
                ["fragments"] = new JsonArray(Ops.OfType<Fragment3D>().Select(f => (JsonNode)new JsonObject
                    { ["name"] = f.Name, ["filePath"] = f.FilePath }).ToArray())
            };
            File.WriteAllText(fileName, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            FileName = Path.GetFullPath(fileName);
            Changed = false;
            return true;
        }

        public void Close() => Application.Forget(this);

        internal double Evaluate(string expression)
        {
            var e = (expression ?? "").Trim();
            if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return d;
            var v = FindVariable(e);
            if (v == null || ReferenceEquals(v.Expression, expression))
                throw new InvalidOperationException("Неизвестная переменная: " + e);
            return Evaluate(v.Expression);
        }
    }

    public enum TextureExportMode { NoTextures, ExportedTexturesAny }

    public class ExportToFacet
    {
        public enum SimplificationType { NoSimplification }
        protected readonly Document Document;
        protected ExportToFacet(Document document) { Document = document; }
        public Configuration.FacetType Facet { get; set; }
        public double FaceTolerance { get; set; }
        public double EdgeTolerance { get; set; }
        public double FacePlaneAngle { get; set; }
        public double EdgeChordAngle { get; set; }
        public bool UniformMesh { get; set; }
        public SimplificationType Simplification { get; set; }
    }

    /// <summary>Экспорт в glTF 2.0: один .gltf со встроенным буфером или ZIP (model.gltf + model.bin).</summary>
    public sealed class ExportToGltf2 : ExportToFacet
    {
        public ExportToGltf2(Document document) : base(document) { }
        public TextureExportMode ExportTextures { get; set; }
        public bool ExportMaterials { get; set; }
        public bool ExportDecorations { get; set; }
        public bool ExportSections { get; set; }
        public bool ExportModelEdges { get; set; }
        public bool ExportVisibleOnly { get; set; }
        public bool Archive { get; set; }

        public bool Export(string fileName)
        {
            var pos = new List<float>();
            foreach (var op in Document.Ops)
            {
                if (ExportVisibleOnly && !op.Visible) continue;
                var solid = op.Geometry?.Solid;
                for (var i = 0; i < (solid?.Length ?? 0); i++)
                    foreach (FacetTriangle t in solid[i].Facet(FaceTolerance, false, false))
                        foreach (var p in new[] { t.P1, t.P2, t.P3 })
                            pos.AddRange(new[] { (float)p.X, (float)p.Y, (float)p.Z });
            }
            if (pos.Count == 0) return false;
            var bin = new byte[pos.Count * 4];
            Buffer.BlockCopy(pos.ToArray(), 0, bin, 0, bin.Length);
            var min = new JsonArray(); var max = new JsonArray();
            for (var c = 0; c < 3; c++)
            {
                min.Add(pos.Where((_, i) => i % 3 == c).Min());
                max.Add(pos.Where((_, i) => i % 3 == c).Max());
            }
            var uri = Archive ? "model.bin" : "data:application/octet-stream;base64," + Convert.ToBase64String(bin);
            var gltf = new JsonObject
            {
                ["asset"] = new JsonObject { ["version"] = "2.0", ["generator"] = "T-FLEX stand-in" },
                ["scene"] = 0,
                ["scenes"] = new JsonArray(new JsonObject { ["nodes"] = new JsonArray(0) }),
                ["nodes"] = new JsonArray(new JsonObject { ["mesh"] = 0, ["name"] = Path.GetFileNameWithoutExtension(Document.FileName) }),
                ["meshes"] = new JsonArray(new JsonObject
                {
                    ["primitives"] = new JsonArray(new JsonObject { ["attributes"] = new JsonObject { ["POSITION"] = 0 } })
                }),
                ["accessors"] = new JsonArray(new JsonObject
                {
                    ["bufferView"] = 0, ["componentType"] = 5126, ["count"] = pos.Count / 3, ["type"] = "VEC3",
                    ["min"] = min, ["max"] = max
                }),
                ["bufferViews"] = new JsonArray(new JsonObject { ["buffer"] = 0, ["byteLength"] = bin.Length }),
                ["buffers"] = new JsonArray(new JsonObject { ["byteLength"] = bin.Length, ["uri"] = uri })
            }.ToJsonString();
            if (!Archive)
            {
                File.WriteAllText(fileName, gltf);
                return true;
            }
            using var zip = System.IO.Compression.ZipFile.Open(fileName, System.IO.Compression.ZipArchiveMode.Create);
            using (var w = new StreamWriter(zip.CreateEntry("model.gltf").Open())) w.Write(gltf);
            using (var s = zip.CreateEntry("model.bin").Open()) s.Write(bin, 0, bin.Length);
            return true;
        }
    }
}

namespace TFlex.Model.Model3D
{
    public class Object3D : ModelObject
    {
        public bool Visible { get; set; } = true;
        public bool VisibleInScene { get; set; } = true;
    }

    public class OperationGeometryData
    {
        public ModelSolid Solid { get; set; }
    }

    public class Operation : Object3D
    {
        internal Document Owner;
        internal string[] Box = new string[0];
        internal double[] Origin = new double[3];
        public OperationGeometryData Geometry { get; internal set; }
    }

    public class Fragment3D : Operation
    {
        public string FilePath { get; set; }
    }

    public static class Document3D
    {
        public static ICollection<Operation> GetOperations(this Document document) => document.Ops;
        public static ICollection<Fragment3D> GetFragments3D(this Document document) => document.Ops.OfType<Fragment3D>().ToList();
    }
}

namespace TFlex.Model.Model3D.Geometry
{
    public class Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class Direction : Point3D
    {
        public Direction(double x, double y, double z) : base(x, y, z) { }
    }

    public class FacetTriangle
    {
        public Point3D P1 { get; set; }
        public Point3D P2 { get; set; }
        public Point3D P3 { get; set; }
        public Direction N1 { get; set; }
        public Direction N2 { get; set; }
        public Direction N3 { get; set; }
    }

    public class FacetMesh : IEnumerable
    {
        internal readonly List<FacetTriangle> Triangles = new List<FacetTriangle>();
        public int Count => Triangles.Count;
        public IEnumerator GetEnumerator() => Triangles.GetEnumerator();
    }

    /// <summary>Тело-параллелепипед: 6 граней по 2 треугольника.</summary>
    public class BaseBody
    {
        internal double[] Min = new double[3];
        internal double[] Size = new double[3];

        public FacetMesh Facet(double tolerance, bool simplify, bool normal)
        {
            var mesh = new FacetMesh();
            for (var axis = 0; axis < 3; axis++)
                for (var side = 0; side < 2; side++)
                {
                    int u = (axis + 1) % 3, v = (axis + 2) % 3;
                    var c = new double[4][];
                    for (var k = 0; k < 4; k++)
                    {
                        c[k] = new double[3];
                        c[k][axis] = Min[axis] + side * Size[axis];
                        c[k][u] = Min[u] + (k == 1 || k == 2 ? Size[u] : 0);
                        c[k][v] = Min[v] + (k >= 2 ? Size[v] : 0);
                    }
                    var n = new double[3];
                    n[axis] = side == 0 ? -1 : 1;
                    var dir = new Direction(n[0], n[1], n[2]);
                    Point3D P(int k) => new Point3D(c[k][0], c[k][1], c[k][2]);
                    var (a, b) = side == 1 ? (1, 2) : (2, 1);
                    mesh.Triangles.Add(new FacetTriangle { P1 = P(0), P2 = P(a), P3 = P(b), N1 = dir, N2 = dir, N3 = dir });
                    var (a2, b2) = side == 1 ? (2, 3) : (3, 2);
                    mesh.Triangles.Add(new FacetTriangle { P1 = P(0), P2 = P(a2), P3 = P(b2), N1 = dir, N2 = dir, N3 = dir });
                }
            return mesh;
        }
    }

    public class ModelBody : BaseBody { }

    public class ModelBodies
    {
        internal readonly List<ModelBody> Bodies = new List<ModelBody>();
        public int Length => Bodies.Count;
        public ModelBody this[int index] => Bodies[index];
    }

    public sealed class ModelSolid : ModelBodies { }
}
