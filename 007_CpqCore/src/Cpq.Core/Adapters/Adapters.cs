/*
 * Contracts between the core and a CAD system. ICADAdapter supplies the active document and its
 * scene for export, ICadApply drives a working copy of a master file through clone, parameter,
 * regenerate and save steps, and ICadGenTaskHost runs one generation task.
 */
using Cpq.Core.Models;
using Cpq.Core.GenerationTasks;

namespace Cpq.Core.Adapters;

public interface ICADAdapter
{
    CadDocumentInfo GetActiveDocument();
    /// <summary>
    /// A false return makes ExportPipeline build the GLB from ExtractScene instead, keeping the
    /// error text as a warning.
    /// </summary>
    bool TryNativeGltfExport(string glbPath, ExportOptions options, out string error);
    CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress>? progress);
}
public interface ICadApply
{
    bool TryClone(string masterPath, string workingCopyPath, out string? error);
    bool TryOpen(string workingCopyPath, out string? error);
    bool TrySetParameter(string workingCopyPath, string parameterName, string value, bool isText, out string? error, string? fragmentName = null);
    bool TryRegenerate(string workingCopyPath, out string? error);
    bool TrySave(string workingCopyPath, out string? error);
    bool TrySetConfiguration(string workingCopyPath, string configurationName, out string? error);
    bool TrySetSuppress(string workingCopyPath, string targetName, bool suppress, out string? error);
    bool TryDriveDimensions(string workingCopyPath, IReadOnlyDictionary<string, string> dimensions, out string? error);
    void Close(string workingCopyPath);
}
public interface ICadGenTaskHost { TaskRunResult Execute(CadGenTask task, TaskRunContext ctx); }
