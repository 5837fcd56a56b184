/*
 * Runs the CAD Desktop's library-folder commands in a throwaway home (CadHome) against an
 * in-process LibraryApiServer that serves a temp folder. Provision writes a request file and a
 * password file and runs --folder-provision. The sync test then starts --folder-sync, edits both
 * sides and waits on each effect with CadHome.WaitFor, including a server restart. The last test
 * drives the same login through CadRpc calls.
 */
using Cpq.Stubs.LibraryApi;
using Xunit;

namespace Cpq.Tests;

public class LibraryFolderTests
{
    /// <summary>
    /// Credentials the server is built with; tests log in with these or with a wrong password.
    /// </summary>
    private const string Email = "user@demo.ru";
    private const string Password = "secret-пароль";

    /// <summary>
    /// A temp folder with one file in a subfolder and readme.txt at the top, served by a started
    /// server; Dispose stops the server and deletes the folder, ignoring delete errors.
    /// </summary>
    private sealed class Library : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cpq-library-" + Guid.NewGuid().ToString("N"));
        public readonly LibraryApiServer Server;

        public Library()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Лестница в помещении"));
            File.WriteAllText(Path.Combine(Folder, "Лестница в помещении", "stairs.grb"), "stairs model");
            File.WriteAllText(Path.Combine(Folder, "readme.txt"), "readme");
            Server = new LibraryApiServer(Folder, Email, Password);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    private static (int Code, string Output) Provision(CadHome home, string apiUrl, string password)
    {
        // The password travels in a separate file named by the request, not inside the JSON.
        var passwordFile = Path.Combine(home.Home, "pw.txt");
        File.WriteAllText(passwordFile, password);
        var file = Path.Combine(home.Home, "provision.json");
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new { apiUrl, username = Email, passwordFile, persistLogon = true }));
        // Returns the process exit code and its output.
        return home.Run("--folder-provision \"" + file + "\"");
    }

    [Fact]
    public void FolderSelfTest_PrintsOk()
    {
        using var home = new CadHome();
        var (code, output) = home.Run("--folder-self-test");
        Assert.True(code == 0, output);
        Assert.Contains("OK library folder self-test", output);
    }

    [Fact]
    public void Provision_LogsIn_SavesTheSecretEncrypted_SyncsTheFolder_AndAWrongPasswordExits1()
    {
        using var library = new Library();
        using var home = new CadHome();

        // A rejected login exits with code 1 and prints the server's message.
        var wrong = Provision(home, library.Server.BaseUrl, "nope");
        Assert.Equal(1, wrong.Code);
        Assert.Contains("Неверный email или пароль", wrong.Output);

        var (code, output) = Provision(home, library.Server.BaseUrl, Password);
        Assert.True(code == 0, output);
        // Provisioning also syncs: the nested server file is already local.
        Assert.Equal("stairs model", File.ReadAllText(Path.Combine(home.LibraryFolder, "Лестница в помещении", "stairs.grb")));
        var secret = File.ReadAllBytes(Path.Combine(home.DataDir, "LibraryFolder", "secret.bin"));
        // The stored secret must not contain the email as UTF-8 text.
        Assert.DoesNotContain(Email, System.Text.Encoding.UTF8.GetString(secret));
        Assert.Contains(library.Server.BaseUrl, File.ReadAllText(Path.Combine(home.DataDir, "WebDavDrive", "state.json")));
        // The user's Run key, as the home stores it on disk, must launch --folder-sync.
        var run = Path.Combine(home.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
        Assert.Contains("--folder-sync", File.ReadAllText(run));
        // The request file is removed after provisioning.
        Assert.False(File.Exists(Path.Combine(home.Home, "provision.json")));
    }

    [Fact]
    public void FolderSync_WithTheSavedSecret_DownloadsNewServerFiles_UploadsAndDeletesLocalOnes()
    {
        using var library = new Library();
        using var home = new CadHome();
        Assert.Equal(0, Provision(home, library.Server.BaseUrl, Password).Code);

        using var polled = new ManualResetEventSlim();
        // Signals once the running sync process asks the server's change feed.
        library.Server.Log = line => { if (line.StartsWith("GET /sync/changes", StringComparison.Ordinal)) polled.Set(); };
        using var sync = home.Start("--folder-sync");
        LibraryApiServer? again = null;
        try
        {
            Assert.True(polled.Wait(30_000), "no change-feed request"); // the loop runs, the folder watcher with it
            Thread.Sleep(1000);
            File.WriteAllText(Path.Combine(library.Folder, "from-server.txt"), "server");
            File.WriteAllText(Path.Combine(home.LibraryFolder, "from-local.txt"), "local");
            File.Delete(Path.Combine(home.LibraryFolder, "readme.txt"));

            Assert.True(CadHome.WaitFor(() => File.Exists(Path.Combine(library.Folder, "from-local.txt")), 20), "upload");
            Assert.True(CadHome.WaitFor(() => !File.Exists(Path.Combine(library.Folder, "readme.txt")), 20), "delete");
            // Downloads get 45 s against 20 s for uploads and deletes.
            Assert.True(CadHome.WaitFor(() => File.Exists(Path.Combine(home.LibraryFolder, "from-server.txt")), 45), "download");

            var local = Path.Combine(home.LibraryFolder, "Лестница в помещении", "stairs.grb");
            // Both texts are 12 characters long, so this edit is only seen if sync compares more
            // than file size.
            File.WriteAllText(Path.Combine(library.Folder, "Лестница в помещении", "stairs.grb"), "STAIRS MODEL");
            Assert.True(CadHome.WaitFor(() => File.ReadAllText(local) == "STAIRS MODEL", 45), "same-size server edit");

            File.WriteAllText(Path.Combine(home.LibraryFolder, "new.txt"), "new");
            Assert.True(CadHome.WaitFor(() => File.Exists(Path.Combine(library.Folder, "new.txt")), 20), "new file upload");
            File.Delete(Path.Combine(home.LibraryFolder, "new.txt"));
            Assert.True(CadHome.WaitFor(() => !File.Exists(Path.Combine(library.Folder, "new.txt")), 20), "new file deleted");

            // the server goes away (and forgets its sessions): a file saved meanwhile is uploaded once it is back
            var port = library.Server.Port;
            library.Server.Dispose();
            File.WriteAllText(Path.Combine(home.LibraryFolder, "offline.txt"), "offline");
            Thread.Sleep(4000);
            again = new LibraryApiServer(library.Folder, Email, Password);
            // Reusing the old port keeps the URL saved at provisioning valid.
            again.Start(port);
            Assert.True(CadHome.WaitFor(() => File.Exists(Path.Combine(library.Folder, "offline.txt")), 60), "upload after offline");
        }
        finally
        {
            // The sync process is killed whatever the outcome; the second server exists only once
            // the first is gone.
            sync.Kill();
            again?.Dispose();
        }
    }

    [Fact]
    public void FolderRpc_LoginFailsWithTheServersMessage_ThenSignsIn_AndOpenHasNoExplorerHere()
    {
        using var library = new Library();
        using var home = new CadHome();
        using var rpc = new CadRpc(home);

        // Before any login the phase is signed-out.
        Assert.Equal("signed-out", CadRpc.Str(rpc.Call("folderStatus"), "phase"));
        var wrong = rpc.Call("folderLogin", new { apiUrl = library.Server.BaseUrl, email = Email, password = "nope" });
        Assert.Equal("Неверный email или пароль", CadRpc.Str(wrong, "error"));
        var ok = rpc.Call("folderLogin", new { apiUrl = library.Server.BaseUrl, email = Email, password = Password });
        // A successful login reports the home's library folder, which then syncs until the phase
        // reads synced.
        Assert.Equal(home.LibraryFolder, CadRpc.Str(ok, "folder"));
        Assert.True(CadHome.WaitFor(() => CadRpc.Str(rpc.Call("folderStatus"), "phase") == "synced", 30));
        Assert.True(File.Exists(Path.Combine(home.LibraryFolder, "readme.txt")));
        // folderOpen throws InvalidOperationException in this environment.
        Assert.Throws<InvalidOperationException>(() => rpc.Call("folderOpen"));
    }
}
