/*
 * Runs one CPQ generation task against the SOLIDWORKS working copy and always reports the outcome
 * as a TaskRunResult instead of throwing. Execute picks a handler from the task type. Each handler
 * reads its inputs through Prop and ResolveProp, which replace a whole-value placeholder with the
 * loop index or a computed value. Handlers that change the model first get the document from
 * RequireOpenDoc, which returns it only if its full path equals the working-copy path. Dimension
 * and configuration changes go through ctx.CadApply, and drawing tasks are passed to
 * SolidWorksDrawingGenTasks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Cpq.Core.Adapters;
using Cpq.Core.GenerationTasks;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Cpq.SolidWorks.Addin;

/// <summary>
/// CAD generation-task executor for SOLIDWORKS.
/// Tasks work on <see cref="TaskRunContext.WorkingCopyPath"/> in the live SOLIDWORKS session;
/// the working copy must already be open (via ICadApply). Without a verified working-copy
/// path identity a task is refused, so an unrelated active document is never mutated.
///
/// Implemented:
///   DriveMultipleDimensions, CreateConfiguration/SwitchConfiguration,
///   InsertComponent, CreateMates, InsertLibraryFeature, ReplaceComponent,
///   ExportAdditionalFormat. Drawing tasks are handed to SolidWorksDrawingGenTasks.
/// </summary>
public sealed class SolidWorksCadGenTaskHost : ICadGenTaskHost
{
    /// <summary>
    /// A null type counts as NoOp. The try block turns any exception a handler throws into a failed
    /// result prefixed with the type, for example "InsertComponent: &lt;message&gt;", so this
    /// method never throws.
    /// </summary>
    public TaskRunResult Execute(CadGenTask task, TaskRunContext ctx)
    {
        var type = task.Type ?? "NoOp";
        try
        {
            switch (type)
            {
                case "NoOp":
                    return Ok("NoOp");

                case "DriveMultipleDimensions":
                    return DriveMultiple(task, ctx);

                case "CreateConfiguration":
                case "SwitchConfiguration":
                    return SetConfiguration(task, ctx, createIfMissing: type == "CreateConfiguration");

                case "InsertComponent":
                    return InsertComponent(task, ctx);

                case "CreateMates":
                    return CreateMates(task, ctx);

                case "InsertLibraryFeature":
                    return InsertLibraryFeature(task, ctx);

                case "ReplaceComponent":
                    return ReplaceComponent(task, ctx);

                case "ExportAdditionalFormat":
                    return ExportAdditionalFormat(task, ctx);

                case "AutoArrangeDimensions":
                    return SolidWorksDrawingGenTasks.AutoArrangeDimensions(task, ctx);

                case "AutoBalloonView":
                    return SolidWorksDrawingGenTasks.AutoBalloonView(task, ctx);

                case "RescaleAndPositionView":
                    return SolidWorksDrawingGenTasks.RescaleAndPositionView(task, ctx);

                default:
                    // Unknown/partial task types are warnings, never false success.
                    return Warn("unknown task type: " + type);
            }
        }
        catch (Exception ex)
        {
            return Fail(type + ": " + ex.Message);
        }
    }

    // ---------------- Implemented tasks ----------------

    private static TaskRunResult DriveMultiple(CadGenTask task, TaskRunContext ctx)
    {
        // With no CadApply the result is a warning, so Ok stays true and the ledger does not
        // record a failure.
        if (ctx.CadApply == null) return Warn("DriveMultipleDimensions requires open CAD apply");

        // Keys compare case-insensitively, so "Width" and "width" are one dimension and the later
        // write wins.
        var dims = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The "dimensions" key is read only when "dims" is absent. A pack such as "A=10|B=20;C=5"
        // splits on '|' and ';'. Each item splits on its first '=' only, so a value may itself
        // contain '='. Items without '=' are dropped.
        if (task.Properties.TryGetValue("dims", out var pack) ||
            task.Properties.TryGetValue("dimensions", out pack))
        {
            foreach (var line in (pack ?? "").Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = line.Split(new[] { '=' }, 2);
                if (eq.Length == 2) dims[eq[0].Trim()] = eq[1].Trim();
            }
        }
        // These keys are read after the pack, so "Dim.Width" overrides a packed "Width".
        // Substring(4) removes the four-character prefix, and any casing of the prefix matches.
        foreach (var kv in task.Properties.Where(p =>
                     p.Key.StartsWith("Dim.", StringComparison.OrdinalIgnoreCase) ||
                     p.Key.StartsWith("dim.", StringComparison.OrdinalIgnoreCase)))
            dims[kv.Key.Substring(4)] = ResolveProp(kv.Value, ctx);

        if (dims.Count == 0) return Warn("DriveMultipleDimensions: no dimensions in properties");

        // Every value, packed ones included, goes through ResolveProp here, so
        // "{currentLoopIndex}" in the pack also becomes the loop index.
        var resolved = dims.ToDictionary(kv => kv.Key, kv => ResolveProp(kv.Value, ctx),
            StringComparer.OrdinalIgnoreCase);
        // The working-copy path and the resolved map go to CadApply as they are, and its error
        // text becomes the failure detail.
        if (!ctx.CadApply.TryDriveDimensions(ctx.WorkingCopyPath, resolved, out var err))
            return Fail("DriveMultipleDimensions: " + err);
        return Ok("drove " + resolved.Count + " dimensions");
    }

    private static TaskRunResult SetConfiguration(CadGenTask task, TaskRunContext ctx, bool createIfMissing)
    {
        if (ctx.CadApply == null) return Warn("configuration task requires CAD apply");
        // "configuration" is read only when "name" is missing or blank.
        task.Properties.TryGetValue("name", out var name);
        if (string.IsNullOrWhiteSpace(name)) task.Properties.TryGetValue("configuration", out name);
        name = ResolveProp(name ?? "", ctx);
        if (string.IsNullOrWhiteSpace(name)) return Warn("configuration name empty");

        // Only CreateConfiguration touches the document directly. SwitchConfiguration depends on
        // CadApply alone.
        if (createIfMissing)
        {
            // Best-effort: add configuration if it does not exist, then activate.
            var doc = RequireOpenDoc(ctx, out var derr);
            if (doc == null) return Fail(derr!);
            // Existing names are compared case-insensitively. If no name array comes back, the
            // configuration is treated as missing and creation is attempted.
            var names = doc.GetConfigurationNames() as string[];
            var exists = names != null && Array.Exists(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (!exists)
            {
                // If this call returns null or a boxed false, the ConfigurationManager route is
                // tried. Only a null from that second attempt, which includes a missing
                // ConfigurationManager, is reported as a failure.
                object? added = doc.AddConfiguration3(name, "", "", 128);
                if (added is null or false)
                    added = doc.ConfigurationManager?.AddConfiguration2(name, "", "", 0, "", "", true);
                if (added == null)
                    return Fail("CreateConfiguration: AddConfiguration failed for " + name);
            }
        }

        // Activation always goes through CadApply after any creation, so both task types end on
        // the same call.
        if (!ctx.CadApply.TrySetConfiguration(ctx.WorkingCopyPath, name, out var cerr))
            return Fail((createIfMissing ? "CreateConfiguration: " : "SwitchConfiguration: ") + cerr);
        return Ok("configuration=" + name);
    }

    private static TaskRunResult InsertComponent(CadGenTask task, TaskRunContext ctx)
    {
        var doc = RequireOpenDoc(ctx, out var err);
        if (doc == null) return Fail(err!);
        // Parts and drawings are refused, because only an AssemblyDoc can take components.
        if (doc is not AssemblyDoc asm) return Fail("InsertComponent requires an assembly");

        var path = Prop(task, ctx, "path", "file", "component", "compPath");
        // The file has to exist on disk now. The message repeats whatever path was resolved,
        // including null.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Fail("InsertComponent: path/file missing: " + path);

        // A missing or unparsable coordinate leaves 0. Invariant culture means "1.5" parses but
        // "1,5" does not.
        double x = 0, y = 0, z = 0;
        double.TryParse(Prop(task, ctx, "x") ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out x);
        double.TryParse(Prop(task, ctx, "y") ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out y);
        double.TryParse(Prop(task, ctx, "z") ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out z);
        var config = Prop(task, ctx, "config", "configuration") ?? "";

        // The same configuration string, possibly empty, is passed in both configuration slots of
        // the call.
        var comp = asm.AddComponent5(path, 0, config, false, config, x, y, z);
        if (comp == null) return Fail("AddComponent5 returned null for " + path);
        return Ok("inserted " + Path.GetFileName(path));
    }

    private static TaskRunResult CreateMates(CadGenTask task, TaskRunContext ctx)
    {
        var doc = RequireOpenDoc(ctx, out var err);
        if (doc == null) return Fail(err!);
        if (doc is not AssemblyDoc asm) return Fail("CreateMates requires an assembly");

        var entity1 = Prop(task, ctx, "entity1", "sel1", "face1");
        var entity2 = Prop(task, ctx, "entity2", "sel2", "face2");
        if (string.IsNullOrWhiteSpace(entity1) || string.IsNullOrWhiteSpace(entity2))
            return Fail("CreateMates: entity1/entity2 required");

        // Both the default and any unknown name end up as a coincident mate, through
        // ParseMateType.
        var mateType = Prop(task, ctx, "mateType", "type") ?? "coincident";
        int swMateType = ParseMateType(mateType);

        // The selection is cleared first so the mate uses exactly these two entities. The first
        // selection replaces and the second appends.
        doc.ClearSelection2(true);
        if (!TrySelectNamedEntity(doc, entity1, append: false) ||
            !TrySelectNamedEntity(doc, entity2, append: true))
            return Fail("CreateMates: could not select entities (best-effort named faces/planes)");

        double dist = 0, ang = 0;
        double.TryParse(Prop(task, ctx, "distance") ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out dist);
        double.TryParse(Prop(task, ctx, "angle") ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out ang);

        int status = 0;
        // The distance is used as the value and as both limits, and the angle is used the same
        // way. The error status appears in the detail whether the call succeeds or fails.
        var mate = asm.AddMate3(swMateType, (int)swMateAlign_e.swMateAlignCLOSEST, false,
            dist, dist, dist, 1, 1, ang, ang, ang, false, out status);
        if (mate == null) return Fail("AddMate3 failed, errorStatus=" + status);
        return Ok("mate=" + mateType + " status=" + status);
    }

    private static TaskRunResult InsertLibraryFeature(CadGenTask task, TaskRunContext ctx)
    {
        // Any document type is accepted, unlike the assembly-only handlers.
        var doc = RequireOpenDoc(ctx, out var err);
        if (doc == null) return Fail(err!);
        var path = Prop(task, ctx, "path", "file", "library", "libFeat");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Fail("InsertLibraryFeature: path missing: " + path);

        // Best-effort: IModelDoc2.InsertLibraryFeature, falling back to FeatureManager by reflection.
        try
        {
            doc.InsertLibraryFeature(path);
            return Ok("library feature inserted: " + Path.GetFileName(path));
        }
        catch (Exception ex1)
        {
            try
            {
                var fm = doc.FeatureManager;
                if (fm != null)
                {
                    // The fallback looks up a method named InsertLibraryFeature on the
                    // FeatureManager's runtime type and calls it with the path.
                    var mi = fm.GetType().GetMethod("InsertLibraryFeature");
                    if (mi != null) { mi.Invoke(fm, new object[] { path }); return Ok("library feature via FeatureManager: " + Path.GetFileName(path)); }
                }
            }
            catch (Exception ex2)
            {
                // When the fallback also throws, both messages are reported, the first call's
                // message first.
                return Fail("InsertLibraryFeature: " + ex1.Message + " / " + ex2.Message);
            }
            // Reached when there is no FeatureManager or no such method, so only the first error
            // is reported.
            return Fail("InsertLibraryFeature: " + ex1.Message);
        }
    }

    private static TaskRunResult ReplaceComponent(CadGenTask task, TaskRunContext ctx)
    {
        var doc = RequireOpenDoc(ctx, out var err);
        if (doc == null) return Fail(err!);
        if (doc is not AssemblyDoc asm) return Fail("ReplaceComponent requires an assembly");

        var path = Prop(task, ctx, "path", "file", "newPath", "replacement");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Fail("ReplaceComponent: path missing: " + path);

        // Select the component named in properties when provided.
        var sel = Prop(task, ctx, "component", "instance", "name", "entity1");
        // With no selector, the current selection is left as it is, and ReplaceComponents2 acts on
        // whatever is already selected.
        if (!string.IsNullOrWhiteSpace(sel))
        {
            doc.ClearSelection2(true);
            if (!doc.Extension.SelectByID2(sel, "COMPONENT", 0, 0, 0, false, 0, null, 0))
                return Fail("ReplaceComponent: could not select component " + sel);
        }

        var config = Prop(task, ctx, "config", "configuration") ?? "";
        // The default is true. Any value other than "true" in any casing, such as "yes", means
        // false.
        var replaceAll = string.Equals(Prop(task, ctx, "replaceAll") ?? "true", "true", StringComparison.OrdinalIgnoreCase);
        if (!asm.ReplaceComponents2(path, config, replaceAll, 0, true))
            return Fail("ReplaceComponents2 returned false");
        return Ok("replaced with " + Path.GetFileName(path));
    }

    private static TaskRunResult ExportAdditionalFormat(CadGenTask task, TaskRunContext ctx)
    {
        var doc = RequireOpenDoc(ctx, out var err);
        if (doc == null) return Fail(err!);

        // ".STP" becomes "stp". The "type" key is read from Properties, not from task.Type.
        var format = (Prop(task, ctx, "format", "ext", "type") ?? "step").Trim().Trim('.').ToLowerInvariant();
        var outPath = Prop(task, ctx, "path", "output", "file");
        if (string.IsNullOrWhiteSpace(outPath))
        {
            // Safe default: next to the working copy (or the document) with the correct extension.
            var basePath = !string.IsNullOrWhiteSpace(ctx.WorkingCopyPath)
                ? ctx.WorkingCopyPath
                : doc.GetPathName() ?? "export";
            // For example, working copy "C:\wc\A.sldasm" with format "stp" gives "C:\wc\A.step".
            outPath = Path.ChangeExtension(basePath, ExtForFormat(format));
        }
        else if (!Path.HasExtension(outPath))
        {
            // A path that already has an extension is kept as given, so the format only picks the
            // extension and nothing else receives it.
            outPath = Path.ChangeExtension(outPath, ExtForFormat(format));
        }

        var dir = Path.GetDirectoryName(outPath);
        // GetDirectoryName gives null or empty for a bare file name, and then no directory is
        // created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Silent copy Save As of the open working copy.
        int errs = 0, warns = 0;
        // Silent suppresses dialogs. Copy writes a separate file, so the open document keeps its
        // own path.
        var ok = doc.Extension.SaveAs(outPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
            (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy), null, ref errs, ref warns);
        // Success needs both a true return and the file existing at outPath afterwards.
        if (!ok || !File.Exists(outPath)) return Fail("ExportAdditionalFormat SaveAs failed errors=" + errs + " path=" + outPath);
        return Ok("exported " + format + " → " + outPath);
    }

    // ---------------- helpers ----------------

    /// <summary>
    /// The open document that IS the ICadApply working copy.
    /// Only the exact open working-copy path is mutated: never <c>ActiveDoc</c>, never
    /// "whatever is open", never a guessed same-name document.
    /// No working-copy path, a document that is not open, or an empty/mismatching path
    /// all refuse (master-safeness).
    /// </summary>
    private static ModelDoc2? RequireOpenDoc(TaskRunContext ctx, out string? error)
    {
        error = null;
        // SolidWorksHost.App is the shared application connection. When it is null, nothing is
        // looked up.
        var app = SolidWorksHost.App;
        if (app == null) { error = "SOLIDWORKS host not connected"; return null; }

        // Path-based lookup only.
        ModelDoc2? doc = null;
        // A blank path is refused before any lookup.
        if (string.IsNullOrWhiteSpace(ctx.WorkingCopyPath))
        {
            error = "working copy path empty — refusing ActiveDoc fallback (master safety)";
            return null;
        }
        try
        {
            // The full path is tried first, then the raw path, each with both lookup calls. Any
            // exception leaves doc null, and that is reported as "not open".
            var wcFull = Path.GetFullPath(ctx.WorkingCopyPath);
            doc = app.GetOpenDocument(wcFull) ?? app.IGetOpenDocumentByName2(wcFull)
                  ?? app.GetOpenDocument(ctx.WorkingCopyPath) ?? app.IGetOpenDocumentByName2(ctx.WorkingCopyPath);
        }
        catch { /* unavailable */ }
        if (doc == null)
        {
            error = "working copy not open in SOLIDWORKS (open via ICadApply first): " + ctx.WorkingCopyPath;
            return null;
        }
        // Path identity: a document without its own file path, or one whose path differs,
        // is not the verified working copy — refuse rather than assume.
        try
        {
            var docPath = doc.GetPathName() ?? "";
            if (string.IsNullOrWhiteSpace(docPath))
            {
                error = "open document has empty path; refusing mutation without path identity";
                return null;
            }
            // For example, relative "wc\A.SLDASM" and "C:\work\wc\a.sldasm" are equal when the
            // current directory is C:\work, because both are made full and compared ignoring case.
            if (!string.Equals(
                    Path.GetFullPath(docPath),
                    Path.GetFullPath(ctx.WorkingCopyPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                error = "open document path mismatch; refusing to mutate non-working-copy: " + docPath;
                return null;
            }
        }
        catch (Exception pathEx)
        {
            // GetFullPath can throw on an invalid path, and that also refuses.
            error = "path identity check failed; refusing mutation: " + pathEx.Message;
            return null;
        }
        return doc;
    }

    /// <summary>
    /// Returns true as soon as one type accepts the name. Order matters: a name that matches both a
    /// face and a plane selects the face. An exception for one type moves on to the next.
    /// </summary>
    private static bool TrySelectNamedEntity(ModelDoc2 doc, string name, bool append)
    {
        // Best-effort selection: tries each entity type in turn.
        foreach (var t in new[] { "FACE", "PLANE", "DATUMPLANE", "AXIS", "EDGE", "VERTEX", "COMPONENT", "BODYFEATURE", "SKETCH" })
        {
            try
            {
                if (doc.Extension.SelectByID2(name, t, 0, 0, 0, append, 0, null, 0))
                    return true;
            }
            catch { /* try next type */ }
        }
        return false;
    }

    /// <summary>
    /// Input is trimmed and lowercased, so " Concentric " maps to concentric. Null or unknown input
    /// gives coincident.
    /// </summary>
    private static int ParseMateType(string name)
    {
        switch ((name ?? "").Trim().ToLowerInvariant())
        {
            case "concentric": return (int)swMateType_e.swMateCONCENTRIC;
            case "perpendicular": return (int)swMateType_e.swMatePERPENDICULAR;
            case "parallel": return (int)swMateType_e.swMatePARALLEL;
            case "tangent": return (int)swMateType_e.swMateTANGENT;
            case "distance": return (int)swMateType_e.swMateDISTANCE;
            case "angle": return (int)swMateType_e.swMateANGLE;
            default: return (int)swMateType_e.swMateCOINCIDENT;
        }
    }

    /// <summary>
    /// Aliases share an extension: "stp" and "step" both give ".step". An unknown format is used as
    /// the extension itself, so "3mf" gives ".3mf".
    /// </summary>
    private static string ExtForFormat(string format) => format switch
    {
        "iges" or "igs" => ".igs",
        "x_t" or "parasolid" => ".x_t",
        "x_b" => ".x_b",
        "stl" => ".stl",
        "step" or "stp" => ".step",
        _ => "." + format,
    };

    /// <summary>
    /// Aliases are tried in order, and a blank value falls through to the next key. The first
    /// non-blank value is resolved and returned. Null means no key had a value.
    /// </summary>
    private static string? Prop(CadGenTask task, TaskRunContext ctx, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (task.Properties.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v))
                return ResolveProp(v, ctx);
        }
        return null;
    }

    /// <summary>
    /// A placeholder must be the whole value. "{currentLoopIndex}" with LoopIndex 3 gives "3".
    /// "{width}" gives the computed value when present. Otherwise the raw text is returned, braces
    /// included, and "W{x}" is never replaced. Null or empty input gives "".
    /// </summary>
    private static string ResolveProp(string raw, TaskRunContext ctx)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        // {currentLoopIndex} / {computedKey}
        if (raw.StartsWith("{", StringComparison.Ordinal) && raw.EndsWith("}", StringComparison.Ordinal))
        {
            var key = raw.Substring(1, raw.Length - 2);
            if (string.Equals(key, "currentLoopIndex", StringComparison.OrdinalIgnoreCase))
                return ctx.LoopIndex.ToString(CultureInfo.InvariantCulture);
            if (ctx.ComputedValues.TryGetValue(key, out var cv))
                return cv;
        }
        return raw;
    }

    /// <summary>
    /// The three builders differ only in Ok and Status. A warning still carries Ok = true.
    /// </summary>
    private static TaskRunResult Ok(string detail) => new() { Ok = true, Status = "ok", Detail = detail };

    private static TaskRunResult Warn(string detail) => new()
    {
        Ok = true, // host could not perform it → honest warning, not a false ledger failure
        Status = "warning",
        Detail = detail,
    };

    /// <summary>
    /// Only this builder sets Ok = false.
    /// </summary>
    private static TaskRunResult Fail(string detail) => new() { Ok = false, Status = "failed", Detail = detail };
}
