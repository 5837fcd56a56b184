/*
 * HTML helpers: Esc encodes text, treating null as empty; TableRow emits one tr of encoded cells,
 * with class sel when selected, so "a<b" becomes <td>a&lt;b</td>.
 */
using System.Net;
using System.Text;

namespace Cpq.Cad;

internal static class CadHtml
{
    public static string Esc(string? s) => WebUtility.HtmlEncode(s ?? "");

    public static string TableRow(string[] cells, bool selected = false)
    {
        string cls = selected ? " class=\"sel\"" : "";
        var sb = new StringBuilder();
        sb.Append("<tr").Append(cls).Append('>');
        foreach (string c in cells)
            sb.Append("<td>").Append(Esc(c)).Append("</td>");
        sb.Append("</tr>");
        return sb.ToString();
    }
}
