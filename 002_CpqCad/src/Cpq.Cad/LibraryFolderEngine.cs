/*
 * Keeps a local library folder under the user profile in step with a remote API and sends local
 * edits back to it. Login or Provision checks the credentials, stores them with the access token
 * encrypted by DPAPI, registers the folder as a sync root, and calls EnsureLoop, which starts one
 * polling thread, one FileSystemWatcher and one upload thread per process. The polling thread
 * calls SyncOnce every 20 seconds; a reset response makes it download the listed files and rewrite
 * index.json, which maps relative paths to ids, etags and sizes. Watcher events pass through a
 * queue to UploadLoop, which waits until a path has been quiet for 2 seconds and then PUTs or
 * DELETEs it, updating the same index under IndexGate. Every path writes its progress into one
 * shared status snapshot guarded by Gate, and callers read it as a copy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Cpq.Cad;

/// <summary>
/// Client for the offline-first library folder: syncs files from the API into a local
/// folder registered as a Windows Cloud Files sync root and uploads local changes.
/// </summary>
internal static class LibraryFolderEngine {
    /// <summary>
    /// Folder name under the user profile that DefaultRoot combines; it contains a space, which is
    /// why OpenFolder quotes the path.
    /// </summary>
    public const string FolderName = "Platforma CPQ";

    /// <summary>
    /// Reads are case-insensitive so camelCase server JSON binds to the payload properties;
    /// WriteIndented affects the index and CAD state files written with these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// One shared client for every call in this class, always used through synchronous Send; the
    /// 10-minute timeout has to cover whole file downloads and uploads.
    /// </summary>
    private static readonly HttpClient Http = new() {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Gate guards only _status; IndexGate serialises the load-modify-save of index.json between
    /// the polling thread and the upload thread.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly object IndexGate = new();
    private static LibraryFolderStatus _status = new();
    /// <summary>
    /// 0 until EnsureLoop first runs, then 1; Interlocked.Exchange on it lets exactly one caller
    /// start the threads.
    /// </summary>
    private static int _loopStarted;
    private static FileSystemWatcher? _watcher;
    /// <summary>
    /// Full local path mapped to the UTC ticks at which DownloadFile replaced it. QueueUpload
    /// ignores watcher events for that path for 4 seconds, so a download is not sent straight back
    /// as an upload. Keys are case-insensitive to match Windows path matching.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> OwnWrites = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled by watcher event threads and by TryUpload when it retries a failed item; drained only
    /// by UploadLoop.
    /// </summary>
    private static readonly ConcurrentQueue<PendingUpload> Uploads = new();

    /// <summary>
    /// One watcher event. At is the time of the last event, or a point 15 seconds in the future for
    /// a retry, and UploadLoop acts once At is more than 2 seconds in the past.
    /// </summary>
    private sealed class PendingUpload {
        public string Path { get; set; } = "";
        public bool Deleted { get; set; }
        public DateTime At { get; set; }
    }

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), FolderName);

    /// <summary>
    /// Holds secret.bin and index.json.
    /// </summary>
    public static string StateDir => Path.Combine(Cpq.Core.ProductDirs.LocalAppData, "LibraryFolder");

    public static LibraryFolderStatus Status
    {
        // Returns a copy taken under the lock. SetStatus swaps in a whole new object, so a reader
        // never sees half of one update.
        get { lock (Gate) return _status.Copy(); }
    }

    public static object StatusView()
    {
        // Reads one snapshot so that every field below comes from the same status update.
        var s = Status;
        return new { phase = s.Phase, message = s.Message, folder = s.Folder, file = s.FileName, cfapi = s.CfApi };
    }

    public static void OpenFolder()
    {
        var root = DefaultRoot;
        // Created first so Explorer has something to open before any sync has run.
        Directory.CreateDirectory(root);
        Process.Start(new ProcessStartInfo {
            FileName = "explorer.exe",
            Arguments = "\"" + root + "\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Logs in via the API and publishes the library folder to Explorer.
    /// </summary>
    public static string Login(string apiUrl, string email, string password, bool persistLogon)
    {
        // Null becomes empty and trailing slashes are removed, because every request URL later
        // appends "/auth/login" or "/sync/..." directly.
        apiUrl = (apiUrl ?? "").Trim().TrimEnd('/');
        email = (email ?? "").Trim();
        // The password is not trimmed, only rejected when empty; the error is also written into
        // the status by Fail.
        if (apiUrl.Length == 0 || email.Length == 0 || string.IsNullOrEmpty(password)) {
            return Fail("Укажите адрес API, email и пароль.");
        }

        try {
            // The token is requested before anything is saved, so bad credentials throw into the
            // catch and leave the stored secret, state file and folder untouched.
            var token = RequestToken(apiUrl, email, password);
            // The password is kept alongside the token so Loop and TryUpload can request a new
            // token when the saved one is missing or rejected.
            SaveSecret(new SavedSecret {
                ApiUrl = apiUrl, Email = email, Password = password, AccessToken = token
            });
            WriteCadState(apiUrl, email);
            Directory.CreateDirectory(DefaultRoot);
            DisconnectLegacyDrive();
            // The returned detail goes into the status CfApi field; a null detail keeps the
            // previous value (see SetStatus).
            var cfDetail = LibraryCfSyncRoot.TryRegister(DefaultRoot);
            SetStatus("syncing", "Вход выполнен. Обновляем список.", DefaultRoot, null, cfDetail);
            if (persistLogon) RegisterLogon();
            EnsureLoop();
            // An empty string means success; any other return value is the error message.
            return "";
        } catch (Exception ex) {
            return Fail(ex.Message);
        }
    }

    /// <summary>Hidden mode for logon/install provisioning.</summary>
    public static int RunHidden()
    {
        // Without stored credentials the process exits with 0 and starts nothing.
        var secret = LoadSecret();
        if (secret == null) return 0;
        Directory.CreateDirectory(DefaultRoot);

        DisconnectLegacyDrive();
        var cfDetail = LibraryCfSyncRoot.TryRegister(DefaultRoot);
        SetStatus("syncing", "Папка библиотеки", DefaultRoot, null, cfDetail);
        EnsureLoop();

        // The sync threads are background threads and would end with the process, so this thread
        // blocks forever to keep them alive.
        while (true) {
            Thread.Sleep(1000);
        }
    }

    /// <summary>Reads the JSON file written by the installer and logs in silently.</summary>
    public static int Provision(string provisionPath)
    {
        try {
            // Missing properties become empty strings. persistLogon counts only as the JSON
            // literal true, so the string "true" yields false.
            using var doc = JsonDocument.Parse(File.ReadAllText(provisionPath));
            var root = doc.RootElement;
            var apiUrl = root.TryGetProperty("apiUrl", out var a) ? a.GetString() ?? "" : "";
            var user = root.TryGetProperty("username", out var u) ? u.GetString() ?? "" : "";
            var passFile = root.TryGetProperty("passwordFile", out var pf) ? pf.GetString() ?? "" : "";
            var persist = root.TryGetProperty("persistLogon", out var p) && p.ValueKind == JsonValueKind.True;

            // The password comes from a separate file; if that file is missing the password is
            // empty and Login fails with its validation message.
            var password = File.Exists(passFile) ? File.ReadAllText(passFile).Trim() : "";
            var err = Login(apiUrl, user, password, persist);
            // The provision file is deleted whether or not login succeeded, and a failed delete is
            // ignored.
            try { File.Delete(provisionPath); } catch { }
            if (err.Length > 0) {
                Console.Error.WriteLine(err);
                return 1;
            }

            // Wait briefly for the first synchronization or an offline start.
            var until = DateTime.UtcNow.AddSeconds(90);
            while (DateTime.UtcNow < until) {
                var s = Status;
                if (s.Phase is "synced" or "offline") {
                    return s.Phase == "synced" ? 0 : 2;
                }
                if (s.Phase == "error") return 1;
                Thread.Sleep(400);
            }

            return Directory.Exists(DefaultRoot) ? 0 : 1;
        } catch (Exception ex) {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>Offline self-test: API login + Cloud Files sync of one file.</summary>
    public static int RunSelfTest()
    {
        // -1 attaches to the parent process console, so a process started without its own console
        // can write results to the launching terminal.
        AttachConsole(-1);

        // The fake API runs in-process on a free loopback port, so the test needs no network.
        var port = FreePort();
        var prefix = "http://127.0.0.1:" + port + "/";
        // Counts content downloads served by the fake server; it is incremented on the server
        // thread with Interlocked and read here after each sync.
        var hits = 0;
        var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var serverTask = Task.Run(() => {
            while (listener.IsListening) {
                System.Net.HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { break; }
                var path = ctx.Request.Url?.AbsolutePath ?? "";
                if (path == "/auth/login") {
                    WriteJson(ctx, 200, "{\"accessToken\":\"test-token\"}");
                } else if (path.StartsWith("/sync/changes", StringComparison.Ordinal)) {
                    // A request carrying the cursor from the first reply gets an empty non-reset
                    // answer. Any other request gets a reset listing one folder and one 5-byte
                    // file, so the first sync downloads and the second must not.
                    if (ctx.Request.QueryString["cursor"] == "abc:1:1") {
                        WriteJson(ctx, 200, "{\"cursor\":\"abc:1:1\",\"reset\":false,\"folders\":[],\"files\":[]}");
                    } else {
                        WriteJson(ctx, 200,
                            "{\"cursor\":\"abc:1:1\",\"reset\":true," +
                            "\"folders\":[{\"id\":\"p\",\"path\":\"Лестница в помещении\",\"modifiedAt\":\"2026-01-01T00:00:00.000Z\"}]," +
                            "\"files\":[{\"id\":\"11111111-1111-1111-1111-111111111111\",\"path\":\"Лестница в помещении/note.txt\"," +
                            "\"size\":5,\"etag\":\"\\\"e1\\\"\",\"modifiedAt\":\"2026-01-01T00:00:00.000Z\"}]}");
                    }
                } else if (path.Contains("/content", StringComparison.Ordinal)) {
                    Interlocked.Increment(ref hits);
                    // Five bytes, matching the size 5 in the listing, so a later size comparison
                    // can skip this file.
                    var data = Encoding.UTF8.GetBytes("hello");
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "text/plain";
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                } else {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            }
        });

        // A random directory name keeps repeated or parallel runs apart; the finally block deletes
        // it.
        var root = Path.Combine(Path.GetTempPath(), "cpq-folder-selftest-" + Guid.NewGuid().ToString("N"));
        try {
            // Exit code 1 marks a failed check, 2 an unexpected exception and 0 success.
            if (!LibraryCfSyncRoot.IsSupportedOs()) {
                Console.Error.WriteLine("FAIL: OS older than Windows 10 1809");
                return 1;
            }

            var token = RequestToken("http://" + "127.0.0.1:" + port, "a@b.c", "secret");
            if (token != "test-token") {
                Console.Error.WriteLine("FAIL: login token");
                return 1;
            }

            // Cloud Files API: the folder is a real OS sync root.
            var cfFail = LibraryCfSyncRoot.TryRegister(root);
            if (cfFail != null) {
                Console.Error.WriteLine("FAIL: CfRegisterSyncRoot " + cfFail);
                return 1;
            }

            // A null cursor and no known index make SyncOnce take the reset branch and download
            // unconditionally.
            var first = SyncOnce("http://" + "127.0.0.1:" + port, token, root, null);
            if (!first.Ok) {
                Console.Error.WriteLine("FAIL: first sync " + first.Error);
                return 1;
            }
            var file = Path.Combine(root, "Лестница в помещении", "note.txt");
            if (!File.Exists(file) || File.ReadAllText(file) != "hello") {
                Console.Error.WriteLine("FAIL: file missing or partial");
                return 1;
            }
            // Downloads are staged as .cpqpart files under root\.sync, so any .cpqpart file left
            // anywhere means a staging file was not removed.
            if (Directory.GetFiles(root, "*.cpqpart", SearchOption.AllDirectories).Length != 0) {
                Console.Error.WriteLine("FAIL: partial file left behind");
                return 1;
            }

            var afterFirst = hits;
            // With the cursor the fake server returns reset=false, so SyncOnce returns before any
            // download and hits must stay equal to afterFirst.
            var second = SyncOnce("http://" + "127.0.0.1:" + port, token, root, first.Cursor);
            if (!second.Ok || second.Reset) {
                Console.Error.WriteLine("FAIL: second sync should be a no-op cursor");
                return 1;
            }
            if (hits != afterFirst) {
                Console.Error.WriteLine("FAIL: second open downloaded again");
                return 1;
            }

            // CAD resolves both the list and the concrete project folder without a drive letter.
            var cad = WebDavDriveState.ListProjectFolders(root);
            if (!cad.Any(p => p.Contains("Лестница в помещении", StringComparison.Ordinal))) {
                Console.Error.WriteLine("FAIL: CAD did not list the folder path");
                return 1;
            }
            var resolved = WebDavDriveState.ResolveProjectDirectory(root, "Лестница в помещении", null);
            if (string.IsNullOrWhiteSpace(resolved) || !resolved.Contains("Лестница", StringComparison.Ordinal)) {
                Console.Error.WriteLine("FAIL: CAD did not resolve the project directory");
                return 1;
            }

            // With the listener stopped the request fails, and SyncOnce must report failure
            // without touching files already on disk.
            listener.Stop();
            var offline = SyncOnce("http://" + "127.0.0.1:" + port, token, root, second.Cursor);
            if (offline.Ok) {
                Console.Error.WriteLine("FAIL: expected offline");
                return 1;
            }
            if (File.ReadAllText(file) != "hello") {
                Console.Error.WriteLine("FAIL: offline damaged the file");
                return 1;
            }

            var result = "OK library folder self-test" + Environment.NewLine +
                         "  downloads=" + afterFirst + Environment.NewLine +
                         "  cad=" + resolved + Environment.NewLine;
            Console.WriteLine(result);
            // Also written to a temp file, so the result can be read when no console was attached.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "cpq-folder-selftest-result.txt"), result);
            return 0;
        } catch (Exception ex) {
            Console.Error.WriteLine("FAIL: " + ex);
            return 2;
        } finally {
            // Each cleanup step has its own try, so one failure does not skip the others.
            try { LibraryCfSyncRoot.TryUnregister(root); } catch { }
            try { listener.Close(); } catch { }
            try { serverTask.Wait(2000); } catch { }
            try { Directory.Delete(root, true); } catch { }
        }
    }

    private static void EnsureLoop()
    {
        // Exchange returns the old value, so every call after the first returns here and threads
        // are never started twice.
        if (Interlocked.Exchange(ref _loopStarted, 1) == 1) return;
        var loop = new Thread(Loop) { IsBackground = true, Name = "cpq-library-folder" };
        loop.Start();
        // The watcher starts before the upload thread, but queued events simply wait in Uploads
        // until that thread drains them.
        StartWatcher();
        var up = new Thread(UploadLoop) { IsBackground = true, Name = "cpq-library-upload" };
        up.Start();
    }

    private static void Loop()
    {
        while (true) {
            try {
                // The secret is reloaded on every pass, so a login or a deleted secret file takes
                // effect without a restart.
                var secret = LoadSecret();
                if (secret == null) {
                    // Passing Status.CfApi keeps the current Cloud Files detail in the new status.
                    SetStatus("signed-out", "Войдите в папку библиотеки.", DefaultRoot, null, Status.CfApi);
                    Thread.Sleep(3000);
                    continue;
                }

                string token;
                try {
                    // The saved token is reused when present; a new one is requested only when it
                    // is empty.
                    token = string.IsNullOrWhiteSpace(secret.AccessToken)
                        ? RequestToken(secret.ApiUrl, secret.Email, secret.Password)
                        : secret.AccessToken;
                } catch (Exception ex) {
                    SetStatus("offline", ex.Message, DefaultRoot, null, Status.CfApi);
                    // A failed login is retried after 15 seconds rather than the usual 20.
                    Thread.Sleep(15000);
                    continue;
                }

                // The previous index goes to SyncOnce so DownloadFile can skip files whose size
                // and etag are unchanged.
                var index = LoadIndex();
                var sync = SyncOnce(secret.ApiUrl, token, DefaultRoot, index.Cursor, index.Files);
                // On 401 the loop gets a new token, saves it and retries once. If that login
                // throws, the outer catch sets offline.
                if (!sync.Ok && sync.Unauthorized) {
                    secret.AccessToken = RequestToken(secret.ApiUrl, secret.Email, secret.Password);
                    SaveSecret(secret);
                    token = secret.AccessToken;
                    sync = SyncOnce(secret.ApiUrl, secret.AccessToken, DefaultRoot, index.Cursor, index.Files);
                }

                if (!sync.Ok) {
                    SetStatus("offline", sync.Error ?? "Нет сети", DefaultRoot, null, Status.CfApi);
                    Thread.Sleep(15000);
                    continue;
                }

                // Only a reset replaces the saved cursor and file map. A non-reset reply leaves
                // index.json as it is.
                if (sync.Reset) {
                    lock (IndexGate) {
                        index.Cursor = sync.Cursor;
                        index.Files = sync.Files!;
                        SaveIndex(index);
                    }
                }

                // The token that worked is saved so the next pass does not log in again.
                secret.AccessToken = token;
                SaveSecret(secret);

                SetStatus("synced", "Синхронизировано", DefaultRoot, null, Status.CfApi);
            } catch (Exception ex) {
                SetStatus("offline", ex.Message, DefaultRoot, null, Status.CfApi);
            }

            // Also reached after the outer catch, so an exception still waits 20 seconds before
            // the next pass.
            Thread.Sleep(20000);
        }
    }

    /// <summary>
    /// Makes one GET of /sync/changes, sending the cursor when there is one. A 401 sets
    /// Unauthorized; any other failing status sets Error to "API" plus the code. A successful reply
    /// always returns Ok with the new cursor, and only a reset reply goes on to create folders and
    /// download files. Files is then a new map of every listed file. An exception at any point,
    /// including one rethrown by Task.WaitAll from a failed download, turns the result back to
    /// Ok=false with the exception message.
    /// </summary>
    internal static SyncOnceResult SyncOnce(string apiUrl, string token, string root, string? cursor, Dictionary<string, IndexFile>? known = null)
    {
        var result = new SyncOnceResult();
        try {
            Directory.CreateDirectory(root);
            var url = apiUrl.TrimEnd('/') + "/sync/changes";
            if (!string.IsNullOrWhiteSpace(cursor)) {
                url += "?cursor=" + Uri.EscapeDataString(cursor);
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = Http.Send(req);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                result.Unauthorized = true;
                result.Error = "Сессия истекла";
                return result;
            }

            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) {
                result.Error = "API " + (int)resp.StatusCode;
                return result;
            }

            var payload = JsonSerializer.Deserialize<SyncPayload>(body, JsonOpts);
            if (payload == null) {
                result.Error = "Пустой ответ";
                return result;
            }

            result.Cursor = payload.Cursor ?? "";
            result.Reset = payload.Reset;
            result.Ok = true;
            if (!payload.Reset) return result;

            // Folders are created first, so empty folders exist too. Paths that ToLocal rejects
            // are skipped.
            foreach (var folder in payload.Folders ?? new List<SyncFolder>()) {
                var local = ToLocal(root, folder.Path);
                if (local != null) Directory.CreateDirectory(local);
            }

            // Allows at most three downloads at once; each task waits on the semaphore inside
            // Task.Run.
            var gate = new SemaphoreSlim(3);
            var index = new Dictionary<string, IndexFile>(StringComparer.OrdinalIgnoreCase);
            var tasks = new List<Task>();
            foreach (var file in payload.Files ?? new List<SyncFile>()) {
                // Index keys always use forward slashes, the same form RelativeOf produces for
                // uploads.
                var rel = (file.Path ?? "").Replace('\\', '/');
                index[rel] = new IndexFile {
                    Id = file.Id ?? "",
                    Etag = file.Etag ?? "",
                    Size = file.Size
                };
                tasks.Add(Task.Run(() => {
                    gate.Wait();
                    // The known etag is the one from the previous index, or null for a new path. A
                    // null etag never equals the listing's etag, so the file is downloaded even
                    // when it already exists.
                    try { DownloadFile(apiUrl, token, root, file, known != null && known.TryGetValue(rel, out var had) ? had.Etag : null); }
                    finally { gate.Release(); }
                }));
            }
            Task.WaitAll(tasks.ToArray());
            result.Files = index;
            return result;
        } catch (Exception ex) {
            result.Ok = false;
            result.Error = ex.Message;
            return result;
        }
    }

    private static void DownloadFile(string apiUrl, string token, string root, SyncFile file, string? knownEtag)
    {
        // Returns without error when the path escapes root or the listing has no id, so such
        // entries are indexed but never fetched.
        var rel = (file.Path ?? "").Replace('\\', '/');
        var local = ToLocal(root, rel);
        if (local == null || string.IsNullOrWhiteSpace(file.Id)) return;

        if (File.Exists(local)) {
            var info = new FileInfo(local);
            // Skips only when the local length equals the listed size, the file is not empty and
            // the listed etag equals the indexed one. For example, a 5-byte file with etag e1
            // indexed as e1 is kept, while an empty file is always fetched again.
            if (info.Length == file.Size && info.Length > 0 && (file.Etag ?? "") == knownEtag) return;
        }

        var name = Path.GetFileName(local);
        SetStatus("downloading", "Скачивается " + name, root, name, Status.CfApi);

        // Staged under root\.sync with a random name; CreateNew fails rather than overwrite, and
        // QueueUpload ignores both the folder and the extension.
        var tempDir = Path.Combine(root, ".sync");
        Directory.CreateDirectory(tempDir);
        var part = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".cpqpart");
        try {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                apiUrl.TrimEnd('/') + "/sync/files/" + Uri.EscapeDataString(file.Id) + "/content");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first.
            using var resp = Http.Send(req, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) {
                throw new InvalidOperationException("Файл " + name + " — HTTP " + (int)resp.StatusCode);
            }

            using (var input = resp.Content.ReadAsStream())
            using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                input.CopyTo(output);
            }

            var parent = Path.GetDirectoryName(local);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

            // Recorded before the delete and move, so the watcher events those steps raise fall
            // inside the 4-second window.
            OwnWrites[local] = DateTime.UtcNow.Ticks;
            // File.Move without overwrite throws when the target exists, so the old copy is
            // removed first.
            if (File.Exists(local)) File.Delete(local);
            File.Move(part, local);
        } finally {
            // Removes the staging file when the move did not happen, for example after an HTTP
            // error or a failed copy.
            try { if (File.Exists(part)) File.Delete(part); } catch { }
        }
    }

    /// <summary>
    /// Any failure while creating the watcher is swallowed; sync then continues without sending
    /// local changes.
    /// </summary>
    private static void StartWatcher()
    {
        try {
            Directory.CreateDirectory(DefaultRoot);
            _watcher = new FileSystemWatcher(DefaultRoot) {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            // Created and Changed queue an upload and Deleted queues a delete; repeated Changed
            // events for one file are merged later in UploadLoop.
            FileSystemEventHandler handler = (_, e) => QueueUpload(e.FullPath, e.ChangeType == WatcherChangeTypes.Deleted);
            _watcher.Created += handler;
            _watcher.Changed += handler;
            _watcher.Deleted += handler;
            // A rename becomes a delete of the old path plus an upload of the new one.
            _watcher.Renamed += (_, e) => {
                QueueUpload(e.OldFullPath, true);
                QueueUpload(e.FullPath, false);
            };
        } catch {
        }
    }

    private static void QueueUpload(string fullPath, bool deleted)
    {
        // Matching on backslashes fits the Windows paths the watcher reports for the staging
        // folder.
        if (fullPath.Contains("\\.sync\\", StringComparison.OrdinalIgnoreCase)) return;
        if (fullPath.EndsWith(".cpqpart", StringComparison.OrdinalIgnoreCase)) return;
        // Ignores events within 4 seconds of DownloadFile writing the same path. For example, a
        // write at ticks T followed by an event at T+1s is dropped, while one at T+5s is queued.
        if (OwnWrites.TryGetValue(fullPath, out var ticks) &&
            DateTime.UtcNow.Ticks - ticks < TimeSpan.FromSeconds(4).Ticks) return;
        Uploads.Enqueue(new PendingUpload { Path = fullPath, Deleted = deleted, At = DateTime.UtcNow });
    }

    private static void UploadLoop()
    {
        // Keeps the latest event per path, so a delete followed by a create of the same file leads
        // to one upload.
        var pending = new Dictionary<string, PendingUpload>(StringComparer.OrdinalIgnoreCase);
        while (true) {
            // Empties the queue one item per iteration before it looks at pending work.
            if (Uploads.TryDequeue(out var item)) {
                pending[item.Path] = item;
            } else {
                // Once the queue is empty, sends every path whose last event is over 2 seconds
                // old. A retry with At 15 seconds ahead therefore runs about 17 seconds after it
                // failed.
                foreach (var key in pending.Where(p => DateTime.UtcNow - p.Value.At > TimeSpan.FromSeconds(2)).Select(p => p.Key).ToList()) {
                    if (pending.Remove(key, out var ready)) TryUpload(ready);
                }
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Sends one pending item. Nothing happens when there is no stored secret or the path lies
    /// outside the root. Any exception, such as a network error or a failing status on upload, sets
    /// offline and requeues the item.
    /// </summary>
    private static void TryUpload(PendingUpload item)
    {
        try {
            var secret = LoadSecret();
            if (secret == null) return;
            var rel = RelativeOf(DefaultRoot, item.Path);
            if (rel == null) return;
            LibraryIndex index;
            // Read under the lock so the existing entry's id comes from a complete file.
            lock (IndexGate) index = LoadIndex();
            index.Files.TryGetValue(rel, out var existing);
            var token = string.IsNullOrWhiteSpace(secret.AccessToken)
                ? RequestToken(secret.ApiUrl, secret.Email, secret.Password)
                : secret.AccessToken;

            if (item.Deleted) {
                // A delete is sent only for paths the index knows by id. The entry is removed only
                // on a success status, and other statuses end here without a retry.
                if (existing == null || existing.Id.Length == 0) return;
                using var del = new HttpRequestMessage(HttpMethod.Delete,
                    secret.ApiUrl.TrimEnd('/') + "/sync/files/" + Uri.EscapeDataString(existing.Id));
                del.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var r = Http.Send(del);
                lock (IndexGate) {
                    index = LoadIndex();
                    if (r.IsSuccessStatusCode) index.Files.Remove(rel);
                    SaveIndex(index);
                }
                return;
            }

            // Directories, and files removed since the event, end here.
            if (!File.Exists(item.Path)) return;
            // FileShare.ReadWrite allows reading a file that another program still has open for
            // writing.
            using var stream = File.Open(item.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var content = new StreamContent(stream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Headers.ContentLength = stream.Length;

            using var put = new HttpRequestMessage(HttpMethod.Put,
                secret.ApiUrl.TrimEnd('/') + "/sync/files?path=" + Uri.EscapeDataString(rel));
            put.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            put.Content = content;
            using var resp = Http.Send(put);
            if (!resp.IsSuccessStatusCode) {
                throw new InvalidOperationException("Файл " + Path.GetFileName(item.Path) + " — HTTP " + (int)resp.StatusCode);
            }

            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var uploaded = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            // The index is reloaded inside the lock so changes the polling thread saved in the
            // meantime are not overwritten.
            lock (IndexGate) {
                index = LoadIndex();
                index.Files[rel] = new IndexFile {
                    Id = uploaded.RootElement.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                        ? id.GetString()! : existing?.Id ?? "",
                    Etag = existing?.Etag ?? "",
                    Size = stream.Length
                };
                SaveIndex(index);
            }
        } catch (Exception ex) {
            // не выгружено (нет сети, сессия истекла): сказать и повторить позже
            SetStatus("offline", ex.Message, DefaultRoot, null, Status.CfApi);
            // Delays the retry by 15 seconds on top of the 2-second wait in UploadLoop.
            item.At = DateTime.UtcNow.AddSeconds(15);
            Uploads.Enqueue(item);
        }
    }

    private static string RequestToken(string apiUrl, string email, string password)
    {
        // The body is JSON with email and password properties; the extra header asks the server to
        // put the token in the reply body.
        var json = JsonSerializer.Serialize(new { email, password });
        using var req = new HttpRequestMessage(HttpMethod.Post, apiUrl.TrimEnd('/') + "/auth/login");
        req.Headers.TryAddWithoutValidation("X-LF-Return-Token", "1");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = Http.Send(req);
        var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (!resp.IsSuccessStatusCode) {
            // Uses the server's message when the body has one, otherwise a fixed wrong-credentials
            // text.
            throw new InvalidOperationException(ExtractMessage(body) ?? "Неверный email или пароль");
        }

        // Parse throws on a body that is not JSON, and Login then reports that error.
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("accessToken", out var tok)) {
            throw new InvalidOperationException("Сервер не вернул токен");
        }

        var value = tok.GetString() ?? "";
        // A present but empty token is rejected, so callers never store an empty token as valid.
        if (value.Length == 0) throw new InvalidOperationException("Пустой токен");
        return value;
    }

    /// <summary>
    /// Returns message as a string, or the first element when it is a non-empty array; a body that
    /// is not JSON, or that has neither, gives null.
    /// </summary>
    private static string? ExtractMessage(string body)
    {
        try {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var msg)) {
                if (msg.ValueKind == JsonValueKind.String) return msg.GetString();
                if (msg.ValueKind == JsonValueKind.Array && msg.GetArrayLength() > 0) return msg[0].GetString();
            }
        } catch { }
        return null;
    }

    private static string? ToLocal(string root, string rel)
    {
        // Turns a relative server path into a full path under root, or null. Empty segments are
        // dropped, so "a//b" becomes a\b.
        if (string.IsNullOrWhiteSpace(rel)) return null;
        var parts = rel.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Any "." or ".." segment rejects the whole path before combining.
        if (parts.Any(p => p == "." || p == "..")) return null;
        var path = root;
        foreach (var part in parts) path = Path.Combine(path, part);
        var full = Path.GetFullPath(path);
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A rooted segment replaces the root inside Path.Combine, so the final prefix check
        // rejects anything that does not land under root. The root itself is also accepted.
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
            !full.Equals(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)) return null;
        return full;
    }

    private static string? RelativeOf(string root, string full)
    {
        // The trailing separator makes root\ the prefix, so a sibling folder whose name starts
        // with the root's name does not match, and neither does the root itself.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(full);
        // For example, root\a\b.txt gives "a/b.txt", matching the index key form.
        return target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? target[prefix.Length..].Replace(Path.DirectorySeparatorChar, '/')
            : null;
    }

    private static void DisconnectLegacyDrive()
    {
        // Removes any L: drive mapping with net use, waiting up to 8 seconds; a failure to start
        // or finish is ignored.
        try {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "net";
            startInfo.Arguments = "use L: /delete /y";
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            using Process process = Process.Start(startInfo);
            process?.WaitForExit(8000);
        } catch {
        }

        try {
            // Also deletes the per-user Run value of that name; a missing value is not an error
            // because of the false argument.
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            run?.DeleteValue("PlatformaCPQ WebDAV", false);
        } catch {
        }
    }

    private static void RegisterLogon()
    {
        // Does nothing when the executable path cannot be determined.
        var path = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(path)) return;
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        if (run == null) return;
        // At each logon Windows starts this executable with --folder-sync; the path is quoted
        // because it may contain spaces.
        run.SetValue("PlatformaCPQ Library", "\"" + path + "\" --folder-sync");
    }

    private static void WriteCadState(string apiUrl, string email)
    {
        var path = WebDavDriveState.StatePath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Only the root, API address and email are written here; the password and token stay in
        // the encrypted secret.
        var json = JsonSerializer.Serialize(new {
            driveRoot = DefaultRoot,
            apiUrl,
            email
        }, JsonOpts);
        File.WriteAllText(path, json);
    }

    private static string SecretPath => Path.Combine(StateDir, "secret.bin");

    private static string IndexPath => Path.Combine(StateDir, "index.json");

    private static void SaveSecret(SavedSecret secret)
    {
        Directory.CreateDirectory(StateDir);
        // Serialised without JsonOpts, so names keep C# casing; LoadSecret reads them back with
        // case-insensitive options.
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(secret));
        var cipher = Protect(plain);
        File.WriteAllBytes(SecretPath, cipher);
    }

    private static SavedSecret? LoadSecret()
    {
        // A missing file, failed decryption or bad JSON all give null, which every caller treats
        // as signed out.
        try {
            if (!File.Exists(SecretPath)) return null;
            var cipher = File.ReadAllBytes(SecretPath);
            var plain = Unprotect(cipher);
            return JsonSerializer.Deserialize<SavedSecret>(plain, JsonOpts);
        } catch {
            return null;
        }
    }

    private static LibraryIndex LoadIndex()
    {
        // A missing or unreadable index gives a new empty LibraryIndex rather than an error.
        try {
            if (!File.Exists(IndexPath)) return new LibraryIndex();
            return JsonSerializer.Deserialize<LibraryIndex>(File.ReadAllText(IndexPath), JsonOpts) ?? new LibraryIndex();
        } catch {
            return new LibraryIndex();
        }
    }

    private static void SaveIndex(LibraryIndex index)
    {
        Directory.CreateDirectory(StateDir);
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(index, JsonOpts));
    }

    private static void SetStatus(string phase, string message, string? folder, string? fileName, string? cf)
    {
        lock (Gate) {
            // Always replaces the whole object; a null cf keeps the previous CfApi value.
            _status = new LibraryFolderStatus {
                Phase = phase, Message = message, Folder = folder, FileName = fileName,
                CfApi = cf ?? _status.CfApi
            };
        }
    }

    private static string Fail(string message)
    {
        // Sets the error status and hands the message back, so callers can return it directly.
        SetStatus("error", message, DefaultRoot, null, Status.CfApi);
        return message;
    }

    /// <summary>
    /// Matches the Win32 DATA_BLOB layout: byte count, then pointer.
    /// </summary>
    private struct DataBlob {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn, string szDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, uint dwFlags, ref DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, uint dwFlags, ref DataBlob pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Copies the bytes to unmanaged memory and encrypts them with DPAPI, which by default binds
    /// them to the current Windows user. The blob the call returns in entropy is copied to a
    /// managed array and released with LocalFree. A failed call throws with the Win32 error code.
    /// </summary>
    private static byte[] Protect(byte[] plain)
    {
        var data = new DataBlob();
        var entropy = new DataBlob();
        var dataPtr = Marshal.AllocHGlobal(plain.Length);
        try {
            Marshal.Copy(plain, 0, dataPtr, plain.Length);
            data.cbData = plain.Length;
            data.pbData = dataPtr;
            if (!CryptProtectData(ref data, "PlatformaCPQ", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, ref entropy)) {
                throw new InvalidOperationException("DPAPI " + Marshal.GetLastWin32Error());
            }

            var output = new byte[entropy.cbData];
            Marshal.Copy(entropy.pbData, output, 0, entropy.cbData);
            return output;
        } finally {
            Marshal.FreeHGlobal(dataPtr);
            if (entropy.pbData != IntPtr.Zero) LocalFree(entropy.pbData);
        }
    }

    /// <summary>
    /// Reverses Protect with the same copying and freeing steps. Data written by another user
    /// account fails here, and LoadSecret turns that into null.
    /// </summary>
    private static byte[] Unprotect(byte[] cipher)
    {
        var data = new DataBlob();
        var entropy = new DataBlob();
        var dataPtr = Marshal.AllocHGlobal(cipher.Length);
        try {
            Marshal.Copy(cipher, 0, dataPtr, cipher.Length);
            data.cbData = cipher.Length;
            data.pbData = dataPtr;
            if (!CryptUnprotectData(ref data, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, ref entropy)) {
                throw new InvalidOperationException("DPAPI " + Marshal.GetLastWin32Error());
            }

            var output = new byte[entropy.cbData];
            Marshal.Copy(entropy.pbData, output, 0, entropy.cbData);
            return output;
        } finally {
            Marshal.FreeHGlobal(dataPtr);
            if (entropy.pbData != IntPtr.Zero) LocalFree(entropy.pbData);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; the port number is read and the socket
        // released for HttpListener to use.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static void WriteJson(System.Net.HttpListenerContext ctx, int code, string json)
    {
        // Sends the body as UTF-8 with an exact Content-Length and closes the response, which
        // completes the request.
        var data = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = data.Length;
        ctx.Response.OutputStream.Write(data, 0, data.Length);
        ctx.Response.Close();
    }
}
