/*
 * Polls the platform for its next job on a WinForms timer and turns that job into a pending Apply
 * document for the T-FLEX add-in. It then reports the job back to the platform. JobPollService
 * owns the timer and a busy flag that keeps polls from overlapping. It polls only when an
 * environment variable opts in and the profile has an API URL and a device token that does not
 * start with "local-". JobClient holds the three steps the service calls in order: poll, write the
 * local Apply document, and complete.
 */
namespace Cpq.Cad;

internal sealed class JobPollService : IDisposable
{
    /// <summary>
    /// The profile is read through a delegate on each tick, so later changes such as a new token
    /// after pairing are picked up.
    /// </summary>
    private readonly Func<DeviceProfile> _profile;
    private readonly Action<string> _onStatus;
    private readonly System.Windows.Forms.Timer _timer;
    private bool _busy;
    private bool _disposed;

    public JobPollService(Func<DeviceProfile> profile, Action<string> onStatus, int intervalMs = 20000)
    {
        _profile = profile;
        _onStatus = onStatus;
        // The interval is at least 5000 ms; for example, 1000 becomes 5000, and the default is
        // 20000.
        _timer = new System.Windows.Forms.Timer { Interval = Math.Max(5000, intervalMs) };
        // ConfigureAwait(true) keeps continuations on the UI thread, where the busy flag and the
        // status callback are used.
        _timer.Tick += async (_, _) => await TickAsync().ConfigureAwait(true);
    }

    public void Start()
    {
        if (_disposed) return;
        // By default Cad.exe does not claim Platform jobs.
        if (!string.Equals(Environment.GetEnvironmentVariable("CAD_AXIS_CAD_CLAIMS_JOBS"), "1", StringComparison.OrdinalIgnoreCase))
        {
            // Any value other than "1" leads to this message, and the timer never starts.
            _onStatus("Очередь производства — Платформа CPQ · Autopilot (не Cad.exe)");
            return;
        }

        _timer.Start();
        // The first poll starts at once instead of after a full interval. It is not awaited, and
        // TickAsync reports its own errors through the status callback.
        _ = TickAsync();
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Stop();
        _timer.Dispose();
    }

    public async Task TickAsync()
    {
        // A tick that arrives while an earlier poll is still awaiting is skipped. A profile
        // without a URL or token, or with a "local-" token, is skipped quietly.
        if (_disposed || _busy) return;
        var profile = _profile();
        if (string.IsNullOrWhiteSpace(profile.ApiBaseUrl) || string.IsNullOrWhiteSpace(profile.DeviceToken) ||
            profile.DeviceToken.StartsWith("local-", StringComparison.OrdinalIgnoreCase))
            return;

        _busy = true;
        try
        {
            using var client = new CadAxisClient(profile.ApiBaseUrl);
            var (ok, job, msg) = await JobClient.PollNextAsync(client, profile.DeviceToken).ConfigureAwait(true);
            // A failed poll, or one that returns no job, ends silently and its message is dropped.
            if (!ok || job is null) return;

            var (path, status, detail) = JobClient.EnqueueLocalApply(
                string.IsNullOrWhiteSpace(job.ProjectId) ? profile.ProjectId : job.ProjectId!,
                job);

            // "failed" and "failure" are reported as "failure", and every other status, including
            // "queued", as "partial". For example, a queued full-scope job is still reported as
            // partial.
            var reportStatus = status is "failed" or "failure" ? "failure" : "partial";
            var (reported, reportMsg) = await JobClient.CompleteAsync(client, profile.DeviceToken, job, reportStatus, detail).ConfigureAwait(true);
            // Starting T-FLEX is attempted whether or not the report succeeded.
            var launch = TFlexLauncher.TryStart() ? " · T-FLEX запущен" : " · откройте T-FLEX (Add-in подхватит Apply)";
            _onStatus(reported ? $"Задание {job.JobId}: {reportStatus} → {path}{launch}" : $"Задание {job.JobId}: {reportMsg}");
        }
        catch (Exception ex)
        {
            _onStatus("Опрос заданий: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }
}

public static class JobClient
{
    public sealed class JobInfo
    {
        public string JobId { get; init; } = "";
        public string Mode { get; init; } = "run";
        public string Scope { get; init; } = "full";
        public string? ProjectId { get; init; }
        public List<string> NodeIds { get; init; } = new();
        public Dictionary<string, string> ComputedValues { get; init; } = new();
        public string Raw { get; init; } = "";
    }

    public static async Task<(bool ok, JobInfo? job, string message)> PollNextAsync(
        CadAxisClient client, string deviceToken, CancellationToken ct = default)
    {
        // There are three outcomes: (false, null) on poll failure, (true, null) when there is no
        // job, and (true, job) when a job is received.
        var r = await client.NextJobAsync(deviceToken, ct).ConfigureAwait(false);
        if (!r.HttpOk || !r.Ok)
            return (false, null, r.Message ?? "poll failed");
        if (r.Job is null)
            return (true, null, r.Message ?? "No jobs");
        return (true, r.Job, "Job received");
    }

    /// <summary>Queue local Apply job for the T-FLEX Add-in.</summary>
    public static (string path, string status, string detail) EnqueueLocalApply(string projectId, JobInfo job)
    {
        var graph = CaptureStore.Load(projectId);
        if (graph is null || graph.Nodes.Count == 0)
            return ("", "failed", "нет захвата CAD — сначала Capture в T-FLEX");

        var bindings = BindingsStore.Load(projectId);
        if (bindings is null)
            return ("", "failed", "нет правил модели (bindings)");

        // A job with no computed values gets fixed sample values, such as ui:width 1100. The job's
        // own values are copied, so the document does not share its dictionary.
        var computed = job.ComputedValues.Count > 0
            ? new Dictionary<string, string>(job.ComputedValues)
            : new Dictionary<string, string>
            {
                ["ui:width"] = "1100",
                ["var:v_height"] = "750",
                ["const:c_mat"] = "Steel",
            };

        var doc = new Cpq.Core.Generate.ApplyJobDocument
        {
            JobId = "plat_" + job.JobId,
            PlatformJobId = job.JobId,
            ProjectId = projectId,
            Mode = string.IsNullOrWhiteSpace(job.Mode) ? "run" : job.Mode,
            Scope = string.IsNullOrWhiteSpace(job.Scope) ? "full" : job.Scope,
            NodeIds = new List<string>(job.NodeIds),
            CapturePath = CaptureStore.PathFor(projectId),
            BindingsPath = BindingsStore.PathFor(projectId),
            ComputedValues = computed,
        };

        var path = Cpq.Core.Generate.ApplyJobIO.WritePending(doc);
        // "partial" is returned when the document reports a partial scope, otherwise "queued".
        var status = doc.IsPartialScope ? "partial" : "queued";
        var detail =
            $"Apply job written for T-FLEX Add-in: {path}. "
            + "Process pending Apply jobs (or auto-watch). Master untouched.";
        return (path, status, detail);
    }

    public static async Task<(bool ok, string message)> CompleteAsync(
        CadAxisClient client, string deviceToken, JobInfo job, string status, string detail,
        CancellationToken ct = default)
    {
        var r = await client.CompleteJobAsync(deviceToken, job.JobId, status, detail, ct).ConfigureAwait(false);
        // Success needs both the HTTP call and the response status to be OK; the message falls
        // back to a fixed text.
        return (r.HttpOk && r.Ok, r.Message ?? "complete done");
    }
}
