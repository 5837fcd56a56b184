namespace Cpq.Cad;

public static partial class WebDavDriveState
{
    /// <summary>Text from the server or the WebDAV listing without NULs, control and zero-width chars, trimmed.</summary>
    public static string CleanText(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        // char.IsControl already drops NUL and other controls. The BOM and zero-width space are
        // not control characters, so they are filtered explicitly.
        var chars = text!.Where(c => !char.IsControl(c) && c != '\uFEFF' && c != '\u200B').ToArray();
        return new string(chars).Trim();
    }
}
