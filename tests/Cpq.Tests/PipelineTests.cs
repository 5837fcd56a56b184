using System.IO;
using System.Text;
using Cpq.Core.Adapters;
using Cpq.Core.Archive;
using Cpq.Core.Models;
using Cpq.Core.Pipeline;
using Xunit;

namespace Cpq.Tests;

public class PipelineTests
{
    private static string TempCpq() => Path.Combine(Path.GetTempPath(), "cpq_test_" + Guid.NewGuid().ToString("N"), "Demo.cpq");

    [Fact]
    public void DemoExport_WritesPackageWithManifestGlbDriveJsonJsxAndPreview()
    {
        var output = TempCpq();
        var page = Encoding.UTF8.GetBytes("<html>preview</html>");
        var pipeline = new ExportPipeline(new DemoCadAdapter("DemoAssembly"), GltfJsxLocator.CreateRunner(Path.GetDirectoryName(output)!),
            rel => rel == "preview/index.html" ? page : null);

        var result = pipeline.Run(new ExportOptions { OutputPath = output, Title = "Demo Assembly", PartNumber = "DEMO-001" }, null);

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
        Assert.Equal(0x46546C67, BitConverter.ToInt32(glb, 0));
        Assert.Equal(2, BitConverter.ToInt32(glb, 4));
        Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
        var jsonLength = BitConverter.ToInt32(glb, 12);
        Assert.Equal(0x4E4F534A, BitConverter.ToInt32(glb, 16));
        Assert.Contains("\"DoorLeaf\"", Encoding.UTF8.GetString(glb, 20, jsonLength));
        Assert.Equal(0x004E4942, BitConverter.ToInt32(glb, 20 + jsonLength + 4));
    }

    [Fact]
    public void FailingAdapter_GivesErrorSummaryAndLeavesNoPackage()
    {
        var output = TempCpq();
        var result = new ExportPipeline(new FailingAdapter(), null, _ => null).Run(new ExportOptions { OutputPath = output }, null);

        Assert.False(result.Success);
        Assert.Contains("документ закрыт", result.ErrorSummary);
        Assert.False(File.Exists(output));
        Assert.False(File.Exists(output + ".tmp"));
    }

    private sealed class FailingAdapter : ICADAdapter
    {
        public CadDocumentInfo GetActiveDocument() => new() { Name = "Broken" };
        public bool TryNativeGltfExport(string glbPath, ExportOptions options, out string error) { error = "нет"; return false; }
        public CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress> progress) => throw new InvalidOperationException("документ закрыт");
    }
}
