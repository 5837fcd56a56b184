/*
 * Drives Cpq.Cad's WinForms forms inside the test process: each test body runs on an STA thread
 * through Ui, a form or control is hosted in a shown window, buttons are found by text with a
 * recursive walk over the control tree and pressed with PerformClick. Because a click that opens a
 * dialog blocks inside that dialog's modal loop, Answer arms a WinForms timer before the click,
 * and its ticks fill in and close the dialog from inside that loop. OpenProject seeds a project
 * under the temporary profile, private state such as _map is read by reflection, and results are
 * checked by loading them back from the stores.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Cpq.Cad;
using Cpq.Core.Capture;
using Cpq.Core.GenerationTasks;
using Cpq.Core.Workspace;
using CaptureStore = Cpq.Cad.CaptureStore;
using Xunit;

namespace Cpq.Tests;

/// <summary>
/// Cpq.Cad's WinForms workbench (MainForm tabs and dialogs) in-process under Xvfb: fields set and buttons clicked
/// through the forms' own handlers; modal dialogs answered from a timer inside their modal loop, as a user would.
/// </summary>
[Collection("Workspace")]
public sealed class CadFormsTests : TempProfileTests
{
    /// <summary>
    /// Six hex characters of a GUID give each test instance its own project id, so tests sharing
    /// the profile do not see each other's projects.
    /// </summary>
    private readonly string _pid = "stairs-" + Guid.NewGuid().ToString("N").Substring(0, 6);

    public CadFormsTests() : base("cpq-forms-")
    {
    }

    [Fact]
    public void ProjectHome_CreateRefreshOpenAndDelete_ProfileAndWorkspaceFollow()
    {
        // new projects go under Documents (HOME under Mono): test.runsettings points it at a temp folder
        Assert.Contains("cpq-tests-home", LocalProjectCatalog.ProjectsRoot);
        // Set by the form's open callback, so the test can see which profile the form handed over.
        DeviceProfile? opened = null;
        Ui(() =>
        {
            var home = new ProjectHomeForm(DeviceProfileStore.Load(), p => opened = p);
            using var host = Host(home);
            // Armed before the click: Click blocks in the dialog's modal loop, and only a timer
            // started earlier can tick inside it.
            Answer(f =>
            {
                // By control order the first box is the project id and the second the display
                // name.
                var boxes = All<TextBox>(f).ToList();
                boxes[0].Text = _pid;
                boxes[1].Text = "Лестница";
                Click(f, "Создать");
            });
            Click(home, "Создать…");
            var root = ProjectWorkspace.SuggestDefaultRoot("local", _pid);
            Assert.Equal(root, opened?.WorkspaceRoot);
            Assert.True(File.Exists(Path.Combine(root, "project.lfw.db")));
            // Loaded from disk each time, so this checks the saved profile, not the form's copy.
            Assert.Equal((_pid, root), (DeviceProfileStore.Load().ProjectId, DeviceProfileStore.Load().WorkspaceRoot));

            // another project folder, opened through the folder picker
            var other = Path.Combine(Tmp, "other");
            // A second project with org7; SetProfile makes the folder picker start at it, and
            // answering OK opens it.
            ProjectLocalDb.CreateOrOpen(other, "org7", "door-7", "Дверь");
            var profile = DeviceProfileStore.Load();
            profile.WorkspaceRoot = other;
            home.SetProfile(profile);
            Answer(f => Click(f, "OK"));
            Click(home, "Открыть…");
            Assert.Equal(("door-7", "org7"), (opened!.ProjectId, opened.OrgId));
            // Both sides go through GetFullPath so equal folders written differently still compare
            // equal.
            Assert.Equal(Path.GetFullPath(other), Path.GetFullPath(DeviceProfileStore.Load().WorkspaceRoot!));

            // the list: "Обновить", then open and delete the created project from its menu
            Click(home, "Обновить");
            var list = All<ListView>(home).Single();
            // SubItems[1] holds the project id.
            var item = list.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == _pid);
            item.Selected = true;
            Menu(list, "Открыть");
            Assert.Equal(_pid, DeviceProfileStore.Load().ProjectId);

            list.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == _pid).Selected = true;
            // Answers the delete confirmation; it must be armed before the menu item opens it.
            Answer(f => Click(f, "Yes"));
            Menu(list, "Удалить…");
            // Deleting removes the folder, clears the profile's ProjectId to "" and drops the row
            // from the list.
            Assert.False(Directory.Exists(root));
            Assert.Equal("", DeviceProfileStore.Load().ProjectId);
            Assert.DoesNotContain(list.Items.Cast<ListViewItem>(), i => i.SubItems[1].Text == _pid);
        });
    }

    [Fact]
    public void Capture_ImportShowsTreeAndParams_SaveAndExportWriteTheCapture()
    {
        // No seed: the workspace has no capture, so everything shown comes from the import.
        OpenProject();
        var file = Path.Combine(Tmp, "in.capture.json");
        // The file says projectId "elsewhere"; the exported file later carries _pid, so the form
        // stores the capture under the open project.
        File.WriteAllText(file, CaptureJson());
        var export = Path.Combine(Tmp, "out.capture.json");
        Ui(() =>
        {
            var form = new CaptureForm(_pid);
            using var host = Host(form);
            Answer(f => FileDialog(f, file, "Open"));
            Click(form, "Импорт…");
            var tree = All<TreeView>(form).Single();
            // The root row is the node name plus its kind label; selecting its first child, Step,
            // lists that node's two parameters in order.
            Assert.Equal("Stairs   (сборка)", tree.Nodes[0].Text);
            tree.SelectedNode = tree.Nodes[0].Nodes[0];
            var names = All<ListView>(form).Single().Items.Cast<ListViewItem>().Select(i => i.Text + "=" + i.SubItems[1].Text);
            Assert.Equal(new[] { "Thickness=40", "Count=14" }, names);
            Assert.Equal(2, CaptureStore.Load(_pid)!.Nodes.Count);

            // The stored file is removed first so its presence afterwards proves that "Сохранить"
            // wrote it.
            File.Delete(CaptureStore.PathFor(_pid));
            Click(form, "Сохранить");
            Assert.Equal("cap-stairs", CaptureSerializer.ReadFile(CaptureStore.PathFor(_pid))!.CaptureId);

            Answer(f => FileDialog(f, export, "Save"));
            Click(form, "Экспорт…");
            Assert.Equal(_pid, CaptureSerializer.ReadFile(export)!.ProjectId);
        });
    }

    [Fact]
    public void ModelRules_FilterCreateEditReorderComputeAndSave()
    {
        OpenProject(seed: true);
        Ui(() =>
        {
            var form = new ModelRulesForm(_pid);
            using var host = Host(form);
            var grid = All<ListView>(form).Single();
            string[] Rows() => grid.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
            Assert.Equal(9, grid.Items.Count); // 5 parameters + file name and path of both nodes

            // This filter leaves the three parameters with cadType "dimension"; "thick" then
            // matches "Thickness", so the name filter ignores case.
            Click(form, "Размеры");
            Assert.Equal(new[] { "Width", "Height", "Thickness" }, Rows());
            All<TextBox>(form).First().Text = "thick";
            Assert.Equal(new[] { "Thickness" }, Rows());
            All<TextBox>(form).First().Text = "";
            Click(form, "Все");
            // Unchecking Step's tree node hides its rows; "Выбрать все" brings all nine back.
            All<TreeView>(form).Single().Nodes[0].Nodes[0].Checked = false; // Step off
            Assert.DoesNotContain("Thickness", Rows());
            Click(form, "Выбрать все");
            Assert.Equal(9, grid.Items.Count);

            // No row has an empty first column, so this deselects every row and "Создать" makes a
            // new rule.
            Select(grid, "");
            // create: the expression editor opens by itself; it is a WebView2 page (no runtime here): the user closes it,
            // and the rule's own fields work
            Answer((f => f is PropertyBuilderDialog, builder => builder.Close()),
                (f => f is RuleEditDialog, dlg =>
                {
                    var combos = All<ComboBox>(dlg).ToList(); // node, kind, cad parameter, source, units
                    combos[0].SelectedIndex = 1;                 // step · Step
                    combos[2].SelectedIndex = 0;                 // Thickness · p_t
                    combos[3].SelectedItem = "var";
                    combos[4].SelectedItem = "mm";
                    All<TextBox>(dlg).ToList()[1].Text = "thickness";
                    Click(dlg, "OK");
                }));
            Click(form, "Создать");
            // Read through reflection on each call, so it returns whatever map object the form
            // holds at that moment.
            var map = () => (BindingMap)typeof(ModelRulesForm).GetField("_map", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
            var created = map().Bindings.Single(b => b.CadParameterId == "p_t");
            // Node, target kind, key and units come from the dialog; "dimension" follows from
            // p_t's cadType.
            Assert.Equal(("step", "var", "thickness", "mm", "dimension"),
                (created.CaptureNodeId, created.TargetKind, created.TargetKey, created.UnitsPolicy, created.ParamKind));

            // edit the Width row (existing rule), then reorder and delete
            Select(grid, "Width");
            Answer(dlg => { All<TextBox>(dlg).ToList()[1].Text = "height"; Click(dlg, "OK"); });
            Click(form, "Правило");
            Assert.Equal("height", map().Bindings.Single(b => b.CadParameterId == "p_w").TargetKey);
            Select(grid, "Thickness");
            Click(form, "▲");
            // "▲" moves the Thickness rule above Width, giving p_t, p_w; "⤓" then moves it to the
            // end again.
            Assert.Equal(new[] { "p_t", "p_w" }, map().Bindings.Select(b => b.CadParameterId));
            Click(form, "⤓");
            Assert.Equal(new[] { "p_w", "p_t" }, map().Bindings.Select(b => b.CadParameterId));

            // compute against the project's entities: "thickness" is not one of them
            Click(form, "Вычислить");
            // Against the seeded entities width and height: "thickness" is neither, so
            // BrokenEntity, while Width's key, now "height", is one, so Ok.
            Assert.Equal(BindingHealth.BrokenEntity, map().Bindings.Single(b => b.CadParameterId == "p_t").Health);
            Assert.Equal(BindingHealth.Ok, map().Bindings.Single(b => b.CadParameterId == "p_w").Health);
            Select(grid, "Thickness");
            Click(form, "Удалить");
            Click(form, "Сохранить");
            Assert.Equal(new[] { "p_w" }, BindingsStore.Load(_pid)!.Bindings.Select(b => b.CadParameterId));

            // rename the file name row of Stairs: the rule stays on its row, so "Удалить" removes it
            foreach (ListViewItem i in grid.Items)
                i.Selected = i.Text == "Имя файла" && i.SubItems[1].Text.StartsWith("Stairs", StringComparison.Ordinal);
            Answer(f => { All<TextBox>(f).Single().Text = "Stairs-L"; Click(f, "OK"); });
            Click(form, "Имя…");
            Assert.Contains(map().Bindings, b => b.CadAddress == "Stairs-L");
            Click(form, "Удалить");
            Assert.DoesNotContain(map().Bindings, b => b.CadAddress == "Stairs-L");
        });
    }

    [Fact]
    public void GenerationTasks_AddLoopPropertiesConditionsCopyPasteReorderDeleteSave()
    {
        OpenProject(seed: true);
        Ui(() =>
        {
            var form = new GenerationTasksForm(_pid);
            using var host = Host(form);
            // Both lists are told apart by the type names of their items.
            var sequence = All<ListBox>(form).Single(b => b.Items.Cast<object>().Any(i => i.GetType().Name == "SeqRow"));
            var toolbox = All<ListBox>(form).Single(b => b.Items.Cast<object>().Any(i => i.GetType().Name == "ToolboxItem"));
            // Selects the phase header in the sequence and the task in the toolbox, then raises
            // the protected OnDoubleClick, which adds the task under that phase.
            void Add(string phase, string task)
            {
                sequence.SelectedIndex = RowIndex(sequence, "── " + phase);
                toolbox.SelectedIndex = RowIndex(toolbox, task);
                Raise(toolbox, "OnDoubleClick");
            }
            var context = All<ListBox>(form).Single(b => b.Items.Cast<object>().Any(i => $"{i}".StartsWith("Режим:", StringComparison.Ordinal)));
            // With the Step part as context, every added task gets ComponentId "step".
            context.SelectedIndex = RowIndex(context, "step ·"); // the tasks are the Step part's
            Add("preDrive", "Parts · Drive Multiple Dimensions");
            Add("preDrive", "Parts · Create Configuration");
            Add("postDrive", "Parts · Drive Multiple Dimensions");
            var map = () => (GenerationTaskMap)typeof(GenerationTasksForm).GetField("_map", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
            Assert.Equal(new[] { "preDrive", "preDrive", "postDrive" }, map().Tasks.Select(t => t.Phase));
            Assert.Equal(new[] { "step", "step", "step" }, map().Tasks.Select(t => t.ComponentId));

            // Loop count 3 and key=value lines separated by CRLF, the properties format the saved
            // task shows.
            sequence.SelectedIndex = RowIndex(sequence, "CreateConfiguration");
            All<NumericUpDown>(form).Single().Value = 3;
            var props = All<TextBox>(form).Single(t => t.Multiline);
            props.Text = "name=Cfg-1\r\nsuffix=_L";
            // The form takes the text on Leave; focus never moves here, so the event is raised by
            // hand.
            Raise(props, "OnLeave"); // focus moves on to the next button
            Answer(dlg =>
            {
                // The condition catalog is the list holding exactly three items; double-clicking
                // "Value equals" adds that condition.
                var catalog = All<ListBox>(dlg).Single(b => b.Items.Count == 3);
                catalog.SelectedIndex = RowIndex(catalog, "Value equals");
                Raise(catalog, "OnDoubleClick");
                // Sorted by Top so the index follows the on-screen order; the source is edited
                // again after Apply, and OK keeps the later value, so the saved source is
                // ui:height.
                var fields = All<TextBox>(dlg).OrderBy(t => t.Top).ToList(); // kind, source, expected, expression
                fields[1].Text = "ui:width";
                fields[2].Text = "900";
                Click(dlg, "Применить");
                fields[1].Text = "ui:height"; // still shown: edited on, then OK
                Click(dlg, "OK");
            });
            Click(form, "Условия");
            // "▲" moves CreateConfiguration above the first Drive task; the copy is pasted at
            // postDrive, and the saved order shows it lands after that phase's existing task, so
            // the row below the header removed next is DriveMultipleDimensions.
            Click(form, "▲");
            Click(form, "Копия");
            sequence.SelectedIndex = RowIndex(sequence, "── postDrive");
            Click(form, "Вставка");
            sequence.SelectedIndex = RowIndex(sequence, "── postDrive") + 1;
            Click(form, "Удалить");
            Click(form, "Сохранить");

            var saved = GenerationTasksStore.Load(_pid)!.Tasks;
            Assert.Equal(new[] { "CreateConfiguration@preDrive", "DriveMultipleDimensions@preDrive", "CreateConfiguration@postDrive" },
                saved.Select(t => t.Type + "@" + t.Phase));
            var cfg = saved[0];
            Assert.Equal((3, "Cfg-1", "_L"), (cfg.LoopCount, cfg.Properties["name"], cfg.Properties["suffix"]));
            Assert.Equal(("valueEquals", "ui:height", "900"), (cfg.Conditions[0].Kind, cfg.Conditions[0].SourceKey, cfg.Conditions[0].Expected));
            // The pasted copy gets a new Id but keeps the same number of conditions.
            Assert.NotEqual(cfg.Id, saved[2].Id);
            Assert.Equal(cfg.Conditions.Count, saved[2].Conditions.Count);

            // type context: a task for all parts
            Click(form, "Тип");
            context.SelectedIndex = RowIndex(context, "Все детали");
            Add("postDrive", "Parts · Create Configuration");
            Assert.Equal(("typeSpecific", "part"), (map().Tasks.Last().ContextKind, map().Tasks.Last().TargetType));
        });
    }

    [Fact]
    public void Run_PreflightSimulatedRunQueueForCadAndCadResult()
    {
        OpenProject(seed: true);
        Ui(() =>
        {
            var form = new RunForm(_pid);
            using var host = Host(form);
            // CheckedListBox derives from ListBox, so the node list is excluded to find the log.
            var log = All<ListBox>(form).Single(l => l is not CheckedListBox);
            string Log() => string.Join("\n", log.Items.Cast<object>());

            Click(form, "Проверка");
            Assert.Contains("--- План", Log());
            Assert.Contains("Stairs [assembly]", Log());

            Click(form, "Запуск (сим)");
            var lines = log.Items.Cast<object>().Select(o => o.ToString()!).ToList();
            // Exactly one "ГОТОВО" line; the text after its last " · " is the folder of the
            // simulated run.
            var done = lines.Single(l => l.StartsWith("ГОТОВО", StringComparison.Ordinal));
            Assert.Contains(lines.Take(lines.IndexOf(done)), l => l.Contains(" bindings=")); // node lines come before the summary
            var session = done.Substring(done.LastIndexOf(" · ", StringComparison.Ordinal) + 3);
            try
            {
                Assert.Contains("run_", session);
                Assert.NotEmpty(Directory.GetFiles(session, "*.clone.txt"));
            }
            finally
            {
                // Removed in finally so the run folder never outlives the test.
                Directory.Delete(session, true);
            }

            Click(form, "В очередь CAD");
            // Exactly one job file may be pending; it names the mode, project and bindings file
            // the CAD add-in should use.
            var job = Directory.GetFiles(Cpq.Core.Generate.ApplyJobIO.PendingDir, "*.apply.json").Single();
            using (var doc = JsonDocument.Parse(File.ReadAllText(job)))
            {
                Assert.Equal("run", doc.RootElement.GetProperty("mode").GetString());
                Assert.Equal(_pid, doc.RootElement.GetProperty("projectId").GetString());
                Assert.Equal(BindingsStore.PathFor(_pid), doc.RootElement.GetProperty("bindingsPath").GetString());
            }

            // the CAD add-in's turn: it answers in apply-jobs/last-result.txt
            var last = Path.Combine(Path.GetDirectoryName(Cpq.Core.Generate.ApplyJobIO.PendingDir)!, "last-result.txt");
            File.WriteAllText(last, "OK · Stairs: 1 parameter applied");
            Click(form, "Результат CAD");
            Assert.Contains("OK · Stairs: 1 parameter applied", Log());
        });
    }

    [Fact]
    public void Debug_StartStepContinueRetryStopAndQueue()
    {
        OpenProject(seed: true);
        Ui(() =>
        {
            var form = new DebugForm(_pid);
            using var host = Host(form);
            // The first label starting "Фаза:"; before "Старт" it reads "Фаза: нет сессии".
            var phase = All<Label>(form).First(l => l.Text.StartsWith("Фаза:", StringComparison.Ordinal));
            Click(form, "Старт");
            Assert.NotEqual("Фаза: нет сессии", phase.Text);
            var steps = All<ListView>(form).Single();
            Click(form, "Шаг");
            var afterStep = phase.Text;
            Click(form, "Далее");
            Assert.NotEqual(afterStep, phase.Text);
            // SubItems[2] holds the parameter name of a step.
            Assert.Contains(steps.Items.Cast<ListViewItem>(), i => i.SubItems[2].Text == "Width");
            Click(form, "Повтор");
            Click(form, "Стоп");
            // After "Стоп" the phase names Abort in any letter case.
            Assert.Contains("Abort", phase.Text, StringComparison.OrdinalIgnoreCase);

            Click(form, "В очередь CAD");
            var job = Directory.GetFiles(Cpq.Core.Generate.ApplyJobIO.PendingDir, "*.apply.json").Single();
            using var doc = JsonDocument.Parse(File.ReadAllText(job));
            Assert.Equal("debug", doc.RootElement.GetProperty("mode").GetString());
            // Without a chosen part, a queued debug job has scope "full".
            Assert.Equal("full", doc.RootElement.GetProperty("scope").GetString());

            // the checked node is the one the part scope starts from
            All<CheckedListBox>(form).Single().SetItemChecked(0, true); // Stairs [assembly]
            All<ComboBox>(form).Single().SelectedIndex = 3;              // Деталь
            Click(form, "Старт");
            var log = All<ListBox>(form).Single(l => l is not CheckedListBox);
            Assert.Contains(log.Items.Cast<object>(), l => $"{l}".EndsWith(" nodes=asm", StringComparison.Ordinal));
        });
    }

    [Fact]
    public void Settings_FieldsSaveWorkspaceFolderResetTokenViewerAndConnectionLine()
    {
        var profile = DeviceProfileStore.Load();
        // Saved before MainForm loads, so the settings dialog starts from this token.
        profile.DeviceToken = "local-0a1b"; // the local stub token: the monitor answers without the network
        DeviceProfileStore.Save(profile);
        var ws = Path.Combine(Tmp, "ws-settings");
        var code = "";
        Ui(() =>
        {
            using var main = new MainForm();
            main.Show();
            Application.DoEvents();
            // The outer timer has one step, so it is disposed before this runs; the nested Answer
            // below is then the only timer that can match the wizard.
            Answer(settings =>
            {
                var boxes = All<TextBox>(settings).ToList(); // api, device, org, project
                boxes[1].Text = "bench-1";
                boxes[2].Text = "org-5";
                boxes[3].Text = "stairs-5";
                var line = All<Label>(settings).Single(l => l.Text.StartsWith("Проверка связи:", StringComparison.Ordinal));
                // Resetting clears the saved token at once; the connection line updates later, so
                // Wait pumps messages until it does.
                Click(settings, "Сбросить токен");
                Assert.Null(DeviceProfileStore.Load().DeviceToken);
                Wait(() => line.Text == "Проверка связи: Нет device token — Pair сначала.");

                Answer(wizard =>
                {
                    All<TextBox>(wizard).Single().Text = ws;
                    Click(wizard, "Создать и продолжить");
                });
                Click(settings, "Папка проекта…");

                // Cpq.Viewer.exe stands beside the program (the tests' folder): it is started
                var before = Viewers().Select(p => p.Id).ToList();
                Click(settings, "Открыть Viewer");
                Process? viewer = null;
                Wait(() => (viewer = Viewers().FirstOrDefault(p => !before.Contains(p.Id))) != null);
                viewer!.Kill();
                Click(settings, "Готово");
            });
            Click(main, "Настройки");

            // Ask returns the typed code, or null, which becomes "".
            Answer(f => { All<TextBox>(f).Single().Text = "SES-4821-7310"; Click(f, "OK"); });
            code = CadAxisPairCodeDialog.Ask(main) ?? "";
        });
        // Read after the UI thread ends, so these are the values the settings dialog saved to
        // disk.
        var saved = DeviceProfileStore.Load();
        Assert.Equal(("bench-1", "org-5", "stairs-5", ws), (saved.DeviceName, saved.OrgId, saved.ProjectId, saved.WorkspaceRoot));
        Assert.True(File.Exists(Path.Combine(ws, "project.lfw.db")));
        Assert.Equal("SES-4821-7310", code);
    }

    // ── project input ──────────────────────────────────────────

    private string CaptureJson() => JsonSerializer.Serialize(new
    {
        captureId = "cap-stairs",
        projectId = "elsewhere",
        cadSystem = "T-FLEX",
        capturedAtUtc = "2026-12-10T20:00:00Z",
        master = new { name = "Stairs.grb", path = Master("Stairs.grb"), rev = "3" },
        nodes = new object[]
        {
            new
            {
                // Master is called while serializing, so both filePath values point at files that
                // really exist.
                id = "asm", name = "Stairs", kind = "assembly", filePath = Master("Stairs.grb"),
                parameters = new object[]
                {
                    new { id = "p_w", name = "Width", value = "900", unit = "mm", cadType = "dimension" },
                    new { id = "p_h", name = "Height", value = "2700", unit = "mm", cadType = "dimension" },
                    new { id = "p_mat", name = "Material", value = "Oak", cadType = "customProperty" },
                },
            },
            new
            {
                id = "step", parentId = "asm", name = "Step", kind = "part", filePath = Master("Step.grb"),
                parameters = new object[]
                {
                    new { id = "p_t", name = "Thickness", value = "40", unit = "mm", cadType = "dimension" },
                    new { id = "p_cnt", name = "Count", value = "14", cadType = "instance" },
                },
            },
        },
    });

    private string Master(string name)
    {
        // Writes a small text model file under Tmp/masters and returns its path.
        var path = Path.Combine(Tmp, "masters", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "T-FLEX model " + name);
        return path;
    }

    /// <summary>A project folder opened as the workbench opens it; with <paramref name="seed"/> its capture, project entities and a Width rule.</summary>
    private void OpenProject(bool seed = false)
    {
        // Both Ok and Open must be true; otherwise the store's error becomes the failure message.
        var st = ProjectLocalDb.CreateOrOpen(Path.Combine(Tmp, "ws"), "org1", _pid, "Лестница");
        Assert.True(st.Ok && st.Open, st.Error);
        if (!seed)
            return;
        // The capture is seeded under _pid, with two ui entities, width and height, and one rule
        // binding asm's p_w to ui width.
        var graph = CaptureSerializer.FromJson(CaptureJson())!;
        graph.ProjectId = _pid;
        CaptureStore.Save(graph);
        var width = new EntitySummary { Kind = "ui", Id = "width", Name = "width", Label = "Ширина" };
        var height = new EntitySummary { Kind = "ui", Id = "height", Name = "height", Label = "Высота" };
        ProjectStore.Save(new CachedProject { ProjectId = _pid, Entities = [width, height] });
        BindingsStore.Save(new BindingMap
        {
            ProjectId = _pid,
            Bindings =
            [
                new ParamBinding
                {
                    Id = "b_w", CaptureNodeId = "asm", CadParameterId = "p_w", CadAddress = "Width",
                    ParamKind = "dimension", TargetKind = "ui", TargetKey = "width", UnitsPolicy = "model",
                },
            ],
        });
    }

    // ── driving the forms ──────────────────────────────────────

    private static Form Host(Control content)
    {
        // Content is docked to fill a fixed-size window; DoEvents lets load and layout handlers
        // run before the first click.
        var form = new Form { Width = 1280, Height = 860 };
        content.Dock = DockStyle.Fill;
        form.Controls.Add(content);
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>Answers the next dialogs that open, in order, each once it is the newest visible modal form.</summary>
    private static void Answer(params Action<Form>[] steps) => Answer(steps.Select(a => ((Func<Form, bool>)(_ => true), a)).ToArray());

    /// <summary>As above; each step waits for a dialog its matcher accepts.</summary>
    private static void Answer(params (Func<Form, bool> Match, Action<Form> Act)[] steps)
    {
        // Forms open at arm time are marked seen, so only dialogs opened afterwards can be
        // answered.
        var queue = new Queue<(Func<Form, bool> Match, Action<Form> Act)>(steps);
        var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            // Takes the newest visible modal form not yet handled; when the next step's matcher
            // rejects it, the tick does nothing and waits.
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && !seen.Contains(f));
            if (form == null || !queue.Peek().Match(form))
                return;
            // Marked seen before acting, so ticks during a nested modal loop opened by the action
            // skip this form.
            seen.Add(form);
            var step = queue.Dequeue();
            // The timer is disposed when the last step is taken, before that step acts, so it
            // never ticks again.
            if (queue.Count == 0)
                timer.Dispose();
            step.Act(form);
        };
        timer.Start();
    }

    private static IEnumerable<Process> Viewers() => Process.GetProcesses().Where(p =>
    {
        // Reads the Linux /proc command line; a process that has ended or cannot be read counts as
        // no viewer.
        try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("Cpq.Viewer.exe"); }
        catch { return false; }
    });

    private static void Wait(Func<bool> condition)
    {
        // Polls every 20 ms for up to 10 seconds, pumping messages so handlers and timers on this
        // thread keep running.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "condition not met");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Mono's file dialog: the typed file name, then its Open/Save button.</summary>
    private static void FileDialog(Form dialog, string path, string button)
    {
        // The typed file name goes into the dialog's first editable drop-down combo box.
        All<ComboBox>(dialog).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Click(dialog, button);
    }

    /// <summary>
    /// Picks the first visible button whose trimmed text matches; PerformClick runs its handlers
    /// synchronously, so a dialog it opens blocks here until answered.
    /// </summary>
    private static void Click(Control root, string text) =>
        All<Button>(root).First(b => b.Text.Trim() == text && b.Visible).PerformClick();

    /// <summary>
    /// Single: the context menu must hold exactly one item with this text.
    /// </summary>
    private static void Menu(Control owner, string text) =>
        owner.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();

    private static void Select(ListView grid, string name)
    {
        // Selects every row whose first column equals name and deselects all others.
        foreach (ListViewItem i in grid.Items)
            i.Selected = i.Text == name;
    }

    private static int RowIndex(ListBox box, string prefix)
    {
        // Returns the first row whose text, after leading whitespace is trimmed, starts with the
        // prefix; a missing row throws.
        for (var i = 0; i < box.Items.Count; i++)
            if (Text(box.Items[i]).TrimStart().StartsWith(prefix, StringComparison.Ordinal))
                return i;
        throw new InvalidOperationException(prefix + " not in the list");

        static string Text(object item)
        {
            // the sequence draws its rows itself: header "── phase", task its type
            if (item.GetType().Name != "SeqRow")
                return item.ToString() ?? "";
            // Sequence rows are read through their fields: a task row gives its Type, a header row
            // "── " plus its Phase.
            var task = (CadGenTask?)item.GetType().GetField("Task")!.GetValue(item);
            return task?.Type ?? "── " + item.GetType().GetField("Phase")!.GetValue(item);
        }
    }

    private static void Raise(Control control, string method) =>
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    private static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All<Control>(c))).OfType<T>();

    private static void Ui(Action body)
    {
        Exception? error = null;
        // WinForms needs an STA thread; an exception is stored here because an exception on
        // another thread would not fail the test.
        var thread = new Thread(() =>
        {
            // as under Application.Run: awaits in the forms come back to this thread
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { body(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // A 90-second join; the message lists the forms still open, which shows the dialog no step
        // answered.
        Assert.True(thread.Join(TimeSpan.FromSeconds(90)),
            "a dialog stayed open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " " + f.Text)));
        if (error != null)
            throw new Exception(error.Message, error);
    }
}
