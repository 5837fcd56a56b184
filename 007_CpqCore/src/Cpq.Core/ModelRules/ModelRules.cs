using Cpq.Core.Capture;

namespace Cpq.Core.ModelRules;

public enum ParamKind { Dimension, CustomProperty, Configuration, Feature, Suppress, Delete, Instance, FileName, RelativePath, Tags, Name, Path }
public enum RuleEntityGroup { All, Dimension, Parameter, Property, File, Drawing, Operation }
public static class ParamKindUtil
{
    public static ParamKind Parse(string? wire) => default;
    public static string ToWire(ParamKind kind) => "";
    public static string DisplayName(ParamKind kind) => "";
    public static bool RequiresCadParameter(ParamKind kind) => false;
    public static ParamKind FromCadType(string? cadType, string? name, string? value) => default;
    public static RuleEntityGroup GroupOf(ParamKind kind) => default;
    public static string GroupDisplayName(RuleEntityGroup group) => "";
    public static bool MatchesGroup(ParamKind kind, RuleEntityGroup group) => false;
    public static IReadOnlyList<RuleEntityGroup> FilterGroups => Array.Empty<RuleEntityGroup>();
}
public static class BindingResolve
{
    public static void NormalizeLegacy(ParamBinding b) { }
    public static ParamKind EffectiveKind(ParamBinding b) => default;
    public static string ResolveValue(ParamBinding b, IReadOnlyDictionary<string, string> computed) => "";
    public static string ResolveCadAddress(ParamBinding b) => "";
    public static string SourceKey(ParamBinding b) => "";
}
public static class FileNamePolicy
{
    public static string ResolveWithReuse(string nodeId, BindingMap bindings, IReadOnlyDictionary<string, string> computed, string defaultName, Dictionary<string, string> reuse, out bool reused) { reused = false; return ""; }
    public static bool TryValidateRootUnique(CaptureGraph capture, BindingMap bindings, IReadOnlyDictionary<string, string> computed, out string? error) { error = null; return true; }
}
public static class FileNamePolicyDriveWorks
{
    public static string ApplyAsterisk(string pattern, string masterName) => "";
}
public static class InstanceLoopRules
{
    public static bool AllowInstanceDelete(int loopIndex, int loopCount) => false;
    public static bool AllowInstanceReplace(int loopIndex, int loopCount) => false;
    public static bool IsDeleteAction(string value) => false;
    public static string? SkipReasonForInstance(string value, int loopIndex, int loopCount) => null;
}
