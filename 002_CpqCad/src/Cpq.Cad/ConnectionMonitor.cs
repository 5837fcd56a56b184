/*
 * Periodically checks whether the add-in's paired device can reach the API and reports the result
 * through a callback. A WinForms timer calls `TickAsync`, which reads the current profile, decides
 * between disconnected, local stub and offline states without any network call where it can, and
 * otherwise sends a heartbeat. Each outcome goes through `Set`, which records the state and raises
 * the callback. Overlapping ticks are skipped through an interlocked flag, and the static helpers
 * map a state to a badge colour and label.
 */
using System.Threading;
using System.Windows.Forms;

namespace Cpq.Cad;

/// <summary>Background heartbeat + connection state for the add-in.</summary>
public sealed class ConnectionMonitor : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Func<DeviceProfile> _getProfile;
    private readonly Action<ConnectionState, string> _onState;
    /// <summary>
    /// 1 while a check is running, 0 otherwise; read and written only through `Interlocked`.
    /// </summary>
    private int _inFlight;
    private ConnectionState _state;

    public ConnectionState State => _state;

    public ConnectionMonitor(Func<DeviceProfile> getProfile, Action<ConnectionState, string> onState, int intervalMs = 15000)
    {
        _getProfile = getProfile;
        _onState = onState;
        // Intervals are clamped to at least 5000 ms, so passing 1000 still ticks every 5 seconds.
        _timer = new System.Windows.Forms.Timer { Interval = Math.Max(5000, intervalMs) };
        // `ConfigureAwait(true)` resumes on the captured context, so the callback runs on the
        // thread the tick started on.
        _timer.Tick += async (_, _) => await TickAsync().ConfigureAwait(true);
    }

    public void Start()
    {
        _timer.Start();
        // Runs one check right away instead of waiting a full interval for the first status.
        _ = TickAsync();
    }

    public void Stop() => _timer.Stop();

    public async Task TickAsync()
    {
        // If a check is already running, this tick returns at once rather than sending a second
        // heartbeat.
        if (Interlocked.Exchange(ref _inFlight, 1) == 1) return;
        try
        {
            var profile = _getProfile();
            // Checks run in order: no token means Disconnected, a "local-" token means LocalStub,
            // and an empty URL means Offline; none of these touch the network.
            if (string.IsNullOrWhiteSpace(profile.DeviceToken))
            {
                Set(ConnectionState.Disconnected, "Нет device token — Pair сначала.");
                return;
            }
            if (profile.DeviceToken.StartsWith("local-", StringComparison.OrdinalIgnoreCase))
            {
                Set(ConnectionState.LocalStub, "Локальный stub token (API не подтверждён).");
                return;
            }
            if (string.IsNullOrWhiteSpace(profile.ApiBaseUrl))
            {
                Set(ConnectionState.Offline, "API URL пуст.");
                return;
            }
            try
            {
                // A fresh client with a 6-second timeout is created and disposed on every tick.
                using var client = new CadAxisClient(profile.ApiBaseUrl, TimeSpan.FromSeconds(6));
                var hb = await client.HeartbeatAsync(profile.DeviceToken).ConfigureAwait(true);
                // Online needs both HTTP success and a positive reply; only then is the heartbeat
                // time stamped and the profile saved.
                if (hb.HttpOk && hb.Ok)
                {
                    profile.LastHeartbeatUtc = DateTimeOffset.UtcNow;
                    DeviceProfileStore.Save(profile);
                    Set(ConnectionState.Online, "Online · server " + (hb.ServerTime ?? "ok"));
                }
                else
                    Set(ConnectionState.Offline, hb.Message ?? "Heartbeat rejected");
            }
            catch (Exception ex)
            {
                Set(ConnectionState.Offline, "Heartbeat failed: " + ex.Message);
            }
        }
        finally
        {
            // Cleared in `finally` so early returns and failures still allow the next tick to run.
            Interlocked.Exchange(ref _inFlight, 0);
        }
    }

    private void Set(ConnectionState state, string detail)
    {
        _state = state;
        _onState(state, detail);
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }

    /// <summary>
    /// Disconnected and any other unlisted state fall back to the theme's muted colour.
    /// </summary>
    public static System.Drawing.Color ColorFor(ConnectionState state) => state switch
    {
        ConnectionState.Online => System.Drawing.Color.FromArgb(21, 128, 61),
        ConnectionState.LocalStub => System.Drawing.Color.FromArgb(180, 83, 9),
        ConnectionState.Offline => System.Drawing.Color.FromArgb(185, 28, 28),
        _ => Cpq.UI.CpqTheme.Muted,
    };

    public static string LabelFor(ConnectionState state) => state switch
    {
        ConnectionState.Online => "ONLINE",
        ConnectionState.LocalStub => "LOCAL",
        ConnectionState.Offline => "OFFLINE",
        _ => "DISCONNECTED",
    };
}
