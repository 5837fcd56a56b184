// Stand-in for the Платформа CPQ library API (the platform server cannot be had here).
// A small working replacement for what LibraryFolderEngine (Cpq.Cad --folder-*) calls:
// POST /auth/login, GET /sync/changes[?cursor=], GET /sync/files/{id}/content,
// PUT /sync/files?path=, DELETE /sync/files/{id}. It serves a folder given at start, logs in one
// configured user and listens on 127.0.0.1 only; uploads and deletes change that folder.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cpq.Stubs.LibraryApi;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 3 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: LibraryApi.exe <folder> <email> <password> [port=3002]");
            return 1;
        }

        var port = args.Length > 3 ? int.Parse(args[3]) : 3002;
        using var server = new LibraryApiServer(args[0], args[1], args[2]);
        server.Log = Console.WriteLine;
        server.Start(port);
        Console.WriteLine("library API stand-in on http://127.0.0.1:" + port + "/ serving " + server.Root + " (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}

public sealed class LibraryApiServer : StubHttpServer
{
    private readonly string _email;
    private readonly string _password;
    private readonly HashSet<string> _tokens = new(StringComparer.Ordinal);

    public LibraryApiServer(string folder, string email, string password)
    {
        Root = Path.GetFullPath(folder);
        _email = email;
        _password = password;
    }

    public string Root { get; }
    public string BaseUrl => "http://127.0.0.1:" + Port;

    protected override JsonObject Error(string message) => new() { ["message"] = message };

    protected override (int, object) Handle(HttpListenerRequest req)
    {
        var path = req.Url?.AbsolutePath ?? "";
        if (req.HttpMethod == "POST" && path == "/auth/login")
            return Login(req);

        var auth = req.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.Contains(auth.Substring(7).Trim()))
            return (401, new JsonObject { ["message"] = "Unauthorized" });

        var segs = path.Trim('/').Split('/');
        if (req.HttpMethod == "GET" && path == "/sync/changes")
            return Changes(req.QueryString["cursor"]);
        if (req.HttpMethod == "PUT" && path == "/sync/files")
            return Upload(req);
        if (segs.Length >= 3 && segs[0] == "sync" && segs[1] == "files")
        {
            var file = Scan().Files.FirstOrDefault(f => f.Id == Uri.UnescapeDataString(segs[2]));
            if (file == null)
                return (404, new JsonObject { ["message"] = "file not found" });
            if (req.HttpMethod == "GET" && segs.Length == 4 && segs[3] == "content")
                return (200, File.ReadAllBytes(file.FullPath));
            if (req.HttpMethod == "DELETE" && segs.Length == 3)
            {
                File.Delete(file.FullPath);
                Log?.Invoke("deleted " + file.Path);
                return (200, new JsonObject { ["ok"] = true });
            }
        }

        return (404, new JsonObject { ["message"] = "not found" });
    }

    private (int, object) Login(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? new JsonObject();
        if (!string.Equals((string?)body["email"], _email, StringComparison.OrdinalIgnoreCase) || (string?)body["password"] != _password)
            return (401, new JsonObject { ["message"] = new JsonArray("Неверный email или пароль") });
        var token = "lf_" + Guid.NewGuid().ToString("N");
        _tokens.Add(token);
        return (200, new JsonObject { ["accessToken"] = token });
    }

    private (int, object) Changes(string? cursor)
    {
        var listing = Scan();
        if (cursor == listing.Cursor)
            return (200, new JsonObject { ["cursor"] = cursor, ["reset"] = false, ["folders"] = new JsonArray(), ["files"] = new JsonArray() });
        var folders = new JsonArray();
        foreach (var d in listing.Folders)
            folders.Add(new JsonObject { ["id"] = IdOf(d.Rel), ["path"] = d.Rel, ["modifiedAt"] = d.Modified.ToString("o") });
        var files = new JsonArray();
        foreach (var f in listing.Files)
            files.Add(new JsonObject { ["id"] = f.Id, ["path"] = f.Path, ["size"] = f.Size, ["etag"] = f.Etag, ["modifiedAt"] = f.Modified.ToString("o") });
        return (200, new JsonObject { ["cursor"] = listing.Cursor, ["reset"] = true, ["folders"] = folders, ["files"] = files });
    }

    private (int, object) Upload(HttpListenerRequest req)
    {
        var rel = (req.QueryString["path"] ?? "").Replace('\\', '/');
        var parts = rel.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(p => p is "." or ".." || p.IndexOf(':') >= 0))
            return (400, new JsonObject { ["message"] = "bad path" });
        var full = Path.Combine(new[] { Root }.Concat(parts).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        using (var output = File.Create(full))
            req.InputStream.CopyTo(output);
        var relPath = string.Join("/", parts);
        Log?.Invoke("uploaded " + relPath);
        return (200, new JsonObject { ["id"] = IdOf(relPath), ["path"] = relPath, ["size"] = new FileInfo(full).Length });
    }

    private sealed class Entry
    {
        public string Id = "", Path = "", FullPath = "", Etag = "";
        public long Size;
        public DateTime Modified;
    }

    private (string Cursor, List<(string Rel, DateTime Modified)> Folders, List<Entry> Files) Scan()
    {
        var folders = Directory.GetDirectories(Root, "*", SearchOption.AllDirectories)
            .Select(d => (Rel(d), Directory.GetLastWriteTimeUtc(d))).OrderBy(d => d.Item1, StringComparer.Ordinal).ToList();
        var files = Directory.GetFiles(Root, "*", SearchOption.AllDirectories).Select(f =>
        {
            var info = new FileInfo(f);
            var rel = Rel(f);
            return new Entry
            {
                Id = IdOf(rel), Path = rel, FullPath = f, Size = info.Length, Modified = info.LastWriteTimeUtc,
                Etag = "\"" + info.Length.ToString("x") + "-" + info.LastWriteTimeUtc.Ticks.ToString("x") + "\"",
            };
        }).OrderBy(f => f.Path, StringComparer.Ordinal).ToList();
        var state = string.Join("\n", folders.Select(d => d.Item1).Concat(files.Select(f => f.Path + "|" + f.Etag)));
        using var sha = SHA256.Create();
        var cursor = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(state)), 0, 12).Replace("-", "").ToLowerInvariant();
        return (cursor, folders, files);
    }

    private string Rel(string full) => full.Substring(Root.Length).TrimStart('/', '\\').Replace('\\', '/');

    /// <summary>Stable file id: a name-based GUID of the relative path.</summary>
    private static string IdOf(string rel)
    {
        using var md5 = MD5.Create();
        return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(rel))).ToString();
    }
}
