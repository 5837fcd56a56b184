/*
 * Talks to a CAD-axis HTTP API for a desktop device: it pairs the device, syncs a project
 * snapshot, fetches and uploads the project's CAD pack, sends heartbeats, and polls and completes
 * jobs. One HttpClient is built in the constructor from a normalized base URL and serves every
 * call. Pairing returns a device token, which the later calls send in the x-cad-device-token
 * header. Each call reads the whole response body and parses it as JSON, with an empty body
 * treated as {}. The shared Str helper maps fields into an immutable result holding the HTTP
 * success flag, the body's own ok flag and the raw body.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Cpq.Cad;

/// <summary>
/// CAD axis desktop gateway. Base URL points at the API root; every CAD call
/// goes through /cad-axis/...
/// </summary>
public sealed class CadAxisClient : IDisposable
{
    /// <summary>
    /// Created once per client and released in Dispose; every relative path below resolves against
    /// its BaseAddress.
    /// </summary>
    private readonly HttpClient _http;

    public CadAxisClient(string apiBaseUrl, TimeSpan? timeout = null)
    {
        // A null URL becomes "" here, so null, empty and whitespace-only input all reach the
        // ArgumentException below. Trailing slashes are removed so exactly one can be added back.
        var normalized = (apiBaseUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalized))
            throw new ArgumentException("API base URL required", nameof(apiBaseUrl));
        // The single trailing slash makes relative paths append instead of replacing the last
        // segment. For a base ending in "/api", "cad-axis/devices/pair" resolves under
        // ".../api/cad-axis/devices/pair"; without the slash the "api" segment would be dropped.
        // The default timeout is 12 seconds.
        _http = new HttpClient { BaseAddress = new Uri(normalized + "/"), Timeout = timeout ?? TimeSpan.FromSeconds(12) };
    }

    /// <summary>Pair with org/project ids; advertises the current host capabilities.</summary>
    public async Task<PairResult> PairAsync(string orgId, string projectId, string deviceName, CancellationToken ct = default)
    {
        // Sends org and project ids with the current host capabilities. It shares the endpoint and
        // response parsing with the code-based overload; only the request body differs.
        using var response = await _http.PostAsJsonAsync(
            "cad-axis/devices/pair",
            new { orgId, projectId, deviceName, capabilities = CadAxisHostCapabilities.Current() }, ct).ConfigureAwait(false);
        return await ParsePairResponse(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Pair with a pairing/invite code and no org/project; the response carries the
    /// device token, org id and project id.
    /// </summary>
    public async Task<PairResult> PairWithCodeAsync(string code, string deviceName, CancellationToken ct = default)
        => await PairWithCodeAsync(code, deviceName, CadAxisHostCapabilities.Current(), tags: null, ct).ConfigureAwait(false);

    /// <summary>
    /// Pair with a code and explicit capability + executor-tag advertisement.
    /// Null <paramref name="tags"/> are sent as an empty list.
    /// </summary>
    public async Task<PairResult> PairWithCodeAsync(string code, string deviceName, string[]? capabilities, string[]? tags, CancellationToken ct = default)
    {
        // A null code is sent as "" after trimming, and null capabilities are serialized as JSON
        // null. Tags are never null in the body.
        using var response = await _http.PostAsJsonAsync(
            "cad-axis/devices/pair",
            new { code = (code ?? "").Trim(), deviceName, capabilities, tags = tags ?? Array.Empty<string>() }, ct).ConfigureAwait(false);
        return await ParsePairResponse(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by both pairing paths. HttpOk comes from the status code and Ok from a literal true
    /// "ok" in the body, so callers must check both. A non-JSON body makes JsonDocument.Parse throw
    /// instead of returning a result.
    /// </summary>
    private static async Task<PairResult> ParsePairResponse(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Substituting {} for a blank body gives a parseable object, so every field simply comes
        // back null.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        // Only the JSON literal true counts; "true" as a string or 1 leaves Ok false.
        var okFlag = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
        return new PairResult
        {
            HttpOk = response.IsSuccessStatusCode,
            Ok = okFlag,
            DeviceToken = Str(root, "deviceToken"),
            DeviceId = Str(root, "deviceId"),
            OrgId = Str(root, "orgId"),
            ProjectId = Str(root, "projectId"),
            ProjectRev = Str(root, "projectRev"),
            Message = Str(root, "message") ?? Str(root, "error"),
            Raw = body,
        };
    }

    /// <summary>
    /// GET snapshot (cad-axis/projects/{id}/sync[?rev=]).
    /// </summary>
    public async Task<SyncResult> SyncAsync(string projectId, string? rev, string? deviceToken, CancellationToken ct = default)
    {
        // The project id is escaped so characters such as '/' or '?' stay inside one path segment.
        var path = $"cad-axis/projects/{Uri.EscapeDataString(projectId)}/sync";
        if (!string.IsNullOrWhiteSpace(rev)) path += $"?rev={Uri.EscapeDataString(rev)}";
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        // The token is optional for sync and the header is left off when it is blank. Other calls
        // add the header unconditionally.
        if (!string.IsNullOrWhiteSpace(deviceToken)) req.Headers.TryAddWithoutValidation("x-cad-device-token", deviceToken);
        using var response = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        JsonElement? snapshot = null;
        // Clone copies the element out of the JsonDocument, which the using declaration disposes
        // when the method returns. Without it the Snapshot would point at released memory.
        if (root.TryGetProperty("snapshot", out var snap) && snap.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
            snapshot = snap.Clone();
        // The fallbacks mean ProjectId is never null; it echoes the requested id. ProjectRev
        // defaults to "0" when the body lacks it.
        return new SyncResult
        {
            HttpOk = response.IsSuccessStatusCode,
            Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
            ProjectId = Str(root, "projectId") ?? projectId,
            ProjectRev = Str(root, "projectRev") ?? "0",
            PackRev = Str(root, "packRev"),
            TemplateVersion = root.TryGetProperty("templateVersion", out var ev) && ev.ValueKind == JsonValueKind.Number ? ev.GetInt32() : null,
            PayloadHash = Str(root, "payloadHash"),
            Message = Str(root, "message") ?? Str(root, "error"),
            Snapshot = snapshot,
            Raw = body,
        };
    }

    /// <summary>
    /// GET the project's CAD pack (cad-axis/projects/{id}/pack). An unchanged result
    /// carries no payload — keep the locally cached one.
    /// </summary>
    public async Task<PackResult> GetPackAsync(string projectId, string deviceToken, string? packRev, CancellationToken ct = default)
    {
        var path = $"cad-axis/projects/{Uri.EscapeDataString(projectId)}/pack";
        // Passing the cached pack revision lets the server answer with "unchanged" and no pack
        // body.
        if (!string.IsNullOrWhiteSpace(packRev)) path += $"?rev={Uri.EscapeDataString(packRev)}";
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        req.Headers.TryAddWithoutValidation("x-cad-device-token", deviceToken);
        using var response = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        var unchanged = root.TryGetProperty("unchanged", out var un) && un.ValueKind == JsonValueKind.True;
        string? capturesJson = null, bindingsJson = null, tasksJson = null;
        // The pack fields are read only when "pack" is an object. On an unchanged reply, or when
        // pack is null, all three stay null and HasPayload is false.
        if (root.TryGetProperty("pack", out var pack) && pack.ValueKind == JsonValueKind.Object)
        {
            capturesJson = RawOrNull(pack, "captures");
            bindingsJson = RawOrNull(pack, "bindings");
            tasksJson = RawOrNull(pack, "tasks");
        }
        return new PackResult
        {
            HttpOk = response.IsSuccessStatusCode,
            Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
            Unchanged = unchanged,
            Conflict = false,
            PackRev = Str(root, "packRev"),
            CapturesJson = capturesJson,
            BindingsJson = bindingsJson,
            TasksJson = tasksJson,
            Message = Str(root, "message") ?? Str(root, "error"),
            Raw = body,
        };
    }

    /// <summary>
    /// PUT the full project CAD pack. HTTP 409 or a conflict flag yields a conflict result
    /// the caller surfaces instead of silently overwriting.
    /// </summary>
    public async Task<PackResult> PutPackAsync(string projectId, string deviceToken, string? basePackRev, string? capturesJson, string? bindingsJson, string? tasksJson, CancellationToken ct = default)
    {
        var path = $"cad-axis/projects/{Uri.EscapeDataString(projectId)}/pack";
        using var req = new HttpRequestMessage(HttpMethod.Put, path);
        req.Headers.TryAddWithoutValidation("x-cad-device-token", deviceToken);
        // Each JSON string is parsed back into a JsonElement and written as the JSON value itself,
        // not as a quoted string. Text that is blank or fails to parse is sent as null, which is
        // why a pack fetched through RawOrNull can be uploaded unchanged.
        req.Content = JsonContent.Create(new { basePackRev, captures = Raw(capturesJson), bindings = Raw(bindingsJson), tasks = Raw(tasksJson) });
        using var response = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        // Either signal is enough. A 409 with an empty body still yields Conflict true, with Ok
        // false.
        var conflict = response.StatusCode == System.Net.HttpStatusCode.Conflict ||
                       (root.TryGetProperty("conflict", out var cf) && cf.ValueKind == JsonValueKind.True);
        // Upload results carry no payload fields, so HasPayload is always false here and only
        // PackRev reports the new revision.
        return new PackResult
        {
            HttpOk = response.IsSuccessStatusCode,
            Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
            Unchanged = false,
            Conflict = conflict,
            PackRev = Str(root, "packRev"),
            Message = Str(root, "message") ?? Str(root, "error"),
            Raw = body,
        };
    }

    /// <summary>Heartbeat; returns ok + server time.</summary>
    public async Task<HeartbeatResult> HeartbeatAsync(string deviceToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "cad-axis/devices/heartbeat");
        req.Headers.TryAddWithoutValidation("x-cad-device-token", deviceToken);
        // The token goes in both the header and the JSON body.
        req.Content = JsonContent.Create(new { deviceToken });
        using var response = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        return new HeartbeatResult
        {
            HttpOk = response.IsSuccessStatusCode,
            Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
            ServerTime = Str(root, "serverTime"),
            Message = Str(root, "message") ?? Str(root, "error"),
            Raw = body,
        };
    }

    /// <summary>Poll the next queued job for this device. job == null when none.</summary>
    public async Task<JobPollResult> NextJobAsync(string deviceToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "cad-axis/jobs/next");
        req.Headers.TryAddWithoutValidation("x-cad-device-token", deviceToken);
        using var response = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        JobClient.JobInfo? job = null;
        // An absent job or an explicit null leaves Job null, meaning nothing is queued.
        if (root.TryGetProperty("job", out var j) && j.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            var scope = "full";
            // "scope" may be a plain string or an object with a "type" string. When the property
            // is missing, sc is a default element whose kind is Undefined, so the else-if branch
            // is skipped and "full" stays.
            if (j.TryGetProperty("scope", out var sc) && sc.ValueKind == JsonValueKind.String)
                scope = sc.GetString() ?? "full";
            else if (sc.ValueKind == JsonValueKind.Object && sc.TryGetProperty("type", out var st) && st.ValueKind == JsonValueKind.String)
                scope = st.GetString() ?? "full";
            // Missing fields get defaults: jobId "" and mode "run".
            job = new JobClient.JobInfo
            {
                JobId = Str(j, "jobId") ?? "",
                Mode = Str(j, "mode") ?? "run",
                Scope = scope,
                ProjectId = Str(j, "projectId"),
                NodeIds = ReadStringList(j, "nodeIds", "scope"),
                ComputedValues = ReadStringMap(j, "computedValues", "values"),
                Raw = j.GetRawText(),
            };
        }
        return new JobPollResult
        {
            HttpOk = response.IsSuccessStatusCode,
            Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
            Job = job,
            Message = Str(root, "message") ?? Str(root, "error"),
            Raw = body,
        };
    }

    /// <summary>Enqueue a demo job (mode run, full scope).</summary>
    public async Task<SimpleResult> EnqueueDemoAsync(string deviceToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "cad-axis/jobs/enqueue-demo");
        req.Headers.TryAddWithoutValidation("x-cad-device-token", deviceToken);
        // The body is fixed; only the token varies.
        req.Content = JsonContent.Create(new { mode = "run", scope = "full" });
        using var response = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        return new SimpleResult
        {
            HttpOk = response.IsSuccessStatusCode,
            Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
            Message = Str(root, "message") ?? Str(root, "error"),
            Raw = body,
        };
    }

    /// <summary>Complete a job with a status and detail.</summary>
    public async Task<SimpleResult> CompleteJobAsync(string deviceToken, string jobId, string status, string detail, CancellationToken ct = default)
    {
        // Uri.EscapeDataString throws for a null jobId, so the request is never sent in that case.
        using var req = new HttpRequestMessage(HttpMethod.Post, $"cad-axis/jobs/{Uri.EscapeDataString(jobId)}/complete");
        req.Headers.TryAddWithoutValidation("x-cad-device-token", deviceToken);
        req.Content = JsonContent.Create(new { status, detail });
        using var response = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        return new SimpleResult
        {
            HttpOk = response.IsSuccessStatusCode,
            Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
            Message = Str(root, "message") ?? Str(root, "error"),
            Raw = body,
        };
    }

    /// <summary>
    /// After disposal the shared HttpClient can no longer send, so every later call on this
    /// instance fails.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Converts a property to text by kind. Strings are cleaned, numbers keep their raw JSON text
    /// (1.50 stays "1.50") and booleans become "true" or "false". Objects, arrays, null and missing
    /// properties give null, so the "?? fallback" patterns above also cover wrong-typed fields.
    /// </summary>
    private static string? Str(JsonElement root, string name)
        => root.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => CleanApiString(v.GetString()),
                JsonValueKind.Number => v.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null,
            }
            : null;

    /// <summary>
    /// Strips NUL and control characters (tab, newline and carriage return excepted)
    /// and trims the result.
    /// </summary>
    internal static string? CleanApiString(string? value)
    {
        // Null and "" are returned as they are, without trimming.
        if (string.IsNullOrEmpty(value)) return value;
        // The first pass only detects a bad character, so the common clean string costs no
        // allocation beyond Trim.
        var hasBad = false;
        foreach (var ch in value)
        {
            if (ch == '\0' || (char.IsControl(ch) && ch != '\n' && ch != '\r' && ch != '\t'))
            {
                hasBad = true;
                break;
            }
        }
        if (!hasBad) return value.Trim();
        var chars = new char[value.Length];
        var n = 0;
        foreach (var ch in value)
        {
            if (ch != '\0' && !(char.IsControl(ch) && ch != '\n' && ch != '\r' && ch != '\t'))
                chars[n++] = ch;
        }
        return new string(chars, 0, n).Trim();
    }

    /// <summary>
    /// Properties are read in the order given and their results appended. Non-string and blank
    /// items are skipped, so the list is empty rather than null when nothing matches.
    /// </summary>
    private static List<string> ReadStringList(JsonElement root, params string[] names)
    {
        var result = new List<string>();
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var el)) continue;
            if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in el.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var s = item.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) result.Add(s);
                    }
                }
            }
            else if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("nodeIds", out var ids) && ids.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in ids.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var s = item.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) result.Add(s);
                    }
                }
            }
        }
        return result;
    }

    private static Dictionary<string, string> ReadStringMap(JsonElement root, params string[] names)
    {
        // The comparer makes "Width" and "width" the same key; the last value read wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Object) continue;
            foreach (var prop in el.EnumerateObject())
            {
                // Numbers keep their raw JSON text; booleans, nulls and nested values are skipped.
                if (prop.Value.ValueKind == JsonValueKind.String) map[prop.Name] = prop.Value.GetString() ?? "";
                else if (prop.Value.ValueKind == JsonValueKind.Number) map[prop.Name] = prop.Value.GetRawText();
            }
        }
        return map;
    }

    /// <summary>JSON element text; string values pass through, objects/arrays serialize raw.</summary>
    private static string? RawOrNull(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        // A string is returned unquoted (its content), while objects and arrays return their JSON
        // text. Both forms are accepted by Raw for upload.
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
    }

    /// <summary>Parse a JSON-ish string into an element for re-serialization; empty/invalid -> null.</summary>
    internal static object? Raw(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Any parse failure becomes null rather than an exception, so a malformed field is
        // uploaded as null.
        try { return JsonSerializer.Deserialize<JsonElement>(s); } catch { return null; }
    }

    /// <summary>
    /// Pairing outcome; DeviceToken is the credential the other calls send in the device header.
    /// </summary>
    public sealed class PairResult
    {
        public bool HttpOk { get; init; }
        public bool Ok { get; init; }
        public string? DeviceToken { get; init; }
        public string? DeviceId { get; init; }
        public string? OrgId { get; init; }
        public string? ProjectId { get; init; }
        public string? ProjectRev { get; init; }
        public string? Message { get; init; }
        public string Raw { get; init; } = "";
    }

    /// <summary>
    /// The ProjectRev default of "0" matches the sync fallback when the body omits it.
    /// </summary>
    public sealed class SyncResult
    {
        public bool HttpOk { get; init; }
        public bool Ok { get; init; }
        public string ProjectId { get; init; } = "";
        public string ProjectRev { get; init; } = "0";
        public string? PackRev { get; init; }
        public int? TemplateVersion { get; init; }
        public string? PayloadHash { get; init; }
        public string? Message { get; init; }
        public JsonElement? Snapshot { get; init; }
        public string Raw { get; init; } = "";
    }

    /// <summary>
    /// CAD pack fetch/upload result. <see cref="Unchanged"/> means keep the cached pack;
    /// <see cref="Conflict"/> means the server pack moved on (HTTP 409).
    /// </summary>
    public sealed class PackResult
    {
        public bool HttpOk { get; init; }
        public bool Ok { get; init; }
        public bool Unchanged { get; init; }
        public bool Conflict { get; init; }
        public string? PackRev { get; init; }
        public string? CapturesJson { get; init; }
        public string? BindingsJson { get; init; }
        public string? TasksJson { get; init; }
        public string? Message { get; init; }
        /// <summary>
        /// True when any of the three pack texts is non-blank, which for a fetch tells the caller
        /// whether to replace the cached pack.
        /// </summary>
        public bool HasPayload
            => !string.IsNullOrWhiteSpace(CapturesJson) ||
               !string.IsNullOrWhiteSpace(BindingsJson) ||
               !string.IsNullOrWhiteSpace(TasksJson);
        public string Raw { get; init; } = "";
    }

    public sealed class HeartbeatResult
    {
        public bool HttpOk { get; init; }
        public bool Ok { get; init; }
        public string? ServerTime { get; init; }
        public string? Message { get; init; }
        public string Raw { get; init; } = "";
    }

    public sealed class JobPollResult
    {
        public bool HttpOk { get; init; }
        public bool Ok { get; init; }
        /// <summary>
        /// Null when the server had no queued job for the device.
        /// </summary>
        public JobClient.JobInfo? Job { get; init; }
        public string? Message { get; init; }
        public string Raw { get; init; } = "";
    }

    /// <summary>
    /// Used by calls whose body carries only ok and a message.
    /// </summary>
    public sealed class SimpleResult
    {
        public bool HttpOk { get; init; }
        public bool Ok { get; init; }
        public string? Message { get; init; }
        public string Raw { get; init; } = "";
    }
}
