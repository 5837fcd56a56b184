using System.Windows.Forms;
using Cpq.Core.Adapters;
using Cpq.Core.Models;

namespace Cpq.Core.Pipeline;

public interface IGltfJsxRunner {}
public static class GltfJsxLocator { public static IGltfJsxRunner? CreateRunner(params string[] roots) => null; }
public sealed class ExportResult { public bool Success { get; set; } public string? ErrorSummary { get; set; } public string ArchivePath { get; set; } = ""; public List<string> Warnings { get; set; } = new(); }
public sealed class ExportPipeline
{
    public ExportPipeline(ICADAdapter adapter, IGltfJsxRunner? jsxRunner, Func<string, byte[]?> loadPreviewAsset) {}
    public ExportResult Run(ExportOptions options, IProgress<ExportProgress>? progress) => new();
}
public static class ToolPaths { public static string InstallRoot => ""; public static string ViewerExe => ""; public static byte[]? LoadPreviewAsset(string relative) => null; }
public sealed class ExportProgressForm : Form { public void Apply(ExportProgress p) {} }
public static class BrandIcons
{
    public static void EnsureGenerated() {}
    public static string IconsDir => ""; public static string? SmallStripBmp => null; public static string? LargeStripBmp => null;
    public static string? SmallMainBmp => null; public static string? LargeMainBmp => null;
    public static string[] CommandIconList => Array.Empty<string>(); public static string[] MainIconList => Array.Empty<string>();
    public static string? TaskPaneIconPath => null;
}
