using System.IO;
using System.Text.Json;
using Cpq.Core.Archive;

namespace Cpq.Core.Capture;

/// <summary>
/// Capture (<c>&lt;pid&gt;.capture.json</c>) and bindings (<c>&lt;pid&gt;.bindings.json</c>) on the wire:
/// the same camelCase JSON as the capture library and the .cpq package (<see cref="CpqJson.Options"/>).
/// </summary>
public static class CaptureSerializer
{
    /// <summary>Null when the file is absent or is not a capture.</summary>
    public static CaptureGraph? ReadFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        return FromJson(File.ReadAllText(path));
    }

    public static void WriteFile(string path, CaptureGraph graph)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(path, ToJson(graph));
    }

    public static string ToJson(CaptureGraph graph) => CpqJson.Serialize(graph);

    public static CaptureGraph? FromJson(string json) => TryRead<CaptureGraph>(json);

    public static string ToJsonBindings(BindingMap map) => CpqJson.Serialize(map);

    public static BindingMap? FromJsonBindings(string json) => TryRead<BindingMap>(json);

    /// <summary>
    /// Blank text and malformed JSON both give null instead of throwing. Only JsonException is
    /// caught, so other errors still reach the caller.
    /// </summary>
    private static T? TryRead<T>(string json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return CpqJson.Deserialize<T>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
