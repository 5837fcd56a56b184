/*
 * Runs the viewer as a headless RPC backend. A hidden, zero-opacity form keeps a WinForms message
 * loop alive while a background loop reads one JSON request per line from standard input. Replies
 * and push events go to standard output, one JSON object per line. Each request runs on its own
 * thread-pool task, so replies can arrive out of order and are matched by id. When input ends the
 * form closes, which ends Application.Run and disposes the hub.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Cpq.Viewer;

internal static class ViewerElectronRpcRunner
{
    public static int Run()
    {
        using var host = new ViewerElectronHostForm();
        System.Windows.Forms.Application.Run(host);
        return 0;
    }

    private sealed class ViewerElectronHostForm : Form
    {
        private ViewerAppRpcHub? _hub;

        public ViewerElectronHostForm()
        {
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Opacity = 0;
            FormBorderStyle = FormBorderStyle.None;
            Size = new Size(1, 1);
            // The loop starts on Load, once the form has a handle that the final BeginInvoke can
            // use.
            Load += (_, _) => StartRpc();
            FormClosed += (_, _) => _hub?.Dispose();
        }

        private void StartRpc()
        {
            // The push payload is dropped; only the event name is written.
            _hub = new ViewerAppRpcHub(this, (ev, _) => WriteLine(ViewerAppRpcHub.SerializePush(ev, null)));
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
                    if (line is null)
                    {
                        break;
                    }

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        var root = doc.RootElement;
                        // A line lacking type, id or method throws and is skipped by the outer
                        // catch, while other message types are ignored.
                        if (!string.Equals(root.GetProperty("type").GetString(), "rpc", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var id = root.GetProperty("id").GetInt32();
                        var method = root.GetProperty("method").GetString() ?? "";
                        // Params are copied as raw text because doc is disposed when this
                        // iteration ends, possibly before the task runs.
                        var paramsJson = root.TryGetProperty("params", out var p) ? p.GetRawText() : "{}";
                        Task.Run(() =>
                        {
                            using var paramsDoc = JsonDocument.Parse(paramsJson);
                            try
                            {
                                var result = _hub!.Invoke(method, paramsDoc.RootElement);
                                WriteLine(ViewerAppRpcHub.SerializeRpcResult(id, result));
                            }
                            catch (Exception ex)
                            {
                                // Any exception from Invoke, including an unknown method, becomes
                                // an rpc-error carrying only the message.
                                WriteLine(ViewerAppRpcHub.SerializeRpcError(id, ex.Message));
                            }
                        });
                    }
                    catch
                    {
                        // malformed
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Close is queued onto the UI thread. If the form is already gone, the resulting
                // exception is ignored.
                BeginInvoke(new Action(Close));
            }
            catch
            {
                // ignore
            }
        }

        private static void WriteLine(string json)
        {
            Console.Out.WriteLine(json);
            // Flushing after every message lets the reading process see each line immediately.
            Console.Out.Flush();
        }
    }
}
