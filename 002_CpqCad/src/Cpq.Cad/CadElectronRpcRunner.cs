/*
 * Runs a hidden WinForms host that serves JSON-line RPC over standard input and output. A
 * background thread reads requests from stdin and marshals each onto the UI thread with
 * BeginInvoke, where the hub handles it and the reply is written to stdout; hub push events use
 * the same writer. When stdin closes, the form is closed, which ends the message loop and returns
 * exit code 0.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Cpq.Cad
{
    internal static class CadElectronRpcRunner
    {
        public static int Run()
        {
            using var host = new CadElectronHostForm();
            Application.Run(host);
            return 0;
        }

        /// <summary>
        /// Invisible 1x1 form that exists to own a message loop and window handle, so RPC work runs
        /// on the UI thread.
        /// </summary>
        private sealed class CadElectronHostForm : Form
        {
            private CadAppRpcHub? _hub;

            public CadElectronHostForm()
            {
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
                Opacity = 0;
                FormBorderStyle = FormBorderStyle.None;
                Size = new System.Drawing.Size(1, 1);
                // RPC starts on Load, after the window handle exists, so BeginInvoke from the
                // reader thread has a target.
                Load += (_, _) => StartRpc();
                FormClosed += (_, _) => _hub?.Dispose();
            }

            private void StartRpc()
            {
                _hub = new CadAppRpcHub(this, (ev, payload) => WriteLine(CadAppRpcHub.SerializePush(ev, payload)));
                Task.Run(ReadLoop);
            }

            private void ReadLoop()
            {
                try
                {
                    using var stdin = Console.OpenStandardInput();
                    using var reader = new StreamReader(stdin);
                    while (true)
                    {
                        string? line = reader.ReadLine();
                        if (line == null)
                            break;
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        try
                        {
                            using var doc = JsonDocument.Parse(line);
                            var root = doc.RootElement;
                            // Lines whose type is not "rpc" (case-insensitive) are ignored; a
                            // missing id or method throws and is reported below.
                            string type = root.TryGetProperty("type", out var tp) ? tp.GetString() ?? "" : "";
                            if (!string.Equals(type, "rpc", StringComparison.OrdinalIgnoreCase))
                                continue;
                            int id = root.GetProperty("id").GetInt32();
                            string method = root.GetProperty("method").GetString() ?? "";
                            // Params are copied as raw text because doc is disposed when this
                            // iteration ends, before the UI-thread callback runs; absent params
                            // become an empty object.
                            string paramsJson = root.TryGetProperty("params", out var pr) ? pr.GetRawText() : "{}";
                            BeginInvoke(() =>
                            {
                                using var pdoc = JsonDocument.Parse(paramsJson);
                                HandleRpc(id, method, pdoc.RootElement);
                            });
                        }
                        catch (Exception ex)
                        {
                            // Parse failures carry id 0 since the request id may not have been
                            // read.
                            WriteLine(JsonSerializer.Serialize(new { type = "rpc-error", id = 0, error = "parse: " + ex.Message }));
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    // End of stdin closes the form on the UI thread; exceptions here and from the
                    // read loop are swallowed.
                    BeginInvoke(new Action(Close));
                }
                catch
                {
                }
            }

            private void HandleRpc(int id, string method, JsonElement parms)
            {
                try
                {
                    // Hub exceptions become an rpc-error reply with the same id, so a failing call
                    // still gets an answer carrying its id.
                    object? result = _hub!.Invoke(method, parms);
                    WriteLine(CadAppRpcHub.SerializeRpcResult(id, result));
                }
                catch (Exception ex)
                {
                    WriteLine(CadAppRpcHub.SerializeRpcError(id, ex.Message));
                }
            }

            private static void WriteLine(string json)
            {
                // Flushing after each line lets the reading process see every message immediately.
                Console.Out.WriteLine(json);
                Console.Out.Flush();
            }
        }
    }
}
