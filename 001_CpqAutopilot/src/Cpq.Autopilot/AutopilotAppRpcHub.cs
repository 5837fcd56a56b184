/*
 * Exposes Autopilot queue control and device settings to a WebView client as named RPC methods,
 * and builds the JSON messages sent back to it. Invoke sends each method name to a handler,
 * SetQueue passes the chosen mode on to the AutopilotHost, and the host reports progress through
 * Log into a bounded in-memory log. The profile is loaded once at construction and shared with the
 * host through a lambda. Each state change pushes an "autopilotState" event with no payload, and
 * the client then calls getAutopilotState to fetch the data.
 */
using System.Text.Json;
using Cpq.Core.Workspace;

namespace Cpq.Autopilot;

/// <summary>
/// WebView ↔ AutopilotHost bridge.
/// </summary>
internal sealed class AutopilotAppRpcHub : IDisposable
{
    /// <summary>
    /// This is the mode as the UI sees it. SetQueue copies it to the host, and BuildState reports
    /// it lowercased as "run", "pause" or "stop".
    /// </summary>
    private enum QueueMode
    {
        Stop,
        Pause,
        Run,
    }

    private readonly Form _owner;
    private readonly Action<string, object?> _push;
    private readonly AutopilotHost _queue;
    private readonly List<string> _log = new();
    private AutopilotProfile _profile;
    /// <summary>
    /// Starts at Stop, and the host stays idle until a setQueue call arrives.
    /// </summary>
    private QueueMode _mode = QueueMode.Stop;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public AutopilotAppRpcHub(Form owner, Action<string, object?> push)
    {
        _owner = owner;
        _push = push;
        _profile = AutopilotProfileStore.Load();
        // The host reads the profile through this lambda on every tick, so it sees edits made by
        // SaveSettings without being rebuilt.
        _queue = new AutopilotHost(() => _profile, Log);
        Log("Платформа CPQ · Autopilot");
    }

    public void Dispose() => _queue.Dispose();

    public object? Invoke(string method, JsonElement parms)
    {
        // Unknown method names throw, and AutopilotElectronRpcRunner turns the exception into an
        // rpc-error reply.
        object? result = method switch
        {
            "getAutopilotState" => BuildState(),
            "getAutopilotSettings" => BuildSettings(),
            "saveAutopilotSettings" => SaveSettings(parms),
            "openSettings" => null,
            "setQueue" => RunVoid(() =>
            {
                // A missing mode, or any value other than exactly "run" or "pause", falls through
                // to Stop. For example, "RUN" stops the queue.
                var raw = parms.TryGetProperty("mode", out var m) ? m.GetString() : "stop";
                var mode = raw switch
                {
                    "run" => QueueMode.Run,
                    "pause" => QueueMode.Pause,
                    _ => QueueMode.Stop,
                };
                SetQueue(mode);
            }),
            _ => throw new InvalidOperationException("Unknown: " + method),
        };

        // Tells the client to refresh after the two calls that change state. For setQueue this
        // comes after the push that SetQueue already sent.
        if (method is "saveAutopilotSettings" or "setQueue")
            _push("autopilotState", null);
        return result;
    }

    /// <summary>
    /// Lets a void lambda serve as a switch-expression arm, since every arm must produce a value.
    /// </summary>
    private static object? RunVoid(Action a)
    {
        a();
        return null;
    }

    private object BuildState() => new
    {
        chip = ChipText(),
        status = StatusText(),
        mode = _mode.ToString().ToLowerInvariant(),
        log = _log.ToArray(),
    };

    private object BuildSettings() => new
    {
        apiBaseUrl = _profile.ApiBaseUrl ?? "",
        deviceName = string.IsNullOrWhiteSpace(_profile.DeviceName) ? Environment.MachineName : _profile.DeviceName,
        deviceToken = _profile.DeviceToken ?? "",
    };

    private object SaveSettings(JsonElement parms)
    {
        // Each field changes only when it is present in params, and a present null becomes "". The
        // device token is never accepted here, so the stored token is kept.
        _profile.ApiBaseUrl = parms.TryGetProperty("apiBaseUrl", out var api)
            ? api.GetString() ?? ""
            : _profile.ApiBaseUrl;
        _profile.DeviceName = parms.TryGetProperty("deviceName", out var name)
            ? name.GetString() ?? ""
            : _profile.DeviceName;
        AutopilotProfileStore.Save(_profile);
        return BuildSettings();
    }

    private void SetQueue(QueueMode mode)
    {
        _mode = mode;
        switch (mode)
        {
            case QueueMode.Run:
                _queue.Start();
                break;
            case QueueMode.Pause:
                _queue.Pause();
                break;
            default:
                _queue.Stop();
                break;
        }
        _push("autopilotState", null);
    }

    private string ChipText()
    {
        // For example, name "  Bench 1 " with no token gives "Устройство: Bench 1 · не привязано".
        var name = string.IsNullOrWhiteSpace(_profile.DeviceName) ? "—" : _profile.DeviceName.Trim();
        if (string.IsNullOrWhiteSpace(_profile.DeviceToken))
            return "Устройство: " + name + " · не привязано";
        return "Устройство: " + name;
    }

    private string StatusText()
    {
        // Run without a device token gets its own text, because TickAsync does nothing until a
        // token is set.
        return _mode switch
        {
            QueueMode.Pause => "Пауза · новые задания не берутся",
            QueueMode.Run when string.IsNullOrWhiteSpace(_profile.DeviceToken) => "Очередь запущена · нет привязки",
            QueueMode.Run => "Работает · очередь активна",
            _ => "Остановлен",
        };
    }

    private void Log(string line)
    {
        _log.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
        // Keeps only the newest 200 lines, so adding the 201st entry drops the oldest.
        while (_log.Count > 200)
            _log.RemoveAt(0);
        _push("autopilotState", null);
    }

    public static string SerializeRpcResult(int id, object? result)
    {
        // The request id is echoed back so the client can match this reply to its call.
        return JsonSerializer.Serialize(new { type = "rpc-result", id, result }, JsonOpts);
    }

    public static string SerializeRpcError(int id, string error)
    {
        return JsonSerializer.Serialize(new { type = "rpc-error", id, error }, JsonOpts);
    }

    /// <summary>
    /// Written as a dictionary so the keys come out exactly as "event" and "payload". The camelCase
    /// naming policy does not rename dictionary keys.
    /// </summary>
    public static string SerializePush(string eventName, object? payload)
    {
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["event"] = eventName,
            ["payload"] = payload,
        }, JsonOpts);
    }
}
