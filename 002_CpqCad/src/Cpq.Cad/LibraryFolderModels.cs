/*
 * Plain data holders for a library-folder workflow: a status snapshot, the result of one sync
 * pass, JSON-shaped sync payload records, a local file index and stored sign-in values. Only Copy
 * has behaviour; the rest are settable properties with defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;
using Cpq.Core.Library;
using Cpq.Core.Workspace;
using Cpq.UI;

namespace Cpq.Cad;

internal sealed class LibraryFolderStatus
{
    public string Phase { get; set; } = "signed-out";
    public string Message { get; set; } = "Войдите в папку библиотеки.";
    public string Folder { get; set; } = "";
    public string? FileName { get; set; }
    public string? CfApi { get; set; }

    /// <summary>
    /// Builds a new instance with the same five values, so the copy keeps its values if the source
    /// is changed later.
    /// </summary>
    public LibraryFolderStatus Copy() =>
        new()
        {
            Phase = Phase,
            Message = Message,
            Folder = Folder,
            FileName = FileName,
            CfApi = CfApi,
        };
}

internal sealed class SyncOnceResult
{
    public bool Ok { get; set; }
    public bool Reset { get; set; }
    public string Cursor { get; set; } = "";
    /// <summary>
    /// Keys that differ only in letter case count as one entry.
    /// </summary>
    public Dictionary<string, IndexFile> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public bool Unauthorized { get; set; }
    public string? Error { get; set; }
}

internal sealed class SyncPayload
{
    public string? Cursor { get; set; }
    public bool Reset { get; set; }
    /// <summary>
    /// Nullable lists stay null when the payload omits them, so readers must check before
    /// iterating.
    /// </summary>
    public List<SyncFolder>? Folders { get; set; }
    public List<SyncFile>? Files { get; set; }
}

internal sealed class SyncFolder
{
    public string? Id { get; set; }
    public string? Path { get; set; }
    public string? ModifiedAt { get; set; }
}

internal sealed class SyncFile
{
    public string? Id { get; set; }
    public string? Path { get; set; }
    /// <summary>
    /// Non-nullable, so a missing size reads as 0.
    /// </summary>
    public long Size { get; set; }
    public string? Etag { get; set; }
    public string? ModifiedAt { get; set; }
}

internal sealed class LibraryIndex
{
    public string Cursor { get; set; } = "";
    /// <summary>
    /// Same case-insensitive comparer as SyncOnceResult.Files, so keys behave alike in both maps.
    /// </summary>
    public Dictionary<string, IndexFile> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class IndexFile
{
    public string Id { get; set; } = "";
    public string Etag { get; set; } = "";
    public long Size { get; set; }
}

internal sealed class SavedSecret
{
    public string ApiUrl { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string AccessToken { get; set; } = "";
}
