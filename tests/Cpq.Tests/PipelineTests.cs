/*
 * Runs ExportPipeline end to end: with DemoCadAdapter to check the package contents and the GLB's
 * binary layout and bounds, and with an adapter whose scene extraction throws, to check that the
 * failure is reported and no package or .tmp file remains. GlbBounds reads a GLB's JSON chunk and
 * walks the first scene's node tree to get world bounds.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Cpq.Core.Adapters;
using Cpq.Core.Archive;
using Cpq.Core.Models;
using Cpq.Core.Pipeline;
using Xunit;

namespace Cpq.Tests;

public class PipelineTests
{
    /// <summary>
    /// Each call names a fresh folder; it is not created here.
    /// </summary>
    private static string TempCpq() => Path.Combine(Path.GetTempPath(), "cpq_test_" + Guid.NewGuid().ToString("N"), "Demo.cpq");

    /// <summary>World bounds (min x, y, z, max x, y, z) of a GLB's meshes: the accessors' corners through the node matrices, rounded to 0.1 mm.</summary>
    internal static double[] GlbBounds(byte[] glb)
    {
        var gltf = JsonNode.Parse(Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)))!;
        var b = new[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
        // Carries parent × own transforms in column-major order, as glTF stores matrices; a node
        // without a matrix passes its parent's on.
        void Walk(int index, double[] m)
        {
            var node = gltf["nodes"]![index]!;
            if (node["matrix"]?.AsArray().Select(v => (double)v!).ToArray() is { } own)
                m = Enumerable.Range(0, 16).Select(i => Enumerable.Range(0, 4).Sum(k => m[k * 4 + i % 4] * own[i / 4 * 4 + k])).ToArray();
            if (node["mesh"] is { } mesh)
            {
                // Only a mesh's first primitive is measured, via its POSITION accessor's min and
                // max.
                var pos = gltf["accessors"]![(int)gltf["meshes"]![(int)mesh]!["primitives"]![0]!["attributes"]!["POSITION"]!]!;
                // Bits 0–2 of corner choose min or max on x, y and z, covering all 8 box corners;
                // each goes through the upper 3×3 and the translation column.
                for (var corner = 0; corner < 8; corner++)
                for (var r = 0; r < 3; r++)
                {
                    var v = m[12 + r] + Enumerable.Range(0, 3).Sum(k => m[k * 4 + r] * (double)pos[(corner >> k & 1) == 0 ? "min" : "max"]![k]!);
                    b[r] = Math.Min(b[r], v);
                    b[r + 3] = Math.Max(b[r + 3], v);
                }
            }
            foreach (var child in node["children"]?.AsArray() ?? new JsonArray()) Walk((int)child!, m);
        }
        foreach (var root in gltf["scenes"]![0]!["nodes"]!.AsArray()) Walk((int)root!, new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        // Rounding to 4 decimals keeps float noise out of the exact comparisons.
        return b.Select(v => Math.Round(v, 4)).ToArray();
    }

    [Fact]
    public void DemoExport_WritesPackageWithManifestGlbDriveJsonJsxAndPreview()
    {
        var output = TempCpq();
        var page = Encoding.UTF8.GetBytes("<html>preview</html>");
        // The resolver returns bytes only for preview/index.html, which the package must list as
        // its preview entry and carry unchanged.
        var pipeline = new ExportPipeline(new DemoCadAdapter("DemoAssembly"), GltfJsxLocator.CreateRunner(Path.GetDirectoryName(output)!),
            rel => rel == "preview/index.html" ? page : null);

        var result = pipeline.Run(new ExportOptions { OutputPath = output, Title = "Demo Assembly", PartNumber = "DEMO-001", CoordinateSystem = CoordinateSystemPreset.YUp }, null);

        Assert.True(result.Success, result.ErrorSummary);
        Assert.Equal(output, result.ArchivePath);
        var pkg = CpqPackage.Open(output);
        Assert.Equal("Demo Assembly", pkg.Manifest.Title);
        Assert.Equal(24, pkg.Manifest.TriangleCount);
        Assert.Equal("preview/index.html", pkg.Manifest.PreviewEntry);
        Assert.Equal(page, pkg.ExtraFiles["preview/index.html"]);
        Assert.Equal("DEMO-001", pkg.Model!.PartNumber);
        Assert.Equal("DemoAssembly", pkg.Scene!.Root!.Name);
        Assert.Contains("useGLTF('./model.glb')", pkg.JsxSource);

        var glb = pkg.GlbBytes!;
        // GLB header: magic, version 2 and a total length equal to the byte count, then the JSON
        // chunk's length and type; the binary chunk's type sits 4 bytes after the JSON data ends.
        Assert.Equal(0x46546C67, BitConverter.ToInt32(glb, 0));
        Assert.Equal(2, BitConverter.ToInt32(glb, 4));
        Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
        var jsonLength = BitConverter.ToInt32(glb, 12);
        Assert.Equal(0x4E4F534A, BitConverter.ToInt32(glb, 16));
        Assert.Contains("\"DoorLeaf\"", Encoding.UTF8.GetString(glb, 20, jsonLength));
        Assert.Equal(0x004E4942, BitConverter.ToInt32(glb, 20 + jsonLength + 4));
        // The turn maps y to −z: y from 0 to 0.8 becomes z from −0.8 to 0, while z from −0.3 to
        // 0.32 becomes y.
        Assert.Equal(new[] { -0.6, -0.3, -0.8, 0, 0.32, 0 }, GlbBounds(glb)); // Z-up (-0.6, 0, -0.3)…(0, 0.8, 0.32) turned: Z becomes Y
    }

    [Fact]
    public void FailingAdapter_GivesErrorSummaryAndLeavesNoPackage()
    {
        var output = TempCpq();
        // No JSX runner, and a resolver that returns nothing.
        var result = new ExportPipeline(new FailingAdapter(), null, _ => null).Run(new ExportOptions { OutputPath = output }, null);

        Assert.False(result.Success);
        Assert.Contains("документ закрыт", result.ErrorSummary);
        // Neither the package nor its .tmp file may remain after the failure.
        Assert.False(File.Exists(output));
        Assert.False(File.Exists(output + ".tmp"));
    }

    private sealed class FailingAdapter : ICADAdapter
    {
        public CadDocumentInfo GetActiveDocument() => new() { Name = "Broken" };
        /// <summary>
        /// Native export is refused, and the summary carries ExtractScene's message, so the
        /// pipeline goes on to extraction.
        /// </summary>
        public bool TryNativeGltfExport(string glbPath, ExportOptions options, out string error) { error = "нет"; return false; }
        public CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress> progress) => throw new InvalidOperationException("документ закрыт");
    }
}
