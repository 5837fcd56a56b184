using System.Text.RegularExpressions;
using Cpq.Core.Capture;

namespace Cpq.Core.ModelRules;

/// <summary>How a binding (Model Rule) reads its value and addresses the CAD model.</summary>
public static class BindingResolve
{
    private static readonly Regex Token = new(@"\{([A-Za-z]+:[^{}]+)\}", RegexOptions.Compiled);

    /// <summary>Fills what older binding files lack: kind (canonical wire string), CAD address, target kind, units.</summary>
    public static void NormalizeLegacy(ParamBinding b)
    {
        b.ParamKind = ParamKindUtil.ToWire(EffectiveKind(b));
        if (string.IsNullOrWhiteSpace(b.CadAddress))
            b.CadAddress = string.IsNullOrWhiteSpace(b.CadParameterId) ? null : b.CadParameterId;
        if (string.IsNullOrWhiteSpace(b.CadParameterId))
            b.CadParameterId = b.CadAddress ?? "";
        if (string.IsNullOrWhiteSpace(b.TargetKind))
            b.TargetKind = "ui";
        if (string.IsNullOrWhiteSpace(b.UnitsPolicy))
            b.UnitsPolicy = "model";
    }

    public static ParamKind EffectiveKind(ParamBinding b) => ParamKindUtil.Parse(b.ParamKind);

    /// <summary>Key into the computed values: <c>TargetKind:TargetKey</c> (e.g. <c>ui:width</c>, <c>const:c_mat</c>).</summary>
    public static string SourceKey(ParamBinding b) =>
        string.IsNullOrWhiteSpace(b.TargetKey) ? "" : (string.IsNullOrWhiteSpace(b.TargetKind) ? "ui" : b.TargetKind!.Trim()) + ":" + b.TargetKey!.Trim();

    /// <summary>The expression (its <c>{kind:key}</c> tokens, or the whole text when it is a key, replaced by computed values);
    /// without an expression the computed value of <see cref="SourceKey"/>; "" when unknown.</summary>
    public static string ResolveValue(ParamBinding b, IReadOnlyDictionary<string, string> computed)
    {
        var expr = b.Expression?.Trim();
        if (!string.IsNullOrEmpty(expr))
        {
            if (computed.TryGetValue(expr!, out var direct))
                return direct ?? "";
            return Token.Replace(expr!, m => computed.TryGetValue(m.Groups[1].Value, out var v) ? v ?? "" : "");
        }
        return computed.TryGetValue(SourceKey(b), out var value) ? value ?? "" : "";
    }

    public static string ResolveCadAddress(ParamBinding b) =>
        !string.IsNullOrWhiteSpace(b.CadAddress) ? b.CadAddress!.Trim() : b.CadParameterId ?? "";
}
