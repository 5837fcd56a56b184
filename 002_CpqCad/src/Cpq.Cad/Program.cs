/*
 * Works as the command-line dispatcher for the CAD desktop process. Main checks the arguments
 * against a fixed list of switches and hands off to library-folder maintenance, the Electron
 * windows, an RPC runner or the built-in self-test; with no switch it starts the Electron UI. Only
 * `--webview-ui` leads to the in-process WinForms shell. RunSelfTest runs the Core components in
 * sequence on throwaway project and capture ids: stores, planner, apply runtime, preflight,
 * naming, task planning and debug session. Each stage feeds objects it loaded or built into the
 * next, and temporary files are removed in finally blocks.
 */
using System.Text.Json;
using Cpq.Core.Capture;
using Cpq.Core.Generate;
using Cpq.Core.ModelRules;
using Cpq.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Cpq.Cad;

/// <summary>
/// Holds the entry point and a self-test that only console invocations use; it keeps no state
/// between calls.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The UI branches open WinForms windows and message boxes from this thread, and WinForms needs
    /// a single-threaded apartment for that.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Switches are matched case-insensitively and the order of the checks decides priority,
        // not the order on the command line. For example `--self-test --folder-sync` runs the
        // folder sync, because that switch is checked first.
        if (args.Any(a => string.Equals(a, "--folder-self-test", StringComparison.OrdinalIgnoreCase)))
        {
            return LibraryFolderEngine.RunSelfTest();
        }

        // Only this switch takes a value, which is the argument right after it.
        var provisionIdx = Array.FindIndex(args, a => string.Equals(a, "--folder-provision", StringComparison.OrdinalIgnoreCase));
        // If `--folder-provision` is the last argument, there is no value to pass on, so the
        // switch is ignored and the remaining checks run as if it were absent.
        if (provisionIdx >= 0 && provisionIdx + 1 < args.Length)
        {
            return LibraryFolderEngine.Provision(args[provisionIdx + 1]);
        }

        if (args.Any(a => string.Equals(a, "--folder-sync", StringComparison.OrdinalIgnoreCase)))
        {
            return LibraryFolderEngine.RunHidden();
        }

        if (args.Any(a => string.Equals(a, "--folder-ui", StringComparison.OrdinalIgnoreCase)))
        {
            // Application configuration has to be in place before any WinForms call, and on this
            // path that includes the error box below.
            ApplicationConfiguration.Initialize();
            // A successful launch returns 0 right away, so this process opens no window of its
            // own.
            if (CpqElectronLauncher.TryLaunch("folder"))
            {
                return 0;
            }

            MessageBox.Show(
                "Не удалось открыть окно папки библиотеки.\n\nПроверьте electron-runtime рядом с Cpq.Cad.exe.",
                "Платформа CPQ · CAD",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // Exit code 1 marks a failed launch here, the same value the default Electron path and
            // the self-test failures use.
            return 1;
        }

        if (args.Any(a => string.Equals(a, "--self-test", StringComparison.OrdinalIgnoreCase)))
        {
            // The self-test returns 0 on success, 1 on a failed check and 2 on an unexpected
            // exception, so scripts can tell them apart.
            return RunSelfTest();
        }

        if (args.Any(a => string.Equals(a, "--electron-rpc", StringComparison.OrdinalIgnoreCase)))
        {
            // The theme is applied before the RPC runner starts, so any WinForms UI it shows picks
            // up the shared Material styling. The runner's return value becomes the exit code.
            ApplicationConfiguration.Initialize();
            CpqTheme.ApplyGlobalMaterialTheme();
            return CadElectronRpcRunner.Run();
        }

        var useWebView = args.Any(a => string.Equals(a, "--webview-ui", StringComparison.OrdinalIgnoreCase));
        // Anything other than `--webview-ui` goes to the Electron launcher. WinForms setup is
        // deferred because a successful launch needs none of it.
        if (!useWebView)
        {
            // По умолчанию — тот же HTML UI, что в браузере (Electron).
            if (CadElectronLauncher.TryLaunchUi())
            {
                return 0;
            }

            // This point is reached only when the launch failed, and WinForms must be initialised
            // before the message box can be shown.
            ApplicationConfiguration.Initialize();
            MessageBox.Show(
                "Не удалось запустить Electron-оболочку CPQ CAD.\n\nПроверьте папку electron-runtime рядом с Cpq.Cad.exe\nили выполните scripts\\Fetch-ElectronRuntime.ps1.",
                "Платформа CPQ · CAD",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }

        // From here the process hosts its own WinForms message loop, so the global exception
        // handlers must be attached before Application.Run.
        ApplicationConfiguration.Initialize();
        // CatchException sends exceptions thrown on the UI thread to ThreadException instead of
        // ending the application, so the user sees the box below and the loop keeps running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            // The display call is guarded so that a failure while reporting cannot throw again out
            // of the exception handler.
            try
            {
                MessageBox.Show(
                    "Ошибка Платформа CPQ · CAD:\n\n" + e.Exception.Message + "\n\n" + e.Exception.GetType().Name + "\n\n" + e.Exception.StackTrace,
                    "Платформа CPQ · CAD",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch
            {
                /* ignore */
            }
        };

        // This handler catches exceptions from threads other than the UI thread, which
        // ThreadException does not see. The runtime still terminates afterwards, so the box is a
        // last report before exit.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try
            {
                // ExceptionObject is typed as object and need not be an Exception, so the text
                // falls back to its ToString when the cast gives null.
                var ex = e.ExceptionObject as Exception;
                MessageBox.Show(
                    "Критическая ошибка Платформа CPQ · CAD:\n\n" + (ex?.Message ?? e.ExceptionObject?.ToString()),
                    "Платформа CPQ · CAD",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch
            {
                /* ignore */
            }
        };

        CpqTheme.ApplyGlobalMaterialTheme();
        // The HTML shell is used only when a "cad" entry page resolves. Otherwise the native
        // MainForm is the fallback, and the resolved path is not needed here.
        if (DesktopShellAssets.TryResolveEntryHtml("cad", out _))
        {
            Application.Run(new CadShellForm());
        }
        else
        {
            Application.Run(new MainForm());
        }

        return 0;
    }

    /// <summary>
    /// Runs its checks in a strict order, because later stages reuse objects loaded by earlier
    /// ones, for example loadedCap, bindingsForPre, planFull and taskMap. The first failed check
    /// writes a FAIL line to stderr and returns 1.
    /// </summary>
    private static int RunSelfTest()
    {
        // An 8-hex-character random suffix keeps ids from clashing with real projects or with
        // other concurrent runs. The outer finally removes the project again.
        var testId = "selftest-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // The inline document is the smallest project shape that ExtractEntities has to
            // handle: a settings object plus two entities of different kinds.
            using var doc = JsonDocument.Parse(
                """
                {
                  "settings": { "cadAxis": { "enabled": true } },
                  "entities": [
                    { "kind": "ui", "id": "w1", "label": "Width" },
                    { "kind": "var", "id": "h1", "label": "Height" }
                  ]
                }
                """);
            var root = doc.RootElement;
            // Cloning gives an element that does not depend on `doc`, so the snapshot stays valid
            // after the JsonDocument is disposed at the end of the try block.
            var snap = root.Clone();
            var entities = ProjectStore.ExtractEntities(snap);
            // The fixture holds two entities, so any count below 2 means an entity was dropped.
            if (entities.Count < 2)
            {
                Console.Error.WriteLine($"FAIL: ExtractEntities expected >=2, got {entities.Count}");
                return 1;
            }

            var cached = new CachedProject
            {
                OrgId = "org-selftest",
                ProjectId = testId,
                ProjectRev = "rev-1",
                SyncedAtUtc = DateTimeOffset.UtcNow,
                Message = "self-test",
                Snapshot = snap,
                Entities = entities
            };
            // This is a round trip: save, load by id, then compare the revision and entity count
            // with what was written.
            ProjectStore.Save(cached);
            var loaded = ProjectStore.Load(testId);
            if (loaded == null)
            {
                Console.Error.WriteLine("FAIL: Load returned null");
                return 1;
            }

            if (loaded.ProjectRev != "rev-1" || loaded.Entities.Count != entities.Count)
            {
                Console.Error.WriteLine($"FAIL: round-trip mismatch rev={loaded.ProjectRev} entities={loaded.Entities.Count}");
                return 1;
            }

            // Besides the load succeeding, this checks that the store really put a file at the
            // path it reports.
            var path = ProjectStore.PathFor(testId);
            if (!File.Exists(path))
            {
                Console.Error.WriteLine("FAIL: file missing " + path);
                return 1;
            }

            Console.WriteLine("OK ProjectStore self-test");
            Console.WriteLine("  path=" + path);
            Console.WriteLine("  entities=" + loaded.Entities.Count);

            // These checks pin the status labels exactly, because other code compares them as
            // strings.
            if (ConnectionMonitor.LabelFor(ConnectionState.Online) != "ONLINE")
            {
                Console.Error.WriteLine("FAIL: Online label");
                return 1;
            }

            if (ConnectionMonitor.LabelFor(ConnectionState.LocalStub) != "LOCAL")
            {
                Console.Error.WriteLine("FAIL: LocalStub label");
                return 1;
            }

            // Exercises the local ClassifyToken helper: the "local-" prefix maps to LocalStub, and
            // an empty string maps to Disconnected.
            if (ClassifyToken("local-abc") != ConnectionState.LocalStub)
            {
                Console.Error.WriteLine("FAIL: local token classification");
                return 1;
            }

            if (ClassifyToken("") != ConnectionState.Disconnected)
            {
                Console.Error.WriteLine("FAIL: empty token classification");
                return 1;
            }

            Console.WriteLine("OK ConnectionMonitor self-test");

            // A separate random id, so the capture, bindings and job files from this stage are
            // cleaned up by the inner finally without affecting the project test.
            var capId = "captest-" + Guid.NewGuid().ToString("N")[..8];
            try
            {
                var capture = DemoCaptureFactory.Create(capId);
                // The demo capture's node tree is checked before it is saved, so a bad fixture is
                // reported as a tree error rather than as a later store or planner failure.
                if (!DemoCaptureFactory.ValidateTree(capture, out var capErr))
                {
                    Console.Error.WriteLine("FAIL: ValidateTree " + capErr);
                    return 1;
                }

                CaptureStore.Save(capture);
                // Only the node count is compared, so this confirms that no nodes are lost in the
                // round trip. Node contents are not compared.
                var loadedCap = Cpq.Core.Capture.CaptureStore.Load(capId);
                if (loadedCap == null || loadedCap.Nodes.Count != capture.Nodes.Count)
                {
                    Console.Error.WriteLine("FAIL: CaptureStore round-trip");
                    return 1;
                }

                var kids = DemoCaptureFactory.ChildrenOf(loadedCap, "n_root");
                if (kids.Count < 1)
                {
                    Console.Error.WriteLine("FAIL: ChildrenOf root empty");
                    return 1;
                }

                var wire = CaptureSerializer.ToJson(loadedCap);
                var again = CaptureSerializer.FromJson(wire);
                // The serializer round trip is checked through the master's name, which the demo
                // factory is expected to set to "DemoAssembly".
                if (again == null || again.Master.Name != "DemoAssembly")
                {
                    Console.Error.WriteLine("FAIL: CaptureSerializer");
                    return 1;
                }

                Console.WriteLine("OK CaptureStore self-test");
                Console.WriteLine("  path=" + CaptureStore.PathFor(capId));
                Console.WriteLine("  nodes=" + loadedCap.Nodes.Count);

                // The live refs use ids "width" and "v_height", and the check requires Remap to
                // report at least one broken binding against them.
                var bindMap = BindingRemapper.CreateDemo(capId, loadedCap);
                var liveRefs = new List<ProjectEntityRef>
                {
                    new() { Kind = "ui", Id = "width", Label = "Width" },
                    new() { Kind = "var", Id = "v_height", Label = "Height" }
                };
                var broken = BindingRemapper.Remap(bindMap, loadedCap, liveRefs);
                if (broken < 1)
                {
                    Console.Error.WriteLine("FAIL: expected broken entity binding");
                    return 1;
                }

                // Pointing the first binding at a parameter and address the capture does not have
                // must make Remap flag at least one binding as BrokenCad. The count this Remap
                // returns overwrites `broken` and is what gets printed.
                bindMap.Bindings[0].CadParameterId = "missing_param";
                bindMap.Bindings[0].CadAddress = "missing_address";
                broken = BindingRemapper.Remap(bindMap, loadedCap, liveRefs);
                if (!bindMap.Bindings.Any(b => b.Health == BindingHealth.BrokenCad))
                {
                    Console.Error.WriteLine("FAIL: expected BrokenCad");
                    return 1;
                }

                // The mutated map is persisted as it is, health flags included. The round trip
                // compares only the number of bindings.
                BindingsStore.Save(bindMap);
                var loadedBind = BindingsStore.Load(capId);
                if (loadedBind == null || loadedBind.Bindings.Count != bindMap.Bindings.Count)
                {
                    Console.Error.WriteLine("FAIL: BindingsStore round-trip");
                    return 1;
                }

                Console.WriteLine("OK BindingsRemapper self-test");
                Console.WriteLine("  broken=" + broken);

                try
                {
                    // The saved bindings are not needed again, because later stages build fresh
                    // demo maps, so a failed delete here is ignored.
                    BindingsStore.Clear(capId);
                }
                catch
                {
                    // ignore
                }

                // A plan with no request must cover every node exactly once and run leaves first.
                // The first step is at LevelFromLeaves 0 and the root "n_root" comes last.
                var planFull = CapturePlanner.Build(loadedCap);
                if (!planFull.Ok || planFull.Ordered.Count != loadedCap.Nodes.Count)
                {
                    Console.Error.WriteLine("FAIL: planner full " + planFull.Error);
                    return 1;
                }

                if (planFull.Ordered.Last().NodeId != "n_root")
                {
                    Console.Error.WriteLine("FAIL: root should be last, got " + planFull.Ordered.Last().NodeId);
                    return 1;
                }

                if (planFull.Ordered.First().LevelFromLeaves != 0)
                {
                    Console.Error.WriteLine("FAIL: first step should be leaf level 0");
                    return 1;
                }

                // With Part scope, only the listed node is planned, so its own children are not
                // pulled in.
                var partPlan = CapturePlanner.Build(loadedCap, new PlanRequest
                {
                    Scope = PlanScopeType.Part,
                    NodeIds = { "n_part_a" }
                });
                if (!partPlan.Ok || partPlan.NodeCount != 1)
                {
                    Console.Error.WriteLine("FAIL: part scope");
                    return 1;
                }

                // Subtree scope includes the node and everything under it, and the demo subtree at
                // "n_sub" must give exactly 2 nodes.
                var subPlan = CapturePlanner.Build(loadedCap, new PlanRequest
                {
                    Scope = PlanScopeType.Subtree,
                    NodeIds = { "n_sub" }
                });
                if (!subPlan.Ok || subPlan.NodeCount != 2)
                {
                    Console.Error.WriteLine("FAIL: subtree expected Frame+SidePanel, got " + subPlan.NodeCount);
                    return 1;
                }

                var selPlan = CapturePlanner.Build(loadedCap, new PlanRequest
                {
                    Scope = PlanScopeType.Selection,
                    NodeIds = { "n_part_a", "n_part_b" }
                });
                // Selection is checked with "at least 2" rather than an exact count, so the
                // planner may add nodes beyond the two selected.
                if (!selPlan.Ok || selPlan.NodeCount < 2)
                {
                    Console.Error.WriteLine("FAIL: selection scope count=" + selPlan.NodeCount + " err=" + selPlan.Error);
                    return 1;
                }

                // Only "ui:width" is supplied, with the value "1", under the Partial policy. The
                // run is expected to count as Ok while reporting itself as partial, with
                // OutcomeStatus "partial".
                var applyPart = ApplyRuntime.Run(new ApplyRunRequest
                {
                    Capture = loadedCap,
                    Bindings = BindingRemapper.CreateDemo(capId, loadedCap),
                    Plan = partPlan,
                    Policy = ErrorPolicy.Partial,
                    ComputedValues = new Dictionary<string, string>
                    {
                        ["ui:width"] = "1"
                    }
                });
                if (!applyPart.Ok || !applyPart.IsPartial || applyPart.OutcomeStatus != "partial")
                {
                    Console.Error.WriteLine("FAIL: part apply should be partial status=" + applyPart.OutcomeStatus);
                    return 1;
                }

                try
                {
                    // Each apply run leaves a working directory behind, and deleting it keeps
                    // repeated self-tests from piling up temporary trees.
                    Directory.Delete(applyPart.WorkingRoot, true);
                }
                catch
                {
                    // ignore
                }

                Console.WriteLine("OK CapturePlanner self-test");
                Console.WriteLine("  full order=" + string.Join(" → ", planFull.Ordered.Select(s => s.Name)));
                Console.WriteLine("  selection nodes=" + selPlan.NodeCount + " partialApply=" + applyPart.OutcomeStatus);

                var preEntities = new List<ProjectEntityRef>
                {
                    new() { Kind = "ui", Id = "width", Label = "Width" },
                    new() { Kind = "var", Id = "v_height", Label = "Height" },
                    new() { Kind = "const", Id = "c_mat", Label = "Material" }
                };
                var bindingsForPre = BindingRemapper.CreateDemo(capId, loadedCap);
                // With all three referenced entities present, warnings alone must not block a run,
                // so CanRun has to be true even with FailOnBrokenBindings set.
                var pre = GeneratePreflight.Run(new PreflightInput
                {
                    Capture = loadedCap,
                    Bindings = bindingsForPre,
                    Entities = preEntities,
                    FailOnBrokenBindings = true
                });
                // The issue list is printed only on failure, so the cause of the block is visible.
                if (!pre.CanRun)
                {
                    Console.Error.WriteLine("FAIL: preflight should allow demo with warnings");
                    foreach (var i in pre.Issues)
                    {
                        Console.Error.WriteLine("  " + i.Code + ": " + i.Message);
                    }

                    return 1;
                }

                // The same bindings with only "width" available must leave some bindings
                // unresolved. With FailOnBrokenBindings set, that must stop the run with at least
                // one error.
                var preBad = GeneratePreflight.Run(new PreflightInput
                {
                    Capture = loadedCap,
                    Bindings = bindingsForPre,
                    Entities = new List<ProjectEntityRef>
                    {
                        new() { Kind = "ui", Id = "width", Label = "Width" }
                    },
                    FailOnBrokenBindings = true
                });
                if (preBad.CanRun || preBad.ErrorCount < 1)
                {
                    Console.Error.WriteLine("FAIL: preflight should block broken bindings");
                    return 1;
                }

                Console.WriteLine("OK GeneratePreflight self-test");
                Console.WriteLine("  warnings=" + pre.WarningCount + " blockedErrors=" + preBad.ErrorCount);

                // Keys have the form "kind:id", matching the entity refs above, for example
                // "ui:width" for Kind "ui" and Id "width".
                var computed = new Dictionary<string, string>
                {
                    ["ui:width"] = "1100",
                    ["var:v_height"] = "750",
                    ["const:c_mat"] = "SteelRoot"
                };
                if (!FileNamePolicy.TryValidateRootUnique(loadedCap, bindingsForPre, computed, out var rootErr))
                {
                    Console.Error.WriteLine("FAIL: root fileName " + rootErr);
                    return 1;
                }

                // The reuse map is shared between calls and compares keys case-insensitively. The
                // second call for "n_part_a" must report reuse and return the same name as the
                // first.
                var reuse = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var sideA = FileNamePolicy.ResolveWithReuse("n_part_a", bindingsForPre, computed, "SidePanel", reuse, out var reusedA);
                var sideB = FileNamePolicy.ResolveWithReuse("n_part_a", bindingsForPre, computed, "SidePanel", reuse, out var reusedB);
                // The expected ApplyAsterisk results: "*Door" gives "Door", "*Pre*" gives "Pre
                // Master", and plain "Suffix" gives "Master Suffix", all with "Master" as the
                // second argument.
                var dwStar = FileNamePolicyDriveWorks.ApplyAsterisk("*Door", "Master");
                var dwPre = FileNamePolicyDriveWorks.ApplyAsterisk("*Pre*", "Master");
                var dwSuf = FileNamePolicyDriveWorks.ApplyAsterisk("Suffix", "Master");
                if (dwStar != "Door" || dwPre != "Pre Master" || dwSuf != "Master Suffix")
                {
                    Console.Error.WriteLine("FAIL: DriveWorks asterisk semantics");
                    return 1;
                }

                if (!reusedB || sideA != sideB)
                {
                    Console.Error.WriteLine("FAIL: intelligent naming reuse");
                    return 1;
                }

                // These are (loop, total) pairs. Delete must be refused on loop 1 of 3 and allowed
                // on 3 of 3, and replace must be allowed on loop 1 of 3 and refused on 2 of 3.
                if (InstanceLoopRules.AllowInstanceDelete(1, 3))
                {
                    Console.Error.WriteLine("FAIL: delete should be last loop only");
                    return 1;
                }

                if (!InstanceLoopRules.AllowInstanceDelete(3, 3))
                {
                    Console.Error.WriteLine("FAIL: delete allowed on last loop");
                    return 1;
                }

                if (!InstanceLoopRules.AllowInstanceReplace(1, 3) || InstanceLoopRules.AllowInstanceReplace(2, 3))
                {
                    Console.Error.WriteLine("FAIL: replace first-loop rule");
                    return 1;
                }

                // The preview is built for the root node, and the check looks only for the literal
                // markers "paramKind" and "fileName" in the returned HTML.
                var rulesHtml = ModelRulesPreviewHtml.Build(
                    loadedCap,
                    bindingsForPre.Bindings,
                    loadedCap.Nodes.First(n => n.Id == "n_root"),
                    computed);
                if (!rulesHtml.Contains("paramKind", StringComparison.Ordinal) ||
                    !rulesHtml.Contains("fileName", StringComparison.Ordinal))
                {
                    Console.Error.WriteLine("FAIL: Model Rules preview HTML missing kinds");
                    return 1;
                }

                Console.WriteLine("OK ModelRules self-test");

                var taskMap = GenerationTasksStore.CreateDemo(capId, loadedCap.CaptureId);
                // Adds a model-specific NoOp task on the root for the postDrive phase, so the
                // planner has a second kind of task to order against the demo map's tasks.
                taskMap.Tasks.Add(new Cpq.Core.GenerationTasks.CadGenTask
                {
                    Id = "t_model",
                    Type = "NoOp",
                    ContextKind = "modelSpecific",
                    ComponentId = "n_root",
                    Phase = "postDrive"
                });
                var rootNode = loadedCap.Nodes.First(n => n.Id == "n_root");
                // Planning for the root at PostDrive must return at least 2 tasks, with a
                // typeSpecific task first and ahead of the model-specific one.
                var planned = Cpq.Core.GenerationTasks.TaskPlanner.PlanForNode(
                    taskMap,
                    rootNode,
                    Cpq.Core.GenerationTasks.TaskPhase.PostDrive,
                    computed);
                if (planned.Count < 2 || planned[0].Task.ContextKind != "typeSpecific")
                {
                    Console.Error.WriteLine("FAIL: TaskPlanner order typeSpecific first, got " +
                        string.Join(",", planned.Select(p => p.Task.ContextKind)));
                    return 1;
                }

                // EvaluateConditions signals a skip with a non-null result, so null here means the
                // task would wrongly run. "missing:key" has no entry in `computed`, so
                // valueNotEmpty must skip.
                if (Cpq.Core.GenerationTasks.TaskPlanner.EvaluateConditions(
                        new Cpq.Core.GenerationTasks.CadGenTask
                        {
                            Type = "NoOp",
                            Conditions =
                            {
                                new Cpq.Core.GenerationTasks.TaskCondition { Kind = "valueNotEmpty", SourceKey = "missing:key" }
                            }
                        },
                        computed) == null)
                {
                    Console.Error.WriteLine("FAIL: condition should skip");
                    return 1;
                }

                if (Cpq.Core.GenerationTasks.TaskPlanner.EvaluateConditions(
                        new Cpq.Core.GenerationTasks.CadGenTask
                        {
                            Type = "NoOp",
                            Conditions =
                            {
                                new Cpq.Core.GenerationTasks.TaskCondition
                                {
                                    // "ui:width" holds "1100" in `computed`, which differs from
                                    // "nope", so valueEquals must skip.
                                    Kind = "valueEquals",
                                    SourceKey = "ui:width",
                                    Expected = "nope"
                                }
                            }
                        },
                        computed) == null)
                {
                    Console.Error.WriteLine("FAIL: valueEquals should skip");
                    return 1;
                }

                Console.WriteLine("OK TaskPlanner self-test · planned=" + planned.Count);

                // A full plan with tasks but no CAD host must not report success, must leave the
                // master untouched and must still log at least 10 lifecycle events and create a
                // working root.
                var appliedNoHost = Cpq.Core.Generate.ApplyRuntime.Run(new Cpq.Core.Generate.ApplyRunRequest
                {
                    Capture = loadedCap,
                    Bindings = bindingsForPre,
                    Plan = planFull,
                    Policy = Cpq.Core.Generate.ErrorPolicy.Partial,
                    Tasks = taskMap,
                    ComputedValues = computed
                });
                if (appliedNoHost.Ok)
                {
                    Console.Error.WriteLine("FAIL: apply stub must not report success without host");
                    return 1;
                }

                if (!appliedNoHost.MasterUntouched)
                {
                    Console.Error.WriteLine("FAIL: apply stub must leave master untouched");
                    return 1;
                }

                if (appliedNoHost.AllLifecycle.Count < 10)
                {
                    Console.Error.WriteLine("FAIL: expected lifecycle events, got " + appliedNoHost.AllLifecycle.Count);
                    return 1;
                }

                if (!Directory.Exists(appliedNoHost.WorkingRoot))
                {
                    Console.Error.WriteLine("FAIL: working root missing");
                    return 1;
                }

                try
                {
                    Directory.Delete(appliedNoHost.WorkingRoot, true);
                }
                catch
                {
                    // ignore
                }

                Console.WriteLine("OK ApplyRuntime self-test");
                Console.WriteLine("  session=" + appliedNoHost.SessionId + " nodes=" + appliedNoHost.Nodes.Count +
                                " lifecycle=" + appliedNoHost.AllLifecycle.Count);

                // The session starts with the shared capture, bindings, entities, values and task
                // map. The fifth argument is passed as null.
                var session = Cpq.Core.Generate.DebugSession.Start(
                    loadedCap,
                    bindingsForPre,
                    preEntities,
                    computed,
                    null,
                    taskMap);
                if (session.Phase != Cpq.Core.Generate.DebugPhase.Start)
                {
                    Console.Error.WriteLine("FAIL: debug start phase");
                    return 1;
                }

                // The phases are reached by a fixed number of steps: two to get a valid plan, one
                // more to reach PreDrive, two more to get planned tasks, and two more to get at
                // least one applied node.
                session.Step();
                session.Step();
                if (session.Plan == null || !session.Plan.Ok)
                {
                    Console.Error.WriteLine("FAIL: debug plan");
                    return 1;
                }

                session.Step();
                if (session.Phase != Cpq.Core.Generate.DebugPhase.PreDrive)
                {
                    Console.Error.WriteLine("FAIL: expected PreDrive, got " + session.Phase);
                    return 1;
                }

                session.Step();
                session.Step();
                if (session.PlannedTasks.Count < 1)
                {
                    Console.Error.WriteLine("FAIL: planned tasks empty");
                    return 1;
                }

                session.Step();
                session.Step();
                if (session.AppliedNodes.Count < 1)
                {
                    Console.Error.WriteLine("FAIL: debug apply step");
                    return 1;
                }

                // With every phase break and breakpoint cleared, Continue runs through to the end,
                // and without a host the session has to end as Aborted.
                session.PhaseBreaks.Clear();
                session.Breakpoints.Clear();
                session.Continue();
                if (session.Phase != Cpq.Core.Generate.DebugPhase.Aborted)
                {
                    Console.Error.WriteLine("FAIL: debug without host should abort, got " + session.Phase + " " + session.LastMessage);
                    return 1;
                }

                // WritePending returns the path of the job file it wrote, and the check is only
                // that the file exists, after which it is deleted.
                var jobPath = Cpq.Core.Generate.ApplyJobIO.WritePending(new Cpq.Core.Generate.ApplyJobDocument
                {
                    ProjectId = capId,
                    CapturePath = CaptureStore.PathFor(capId),
                    Mode = "debug"
                });
                if (!File.Exists(jobPath))
                {
                    Console.Error.WriteLine("FAIL: apply job not written");
                    return 1;
                }

                try
                {
                    File.Delete(jobPath);
                }
                catch
                {
                    // ignore
                }

                Console.WriteLine("OK DebugSession self-test");
                Console.WriteLine("  appliedNodes=" + session.AppliedNodes.Count + " rows=" + session.ComputedRows.Count +
                                " plannedTasks=" + session.PlannedTasks.Count);
            }
            finally
            {
                try
                {
                    // Runs after both success and failure in this stage, so the capture written
                    // under capId is removed.
                    CaptureStore.Clear(capId);
                }
                catch
                {
                    // ignore
                }
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Any exception thrown by the stages above lands here, and it is printed in full with
            // code 2 so it is not mixed up with a failed check.
            Console.Error.WriteLine("FAIL: " + ex);
            return 2;
        }
        finally
        {
            try
            {
                // The project cache file is removed after every outcome. A cleanup error is
                // ignored so it cannot change the exit code.
                ProjectStore.Clear(testId);
            }
            catch
            {
                // ignore cleanup failure
            }
        }
    }

    /// <summary>
    /// Maps a token to a connection state: null, empty or whitespace gives Disconnected, a "local-"
    /// prefix in any case gives LocalStub, and anything else gives Offline. It never returns
    /// Online.
    /// </summary>
    private static ConnectionState ClassifyToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return ConnectionState.Disconnected;
        }

        if (token.StartsWith("local-", StringComparison.OrdinalIgnoreCase))
        {
            return ConnectionState.LocalStub;
        }

        return ConnectionState.Offline;
    }
}
