/*
 * Edits T-FLEX working copies for the generation pipeline by copying a master file and opening the
 * copy. It then sets variables, regenerates and saves. Calls must follow the order TryClone,
 * TryOpen, parameter writes, TryRegenerate, TrySave, then Close or Dispose. Every operation after
 * TryOpen finds its document in _open and fails with "document not open" otherwise. Fragment
 * documents opened for variable writes share the same map, so TrySave and Dispose reach them too.
 * Configurations and suppression always report failure.
 */
using Cpq.Core.Adapters;
using TFlex.Model;
using TFlex.Model.Model3D;
using TfApp = TFlex.Application;

namespace Cpq.TFlex.Addin;

/// <summary>Запись в рабочую копию T-FLEX: переменные, пересчёт, сохранение.</summary>
public sealed class TFlexCadApply : ICadApply, IDisposable
{
    /// <summary>
    /// Keys are working-copy paths and fragment file paths, compared without case; each value is
    /// the open document for that path.
    /// </summary>
    private readonly Dictionary<string, Document> _open = new(StringComparer.OrdinalIgnoreCase);

    public bool TryClone(string masterPath, string workingCopyPath, out string? error)
    {
        error = null;
        try
        {
            if (!File.Exists(masterPath))
            {
                error = "master file missing: " + masterPath;
                return false;
            }
            // GetFullPath ensures a bare file name still yields a directory to create; an existing
            // directory is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(workingCopyPath))!);
            // The overwrite flag replaces any working copy left from an earlier run.
            File.Copy(masterPath, workingCopyPath, true);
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
        if (!File.Exists(workingCopyPath))
        {
            error = "working copy missing: " + workingCopyPath;
            return false;
        }
        var doc = TfApp.OpenDocument(workingCopyPath);
        if (doc == null)
        {
            error = "OpenDocument returned null";
            return false;
        }
        // Opening the same path again replaces the stored document in the map.
        _open[workingCopyPath] = doc;
        return true;
    }

    public bool TrySetParameter(string workingCopyPath, string parameterName, string value, bool isText, out string? error, string? fragmentName = null)
    {
        if (!TryGet(workingCopyPath, out var doc, out error))
            return false;
        // With a fragment name, the variable is set in the 3D fragment whose name matches without
        // case. An already opened fragment document is reused, otherwise its file is opened.
        if (!string.IsNullOrWhiteSpace(fragmentName))
        {
            var frag = Document3D.GetFragments3D(doc).FirstOrDefault(f => string.Equals(f.Name, fragmentName, StringComparison.OrdinalIgnoreCase));
            // A missing fragment, a null fragment path or a failed open all leave doc null, which
            // gives the "fragment not found" error.
            doc = frag?.FilePath == null ? null : _open.TryGetValue(frag.FilePath, out var fragDoc) ? fragDoc : TfApp.OpenDocument(frag.FilePath);
            if (doc == null)
            {
                error = "fragment not found: " + fragmentName;
                return false;
            }
            _open[frag!.FilePath] = doc; // сохраняется вместе с рабочей копией (TrySave), закрывается в Dispose
        }
        var variable = doc.FindVariable(parameterName);
        if (variable == null)
        {
            error = "variable not found: " + parameterName;
            return false;
        }
        doc.BeginChanges("Платформа CPQ");
        // Text values are wrapped in double quotes to form a string expression: Steel becomes
        // "Steel", while a numeric 120 is written unchanged.
        variable.Expression = isText ? "\"" + value + "\"" : value;
        doc.EndChanges();
        return true;
    }

    public bool TryRegenerate(string workingCopyPath, out string? error)
    {
        if (!TryGet(workingCopyPath, out var doc, out error))
            return false;
        try
        {
            // A false result is turned into an error message; exceptions from Regenerate are
            // caught here, unlike in TrySetParameter.
            return doc.Regenerate() || Fail("Regenerate returned false", out error);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Short-circuit order: open fragments are saved before the working copy, and the first failure
    /// stops the chain and sets error.
    /// </summary>
    public bool TrySave(string workingCopyPath, out string? error) =>
        TryGet(workingCopyPath, out var doc, out error) && SaveFragments(doc, out error) && (doc.Save() || Fail("Save returned false", out error));

    public bool TrySetConfiguration(string workingCopyPath, string configurationName, out string? error) =>
        Fail("configurations are not supported on T-FLEX: " + configurationName, out error);

    public bool TrySetSuppress(string workingCopyPath, string targetName, bool suppress, out string? error) =>
        Fail("suppress is not supported on T-FLEX: " + targetName, out error);

    /// <summary>
    /// Writes stop at the first failing dimension, and those already set stay changed. No fragment
    /// name is passed, so only top-level variables are targeted.
    /// </summary>
    public bool TryDriveDimensions(string workingCopyPath, IReadOnlyDictionary<string, string> dimensions, out string? error)
    {
        error = null;
        foreach (var kv in dimensions)
            if (!TrySetParameter(workingCopyPath, kv.Key, kv.Value, false, out error))
                return false;
        return true;
    }

    public void Close(string workingCopyPath)
    {
        if (_open.TryGetValue(workingCopyPath, out var doc))
            doc.Close();
        // The key is removed even when no document was stored under it.
        _open.Remove(workingCopyPath);
    }

    public void Dispose()
    {
        // Keys are copied first because Close removes entries from the dictionary during the loop.
        foreach (var path in _open.Keys.ToList())
            Close(path);
    }

    private bool TryGet(string workingCopyPath, out Document doc, out string? error)
    {
        error = null;
        if (_open.TryGetValue(workingCopyPath, out doc!))
            return true;
        error = "document not open: " + workingCopyPath;
        return false;
    }

    /// <summary>Фрагменты рабочей копии, открытые для записи переменных (TrySetParameter).</summary>
    private bool SaveFragments(Document doc, out string? error)
    {
        error = null;
        // Only fragments already in _open are saved, which are the ones opened by TrySetParameter;
        // others are skipped.
        foreach (var frag in Document3D.GetFragments3D(doc))
            if (frag.FilePath != null && _open.TryGetValue(frag.FilePath, out var fragDoc) && !fragDoc.Save())
                return Fail("Save returned false: " + frag.FilePath, out error);
        return true;
    }

    /// <summary>
    /// Always returns false after setting error, so expression-bodied methods can fail inline.
    /// </summary>
    private static bool Fail(string message, out string? error)
    {
        error = message;
        return false;
    }
}
