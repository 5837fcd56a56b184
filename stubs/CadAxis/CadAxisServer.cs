// Stand-in for the Платформа CPQ "cad-axis" HTTP API (the platform server cannot be had here).
// A small working replacement for what Cpq.Cad (CadAxisClient, JobClient, ConnectionMonitor,
// ProjectPackSync) and Cpq.Autopilot call: device pairing, project sync, the CAD pack store,
// heartbeat and the job queue. It listens on 127.0.0.1 only; pair codes and projects come from
// a data file given at start (see example-data.json); devices, packs and jobs live in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cpq.Stubs.CadAxis;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: CadAxis.exe <data.json> [port=3001]");
            return 1;
        }

        var port = args.Length > 1 ? int.Parse(args[1]) : 3001;
        using var server = new CadAxisServer(File.ReadAllText(args[0]));
        server.Log = Console.WriteLine;
        server.Start(port);
        Console.WriteLine("cad-axis stand-in on http://127.0.0.1:" + port + "/ (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}

public sealed class CadAxisServer : IDisposable
{
    private sealed class Project
    {
        public string OrgId = "";
        public string ProjectId = "";
        public string ProjectRev = "0";
        public int? TemplateVersion;
        public JsonNode? Snapshot;
        public JsonObject? DemoValues;
        public int PackRev;
        public JsonNode? Captures, Bindings, Tasks;
    }

    public sealed class Device
    {
        public string DeviceId = "";
        public string Token = "";
        public string Name = "";
        public string OrgId = "";
        public string ProjectId = "";
        public string[] Capabilities = Array.Empty<string>();
        public DateTimeOffset? LastHeartbeatUtc;
    }

    public sealed class Job
    {
        public string JobId = "";
        public string ProjectId = "";
        public string Mode = "run";
        public string Kind = "cad";
        public string Scope = "full";
        public JsonObject ComputedValues = new();
        public string Status = "queued";
        public string? DeviceId;
        public string? Detail;
        public DateTimeOffset CreatedUtc;
        public DateTimeOffset? CompletedUtc;
    }

    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object _gate = new();
    private readonly Dictionary<string, (string OrgId, string ProjectId)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Project> _projects = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Device> _devices = new(StringComparer.Ordinal);
    private readonly List<Job> _jobs = new();
    private HttpListener? _listener;
    private Thread? _thread;
    private int _nextJob = 1;

    public Action<string>? Log { get; set; }
    public int Port { get; private set; }
    public string BaseUrl => "http://127.0.0.1:" + Port;

    /// <param name="dataJson">{ pairCodes:[{code, projectId}], projects:[{orgId, projectId, projectRev, templateVersion, snapshot, demoValues}] }</param>
    public CadAxisServer(string dataJson)
    {
        var data = JsonNode.Parse(dataJson)!.AsObject();
        foreach (var p in data["projects"]?.AsArray() ?? new JsonArray())
        {
            var project = new Project
            {
                OrgId = (string?)p!["orgId"] ?? "",
                ProjectId = (string?)p["projectId"] ?? "",
                ProjectRev = p["projectRev"]?.ToJsonString().Trim('"') ?? "0",
                TemplateVersion = (int?)p["templateVersion"],
                Snapshot = p["snapshot"]?.DeepClone(),
                DemoValues = p["demoValues"]?.DeepClone().AsObject(),
            };
            _projects[project.ProjectId] = project;
        }

        foreach (var c in data["pairCodes"]?.AsArray() ?? new JsonArray())
        {
            var pid = (string?)c!["projectId"] ?? "";
            if (_projects.TryGetValue(pid, out var project))
                _codes[(string?)c["code"] ?? ""] = (project.OrgId, pid);
        }
    }

    /// <summary>Listens on 127.0.0.1 and localhost at <paramref name="port"/> (0 = a free port).</summary>
    public void Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Port = port;
        _listener = new HttpListener();
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Prefixes.Add("http://localhost:" + port + "/");
        _listener.Start();
        _thread = new Thread(Serve) { IsBackground = true, Name = "cad-axis-stub" };
        _thread.Start();
    }

    public void Dispose()
    {
        try { _listener?.Stop(); _listener?.Close(); } catch { }
        _thread?.Join(2000);
    }

    public IReadOnlyList<Job> Jobs { get { lock (_gate) return _jobs.ToList(); } }

    public IReadOnlyList<Device> Devices { get { lock (_gate) return _devices.Values.ToList(); } }

    private void Serve()
    {
        while (_listener is { IsListening: true })
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); } catch { break; }
            int status;
            JsonObject body;
            try
            {
                lock (_gate)
                    (status, body) = Handle(ctx.Request);
            }
            catch (Exception ex)
            {
                (status, body) = (500, Error(ex.Message));
            }

            Log?.Invoke($"{ctx.Request.HttpMethod} {ctx.Request.Url?.PathAndQuery} -> {status}");
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(JsonOut));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch
            {
                // client went away
            }
        }
    }

    private (int, JsonObject) Handle(HttpListenerRequest req)
    {
        var segs = (req.Url?.AbsolutePath ?? "").Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (segs.Length < 2 || segs[0] != "cad-axis")
            return (404, Error("not found"));
        var route = req.HttpMethod + " " + (segs.Length == 4 ? segs[1] + "/{id}/" + segs[3] : string.Join("/", segs.Skip(1)));
        var input = ReadBody(req);

        if (route == "POST devices/pair")
            return Pair(input);

        if (!_devices.TryGetValue(req.Headers["x-cad-device-token"] ?? "", out var device))
            return (401, Error("device token required (pair first)"));

        switch (route)
        {
            case "POST devices/heartbeat":
                device.LastHeartbeatUtc = DateTimeOffset.UtcNow;
                return (200, new JsonObject { ["ok"] = true, ["serverTime"] = DateTimeOffset.UtcNow.ToString("o"), ["deviceId"] = device.DeviceId });
            case "GET projects/{id}/sync":
                return WithProject(device, segs[2], p => Sync(p, req.QueryString["rev"]));
            case "GET projects/{id}/pack":
                return WithProject(device, segs[2], p => GetPack(p, req.QueryString["rev"]));
            case "PUT projects/{id}/pack":
                return WithProject(device, segs[2], p => PutPack(p, input));
            case "POST jobs/enqueue-demo":
                return EnqueueDemo(device, input);
            case "GET jobs/next":
                return NextJob(device);
            case "POST jobs/{id}/complete":
                return Complete(device, segs[2], input);
            default:
                return (404, Error("not found: " + route));
        }
    }

    private (int, JsonObject) Pair(JsonObject input)
    {
        string orgId, projectId;
        var code = (string?)input["code"];
        if (code != null)
        {
            if (!_codes.TryGetValue(code.Trim(), out var hit))
                return (404, Error("Код привязки не найден"));
            (orgId, projectId) = hit;
        }
        else
        {
            orgId = (string?)input["orgId"] ?? "";
            projectId = (string?)input["projectId"] ?? "";
            if (!_projects.TryGetValue(projectId, out var p) || p.OrgId != orgId)
                return (404, Error("Проект не найден в организации"));
        }

        var device = new Device
        {
            DeviceId = "dev_" + RandomHex(6),
            Token = "cad_" + RandomHex(24),
            Name = (string?)input["deviceName"] ?? "",
            OrgId = orgId,
            ProjectId = projectId,
            Capabilities = input["capabilities"]?.AsArray().Select(x => (string?)x ?? "").ToArray() ?? Array.Empty<string>(),
        };
        _devices[device.Token] = device;
        Log?.Invoke($"paired {device.DeviceId} '{device.Name}' -> {orgId}/{projectId}");
        return (200, new JsonObject
        {
            ["ok"] = true, ["deviceToken"] = device.Token, ["deviceId"] = device.DeviceId,
            ["orgId"] = orgId, ["projectId"] = projectId, ["projectRev"] = _projects[projectId].ProjectRev,
        });
    }

    private (int, JsonObject) WithProject(Device device, string projectId, Func<Project, (int, JsonObject)> action)
    {
        if (!_projects.TryGetValue(projectId, out var project))
            return (404, Error("project not found: " + projectId));
        if (project.OrgId != device.OrgId)
            return (403, Error("project belongs to another organisation"));
        return action(project);
    }

    /// <summary>Revision and snapshot; the pack's revision comes from GET pack only (the client keeps a sync packRev as its pulled one).</summary>
    private static (int, JsonObject) Sync(Project p, string? rev)
    {
        var snapshot = p.Snapshot?.ToJsonString() ?? "null";
        using var sha = SHA256.Create();
        var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(snapshot))).Replace("-", "").ToLowerInvariant();
        return (200, new JsonObject
        {
            ["ok"] = true, ["projectId"] = p.ProjectId, ["projectRev"] = p.ProjectRev,
            ["unchanged"] = rev == p.ProjectRev,
            ["templateVersion"] = p.TemplateVersion,
            ["payloadHash"] = hash, ["snapshot"] = p.Snapshot?.DeepClone(),
        });
    }

    private static (int, JsonObject) GetPack(Project p, string? rev)
    {
        var current = p.PackRev.ToString();
        if (rev == current)
            return (200, new JsonObject { ["ok"] = true, ["unchanged"] = true, ["packRev"] = current });
        return (200, new JsonObject
        {
            ["ok"] = true, ["unchanged"] = false, ["packRev"] = current,
            ["pack"] = new JsonObject
            {
                ["captures"] = p.Captures?.DeepClone(), ["bindings"] = p.Bindings?.DeepClone(), ["tasks"] = p.Tasks?.DeepClone(),
            },
        });
    }

    private (int, JsonObject) PutPack(Project p, JsonObject input)
    {
        var baseRev = input["basePackRev"]?.ToJsonString().Trim('"');
        if (string.IsNullOrEmpty(baseRev) || baseRev == "null") baseRev = "0";
        if (baseRev != p.PackRev.ToString())
        {
            var conflict = Error($"pack moved on: server rev {p.PackRev}, base {baseRev}");
            conflict["conflict"] = true;
            conflict["packRev"] = p.PackRev.ToString();
            return (409, conflict);
        }

        p.Captures = input["captures"]?.DeepClone();
        p.Bindings = input["bindings"]?.DeepClone();
        p.Tasks = input["tasks"]?.DeepClone();
        p.PackRev++;
        Log?.Invoke($"pack {p.ProjectId} -> rev {p.PackRev}");
        return (200, new JsonObject { ["ok"] = true, ["packRev"] = p.PackRev.ToString() });
    }

    private (int, JsonObject) EnqueueDemo(Device device, JsonObject input)
    {
        _projects.TryGetValue(device.ProjectId, out var project);
        var job = new Job
        {
            JobId = "job_" + _nextJob++,
            ProjectId = device.ProjectId,
            Mode = (string?)input["mode"] ?? "run",
            Kind = (string?)input["kind"] ?? "cad",
            Scope = (string?)input["scope"] ?? "full",
            ComputedValues = project?.DemoValues?.DeepClone().AsObject() ?? new JsonObject(),
            CreatedUtc = DateTimeOffset.UtcNow,
        };
        _jobs.Add(job);
        return (200, new JsonObject { ["ok"] = true, ["jobId"] = job.JobId, ["message"] = "Демо-задание " + job.JobId + " в очереди" });
    }

    private (int, JsonObject) NextJob(Device device)
    {
        var job = _jobs.Where(j => j.Status == "queued" && j.ProjectId == device.ProjectId)
            .OrderBy(j => j.CreatedUtc).FirstOrDefault();
        if (job == null)
            return (200, new JsonObject { ["ok"] = true, ["job"] = null, ["message"] = "No jobs" });
        job.Status = "running";
        job.DeviceId = device.DeviceId;
        return (200, new JsonObject
        {
            ["ok"] = true,
            ["job"] = new JsonObject
            {
                ["jobId"] = job.JobId, ["kind"] = job.Kind, ["mode"] = job.Mode, ["projectId"] = job.ProjectId,
                ["scope"] = new JsonObject { ["type"] = job.Scope, ["nodeIds"] = new JsonArray() },
                ["computedValues"] = job.ComputedValues.DeepClone(),
            },
        });
    }

    private (int, JsonObject) Complete(Device device, string jobId, JsonObject input)
    {
        var job = _jobs.FirstOrDefault(j => j.JobId == jobId);
        if (job == null)
            return (404, Error("job not found: " + jobId));
        if (job.DeviceId != device.DeviceId || job.Status != "running")
            return (409, Error("job " + jobId + " is not running on this device"));
        job.Status = (string?)input["status"] ?? "success";
        job.Detail = (string?)input["detail"];
        job.CompletedUtc = DateTimeOffset.UtcNow;
        Log?.Invoke($"{job.JobId} {job.Status}: {job.Detail}");
        return (200, new JsonObject { ["ok"] = true, ["message"] = job.JobId + " " + job.Status });
    }

    private static JsonObject ReadBody(HttpListenerRequest req)
    {
        if (!req.HasEntityBody) return new JsonObject();
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
    }

    private static JsonObject Error(string message) => new() { ["ok"] = false, ["message"] = message };

    private static string RandomHex(int bytes)
    {
        var b = new byte[bytes];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }
}
