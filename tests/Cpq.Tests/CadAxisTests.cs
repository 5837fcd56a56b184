/*
 * Runs Cpq.Cad.exe under Mono as a separate process, each time with its own temporary HOME,
 * against an in-process CadAxisServer stub seeded from example-data.json. CadHome builds that home
 * and starts the program with HOME and the XDG folders pointed into it. CadRpc speaks the
 * program's line-based JSON RPC over stdin and stdout, and a few tests click real windows through
 * xdotool instead. The tests pair a device by code, sync packs between two homes, resolve a pack
 * conflict, poll jobs and follow the connection state as the server goes away.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Cpq.Stubs.CadAxis;
using Xunit;

namespace Cpq.Tests;

/// <summary>Cpq.Cad.exe run under Mono as a user starts it, in a home folder of its own (profile, library folder, key, registry).</summary>
internal sealed class CadHome : IDisposable
{
    /// <summary>
    /// A GUID in "N" form (32 hex digits, no dashes) makes every instance its own folder, so two
    /// homes in one test never share a profile, library folder or registry.
    /// </summary>
    public string Home { get; } = Path.Combine(Path.GetTempPath(), "cpq-cad-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Follows the XDG_DATA_HOME value set in Start; tests write device-profile.json under it
    /// before the program starts so it is read at startup.
    /// </summary>
    public string DataDir => Path.Combine(Home, ".local", "share", "PlatformaCPQ");
    public string LibraryFolder => Path.Combine(Home, "Platforma CPQ");

    public CadHome() => Directory.CreateDirectory(Home);

    public Process Start(string args, params (string Name, string Value)[] env)
    {
        // The exe path is quoted so a path with spaces stays one argument; args are appended as
        // given.
        var psi = new ProcessStartInfo("mono", "\"" + CadTests.CadExe + "\" " + args)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // Every per-user path the program resolves falls inside Home once HOME and the XDG folders
        // are redirected here.
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        // Caller variables are applied last, so they may also override HOME or the XDG values set
        // above.
        foreach (var (name, value) in env) psi.EnvironmentVariables[name] = value;
        return Process.Start(psi)!;
    }

    public (int Code, string Output) Run(string args, int timeoutMs = 120_000)
    {
        using var p = Start(args);
        // Closing stdin at once gives a program that reads input end-of-file instead of leaving it
        // waiting.
        p.StandardInput.Close();
        // Both pipes are drained asynchronously before the wait; reading them one after the other
        // can stall when the unread pipe's buffer fills.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutMs))
        {
            p.Kill();
            throw new TimeoutException("Cpq.Cad.exe " + args);
        }
        // Output is stdout followed by stderr, so the order of lines between the two streams is
        // lost.
        return (p.ExitCode, stdout.Result + stderr.Result);
    }

    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        // Checks every 300 ms until the deadline and once more after it, so a condition that turns
        // true right at the deadline still counts; 10 seconds gives roughly 34 checks.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(300))
            if (condition()) return true;
        return condition();
    }

    public void Dispose()
    {
        // Errors are swallowed, for example when a killed child still holds files in the folder.
        try { Directory.Delete(Home, true); } catch { }
    }
}

/// <summary>The Electron shell's side of `Cpq.Cad.exe --electron-rpc`: one JSON line per call, the reply read back.</summary>
internal sealed class CadRpc : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Grows by one per Call so each reply line can be matched to its request.
    /// </summary>
    private int _id;

    public CadRpc(CadHome home, params (string, string)[] env)
    {
        _process = home.Start("--electron-rpc", env);
        // stderr is read and dropped by a no-op handler so the child never blocks on a full stderr
        // pipe.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
    }

    public JsonElement Call(string method, object? parms = null)
    {
        var id = ++_id;
        // Writes one line {"type":"rpc","id":n,"method":...,"params":...}; "@params" is needed
        // because params is a C# keyword, and null parameters become an empty object.
        _process.StandardInput.WriteLine(JsonSerializer.Serialize(new { type = "rpc", id, method, @params = parms ?? new { } }));
        _process.StandardInput.Flush();
        while (true)
        {
            var read = _process.StandardOutput.ReadLineAsync();
            // Each line gets 90 seconds; a null line means stdout closed, that is, the process
            // ended.
            if (!read.Wait(TimeSpan.FromSeconds(90)) || read.Result == null)
                throw new TimeoutException("no reply to " + method);
            // Plain log lines are skipped; only lines that start as a JSON object can be replies.
            if (!read.Result.StartsWith("{", StringComparison.Ordinal)) continue;
            using var doc = JsonDocument.Parse(read.Result);
            var root = doc.RootElement;
            // Lines without an id, or with another call's id, are passed over, so unrelated events
            // do not end the wait.
            if (!root.TryGetProperty("id", out var rid) || rid.GetInt32() != id) continue;
            if (root.GetProperty("event").GetString() == "rpc-error")
                throw new InvalidOperationException(root.GetProperty("error").GetString());
            // Cloned because the JsonDocument is disposed at the end of this loop pass and the
            // element would otherwise become unusable.
            return root.GetProperty("result").Clone();
        }
    }

    /// <summary>
    /// Returns null both when the property is missing and when it is not a string, so a non-null
    /// result means a string value was sent.
    /// </summary>
    public static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public void Dispose()
    {
        // Closing stdin ends the RPC loop; the process gets 15 seconds to exit before it is
        // killed.
        try { _process.StandardInput.Close(); } catch { }
        if (!_process.WaitForExit(15_000)) _process.Kill();
        _process.Dispose();
    }
}

public class CadAxisTests
{
    /// <summary>
    /// The pair code the stub data accepts; the tests expect it to pair the device into project
    /// stairs-01 of org-demo.
    /// </summary>
    private const string Code = "SES-4821-7310";

    private static CadAxisServer StartServer()
    {
        var server = new CadAxisServer(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example-data.json")));
        server.Start();
        return server;
    }

    /// <summary>
    /// Saves settings that point at the stub's BaseUrl with empty org and project, so the pair step
    /// fills them in; returns the pair reply, which holds "view", and "alert" on refusal.
    /// </summary>
    private static JsonElement Pair(CadRpc rpc, CadAxisServer server, string code = Code)
    {
        rpc.Call("saveCadSettings", new { apiBaseUrl = server.BaseUrl, orgId = "", projectId = "", deviceName = "pc-test" });
        return rpc.Call("cadSettingsAction", new { action = "pair", pairCode = code });
    }

    /// <summary>A project of its own with a captured model and one binding, as the add-in and the rules editor leave it.</summary>
    private static string OpenProjectWithCapture(CadRpc rpc, CadHome home)
    {
        // Creates the project, imports a one-node capture with the parameter Width=1000, then
        // writes a bindings file straight into the workspace, binding p_w to ui:width.
        rpc.Call("projectCreate", new { projectId = "stairs-01", displayName = "Лестница" });
        var capture = Path.Combine(home.Home, "stairs.capture.json");
        File.WriteAllText(capture, "{\"captureId\":\"cap_stairs\",\"projectId\":\"stairs-01\",\"cadSystem\":\"T-FLEX\"," +
            "\"nodes\":[{\"id\":\"n_root\",\"name\":\"Stairs\",\"kind\":\"assembly\",\"captured\":true," +
            "\"parameters\":[{\"id\":\"p_w\",\"name\":\"Width\",\"value\":\"1000\",\"unit\":\"mm\"}]}]}");
        rpc.Call("tabAction", new { tab = "capture", action = "import", filePath = capture });
        // The program chooses the workspace folder itself, so it is found by searching the home;
        // Single fails unless exactly one project.lfw.db exists.
        var workspace = Directory.GetFiles(home.Home, "project.lfw.db", SearchOption.AllDirectories).Single();
        var root = Path.GetDirectoryName(workspace)!;
        File.WriteAllText(Path.Combine(root, "bindings", "stairs-01.bindings.json"),
            "{\"projectId\":\"stairs-01\",\"captureId\":\"cap_stairs\",\"bindings\":[{\"id\":\"b1\",\"captureNodeId\":\"n_root\"," +
            "\"cadParameterId\":\"p_w\",\"paramKind\":\"dimension\",\"targetKind\":\"ui\",\"targetKey\":\"ui:width\",\"unitsPolicy\":\"model\"}]}");
        return root;
    }

    [Fact]
    public void Pair_ByCode_GivesTheDeviceItsProject_AndAnUnknownCodeIsRefused()
    {
        using var server = StartServer();
        using var home = new CadHome();
        using var rpc = new CadRpc(home);

        // First a code the stub does not know: the reply must carry an alert, and the settings
        // saved by Pair stay for the second attempt.
        var bad = Pair(rpc, server, "SES-0000");
        Assert.NotNull(CadRpc.Str(bad, "alert"));
        var ok = rpc.Call("cadSettingsAction", new { action = "pair", pairCode = Code });

        var view = ok.GetProperty("view");
        Assert.True(view.GetProperty("paired").GetBoolean());
        Assert.Equal("stairs-01", CadRpc.Str(view, "projectId"));
        Assert.Equal("org-demo", CadRpc.Str(view, "orgId"));
        // Exactly one device is registered, under the name from saveCadSettings, so the refused
        // code registered none.
        Assert.Equal("pc-test", Assert.Single(server.Devices).Name);
    }

    private static string Xdotool(string args)
    {
        // Runs xdotool to completion and returns its trimmed stdout; needs xdotool and an X
        // display.
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    /// <summary>Clicks the visible window (button) with this exact name, as a user does under Xvfb.</summary>
    private static bool Click(string name, int seconds = 15)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(500))
        {
            // Lists the ids of all visible windows (the name pattern "." matches any), one per
            // line; names are compared exactly and the list is rescanned every 500 ms.
            foreach (var window in Xdotool("search --onlyvisible --name .").Split('\n'))
            {
                if (window.Length == 0 || Xdotool("getwindowname " + window) != name) continue;
                // Moves the pointer to 8,8 inside the window and presses button 1; only the first
                // match is clicked.
                Xdotool("mousemove --window " + window + " 8 8 click 1");
                return true;
            }
        }
        return false;
    }

    [Fact]
    public void SettingsPair_WithAnEmptyCodeAndTheApiUnreachable_StoresALocalToken()
    {
        using var home = new CadHome();
        var profile = Path.Combine(home.DataDir, "CadDesktop", "device-profile.json");
        Directory.CreateDirectory(Path.GetDirectoryName(profile)!);
        // Port 0 lets the OS pick a free port; stopping the listener at once leaves a local URL
        // where nothing listens, so API calls are refused.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var deadApi = "http://localhost:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The profile has no DeviceToken; the test expects one starting with "local-" after the
        // clicks, written as indented JSON with ": " after the key.
        File.WriteAllText(profile, "{\"ApiBaseUrl\":\"" + deadApi + "\",\"OrgId\":\"org-demo\",\"ProjectId\":\"stairs-01\"}");
        using var app = home.Start("--webview-ui");
        try
        {
            // 40 seconds for the first click covers program startup.
            Assert.True(Click("Настройки", 40));
            Assert.True(Click("Привязать"));
            Assert.True(Click("OK")); // CadAxisPairCodeDialog: the code left empty
            Assert.True(Click("Отмена")); // WorkspaceWizardForm: no project folder now
            Assert.True(CadHome.WaitFor(() => File.ReadAllText(profile).Contains("\"DeviceToken\": \"local-"), 10));
        }
        finally
        {
            // Killed in finally so the GUI process never outlives the test, even when an assertion
            // fails.
            app.Kill();
        }
    }

    [Fact]
    public void Sync_SavesTheSnapshot_PushesThePack_AndAnotherDevicePullsTheCapture()
    {
        using var server = StartServer();
        using var first = new CadHome();
        string root;
        using (var rpc = new CadRpc(first))
        {
            Pair(rpc, server);
            root = OpenProjectWithCapture(rpc, first);
            var sync = rpc.Call("cadSettingsAction", new { action = "sync" });
            Assert.Contains("push ok", CadRpc.Str(sync, "toast"));
            Assert.Equal(4, sync.GetProperty("view").GetProperty("entities").GetArrayLength());
            // no edit: the next sync pushes nothing and the server's pack stays at 1; a new capture is pushed
            sync = rpc.Call("cadSettingsAction", new { action = "sync" });
            Assert.DoesNotContain("push", CadRpc.Str(sync, "toast"));
            Assert.Contains("pack 1 ", CadRpc.Str(sync.GetProperty("view"), "statusText"));
            var capture = Path.Combine(first.Home, "stairs.capture.json");
            // Changing 1000 to 1200 makes a capture different from the pushed one, so the next
            // sync pushes pack 2.
            File.WriteAllText(capture, File.ReadAllText(capture).Replace("1000", "1200"));
            rpc.Call("tabAction", new { tab = "capture", action = "import", filePath = capture });
            sync = rpc.Call("cadSettingsAction", new { action = "sync" });
            Assert.Contains("push ok", CadRpc.Str(sync, "toast"));
            Assert.Contains("pack 2 ", CadRpc.Str(sync.GetProperty("view"), "statusText"));
        }
        // The snapshot written into the workspace's sync folder holds the server's project name.
        Assert.Contains("Лестница в помещении", File.ReadAllText(Path.Combine(root, "sync", "snapshot.json")));

        using var second = new CadHome();
        using (var rpc = new CadRpc(second))
        {
            Pair(rpc, server);
            // The second device creates the same project id empty, so its sync pulls the pack and
            // the capture file appears somewhere under its home.
            rpc.Call("projectCreate", new { projectId = "stairs-01", displayName = "Лестница" });
            var sync = rpc.Call("cadSettingsAction", new { action = "sync" });
            Assert.Contains("pack pull ok", CadRpc.Str(sync, "toast"));
        }
        var pulled = Directory.GetFiles(second.Home, "stairs-01.capture.json", SearchOption.AllDirectories);
        Assert.Contains("n_root", File.ReadAllText(Assert.Single(pulled)));
    }

    [Fact]
    public void Sync_OnAStaleBasePackRev_AsksPullOrPush_AndPushOverwrites()
    {
        using var server = StartServer();
        using var first = new CadHome();
        using (var rpc = new CadRpc(first))
        {
            Pair(rpc, server);
            OpenProjectWithCapture(rpc, first);
            // The first device pushes pack 1; the second device then syncs its own capture from an
            // older base, which raises the conflict.
            rpc.Call("cadSettingsAction", new { action = "sync" });
        }

        using var second = new CadHome();
        using var rpc2 = new CadRpc(second);
        Pair(rpc2, server);
        OpenProjectWithCapture(rpc2, second);
        // PackConflictDialog: a MessageBox Yes = Pull / No = Push / Cancel, answered as a user does.
        var answer = Task.Run(() => Click("No", 30));
        var sync = rpc2.Call("cadSettingsAction", new { action = "sync" });

        Assert.True(answer.Result);
        Assert.Contains("push overwrite ok", CadRpc.Str(sync, "toast"));
        Assert.Contains("pack 2", CadRpc.Str(sync.GetProperty("view"), "statusText"));
    }

    [Fact]
    public void GetProject_PairsSyncsAndOpensTheProjectFolderInTheLibraryFolder()
    {
        using var server = StartServer();
        using var home = new CadHome();
        // An existing folder in the library folder; getProjectDialogState must list it as the only
        // davFolders entry.
        var folder = Path.Combine(home.LibraryFolder, "Лестница в помещении");
        Directory.CreateDirectory(folder);
        using var rpc = new CadRpc(home);

        var state = rpc.Call("getProjectDialogState");
        Assert.Equal(folder, Assert.Single(state.GetProperty("davFolders").EnumerateArray()).GetString());
        // Pairs and syncs with an empty selected folder; the assertions expect the project
        // database and snapshot inside that one library folder.
        var result = rpc.Call("submitGetProject", new
        {
            apiBaseUrl = server.BaseUrl, pairCode = Code, deviceName = "pc-test", orgId = "", projectId = "", selectedDavFolder = "",
        });

        Assert.True(result.GetProperty("ok").GetBoolean(), CadRpc.Str(result, "alert"));
        Assert.True(File.Exists(Path.Combine(folder, "project.lfw.db")));
        Assert.True(File.Exists(Path.Combine(folder, "sync", "snapshot.json")));
        Assert.True(rpc.Call("getAppState").GetProperty("projectOpen").GetBoolean());
    }

    [Fact]
    public void ConnectionState_IsLocalStubOnlineDisconnectedAndOfflineWhenTheServerStops()
    {
        // Not in a using block: the server is disposed midway to take the API away.
        var server = StartServer();
        using var home = new CadHome();
        Directory.CreateDirectory(Path.Combine(home.DataDir, "CadDesktop"));
        // A profile holding a "local-" token makes the state LocalStub before any pairing.
        File.WriteAllText(Path.Combine(home.DataDir, "CadDesktop", "device-profile.json"),
            "{\"ApiBaseUrl\":\"" + server.BaseUrl + "\",\"DeviceToken\":\"local-0123\"}");
        using var rpc = new CadRpc(home);

        Assert.Equal("LocalStub", CadRpc.Str(rpc.Call("getCadSettings"), "connectionState"));
        Assert.Equal("Online", CadRpc.Str(Pair(rpc, server).GetProperty("view"), "connectionState"));
        Assert.Equal("Disconnected", CadRpc.Str(rpc.Call("cadSettingsAction", new { action = "clearToken" }).GetProperty("view"), "connectionState"));
        Pair(rpc, server);
        server.Dispose();
        // Each check is a full RPC round trip; the state has up to 25 seconds to become Offline
        // after the server stops.
        Assert.True(CadHome.WaitFor(() => CadRpc.Str(rpc.Call("getCadSettings"), "connectionState") == "Offline", 25));
    }

    [Fact]
    public void Jobs_PollTakesTheDemoJob_WritesTheApplyJob_AndCompletesIt_ByHandAndOnTheTimer()
    {
        using var server = StartServer();
        using var home = new CadHome();
        // The variable is set for the child process only.
        using var rpc = new CadRpc(home, ("CAD_AXIS_CAD_CLAIMS_JOBS", "1"));
        Pair(rpc, server);
        var root = OpenProjectWithCapture(rpc, home);

        // One demo job queued and polled: the server then holds exactly one job at "partial", and
        // an apply file named plat_<jobId>.apply.json waits in pending.
        rpc.Call("cadSettingsAction", new { action = "queueDemo" });
        rpc.Call("cadSettingsAction", new { action = "pollJob" });
        var job = Assert.Single(server.Jobs);
        Assert.Equal("partial", job.Status);
        Assert.True(File.Exists(Path.Combine(home.DataDir, "CadDesktop", "apply-jobs", "pending", "plat_" + job.JobId + ".apply.json")));

        // A second demo job is not polled by hand: after the project is opened it must still reach
        // "partial" within 30 seconds.
        rpc.Call("cadSettingsAction", new { action = "queueDemo" });
        rpc.Call("projectOpen", new { root });
        Assert.True(CadHome.WaitFor(() => server.Jobs.All(j => j.Status == "partial"), 30));
    }
}
