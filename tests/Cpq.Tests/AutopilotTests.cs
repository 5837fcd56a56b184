using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Cpq.Autopilot;
using Cpq.Cad;
using Cpq.Stubs.CadAxis;
using Xunit;

namespace Cpq.Tests;

/// <summary>Cpq.Autopilot.exe run under Mono as a user starts it, with a home folder of its own (device profile under ~/.local/share).</summary>
internal sealed class AutopilotHome : IDisposable
{
    private readonly BlockingCollection<string> _lines = new();
    private Process? _rpc;
    private int _id;

    public string Home { get; } = Path.Combine(Path.GetTempPath(), "cpq-autopilot-test-" + Guid.NewGuid().ToString("N"));
    public string ProfilePath => Path.Combine(Home, ".local", "share", "PlatformaCPQ", "Autopilot", "device-profile.json");

    public AutopilotHome() => Directory.CreateDirectory(Home);

    public Process Start(string args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + typeof(AutopilotHost).Assembly.Location + "\" " + args)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        return Process.Start(psi)!;
    }

    /// <summary>The Electron shell's side of `--electron-rpc`: one JSON line per call; returns the result and the state pushes written before it.</summary>
    public (JsonElement Result, int Pushes) Call(string method, object? parms = null)
    {
        if (_rpc == null)
        {
            _rpc = Start("--electron-rpc");
            _rpc.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _rpc.ErrorDataReceived += (_, _) => { };
            _rpc.BeginOutputReadLine();
            _rpc.BeginErrorReadLine();
        }

        var id = ++_id;
        _rpc.StandardInput.WriteLine(JsonSerializer.Serialize(new { type = "rpc", id, method, @params = parms ?? new { } }));
        _rpc.StandardInput.Flush();
        var pushes = 0;
        while (_lines.TryTake(out var line, TimeSpan.FromSeconds(90)))
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.TryGetProperty("event", out var ev))
            {
                Assert.Equal("autopilotState", ev.GetString());
                pushes++;
            }
            else if (root.GetProperty("id").GetInt32() == id)
            {
                if (root.GetProperty("type").GetString() == "rpc-error")
                    throw new InvalidOperationException(root.GetProperty("error").GetString());
                return (root.GetProperty("result").Clone(), pushes);
            }
        }
        throw new TimeoutException("no reply to " + method);
    }

    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(300))
            if (condition()) return true;
        return condition();
    }

    public void Dispose()
    {
        if (_rpc != null)
        {
            try { _rpc.StandardInput.Close(); } catch { }
            if (!_rpc.WaitForExit(15_000)) _rpc.Kill();
            _rpc.Dispose();
        }
        try { Directory.Delete(Home, true); } catch { }
    }
}

public class AutopilotTests
{
    private const string Code = "SES-4821-7310";

    /// <summary>Runs the form's awaits on the test's own thread (Mono posts WinForms continuations to the first thread that made a control).</summary>
    private sealed class LoopContext : SynchronizationContext
    {
        public readonly BlockingCollection<(SendOrPostCallback, object?)> Queue = new();
        public override void Post(SendOrPostCallback d, object? state) => Queue.Add((d, state));
    }

    private static CadAxisServer StartServer()
    {
        var server = new CadAxisServer(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example-data.json")));
        server.Start();
        return server;
    }

    [Fact]
    public void SelfTest_PrintsOk_AndExitsZero()
    {
        using var home = new AutopilotHome();
        using var p = home.Start("--self-test");
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(0, p.ExitCode);
        Assert.Equal("OK Autopilot self-test", output.Trim());
    }

    [Fact]
    public void ElectronRpc_SavesSettingsToTheProfile_AndQueueModesPushTheState()
    {
        using var home = new AutopilotHome();

        var (state, startup) = home.Call("getAutopilotState");
        Assert.True(startup >= 1);
        Assert.Equal("stop", state.GetProperty("mode").GetString());
        var (saved, savePushes) = home.Call("saveAutopilotSettings", new { apiBaseUrl = "http://127.0.0.1:9", deviceName = "Стенд-1" });
        Assert.Equal(1, savePushes);
        Assert.Equal("Стенд-1", saved.GetProperty("deviceName").GetString());
        var profile = JsonSerializer.Deserialize<AutopilotProfile>(File.ReadAllText(home.ProfilePath))!;
        Assert.Equal(("http://127.0.0.1:9", "Стенд-1"), (profile.ApiBaseUrl, profile.DeviceName));
        Assert.Equal("", home.Call("getAutopilotSettings").Result.GetProperty("deviceToken").GetString());
        Assert.Equal(JsonValueKind.Null, home.Call("openSettings").Result.ValueKind);

        foreach (var (mode, status) in new[]
                 {
                     ("run", "Очередь запущена · нет привязки"), ("pause", "Пауза · новые задания не берутся"), ("stop", "Остановлен"),
                 })
        {
            var (result, pushes) = home.Call("setQueue", new { mode });
            Assert.Equal(JsonValueKind.Null, result.ValueKind);
            Assert.Equal(3, pushes);
            state = home.Call("getAutopilotState").Result;
            Assert.Equal((mode, status), (state.GetProperty("mode").GetString(), state.GetProperty("status").GetString()));
        }
        Assert.EndsWith("Очередь остановлена", state.GetProperty("log").EnumerateArray().Last().GetString());
    }

    [Fact]
    public void Settings_PairWithCode_KeepsTheTokenInTheProfile_AndSendsCapabilities()
    {
        using var server = StartServer();
        using var home = new AutopilotHome();
        var oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home.Home, ".local", "share"));
        try
        {
            string? message = null;
            Exception? error = null;
            var ui = new Thread(() =>
            {
                try
                {
                    using var form = new AutopilotSettingsForm(new AutopilotProfile());
                    TextBox Box(string name) => (TextBox)typeof(AutopilotSettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
                    Box("_api").Text = server.BaseUrl;
                    Box("_device").Text = "Стенд-1";
                    Box("_tags").Text = "cad-sw; cad-tflex";
                    Box("_code").Text = " " + Code + " ";
                    var loop = new LoopContext();
                    SynchronizationContext.SetSynchronizationContext(loop);
                    var pairing = (Task)typeof(AutopilotSettingsForm).GetMethod("PairAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null)!;
                    for (var until = DateTime.UtcNow.AddSeconds(30); !pairing.IsCompleted && DateTime.UtcNow < until;)
                    {
                        Application.DoEvents();
                        if (loop.Queue.TryTake(out var work, 20)) work.Item1(work.Item2);
                    }
                    message = form.LastMessage;
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            Assert.Null(error);

            var device = Assert.Single(server.Devices);
            Assert.Equal("Привязано · " + device.DeviceId, message);
            Assert.Equal("Стенд-1", device.Name);
            Assert.Equal(new[] { "autopilot", "documents", "gen-tasks", "solidworks-apply" }, device.Capabilities);
            var profile = JsonSerializer.Deserialize<AutopilotProfile>(File.ReadAllText(home.ProfilePath))!;
            Assert.Equal((device.Token, "stairs-01", server.BaseUrl), (profile.DeviceToken, profile.ProjectId, profile.ApiBaseUrl));
            Assert.Equal(new[] { "cad-sw", "cad-tflex" }, profile.Tags);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
        }
    }

    /// <summary>Workspace as Cpq.Cad leaves it (a document template, the captured master and its bindings) and a paired profile on it; returns the workspace and the device token.</summary>
    private static (string Ws, string Token) PairedWorkspace(CadAxisServer server, AutopilotHome home)
    {
        var ws = Path.Combine(home.Home, "ws");
        var master = Path.Combine(ws, "masters", "Stair.SLDASM");
        foreach (var dir in new[] { "docs", "masters", "captures", "bindings", "tasks" })
            Directory.CreateDirectory(Path.Combine(ws, dir));
        File.WriteAllText(Path.Combine(ws, "docs", "offer.docx"), "template");
        File.WriteAllText(master, "master");
        var graph = new { captureId = "cap-1", projectId = "stairs-01", cadSystem = "SOLIDWORKS", master = new { name = "Stair", path = master },
            nodes = new[] { new { id = "n1", name = "Stair", kind = "assembly", filePath = master } } };
        File.WriteAllText(Path.Combine(ws, "captures", "stairs-01.library.json"),
            JsonSerializer.Serialize(new { projectId = "stairs-01", primaryMasterPath = master, models = new[] { graph } }));
        File.WriteAllText(Path.Combine(ws, "bindings", "stairs-01.bindings.json"), "{\"projectId\":\"stairs-01\",\"captureId\":\"cap-1\",\"bindings\":[]}");

        using var client = new CadAxisClient(server.BaseUrl);
        var token = client.PairWithCodeAsync(Code, "Стенд-1", AutopilotCapabilities.Current("SOLIDWORKS"), null).GetAwaiter().GetResult().DeviceToken!;
        Directory.CreateDirectory(Path.GetDirectoryName(home.ProfilePath)!);
        File.WriteAllText(home.ProfilePath, JsonSerializer.Serialize(new AutopilotProfile
        {
            ApiBaseUrl = server.BaseUrl, DeviceToken = token, DeviceName = "Стенд-1", WorkspaceRoot = ws, ProjectId = "stairs-01",
        }));
        return (ws, token);
    }

    private static void Enqueue(CadAxisServer server, string token, params string[] kinds)
    {
        foreach (var kind in kinds)
        {
            using var web = new WebClient();
            web.Headers.Add("x-cad-device-token", token);
            web.UploadString(server.BaseUrl + "/cad-axis/jobs/enqueue-demo", "{\"kind\":\"" + kind + "\"}");
        }
    }

    [Fact]
    public void Queue_RunsDocumentsCadAndEmailJobs_AndCompletesEachOnTheServer()
    {
        using var server = StartServer();
        using var home = new AutopilotHome();
        Enqueue(server, PairedWorkspace(server, home).Token, "documents", "cad", "email");

        home.Call("setQueue", new { mode = "run" });
        string Log() => string.Join("\n", home.Call("getAutopilotState").Result.GetProperty("log").EnumerateArray().Select(l => l.GetString()));
        Assert.True(AutopilotHome.WaitFor(() => Log().Contains("failure: email"), 60), Log());

        Assert.Equal(
            new[]
            {
                ("success", "documents: 1 file(s)"),
                ("failure", "нет CAD host — симуляция не считается успехом"),
                ("failure", "email выполняется на сервере, не на Autopilot"),
            },
            server.Jobs.Select(j => (j.Status, j.Detail ?? "")));
        Assert.NotNull(Assert.Single(server.Devices).LastHeartbeatUtc);
        var log = Log();
        Assert.Contains("Job job_1 · documents", log);
        Assert.Contains("success: documents: 1 file(s)", log);
        Assert.Contains("Job job_2 · cad", log);
        Assert.Contains("failure: нет CAD host — симуляция не считается успехом", log);
    }

    [Fact]
    public void Queue_JobThatCannotBeRun_IsCompletedWithFailureOnTheServer()
    {
        using var server = StartServer();
        using var home = new AutopilotHome();
        var (ws, token) = PairedWorkspace(server, home);
        File.WriteAllText(Path.Combine(ws, "tasks", "stairs-01.tasks.json"), "{\"projectId\":\"stairs-01\",\"tasks\":["); // tasks map cut short
        Enqueue(server, token, "cad");

        home.Call("setQueue", new { mode = "run" });
        string[] Log() => home.Call("getAutopilotState").Result.GetProperty("log").EnumerateArray().Select(l => l.GetString()!).ToArray();
        Assert.True(AutopilotHome.WaitFor(() => Log().SkipWhile(l => !l.Contains("Job job_1 · cad")).Count() > 1, 60), string.Join("\n", Log()));

        var job = Assert.Single(server.Jobs);
        Assert.Equal("failure", job.Status);
        Assert.EndsWith("failure: " + job.Detail, Log().Last());
    }

    [Fact]
    public void ClaimRules_OnTheCapabilitiesThePairingSends()
    {
        var tflex = AutopilotCapabilities.Current("T-FLEX");
        Assert.Equal(new[] { "autopilot", "documents", "gen-tasks", "tflex-apply" }, tflex);
        Assert.Contains("solidworks-apply", AutopilotCapabilities.Current(""));
        Assert.Contains("tflex-apply", AutopilotCapabilities.Current(""));

        var tags = new[] { "cad-tflex" };
        Assert.True(AutopilotClaimRules.CanClaim("device", tflex, tags, "cad", new[] { "cad-tflex" }));
        Assert.True(AutopilotClaimRules.CanClaim("device", tflex, tags, "mixed", Array.Empty<string>()));
        Assert.False(AutopilotClaimRules.CanClaim("device", tflex, tags, "cad", new[] { "cad-sw" }));
        Assert.False(AutopilotClaimRules.CanClaim("device", tflex, tags, "cad", new[] { "demo", "cad-tflex" }));
        Assert.False(AutopilotClaimRules.CanClaim("device", tflex, tags, "render", Array.Empty<string>()));
        Assert.False(AutopilotClaimRules.CanClaim("author", new[] { "tflex-apply" }, tags, "cad", new[] { "cad-tflex" }));
    }
}
