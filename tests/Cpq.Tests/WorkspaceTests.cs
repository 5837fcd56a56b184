/*
 * Tests the project workspace: a folder holding a manifest, standard subfolders and a SQLite
 * database. ProjectLocalDb opens it, and ProjectWorkspace's static root makes it current.
 * CaptureStore, ProjectIndexDb and DesktopSession all act on whatever root is current, and the
 * base class detaches that root after each test. This shared static state is why the class sits in
 * a named xUnit collection, which keeps its tests from running alongside others in that
 * collection. Cases cover reopening, catalog scans, captures in the database with a JSON copy,
 * master relocation, dirty flags, pack revisions and session restore.
 */
using System.Text.Json;
using Cpq.Core.Capture;
using Cpq.Core.Workspace;
using Xunit;

namespace Cpq.Tests;

/// <summary>Папка проекта + project.lfw.db (Cpq.Core.Workspace), CaptureStore и DesktopSession поверх неё.</summary>
[Collection("Workspace")]
public sealed class WorkspaceTests : TempProfileTests
{
    public WorkspaceTests() : base("cpq-ws-")
    {
    }

    [Fact]
    public void CreateOpenAndStatus()
    {
        var root = Path.Combine(Tmp, "org1", "p1");
        var st = ProjectLocalDb.CreateOrOpen(root, "org1", "p1", "Проект 1");
        Assert.True(st.Ok && st.Open, st.Error);
        Assert.True(File.Exists(st.DbPath));
        foreach (var d in new[] { "masters", "captures", "bindings", "tasks", "output", "docs", "sync" })
            Assert.True(Directory.Exists(Path.Combine(root, d)), d);
        Assert.Equal(root, ProjectWorkspace.Root);
        ProjectWorkspace.WriteSyncSnapshot("{\"rev\":\"7\"}");
        Assert.True(File.Exists(Path.Combine(root, "sync", "snapshot.json")));

        // повторное открытие не затирает манифест
        ProjectLocalDb.CreateOrOpen(root, "other", "p1", "p1");
        // The second open passed a different org and name, yet the manifest keeps the first
        // values.
        var m = ProjectWorkspace.TryLoadManifest(root)!;
        Assert.Equal(("org1", "p1", "Проект 1"), (m.OrgId, m.ProjectId, m.DisplayName));

        ProjectWorkspace.SetRoot(null);
        // Clearing the root closes the database, so the status for a known project reports it
        // closed.
        Assert.False(ProjectLocalDb.IsOpen);
        Assert.False(ProjectLocalDb.StatusFor("p1").Open);

        // Open reattaches an existing folder without manifest arguments. The status then points at
        // the same database file and shows no local changes.
        var reopened = ProjectLocalDb.Open(root);
        Assert.True(reopened.Ok && reopened.Open, reopened.Error);
        var status = ProjectLocalDb.StatusFor("p1");
        Assert.True(status.Open);
        Assert.False(status.LocalDirty);
        Assert.Equal(st.DbPath, status.DbPath);

        var empty = Directory.CreateDirectory(Path.Combine(Tmp, "empty")).FullName;
        // A folder without a workspace makes Open fail with an error message rather than create a
        // new workspace.
        var missing = ProjectLocalDb.Open(empty);
        Assert.False(missing.Ok);
        Assert.NotNull(missing.Error);
    }

    [Fact]
    public void CatalogScanAndFromFolder()
    {
        var catalog = Path.Combine(Tmp, "catalog");
        ProjectLocalDb.CreateOrOpen(Path.Combine(catalog, "orgA", "alpha"), "orgA", "alpha", "Альфа");
        var beta = Directory.CreateDirectory(Path.Combine(catalog, "orgB", "beta")).FullName;
        File.WriteAllText(Path.Combine(beta, "project.lfw.json"), "{\"OrgId\":\"orgB\",\"ProjectId\":\"p-beta\"}");
        Directory.CreateDirectory(Path.Combine(catalog, "a", "b", "c", "d", "deep"));
        File.WriteAllText(Path.Combine(catalog, "a", "b", "c", "d", "deep", "project.lfw.db"), "");
        Directory.CreateDirectory(Path.Combine(catalog, "orgA", "alpha", "masters", "nested"));

        // Depth 4 reaches the org/project folders but not the project.lfw.db under a/b/c/d/deep,
        // and alpha's masters/nested folder adds no project. A folder with only project.lfw.json
        // still counts, with HasDb false.
        var found = LocalProjectCatalog.Scan(catalog, 4);
        Assert.Equal(new[] { "p-beta", "alpha" }, found.Select(p => p.ProjectId).OrderByDescending(x => x).ToArray());
        var alpha = found.Single(p => p.ProjectId == "alpha");
        Assert.Equal(("Альфа", "orgA", true), (alpha.DisplayName, alpha.OrgId, alpha.HasDb));
        var b = found.Single(p => p.ProjectId == "p-beta");
        Assert.Equal((beta, "orgB", false), (b.Root, b.OrgId, b.HasDb));

        // For a plain folder given with a trailing separator, the folder name is used as both id
        // and display name, and OrgId stays null.
        var plain = LocalProjectCatalog.FromFolder(Directory.CreateDirectory(Path.Combine(Tmp, "plain")).FullName + "/");
        Assert.Equal(("plain", "plain", false), (plain.ProjectId, plain.DisplayName, plain.HasDb));
        Assert.Null(plain.OrgId);
    }

    [Fact]
    public void CaptureKeptInWorkspaceAndDbAndRelocated()
    {
        var root = Path.Combine(Tmp, "ws3");
        Assert.True(ProjectLocalDb.CreateOrOpen(root, "org", "p3", null).Open);
        var masters = Directory.CreateDirectory(Path.Combine(Tmp, "cad", "masters")).FullName;
        var master = Path.Combine(masters, "DemoAssembly.grb");
        var graph = DemoCaptureFactory.Create("p3", master);
        // The sub-assembly sits under the master's folder, so relocation can carry its relative
        // sub/Frame.grb path along.
        graph.Nodes.Single(n => n.Id == "n_sub").FilePath = Path.Combine(masters, "sub", "Frame.grb");
        CaptureStore.Save(graph);

        // The JSON library file lives in the workspace's captures folder as
        // <projectId>.library.json.
        Assert.Equal(Path.Combine(root, "captures", "p3.library.json"), CaptureStore.LibraryPathFor("p3"));
        Assert.True(File.Exists(CaptureStore.LibraryPathFor("p3")));
        Assert.Contains(graph.CaptureId, ProjectIndexDb.TryGetCapturesJson("p3"));
        Assert.True(ProjectIndexDb.IsLocalDirty("p3"));

        File.Delete(CaptureStore.LibraryPathFor("p3")); // SQLite — основное хранилище
        Assert.Equal(graph.CaptureId, CaptureStore.Load("p3")!.CaptureId);

        var moved = Path.Combine(Tmp, "usb", "masters", "DemoAssembly.grb");
        var lib = CaptureStore.LoadLibrary("p3");
        // Moving the master from cad/masters to usb/masters rewrites the master path and the root
        // node's file. The sub node's file keeps its sub/Frame.grb tail under the new folder.
        Assert.True(CaptureStore.ChangeMasterLocation(lib, master, moved));
        CaptureStore.SaveLibrary(lib);
        var back = CaptureStore.Load("p3")!;
        Assert.Equal(moved, back.Master!.Path);
        Assert.Equal(moved, back.Nodes.Single(n => n.Id == "n_root").FilePath);
        Assert.Equal(Path.Combine(Tmp, "usb", "masters", "sub", "Frame.grb"), back.Nodes.Single(n => n.Id == "n_sub").FilePath);

        CaptureStore.Clear("p3");
        Assert.Null(CaptureStore.Load("p3"));
        Assert.False(File.Exists(CaptureStore.LibraryPathFor("p3")));
    }

    [Fact]
    public void LoadRealDropsOnlyTheDemoAndSaveTellsWhenTheDbRefuses()
    {
        var root = Path.Combine(Tmp, "ws5");
        Assert.True(ProjectLocalDb.CreateOrOpen(root, "org", "p5", null).Open);
        var real = DemoCaptureFactory.Create("p5", Path.Combine(Tmp, "m", "Shelf.grb"));
        real.Nodes.Single(n => n.Id == "n_root").Name = "Shelf";
        CaptureStore.Save(real);
        CaptureStore.Save(DemoCaptureFactory.Create("p5")); // демо-заглушка стала основной моделью
        // LoadReal skips the later demo and returns the earlier real capture, and the library
        // keeps only the real model.
        Assert.Equal(real.CaptureId, CaptureStore.LoadReal("p5")!.CaptureId);
        Assert.Equal(real.CaptureId, CaptureStore.LoadLibrary("p5").Models.Single().CaptureId);

        using (var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(root, ProjectWorkspace.DbFileName)))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // A trigger that aborts every UPDATE on project_pack turns the next save into a
            // database failure, without touching the file system.
            cmd.CommandText = "CREATE TRIGGER read_only BEFORE UPDATE ON project_pack BEGIN SELECT RAISE(ABORT, 'read-only'); END";
            cmd.ExecuteNonQuery();
        }
        real.Nodes[0].Parameters[0].Value = "1500";
        Assert.ThrowsAny<Exception>(() => CaptureStore.Save(real)); // в БД осталась прежняя библиотека — сохранение не выдаётся за успех
    }

    [Fact]
    public void PackIndexDirtyPushAndRemotePull()
    {
        Assert.True(ProjectLocalDb.CreateOrOpen(Path.Combine(Tmp, "ws4"), "org", "p4", null).Open);
        ProjectIndexDb.EnsureOpened();
        Assert.False(ProjectIndexDb.IsLocalDirty("p4"));
        ProjectIndexDb.UpsertTasksJson("p4", "{\"tasks\":[]}", markDirty: false); // миграция файла — не изменение
        Assert.False(ProjectIndexDb.IsLocalDirty("p4"));

        CaptureStore.Save(DemoCaptureFactory.Create("p4", Path.Combine(Tmp, "m", "A.grb")));
        ProjectIndexDb.UpsertBindingsJson("p4", "{\"bindings\":[1]}", markDirty: true);
        // After a capture save and a bindings upsert with markDirty true, StatusFor reports local
        // changes.
        Assert.True(ProjectLocalDb.StatusFor("p4").LocalDirty);

        var pack = ProjectIndexDb.BuildLocalPack("p4");
        // No push has happened yet, so the pack has no base revision.
        Assert.Null(pack.BasePackRev);
        Assert.Contains("n_root", pack.CapturesJson);
        Assert.Equal(("{\"bindings\":[1]}", "{\"tasks\":[]}"), (pack.BindingsJson, pack.TasksJson));

        // A successful push clears the dirty flag and stores r1 as the revision that later packs
        // are based on.
        ProjectIndexDb.MarkPushOk("p4", "r1");
        Assert.False(ProjectIndexDb.IsLocalDirty("p4"));
        Assert.Equal("r1", ProjectIndexDb.GetPackRev("p4"));
        Assert.Equal("r1", ProjectIndexDb.BuildLocalPack("p4").BasePackRev);

        // с сервера приходит библиотека, записанная ProjectPackSync без camelCase, и задачи; bindings нет
        var remote = new CaptureLibrary { ProjectId = "p4" };
        remote.Models.Add(DemoCaptureFactory.Create("p4", Path.Combine(Tmp, "m", "Remote.grb")));
        // Null bindings keep the local bindings, while captures and tasks are replaced. The pack
        // revision moves to r2 without marking the project dirty.
        ProjectIndexDb.ApplyRemotePack("p4", "r2", JsonSerializer.Serialize(remote), null, "{\"tasks\":[2]}");

        Assert.Equal("r2", ProjectIndexDb.GetPackRev("p4"));
        Assert.False(ProjectIndexDb.IsLocalDirty("p4"));
        Assert.Equal("{\"bindings\":[1]}", ProjectIndexDb.TryGetBindingsJson("p4"));
        Assert.Equal("{\"tasks\":[2]}", ProjectIndexDb.TryGetTasksJson("p4"));
        Assert.Equal(remote.Models[0].CaptureId, CaptureStore.Load("p4")!.CaptureId);

        // A sync pull records the project revision in the workspace manifest as LastProjectRev.
        ProjectIndexDb.UpsertSyncPull("p4", "org", "41", conflict: null, snapshotJson: "{}",
            new[] { ("var", "v_height", "Height"), ("ui", "width", "Width") });
        Assert.Equal("41", ProjectWorkspace.TryLoadManifest(ProjectWorkspace.Root!)!.LastProjectRev);

        ProjectWorkspace.SetRoot(null);
        // With no current root, database reads throw instead of returning empty results.
        Assert.Throws<InvalidOperationException>(() => ProjectIndexDb.TryGetCapturesJson("p4"));
    }

    [Fact]
    public void DesktopSessionOpensLocalProjectAndReappliesIt()
    {
        var root = Path.Combine(Tmp, "Projects", "local", "shelf");
        // Empty org and project ids get filled in: the id from the folder name and the org as
        // "local", as the saved profile shows.
        DesktopSession.OpenLocalProject(root, "", "", "Стеллаж");

        var prof = DesktopSession.Load();
        Assert.Equal((root, "shelf", "local"), (prof.WorkspaceRoot, prof.ProjectId, prof.OrgId));
        Assert.Equal("Стеллаж", LocalProjectCatalog.FromFolder(root).DisplayName);

        ProjectWorkspace.SetRoot(null); // новый процесс add-in: воркспейс ещё не подключён
        Assert.False(ProjectLocalDb.IsOpen);
        // Reading CurrentProjectId and Root reattaches the saved workspace, so the database is
        // open again afterwards.
        Assert.Equal("shelf", DesktopSession.CurrentProjectId);
        Assert.Equal(root, ProjectWorkspace.Root);
        Assert.True(ProjectLocalDb.IsOpen);
    }
}
