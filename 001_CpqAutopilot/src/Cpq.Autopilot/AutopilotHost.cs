/*
 * Polls the Platform job queue from a WinForms timer every 8 seconds. Each tick sends a heartbeat.
 * Only in Running mode does it ask for the next job, run it through AutopilotJobRunner and report
 * the result with CompleteJobAsync. Paused mode keeps the heartbeat going, so the device stays
 * online without taking work, and Stopped halts the timer. Ticks do nothing until the profile has
 * both an API base URL and a device token.
 */
using Cpq.Cad;

namespace Cpq.Autopilot;

/// <summary>
/// API queue loop: heartbeat + poll-next only when running or paused.
/// Pause keeps heartbeat but skips polling new work.
/// </summary>
public sealed class AutopilotHost : IDisposable
{
    private readonly Func<AutopilotProfile> _profile;
    private readonly Action<string> _log;
    private readonly System.Windows.Forms.Timer _timer;
    private HostMode _mode = HostMode.Stopped;
    private bool _busy;
    private bool _disposed;

    private enum HostMode
    {
        Stopped,
        Paused,
        Running,
    }

    public AutopilotHost(Func<AutopilotProfile> profile, Action<string> log)
    {
        _profile = profile;
        _log = log;
        _timer = new System.Windows.Forms.Timer { Interval = 8000 };
        // The timer fires on the UI thread, and ConfigureAwait(true) resumes there, so mode, busy
        // flag and log are all touched from that thread.
        _timer.Tick += async (_, _) => await TickAsync().ConfigureAwait(true);
    }

    public bool Running => _mode == HostMode.Running;

    public void Start()
    {
        if (_disposed)
            return;
        if (_mode == HostMode.Running)
            return;
        _mode = HostMode.Running;
        _timer.Start();
        // Ticks once right away instead of waiting for the first 8-second interval.
        _ = TickAsync();
        _log("Очередь запущена");
    }

    public void Pause()
    {
        if (_disposed)
            return;
        if (_mode == HostMode.Paused)
            return;
        _mode = HostMode.Paused;
        // In pause the timer keeps running so heartbeats continue. Coming from Running, it is
        // already started.
        _timer.Start();
        _ = TickAsync();
        _log("Пауза: устройство онлайн, новые задания не берутся");
    }

    public void Stop()
    {
        if (_disposed)
            return;
        if (_mode == HostMode.Stopped)
            return;
        _mode = HostMode.Stopped;
        _timer.Stop();
        _log("Очередь остановлена");
    }

    public void Dispose()
    {
        _disposed = true;
        _mode = HostMode.Stopped;
        _timer.Stop();
        _timer.Dispose();
    }

    public async Task TickAsync()
    {
        // _busy stops a slow job from overlapping a later tick, and that later tick is skipped
        // rather than queued.
        if (_disposed || _busy || _mode == HostMode.Stopped)
            return;
        var profile = _profile();
        if (string.IsNullOrWhiteSpace(profile.ApiBaseUrl) || string.IsNullOrWhiteSpace(profile.DeviceToken))
            return;

        _busy = true;
        try
        {
            using var client = new CadAxisClient(profile.ApiBaseUrl);
            await client.HeartbeatAsync(profile.DeviceToken!).ConfigureAwait(true);
            // The mode is checked again after the heartbeat await, because Pause or Stop may have
            // run on the UI thread in the meantime.
            if (_mode != HostMode.Running)
                return;
            var (ok, job, _) = await JobClient.PollNextAsync(client, profile.DeviceToken!).ConfigureAwait(true);
            if (!ok || job == null)
                return;

            _log("Job " + job.JobId + " · " + AutopilotJobRunner.ReadKind(job.Raw));
            string status, detail;
            // Exceptions from the runner become a failure status, so the job is still completed on
            // the server. Errors in the HTTP calls reach the outer catch and are only logged.
            try
            {
                (status, detail) = AutopilotJobRunner.Run(job, profile);
            }
            catch (Exception ex)
            {
                (status, detail) = ("failure", ex.Message);
            }

            await client.CompleteJobAsync(profile.DeviceToken!, job.JobId, status, detail).ConfigureAwait(true);
            _log(status + ": " + detail);
        }
        catch (Exception ex)
        {
            _log(ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }
}
