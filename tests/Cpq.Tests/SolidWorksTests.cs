/*
 * Drives the SolidWorks add-in end to end through SwHostSession. Each test registers the add-in,
 * connects it, opens a model and runs one command callback, while Run answers the modal dialogs
 * that the command opens. Most tests then check files rather than the UI: working copies under the
 * system temp sessions folder, the pending and done job folders, exported .cpq packages, or the
 * capture library. Each instance owns a fresh temp folder, redirects the per-user data variables
 * into it, and copies the sample models there, so a test may edit or delete models without
 * touching the others. Dispose disconnects, unregisters and removes the export settings key and
 * the temp folder.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Cpq.Core.Capture;
using Cpq.Core.Generate;
using Cpq.Core.GenerationTasks;
using Cpq.SolidWorks.Addin;
using Microsoft.Win32;
using SolidWorksHost;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Cpq.Tests;

/// <summary>SolidWorks add-in jobs, run through the example host (stubs/SolidWorksHost) and the SolidWorks stand-in.</summary>
[Collection("SolidWorks")]
public sealed class SolidWorksTests : IDisposable
{
    /// <summary>
    /// The add-in's registration key under the host's add-ins key; the first test expects its
    /// default value to be 1 after Register(..., true) and the key to be gone from both hives after
    /// Register(..., false).
    /// </summary>
    private const string AddinKey = SwHostSession.AddinsKey + @"\{B4D2E3F1-8C32-4E66-AF21-21D2DF200002}";
    /// <summary>
    /// A per-instance folder named with the first 8 hex digits of a new GUID, so tests that run one
    /// after another never share models, projects or app data.
    /// </summary>
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "cpq-sw-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    private readonly SwHostSession _host = new();

    public SolidWorksTests()
    {
        // Both the XDG variable and LOCALAPPDATA point at the same folder, so code that resolves a
        // per-user data directory through either one writes inside _tmp.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_tmp, "appdata"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(_tmp, "appdata"));
        // Samples sit next to the test assembly and are copied, not opened in place, because some
        // tests overwrite or delete models (turned.sldasm, work.sldasm, plate.sldprt).
        var samples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples");
        Directory.CreateDirectory(Path.Combine(_tmp, "models"));
        foreach (var file in Directory.GetFiles(samples))
            File.Copy(file, Model(Path.GetFileName(file)));
        // Registration happens for every test and is undone in Dispose.
        SwHostSession.Register(typeof(SwAddin), true);
    }

    public void Dispose()
    {
        // Disconnect only when a test actually connected; Addin stays null otherwise.
        if (_host.Addin != null) _host.Disconnect();
        SwHostSession.Register(typeof(SwAddin), false);
        // Passing false makes the delete quiet when the key does not exist, so what one test
        // stores there does not carry into the next.
        Registry.CurrentUser.DeleteSubKeyTree(ExportSettingsKey, false);
        // Cleanup failures, such as a file still held open, are swallowed so they never fail the
        // test.
        try { Directory.Delete(_tmp, true); } catch { }
    }

    private string Model(string name) => Path.Combine(_tmp, "models", name);

    [Fact]
    public void ConnectAndDisconnect_AddCommandsRibbonTaskPane_RegistrationKeys()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(AddinKey))
            Assert.Equal(1, key?.GetValue(null));
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));

        var group = Assert.Single(_host.App.Commands.Groups);
        // The eight callbacks must appear in exactly this order in the single command group.
        Assert.Equal(new[] { "OnExport", "OnViewer", "OnCapture", "OnProject", "OnApply", "OnQueue", "OnApplyFile", "OnData" },
            group.Items.Select(i => i.Callback));
        Assert.All(group.Items, i => Assert.Equal("EnableAlways", i.EnableMethod));
        Assert.Equal(new[] { 1, 2, 3 }, _host.App.Commands.Tabs.Select(t => t.DocType));
        // Each tab for document types 1, 2 and 3 holds three boxes of 3, 3 and 2 items, which adds
        // up to the eight commands.
        Assert.All(_host.App.Commands.Tabs, t => Assert.Equal(new[] { 3, 3, 2 }, t.Boxes.Select(b => b.Length)));
        var pane = Assert.Single(_host.App.TaskPanes);
        Assert.IsType<CaptureModelsPanel>(pane.Content.Controls[0]);

        // After disconnect, groups, tabs and task panes must all be empty.
        Assert.True(_host.Disconnect());
        Assert.Empty(_host.App.Commands.Groups);
        Assert.Empty(_host.App.Commands.Tabs);
        Assert.Empty(_host.App.TaskPanes);
        SwHostSession.Register(typeof(SwAddin), false);
        Assert.Null(Registry.CurrentUser.OpenSubKey(AddinKey));
        Assert.Null(Registry.LocalMachine.OpenSubKey(AddinKey));
    }

    /// <summary>
    /// Opens a local project under _tmp/projects/&lt;id&gt; for organisation org1; the other tests
    /// use the default id p1, which is the id their capture library and jobs refer to.
    /// </summary>
    private void OpenProject(string projectId = "p1")
        => DesktopSession.OpenLocalProject(Path.Combine(_tmp, "projects", projectId), "org1", projectId, "Проект " + projectId);

    /// <summary>Runs a command while a WinForms timer (it keeps ticking inside modal loops) answers each modal window.</summary>
    private void Run(string callback, Func<Form, bool> answer)
    {
        // Titles of the answered windows are collected here.
        var answered = new List<string>();
        using var timer = new Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            // Only the newest visible modal window is answered on each tick, since
            // Application.OpenForms lists forms in opening order. ToList takes a snapshot first
            // because answering may close forms while they are being enumerated.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).Reverse().Take(1).ToList())
                if (answer(form)) answered.Add(form.Text);
        };
        timer.Start();
        // Run returns only after the command and all its modal loops have ended, so the timer is
        // stopped once every dialog has been handled.
        Assert.True(_host.Run(callback));
        timer.Stop();
    }

    /// <summary>
    /// The default answer for any unexpected window: close it and count it as answered.
    /// </summary>
    private static bool CloseMessage(Form form)
    {
        form.Close();
        return true;
    }

    /// <summary>
    /// A pre-order depth-first search that returns the root itself if it matches, otherwise the
    /// first match found in its child controls, or null.
    /// </summary>
    private static T? Find<T>(Control root, Func<T, bool>? match = null) where T : Control
        => root is T t && (match == null || match(t)) ? t : root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);

    private const string ExportSettingsKey = @"SOFTWARE\PlatformaCPQ\CadDesktop\ExportSettings";

    private static JsonNode Json(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    /// <summary>
    /// Working copies live under the system temp folder, not _tmp, so earlier runs may leave files
    /// there; the newest one by write time is taken. First throws if no copy named *_&lt;name&gt;
    /// exists.
    /// </summary>
    private static string NewestWorkingCopy(string name)
        => new DirectoryInfo(Path.Combine(Path.GetTempPath(), "PlatformaCPQ", "CadDesktop", "sessions"))
            .GetFiles("*_" + name, SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc).First().FullName;

    /// <summary>
    /// Finds the feature by name, then its dimension by name, and reads the value; it throws if
    /// either one is missing.
    /// </summary>
    private static double Dimension(JsonNode doc, string feature, string name)
        => (double)doc["features"]!.AsArray().First(f => (string)f!["name"]! == feature)!["dimensions"]!.AsArray().First(d => (string)d!["name"]! == name)!["value"]!;

    [Fact]
    public void QuickApply_WritesTheEnteredValueIntoAWorkingCopy()
    {
        OpenProject();
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        _host.Open(Model("bracket.sldprt"));

        Run("OnApply", form =>
        {
            // Any window other than the apply dialog with a text box, such as the result message,
            // is just closed.
            if (form.Text != "Платформа CPQ · Применить" || Find<TextBox>(form) is not { } box) return CloseMessage(form);
            box.Text = "25";
            // The first button found in pre-order is the one that applies the value.
            Find<Button>(form)!.PerformClick();
            return true;
        });

        var copy = Json(NewestWorkingCopy("bracket.sldprt"));
        // The working copy holds the entered 25 after one rebuild, while the master file keeps its
        // 10.
        Assert.Equal(25, Dimension(copy, "Boss-Extrude1", "D1"));
        Assert.Equal(1, (int)copy["rebuilds"]!);
        Assert.Equal(10, Dimension(Json(Model("bracket.sldprt")), "Boss-Extrude1", "D1"));
        Assert.Contains("Применение выполнено", ApplyJobIO.ReadLastResult());
    }

    /// <summary>A pending apply job as Cpq.Cad writes it: capture, bindings, computed values, tasks.</summary>
    private string WriteJob(string model, List<CadParameter> parameters, Dictionary<string, string> computed, List<CadGenTask>? tasks = null)
    {
        // The model is opened in the host so the capture reads the live document.
        var doc = _host.Open(Model(model));
        var graph = new SolidWorksCaptureSource(doc).CaptureStructure("p1");
        // The parameters given by the test replace whatever the capture found on the root node.
        var root = graph.Nodes.Single(n => n.ParentId == null);
        root.Parameters = parameters;
        var bindings = new BindingMap { ProjectId = "p1", CaptureId = graph.CaptureId };
        foreach (var p in parameters)
            bindings.Bindings.Add(new ParamBinding { Id = "b_" + p.Id, CaptureNodeId = root.Id, CadParameterId = p.Id, CadAddress = p.Name, ParamKind = p.CadType, TargetKind = "ui", TargetKey = p.Id, Health = BindingHealth.Ok });
        var capturePath = Path.Combine(_tmp, "capture.json");
        var bindingsPath = Path.Combine(_tmp, "bindings.json");
        CaptureSerializer.WriteFile(capturePath, graph);
        File.WriteAllText(bindingsPath, CaptureSerializer.ToJsonBindings(bindings));
        // Returns the path of the pending job file that the queue commands pick up.
        return ApplyJobIO.WritePending(new ApplyJobDocument { ProjectId = "p1", CapturePath = capturePath, BindingsPath = bindingsPath, ComputedValues = computed, Tasks = tasks });
    }

    [Fact]
    public void QueueJob_SetsDimensionPropertyConfigurationSuppression_MovesJobToDone()
    {
        OpenProject();
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        // One parameter of each kind the queue applies: a dimension, a custom property, a
        // configuration and a suppression, with the values keyed to match WriteJob's bindings.
        var job = WriteJob("bracket.sldprt", new List<CadParameter>
        {
            new() { Id = "len", Name = "D1@Sketch1", CadType = "dimension" },
            new() { Id = "pn", Name = "PartNo", CadType = "customProperty" },
            new() { Id = "cfg", Name = "Long", CadType = "configuration" },
            new() { Id = "rib", Name = "Rib1", CadType = "suppress" },
        }, new Dictionary<string, string> { ["ui:len"] = "150", ["ui:pn"] = "BR-150", ["ui:cfg"] = "Long", ["ui:rib"] = "true" });

        Run("OnQueue", CloseMessage);

        // A processed job is moved out of pending into DoneDir under the same file name, with a
        // .result.txt beside it.
        Assert.False(File.Exists(job));
        var done = Path.Combine(ApplyJobIO.DoneDir, Path.GetFileName(job));
        Assert.True(File.Exists(done));
        Assert.Contains("Применение выполнено", File.ReadAllText(done + ".result.txt"));
        Assert.Contains(Path.GetFileName(job), ApplyJobIO.ReadLastResult());
        var copy = Json(NewestWorkingCopy("bracket.sldprt"));
        Assert.Equal(150, Dimension(copy, "Sketch1", "D1"));
        Assert.Equal("BR-150", (string)copy["properties"]![""]!["PartNo"]!);
        // Activating the configuration and suppressing Rib1 both show up in the working copy.
        Assert.Equal("Long", (string)copy["activeConfiguration"]!);
        Assert.True((bool)copy["features"]!.AsArray().First(f => (string)f!["name"]! == "Rib1")!["suppressed"]!);

        var shown = new List<string>();
        Run("OnApplyFile", form => { shown.Add(form.Text); return CloseMessage(form); });
        Assert.Equal(new[] { "Платформа CPQ · Применить" }, shown); // job files are run from the queue only now
    }

    /// <summary>
    /// Builds a post-drive task on the root node. Id copies the type, so task ids in a job are
    /// distinct only when the types are.
    /// </summary>
    private static CadGenTask Task(string type, params (string, string)[] props)
    {
        var task = new CadGenTask { Id = type, Type = type, ComponentId = "n_root", Phase = "postDrive" };
        foreach (var (k, v) in props) task.Properties[k] = v;
        return task;
    }

    [Fact]
    public void QueueJob_RunsDrawingTasksInPostDrive()
    {
        OpenProject();
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        // A drawing job with no parameters and three view tasks; only the tasks change the working
        // copy.
        WriteJob("frame.slddrw", new List<CadParameter>(), new Dictionary<string, string>(), new List<CadGenTask>
        {
            Task("AutoArrangeDimensions", ("viewName", "Drawing View2")),
            Task("AutoBalloonView", ("viewName", "Drawing View1")),
            Task("RescaleAndPositionView", ("viewName", "Drawing View2"), ("scale", "0.25")),
        });

        // The silent processor runs the job without any dialogs and returns the count processed,
        // here 1.
        Assert.Equal(1, SolidWorksApplyCommands.ProcessPendingJobsSilent());

        var views = Json(NewestWorkingCopy("frame.slddrw"))["sheets"]![0]!["views"]!.AsArray();
        // views[0] is Drawing View1 with its 2 balloons; views[1] is Drawing View2, given auto
        // dimensions and a fixed 0.25 scale that no longer follows the sheet scale.
        Assert.Equal(2, (int)views[0]!["balloons"]!);
        Assert.Equal(4, (int)views[1]!["autoDimensions"]!);
        Assert.Equal(0.25, (double)views[1]!["scaleDecimal"]!);
        Assert.Equal(0, (int)views[1]!["useSheetScale"]!);
        Assert.Contains("Применение выполнено", ApplyJobIO.ReadLastResult());
    }

    [Fact]
    public void Export_WritesPackageWithTheModelsVisibleTriangles()
    {
        // The export package is written to _tmp/out, which the test creates first.
        var outDir = Directory.CreateDirectory(Path.Combine(_tmp, "out")).FullName;
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        _host.Open(Model("frame.sldasm"));

        Run("OnExport", form =>
        {
            // Only the export dialog is filled in; other windows are closed.
            if (form.Text != "Экспорт") return CloseMessage(form);
            Find<TextBox>(form)!.Text = Path.Combine(outDir, "frame.cpq");
            // Hidden components are excluded, which is what drops the plate from the triangle
            // count below.
            Find<CheckBox>(form, c => c.Text.StartsWith("Включать скрытые"))!.Checked = false;
            Find<CheckBox>(form, c => c.Text.StartsWith("Открыть в Viewer"))!.Checked = true;
            Find<ComboBox>(form)!.SelectedIndex = 1; // «Y вверх — glTF / Three.js»
            form.AcceptButton.PerformClick();
            return true;
        });

        var package = Cpq.Core.Archive.CpqPackage.Open(Path.Combine(outDir, "frame.cpq"));
        // Every window other than the export dialog was closed by the default answer.
        Assert.Equal(48, package.Manifest.TriangleCount); // two brackets of 24 in a sub-assembly; the hidden plate is left out
        var glb = package.GlbBytes!;
        // A GLB has a 12-byte header, then the first chunk's length at offset 12, its type at 16
        // and its JSON data from offset 20, so this reads exactly the JSON chunk.
        var gltf = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)))!;
        // 48 triangles need 48 × 3 = 144 entries, so one accessor must have that count.
        Assert.Contains(gltf["accessors"]!.AsArray(), a => (int)a!["count"]! == 48 * 3);
        // Turning Z up into Y up maps (x, y, z) to (x, z, -y): a max Y of 0.2 becomes a min Z of
        // -0.2, and Z from 0 to 0.04 becomes Y from 0 to 0.04.
        Assert.Equal(new[] { 0, 0, -0.2, 0.12, 0.04, 0 }, PipelineTests.GlbBounds(glb)); // Z-up (0, 0, 0)…(0.12, 0.2, 0.04) turned: Z becomes Y

        // «Открыть в Viewer после экспорта» started Cpq.Viewer with the package
        var viewer = Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(d => d.All(char.IsDigit))
            .FirstOrDefault(pid => { try { return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ') is var c && c.Contains("Cpq.Viewer.exe") && c.Contains(Path.Combine(outDir, "frame.cpq")); } catch { return false; } });
        // The scan above lists numeric /proc entries and reads each cmdline, whose arguments are
        // separated by NUL, looking for the viewer executable with the package path. Processes
        // that exit or cannot be read during the scan count as no match.
        Assert.NotNull(viewer);
        // The viewer is killed so it does not outlive the test.
        System.Diagnostics.Process.GetProcessById(int.Parse(viewer)).Kill();
    }

    [Fact]
    public void ExportSettings_KeepWhatWasSet()
    {
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        _host.Open(Model("bracket.sldprt"));
        var outDir = Directory.CreateDirectory(Path.Combine(_tmp, "out")).FullName;
        // First run: choose the medium quality option, turn off opening in the viewer, set the
        // path and export.
        Run("OnExport", form =>
        {
            if (form.Text != "Экспорт") return CloseMessage(form);
            Find<RadioButton>(form, r => r.Text.StartsWith("Среднее"))!.Checked = true;
            Find<CheckBox>(form, c => c.Text.StartsWith("Открыть в Viewer"))!.Checked = false;
            Find<TextBox>(form)!.Text = Path.Combine(outDir, "bracket.cpq");
            form.AcceptButton.PerformClick();
            return true;
        });
        Assert.True(File.Exists(Path.Combine(outDir, "bracket.cpq")));

        var seen = "";
        // Second run: read back what the dialog shows, then cancel so nothing is exported.
        Run("OnExport", form =>
        {
            seen = string.Join("|", Find<RadioButton>(form, r => r.Checked)!.Text, Find<CheckBox>(form, c => c.Text.StartsWith("Открыть в Viewer"))!.Checked, Find<TextBox>(form)!.Text);
            form.CancelButton.PerformClick();
            return true;
        });
        // The three values are joined by a bar: the checked radio text, the checkbox state and the
        // path, all as set on the first run.
        Assert.Equal("Среднее — крупные сборки|False|" + Path.Combine(outDir, "bracket.cpq"), seen);
    }

    [Fact]
    public void Capture_SavesTheComponentTreeAndCheckedParameters()
    {
        OpenProject();
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        _host.Open(Model("frame.sldasm"));
        // The capture command shows the task pane; any message it raises is closed.
        Run("OnCapture", CloseMessage);

        var panel = Find<CaptureModelsPanel>(_host.App.TaskPanes.Single().Window)!;
        var link = Find<LinkLabel>(panel, l => l.Text.StartsWith("Захватить активную модель"))!;
        // LinkLabel has no public way to raise a click, so its protected OnLinkClicked handler is
        // called through reflection with the first link.
        typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        Find<Button>(panel, b => b.Text == "Свойства")!.PerformClick();
        var list = Find<CheckedListBox>(panel)!;
        // Checks the item whose text starts with Designer in the property list; its value is
        // expected to be saved into the capture.
        list.SetItemChecked(list.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.StartsWith("Designer")), true);
        // Lets queued messages run so the checked parameter is written before the library is
        // loaded.
        SwHostSession.Pump();

        var model = Assert.Single(CaptureStore.LoadLibrary("p1").Models);
        Assert.Equal("SOLIDWORKS", model.CadSystem);
        // Nodes come in tree order: the root, then the sub-assembly with its two bracket
        // instances, then the plate. Parent ids show that the brackets hang off n_comp_1 and the
        // others off n_root.
        Assert.Equal(new[] { "frame", "brackets-1", "bracket-1", "bracket-2", "plate-1" }, model.Nodes.Select(n => n.Name));
        Assert.Equal(new[] { null, "n_root", "n_comp_1", "n_comp_1", "n_root" }, model.Nodes.Select(n => n.ParentId));
        Assert.Equal(new int?[] { null, null, 1, 2, null }, model.Nodes.Select(n => n.InstanceIndex));
        Assert.Equal("CPQ", model.Nodes[0].Parameters.Single(p => p.Name == "Designer").Value);

        // a refresh keeps the branches the user opened and frees the navigation buttons it replaces
        static IEnumerable<TreeNode> All(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));
        var tree = Find<TreeView>(panel)!;
        All(tree.Nodes).First(n => n.Text.StartsWith("brackets-1")).Expand();
        var nav = Find<Button>(panel, b => b.Text == "Размеры")!;

        // A refresh rebuilds the tree and the navigation buttons.
        panel.RefreshState();

        Assert.True(All(tree.Nodes).First(n => n.Text.StartsWith("brackets-1")).IsExpanded);
        // The old button is disposed and a new one with the same text takes its place.
        Assert.True(nav.IsDisposed);
        Assert.NotNull(Find<Button>(panel, b => b.Text == "Размеры"));
    }

    [Fact]
    public void ProjectPicker_OpensTheChosenProjectForTheSession()
    {
        // A random suffix keeps the project id from clashing with other projects in the shared
        // catalog root.
        var projectId = "sw-test-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var root = Path.Combine(Cpq.Core.Workspace.LocalProjectCatalog.ProjectsRoot, "sw-tests", projectId);
        Cpq.Core.Workspace.ProjectLocalDb.CreateOrOpen(root, "sw-tests", projectId, projectId);
        // Clearing the workspace root leaves no current project, which the assertion below relies
        // on.
        Cpq.Core.Workspace.ProjectWorkspace.SetRoot(null);
        try
        {
            Assert.Null(DesktopSession.CurrentProjectId);
            Assert.True(_host.Connect(typeof(SwAddin).Assembly));
            Run("OnProject", form =>
            {
                // The second column of the picker list holds the project id.
                var row = Find<ListView>(form)!.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == projectId);
                row.Selected = true;
                form.AcceptButton.PerformClick();
                return true;
            });
            Assert.Equal(projectId, DesktopSession.CurrentProjectId);
        }
        finally
        {
            // Pooled SQLite connections can keep the project database file open; clearing the
            // pools lets the folder be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // The whole sw-tests folder is removed, not just this project.
            Directory.Delete(Path.GetDirectoryName(root)!, true);
        }
    }

    [Fact]
    public void DataManagement_KeepsPrimaryModelAndRemovedLinks()
    {
        OpenProject();
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        var library = CaptureStore.LoadLibrary("p1");
        // Both models are captured into the p1 library before the data dialog opens.
        foreach (var name in new[] { "bracket.sldprt", "plate.sldprt" })
            CaptureStore.UpsertModel(library, new SolidWorksCaptureSource(_host.Open(Model(name))).CaptureStructure("p1"));
        CaptureStore.SaveLibrary(library);

        // Selects the first row whose text starts with the model name, then clicks the named
        // button.
        void Click(Form form, string model, string button)
        {
            Find<ListView>(form)!.Items.Cast<ListViewItem>().First(i => i.Text.StartsWith(model)).Selected = true;
            Find<Button>(form, b => b.Text == button)!.PerformClick();
        }
        Run("OnData", form =>
        {
            // The plate is made the primary model, then the bracket's links are removed, in that
            // order.
            Click(form, "plate", "Сделать основной");
            Click(form, "bracket", "Удалить ссылки");
            form.Close();
            return true;
        });

        var saved = CaptureStore.LoadLibrary("p1");
        // Only the plate is left, and the library's primary path is the plate's normalised path.
        Assert.Equal("plate", Assert.Single(saved.Models).Master!.Name);
        Assert.Equal(CaptureStore.NormPath(Model("plate.sldprt")), saved.PrimaryMasterPath);
        var rows = "";
        Run("OnData", form =>
        {
            rows = string.Join("|", Find<ListView>(form)!.Items.Cast<ListViewItem>().Select(i => i.Text));
            form.Close();
            return true;
        });
        // The single remaining row carries the star mark after the name.
        Assert.Equal("plate  ★", rows);
    }

    [Fact]
    public void QueueJob_RunsAssemblyTasksOnTheWorkingCopy()
    {
        OpenProject();
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        // Five assembly tasks run in order on the working copy: a new configuration, an inserted
        // plate, a replaced plate-1, a mate and an STL export.
        WriteJob("frame.sldasm", new List<CadParameter>(), new Dictionary<string, string>(), new List<CadGenTask>
        {
            Task("CreateConfiguration", ("name", "Wide")),
            Task("InsertComponent", ("path", Model("plate.sldprt")), ("x", "0.5")),
            Task("ReplaceComponent", ("component", "plate-1"), ("path", Model("bracket.sldprt")), ("replaceAll", "false")),
            Task("CreateMates", ("entity1", "Front Plane"), ("entity2", "Top Plane"), ("mateType", "distance"), ("distance", "0.01")),
            Task("ExportAdditionalFormat", ("format", "stl")),
        });

        Assert.Equal(1, SolidWorksApplyCommands.ProcessPendingJobsSilent());

        var path = NewestWorkingCopy("frame.sldasm");
        var copy = Json(path);
        Assert.Equal("Wide", (string)copy["activeConfiguration"]!);
        var components = copy["components"]!.AsArray();
        // The replacement keeps the name plate-1 but now points at the bracket file.
        Assert.Equal(Model("bracket.sldprt"), (string)components.First(c => (string)c!["name"]! == "plate-1")!["path"]!);
        // The inserted plate becomes plate-2, and transform element 3 holds the x offset of 0.5
        // given to the insert task.
        Assert.Equal(0.5, (double)components.First(c => (string)c!["name"]! == "plate-2")!["transform"]![3]!);
        Assert.Equal("swMateDISTANCE", (string)copy["mates"]![0]!["type"]!);
        // The STL is written next to the working copy and is text STL, so its facets read "facet
        // normal".
        Assert.Contains("facet normal", File.ReadAllText(Path.ChangeExtension(path, ".stl")));
        Assert.Equal("plate.sldprt", (string)Json(Model("frame.sldasm"))["components"]![1]!["path"]!); // the master is untouched
    }

    [Fact]
    public void QueueJob_AFailedJobLeavesTheQueueSoTheNextOneRuns()
    {
        OpenProject();
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        // This job names a capture file that does not exist and has no bindings, so it must fail.
        var bad = ApplyJobIO.WritePending(new ApplyJobDocument { JobId = "job_0", ProjectId = "p1", CapturePath = Path.Combine(_tmp, "missing.json") });
        var good = WriteJob("bracket.sldprt", new List<CadParameter> { new() { Id = "len", Name = "D1@Sketch1", CadType = "dimension" } },
            new Dictionary<string, string> { ["ui:len"] = "150" });

        // The first call takes only the failing job and still counts it; the second call runs the
        // good job.
        Assert.Equal(1, SolidWorksApplyCommands.ProcessPendingJobsSilent());
        Assert.False(File.Exists(bad));
        // The failed job's result file, in DoneDir, holds the error.
        Assert.Contains("Нет Capture", File.ReadAllText(Path.Combine(ApplyJobIO.DoneDir, "job_0.apply.json.result.txt")));
        Assert.Equal(1, SolidWorksApplyCommands.ProcessPendingJobsSilent());
        Assert.False(File.Exists(good));
        Assert.Equal(150, Dimension(Json(NewestWorkingCopy("bracket.sldprt")), "Sketch1", "D1"));
    }

    [Fact]
    public void Export_PlacesTurnedAndOffsetComponents()
    {
        var outDir = Directory.CreateDirectory(Path.Combine(_tmp, "out")).FullName;
        // bracket (0, 0, 0)…(0.12, 0.04, 0.04) turned 90° about Z and moved 0.5 along X
        File.WriteAllText(Model("turned.sldasm"), """{ "type": "assembly", "components": [ { "name": "bracket-1", "path": "bracket.sldprt", "transform": [ 0, -1, 0, 0.5, 1, 0, 0, 0, 0, 0, 1, 0 ] } ] }""");
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        _host.Open(Model("turned.sldasm"));

        Run("OnExport", form =>
        {
            if (form.Text != "Экспорт") return CloseMessage(form);
            Find<TextBox>(form)!.Text = Path.Combine(outDir, "turned.cpq");
            Find<CheckBox>(form, c => c.Text.StartsWith("Открыть в Viewer"))!.Checked = false;
            Find<ComboBox>(form)!.SelectedIndex = 0; // «Z вверх»
            form.AcceptButton.PerformClick();
            return true;
        });

        var package = Cpq.Core.Archive.CpqPackage.Open(Path.Combine(outDir, "turned.cpq"));
        // Read as three rows of rotation plus offset, the transform maps (x, y, z) to (0.5 - y, x,
        // z), so the bracket's 0.12 × 0.04 × 0.04 box lands at x 0.46 to 0.5, y 0 to 0.12, z 0 to
        // 0.04.
        Assert.Equal(new[] { 0.46, 0, 0, 0.5, 0.12, 0.04 }, PipelineTests.GlbBounds(package.GlbBytes!));
    }

    [Fact]
    public void Commands_RunOnTheMessagePumpAfterTheCallbackReturns()
    {
        // Builds its own timer instead of using Run, to record when each modal window appears
        // relative to the callback returning.
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        var returned = false;
        var shownAfterReturn = new List<bool>();
        using var timer = new Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
            {
                // Records whether RunCommand had already returned when this window was seen.
                shownAfterReturn.Add(returned);
                form.Close();
            }
        };
        timer.Start();
        Assert.True(_host.App.RunCommand("OnApplyFile"));
        returned = true;
        // Pumps messages so the deferred command can run and show its window after the callback
        // has returned.
        SwHostSession.Pump(30);
        timer.Stop();
        // Exactly one window was seen, and only after the callback returned.
        Assert.Equal(new[] { true }, shownAfterReturn);
    }

    [Fact]
    public void CadApply_DrivesAComponentsDimension_ReportsAFailedSuppression()
    {
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));
        // Without plate.sldprt, the plate-1 component cannot be resolved later on.
        File.Delete(Model("plate.sldprt"));
        var work = Model("work.sldasm");
        using var apply = new SolidWorksCadApply();
        // The apply object works on a clone of the assembly, not on frame.sldasm.
        Assert.True(apply.TryClone(Model("frame.sldasm"), work, out _));
        Assert.True(apply.TryOpen(work, out _));

        // The last argument aims the dimension at the bracket-2 component instead of the assembly.
        Assert.True(apply.TrySetParameter(work, "D1@Sketch1", "150", false, out _, "bracket-2"));
        var asm = (global::SolidWorks.Interop.sldworks.AssemblyDoc)_host.App.GetOpenDocument(work);
        var bracket = ((object[])asm.GetComponents(false)).Cast<global::SolidWorks.Interop.sldworks.Component2>().First(c => c.Name2 == "bracket-2");
        var part = (global::SolidWorks.Interop.sldworks.ModelDoc2)bracket.GetModelDoc2();
        // SystemValue is in metres, so 150 entered in millimetres reads 0.15, compared to 6
        // decimal places.
        Assert.Equal(0.15, ((global::SolidWorks.Interop.sldworks.Dimension)part.Parameter("D1@Sketch1")).SystemValue, 6);

        Assert.True(apply.TrySetSuppress(work, "plate-1", true, out _));
        // Suppressing works without the file, but unsuppressing needs it, so the call fails and
        // the error names the component.
        Assert.False(apply.TrySetSuppress(work, "plate-1", false, out var error)); // plate.sldprt is gone: it can't be resolved
        Assert.Contains("plate-1", error);
    }
}
