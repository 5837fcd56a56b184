/*
 * Runs Cpq.Cad.exe under mono as a child process and checks what can be seen from outside: its
 * self-test output, the exit code after its start-up error window is dismissed, and the line-based
 * JSON RPC mode that Electron drives. Each test gets its own HOME and XDG_DATA_HOME under a temp
 * directory that Dispose removes. RpcSession writes one request per line to stdin, and a
 * background thread collects the replies that carry an id. A loopback HttpListener stands in for
 * the cloud API, one test locks the project SQLite file from a second connection, and another
 * drives the executable through a Python helper script.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Cpq.Cad;
using Cpq.Core.Capture;
using Cpq.Core.Workspace;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Cpq.Tests;

/// <summary>Cpq.Cad.exe run as its user runs it: a mono process (under the tests' Xvfb) with its own HOME.</summary>
public sealed class CadTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own home directory from
    /// eight hex characters of a GUID.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "cpq-cad-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public CadTests() => Directory.CreateDirectory(_home);

    public void Dispose()
    {
        // A directory that cannot be removed is ignored so that cleanup never fails a test.
        try { Directory.Delete(_home, true); } catch { }
    }

    private static string RepoRoot
    {
        get
        {
            // Walks up from the test output directory to the first folder holding Cpq.sln; if
            // there is none, Parent eventually becomes null and the loop throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Cpq.sln")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>002_CpqCad/bin/&lt;same configuration as the tests&gt;/net48/Cpq.Cad.exe.</summary>
    internal static string CadExe
    {
        get
        {
            // The segment after the last "bin" is the build configuration, e.g.
            // ".../Cpq.Tests/bin/Release/net8.0/" gives "Release", so the tests run the CAD build
            // of the same configuration.
            var parts = AppContext.BaseDirectory.Split(Path.DirectorySeparatorChar);
            var config = parts[Array.LastIndexOf(parts, "bin") + 1];
            return Path.Combine(RepoRoot, "002_CpqCad", "bin", config, "net48", "Cpq.Cad.exe");
        }
    }

    private Process Start(string file, params string[] args)
    {
        // Each argument is wrapped in double quotes with inner quotes backslash-escaped, so a JSON
        // argument such as {"tab":"rules"} reaches the child as one argument.
        var psi = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // Whatever the child writes under the user's home or data folder lands in _home rather
        // than the real profile.
        psi.EnvironmentVariables["HOME"] = _home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(_home, "appdata");
        return Process.Start(psi)!;
    }

    /// <summary>
    /// The .NET Framework executable is passed to mono as its first argument, followed by the
    /// caller's arguments.
    /// </summary>
    private Process StartCad(params string[] args) => Start("mono", new[] { CadExe }.Concat(args).ToArray());

    private static string Xdotool(params string[] args)
    {
        // Arguments are joined without quoting, so callers quote patterns themselves, as the
        // window search does.
        using var p = Process.Start(new ProcessStartInfo("xdotool", string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Output is read to the end before waiting, so the child cannot block on a full pipe.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    [Fact]
    public void SelfTest_PrintsOkLinesAndExitsZero()
    {
        using var p = StartCad("--self-test");
        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(120_000));
        Assert.True(p.ExitCode == 0, stdout + stderr);
        // Exactly ten lines must start with "OK ", one per self-test check.
        Assert.Equal(10, stdout.Split('\n').Count(l => l.StartsWith("OK ", StringComparison.Ordinal)));
        Assert.Contains("OK DebugSession self-test", stdout);
    }

    [Fact]
    public void DefaultStart_WithoutElectron_ShowsItsErrorAndExitsOne()
    {
        // Without Electron the default start shows an error window. The loop polls once a second
        // for up to 60 s, focuses the first matching visible window and presses Return until the
        // process exits.
        using var p = StartCad();
        try
        {
            // "Платформа CPQ · CAD": other tests' windows on the same display are titled "Платформа CPQ · …" too
            for (var i = 0; i < 60 && !p.WaitForExit(1000); i++)
            {
                var window = Xdotool("search", "--onlyvisible", "--name", "\"CPQ .+ CAD$\"").Split('\n')[0];
                // No matching window yet: keep waiting for the process or the window.
                if (window.Length == 0) continue;
                Xdotool("windowfocus", "--sync", window);
                Xdotool("key", "Return");
            }
            Assert.True(p.HasExited);
            Assert.Equal(1, p.ExitCode);
        }
        finally
        {
            // A process still running after a failed assertion is killed so it does not outlive
            // the test.
            if (!p.HasExited)
                p.Kill();
        }
    }

    /// <summary>The Electron side of --electron-rpc: request lines on stdin, replies matched by id on stdout.</summary>
    private sealed class RpcSession : IDisposable
    {
        private readonly Process _p;
        /// <summary>
        /// Filled only by the reader thread; Call takes from it on the test thread.
        /// </summary>
        private readonly BlockingCollection<JsonElement> _replies = new();
        private int _id;

        public RpcSession(Process p)
        {
            _p = p;
            // stderr is drained and discarded asynchronously so the child never stalls writing to
            // it.
            _p.ErrorDataReceived += (_, _) => { };
            _p.BeginErrorReadLine();
            new Thread(() =>
            {
                string? line;
                while ((line = _p.StandardOutput.ReadLine()) != null)
                {
                    var msg = JsonDocument.Parse(line).RootElement;
                    // Only messages that carry an id are kept as replies; other output lines are
                    // dropped.
                    if (msg.TryGetProperty("id", out _))
                        _replies.Add(msg);
                }
                // Once stdout closes, a pending TryTake returns false at once instead of waiting
                // out its timeout.
                _replies.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        /// <summary>Returns the reply ({event, id, result|error}) or throws after <paramref name="seconds"/>.</summary>
        public JsonElement Call(string method, object? parms = null, int seconds = 30)
        {
            var id = ++_id;
            // The parameter is named @params because params is a C# keyword; a missing argument is
            // sent as an empty object.
            _p.StandardInput.WriteLine(JsonSerializer.Serialize(new { type = "rpc", id, method, @params = parms ?? new { } }));
            _p.StandardInput.Flush();
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // The remaining time is recomputed on each pass, and replies with any other id, such
            // as late answers to an earlier timed-out call, are discarded.
            while (_replies.TryTake(out var reply, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (reply.GetProperty("id").GetInt32() == id)
                    return reply;
            }
            // Also reached when the child closed stdout before answering.
            throw new TimeoutException(method + ": no reply in " + seconds + " s");
        }

        public int Close()
        {
            // Closing stdin is the signal for the RPC host to finish; after 30 s it is killed, and
            // the second wait makes ExitCode readable.
            _p.StandardInput.Close();
            if (!_p.WaitForExit(30_000))
                _p.Kill();
            _p.WaitForExit();
            return _p.ExitCode;
        }

        public void Dispose()
        {
            if (!_p.HasExited)
                _p.Kill();
            _p.Dispose();
        }
    }

    [Fact]
    public void ElectronRpc_AnswersHubMethodsAndUnknownMethod()
    {
        using var rpc = new RpcSession(StartCad("--electron-rpc"));
        // With a fresh home no project is open yet.
        var state = rpc.Call("getAppState");
        Assert.Equal("rpc-result", state.GetProperty("event").GetString());
        Assert.False(state.GetProperty("result").GetProperty("projectOpen").GetBoolean());

        Assert.Equal("rpc-result", rpc.Call("projectCreate", new { projectId = "p-rpc", displayName = "Проект RPC" }).GetProperty("event").GetString());
        var opened = rpc.Call("getAppState").GetProperty("result");
        Assert.True(opened.GetProperty("projectOpen").GetBoolean());
        // Creating a project opens it on the "capture" tab, and listProjects reports a database
        // for it.
        Assert.Equal("capture", opened.GetProperty("activeTab").GetString());
        var rows = rpc.Call("listProjects").GetProperty("result");
        Assert.Contains(rows.EnumerateArray(), r => r.GetProperty("projectId").GetString() == "p-rpc" && r.GetProperty("hasDb").GetBoolean());

        var run = rpc.Call("tabAction", new { tab = "run", action = "run" }).GetProperty("result");
        Assert.False(string.IsNullOrEmpty(run.GetProperty("contentHtml").GetString()));

        var unknown = rpc.Call("noSuchMethod");
        Assert.Equal("rpc-error", unknown.GetProperty("event").GetString());
        Assert.Equal("Unknown method: noSuchMethod", unknown.GetProperty("error").GetString());
        // After stdin closes, a clean shutdown exits with 0.
        Assert.Equal(0, rpc.Close());
    }

    /// <summary>A loopback cad-axis API: pair, heartbeat and the demo queue.</summary>
    private static HttpListener StartCadAxis(out string url)
    {
        // Binding port 0 lets the OS choose a free port; the port is released again so
        // HttpListener can claim it under its URL prefix.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var ctx = listener.GetContext();
                // Pairing returns a device token, /jobs/next returns one job, and every other path
                // gets a plain ok.
                var body = ctx.Request.Url!.AbsolutePath.EndsWith("/devices/pair")
                    ? "{\"ok\":true,\"deviceToken\":\"tok-rpc\",\"orgId\":\"o1\",\"projectId\":\"p1\",\"projectRev\":\"1\"}"
                    : ctx.Request.Url!.AbsolutePath.EndsWith("/jobs/next") // the demo job as enqueued: its scope a plain string
                        ? "{\"ok\":true,\"job\":{\"jobId\":\"job_1\",\"mode\":\"run\",\"scope\":\"full\"}}"
                        : "{\"ok\":true,\"message\":\"ok\"}";
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public void ElectronRpc_CloudSettingsActionsAnswerInsteadOfDeadlocking()
    {
        using var api = StartCadAxis(out var url);
        using var rpc = new RpcSession(StartCad("--electron-rpc"));
        rpc.Call("saveCadSettings", new { apiBaseUrl = url, orgId = "", projectId = "", deviceName = "test" });
        // Cloud actions get 20 s each; a reply of any kind shows the call returned instead of
        // hanging.
        var pair = rpc.Call("cadSettingsAction", new { action = "pair", pairCode = "SES-TEST" }, seconds: 20);
        Assert.True(pair.GetProperty("result").GetProperty("view").GetProperty("paired").GetBoolean(), pair.ToString());
        var queued = rpc.Call("cadSettingsAction", new { action = "queueDemo" }, seconds: 20);
        Assert.Equal("Демо-задание добавлено", queued.GetProperty("result").GetProperty("toast").GetString());
        var polled = rpc.Call("cadSettingsAction", new { action = "pollJob" }, seconds: 20).GetProperty("result");
        // The job id shown comes from the loopback /jobs/next reply.
        Assert.StartsWith("Задание: job_1 · ", polled.GetProperty("view").GetProperty("jobInfo").GetString());
        rpc.Close();
        api.Stop();
    }

    [Fact]
    public void BindingsStore_SaveWhileTheProjectDbIsLockedByAnotherWriter_ReportsTheFailure()
    {
        var ws = Path.Combine(_home, "ws");
        // The finally block resets the workspace root with SetRoot(null), since opening the
        // project sets it for the whole process.
        var st = ProjectLocalDb.CreateOrOpen(ws, "org1", "p-bind", "Проект");
        try
        {
            Assert.True(st.Ok && st.Open, st.Error);
            BindingMap Map(string key) => new()
            {
                ProjectId = "p-bind",
                Bindings = [new ParamBinding { Id = "b1", CaptureNodeId = "n1", CadParameterId = "p_w", ParamKind = "dimension", TargetKind = "ui", TargetKey = key }],
            };
            // With no other writer, the first save succeeds.
            BindingsStore.Save(Map("ui:width"));
            // another program (the CAD add-in, a second Cpq.Cad) holds the project DB's write lock
            using var other = new SqliteConnection("Data Source=" + Path.Combine(ws, "project.lfw.db"));
            // The open transaction on a second connection holds the database lock while the second
            // Save runs, and that Save must raise a SqliteException rather than fail silently.
            other.Open();
            using (other.BeginTransaction())
                Assert.ThrowsAny<SqliteException>(() => BindingsStore.Save(Map("ui:height")));
        }
        finally
        {
            ProjectWorkspace.SetRoot(null);
            // Pooled connections are closed so Dispose can delete the database file.
            SqliteConnection.ClearAllPools();
        }
    }

    [Fact]
    public void RpcHostScript_SendsCommandLineCallsAndPrintsReplies()
    {
        // The script gets the CAD executable path, then one call per argument. The ids follow
        // argument order: setWorkspaceTab is 1 and its reply carries the app state with activeTab
        // "rules", and the unknown "nope" is 2.
        using var p = Start("python3", Path.Combine(RepoRoot, "stubs", "rpc-host.py"), CadExe, "setWorkspaceTab {\"tab\":\"rules\"}", "nope");
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("\"event\":\"rpc-result\",\"id\":1,\"result\":{\"projectOpen\":false", output);
        Assert.Contains("\"activeTab\":\"rules\"", output);
        Assert.Contains("{\"event\":\"rpc-error\",\"id\":2,\"error\":\"Unknown method: nope\"}", output);
    }
}
