/*
 * Runs the Cpq.Core engine in-process with no CAD host and checks its results. The areas covered
 * are capture planning, the apply runtime in simulation, preflight checks, binding remapping and
 * serialization, value and file-name resolution, the step-wise DebugSession, the generation task
 * catalog, planner and runner, and the GLB, JSX and .cpq package writers. Each test instance
 * writes a one-word master file in its own temp directory and builds the demo capture from it.
 * _computed holds resolved rule values keyed "kind:id", _entities the project entities behind
 * those keys, and DemoTasks a task map with two tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Cpq.Core.Adapters;
using Cpq.Core.Archive;
using Cpq.Core.Capture;
using Cpq.Core.Generate;
using Cpq.Core.GenerationTasks;
using Cpq.Core.Gltf;
using Cpq.Core.ModelRules;
using Cpq.Core.Models;
using Xunit;

namespace Cpq.Tests;

public sealed class CoreEngineTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cpq-core-tests-" + Guid.NewGuid().ToString("N"));
    private readonly CaptureGraph _capture;
    /// <summary>
    /// Keys take the "kind:id" form that expressions such as {ui:width} refer to; "const:c_mat"
    /// later appears as the root's resolved file name.
    /// </summary>
    private readonly Dictionary<string, string> _computed = new()
    {
        ["ui:width"] = "1100",
        ["var:v_height"] = "750",
        ["const:c_mat"] = "SteelRoot",
    };
    /// <summary>
    /// Each entity matches one key of _computed; tests take the first one or two entries to leave
    /// bindings pointing at missing entities.
    /// </summary>
    private readonly List<ProjectEntityRef> _entities = new()
    {
        new() { Kind = "ui", Id = "width", Label = "Width" },
        new() { Kind = "var", Id = "v_height", Label = "Height" },
        new() { Kind = "const", Id = "c_mat", Label = "Material" },
    };

    public CoreEngineTests()
    {
        Directory.CreateDirectory(_dir);
        var master = Path.Combine(_dir, "DemoAssembly.grb");
        // The content "master" lets tests check that runs never write to the master file.
        File.WriteAllText(master, "master");
        _capture = DemoCaptureFactory.Create("p1", master);
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { /* temp */ }
    }

    /// <summary>
    /// t_post is a NoOp for any assembly after drive; t_dims drives OverallWidth on n_root from
    /// ui:width before drive and cannot run without an ICadGenTaskHost.
    /// </summary>
    private GenerationTaskMap DemoTasks() => new()
    {
        ProjectId = "p1",
        Tasks =
        {
            new CadGenTask { Id = "t_post", Type = "NoOp", ContextKind = "typeSpecific", TargetType = "assembly", Phase = "postDrive" },
            new CadGenTask { Id = "t_dims", Type = "DriveMultipleDimensions", ComponentId = "n_root", Phase = "preDrive",
                Properties = { ["dims"] = "OverallWidth={ui:width}" } },
        },
    };

    [Fact]
    public void PlansCaptureScopesAndRunsSimulationWithStopOrContinue()
    {
        var full = CapturePlanner.Build(_capture);
        Assert.True(full.Ok);
        // The full plan orders nodes leaves first: both parts are at level 0, n_sub at 1 and
        // n_root at 2.
        Assert.Equal(new[] { "n_part_b", "n_part_a", "n_sub", "n_root" }, full.Ordered.Select(s => s.NodeId));
        Assert.Equal(new[] { 0, 0, 1, 2 }, full.Ordered.Select(s => s.LevelFromLeaves));
        // The part scope plans one node, the n_sub subtree two, root-then-children all four and an
        // explicit selection of two nodes two; an unknown node id makes the plan fail.
        Assert.Equal(1, CapturePlanner.Build(_capture, PlanScopeUtil.FromStrings("part", new[] { "n_part_a" })).NodeCount);
        Assert.Equal(2, CapturePlanner.Build(_capture, new PlanRequest { Scope = PlanScopeType.Subtree, NodeIds = { "n_sub" } }).NodeCount);
        Assert.Equal(4, CapturePlanner.Build(_capture, new PlanRequest { Scope = PlanScopeType.RootThenChildren, NodeIds = { "n_root" } }).NodeCount);
        Assert.Equal(2, CapturePlanner.Build(_capture, new PlanRequest { Scope = PlanScopeType.Selected, NodeIds = { "n_part_a", "n_part_b" } }).NodeCount);
        Assert.False(CapturePlanner.Build(_capture, new PlanRequest { Scope = PlanScopeType.Part, NodeIds = { "nope" } }).Ok);

        var bindings = BindingRemapper.CreateDemo("p1", _capture);
        // With no task host the runtime simulates, so every node ends Simulated and the outcome is
        // "success".
        var run = ApplyRuntime.Run(new ApplyRunRequest
        {
            Capture = _capture, Bindings = bindings, Plan = full, Policy = ErrorPolicy.Continue,
            ComputedValues = _computed, WorkingRoot = Path.Combine(_dir, "run"),
        });
        Assert.True(run.Ok, run.AbortReason);
        Assert.True(run.UsedSimulation);
        Assert.Equal("success", run.OutcomeStatus);
        Assert.All(run.Nodes, n => Assert.Equal(NodeApplyStatus.Simulated, n.Status));
        // The root's working copy is named after its resolved file name "SteelRoot", and its
        // marker records the applied dimension with value 1100 and a successful save.
        var rootMarker = File.ReadAllText(Path.Combine(_dir, "run", "003_SteelRoot.clone.txt"));
        Assert.Contains("APPLY Dimension OverallWidth <= ui:width value=1100", rootMarker);
        Assert.Contains("SAVE ok", rootMarker);
        Assert.Equal("master", File.ReadAllText(_capture.Master.Path));

        // A task that cannot run without a CAD host: stop policies (the self-test's Partial among them) abort, Continue goes on.
        var stop = ApplyRuntime.Run(new ApplyRunRequest { Capture = _capture, Bindings = bindings, Plan = full, Policy = ErrorPolicy.Partial, Tasks = DemoTasks() });
        Assert.False(stop.Ok);
        Assert.Equal(NodeApplyStatus.Failed, stop.Nodes.Last().Status);
        Assert.Contains("no ICadGenTaskHost", stop.AbortReason);
        // Continue records the failed t_dims in the lifecycle and still visits all four nodes.
        var cont = ApplyRuntime.Run(new ApplyRunRequest { Capture = _capture, Bindings = bindings, Plan = full, Policy = ErrorPolicy.Continue, Tasks = DemoTasks() });
        Assert.Equal(4, cont.Nodes.Count);
        Assert.Contains(cont.AllLifecycle, e => e.TaskId == "t_dims" && e.Status == "failed");
        Assert.False(ApplyRuntime.Run(new ApplyRunRequest()).Ok);
        // These runs set no WorkingRoot, so their folders are found through the result and
        // removed.
        foreach (var r in new[] { stop, cont }) Directory.Delete(r.WorkingRoot, true);
    }

    [Fact]
    public void PreflightPassesBlocksBrokenBindingsAndMissingMaster()
    {
        var bindings = BindingRemapper.CreateDemo("p1", _capture);
        // With every entity present and the master on disk the plan runs and covers all four
        // nodes.
        var ok = GeneratePreflight.Run(new PreflightInput { Capture = _capture, Bindings = bindings, Entities = _entities, RequireMasterOnDisk = true });
        Assert.True(ok.CanRun, string.Join("; ", ok.Issues.Select(i => i.Message)));
        Assert.Equal(4, ok.Plan!.NodeCount);

        // Only "width" remains, so the bindings to v_height and c_mat each raise a binding.entity
        // blocker.
        var bad = GeneratePreflight.Run(new PreflightInput { Capture = _capture, Bindings = bindings, Entities = _entities.Take(1).ToList() });
        Assert.False(bad.CanRun);
        Assert.Equal(2, bad.Issues.Count(i => i.Code == "binding.entity" && i.Severity == PreflightSeverity.Blocker));
        // With FailOnBrokenBindings off, the same two problems become warnings and the run may
        // proceed.
        var warnOnly = GeneratePreflight.Run(new PreflightInput { Capture = _capture, Bindings = bindings, Entities = _entities.Take(1).ToList(), FailOnBrokenBindings = false });
        Assert.True(warnOnly.CanRun);
        Assert.Equal(2, warnOnly.WarningCount);

        Assert.True(ApplyCadPreflight.Allow(_capture, null, out _));
        // A capture whose master path does not exist is refused, and the error names the missing
        // file.
        var moved = DemoCaptureFactory.Create("p1", Path.Combine(_dir, "gone.grb"));
        Assert.False(ApplyCadPreflight.Allow(moved, bindings, out var error));
        Assert.Contains("gone.grb", error);
        Assert.False(ApplyCadPreflight.Allow(null, null, out _));
    }

    [Fact]
    public void RemapMarksBrokenBindingsAndCaptureFilesRoundTrip()
    {
        var map = BindingRemapper.CreateDemo("p1", _capture);
        // Without the c_mat entity, its binding is marked BrokenEntity and the pass reports one
        // broken binding.
        Assert.Equal(1, BindingRemapper.Remap(map, _capture, _entities.Take(2).ToList()));
        Assert.Equal(BindingHealth.BrokenEntity, map.Bindings.Single(b => b.TargetKey == "c_mat").Health);

        // A stale parameter id is restored to "p_overall_w" from the capture, and nothing is
        // reported broken.
        map.Bindings[0].CadParameterId = "p_old";
        Assert.Equal(0, BindingRemapper.Remap(map, _capture, _entities));
        Assert.Equal("p_overall_w", map.Bindings[0].CadParameterId);
        // With both address and parameter unknown, the binding becomes BrokenCad.
        map.Bindings[0].CadAddress = "missing_address";
        map.Bindings[0].CadParameterId = "missing_param";
        Assert.Equal(1, BindingRemapper.Remap(map, _capture, null));
        Assert.Equal(BindingHealth.BrokenCad, map.Bindings[0].Health);

        var path = Path.Combine(_dir, "p1.capture.json");
        // Reading a file that does not exist yields null rather than throwing.
        Assert.Null(CaptureSerializer.ReadFile(path));
        CaptureSerializer.WriteFile(path, _capture);
        Assert.Contains("\"captureId\"", File.ReadAllText(path));
        var again = CaptureSerializer.ReadFile(path)!;
        Assert.Equal("DemoAssembly", again.Master.Name);
        Assert.Equal(_capture.Nodes.Count, again.Nodes.Count);
        var wire = CaptureSerializer.ToJsonBindings(map);
        // Health survives the JSON round trip, and a binding given without health reads back as
        // Ok.
        Assert.Equal(BindingHealth.BrokenCad, CaptureSerializer.FromJsonBindings(wire)!.Bindings[0].Health);
        Assert.Equal(BindingHealth.Ok, CaptureSerializer.FromJsonBindings("{\"bindings\":[{\"id\":\"b\"}]}")!.Bindings[0].Health);
    }

    [Fact]
    public void ResolvesRuleValuesFileNamesAndInstanceLoops()
    {
        var b = new ParamBinding { CadParameterId = "p_w", TargetKind = "var", TargetKey = "v_height" };
        // A binding with only a parameter id and target gets ParamKind "dimension", its CAD
        // address falls back to the parameter id, and its source key is "kind:key".
        BindingResolve.NormalizeLegacy(b);
        Assert.Equal(("dimension", "p_w", "var:v_height"), (b.ParamKind, BindingResolve.ResolveCadAddress(b), BindingResolve.SourceKey(b)));
        Assert.Equal("750", BindingResolve.ResolveValue(b, _computed));
        b.Expression = "{ui:width}x{var:v_height}";
        // Each {key} in the expression is replaced from the computed values:
        // "{ui:width}x{var:v_height}" gives "1100x750".
        Assert.Equal("1100x750", BindingResolve.ResolveValue(b, _computed));
        Assert.Equal(ParamKind.FileName, ParamKindUtil.Parse("Name"));
        Assert.False(ParamKindUtil.RequiresCadParameter(ParamKindUtil.Parse("fileName")));
        Assert.Equal(ParamKind.CustomProperty, ParamKindUtil.FromCadType("customProperty", "Material", "Steel"));
        Assert.True(ParamKindUtil.MatchesGroup(ParamKind.Path, RuleEntityGroup.File));

        var map = BindingRemapper.CreateDemo("p1", _capture);
        Assert.True(FileNamePolicy.TryValidateRootUnique(_capture, map, _computed, out _));
        // The reuse map ignores case; resolving n_root with the same values a second time sets the
        // reuse flag.
        var reuse = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Assert.Equal("SteelRoot", FileNamePolicy.ResolveWithReuse("n_root", map, _computed, "DemoAssembly", reuse, out var first));
        FileNamePolicy.ResolveWithReuse("n_root", map, _computed, "DemoAssembly", reuse, out var second);
        Assert.False(first);
        Assert.True(second);
        // Changing only ui:width turns reuse off, even though the name is still "SteelRoot".
        var wider = new Dictionary<string, string>(_computed) { ["ui:width"] = "1300" };
        FileNamePolicy.ResolveWithReuse("n_root", map, wider, "DemoAssembly", reuse, out var third);
        Assert.False(third);
        var clash = new Dictionary<string, string>(_computed) { ["const:c_mat"] = "frame" };
        // Resolving the root to "frame" clashes, and the error quotes "Frame".
        Assert.False(FileNamePolicy.TryValidateRootUnique(_capture, map, clash, out var clashError));
        Assert.Contains("Frame", clashError);
        var pattern = new Dictionary<string, string>(_computed) { ["const:c_mat"] = "*Pre*" };
        // A value written "*Pre*" puts "Pre" before the base name: "Pre DemoAssembly".
        Assert.Equal("Pre DemoAssembly", FileNamePolicy.ResolveWithReuse("n_root", map, pattern, "DemoAssembly", reuse, out _));

        // "*Door" replaces the base name, "*Pre*" prefixes it, and a plain value is appended after
        // it with a space.
        Assert.Equal("Door", FileNamePolicyDriveWorks.ApplyAsterisk("*Door", "Master"));
        Assert.Equal("Pre Master", FileNamePolicyDriveWorks.ApplyAsterisk("*Pre*", "Master"));
        Assert.Equal("Master Suffix", FileNamePolicyDriveWorks.ApplyAsterisk("Suffix", "Master"));

        // Delete is allowed at instance 3 of 3 but not 1 of 3; replace at 1 of 3 but not 2 of 3.
        Assert.False(InstanceLoopRules.AllowInstanceDelete(1, 3));
        Assert.True(InstanceLoopRules.AllowInstanceDelete(3, 3));
        Assert.True(InstanceLoopRules.AllowInstanceReplace(1, 3));
        Assert.False(InstanceLoopRules.AllowInstanceReplace(2, 3));
        // A "delete" action gives a skip reason at instance 1 of 2 but none at 2 of 2; an "R:"
        // replacement gives one at 2 of 2.
        Assert.NotNull(InstanceLoopRules.SkipReasonForInstance("delete", 1, 2));
        Assert.Null(InstanceLoopRules.SkipReasonForInstance("delete", 2, 2));
        Assert.NotNull(InstanceLoopRules.SkipReasonForInstance("R:Other.grb", 2, 2));
    }

    [Fact]
    public void DebugSessionStartsStepsContinuesAndStops()
    {
        // Two steps move from Start to Plan, where three tasks are planned: t_post on the two
        // assemblies and t_dims on n_root.
        var session = DebugSession.Start(_capture, BindingRemapper.CreateDemo("p1", _capture), _entities, _computed, null, DemoTasks());
        Assert.Equal(DebugPhase.Start, session.Phase);
        Assert.True(session.Preflight!.CanRun);
        Assert.Equal("1100", session.ComputedRows.First(r => r.Source == "ui:width").Computed);
        session.Step();
        session.Step();
        Assert.Equal(DebugPhase.Plan, session.Phase);
        Assert.Equal(3, session.PlannedTasks.Count);
        session.Step();
        // The remaining phase breaks stop Continue at MainDrive; once they are cleared, the n_sub
        // breakpoint stops it after both parts are applied.
        session.Continue();
        Assert.Equal(DebugPhase.MainDrive, session.Phase);
        session.PhaseBreaks.Clear();
        session.Breakpoints.Add("n_sub");
        session.Continue();
        Assert.Equal(DebugPhase.ApplyNode, session.Phase);
        Assert.Equal(2, session.AppliedNodes.Count);
        Assert.Contains("Frame", session.LastMessage);
        Assert.Contains(session.LifecycleLog, e => e.NodeId == "n_part_a" && e.Phase == GenerationPhase.PostClose);

        session.Breakpoints.Clear();
        // With no breaks, Continue reaches n_root, where t_dims has no host, so the session aborts
        // with a message naming the assembly.
        session.Continue();
        Assert.Equal(DebugPhase.Aborted, session.Phase);
        Assert.Contains("DemoAssembly", session.LastMessage);
        // The retry supplies a host, so n_root is applied again and the session moves on to
        // Aggregate.
        session.RetryCurrent(null, new RecordingHost()); // задача исправлена — упавший узел применяется заново
        Assert.Equal(DebugPhase.Aggregate, session.Phase);
        Assert.Equal(NodeApplyStatus.Simulated, session.AppliedNodes.Single(n => n.NodeId == "n_root").Status);
        foreach (var dir in session.AppliedNodes.Select(n => Path.GetDirectoryName(n.WorkingCopyPath!)).Distinct())
            Directory.Delete(dir!, true);

        // An aborted session refuses further steps, and Step returns false.
        var stopped = DebugSession.Start(_capture, BindingRemapper.CreateDemo("p1", _capture), _entities, _computed);
        stopped.Abort("user");
        Assert.Equal(DebugPhase.Aborted, stopped.Phase);
        Assert.False(stopped.Step());
    }

    private sealed class RecordingHost : ICadGenTaskHost
    {
        public List<string> Ran { get; } = new();
        /// <summary>
        /// Records each call as "task@node:phase:loop" and reports every task as ok.
        /// </summary>
        public TaskRunResult Execute(CadGenTask task, TaskRunContext ctx)
        {
            Ran.Add(task.Id + "@" + ctx.NodeId + ":" + ctx.Phase + ":" + ctx.LoopIndex);
            return new TaskRunResult { Ok = true, Status = "ok" };
        }
    }

    [Fact]
    public void GenerationTasksCatalogPlannerAndRunnerOnTaskMap()
    {
        Assert.Equal(12, TaskCatalog.All.Count);
        // The lookup matches "noop" against the NoOp type; an unknown type is still allowed in
        // PostDrive.
        Assert.NotNull(TaskCatalog.Find("noop"));
        Assert.False(TaskCatalog.IsPhaseAllowed("CreateMates", TaskPhase.PreDrive));
        Assert.True(TaskCatalog.IsPhaseAllowed("SomethingNew", TaskPhase.PostDrive));
        Assert.Equal(TaskPhase.PreClose, TaskPhaseUtil.Parse(TaskPhaseUtil.ToWire(TaskPhase.PreClose)));
        Assert.Equal(6, Enum.GetValues(typeof(TaskPhase)).Length);

        var map = DemoTasks();
        // t_dims loops twice, and t_cond's condition is false with width 1100; the map goes
        // through a JSON round trip before use.
        map.Tasks[1].LoopCount = 2;
        map.Tasks.Add(new CadGenTask { Id = "t_cond", ComponentId = "n_root", Conditions = { new TaskCondition { Kind = "expr", Expression = "ui:width==900" } } });
        var map2 = CpqJson.Deserialize<GenerationTaskMap>(CpqJson.Serialize(map))!;
        var root = _capture.Nodes.First(n => n.Id == "n_root");
        var post = TaskPlanner.PlanForNode(map2, root, TaskPhase.PostDrive, _computed);
        // t_cond sets no phase yet is planned in PostDrive after t_post, with a skip reason
        // because its condition fails.
        Assert.Equal(new[] { "t_post", "t_cond" }, post.Select(p => p.Task.Id));
        Assert.NotNull(post[1].SkipReason);
        Assert.Equal(2, TaskPlanner.PlanForNode(map2, root, TaskPhase.PreDrive, _computed).Count);

        var runner = new DefaultCadGenTaskRunner();
        // The default runner accepts an empty task but reports t_dims as failed, since dimension
        // driving needs a host.
        Assert.True(runner.Run(new CadGenTask(), new TaskRunContext()).Ok);
        Assert.Equal("failed", runner.Run(map2.Tasks[1], new TaskRunContext()).Status);

        var host = new RecordingHost();
        var run = ApplyRuntime.Run(new ApplyRunRequest
        {
            Capture = _capture, Plan = CapturePlanner.Build(_capture), Policy = ErrorPolicy.FailFast,
            Tasks = map2, TaskHost = host, ComputedValues = _computed, WorkingRoot = Path.Combine(_dir, "tasks"),
        });
        Assert.True(run.Ok, run.AbortReason);
        // The host sees only t_dims, once per loop index 1 and 2; t_post reports ok twice without
        // reaching the host, and t_cond is skipped.
        Assert.Equal(new[] { "t_dims@n_root:PreDrive:1", "t_dims@n_root:PreDrive:2" }, host.Ran);
        Assert.Equal(2, run.AllLifecycle.Count(e => e.TaskId == "t_post" && e.Status == "ok"));
        Assert.Contains(run.AllLifecycle, e => e.TaskId == "t_cond" && e.Status == "skipped");
    }

    /// <summary>
    /// A single-triangle scene: one Steel material, a three-vertex prototype and one named child
    /// instance with user data.
    /// </summary>
    private static CadSceneIR Triangle() => new()
    {
        Materials = { new DriveMaterial { Name = "Steel", Pbr = new DrivePbr { BaseColor = new[] { 0.5, 0.5, 0.5, 1 }, Metallic = 1 } } },
        Prototypes = { new CadMeshPrototype { Id = "proto_1", Geometry = new DriveGeometry { Positions = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, Triangles = new[] { 0, 1, 2 }, AppearanceName = "Steel" } } },
        Root = new DriveNode { Name = "Root", Children = new List<DriveNode> { new() { Name = "Сборка-1", Model = "proto_1", UserData = new() { ["source"] = "test" } } } },
        TriangleCount = 1,
    };

    private static JsonElement GlbJson(byte[] glb)
    {
        // Checks the GLB header: the "glTF" magic, version 2, the total length at byte 8, the
        // first chunk's length at byte 12 and the JSON chunk type at byte 16, so the JSON text
        // starts at byte 20.
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
        Assert.Equal(2, BitConverter.ToInt32(glb, 4));
        Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
        Assert.Equal(0x4E4F534A, BitConverter.ToInt32(glb, 16));
        return JsonDocument.Parse(Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12))).RootElement;
    }

    [Fact]
    public void WritesGlbJsxConvertsGltfAndRoundTripsCpqPackage()
    {
        var ir = Triangle();
        var glb = SimpleGlbWriter.FromScene(ir);
        var json = GlbJson(glb);
        // The mesh takes the prototype id, and the instance node keeps its name and carries its
        // user data as extras.
        Assert.Equal("proto_1", json.GetProperty("meshes")[0].GetProperty("name").GetString());
        var node = json.GetProperty("nodes").EnumerateArray().Single(n => n.TryGetProperty("mesh", out _));
        Assert.Equal("Сборка-1", node.GetProperty("name").GetString());
        Assert.Equal("test", node.GetProperty("extras").GetProperty("source").GetString());
        // Accessor 1 has count 3: one triangle needs three vertices or indices.
        Assert.Equal(3, json.GetProperty("accessors")[1].GetProperty("count").GetInt32());

        var jsx = BuiltinGltfJsxWriter.FromScene(ir);
        Assert.Contains("nodes['Сборка-1'].geometry", jsx);
        Assert.Contains("useGLTF('./model.glb')", jsx);

        var bin = new byte[36];
        Buffer.BlockCopy(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, bin, 0, 36);
        File.WriteAllBytes(Path.Combine(_dir, "model.bin"), bin);
        // Two buffers: a 3-byte data URI and the external 36-byte model.bin holding nine floats.
        var gltf = "{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"uri\":\"data:application/octet-stream;base64,AAEC\",\"byteLength\":3},{\"uri\":\"model.bin\",\"byteLength\":36}],"
                   + "\"bufferViews\":[{\"buffer\":0,\"byteLength\":3},{\"buffer\":1,\"byteLength\":36}]}";
        File.WriteAllText(Path.Combine(_dir, "model.gltf"), gltf);
        var converted = GltfToGlbConverter.FromFile(Path.Combine(_dir, "model.gltf"));
        // The 3-byte first buffer is padded to a 4-byte boundary, so the second bufferView starts
        // at offset 4.
        Assert.Equal(4, GlbJson(converted).GetProperty("bufferViews")[1].GetProperty("byteOffset").GetInt32());
        using (var zipStream = new MemoryStream())
        {
            // The archive leaves the stream open, and disposing it writes the zip directory before
            // ToArray is read.
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                foreach (var f in new[] { "model.gltf", "model.bin" })
                    using (var s = zip.CreateEntry("export/" + f).Open())
                        s.Write(File.ReadAllBytes(Path.Combine(_dir, f)), 0, File.ReadAllBytes(Path.Combine(_dir, f)).Length);
            }
            // Converting the same files from an "export/" folder inside a zip gives byte-identical
            // GLB output.
            Assert.Equal(converted, GltfToGlbConverter.FromZip(zipStream.ToArray()));
        }

        var pkg = new CpqPackage
        {
            Manifest = new CpqManifest { Title = "Demo", TriangleCount = 1, JsxPath = "Model.jsx", PreviewEntry = "preview/index.html" },
            Scene = new DriveScene { Root = ir.Root, Materials = ir.Materials },
            Model = new DriveModelFile { Title = "Demo", PartNumber = "PN-1" },
            GlbBytes = glb,
            JsxSource = jsx,
            ExtraFiles = { ["preview\\index.html"] = Encoding.UTF8.GetBytes("<html/>") },
        };
        var path = Path.Combine(_dir, "demo" + CpqPackage.Extension);
        pkg.Save(path);
        Assert.True(CpqPackage.IsPackageFile(path));
        var back = CpqPackage.Open(path);
        Assert.Equal(("Demo", 1, "PN-1"), (back.Manifest.Title, back.Manifest.TriangleCount, back.Model!.PartNumber));
        Assert.Equal("Сборка-1", back.Scene!.Root!.Children![0].Name);
        Assert.Equal(glb, back.GlbBytes);
        Assert.Equal(jsx, back.JsxSource);
        // The extra file stored under a backslash key reads back under a forward-slash key.
        Assert.Equal("<html/>", Encoding.UTF8.GetString(back.ExtraFiles["preview/index.html"]));
        var extracted = CpqPackage.ExtractToDirectory(path, Path.Combine(_dir, "x"));
        var manifest = File.ReadAllText(Path.Combine(extracted, "manifest.json"));
        // The extracted manifest is indented JSON with camelCase names.
        Assert.Contains("\"triangleCount\": 1", manifest);
        Assert.Equal("preview/index.html", CpqJson.Deserialize<CpqManifest>(manifest)!.PreviewEntry);

        // A NaN metallic value makes the scene unwritable, so Save must throw and the package
        // saved earlier at the same path must still open.
        var broken = new CpqPackage { Manifest = new CpqManifest { Title = "Broken" }, Scene = new DriveScene { Materials = { new DriveMaterial { Pbr = new DrivePbr { Metallic = double.NaN } } } } };
        Assert.ThrowsAny<Exception>(() => broken.Save(path)); // сцена не пишется — прежний пакет цел
        Assert.Equal("Demo", CpqPackage.Open(path).Manifest.Title);
    }

    [Fact]
    public void ConvertsGltfWithEncodedBufferNameAndWritesGlbWithoutMaterials()
    {
        File.WriteAllBytes(Path.Combine(_dir, "деталь 1.bin"), new byte[12]);
        // The buffer URI is percent-encoded, so the converter must decode it to find "деталь
        // 1.bin" on disk.
        File.WriteAllText(Path.Combine(_dir, "part.gltf"), "{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"uri\":\"" + Uri.EscapeDataString("деталь 1.bin")
            + "\",\"byteLength\":12}],\"bufferViews\":[{\"buffer\":0,\"byteLength\":12}]}");
        Assert.Equal(12, GlbJson(GltfToGlbConverter.FromFile(Path.Combine(_dir, "part.gltf"))).GetProperty("buffers")[0].GetProperty("byteLength").GetInt32());

        var ir = Triangle();
        // With no materials, each primitive must either omit its material index or point inside
        // the materials array.
        ir.Materials.Clear();
        var json = GlbJson(SimpleGlbWriter.FromScene(ir));
        var materials = json.GetProperty("materials").GetArrayLength();
        Assert.All(json.GetProperty("meshes").EnumerateArray().SelectMany(m => m.GetProperty("primitives").EnumerateArray()),
            p => Assert.True(!p.TryGetProperty("material", out var i) || i.GetInt32() < materials));
    }
}
