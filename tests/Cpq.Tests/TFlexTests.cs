/*
 * Checks the T-FLEX plug-in against a small JSON model written by the constructor: a panel with
 * two variables, a visible and a hidden extrusion, and one fragment. Tests cover the plug-in's
 * commands, export to a .cpq package, capture of variables and fragments, queued apply jobs
 * including failing ones, parameter writes into a fragment file, and tasks T-FLEX cannot run.
 * Queue tests open a local project, write capture, bindings and a pending job, then call the
 * silent processor and check the done folder and the newest working copy. Temp folders come from
 * TempProfileTests.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Cpq.Core.Adapters;
using Cpq.Core.Capture;
using Cpq.Core.Generate;
using Cpq.Core.GenerationTasks;
using Cpq.Core.Models;
using Cpq.Core.Pipeline;
using Cpq.TFlex.Addin;
using Xunit;

namespace Cpq.Tests;

/// <summary>T-FLEX plug-in jobs against the T-FLEX stand-in (stubs/TFlex).</summary>
[Collection("TFlex")]
public sealed class TFlexTests : TempProfileTests
{
    private readonly string _model;

    public TFlexTests() : base("cpq-tf-")
    {
        // The model is rewritten for each test, so tests that change it never affect each other.
        _model = Path.Combine(Tmp, "panel.grb");
        File.WriteAllText(_model, """
            {"variables":[{"name":"width","expression":"120","external":true},{"name":"height","expression":"40"}],
             "operations":[{"name":"Плита","type":"Extrusion","box":["width","height","10"]},
                           {"name":"Ребро","type":"Extrusion","visible":false,"box":["10","height","30"]}],
             "fragments":[{"name":"Опора","filePath":"support.grb"}]}
            """);
    }

    [Fact]
    public void LoadPlugin_RegistersItsCommands()
    {
        var plugin = new CpqTFlexPluginFactory().CreateInstance();
        plugin.Load();
        Assert.Equal("Платформа CPQ", plugin.ToolbarCaption);
        // The four command captions must appear in this order.
        Assert.Equal(new[] { "Захват модели", "Применить", "Очередь CAD", "Экспорт .cpq" }, plugin.Commands.Values);
    }

    [Fact]
    public void Export_PackageHoldsTheVisibleBodiesTriangles()
    {
        var doc = global::TFlex.Application.OpenDocument(_model);
        // Runs the export pipeline on the T-FLEX adapter and writes panel.cpq to the temp folder.
        var result = new ExportPipeline(new TFlexCadAdapter(doc), null, _ => null)
            .Run(new ExportOptions { OutputPath = Path.Combine(Tmp, "panel.cpq"), Title = "panel" }, null);
        doc.Close();

        Assert.True(result.Success, result.ErrorSummary);
        using var zip = ZipFile.OpenRead(result.ArchivePath);
        // Only the visible extrusion is exported; a box has 6 faces of 2 triangles, which gives
        // 12, and the hidden rib adds none.
        Assert.Equal(12, (int)JsonNode.Parse(zip.GetEntry("manifest.json")!.Open())!["triangleCount"]!);
        using var glb = new BinaryReader(zip.GetEntry("model.glb")!.Open());
        // The GLB entry must begin with the binary glTF magic word.
        Assert.Equal(0x46546C67u, glb.ReadUInt32());
    }

    [Fact]
    public void Capture_RootHoldsVariablesAndFragmentsAreChildren()
    {
        var doc = global::TFlex.Application.OpenDocument(_model);
        var graph = new TFlexCaptureSource(doc).CaptureStructure("p1");
        doc.Close();

        Assert.Equal("T-FLEX", graph.CadSystem);
        Assert.Equal(_model, graph.Master.Path);
        // The root node holds both variables in file order, with width's expression as its value.
        Assert.Equal(new[] { "width", "height" }, graph.Nodes[0].Parameters.Select(p => p.Name));
        Assert.Equal("120", graph.Nodes[0].Parameters[0].Value);
        // The fragment becomes the second node, a child of the root.
        Assert.Equal(("fragment", "n_root"), (graph.Nodes[1].Kind, graph.Nodes[1].ParentId));
    }

    [Fact]
    public void QueueJob_SetsVariablesRunsDimensionTaskAndMovesJobToDone()
    {
        DesktopSession.OpenLocalProject(Path.Combine(Tmp, "projects", "p1"), "org1", "p1", "P1");
        var doc = global::TFlex.Application.OpenDocument(_model);
        var graph = new TFlexCaptureSource(doc).CaptureStructure("p1");
        doc.Close();
        var bindings = new BindingMap { ProjectId = "p1", CaptureId = graph.CaptureId };
        // Only width is bound; height is driven by the task below.
        bindings.Bindings.Add(new ParamBinding { Id = "b1", CaptureNodeId = "n_root", CadParameterId = "width", TargetKind = "ui", TargetKey = "width", Health = BindingHealth.Bound });
        var capturePath = Path.Combine(Tmp, "capture.json");
        var bindingsPath = Path.Combine(Tmp, "bindings.json");
        CaptureSerializer.WriteFile(capturePath, graph);
        File.WriteAllText(bindingsPath, CaptureSerializer.ToJsonBindings(bindings));
        var task = new CadGenTask { Id = "t1", Type = "DriveMultipleDimensions", ComponentId = "n_root", Phase = "postDrive" };
        // The placeholder refers to the computed value ui:width, so height takes whatever width is
        // given.
        task.Properties["Dim.height"] = "{ui:width}";
        var job = ApplyJobIO.WritePending(new ApplyJobDocument
        {
            ProjectId = "p1", CapturePath = capturePath, BindingsPath = bindingsPath,
            ComputedValues = new Dictionary<string, string> { ["ui:width"] = "200" }, Tasks = new List<CadGenTask> { task }
        });

        // One job is processed silently.
        Assert.Equal(1, TFlexApplyCommands.ProcessPendingJobsSilent());

        var done = Path.Combine(ApplyJobIO.DoneDir, Path.GetFileName(job));
        Assert.True(File.Exists(done) && !File.Exists(job));
        Assert.Contains("Применение выполнено", File.ReadAllText(done + ".result.txt"));
        var copy = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "PlatformaCPQ", "CadDesktop", "sessions"))
            .GetFiles("*_panel.grb", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc).First();
        var vars = JsonNode.Parse(File.ReadAllText(copy.FullName))!["variables"]!.AsArray();
        // Width gets 200 through its binding, and height gets the same 200 through the task's
        // placeholder.
        Assert.Equal(new[] { "200", "200" }, vars.Select(v => (string)v!["expression"]!));
        // The master file still has width 120; only the working copy changed.
        Assert.Contains("120", File.ReadAllText(_model));
    }

    [Fact]
    public void QueueJob_ThatFailsIsMarkedDoneWithItsErrorAndTheQueueMovesOn()
    {
        DesktopSession.OpenLocalProject(Path.Combine(Tmp, "projects", "p1"), "org1", "p1", "P1");
        File.WriteAllText(Path.Combine(Tmp, "bad.capture.json"), "{ not a capture");
        // job_1 names a capture file that does not exist, while job_2's file exists but holds text
        // that does not parse.
        ApplyJobIO.WritePending(new ApplyJobDocument { JobId = "job_1", ProjectId = "p1", CapturePath = Path.Combine(Tmp, "missing.capture.json") });
        ApplyJobIO.WritePending(new ApplyJobDocument { JobId = "job_2", ProjectId = "p1", CapturePath = Path.Combine(Tmp, "bad.capture.json") });

        // Each call handles one job: 1 for job_1, 1 for job_2, and 0 once the queue is empty.
        var rounds = new[] { TFlexApplyCommands.ProcessPendingJobsSilent(), TFlexApplyCommands.ProcessPendingJobsSilent(), TFlexApplyCommands.ProcessPendingJobsSilent() };

        Assert.Equal(new[] { 1, 1, 0 }, rounds);
        Assert.Empty(Directory.GetFiles(ApplyJobIO.PendingDir));
        // Each failure writes its own message into the job's result file.
        Assert.Contains("Нет Capture", File.ReadAllText(Path.Combine(ApplyJobIO.DoneDir, "job_1.apply.json.result.txt")));
        Assert.Contains("Не удалось разобрать Capture", File.ReadAllText(Path.Combine(ApplyJobIO.DoneDir, "job_2.apply.json.result.txt")));
    }

    [Fact]
    public void SetParameter_OnAFragment_IsSavedWithTheDocumentAndClosedAfterwards()
    {
        var support = Path.Combine(Tmp, "support.grb");
        File.WriteAllText(support, """{"variables":[{"name":"depth","expression":"30"},{"name":"length","expression":"200"}]}""");
        global::TFlex.Model.Document fragment;
        using (var apply = new TFlexCadApply())
        {
            Assert.True(apply.TryOpen(_model, out var err), err);
            // The last argument names the fragment, so depth and length are written into
            // support.grb rather than the panel.
            Assert.True(apply.TrySetParameter(_model, "depth", "50", false, out err, "Опора"), err);
            Assert.True(apply.TrySetParameter(_model, "length", "250", false, out err, "Опора"), err);
            // Opened before saving, so it can be checked whether this document instance is still
            // open afterwards.
            fragment = global::TFlex.Application.OpenDocument(support);
            Assert.True(apply.TrySave(_model, out err), err);
        }

        var vars = JsonNode.Parse(File.ReadAllText(support))!["variables"]!.AsArray();
        Assert.Equal(new[] { "50", "250" }, vars.Select(v => (string)v!["expression"]!));
        // Reopening gives a new object, so the instance opened before saving no longer counts as
        // the open document.
        var reopened = global::TFlex.Application.OpenDocument(support);
        reopened.Close();
        Assert.NotSame(fragment, reopened);
    }

    [Fact]
    public void TaskHost_FailsHonestlyWhereTFlexHasNoSupport()
    {
        var ctx = new TaskRunContext { CadApply = new TFlexCadApply(), WorkingCopyPath = _model };
        // Balloon tasks are drawing tasks and report not Ok here.
        Assert.False(new TFlexCadGenTaskHost().Execute(new CadGenTask { Type = "AutoBalloonView" }, ctx).Ok);
        var drive = new CadGenTask { Type = "DriveMultipleDimensions" };
        // A drive task with no Dim.* properties fails with a detail that says no dimensions were
        // given.
        Assert.Contains("no dimensions", new TFlexCadGenTaskHost().Execute(drive, ctx).Detail);
    }
}
