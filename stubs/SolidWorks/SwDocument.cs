// Stand-in for SolidWorks documents: a small document model of its own (features with dimensions and
// suppression, bodies whose faces tessellate to triangles, components with transforms and visibility,
// custom properties, equations, configurations, mates, drawing sheets with views), kept in a JSON file
// under the SolidWorks extension (.sldprt / .sldasm / .slddrw), opened by SwApp.OpenDoc6 and written
// back by Save3 / Extension.SaveAs. Lengths: dimensions in mm, geometry and transforms in metres.
// A component transform is 12 numbers, row by row [r00 r01 r02 tx; r10 r11 r12 ty; r20 r21 r22 tz];
// GetTotalTransform / Transform2 hand it out as SolidWorks' MathTransform.ArrayData does: 16 numbers,
// the rotation's X, Y, Z axes (r00 r10 r20, r01 r11 r21, r02 r12 r22), translation, scale 1, three unused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn
{
    public abstract class SwDoc : ModelDoc2, ModelDocExtension, ConfigurationManager, FeatureManager, EquationMgr
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true
        };

        public string Type { get; set; } = "part";
        public string ActiveConfiguration { get; set; } = "Default";
        public List<string> Configurations { get; set; } = new List<string> { "Default" };
        /// <summary>Custom properties per configuration; "" holds the document's own.</summary>
        public Dictionary<string, Dictionary<string, string>> Properties { get; set; } = new Dictionary<string, Dictionary<string, string>>();
        public List<string> Equations { get; set; } = new List<string>();
        public List<SwFeature> Features { get; set; } = new List<SwFeature>();
        public int Rebuilds { get; set; }

        internal string PathName = "";
        internal SwApp App;
        internal readonly List<string> Selection = new List<string>();
        private readonly Dictionary<string, SwDoc> _references = new Dictionary<string, SwDoc>(StringComparer.OrdinalIgnoreCase);

        public string Title => Path.GetFileName(PathName);

        public static SwDoc Load(string path, SwApp app)
        {
            var text = File.ReadAllText(path);
            var type = (string)JsonNode.Parse(text)?["type"] ?? "part";
            var cls = type == "assembly" ? typeof(SwAssemblyDoc) : type == "drawing" ? typeof(SwDrawingDoc) : typeof(SwPartDoc);
            var doc = (SwDoc)JsonSerializer.Deserialize(text, cls, Json);
            doc.PathName = Path.GetFullPath(path);
            doc.App = app;
            doc.Bind();
            return doc;
        }

        internal virtual void Bind()
        {
            foreach (var f in Features)
            {
                f.Owner = this;
                foreach (var d in f.Dimensions) d.Feature = f;
            }
        }

        public void WriteTo(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, GetType(), Json));

        /// <summary>A document this one refers to (component or drawing-view model), read from disk once.</summary>
        internal SwDoc Reference(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var full = Path.IsPathRooted(path) ? path : Path.Combine(Path.GetDirectoryName(PathName) ?? "", path);
            if (!_references.TryGetValue(full, out var doc))
                _references[full] = doc = File.Exists(full) ? Load(full, App) : null;
            return doc;
        }

        internal virtual void Tessellate(List<float> triangles, List<float> normals) { }

        /// <summary>Triangles (9 numbers each) or their vertex normals, as the tessellation calls return them.</summary>
        internal static float[] Tess(Action<List<float>, List<float>> tessellate, bool normals)
        {
            var t = new List<float>();
            var n = new List<float>();
            tessellate(t, n);
            return (normals ? n : t).ToArray();
        }

        internal Dictionary<string, string> PropsFor(string configuration)
        {
            var key = configuration ?? "";
            if (!Properties.TryGetValue(key, out var props)) Properties[key] = props = new Dictionary<string, string>();
            return props;
        }

        internal IEnumerable<SwDimension> AllDimensions => Features.SelectMany(f => f.Dimensions);

        // ---- ModelDoc2 ----
        public string GetPathName() => PathName;
        public string GetTitle() => Title;
        int IModelDoc2.GetType() => Type == "assembly" ? (int)swDocumentTypes_e.swDocASSEMBLY
            : Type == "drawing" ? (int)swDocumentTypes_e.swDocDRAWING : (int)swDocumentTypes_e.swDocPART;
        ModelDocExtension IModelDoc2.Extension => this;
        ConfigurationManager IModelDoc2.ConfigurationManager => this;
        FeatureManager IModelDoc2.FeatureManager => this;

        /// <summary>Accepts "D1@Boss-Extrude1" and the longer "D1@Boss-Extrude1@Part.SLDPRT".</summary>
        public object Parameter(string Name) => AllDimensions.FirstOrDefault(d =>
            string.Equals(d.FullName, Name, StringComparison.OrdinalIgnoreCase)
            || (Name ?? "").StartsWith(d.FullName + "@", StringComparison.OrdinalIgnoreCase));
        public Dimension IParameter(string Name) => (Dimension)Parameter(Name);
        public EquationMgr GetEquationMgr() => this;
        public object GetConfigurationNames() => Configurations.ToArray();

        public bool ShowConfiguration2(string ConfigurationName)
        {
            var name = Configurations.FirstOrDefault(c => string.Equals(c, ConfigurationName, StringComparison.OrdinalIgnoreCase));
            if (name == null) return false;
            ActiveConfiguration = name;
            return true;
        }

        public object AddConfiguration3(string Name, string Comment, string AlternateName, int Options)
        {
            if (string.IsNullOrWhiteSpace(Name) || Configurations.Contains(Name, StringComparer.OrdinalIgnoreCase)) return null;
            Configurations.Add(Name);
            ActiveConfiguration = Name;
            return new SwConfiguration { Name = Name };
        }

        /// <summary>
        /// Only counts rebuilds, unlike SolidWorks, which recomputes the model; changed dimensions
        /// take effect when the bodies are next tessellated, since SwBody reads them then.
        /// </summary>
        public bool ForceRebuild3(bool TopOnly)
        {
            Rebuilds++;
            return true;
        }

        /// <summary>
        /// Options are ignored and Warnings is left as passed in.
        /// </summary>
        public bool Save3(int Options, ref int Errors, ref int Warnings)
        {
            try { WriteTo(PathName); Errors = 0; return true; }
            catch { Errors = 1; return false; }
        }

        public object FirstFeature() => Features.FirstOrDefault();
        public void ClearSelection2(bool All) => Selection.Clear();

        /// <summary>
        /// The library file is merged whole, with no references or placement, unlike SolidWorks:
        /// every feature, renamed on a clash (an existing Cut makes the new one Cut2, then Cut3),
        /// and for parts every body.
        /// </summary>
        public void InsertLibraryFeature(string LibFeatPartNameIn)
        {
            if (!File.Exists(LibFeatPartNameIn)) throw new FileNotFoundException("library feature not found", LibFeatPartNameIn);
            var lib = Load(LibFeatPartNameIn, App);
            foreach (var f in lib.Features)
            {
                var baseName = f.Name;
                for (var i = 2; FeatureByName(f.Name) != null; i++) f.Name = baseName + i;
                Features.Add(f);
            }
            AfterLibraryInsert(lib);
            Bind();
        }

        internal virtual void AfterLibraryInsert(SwDoc lib) { }

        public object FeatureByName(string Name) => Features.FirstOrDefault(f => string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase));

        // ---- ModelDocExtension ----
        public bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings)
        {
            try
            {
                var ext = (Path.GetExtension(Name) ?? "").ToLowerInvariant();
                if (ext.StartsWith(".sld"))
                {
                    WriteTo(Name);
                    if ((Options & (int)swSaveAsOptions_e.swSaveAsOptions_Copy) == 0) PathName = Path.GetFullPath(Name);
                }
                else if (!ExportFacets(Name, ext)) { Errors = 256; return false; } // swFileSaveAsNotSupported
                Errors = 0;
                return true;
            }
            catch { Errors = 1; return false; }
        }

        /// <summary>Foreign formats (.stl, .step, .igs, .x_t …) are written as ASCII STL facets of the model.</summary>
        private bool ExportFacets(string name, string ext)
        {
            var tris = new List<float>();
            var norms = new List<float>();
            Tessellate(tris, norms);
            if (tris.Count == 0) return false;
            var sb = new StringBuilder("solid " + Path.GetFileNameWithoutExtension(PathName) + " (stand-in export as " + ext + ")\n");
            string F(float v) => v.ToString("0.######", CultureInfo.InvariantCulture);
            for (var i = 0; i + 8 < tris.Count; i += 9)
            {
                sb.Append($"facet normal {F(norms[i])} {F(norms[i + 1])} {F(norms[i + 2])}\nouter loop\n");
                for (var v = 0; v < 9; v += 3) sb.Append($"vertex {F(tris[i + v])} {F(tris[i + v + 1])} {F(tris[i + v + 2])}\n");
                sb.Append("endloop\nendfacet\n");
            }
            File.WriteAllText(name, sb.Append("endsolid\n").ToString());
            return true;
        }

        SwIndexed<string, CustomPropertyManager> IModelDocExtension.CustomPropertyManager
            => new SwIndexed<string, CustomPropertyManager>(get_CustomPropertyManager);
        public CustomPropertyManager get_CustomPropertyManager(string Configuration) => new SwPropertyManager(PropsFor(Configuration));

        /// <summary>
        /// Only Name and Type are used; the coordinates, Mark, Callout and SelectOption are
        /// ignored, so an entity can be picked only by name.
        /// </summary>
        public bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, Callout Callout, int SelectOption)
        {
            if (!Append) Selection.Clear();
            if (!CanSelect(Name ?? "", (Type ?? "").ToUpperInvariant())) return false;
            Selection.Add(Name);
            return true;
        }

        internal virtual bool CanSelect(string name, string type) => type != "COMPONENT" && FeatureByName(name) != null;

        // ---- ConfigurationManager ----
        Configuration IConfigurationManager.ActiveConfiguration => new SwConfiguration { Name = ActiveConfiguration };
        Configuration IConfigurationManager.AddConfiguration2(string Name, string Comment, string AlternateName, int Options, string ParentConfigName, string Description, bool Rebuild)
            => AddConfiguration3(Name, Comment, AlternateName, Options) as Configuration;

        // ---- EquationMgr: lines such as "Length" = 120 ----
        int IEquationMgr.GetCount() => Equations.Count;
        /// <summary>
        /// Equations are kept as text only; nothing here evaluates them against dimensions, as
        /// SolidWorks does on rebuild.
        /// </summary>
        SwIndexed<int, string> IEquationMgr.Equation => new SwIndexed<int, string>(i => Equations[i], (i, v) => Equations[i] = v);
    }

    public sealed class SwPartDoc : SwDoc, PartDoc
    {
        public List<SwBody> Bodies { get; set; } = new List<SwBody>();

        internal override void Bind()
        {
            base.Bind();
            foreach (var b in Bodies) b.Owner = this;
        }

        internal IEnumerable<SwBody> LiveBodies(bool visibleOnly)
            => Bodies.Where(b => (!visibleOnly || b.Visible) && !(FeatureByName(b.Feature ?? "") is SwFeature f && f.Suppressed));

        internal override void Tessellate(List<float> triangles, List<float> normals)
        {
            foreach (var b in LiveBodies(true)) b.Tessellate(triangles, normals);
        }

        internal override void AfterLibraryInsert(SwDoc lib)
        {
            if (!(lib is SwPartDoc part)) return;
            Bodies.AddRange(part.Bodies);
        }

        public object GetTessTriangles(bool NoConversion) => SwDoc.Tess(Tessellate, false);
        public object GetTessNorms() => SwDoc.Tess(Tessellate, true);

        /// <summary>
        /// BodyType is ignored; every body counts as solid.
        /// </summary>
        public object GetBodies2(int BodyType, bool BVisibleOnly) => LiveBodies(BVisibleOnly).Cast<object>().ToArray();
    }

    public sealed class SwAssemblyDoc : SwDoc, AssemblyDoc
    {
        public List<SwComponent> Components { get; set; } = new List<SwComponent>();
        public List<SwMate> Mates { get; set; } = new List<SwMate>();

        internal override void Bind()
        {
            base.Bind();
            foreach (var c in Components)
            {
                c.Owner = this;
                c.Path = c.FullPath; // references are kept absolute, so a copy saved elsewhere still finds them
            }
        }

        private static IEnumerable<SwComponent> All(IEnumerable<SwComponent> level)
            => level.SelectMany(c => new[] { c }.Concat(All(c.Children)));

        private SwComponent FindComponent(string name)
        {
            var n = (name ?? "").Split('@')[0];
            return All(Components).FirstOrDefault(c => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase));
        }

        internal override void Tessellate(List<float> triangles, List<float> normals)
        {
            foreach (var c in Components.Where(c => !c.Suppressed && c.Visible))
            {
                var t = new List<float>();
                var n = new List<float>();
                c.Tessellate(t, n);
                for (var i = 0; i + 2 < t.Count; i += 3)
                {
                    triangles.AddRange(c.Apply(t[i], t[i + 1], t[i + 2], true));
                    normals.AddRange(c.Apply(n[i], n[i + 1], n[i + 2], false));
                }
            }
        }

        /// <summary>As in SolidWorks: false gives the components of every level, true only the top level.</summary>
        public object GetComponents(bool ToplevelOnly) => (ToplevelOnly ? Components : All(Components)).Cast<object>().ToArray();

        /// <summary>
        /// Configuration arguments are ignored, and X, Y, Z become the translation of an identity
        /// transform; a missing file gives null. Names take the next free number: with Bolt-1
        /// present, Bolt.sldprt becomes Bolt-2.
        /// </summary>
        public Component2 AddComponent5(string CompName, int ConfigOption, string NewConfigName, bool UseConfigForPartReferences, string ExistingConfigName, double X, double Y, double Z)
        {
            if (!File.Exists(CompName)) return null;
            var stem = Path.GetFileNameWithoutExtension(CompName);
            var n = 1;
            while (FindComponent(stem + "-" + n) != null) n++;
            var comp = new SwComponent { Name = stem + "-" + n, Path = Path.GetFullPath(CompName), Transform = new double[] { 1, 0, 0, X, 0, 1, 0, Y, 0, 0, 1, Z }, Owner = this };
            Components.Add(comp);
            return comp;
        }

        /// <summary>
        /// Only the type, selected names, distance and angle are recorded, and the selection is
        /// cleared; unlike SolidWorks, no mate is solved and no component moves.
        /// </summary>
        public Mate2 AddMate3(int MateTypeFromEnum, int AlignFromEnum, bool Flip, double Distance, double DistanceAbsUpperLimit, double DistanceAbsLowerLimit, double GearRatioNumerator, double GearRatioDenominator, double Angle, double AngleAbsUpperLimit, double AngleAbsLowerLimit, bool ForPositioningOnly, out int ErrorStatus)
        {
            if (Selection.Count < 2) { ErrorStatus = 2; return null; } // swAddMateError_IncorrectSelections
            var mate = new SwMate { Type = ((swMateType_e)MateTypeFromEnum).ToString(), Entities = Selection.ToList(), Distance = Distance, Angle = Angle };
            Mates.Add(mate);
            Selection.Clear();
            ErrorStatus = 1; // swAddMateError_NoError
            return mate;
        }

        /// <summary>
        /// Only the file path changes; ConfigName, UseConfigChoice and ReAttachMates are ignored,
        /// and mates keep their entity names.
        /// </summary>
        public bool ReplaceComponents2(string FileName, string ConfigName, bool ReplaceAllInstance, int UseConfigChoice, bool ReAttachMates)
        {
            var chosen = Selection.Select(FindComponent).Where(c => c != null).ToList();
            if (chosen.Count == 0 || !File.Exists(FileName)) return false;
            var oldPaths = chosen.Select(c => c.FullPath).ToList();
            foreach (var c in ReplaceAllInstance ? All(Components).Where(c => oldPaths.Contains(c.FullPath, StringComparer.OrdinalIgnoreCase)).ToList() : chosen)
                c.Path = Path.GetFullPath(FileName);
            return true;
        }

        internal override bool CanSelect(string name, string type)
            => type == "COMPONENT" ? FindComponent(name) != null
                : base.CanSelect(name, type) || (name.Contains("@") && FindComponent(name.Substring(name.IndexOf('@') + 1)) != null);
    }

    public sealed class SwDrawingDoc : SwDoc, DrawingDoc
    {
        public List<SwSheet> Sheets { get; set; } = new List<SwSheet>();
        public int CurrentSheet { get; set; }
        private SwView _activeView;

        internal override void Bind()
        {
            base.Bind();
            foreach (var v in Sheets.SelectMany(s => s.Views).Where(v => !string.IsNullOrEmpty(v.Model)))
                v.Model = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PathName) ?? "", v.Model);
        }

        public object GetSheetNames() => Sheets.Select(s => s.Name).ToArray();
        /// <summary>As in SolidWorks: one array per sheet, the sheet's own view first, then its drawing views.</summary>
        public object GetViews() => Sheets.Select(s => (object)new object[] { new SwView { Name = s.Name } }.Concat((object[])s.GetViews()).ToArray()).ToArray();
        public Sheet IGetCurrentSheet() => Sheets.ElementAtOrDefault(CurrentSheet);

        public bool ActivateView(string ViewName)
        {
            _activeView = Sheets.SelectMany(s => s.Views).FirstOrDefault(v => string.Equals(v.Name, ViewName, StringComparison.OrdinalIgnoreCase));
            return _activeView != null;
        }

        /// <summary>Adds the dimensions of the active view's model to the view.</summary>
        public int AutoDimension(int EntitiesToDimension, int HorizontalScheme, int HorizontalPlacement, int VerticalScheme, int VerticalPlacement)
        {
            // Nothing is drawn; only a count grows, where SolidWorks places real dimensions: a
            // model with three dimensions adds 3, and a view with no readable model still adds 1.
            if (_activeView == null) return 1;
            _activeView.AutoDimensions += Math.Max(1, Reference(_activeView.Model)?.AllDimensions.Count() ?? 0);
            return 0;
        }

        public AutoBalloonOptions CreateAutoBalloonOptions() => new SwAutoBalloonOptions();

        /// <summary>One balloon per top-level component of the view's model (one for a part).</summary>
        public object AutoBalloon5(AutoBalloonOptions BalloonOptions)
        {
            // Returns names such as Balloon1 in place of the balloon note objects that SolidWorks
            // returns.
            if (_activeView == null) return null;
            var count = Reference(_activeView.Model) is SwAssemblyDoc asm ? asm.Components.Count(c => !c.Suppressed) : 1;
            _activeView.Balloons = count;
            return Enumerable.Range(1, count).Select(i => (object)("Balloon" + i)).ToArray();
        }

        private sealed class SwAutoBalloonOptions : AutoBalloonOptions { }
    }

    public sealed class SwFeature : Feature
    {
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public bool Suppressed { get; set; }
        public List<SwDimension> Dimensions { get; set; } = new List<SwDimension>();
        internal SwDoc Owner;

        public string GetTypeName() => Type;
        public string GetTypeName2() => Type;

        public object GetNextFeature()
        {
            var i = Owner.Features.IndexOf(this);
            return i >= 0 && i + 1 < Owner.Features.Count ? Owner.Features[i + 1] : null;
        }

        public object GetFirstDisplayDimension() => Dimensions.FirstOrDefault();

        public object GetNextDisplayDimension(object DispDim)
        {
            var i = Dimensions.IndexOf(DispDim as SwDimension);
            return i >= 0 && i + 1 < Dimensions.Count ? Dimensions[i + 1] : null;
        }

        /// <summary>
        /// The configuration arguments are ignored, so the suppression applies to the feature in
        /// every configuration.
        /// </summary>
        public bool SetSuppression2(int SuppressState, int Config_opt, object Config_names)
        {
            Suppressed = SuppressState == (int)swFeatureSuppressionAction_e.swSuppressFeature;
            return true;
        }
    }

    /// <summary>A dimension of a feature; it is its own display dimension.</summary>
    public sealed class SwDimension : Dimension, DisplayDimension
    {
        public string Name { get; set; } = "";
        /// <summary>Value in millimetres.</summary>
        public double Value { get; set; }
        internal SwFeature Feature;

        string IDimension.FullName => Name + "@" + Feature?.Name;
        double IDimension.SystemValue { get => Value / 1000.0; set => Value = value * 1000.0; }
        /// <summary>
        /// Always millimetres, whatever the document's units, unlike SolidWorks, which uses the
        /// document's units; SystemValue gives metres, so 25 reads as 0.025.
        /// </summary>
        public double GetUserValueIn(object Doc) => Value;

        /// <summary>
        /// WhichConfigurations is ignored and 0 is always returned.
        /// </summary>
        public int SetUserValueIn2(object Doc, double NewValue, int WhichConfigurations)
        {
            Value = NewValue;
            return 0;
        }

        public Dimension GetDimension2(int Index) => this;
        public Dimension GetDimension() => this;
        internal string FullName => ((IDimension)this).FullName;
    }

    /// <summary>A box-shaped body of a feature; its size is three numbers (mm) or dimension names.</summary>
    public sealed class SwBody : Body2
    {
        public string Name { get; set; } = "";
        public string Feature { get; set; }
        public bool Visible { get; set; } = true;
        public string[] Size { get; set; } = { "10", "10", "10" };
        public double[] Origin { get; set; } = { 0, 0, 0 };
        internal SwDoc Owner;

        private double Mm(string v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : ((Owner?.Parameter(v) as SwDimension)?.Value ?? 0);

        /// <summary>The six faces as quads (four corners each, metres), outward winding.</summary>
        internal List<float[]> Faces()
        {
            var o = Origin.Select(x => x / 1000.0).ToArray();
            var s = Size.Select(v => Mm(v) / 1000.0).ToArray();
            float[] P(int x, int y, int z) => new[] { (float)(o[0] + x * s[0]), (float)(o[1] + y * s[1]), (float)(o[2] + z * s[2]) };
            float[] Q(params float[][] c) => c.SelectMany(p => p).ToArray();
            return new List<float[]>
            {
                Q(P(0, 0, 0), P(0, 0, 1), P(0, 1, 1), P(0, 1, 0)), Q(P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1)),
                Q(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1)), Q(P(0, 1, 0), P(0, 1, 1), P(1, 1, 1), P(1, 1, 0)),
                Q(P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0)), Q(P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1)),
            };
        }

        internal void Tessellate(List<float> triangles, List<float> normals)
        {
            for (var i = 0; i < 6; i++) new SwFace(this, i).Tessellate(triangles, normals);
        }

        public object GetFirstFace() => new SwFace(this, 0);
    }

    public sealed class SwFace : Face2
    {
        private readonly SwBody _body;
        private readonly int _index;
        internal SwFace(SwBody body, int index) { _body = body; _index = index; }

        /// <summary>A quad is two triangles; the normal comes from the cross product of its edges.</summary>
        internal void Tessellate(List<float> triangles, List<float> normals)
        {
            var q = _body.Faces()[_index];
            float[] V(int i) => new[] { q[i * 3], q[i * 3 + 1], q[i * 3 + 2] };
            var a = V(0); var b = V(1); var c = V(2);
            var n = new[] { (b[1] - a[1]) * (c[2] - a[2]) - (b[2] - a[2]) * (c[1] - a[1]), (b[2] - a[2]) * (c[0] - a[0]) - (b[0] - a[0]) * (c[2] - a[2]), (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]) };
            var len = (float)Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            if (len > 0) n = n.Select(x => x / len).ToArray();
            foreach (var i in new[] { 0, 1, 2, 0, 2, 3 })
            {
                triangles.AddRange(V(i));
                normals.AddRange(n);
            }
        }

        public object GetTessTriangles(bool NoConversion) => SwDoc.Tess(Tessellate, false);
        public object GetTessNorms() => SwDoc.Tess(Tessellate, true);

        public object GetNextFace() => _index < 5 ? new SwFace(_body, _index + 1) : null;
    }

    public sealed class SwComponent : Component2
    {
        public string Name { get; set; } = "";
        /// <summary>The component's file, absolute or relative to the assembly.</summary>
        public string Path { get; set; } = "";
        public double[] Transform { get; set; } = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };
        public bool Visible { get; set; } = true;
        public bool Suppressed { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        internal SwAssemblyDoc Owner;

        /// <summary>The components of a sub-assembly, read from its own file.</summary>
        internal IEnumerable<SwComponent> Children => (Owner.Reference(FullPath) as SwAssemblyDoc)?.Components ?? new List<SwComponent>();

        internal string FullPath => System.IO.Path.IsPathRooted(Path) ? Path : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Owner.PathName) ?? "", Path);

        internal void Tessellate(List<float> triangles, List<float> normals) => Owner.Reference(FullPath)?.Tessellate(triangles, normals);

        internal float[] Apply(float x, float y, float z, bool point)
        {
            var m = Transform;
            var w = point ? 1 : 0;
            return new[] { (float)(m[0] * x + m[1] * y + m[2] * z + w * m[3]), (float)(m[4] * x + m[5] * y + m[6] * z + w * m[7]), (float)(m[8] * x + m[9] * y + m[10] * z + w * m[11]) };
        }

        string IComponent2.Name2 { get => Name; set => Name = value; }
        int IComponent2.Visible { get => Visible ? 1 : 0; set => Visible = value != 0; }

        public object GetTessTriangles(bool NoConversion) => SwDoc.Tess(Tessellate, false);
        public object GetTessNorms() => SwDoc.Tess(Tessellate, true);

        public int GetSuppression() => Suppressed ? (int)swComponentSuppressionState_e.swComponentSuppressed : (int)swComponentSuppressionState_e.swComponentFullyResolved;

        /// <summary>As in SolidWorks: swSuppressionChangeOk, or swSuppressionChangeFailed when a component whose file is missing is to be resolved.</summary>
        public int SetSuppression2(int State)
        {
            if (State != (int)swComponentSuppressionState_e.swComponentSuppressed && Owner.Reference(FullPath) == null)
                return (int)swSuppressionError_e.swSuppressionChangeFailed;
            Suppressed = State == (int)swComponentSuppressionState_e.swComponentSuppressed;
            return (int)swSuppressionError_e.swSuppressionChangeOk;
        }

        /// <summary>
        /// BRelativeToRoot is ignored and no parent transform is combined in, so a component inside
        /// a sub-assembly reports only its placement in that sub-assembly.
        /// </summary>
        public MathTransform GetTotalTransform(bool BRelativeToRoot)
        {
            var m = Transform;
            return new SwTransform { ArrayData = new[] { m[0], m[4], m[8], m[1], m[5], m[9], m[2], m[6], m[10], m[3], m[7], m[11], 1.0, 0, 0, 0 } };
        }

        MathTransform IComponent2.Transform2
        {
            get => GetTotalTransform(true);
            set { var a = (double[])value.ArrayData; Transform = new[] { a[0], a[3], a[6], a[9], a[1], a[4], a[7], a[10], a[2], a[5], a[8], a[11] }; }
        }
        public object GetModelDoc2() => Owner.Reference(FullPath);
        public object GetModelDoc() => GetModelDoc2();
        public string GetPathName() => FullPath;
        public object GetChildren() => Children.Cast<object>().ToArray();
        /// <summary>
        /// The configuration key is ignored: a component has one set of properties for all
        /// configurations.
        /// </summary>
        SwIndexed<string, CustomPropertyManager> IComponent2.CustomPropertyManager => new SwIndexed<string, CustomPropertyManager>(_ => new SwPropertyManager(Properties));
    }

    public sealed class SwTransform : MathTransform { public object ArrayData { get; set; } }

    public sealed class SwPropertyManager : CustomPropertyManager
    {
        private readonly Dictionary<string, string> _props;
        public SwPropertyManager(Dictionary<string, string> props) { _props = props; }

        /// <summary>0 when set; 1 (not present) when there is no such property.</summary>
        public int Set(string FieldName, string FieldValue)
        {
            if (!_props.ContainsKey(FieldName)) return 1;
            _props[FieldName] = FieldValue;
            return 0;
        }

        /// <summary>
        /// FieldType is ignored; every value is stored and reported as text.
        /// </summary>
        public int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting)
        {
            if (_props.ContainsKey(FieldName) && OverwriteExisting == 0) return 1;
            _props[FieldName] = FieldValue;
            return 0;
        }

        public int GetAll(ref object PropNames, ref object PropTypes, ref object PropValues)
        {
            object resolved = null;
            return GetAll2(ref PropNames, ref PropTypes, ref PropValues, ref resolved);
        }

        /// <summary>
        /// Resolved holds the same text as the values; expressions are not evaluated here as
        /// SolidWorks evaluates them.
        /// </summary>
        public int GetAll2(ref object PropNames, ref object PropTypes, ref object PropValues, ref object Resolved)
        {
            PropNames = _props.Keys.ToArray();
            PropTypes = _props.Keys.Select(_ => (int)swCustomInfoType_e.swCustomInfoText).ToArray();
            PropValues = _props.Values.ToArray();
            Resolved = _props.Values.ToArray();
            return _props.Count;
        }
    }

    public sealed class SwConfiguration : Configuration { public string Name { get; set; } }

    public sealed class SwMate : Mate2
    {
        public string Type { get; set; }
        public List<string> Entities { get; set; }
        public double Distance { get; set; }
        public double Angle { get; set; }
    }

    public sealed class SwSheet : Sheet
    {
        public string Name { get; set; } = "";
        public List<SwView> Views { get; set; } = new List<SwView>();
        public object GetViews() => Views.Cast<object>().ToArray();
    }

    public sealed class SwView : View
    {
        public string Name { get; set; } = "";
        /// <summary>The model shown, relative to the drawing.</summary>
        public string Model { get; set; }
        public double ScaleDecimal { get; set; } = 1;
        public int UseSheetScale { get; set; } = 1;
        public int AutoDimensions { get; set; }
        public int Balloons { get; set; }
        public string GetName2() => Name;
    }
}
