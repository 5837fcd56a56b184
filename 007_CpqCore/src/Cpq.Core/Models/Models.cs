/*
 * Plain data types shared by the adapters and the export pipeline: document info, progress
 * reports, export options, and the scene IR. An adapter builds the IR, and the pipeline turns it
 * into model.glb, JSX and the Drive JSON files of a .cpq package. The IR keeps mesh geometry in
 * prototypes and places it through a node tree with 4×4 transforms. The manifest, Scene.json and
 * Model.json types describe what ends up in the package.
 */
namespace Cpq.Core.Models;

public sealed class CadDocumentInfo { public string Name { get; set; } = ""; public string? FilePath { get; set; } public bool Is3D { get; set; } }
public sealed class ExportProgress { public int Percent { get; set; } public string Stage { get; set; } = ""; public string? Detail { get; set; } }
/// <summary>Tessellation level, coarse → fine. T-FLEX, KOMPAS and the SOLIDWORKS dialog name the four levels differently.</summary>
public enum LodPreset
{
    /// <summary>
    /// Each row shares one value, so aliases are interchangeable and ordering follows Coarse &lt;
    /// Medium &lt; Fine &lt; Ultra.
    /// </summary>
    Coarse, Draft = Coarse, Preview360 = Coarse,
    Medium, Preview = Medium, Standard = Medium,
    Fine, Viewing = Fine, Quality = Fine,
    Ultra, Accurate = Ultra, Production = Ultra,
}
public enum CoordinateSystemPreset { ZUp, YUp, Unchanged }
public sealed class ExportOptions
{
    public string OutputPath { get; set; } = "";
    public string? Title { get; set; }
    public string? PartNumber { get; set; }
    public LodPreset Lod { get; set; } = LodPreset.Medium;
    /// <summary>
    /// Defaults to ZUp, the first member; only YUp makes the export pipeline rotate the scene or
    /// the native GLB.
    /// </summary>
    public CoordinateSystemPreset CoordinateSystem { get; set; }
    public bool ExportTextures { get; set; }
    public bool IncludeHidden { get; set; }
    public bool WriteDriveJson { get; set; } = true;
    /// <summary>
    /// With WriteGlb off, no GLB file exists for gltfjsx, so the JSX comes from the built-in
    /// writer.
    /// </summary>
    public bool WriteGlb { get; set; } = true;
    public bool WriteJsx { get; set; } = true;
    public bool EmbedPreview { get; set; } = true;
    /// <summary>
    /// Passed on to the gltfjsx runner; a model-transformed.glb it leaves behind is packed as an
    /// extra file.
    /// </summary>
    public bool GltfJsxInstance { get; set; }
    public bool OpenInViewer { get; set; }
}
/// <summary>
/// Defaults: opaque white RGBA, non-metallic, roughness 0.5.
/// </summary>
public sealed class DrivePbr { public double[] BaseColor { get; set; } = { 1, 1, 1, 1 }; public double Metallic { get; set; } public double Roughness { get; set; } = 0.5; }
public sealed class DriveMaterial { public string Name { get; set; } = ""; public DrivePbr Pbr { get; set; } = new(); }
public sealed class DriveGeometry
{
    /// <summary>
    /// Flat x, y, z float triples; Normals, when present, follow the same layout.
    /// </summary>
    public float[] Positions { get; set; } = Array.Empty<float>();
    public float[]? Normals { get; set; }
    /// <summary>
    /// Three vertex indices per triangle, so Length / 3 is the triangle count the pipeline falls
    /// back to.
    /// </summary>
    public int[] Triangles { get; set; } = Array.Empty<int>();
    public string? AppearanceName { get; set; }
}
public sealed class CadMeshPrototype { public string Id { get; set; } = ""; public DriveGeometry Geometry { get; set; } = new(); public double[]? BBox { get; set; } }
public sealed class DriveNode
{
    public string Name { get; set; } = "";
    public string? Model { get; set; }
    public string? Appearance { get; set; }
    /// <summary>
    /// 16 values in column-major order; when turning Y up, the pipeline treats any other length as
    /// identity.
    /// </summary>
    public double[]? Transform { get; set; }
    public Dictionary<string, string>? UserData { get; set; }
    public List<DriveNode>? Children { get; set; }
}
public sealed class CadSceneIR
{
    public CadDocumentInfo Document { get; set; } = new();
    public List<DriveMaterial> Materials { get; set; } = new();
    public List<CadMeshPrototype> Prototypes { get; set; } = new();
    public DriveNode Root { get; set; } = new();
    /// <summary>
    /// When zero or less, the pipeline sums the prototype triangles instead.
    /// </summary>
    public int TriangleCount { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
}
/// <summary>manifest.json of a .cpq package; null paths mean Scene.json, Model.json, model.glb and no JSX.</summary>
public sealed class CpqManifest
{
    public string SchemaVersion { get; set; } = "1";
    public string? Title { get; set; }
    public int TriangleCount { get; set; }
    public string? PreviewEntry { get; set; }
    public string? ScenePath { get; set; }
    public string? ModelPath { get; set; }
    public string? GlbPath { get; set; }
    public string? JsxPath { get; set; }
}
/// <summary>Scene.json: the node tree and materials without mesh bytes (those are in model.glb).</summary>
public sealed class DriveScene
{
    public DriveNode? Root { get; set; }
    public List<DriveMaterial> Materials { get; set; } = new();
    public Dictionary<string, string> Metadata { get; set; } = new();
}
/// <summary>Model.json: what the package describes.</summary>
public sealed class DriveModelFile
{
    public string? Title { get; set; }
    public string? PartNumber { get; set; }
    public CadDocumentInfo? Document { get; set; }
    public Dictionary<string, string> Properties { get; set; } = new();
}
