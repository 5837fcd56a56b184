/*
 * Renders a self-contained HTML page that summarizes a capture. The page has a header for the
 * selected node (or the root node), a row of boxes for every node with the selected one
 * highlighted, and a table with one row per visible rule. Each rule is normalized through
 * BindingResolve, which then supplies its CAD address, source key and value; the value is looked
 * up in the computed map. Every dynamic string goes through Enc, and the styling is inline, so the
 * output is one HTML string with no external files.
 */
using System.Net;
using System.Text;
using Cpq.Core.Capture;
using Cpq.Core.ModelRules;

namespace Cpq.Cad;

/// <summary>Standalone HTML preview of a Model Rules capture.</summary>
public static class ModelRulesPreviewHtml
{
    public static string Build(
        CaptureGraph capture,
        IReadOnlyList<ParamBinding> visibleRules,
        CaptureNode? selectedNode,
        IReadOnlyDictionary<string, string> computed)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"UTF-8\"/>\r\n<style>\r\n  :root { --p:#1c1917; --cta:#b45309; --bg:#f5f5f4; --mut:#57534e; --bd:#e7e5e4; --ok:#15803d; --bad:#b91c1c; }\r\n  html,body { margin:0; background:var(--bg); font-family:\"Segoe UI\",system-ui,sans-serif; color:var(--p); }\r\n  .wrap { padding:12px 14px; }\r\n  .eyebrow { color:var(--cta); font-size:11px; font-weight:600; letter-spacing:.14em; text-transform:uppercase; }\r\n  h1 { margin:4px 0 8px; font-size:16px; }\r\n  .meta { color:var(--mut); font-size:12px; line-height:1.45; margin-bottom:10px; }\r\n  table { width:100%; border-collapse:collapse; font-size:12px; background:#fff; }\r\n  th,td { border:1px solid var(--bd); padding:5px 8px; text-align:left; }\r\n  th { background:#fff; color:var(--mut); font-weight:600; }\r\n  .ok { color:var(--ok); } .bad { color:var(--bad); font-weight:600; }\r\n  .tree { display:flex; flex-wrap:wrap; gap:8px; margin:10px 0 4px; }\r\n  .box { border:1px solid var(--bd); background:#fff; border-radius:8px; padding:8px 10px; min-width:88px; }\r\n  .box.sel { border-color:var(--cta); box-shadow:0 0 0 2px rgba(3,105,161,.2); }\r\n  .box .k { font-size:10px; color:var(--cta); text-transform:uppercase; }\r\n  .box .n { font-weight:600; font-size:13px; }\r\n</style></head><body><div class=\"wrap\">");

        // With no node passed, the first node with a null or empty ParentId is used as the root;
        // if none exists, sel stays null and the header falls back to the master's name and path
        // and the literal kind "assembly".
        var sel = selectedNode ?? capture.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
        sb.Append("<div class=\"eyebrow\">Model Rules preview</div>");
        sb.Append("<h1>").Append(Enc(sel?.Name ?? capture.Master.Name)).Append("</h1>");
        sb.Append("<div class=\"meta\">");
        sb.Append(Enc(sel?.Kind ?? "assembly")).Append(" · ");
        sb.Append(Enc(sel?.FilePath ?? capture.Master.Path)).Append("<br/>");
        // Revision and capture id always come from the capture itself, whichever node is selected.
        sb.Append("rev ").Append(Enc(capture.Master.Rev)).Append(" · capture ").Append(Enc(capture.CaptureId));
        sb.Append("</div>");

        sb.Append("<div class=\"tree\">");
        foreach (var n in capture.Nodes)
        {
            // Highlighting compares Ids, so a selected node that is not in capture.Nodes
            // highlights nothing, and a null sel leaves every box plain.
            var cls = sel != null && n.Id == sel.Id ? " sel" : "";
            sb.Append("<div class=\"box").Append(cls).Append("\">");
            sb.Append("<div class=\"k\">").Append(Enc(n.Kind)).Append("</div>");
            sb.Append("<div class=\"n\">").Append(Enc(n.Name)).Append("</div>");
            sb.Append("</div>");
        }
        sb.Append("</div>");

        sb.Append("<table><thead><tr><th>paramKind</th><th>cadAddress</th><th>source</th><th>computed</th><th>health</th></tr></thead><tbody>");
        foreach (var r in visibleRules)
        {
            // Normalization runs on each rule before its health or addresses are read, so the
            // cells below reflect the normalized binding.
            BindingResolve.NormalizeLegacy(r);
            var hs = r.Health.ToString();
            // Every health value other than Ok gets the same bad styling, while the cell text
            // still shows the actual enum name.
            var hc = r.Health == BindingHealth.Ok ? "ok" : "bad";
            sb.Append("<tr><td>").Append(Enc(r.ParamKind)).Append("</td>");
            sb.Append("<td>").Append(Enc(BindingResolve.ResolveCadAddress(r))).Append("</td>");
            sb.Append("<td>").Append(Enc(BindingResolve.SourceKey(r))).Append("</td>");
            sb.Append("<td>").Append(Enc(BindingResolve.ResolveValue(r, computed))).Append("</td>");
            sb.Append("<td class=\"").Append(hc).Append("\">").Append(Enc(hs)).Append("</td></tr>");
        }
        // An empty rule list still gives a valid table: one row spans all five columns.
        if (visibleRules.Count == 0)
            sb.Append("<tr><td colspan=\"5\">No rules in current filter / checkbox set</td></tr>");
        sb.Append("</tbody></table></div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Null turns into an empty string, so missing fields render as empty text, and encoding keeps
    /// characters like &lt; or &amp; in names from breaking the markup.
    /// </summary>
    static string Enc(string? s) => WebUtility.HtmlEncode(s ?? "");
}
