/*
 * Drives the CAD library's menu commands through a host window holding a copied example model, and
 * checks what they leave on disk: an exported package, a captured library graph, and working
 * copies written by apply jobs. The constructor copies the example files into a per-test folder,
 * opens a local project under a fresh id and empties the pending-job folder before the window
 * opens the master assembly. Menu commands run through RunAnswering, whose timer answers or
 * cancels modal windows. Queued jobs run through RunJob, which pumps messages until a result file
 * appears. Model files are read back as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Cpq.Core.Archive;
using Cpq.Core.Capture;
using Cpq.Core.Generate;
using Cpq.Core.Pipeline;
using Cpq.Core.GenerationTasks;
using Cpq.Kompas.Addin;
using Kompas.StandIn;
using KompasAPI7;
using KompasHost;
using Microsoft.Win32;
using Xunit;

namespace Cpq.Tests;

/// <summary>
/// Every class in the "Kompas" collection runs one test at a time, since the tests share the export
/// registry key, the pending and done job folders, the sessions folder and the application's open
/// forms.
/// </summary>
[CollectionDefinition("Kompas", DisableParallelization = true)]
public sealed class KompasCollection { }

/// <summary>KOMPAS-3D library jobs, run through the example host (stubs/KompasHost) on the stand-in model stubs/KompasHost/example.</summary>
[Collection("Kompas")]
public sealed class KompasTests : IDisposable
{
    /// <summary>
    /// Unique per test, because xUnit builds a new instance for each test; it keys both the local
    /// project and the library that CaptureStore reads back.
    /// </summary>
    private readonly string ProjectId = "kompas-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private const string NeedsEngine = "needs the Core apply engine and ExportPipeline (placeholders until core/pipeline land)";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cpq-kompas-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Parent of the session folders in which apply jobs leave working copies of the model.
    /// </summary>
    private static readonly string Sessions = Path.Combine(Path.GetTempPath(), "PlatformaCPQ", "CadDesktop", "sessions");
    /// <summary>
    /// Snapshot taken at construction, so WorkingCopy only considers session folders this test's
    /// jobs create.
    /// </summary>
    private readonly string[] _sessionsBefore = Directory.Exists(Sessions) ? Directory.GetDirectories(Sessions) : new string[0];
    private readonly HostWindow _host;

    public KompasTests()
    {
        // Walks up from the test binaries' folder until a parent holds stubs/KompasHost/example.
        var example = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(example, "stubs", "KompasHost", "example")))
            example = Path.GetDirectoryName(example.TrimEnd(Path.DirectorySeparatorChar))!;
        Directory.CreateDirectory(_dir);
        // Only top-level files are copied, so saves and exports target the copy in _dir.
        foreach (var f in Directory.GetFiles(Path.Combine(example, "stubs", "KompasHost", "example")))
            File.Copy(f, Path.Combine(_dir, Path.GetFileName(f)));
        DesktopSession.OpenLocalProject(Path.Combine(_dir, "project"), "local", ProjectId);
        // Empties the pending-job folder so the library's watcher only sees jobs this test writes.
        foreach (var f in Directory.GetFiles(ApplyJobIO.PendingDir))
            File.Delete(f);
        // Opening the window loads the library and the copied master assembly; tests use its
        // Kompas object and Run.
        _host = new HostWindow(Path.Combine(_dir, "Шкаф.a3d"));
    }

    public void Dispose()
    {
        _host.Close();
        _host.Dispose();
    }

    [Fact]
    public void LoadsLibraryWithMenuAndCapturePanel()
    {
        Assert.True(_host.Loaded);
        // Run takes a command's position in this menu counted from 1: the tests use 1 for export
        // settings, 3 for the capture pane and 4 for the apply dialog.
        Assert.Equal(new[] { "Экспорт пакета", "Открыть Viewer", "Захват структуры", "Применить", "Очередь CAD" },
            _host.Commands.OfType<ToolStripMenuItem>().Select(i => i.Text));
        Assert.Equal(1, _host.Run(3));
        Assert.Single(CapturePane().Controls.OfType<CaptureModelsPanel>());
    }

    [Fact]
    public void ExportsPackageWhoseGlbHoldsTheModelTriangles()
    {
        // Pointing LastDir at the temp folder puts Шкаф.cpq where the test opens it.
        using (var rk = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\PlatformaCPQ\CadDesktop\ExportSettings"))
        {
            rk.SetValue("LastDir", _dir);
            rk.SetValue("OpenViewer", 0);
        }
        // Accepting ExportSettingsForm with the stored settings starts the export; any other modal
        // window is cancelled.
        RunAnswering(1, f => f.GetType().Name == "ExportSettingsForm", f => f.AcceptButton.PerformClick());

        var bytes = CpqPackage.Open(Path.Combine(_dir, "Шкаф.cpq")).GlbBytes!;
        // A GLB's JSON chunk starts at byte 20, with its length stored at byte 12.
        using var json = JsonDocument.Parse(Encoding.UTF8.GetString(bytes, 20, BitConverter.ToInt32(bytes, 12)));
        var vertices = json.RootElement.GetProperty("meshes").EnumerateArray()
            .SelectMany(m => m.GetProperty("primitives").EnumerateArray())
            .Sum(p => json.RootElement.GetProperty("accessors")[p.GetProperty("attributes").GetProperty("POSITION").GetInt32()].GetProperty("count").GetInt32());
        // Each box counts as 12 triangles of 3 POSITION entries, so the accessors of all
        // primitives add up to 5 × 36 = 180.
        Assert.Equal(5 * 12 * 3, vertices); // 3 boxes of the body, 2 shelves
    }

    [Fact]
    public void ExportProgressWindowShowsThePipelineStagesWhileItIsOpen()
    {
        using (var rk = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\PlatformaCPQ\CadDesktop\ExportSettings"))
        {
            rk.SetValue("LastDir", _dir);
            rk.SetValue("OpenViewer", 0);
        }
        var stages = new List<string>();
        using var watch = new System.Windows.Forms.Timer { Interval = 1 }; // ticks in the DoEvents right after the window is shown
        watch.Tick += (_, _) =>
        {
            // The count check makes the first tick that finds the progress form the only one that
            // records, so the closing handler is attached once.
            var form = Application.OpenForms.OfType<ExportProgressForm>().FirstOrDefault();
            if (form == null || stages.Count > 0)
                return;
            // The first label holds the current stage: read once on opening and again as the form
            // closes, giving the two expected entries.
            stages.Add(Find<Label>(form).First().Text);
            form.FormClosing += (_, _) => stages.Add(Find<Label>(form).First().Text);
        };
        watch.Start();
        RunAnswering(1, f => f.GetType().Name == "ExportSettingsForm", f => f.AcceptButton.PerformClick());

        Assert.Equal(new[] { "Старт экспорта", "Готово" }, stages);
    }

    [Fact]
    public void CapturesTreeAndVariablesIntoTheLibrary()
    {
        // Opens the capture pane; the panel's single button captures the model, and checking
        // Height is what puts that parameter into the stored graph read below.
        _host.Run(3);
        var panel = CapturePane().Controls.OfType<CaptureModelsPanel>().Single();
        Find<Button>(panel).Single().PerformClick();
        var variables = Find<CheckedListBox>(panel).Single();
        variables.SetItemChecked(variables.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.StartsWith("Height")), true);

        var graph = CaptureStore.LoadLibrary(ProjectId).Models.Single();
        Assert.Equal("KOMPAS-3D", graph.CadSystem);
        Assert.Equal(new[] { "assembly", "part", "part", "part" }, graph.Nodes.Select(n => n.Kind));
        Assert.Equal(new int?[] { null, null, 1, 2 }, graph.Nodes.Select(n => n.InstanceIndex));
        Assert.Equal("Height", graph.Nodes[0].Parameters.Single().Name);
        Assert.Equal("600", graph.Nodes[0].Parameters.Single().Value);
    }

    [Fact]
    public void QuickApplySetsVariableOnWorkingCopyAndLeavesMaster()
    {
        // The apply dialog's one text box gets 750 before it is accepted.
        RunAnswering(4, f => Find<TextBox>(f).Any(), f =>
        {
            Find<TextBox>(f).Single().Text = "750";
            f.AcceptButton.PerformClick();
        });

        Assert.Contains("Применение выполнено", File.ReadAllText(ApplyJobIO.LastResultPath));
        // The new value lands in a working copy in a new session folder, while the master file
        // keeps 600.
        Assert.Equal(750, Variable(WorkingCopy(".a3d"), "Height"));
        Assert.Equal(600, Variable(Path.Combine(_dir, "Шкаф.a3d"), "Height"));
    }

    [Fact]
    public void QuickApplyRefusesMasterWithUnsavedChanges()
    {
        // Changes Height in the live document without saving, so the master is dirty when the
        // dialog is accepted unchanged.
        var master = (KompasDocument)_host.Kompas.ActiveDocument;
        ((object[])master.Top.get_Variables(true, true)).Cast<IVariable7>().First(v => v.Name == "Height").Value = 650;
        RunAnswering(4, f => Find<TextBox>(f).Any(), f => f.AcceptButton.PerformClick());

        Assert.Contains("master is open with unsaved changes", File.ReadAllText(ApplyJobIO.LastResultPath));
    }

    [Fact]
    public void QueuedJobSetsComponentVariableThroughTheAssembly()
    {
        ((KompasDocument)_host.Kompas.ActiveDocument).Save();
        var graph = CaptureRoot();
        // FragmentName directs the variable Length to the component Полка, reached from the root
        // node n_root.
        graph.Nodes[0].Parameters.Add(new CadParameter { Id = "shelf", Name = "Length", FragmentName = "Полка", CadType = "variable" });
        // Computed values are keyed by TargetKind and TargetKey, so this binding reads
        // ui:ShelfLength = 390.
        var bindings = new BindingMap { ProjectId = ProjectId, CaptureId = graph.CaptureId };
        bindings.Bindings.Add(new ParamBinding
        {
            Id = "b1", CaptureNodeId = "n_root", CadParameterId = "shelf", TargetKind = "ui", TargetKey = "ShelfLength", Health = BindingHealth.Ok,
        });
        var result = RunJob(graph, bindings, new Dictionary<string, string> { ["ui:ShelfLength"] = "390" }, null);

        Assert.StartsWith("Применение выполнено", result);
        using var asm = JsonDocument.Parse(File.ReadAllText(WorkingCopy(".a3d")));
        Assert.Equal(390, asm.RootElement.GetProperty("components")[1].GetProperty("variables").GetProperty("Length").GetDouble());
    }

    [Fact]
    public void WatcherRunsPendingJobAndMovesItToDone()
    {
        var graph = CaptureRoot();
        // Binds the root's own Height variable, so 720 goes straight into the assembly's
        // variables.
        graph.Nodes[0].Parameters.Add(new CadParameter { Id = "Height", Name = "Height", CadType = "variable" });
        var bindings = new BindingMap { ProjectId = ProjectId, CaptureId = graph.CaptureId };
        bindings.Bindings.Add(new ParamBinding
        {
            Id = "b1", CaptureNodeId = "n_root", CadParameterId = "Height", TargetKind = "ui", TargetKey = "Height", Health = BindingHealth.Ok,
        });
        var result = RunJob(graph, bindings, new Dictionary<string, string> { ["ui:Height"] = "720" }, null);

        Assert.StartsWith("Применение выполнено", result);
        Assert.Equal(720, Variable(WorkingCopy(".a3d"), "Height"));
    }

    [Fact]
    public void QueuedJobWithoutCaptureIsMarkedDoneAndTheNextJobRuns()
    {
        // Queued before RunJob's own job with a capture path that does not exist; getting the
        // second job's result shows the failure did not stall the queue.
        var broken = ApplyJobIO.WritePending(new ApplyJobDocument
        {
            JobId = "a_" + Guid.NewGuid().ToString("N"), ProjectId = ProjectId, CapturePath = Path.Combine(_dir, "нет.json"),
        });
        var result = RunJob(CaptureRoot(), null, new Dictionary<string, string>(), null);

        Assert.StartsWith("Применение выполнено", result);
        Assert.False(File.Exists(broken));
        // The failed job still leaves pending and gets a result file in the done folder.
        Assert.StartsWith("Нет Capture", File.ReadAllText(Path.Combine(ApplyJobIO.DoneDir, Path.GetFileName(broken) + ".result.txt")));
    }

    [Fact]
    public void GenerationTasksRunInTheJobPhases()
    {
        // t1 runs before values are driven and t2 after; t2's {ui:Depth} is filled from the
        // computed values, giving 350.
        var tasks = new List<CadGenTask>
        {
            new() { Id = "t1", Type = "SwitchConfiguration", Phase = "preDrive", ComponentId = "n_part_1", Properties = { ["name"] = "ШК.100-01" } },
            new() { Id = "t2", Type = "DriveMultipleDimensions", Phase = "postDrive", ComponentId = "n_part_1", Properties = { ["Dim.Depth"] = "{ui:Depth}" } },
        };
        var result = RunJob(CaptureRoot(), null, new Dictionary<string, string> { ["ui:Depth"] = "350" }, tasks);

        Assert.StartsWith("Применение выполнено", result);
        var body = WorkingCopy(".m3d", "Корпус");
        Assert.Equal(600, Variable(body, "Length"));
        Assert.Equal(350, Variable(body, "Depth"));
    }

    /// <summary>
    /// Captures the active document's structure afresh on every call.
    /// </summary>
    private CaptureGraph CaptureRoot() =>
        new KompasCaptureSource((IKompasDocument)_host.Kompas.ActiveDocument).CaptureStructure(ProjectId);

    /// <summary>Queues an apply job as CAD Desktop does and lets the library's watcher take it while KOMPAS pumps messages.</summary>
    private string RunJob(CaptureGraph graph, BindingMap? bindings, Dictionary<string, string> computed, List<CadGenTask>? tasks)
    {
        // Both files are overwritten by each call; without bindings the job carries no bindings
        // path.
        var capturePath = Path.Combine(_dir, "capture.json");
        CaptureSerializer.WriteFile(capturePath, graph);
        var bindingsPath = Path.Combine(_dir, "bindings.json");
        if (bindings != null)
            File.WriteAllText(bindingsPath, CaptureSerializer.ToJsonBindings(bindings));
        // WritePending returns the pending file's path; the result is expected in the done folder
        // under that name plus .result.txt.
        var pending = ApplyJobIO.WritePending(new ApplyJobDocument
        {
            ProjectId = ProjectId, CapturePath = capturePath, BindingsPath = bindings != null ? bindingsPath : null,
            ComputedValues = computed, ErrorPolicy = "continue", Tasks = tasks,
        });
        var result = Path.Combine(ApplyJobIO.DoneDir, Path.GetFileName(pending) + ".result.txt");
        // Polls for up to 30 s, pumping messages every 50 ms; on timeout the check or the read
        // below fails the test.
        for (var until = DateTime.Now.AddSeconds(30); !File.Exists(result) && DateTime.Now < until;)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(50);
        }
        Assert.False(File.Exists(pending));
        return File.ReadAllText(result);
    }

    /// <summary>Runs a menu command; the dialog it opens is answered, every other modal window (message boxes) is closed.</summary>
    private void RunAnswering(int command, Func<Form, bool> isDialog, Action<Form> answer)
    {
        // Ticks only while Run pumps messages, as modal dialogs do; each tick handles every modal
        // form then open, and the timer is disposed once Run returns.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                // Setting DialogResult on a modal form closes it with Cancel.
                if (isDialog(f))
                    answer(f);
                else
                    f.DialogResult = DialogResult.Cancel;
            }
        };
        timer.Start();
        _host.Run(command);
    }

    private static Form CapturePane() => Application.OpenForms.Cast<Form>().Single(f => f.Text == "Платформа CPQ · Захват");

    /// <summary>
    /// Depth-first over all descendants in control order; the root itself is never included.
    /// </summary>
    private static IEnumerable<T> Find<T>(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Enumerable.Empty<T>()).Concat(Find<T>(c)));

    /// <summary>
    /// With a name, picks the file whose JSON contains "name": "&lt;name&gt;" with one space after
    /// the colon; Single demands exactly one match.
    /// </summary>
    private string WorkingCopy(string extension, string? name = null) =>
        Directory.GetDirectories(Sessions).Except(_sessionsBefore)
            .SelectMany(d => Directory.GetFiles(d, "*" + extension))
            .Single(f => name == null || File.ReadAllText(f).Contains("\"name\": \"" + name + "\""));

    private static double Variable(string file, string name)
    {
        // The named entry in the variables array must be unique.
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        return doc.RootElement.GetProperty("variables").EnumerateArray()
            .Single(v => v.GetProperty("name").GetString() == name).GetProperty("value").GetDouble();
    }
}
