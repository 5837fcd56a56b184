// Stand-in for KOMPAS-3D itself (the program can't be had here): an application object that opens
// documents of its own JSON format (parts .m3d and assemblies .a3d) with variables (external and
// internal), features (boxes sized by variables), embodiments, properties and components; it rebuilds,
// saves back and exports the model's triangles as a real binary STL. Implements the interfaces of
// KompasInterop.cs; the example host (stubs/KompasHost) and the tests drive it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Kompas6API5;
using Kompas6Constants;
using KompasAPI7;

namespace Kompas.StandIn
{
    /// <summary>The file format: one JSON object per document.</summary>
    public sealed class ModelFile
    {
        public string Type { get; set; } = "part";
        public string Name { get; set; }
        public List<VariableData> Variables { get; set; } = new List<VariableData>();
        public List<FeatureData> Features { get; set; } = new List<FeatureData>();
        public List<ComponentData> Components { get; set; } = new List<ComponentData>();
        public List<EmbodimentData> Embodiments { get; set; } = new List<EmbodimentData>();
        public int CurrentEmbodiment { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public sealed class VariableData
    {
        public string Name { get; set; }
        public double Value { get; set; }
        public string Expression { get; set; }
        public bool External { get; set; }
        public bool ReadOnly { get; set; }
        public bool Information { get; set; }
    }

    /// <summary>A box: Box = sizes (number or variable name), At = corner.</summary>
    public sealed class FeatureData
    {
        public string Name { get; set; }
        public string[] Box { get; set; }
        public double[] At { get; set; }
        public bool Excluded { get; set; }
    }

    /// <summary>A component of an assembly: its file, placement and the values of its variables in the assembly.</summary>
    public sealed class ComponentData
    {
        public string Name { get; set; }
        public string File { get; set; }
        public double[] At { get; set; }
        public bool Excluded { get; set; }
        public Dictionary<string, double> Variables { get; set; } = new Dictionary<string, double>();
    }

    public sealed class EmbodimentData
    {
        public string Marking { get; set; }
        public Dictionary<string, double> Variables { get; set; } = new Dictionary<string, double>();
    }

    public sealed class KompasApplication : KompasObject, IApplication, IDocuments, IPropertyMng
    {
        private readonly List<KompasDocument> _documents = new List<KompasDocument>();

        public KompasDocument Current { get; set; }
        public int MainWindowHandle { get; set; }
        public IReadOnlyList<KompasDocument> OpenDocuments => _documents;

        public IKompasDocument ActiveDocument => Current;
        public IDocuments Documents => this;

        /// <summary>
        /// ReadOnly is ignored here, so a document opened read-only can still be saved, unlike in
        /// KOMPAS. Any failure while reading or parsing the file gives null.
        /// </summary>
        public IKompasDocument Open(string PathName, bool Visible = false, bool ReadOnly = false)
        {
            try
            {
                var doc = new KompasDocument(this, Path.GetFullPath(PathName));
                _documents.Add(doc);
                if (Visible)
                    Current = doc;
                return doc;
            }
            catch
            {
                return null;
            }
        }

        internal void Closed(KompasDocument doc)
        {
            _documents.Remove(doc);
            if (Current == doc)
                Current = _documents.LastOrDefault();
        }

        public object ksGetApplication7() => this;
        /// <summary>
        /// The type and objType arguments are ignored: the object comes back unchanged if it is a
        /// KompasDocument and as null otherwise, whereas KOMPAS converts between its API5 and API7
        /// interfaces.
        /// </summary>
        public object TransferInterface(object obj, int type, int objType) => obj as KompasDocument;
        public object ActiveDocument3D() => Current;
        public int ksGetHWindow() => MainWindowHandle;

        public object GetProperties(object Document) =>
            (Document as KompasDocument)?.Top.Data.Properties.Keys.Select(k => (object)new ModelProperty(k)).ToArray();
    }

    public sealed class KompasDocument : IKompasDocument3D, IKompasDocument1, IKompasDocument3D1, ksDocument3D
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private readonly KompasApplication _app;

        public KompasDocument(KompasApplication app, string path)
        {
            _app = app;
            PathName = path;
            Top = new ModelPart(this, Load(path), path, null);
        }

        public ModelPart Top { get; }
        public string PathName { get; }
        public bool Changed { get; internal set; }
        public bool Active => _app.Current == this;
        public IPart7 TopPart => Top;

        public DocumentTypeEnum DocumentType =>
            Top.Detail ? DocumentTypeEnum.ksDocumentPart : DocumentTypeEnum.ksDocumentAssembly;

        internal static ModelFile Load(string path) =>
            JsonSerializer.Deserialize<ModelFile>(File.ReadAllText(path), Json) ?? throw new InvalidDataException(path);

        public bool Save()
        {
            Top.Store();
            File.WriteAllText(PathName, JsonSerializer.Serialize(Top.Data, Json));
            Changed = false;
            return true;
        }

        /// <summary>
        /// kdPromptSaveChanges shows no prompt here and closes without saving, just as
        /// kdDoNotSaveChanges does. KOMPAS asks the user instead.
        /// </summary>
        public bool Close(DocumentCloseOptions Mode)
        {
            if (Mode == DocumentCloseOptions.kdSaveChanges)
                Save();
            _app.Closed(this);
            return true;
        }

        /// <summary>
        /// Only an expression that is exactly the name of another variable is evaluated. An
        /// arithmetic expression, which KOMPAS computes on rebuild, leaves the value as it was.
        /// </summary>
        public bool RebuildDocument()
        {
            Top.Rebuild();
            return true;
        }

        public object GetInterface(KompasAPIObjectTypeEnum ObjType) =>
            ObjType == KompasAPIObjectTypeEnum.ksObjectAdditionConvertParameters ? new ConvertParameters() : null;

        /// <summary>
        /// FormatBinary, Step and Angle are ignored by both export paths. The output is always
        /// binary STL with two triangles per box face, whereas KOMPAS writes text STL when binary
        /// is off and tessellates by the sag and angle settings.
        /// </summary>
        public bool ConvertToAdditionFormat(string FileName, object AdditionConvertParameters) =>
            AdditionConvertParameters is AdditionConvertParameters p && p.Format == ksKOMPASConverterEnum.ksConverterStl && WriteStl(FileName);

        public object AdditionFormatParam() => new ConvertParameters();

        public bool SaveAsToAdditionFormat(string fileName, object par) =>
            par is ksAdditionFormatParam p && p.format == (short)ksKOMPASConverterEnum.ksConverterStl && WriteStl(fileName);

        /// <summary>Binary STL of the model's triangles (9 floats each).</summary>
        public bool WriteStl(string fileName)
        {
            var triangles = new List<float[]>();
            Top.Triangles(triangles, 0, 0, 0);
            using var w = new BinaryWriter(File.Create(fileName));
            w.Write(new byte[80]);
            w.Write((uint)triangles.Count);
            foreach (var t in triangles)
            {
                float ax = t[3] - t[0], ay = t[4] - t[1], az = t[5] - t[2];
                float bx = t[6] - t[0], by = t[7] - t[1], bz = t[8] - t[2];
                float nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
                var len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (len > 0) { nx /= len; ny /= len; nz /= len; }
                w.Write(nx); w.Write(ny); w.Write(nz);
                foreach (var f in t)
                    w.Write(f);
                w.Write((ushort)0);
            }
            return true;
        }

        internal void Touch() => Changed = true;
    }

    /// <summary>A part or assembly model: the top part of a document or a component of an assembly.</summary>
    public sealed class ModelPart : IPart7, IParts7, IFeature7, IModelObject, IEmbodimentsManager, IPropertyKeeper
    {
        // Quads of a box, corner index bits: x = 1, y = 2, z = 4; counter-clockwise seen from outside.
        private static readonly int[][] BoxFaces =
        {
            new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 },
            new[] { 2, 6, 7, 3 }, new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 },
        };

        private readonly KompasDocument _doc;
        private readonly ComponentData _entry;
        private readonly List<ModelVariable> _variables;
        private readonly List<ModelFeature> _features;
        private readonly List<ModelPart> _children = new List<ModelPart>();

        internal ModelPart(KompasDocument doc, ModelFile data, string fileName, ComponentData entry)
        {
            _doc = doc;
            Data = data;
            FileName = fileName;
            _entry = entry;
            _variables = data.Variables.Select(v => new ModelVariable(this, v)).ToList();
            _features = data.Features.Select(f => new ModelFeature(this, f)).ToList();
            if (entry != null)
            {
                foreach (var kv in entry.Variables)
                    Variable(kv.Key)?.SetValue(kv.Value);
            }
            var dir = Path.GetDirectoryName(fileName) ?? "";
            foreach (var c in data.Components)
            {
                // the full path is kept (and saved); a component whose file is not found stays in the tree
                // without a model, as KOMPAS shows it
                var file = c.File = Path.GetFullPath(Path.Combine(dir, c.File ?? ""));
                var found = File.Exists(file);
                _children.Add(new ModelPart(doc, found ? KompasDocument.Load(file) : new ModelFile { Name = c.Name }, file, c) { Missing = !found });
            }
            Rebuild();
        }

        public ModelFile Data { get; }
        public bool Missing { get; private set; }
        public string FileName { get; }
        public bool Detail => !string.Equals(Data.Type, "assembly", StringComparison.OrdinalIgnoreCase);
        public string Name => _entry?.Name ?? Data.Name ?? Path.GetFileNameWithoutExtension(FileName);
        public IParts7 Parts => this;
        public int Count => _children.Count;
        public IPart7 get_Part(object Index) => _children[Convert.ToInt32(Index, CultureInfo.InvariantCulture)];

        public bool Excluded
        {
            get => _entry?.Excluded ?? false;
            set
            {
                if (_entry == null)
                    return;
                _entry.Excluded = value;
                Touch();
            }
        }

        public object get_Variables(bool External, bool InSource) =>
            _variables.Where(v => !External || v.Data.External).Cast<object>().ToArray();

        public object get_SubFeatures(ksTreeTypeEnum TreeType, bool Through, bool Source) =>
            _features.Cast<object>().Concat(_children).ToArray();

        public int EmbodimentCount => Data.Embodiments.Count;

        public string GetEmbodimentMarking(int Index, ksVariantMarkingTypeEnum MarkingType, bool WithName) =>
            Data.Embodiments[Index].Marking + (WithName ? " " + Name : "");

        public bool SetCurrentEmbodiment(int Index)
        {
            if (Index < 0 || Index >= Data.Embodiments.Count)
                return false;
            foreach (var kv in Data.Embodiments[Index].Variables)
                Variable(kv.Key)?.SetValue(kv.Value);
            Data.CurrentEmbodiment = Index;
            Touch();
            return true;
        }

        public bool GetPropertyValue(_Property ClassProperty, ref object Value, bool Source, ref bool FromSource)
        {
            if (!Data.Properties.TryGetValue(ClassProperty.Name, out var v))
                return false;
            Value = v;
            FromSource = true;
            return true;
        }

        public bool SetPropertyValue(_Property ClassProperty, object Value, bool Source)
        {
            Data.Properties[ClassProperty.Name] = Convert.ToString(Value, CultureInfo.InvariantCulture);
            Touch();
            return true;
        }

        internal void Touch() => _doc.Touch();

        internal ModelVariable Variable(string name) =>
            _variables.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Expressions that name another variable take its value; then the components.</summary>
        internal void Rebuild()
        {
            foreach (var v in _variables)
            {
                var source = Variable(v.Data.Expression);
                if (source != null && source != v)
                    v.Data.Value = source.Value;
            }
            foreach (var c in _children)
                c.Rebuild();
        }

        /// <summary>Writes the component values back into the assembly's entries before saving.</summary>
        internal void Store()
        {
            foreach (var c in _children.Where(c => !c.Missing))
            {
                c._entry.Variables = c._variables.Where(v => v.Data.External).ToDictionary(v => v.Name, v => v.Value);
                c.Store();
            }
        }

        internal void Triangles(List<float[]> into, double x, double y, double z)
        {
            foreach (var f in _features.Where(f => !f.Excluded && f.Data.Box?.Length == 3))
            {
                var at = f.Data.At ?? new double[3];
                var size = f.Data.Box.Select(Size).ToArray();
                var corners = Enumerable.Range(0, 8).Select(i => new[]
                {
                    (float)(x + at[0] + ((i & 1) != 0 ? size[0] : 0)),
                    (float)(y + at[1] + ((i & 2) != 0 ? size[1] : 0)),
                    (float)(z + at[2] + ((i & 4) != 0 ? size[2] : 0)),
                }).ToArray();
                foreach (var q in BoxFaces)
                {
                    into.Add(corners[q[0]].Concat(corners[q[1]]).Concat(corners[q[2]]).ToArray());
                    into.Add(corners[q[0]].Concat(corners[q[2]]).Concat(corners[q[3]]).ToArray());
                }
            }
            foreach (var c in _children.Where(c => !c.Excluded))
            {
                var at = c._entry.At ?? new double[3];
                c.Triangles(into, x + at[0], y + at[1], z + at[2]);
            }
        }

        private double Size(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : Variable(s)?.Value ?? 0;
    }

    public sealed class ModelVariable : IVariable7
    {
        private readonly ModelPart _part;

        internal ModelVariable(ModelPart part, VariableData data)
        {
            _part = part;
            Data = data;
        }

        public VariableData Data { get; }
        public string Name => Data.Name;
        public bool ReadOnly => Data.ReadOnly;
        public bool Information => Data.Information;

        public double Value
        {
            get => Data.Value;
            set => SetValue(value);
        }

        /// <summary>A number sets the value at once; a variable name is resolved on rebuild.</summary>
        public string Expression
        {
            get => Data.Expression ?? Data.Value.ToString("R", CultureInfo.InvariantCulture);
            set
            {
                Data.Expression = value;
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    Data.Value = d;
                _part.Touch();
            }
        }

        internal void SetValue(double value)
        {
            Data.Value = value;
            Data.Expression = value.ToString("R", CultureInfo.InvariantCulture);
            _part.Touch();
        }
    }

    public sealed class ModelFeature : IFeature7
    {
        private readonly ModelPart _part;

        internal ModelFeature(ModelPart part, FeatureData data)
        {
            _part = part;
            Data = data;
        }

        public FeatureData Data { get; }
        public string Name => Data.Name;

        public bool Excluded
        {
            get => Data.Excluded;
            set
            {
                Data.Excluded = value;
                _part.Touch();
            }
        }

        public object get_Variables(bool External, bool InSource) => new object[0];
        public object get_SubFeatures(ksTreeTypeEnum TreeType, bool Through, bool Source) => new object[0];
    }

    public sealed class ModelProperty : _Property
    {
        public ModelProperty(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class ConvertParameters : AdditionConvertParameters, ksAdditionFormatParam
    {
        public ksKOMPASConverterEnum Format { get; set; }
        public bool FormatBinary { get; set; }
        public Kompas6Constants3D.ksStepTypeEnum StepType { get; set; }
        public double Step { get; set; }
        public double Angle { get; set; }

        /// <summary>
        /// Init leaves the current settings unchanged here, while in KOMPAS it resets the
        /// parameters to their defaults.
        /// </summary>
        public bool Init() => true;
        public short format { get => (short)Format; set => Format = (ksKOMPASConverterEnum)value; }
        public bool formatBinary { get => FormatBinary; set => FormatBinary = value; }
        public short stepType { get => (short)StepType; set => StepType = (Kompas6Constants3D.ksStepTypeEnum)value; }
        public double step { get => Step; set => Step = value; }
        public double angle { get => Angle; set => Angle = value; }
    }
}
