/*
 * Adds a T-FLEX CAD toolbar with four commands and routes each click to capture, apply, queue
 * processing or export. The factory supplies the plugin ID and name and creates the plugin.
 * OnCreateTools registers the commands and toolbar, and OnCommand dispatches by command ID.
 * Capture writes the active document's structure into the project's capture library. Export builds
 * a .cpq archive next to the saved document through ExportPipeline and shows its progress.
 */
using Cpq.Core.Capture;
using Cpq.Core.Models;
using Cpq.Core.Pipeline;
using TFlex;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Cpq.TFlex.Addin;

/// <summary>Фабрика плагина: её находит и создаёт T-FLEX CAD.</summary>
public sealed class CpqTFlexPluginFactory : PluginFactory
{
    public override Plugin CreateInstance() => new CpqTFlexPlugin(this);
    public override Guid ID => new("6b1f3c2e-9a4d-4e57-b8c1-2f0d7a5e9c31");
    public override string Name => "Платформа CPQ · CAD";
}

/// <summary>Плагин T-FLEX: захват, быстрое применение, очередь CAD, экспорт .cpq.</summary>
public sealed class CpqTFlexPlugin : Plugin
{
    /// <summary>
    /// These IDs link RegisterCommand, the toolbar array and the OnCommand switch, so all three
    /// must change together.
    /// </summary>
    public const int CmdCapture = 1, CmdApply = 2, CmdQueue = 3, CmdExport = 4;
    private const string Title = "Платформа CPQ";

    public CpqTFlexPlugin(PluginFactory factory) : base(factory)
    {
    }

    protected override void OnCreateTools()
    {
        RegisterCommand(CmdCapture, "Захват модели");
        RegisterCommand(CmdApply, "Применить");
        RegisterCommand(CmdQueue, "Очередь CAD");
        RegisterCommand(CmdExport, "Экспорт .cpq");
        CreateToolbar(Title, new[] { CmdCapture, CmdApply, CmdQueue, CmdExport });
    }

    protected override void OnCommand(CommandEventArgs args)
    {
        switch (args.CommandID)
        {
            case CmdCapture: Capture(); break;
            case CmdApply: TFlexApplyCommands.QuickApplyActiveDocument(); break;
            case CmdQueue: TFlexApplyCommands.ProcessPendingJobs(); break;
            case CmdExport: Export(); break;
        }
    }

    private static void Capture()
    {
        var doc = Application.ActiveDocument;
        // Capture stops quietly when no document is active or no project is selected.
        if (doc == null || !ProjectPickerDialog.EnsureSelected(null, false))
            return;
        // An empty project ID makes TFlexCaptureSource use the document name as the graph's
        // project ID.
        var projectId = DesktopSession.CurrentProjectId ?? "";
        var graph = new TFlexCaptureSource(doc).CaptureStructure(projectId);
        var library = CaptureStore.LoadLibrary(projectId);
        CaptureStore.UpsertModel(library, graph);
        CaptureStore.SaveLibrary(library);
        // Nodes[0] is the root that TFlexCaptureSource adds first, so this count is the number of
        // document variables.
        MessageBox.Show("Захват сохранён: " + graph.Nodes.Count + " узл., " + graph.Nodes[0].Parameters.Count +
                        " перем.\n" + CaptureStore.LibraryPathFor(projectId), Title);
    }

    private static void Export()
    {
        var doc = Application.ActiveDocument;
        if (doc == null)
        {
            MessageBox.Show("Нет активного документа.", Title);
            return;
        }
        // The output path is derived from the document's folder, so an unsaved document with no
        // file name cannot be exported.
        if (string.IsNullOrWhiteSpace(doc.FileName))
        {
            MessageBox.Show("Сохраните документ на диск перед экспортом.", Title);
            return;
        }
        var name = Path.GetFileNameWithoutExtension(doc.FileName);
        // For a document at C:\m\Box.grb the archive goes to C:\m\Box.cpq with title Box.
        var options = new ExportOptions
        {
            OutputPath = Path.Combine(Path.GetDirectoryName(doc.FileName)!, name + ".cpq"),
            Title = name
        };
        using var progressForm = new ExportProgressForm();
        progressForm.Show();
        // The progress form is passed to Run as its progress sink and is closed before the result
        // message is shown.
        var result = new ExportPipeline(new TFlexCadAdapter(doc), GltfJsxLocator.CreateRunner(ToolPaths.InstallRoot),
            ToolPaths.LoadPreviewAsset).Run(options, progressForm);
        progressForm.Close();
        // A failed result with no ErrorSummary falls back to the generic error text.
        MessageBox.Show(result.Success ? "Экспорт завершён:\n" + result.ArchivePath : result.ErrorSummary ?? "Ошибка экспорта", Title);
    }
}
