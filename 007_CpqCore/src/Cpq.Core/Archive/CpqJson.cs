/*
 * Shared JSON settings for package entries: output is indented, property names are camelCase, and
 * null properties are left out on write. The three helpers just pass these options to
 * JsonSerializer.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cpq.Core.Archive;

public static class CpqJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    public static T? Deserialize<T>(Stream stream) => JsonSerializer.Deserialize<T>(stream, Options);
}
