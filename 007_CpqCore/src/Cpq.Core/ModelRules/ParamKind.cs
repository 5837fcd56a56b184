/*
 * Defines the rule kinds a Model Rule can drive, plus one table that maps each kind to its wire
 * string, Russian display name, entity group and whether it needs a CAD parameter. Parse, ToWire,
 * DisplayName, RequiresCadParameter and GroupOf all read that table, so a kind without a row gets
 * Dimension's row from these lookups. FromCadType classifies captured CAD parameters by substrings
 * of their type. The group helpers feed the filter strip of the rules window.
 */
namespace Cpq.Core.ModelRules;

/// <summary>What a Model Rule drives on the CAD clone. Name/Path (Model Rules grid) are FileName/RelativePath.</summary>
public enum ParamKind { Dimension, CustomProperty, Configuration, Feature, Suppress, Delete, Instance, FileName, RelativePath, Tags, Name = FileName, Path = RelativePath }

/// <summary>Entity-type strip of the Model Rules window.</summary>
public enum RuleEntityGroup { All, Dimension, Parameter, Property, File, Drawing, Operation }

public static class ParamKindUtil
{
    /// <summary>
    /// One row per kind. Dimension must stay first, since Info falls back to Kinds[0].
    /// </summary>
    private static readonly (ParamKind Kind, string Wire, string Display, RuleEntityGroup Group, bool NeedsParam)[] Kinds =
    {
        (ParamKind.Dimension, "dimension", "Размер", RuleEntityGroup.Dimension, true),
        (ParamKind.CustomProperty, "customProperty", "Свойство", RuleEntityGroup.Property, true),
        (ParamKind.Configuration, "configuration", "Конфигурация", RuleEntityGroup.Parameter, true),
        (ParamKind.Feature, "feature", "Элемент", RuleEntityGroup.Operation, true),
        (ParamKind.Suppress, "suppress", "Подавление", RuleEntityGroup.Operation, false),
        (ParamKind.Delete, "delete", "Удаление", RuleEntityGroup.Operation, false),
        (ParamKind.Instance, "instance", "Экземпляр", RuleEntityGroup.Operation, false),
        (ParamKind.FileName, "fileName", "Имя файла", RuleEntityGroup.File, false),
        (ParamKind.RelativePath, "relativePath", "Относительный путь", RuleEntityGroup.File, false),
        (ParamKind.Tags, "tags", "Теги", RuleEntityGroup.Property, false),
    };

    /// <summary>Wire string, display name or short alias (name, path, property…); unknown → Dimension.</summary>
    public static ParamKind Parse(string? wire)
    {
        var s = (wire ?? "").Trim();
        // Wire and display strings are tried first, case-insensitively, so "DIMENSION" and
        // "размер" both parse.
        foreach (var k in Kinds)
            if (string.Equals(k.Wire, s, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k.Display, s, StringComparison.OrdinalIgnoreCase))
                return k.Kind;
        // Short aliases come next; anything unmatched, including null or empty input, becomes
        // Dimension.
        return s.ToLowerInvariant() switch
        {
            "name" => ParamKind.FileName,
            "path" => ParamKind.RelativePath,
            "property" or "customprop" => ParamKind.CustomProperty,
            "config" => ParamKind.Configuration,
            "tag" => ParamKind.Tags,
            _ => ParamKind.Dimension,
        };
    }

    public static string ToWire(ParamKind kind) => Info(kind).Wire;

    public static string DisplayName(ParamKind kind) => Info(kind).Display;

    /// <summary>False for kinds addressed by a CAD address only (file name, suppress, instance…).</summary>
    public static bool RequiresCadParameter(ParamKind kind) => Info(kind).NeedsParam;

    /// <summary>Rule kind for a captured CAD parameter (its CadType: dimension, feature, instance, configuration, customProperty…).</summary>
    public static ParamKind FromCadType(string? cadType, string? name, string? value)
    {
        var t = (cadType ?? "").Trim().ToLowerInvariant();
        // Checks run in this order on the lower-cased type, so a type containing both "text" and
        // "dimension" counts as CustomProperty.
        if (t.Contains("property") || t.Contains("text")) return ParamKind.CustomProperty;
        if (t.Contains("config")) return ParamKind.Configuration;
        if (t.Contains("feature")) return ParamKind.Feature;
        if (t.Contains("instance")) return ParamKind.Instance;
        if (t.Contains("suppress")) return ParamKind.Suppress;
        if (t.Contains("dimension")) return ParamKind.Dimension;
        // With no recognised type, an empty value or an invariant-culture number means Dimension,
        // and other text means CustomProperty. For example, "12.5" → Dimension, while "12,5" or
        // "Oak" → CustomProperty.
        return string.IsNullOrWhiteSpace(value)
               || double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
            ? ParamKind.Dimension
            : ParamKind.CustomProperty;
    }

    public static RuleEntityGroup GroupOf(ParamKind kind) => Info(kind).Group;

    public static string GroupDisplayName(RuleEntityGroup group) => group switch
    {
        RuleEntityGroup.All => "Все",
        RuleEntityGroup.Dimension => "Размеры",
        RuleEntityGroup.Parameter => "Параметры",
        RuleEntityGroup.Property => "Свойства",
        RuleEntityGroup.File => "Файлы",
        RuleEntityGroup.Drawing => "Чертежи",
        RuleEntityGroup.Operation => "Операции",
        _ => group.ToString(),
    };

    /// <summary>
    /// All passes every kind; any other group must equal the kind's table group.
    /// </summary>
    public static bool MatchesGroup(ParamKind kind, RuleEntityGroup group) =>
        group == RuleEntityGroup.All || GroupOf(kind) == group;

    public static IReadOnlyList<RuleEntityGroup> FilterGroups { get; } = new[]
    {
        RuleEntityGroup.All, RuleEntityGroup.Dimension, RuleEntityGroup.Parameter, RuleEntityGroup.Property,
        RuleEntityGroup.File, RuleEntityGroup.Drawing, RuleEntityGroup.Operation,
    };

    /// <summary>
    /// The pattern check fails only for the default tuple returned for a missing kind, whose Wire
    /// is null; in that case Dimension's row is used.
    /// </summary>
    private static (ParamKind Kind, string Wire, string Display, RuleEntityGroup Group, bool NeedsParam) Info(ParamKind kind) =>
        Kinds.FirstOrDefault(k => k.Kind == kind) is { Wire: not null } found ? found : Kinds[0];
}
