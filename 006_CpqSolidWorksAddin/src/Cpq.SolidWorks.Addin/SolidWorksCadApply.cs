/*
 * Runs apply steps against the live SolidWorks session, always on a working copy of a master file.
 * TryClone makes that copy, either by a silent SaveAs copy when the master is the active document
 * or by a plain file copy. TryOpen opens the copy and records it in _open, and every later step
 * looks the document up there, so TryOpen must come first. Parameter, configuration, suppression,
 * rebuild and save steps then work on it, and Close or Dispose release it. Each public Try method
 * catches exceptions and reports failure as false plus an error message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Cpq.Core.Adapters;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Cpq.SolidWorks.Addin;

/// <summary>
/// Drives the live SolidWorks session over a disposable work copy. Master path is only copied from.
/// </summary>
public sealed class SolidWorksCadApply : ICadApply, IDisposable
{
    /// <summary>
    /// Working-copy path to open document. Keys match case-insensitively but are not normalised, so
    /// a relative path and a full path to the same file are separate entries.
    /// </summary>
    private readonly Dictionary<string, ModelDoc2> _open = new(StringComparer.OrdinalIgnoreCase);

    public bool TryClone(string masterPath, string workingCopyPath, out string? error)
    {
        error = null;
        try
        {
            if (string.IsNullOrWhiteSpace(masterPath) || !File.Exists(masterPath))
            {
                error = $"master file missing: {masterPath}";
                return false;
            }

            // Full paths are compared so that different spellings that resolve to the master file,
            // such as one containing "..", are still caught before anything is deleted or written.
            var master = Path.GetFullPath(masterPath);
            var work = Path.GetFullPath(workingCopyPath);
            if (string.Equals(master, work, StringComparison.OrdinalIgnoreCase))
            {
                error = "refusing to overwrite master: working path equals master";
                return false;
            }

            var dir = Path.GetDirectoryName(work);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Removes any stale copy first, so that the existence check after SaveAs cannot be
            // satisfied by an old file.
            if (File.Exists(work)) File.Delete(work);

            // Only the active document is checked. A master that is open but not active falls
            // through to the file copy below.
            var doc = SolidWorksHost.App?.IActiveDoc2;
            if (doc != null)
            {
                var activePath = doc.GetPathName() ?? "";
                if (!string.IsNullOrEmpty(activePath)
                    && string.Equals(Path.GetFullPath(activePath), master, StringComparison.OrdinalIgnoreCase))
                {
                    int errs = 0, warns = 0;
                    // swSaveAsOptions_Silent=1 | swSaveAsOptions_Copy=2 => silent copy
                    bool ok = doc.Extension.SaveAs(work,
                        (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy),
                        null, ref errs, ref warns);
                    // Success needs both the SaveAs result and the file actually being on disk.
                    if (!ok || !File.Exists(work))
                    {
                        error = $"SaveAs copy failed, errors={errs}";
                        return false;
                    }
                    return true;
                }
            }

            // Used when no matching active document is in the session: a byte copy of the file on
            // disk.
            File.Copy(master, work, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool TryOpen(string workingCopyPath, out string? error)
    {
        error = null;
        try
        {
            // A path already tracked returns true without checking that the file still exists.
            if (_open.ContainsKey(workingCopyPath)) return true;
            if (!File.Exists(workingCopyPath))
            {
                error = $"working copy missing: {workingCopyPath}";
                return false;
            }

            var app = SolidWorksHost.RequireApp();
            // The document type comes from the extension only; any extension other than .sldasm or
            // .slddrw is opened as a part.
            var docType = DocTypeFromExtension(workingCopyPath);
            int errs = 0, warns = 0;
            var doc = app.OpenDoc6(workingCopyPath, (int)docType,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                "", ref errs, ref warns);
            if (doc == null)
            {
                error = $"OpenDoc6 returned null, errors={errs}";
                return false;
            }
            // Stored under the path string exactly as the caller passed it, so later calls must
            // use the same string.
            _open[workingCopyPath] = doc;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool TrySetParameter(string workingCopyPath, string parameterName, string value, bool isText,
        out string? error, string? fragmentName = null)
    {
        error = null;
        try
        {
            // Parameters can only be set on documents opened through TryOpen.
            if (!_open.TryGetValue(workingCopyPath, out var doc) || doc == null)
            {
                error = $"document not open: {workingCopyPath}";
                return false;
            }

            var name = (parameterName ?? "").Trim();
            if (name.Length == 0)
            {
                error = "empty parameter name";
                return false;
            }

            // 1) Component-scoped: component custom property, dimension or equation.
            if (!string.IsNullOrWhiteSpace(fragmentName)
                && doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY
                && TrySetComponentParameter(doc, fragmentName!.Trim(), name, value, isText, out error))
                return true;

            // 2) Model dimension.
            if (TrySetDimension(doc, name, value, out error)) return true;

            // 3) Equation.
            if (TrySetEquation(doc, name, value, isText, out error)) return true;

            // 4) Custom property (config/component).
            if (TrySetCustomProperty(doc, name, value, fragmentName, out error)) return true;

            // The steps above run in order until one succeeds. Each failed step overwrites error,
            // so the message returned comes from the last step attempted.
            error ??= $"parameter not found: {name}";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Set dimensions/properties on a component inside the working assembly.</summary>
    private static bool TrySetComponentParameter(ModelDoc2 asmDoc, string componentName, string parameterName,
        string value, bool isText, out string? error)
    {
        error = null;
        // The caller has already checked the type code; this pattern match also confirms the COM
        // object supports the assembly interface.
        if (asmDoc is not AssemblyDoc asm)
        {
            error = "not an assembly";
            return false;
        }
        // Passing false asks for components at every level, not only top-level ones.
        var comps = asm.GetComponents(false) as object[];
        if (comps == null) { error = "no components"; return false; }

        foreach (var o in comps)
        {
            if (o is not Component2 c) continue;
            var n = c.Name2 ?? "";
            // For componentName "Bracket", this matches "Bracket", "Bracket-1" and
            // "Sub-1/Bracket", but not "Sub-1/Bracket-1". The loop keeps going through later
            // matches until one succeeds.
            if (!(string.Equals(n, componentName, StringComparison.OrdinalIgnoreCase)
                  || n.StartsWith(componentName + "-", StringComparison.OrdinalIgnoreCase)
                  || n.EndsWith("/" + componentName, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Component custom property (existing one; a new text property only when no dimension/equation matches)
            CustomPropertyManager? cpm = null;
            try
            {
                // Set only updates a property that already exists; the code treats a return of 0
                // as success.
                cpm = c.CustomPropertyManager[""] as CustomPropertyManager;
                if (cpm != null && cpm.Set(parameterName, value ?? "") == 0)
                    return true;
            }
            catch { /* continue */ }

            // If no model document is returned, the dimension and equation tries are skipped and
            // only the property add below is attempted.
            var child = c.GetModelDoc2() as ModelDoc2;
            if (child != null)
            {
                if (TrySetDimension(child, parameterName, value ?? "", out error)) return true;
                if (TrySetEquation(child, parameterName, value ?? "", isText, out error)) return true;
            }

            try
            {
                // Last resort for this component: creates or replaces a text property. If that
                // fails, the loop moves on to the next matching component.
                if (cpm != null && cpm.Add3(parameterName, (int)swCustomInfoType_e.swCustomInfoText, value ?? "",
                        (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd) == 0)
                    return true;
            }
            catch { /* continue */ }
        }
        // Replaces any dimension or equation error from the loop with one summary message.
        error = $"component parameter not found: {componentName}.{parameterName}";
        return false;
    }

    private static bool TrySetDimension(ModelDoc2 doc, string name, string value, out string? error)
    {
        error = null;
        try
        {
            // Parameter takes "D1@Sketch1"-style dimension names
            object? o = doc.Parameter(name);
            // If the first lookup does not give a Dimension, the typed IParameter lookup is tried
            // before giving up.
            if (o is not Dimension dim)
            {
                dim = doc.IParameter(name);
            }
            if (dim == null) { error = $"dimension not found: {name}"; return false; }

            // Tries invariant culture first. "12.5" parses there. "12,5" fails there, because
            // NumberStyles.Float allows no group separators, and then parses as 12.5 under a
            // current culture that uses a decimal comma.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
                && !double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out num))
            {
                error = $"dimension value not numeric: {value}";
                return false;
            }

            // The value is taken in user units and applied to the active configuration only.
            try { dim.SetUserValueIn2(doc, num, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration); return true; }
            catch
            {
                // SystemValue — в единицах системы (м, рад): пересчёт по текущему значению размера.
                var user = dim.GetUserValueIn(doc);
                // Guards against division by zero in the ratio below.
                if (user == 0) { error = $"dimension: cannot set {name} in user units"; return false; }
                // Example: user value 25 with SystemValue 0.025 and num 30 gives 30 * 0.025 / 25 =
                // 0.03.
                dim.SystemValue = num * dim.SystemValue / user;
                return true;
            }
        }
        catch (Exception ex)
        {
            error = $"dimension: {ex.Message}";
            return false;
        }
    }

    private static bool TrySetEquation(ModelDoc2 doc, string name, string value, bool isText, out string? error)
    {
        error = null;
        try
        {
            var mgr = doc.GetEquationMgr();
            if (mgr == null) { error = "EquationMgr unavailable"; return false; }
            var count = mgr.GetCount();
            // A bare name Width becomes the key "Width" with quotes; a name that already starts
            // with a quote is used as is.
            var key = name.StartsWith("\"", StringComparison.Ordinal) ? name : "\"" + name + "\"";
            for (var i = 0; i < count; i++)
            {
                var line = mgr.Equation[i] ?? "";
                var eq = line.IndexOf('=');
                // Skips lines that have no '=' or that start with '='.
                if (eq <= 0) continue;
                var lhs = line.Substring(0, eq).Trim();
                // Matches either the quoted left side or the same name with its quotes stripped,
                // ignoring case.
                if (!string.Equals(lhs, key, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(lhs.Trim('"'), name, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Text values are wrapped in quotes with inner quotes doubled: ab"c becomes
                // "ab""c". Numeric values go in unchanged as an expression.
                var rhs = isText
                    ? "\"" + (value ?? "").Replace("\"", "\"\"") + "\""
                    : (value ?? "");
                // Rewrites the whole line but keeps the original left-side spelling. Only the
                // first matching equation is changed.
                mgr.Equation[i] = lhs + " = " + rhs;
                return true;
            }
            error = $"equation not found: {name}";
            return false;
        }
        catch (Exception ex)
        {
            error = $"equation: {ex.Message}";
            return false;
        }
    }

    private static bool TrySetCustomProperty(ModelDoc2 doc, string name, string value, string? configOrComponent, out string? error)
    {
        error = null;
        try
        {
            // The fragment name is used as a configuration name here; when it is blank, "" selects
            // the document-level properties.
            var configName = string.IsNullOrWhiteSpace(configOrComponent) ? "" : configOrComponent!.Trim();
            var cpm = doc.Extension.CustomPropertyManager[configName];
            if (cpm == null) { error = "CustomPropertyManager null"; return false; }

            var rc = cpm.Set(name, value ?? "");
            if (rc == 0) return true;
            // When Set fails, for example because the property does not exist, the property is
            // deleted and re-added as text.
            var add = cpm.Add3(name, (int)swCustomInfoType_e.swCustomInfoText, value ?? "",
                (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
            if (add == 0) return true;
            // Both return codes are reported so it is clear which call failed.
            error = $"custom property set failed: {name} rc={rc}/{add}";
            return false;
        }
        catch (Exception ex)
        {
            error = $"custom property: {ex.Message}";
            return false;
        }
    }

    public bool TryRegenerate(string workingCopyPath, out string? error)
    {
        error = null;
        try
        {
            if (!_open.TryGetValue(workingCopyPath, out var doc) || doc == null)
            {
                error = "document not open";
                return false;
            }
            // Passing false asks for a rebuild that is not limited to the top level.
            if (!doc.ForceRebuild3(false))
            {
                error = "ForceRebuild3 returned false";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool TrySave(string workingCopyPath, out string? error)
    {
        error = null;
        try
        {
            if (!_open.TryGetValue(workingCopyPath, out var doc) || doc == null)
            {
                error = "document not open";
                return false;
            }
            int errs = 0, warns = 0;
            // Saves in place to the working-copy file that was opened; the master is not written
            // here.
            var ok = doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errs, ref warns);
            if (!ok)
            {
                error = $"Save3 failed, errors={errs}";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool TrySetConfiguration(string workingCopyPath, string configurationName, out string? error)
    {
        error = null;
        try
        {
            if (!_open.TryGetValue(workingCopyPath, out var doc) || doc == null)
            {
                error = "document not open";
                return false;
            }
            var cfg = (configurationName ?? "").Trim();
            if (cfg.Length == 0)
            {
                error = "empty configuration name";
                return false;
            }
            // Switch only — never ConfigurationManager.AddConfiguration (would mutate the work copy per apply).
            var names = doc.GetConfigurationNames() as string[];
            // The name is checked against the existing configurations, ignoring case, before any
            // switch is attempted.
            if (names == null || Array.FindIndex(names, n =>
                    string.Equals(n, cfg, StringComparison.OrdinalIgnoreCase)) < 0)
            {
                error = $"configuration not found (Switch only; use CreateConfiguration to add): {cfg}";
                return false;
            }
            // Activates the configuration using the trimmed name as given, not the casing found in
            // the list.
            if (!doc.ShowConfiguration2(cfg))
            {
                error = $"ShowConfiguration2 failed for {cfg}";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool TrySetSuppress(string workingCopyPath, string targetName, bool suppress, out string? error)
    {
        error = null;
        try
        {
            if (!_open.TryGetValue(workingCopyPath, out var doc) || doc == null)
            {
                error = "document not open";
                return false;
            }
            var target = (targetName ?? "").Trim();
            if (target.Length == 0)
            {
                error = "empty suppress target";
                return false;
            }

            Feature? feat = null;
            // Uses the FeatureByName lookup for the document's kind; FindFeatureByName below walks
            // the feature tree if that finds nothing.
            if (doc is PartDoc part)
                feat = part.FeatureByName(target) as Feature;
            else if (doc is AssemblyDoc asm)
                feat = asm.FeatureByName(target) as Feature;
            else if (doc is DrawingDoc drw)
                feat = drw.FeatureByName(target) as Feature;
            feat ??= FindFeatureByName(doc, target);
            if (feat != null)
            {
                var action = suppress
                    ? (int)swFeatureSuppressionAction_e.swSuppressFeature
                    : (int)swFeatureSuppressionAction_e.swUnSuppressFeature;
                // Suppression changes only this configuration. If it fails, assemblies go on to
                // the component search below.
                if (feat.SetSuppression2(action, (int)swInConfigurationOpts_e.swThisConfiguration, null))
                    return true;
            }

            if (doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                // component by name in assembly
                var assembly = doc as AssemblyDoc;
                var comps = assembly?.GetComponents(false) as object[];
                if (comps != null)
                {
                    foreach (var o in comps)
                    {
                        if (o is not Component2 c) continue;
                        var n = c.Name2 ?? "";
                        // Matches the exact name or the name followed by "-" (such as
                        // "Bracket-2"). Unlike the parameter search, it has no path-suffix form.
                        if (!string.Equals(n, target, StringComparison.OrdinalIgnoreCase)
                            && !n.StartsWith(target + "-", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Unsuppressing sets the component to fully resolved.
                        var state = suppress ? (int)swComponentSuppressionState_e.swComponentSuppressed
                            : (int)swComponentSuppressionState_e.swComponentFullyResolved;
                        var rc = c.SetSuppression2(state);
                        if (rc == (int)swSuppressionError_e.swSuppressionChangeOk)
                            return true;
                        // Records the failure but keeps trying other matching components; the
                        // first success returns true.
                        error = $"suppression change failed: {n} rc={rc}";
                    }
                }
            }
            error ??= $"suppress target not found: {target}";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool TryDriveDimensions(string workingCopyPath, IReadOnlyDictionary<string, string> dimensions, out string? error)
    {
        error = null;
        // Nothing to drive counts as success.
        if (dimensions == null || dimensions.Count == 0) return true;
        foreach (var kv in dimensions)
        {
            // Each entry goes through the full parameter lookup as a non-text value, with no
            // component scope. It stops at the first failure, and entries already applied stay
            // applied.
            if (!TrySetParameter(workingCopyPath, kv.Key, kv.Value, isText: false, out error))
                return false;
        }
        return true;
    }

    public void Close(string workingCopyPath)
    {
        if (!_open.TryGetValue(workingCopyPath, out var doc)) return;
        // Tracking is dropped before closing, so a failing CloseDoc still leaves the path free to
        // be opened again.
        _open.Remove(workingCopyPath);
        try
        {
            var app = SolidWorksHost.App;
            // The document is closed by its title, not by its path. Errors are ignored.
            var title = doc.GetTitle();
            if (app != null && !string.IsNullOrEmpty(title))
                app.CloseDoc(title);
        }
        catch { /* ignore */ }
    }

    public void Dispose()
    {
        // Iterates over a copy of the keys because Close removes entries from _open.
        foreach (var path in new List<string>(_open.Keys))
            Close(path);
    }

    private static Feature? FindFeatureByName(ModelDoc2 doc, string name)
    {
        try
        {
            // Walks the feature tree from the first feature and returns the first name that
            // matches ignoring case. Any exception ends the walk with null.
            var f = doc.FirstFeature() as Feature;
            while (f != null)
            {
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                    return f;
                f = f.GetNextFeature() as Feature;
            }
        }
        catch { }
        return null;
    }

    private static swDocumentTypes_e DocTypeFromExtension(string path)
    {
        // The extension is lowercased, so "A.SLDASM" maps to assembly, while ".sldprt" and unknown
        // extensions fall to part.
        var ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
        return ext switch
        {
            ".sldasm" => swDocumentTypes_e.swDocASSEMBLY,
            ".slddrw" => swDocumentTypes_e.swDocDRAWING,
            _ => swDocumentTypes_e.swDocPART,
        };
    }
}
