/*
 * Turns an open T-FLEX document into a CaptureGraph with a root node and one child per 3D
 * fragment. The root holds all document variables as parameters. The capture ID comes from a short
 * SHA-1 of the saved file when it exists, and from a random GUID otherwise.
 */
using System.Security.Cryptography;
using Cpq.Core.Capture;
using TFlex.Model;
using TFlex.Model.Model3D;

namespace Cpq.TFlex.Addin;

/// <summary>Захват: документ T-FLEX → CaptureGraph (корень с переменными, дети — 3D фрагменты).</summary>
public sealed class TFlexCaptureSource : ICaptureSource
{
    private readonly Document _document;

    public TFlexCaptureSource(Document document)
    {
        _document = document;
    }

    public CaptureGraph CaptureStructure(string projectId)
    {
        var path = _document.FileName ?? "";
        // An unsaved document has an empty path, so it gets the name "Document" and no hash.
        var name = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(path) ? "Document" : path);
        var hash = File.Exists(path) ? HashFile(path) : null;
        var root = new CaptureNode
        {
            Id = "n_root",
            Name = name,
            Kind = "assembly",
            FilePath = path,
            Parameters = _document.GetVariables().Select(v => new CadParameter
            {
                Id = v.Name,
                Name = v.Name,
                Value = v.IsText ? v.TextValue : v.Expression,
                CadType = v.IsText ? "text" : "variable"
            }).ToList()
        };
        var nodes = new List<CaptureNode> { root };
        // The pre-increment numbers fragments from 1 in enumeration order. Id is assigned before
        // Name, so an unnamed third fragment gets n_frag_3 and Фрагмент_3.
        var i = 0;
        foreach (var frag in Document3D.GetFragments3D(_document))
            nodes.Add(new CaptureNode
            {
                Id = "n_frag_" + ++i,
                ParentId = root.Id,
                Name = string.IsNullOrEmpty(frag.Name) ? "Фрагмент_" + i : frag.Name,
                Kind = "fragment",
                FilePath = frag.FilePath
            });

        return new CaptureGraph
        {
            CaptureId = "cap_" + (hash ?? Guid.NewGuid().ToString("N").Substring(0, 12)),
            ProjectId = string.IsNullOrWhiteSpace(projectId) ? name : projectId,
            CadSystem = "T-FLEX",
            CapturedAtUtc = DateTimeOffset.UtcNow,
            SourceNote = "tflex-capture",
            Master = new MasterRef { Name = name, Path = path, ContentHash = hash, Rev = DateTime.UtcNow.ToString("yyyyMMddHHmmss") },
            Nodes = nodes
        };
    }

    private static string HashFile(string path)
    {
        using var sha = SHA1.Create();
        using var stream = File.OpenRead(path);
        // Only the first 8 bytes of the digest are kept, giving 16 lowercase hex characters.
        return string.Concat(sha.ComputeHash(stream).Take(8).Select(b => b.ToString("x2")));
    }
}
