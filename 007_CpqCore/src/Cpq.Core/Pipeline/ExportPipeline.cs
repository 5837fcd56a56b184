/*
 * Builds a .cpq package from the active CAD document. Run gets the document and scene from the
 * adapter and, for Y-up, rotates the scene root. It then makes model.glb from the native export or
 * the scene, JSX from gltfjsx or the built-in writer, the Drive JSON pair and the preview page,
 * recording each produced path in the manifest. Intermediate files live in a per-run scratch
 * folder that is always removed. Hard failures go to ErrorSummary, and recoverable ones go to
 * Warnings.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Cpq.Core.Adapters;
using Cpq.Core.Archive;
using Cpq.Core.Gltf;
using Cpq.Core.Models;

namespace Cpq.Core.Pipeline;

/// <summary>
/// Экспорт CAD → пакет .cpq: сцена адаптера (или его нативный glTF) → model.glb, JSX (gltfjsx или встроенный),
/// Drive JSON (Scene.json / Model.json), встроенное превью; пакет пишется во временный файл и подменяет цель только целиком.
/// </summary>
public sealed class ExportPipeline
{
    public const string PreviewEntry = "preview/index.html";

    /// <summary>«Y вверх»: поворот −90° вокруг X (столбцами, как матрица glTF) — Z сцены CAD становится Y glTF: (x, y, z) → (x, z, −y).</summary>
    private static readonly double[] YUpTurn = { 1, 0, 0, 0, 0, 0, -1, 0, 0, 1, 0, 0, 0, 0, 0, 1 };

    private readonly ICADAdapter _adapter;
    private readonly GltfJsxRunner? _jsxRunner;
    private readonly Func<string, byte[]?>? _loadPreviewAsset;

    public ExportPipeline(ICADAdapter adapter, GltfJsxRunner? jsxRunner, Func<string, byte[]?>? loadPreviewAsset)
    {
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _jsxRunner = jsxRunner;
        _loadPreviewAsset = loadPreviewAsset;
    }

    public ExportResult Run(ExportOptions options, IProgress<ExportProgress>? progress)
    {
        // ArchivePath is set first, so even a failed result names the intended package.
        var result = new ExportResult { ArchivePath = options.OutputPath };
        if (string.IsNullOrWhiteSpace(options.OutputPath))
        {
            result.ErrorSummary = "Экспорт не выполнен: не указан путь пакета .cpq";
            return result;
        }

        // The temp file sits next to the target, so the final File.Move stays in one folder.
        var tempPath = options.OutputPath + ".tmp";
        // A new GUID per run keeps concurrent exports from sharing scratch files.
        var workDir = Path.Combine(Path.GetTempPath(), "cpq_export_" + Guid.NewGuid().ToString("N"));
        try
        {
            Report(progress, 5, "Документ CAD");
            var doc = _adapter.GetActiveDocument();
            var scene = _adapter.ExtractScene(options, progress!);
            var yUp = options.CoordinateSystem == CoordinateSystemPreset.YUp;
            if (yUp) // поворот к корню сцены: YUpTurn · T
            {
                // A root without a 16-value transform counts as identity, so the result is YUpTurn
                // itself.
                var t = scene.Root.Transform is { Length: 16 } rt ? rt : new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
                // Column-major product YUpTurn · T: output i has row i%4 and column i/4 and sums
                // YUpTurn[k*4 + row] · T[column*4 + k] over k.
                scene.Root.Transform = Enumerable.Range(0, 16).Select(i => Enumerable.Range(0, 4).Sum(k => YUpTurn[k * 4 + i % 4] * t[i / 4 * 4 + k])).ToArray();
            }
            // An adapter can report a scene error in Metadata["error"]; it becomes a warning and
            // the export goes on.
            if (scene.Metadata.TryGetValue("error", out var sceneError) && !string.IsNullOrEmpty(sceneError))
                result.Warnings.Add(sceneError);
            // Falls back to index counts over prototypes, e.g. two 36-index cubes give 24.
            var triangles = scene.TriangleCount > 0 ? scene.TriangleCount : scene.Prototypes.Sum(p => p.Geometry.Triangles.Length / 3);

            var package = new CpqPackage
            {
                Manifest = new CpqManifest { Title = options.Title ?? doc.Name, TriangleCount = triangles },
            };

            Directory.CreateDirectory(workDir);
            var glbPath = Path.Combine(workDir, "model.glb");
            if (options.WriteGlb)
            {
                Report(progress, 50, "GLB");
                // The native path counts only if the file also exists; otherwise the scene GLB is
                // written and any native error is kept as a warning.
                if (_adapter.TryNativeGltfExport(glbPath, options, out var nativeError) && File.Exists(glbPath))
                {
                    package.GlbBytes = File.ReadAllBytes(glbPath);
                    // A native GLB does not see the root rotation above, so it is rotated on its
                    // own. The new bytes go to the package and back to glbPath, so gltfjsx reads
                    // the rotated file.
                    if (yUp)
                        File.WriteAllBytes(glbPath, package.GlbBytes = TurnGlbYUp(package.GlbBytes));
                }
                else
                {
                    if (!string.IsNullOrEmpty(nativeError))
                        result.Warnings.Add(nativeError);
                    // A scene GLB needs triangles, so an empty scene aborts the whole export with
                    // this message.
                    if (triangles <= 0)
                        throw new InvalidOperationException("в сцене нет треугольников — GLB не построить");
                    package.GlbBytes = SimpleGlbWriter.FromScene(scene);
                    File.WriteAllBytes(glbPath, package.GlbBytes);
                }

                package.Manifest.GlbPath = "model.glb";
            }

            if (options.WriteJsx)
            {
                Report(progress, 65, "JSX");
                package.Manifest.JsxPath = "Model.jsx";
                package.JsxSource = RunGltfJsx(glbPath, options, result.Warnings) ?? BuiltinGltfJsxWriter.FromScene(scene);
                // gltfjsx --instance сжимает модель в model-transformed.glb, на который ссылается его JSX
                var transformed = Path.Combine(workDir, "model-transformed.glb");
                if (File.Exists(transformed))
                    package.ExtraFiles["model-transformed.glb"] = File.ReadAllBytes(transformed);
            }

            if (options.WriteDriveJson)
            {
                Report(progress, 75, "Drive JSON");
                package.Manifest.ScenePath = "Scene.json";
                package.Manifest.ModelPath = "Model.json";
                package.Scene = new DriveScene { Root = scene.Root, Materials = scene.Materials, Metadata = scene.Metadata };
                package.Model = new DriveModelFile { Title = package.Manifest.Title, PartNumber = options.PartNumber, Document = doc };
            }

            if (options.EmbedPreview)
            {
                // A missing loader and a missing asset are treated alike: the preview is skipped
                // with a warning, not an error.
                var page = _loadPreviewAsset?.Invoke(PreviewEntry);
                if (page != null)
                {
                    package.ExtraFiles[PreviewEntry] = page;
                    package.Manifest.PreviewEntry = PreviewEntry;
                }
                else
                {
                    result.Warnings.Add("Превью не встроено: не найден " + PreviewEntry);
                }
            }

            Report(progress, 90, "Пакет .cpq", options.OutputPath);
            package.Save(tempPath);
            // File.Move here does not overwrite, so an existing package is deleted first.
            if (File.Exists(options.OutputPath))
                File.Delete(options.OutputPath);
            File.Move(tempPath, options.OutputPath);
            Report(progress, 100, "Готово", options.OutputPath);
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            // The inner exception's message is used when there is one.
            result.ErrorSummary = "Экспорт не выполнен: " + (ex.InnerException ?? ex).Message;
            // Removes a partly written temp package; cleanup errors are ignored so the original
            // error is reported.
            try { File.Delete(tempPath); } catch { /* ignore */ }
        }
        finally
        {
            // The scratch folder is removed on success and failure alike, and cleanup errors never
            // change the result.
            try { if (Directory.Exists(workDir)) Directory.Delete(workDir, true); } catch { /* ignore */ }
        }

        return result;
    }

    /// <summary>Нативный GLB адаптера (из своей сцены): корни сцены glTF — под узлом поворота «Y вверх».</summary>
    private static byte[] TurnGlbYUp(byte[] glb)
    {
        // GLB layout: a 12-byte header, then the JSON chunk length at byte 12 with its data from
        // byte 20. The BIN chunk length follows the JSON data, and its data starts at 28 +
        // jsonLength.
        var jsonLength = BitConverter.ToInt32(glb, 12);
        var gltf = JsonNode.Parse(Encoding.UTF8.GetString(glb, 20, jsonLength))!.AsObject();
        var bin = glb.Skip(28 + jsonLength).Take(BitConverter.ToInt32(glb, 20 + jsonLength)).ToArray();
        var nodes = gltf["nodes"]!.AsArray();
        // Uses the scene named by "scene", or scene 0 when none is given.
        var glScene = gltf["scenes"]![(int?)gltf["scene"] ?? 0]!.AsObject();
        // The new YUp node is appended last and takes the scene's former roots as its children.
        nodes.Add(new JsonObject
        {
            ["name"] = "YUp",
            ["matrix"] = new JsonArray(YUpTurn.Select(v => (JsonNode?)v).ToArray()),
            ["children"] = glScene["nodes"]!.DeepClone(),
        });
        // nodes.Count − 1 is the index of the node just added, so it becomes the scene's only
        // root.
        glScene["nodes"] = new JsonArray(nodes.Count - 1);
        // The buffer gets an external uri; the converter loads it through the callback, which
        // returns the extracted BIN bytes for any uri.
        gltf["buffers"]![0]!["uri"] = "model.bin";
        return GltfToGlbConverter.FromGltfJson(gltf.ToJsonString(), null, _ => bin);
    }

    private string? RunGltfJsx(string glbPath, ExportOptions options, List<string> warnings)
    {
        // Without a runner or a GLB file, null makes the caller use the built-in writer.
        if (_jsxRunner == null || !File.Exists(glbPath))
            return null;
        // Written into the scratch folder next to the GLB, so it is deleted with that folder.
        var jsxPath = Path.Combine(Path.GetDirectoryName(glbPath)!, "Model.jsx");
        if (_jsxRunner.TryRun(glbPath, jsxPath, options.GltfJsxInstance, out var error))
            return File.ReadAllText(jsxPath);
        // The runner's error becomes a warning, and null selects the built-in writer.
        warnings.Add(error + " — JSX построен встроенным генератором");
        return null;
    }

    private static void Report(IProgress<ExportProgress>? progress, int percent, string stage, string? detail = null) =>
        progress?.Report(new ExportProgress { Percent = percent, Stage = stage, Detail = detail });
}
