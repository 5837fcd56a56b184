/*
 * Runs the RPC hub headless behind an invisible form, exchanging one JSON message per line over
 * standard input and output. A background task reads each request line and queues the call onto
 * the form's UI thread with BeginInvoke. There the hub runs and the reply or error is written to
 * stdout, and push events from the hub are written the same way. When stdin closes, the form
 * closes, the message loop ends and Run returns 0.
 */
using System.IO;
using System.Text.Json;

namespace Cpq.Autopilot;

/// <summary>Headless RPC bridge for Backstage in-process WebView2 (no second window).</summary>
internal static class AutopilotElectronRpcRunner
{
    public static int Run()
    {
        using var host = new AutopilotElectronHostForm();
        System.Windows.Forms.Application.Run(host);
        return 0;
    }

    private sealed class AutopilotElectronHostForm : Form
    {
        private AutopilotAppRpcHub? _hub;

        public AutopilotElectronHostForm()
        {
            // The form exists only to own a message loop and a UI thread, and these settings keep
            // it out of sight.
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Opacity = 0;
            FormBorderStyle = FormBorderStyle.None;
            Size = new System.Drawing.Size(1, 1);
            // The hub starts on Load, once the form's handle exists, so BeginInvoke calls from the
            // reader thread have a window to post to.
            Load += (_, _) => StartRpc();
            FormClosed += (_, _) => _hub?.Dispose();
        }

        private void StartRpc()
        {
            // Push payloads are dropped here, so only the event name reaches the client.
            _hub = new AutopilotAppRpcHub(this, (ev, _) => WriteLine(AutopilotAppRpcHub.SerializePush(ev, null)));
            Task.Run(ReadLoop);
        }

        private void ReadLoop()
        {
            try
            {
                using var reader = new StreamReader(Console.OpenStandardInput());
                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                        break;
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        var root = doc.RootElement;
                        // Lines whose type is not "rpc" are skipped without a reply. A line
                        // missing type, id or method throws and is dropped as malformed, also
                        // without a reply.
                        if (!string.Equals(root.GetProperty("type").GetString(), "rpc", StringComparison.OrdinalIgnoreCase))
                            continue;
                        var id = root.GetProperty("id").GetInt32();
                        var method = root.GetProperty("method").GetString() ?? "";
                        // Params are copied as raw text because doc is disposed when this
                        // iteration ends, before the queued call runs. Missing params become an
                        // empty object.
                        var parmsJson = root.TryGetProperty("params", out var p) ? p.GetRawText() : "{}";
                        BeginInvoke(new Action(() =>
                        {
                            using var parsed = JsonDocument.Parse(parmsJson);
                            try
                            {
                                // Hub exceptions, including unknown methods, become an rpc-error
                                // carrying the exception message.
                                var result = _hub!.Invoke(method, parsed.RootElement);
                                WriteLine(AutopilotAppRpcHub.SerializeRpcResult(id, result));
                            }
                            catch (Exception ex)
                            {
                                WriteLine(AutopilotAppRpcHub.SerializeRpcError(id, ex.Message));
                            }
                        }));
                    }
                    catch
                    {
                        /* ignore malformed line */
                    }
                }
            }
            catch
            {
                /* ignore */
            }
            try
            {
                // Reached at end of input or on a read failure, and closing the form ends
                // Application.Run. The catch covers the case where the form is already gone.
                BeginInvoke(new Action(Close));
            }
            catch
            {
                /* ignore */
            }
        }

        private static void WriteLine(string json)
        {
            Console.Out.WriteLine(json);
            // Flushed so the peer receives each message as soon as it is written.
            Console.Out.Flush();
        }
    }
}
