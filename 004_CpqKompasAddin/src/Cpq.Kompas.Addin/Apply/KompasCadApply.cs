/*
 * Applies a configuration to a copy of a KOMPAS-3D master model: the master is copied to a working
 * path, opened, edited through variables, embodiments and feature exclusion, rebuilt, saved and
 * closed. Open documents are held in one dictionary keyed by working-copy path, so TryOpen must
 * succeed before any setter, TryRegenerate or TrySave can find the document. Every public Try
 * method catches its own exceptions and reports them through the error out-parameter instead of
 * throwing. Close and Dispose discard unsaved edits, so TrySave has to run before them for changes
 * to reach disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Cpq.Core.Adapters;
using Cpq.Core.Models;
using KompasAPI7;
using Kompas6Constants;

namespace Cpq.Kompas.Addin
{
    /// <summary>
    /// План А: клон master → переменные/конфигурации/подавление → RebuildDocument → Save.
    /// </summary>
    public sealed class KompasCadApply : ICadApply, IDisposable
    {
        /// <summary>
        /// Keys ignore case but are not normalised as paths, so a relative and an absolute path to
        /// the same file are separate entries; later calls must pass the same string that was given
        /// to TryOpen, up to case.
        /// </summary>
        readonly Dictionary<string, IKompasDocument> _open = new Dictionary<string, IKompasDocument>(StringComparer.OrdinalIgnoreCase);

        public bool TryClone(string masterPath, string workingCopyPath, out string error)
        {
            error = null;
            try
            {
                // A blank master path or one that points to no file fails here, before any
                // directory is created or any file is touched.
                if (string.IsNullOrWhiteSpace(masterPath) || !File.Exists(masterPath))
                {
                    error = "master file missing: " + masterPath;
                    return false;
                }

                // GetDirectoryName returns an empty string for a bare file name; then no directory
                // is created and the copy lands in the current directory.
                var dir = Path.GetDirectoryName(workingCopyPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Copying the file on disk would miss edits that exist only in the open master, so
                // cloning is refused when the active document is the master and reports changes;
                // if reading Changed throws, IsChanged treats the document as unchanged.
                var activeDoc = KompasHost.ActiveDocument;
                if (activeDoc != null && SamePath(KompasHost.PathOf(activeDoc), masterPath) && IsChanged(activeDoc))
                {
                    error = "master is open with unsaved changes — save it in КОМПАС-3D first";
                    return false;
                }

                // Any existing working copy is deleted first; if it is locked, for example because
                // it is still open, the exception message becomes the error.
                if (File.Exists(workingCopyPath))
                {
                    File.Delete(workingCopyPath);
                }

                File.Copy(masterPath, workingCopyPath, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public bool TryOpen(string workingCopyPath, out string error)
        {
            error = null;
            try
            {
                // A path already in the map reports success at once, without checking that the
                // document is still open in KOMPAS-3D.
                if (_open.ContainsKey(workingCopyPath))
                {
                    return true;
                }

                if (!File.Exists(workingCopyPath))
                {
                    error = "working copy missing: " + workingCopyPath;
                    return false;
                }

                var app = KompasHost.App;
                if (app == null)
                {
                    error = "КОМПАС-3D API not attached";
                    return false;
                }

                var doc = app.Documents.Open(workingCopyPath, false, false);
                if (doc == null)
                {
                    error = "Documents.Open returned null";
                    return false;
                }

                // The document stays in the map until Close or Dispose removes it.
                _open[workingCopyPath] = doc;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets one named value by trying sources in a fixed order: with fragmentName, only that
        /// component's variables, external first and then internal; without it, a top-level
        /// variable, then a document property for text values only. A leading "$" is removed for
        /// variable lookup but kept for the property lookup and the error text. Example: "$L" with
        /// no fragment looks up variable "L" in the top part; if it is absent and isText is false,
        /// the error is "variable not found: $L".
        /// </summary>
        public bool TrySetParameter(string workingCopyPath, string parameterName, string value, bool isText, out string error, string fragmentName = null)
        {
            error = null;
            try
            {
                if (!TryGetTopPart(workingCopyPath, out var doc, out var top, out error))
                {
                    return false;
                }

                // Null becomes empty and surrounding spaces are dropped, so " L " and "L" target
                // the same name.
                var target = (parameterName ?? "").Trim();
                if (target.Length == 0)
                {
                    error = "empty parameter name";
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(fragmentName))
                {
                    var component = KompasModel.FindComponent(top, fragmentName.Trim());
                    if (component == null)
                    {
                        error = "component not found: " + fragmentName;
                        return false;
                    }

                    // An internal component variable is used only when no external variable has
                    // that name.
                    var cv = KompasModel.FindVariable(component, StripDollar(target), external: true, inSource: false)
                             ?? KompasModel.FindVariable(component, StripDollar(target), external: false, inSource: false);
                    if (cv == null)
                    {
                        error = "component variable not found: " + fragmentName + "." + target;
                        return false;
                    }

                    return AssignVariable(cv, value, out error);
                }

                var variable = KompasModel.FindVariable(top, StripDollar(target), external: false, inSource: true);
                if (variable != null)
                {
                    return AssignVariable(variable, value, out error);
                }

                // Only text values fall back to a document property; numeric values fail when no
                // variable matches.
                if (isText)
                {
                    if (KompasModel.TrySetProperty(doc, top, target, value, out var propErr))
                    {
                        return true;
                    }

                    // The property error is appended so the caller sees why both lookups failed.
                    error = "variable not found: " + target + " (" + propErr + ")";
                    return false;
                }

                error = "variable not found: " + target;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>КОМПАС может отклонить запись без лицензии на модуль 3D — проверяем по Value.</summary>
        private static bool AssignVariable(IVariable7 variable, string value, out string error)
        {
            error = null;
            try
            {
                // If either the ReadOnly or the Information flag is set, the method stops before
                // anything is written.
                if (variable.ReadOnly || variable.Information)
                {
                    error = "variable is read-only: " + KompasModel.SafeName(variable);
                    return false;
                }
            }
            catch
            {
                // некоторые сборки не выставляют — пробуем присвоить
            }

            // Parsing uses the invariant culture first, then the current culture. Example: "12,5"
            // fails the invariant parse because the Float style allows no group separator; under a
            // culture whose decimal separator is a comma, the second parse gives 12.5 and the
            // expression is written as "12.5".
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric)
                || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out numeric))
            {
                // Expression is written first; Value is assigned directly only when the expression
                // did not produce the expected number.
                variable.Expression = numeric.ToString("R", CultureInfo.InvariantCulture);
                if (!SameNumber(variable, numeric))
                {
                    variable.Value = numeric;
                }

                // The final read-back decides success; a value that still differs falls through to
                // the error below.
                if (SameNumber(variable, numeric))
                {
                    return true;
                }
            }
            else
            {
                // Non-numeric input is written as a raw expression, with null treated as empty,
                // and it succeeds only if the expression reads back identical under ordinal
                // comparison.
                var text = value ?? "";
                variable.Expression = text;
                if (string.Equals(SafeExpression(variable), text, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            error = "КОМПАС-3D не принял значение " + KompasModel.SafeName(variable) + " = " + value
                    + " (нет лицензии на модуль 3D или переменная управляется связью)";
            return false;
        }

        private static bool SameNumber(IVariable7 variable, double expected)
        {
            try
            {
                // The tolerance is relative with a floor of 1e-9: an expected value of 2000 allows
                // a difference of 2e-6, and 0.5 allows 1e-9. A failed Value read counts as a
                // mismatch.
                return Math.Abs(variable.Value - expected) <= 1e-9 * Math.Max(1.0, Math.Abs(expected));
            }
            catch
            {
                return false;
            }
        }

        private static string SafeExpression(IVariable7 variable)
        {
            try
            {
                // A null result and a failed read both become an empty string, so the comparison
                // in AssignVariable never sees null.
                return variable.Expression ?? "";
            }
            catch
            {
                return "";
            }
        }

        public bool TryRegenerate(string workingCopyPath, out string error)
        {
            error = null;
            try
            {
                if (!_open.TryGetValue(workingCopyPath, out var doc) || doc == null)
                {
                    error = "document not open";
                    return false;
                }

                // Only 3D documents are rebuilt; any other open document type returns success
                // without a rebuild.
                if (doc is IKompasDocument3D doc3d && !doc3d.RebuildDocument())
                {
                    error = "RebuildDocument returned false";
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

        public bool TrySave(string workingCopyPath, out string error)
        {
            error = null;
            try
            {
                if (!_open.TryGetValue(workingCopyPath, out var doc) || doc == null)
                {
                    error = "document not open";
                    return false;
                }

                // Saves to the working-copy path the document was opened from; this must run
                // before Close, which discards changes.
                doc.Save();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Switches the current embodiment by trying, in order: an exact case-insensitive marking
        /// match, the first marking that ends with the name, then the name as a zero-based index.
        /// Example: with markings "-01" and "-02", the name "02" matches index 1 by suffix, while
        /// "1" matches "-01" by suffix before the index rule is reached, so it selects index 0.
        /// </summary>
        public bool TrySetConfiguration(string workingCopyPath, string configurationName, out string error)
        {
            error = null;
            try
            {
                if (!TryGetTopPart(workingCopyPath, out var doc, out var top, out error))
                {
                    return false;
                }

                var name = (configurationName ?? "").Trim();
                if (name.Length == 0)
                {
                    error = "empty configuration name";
                    return false;
                }

                // A null result means the embodiment interface could not be obtained for this
                // part.
                var embodiments = KompasModel.Embodiments(top);
                if (embodiments == null)
                {
                    error = "embodiments API not available";
                    return false;
                }

                var markings = KompasModel.EmbodimentMarkings(top);
                var idx = markings.FindIndex(m => string.Equals(m, name, StringComparison.OrdinalIgnoreCase));
                if (idx < 0)
                {
                    idx = markings.FindIndex(m => m.EndsWith(name, StringComparison.OrdinalIgnoreCase));
                }
                if (idx < 0 && int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                    && index >= 0 && index < markings.Count)
                {
                    idx = index;
                }

                if (idx < 0)
                {
                    error = "embodiment not found: " + name;
                    return false;
                }

                // The index found in the marking list is passed straight to SetCurrentEmbodiment,
                // so the code relies on EmbodimentMarkings listing embodiments in that order.
                if (!embodiments.SetCurrentEmbodiment(idx))
                {
                    error = "SetCurrentEmbodiment returned false: " + name;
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

        public bool TrySetSuppress(string workingCopyPath, string targetName, bool suppress, out string error)
        {
            error = null;
            try
            {
                if (!TryGetTopPart(workingCopyPath, out _, out var top, out error))
                {
                    return false;
                }

                // Features are searched first; a component is used only when no feature has that
                // name, and only if it also implements IFeature7.
                var feature = KompasModel.FindFeature(top, targetName);
                if (feature == null)
                {
                    feature = KompasModel.FindComponent(top, targetName) as IFeature7;
                }

                if (feature == null)
                {
                    error = "suppress target not found: " + targetName;
                    return false;
                }

                // Excluded is read back after the write because the API can leave it unchanged
                // without throwing; a mismatch is reported as a failure.
                feature.Excluded = suppress;
                if (feature.Excluded != suppress)
                {
                    error = "КОМПАС-3D не изменил «Исключить из расчёта» для " + targetName + " (нет лицензии на модуль 3D?)";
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

        /// <summary>Размеры применяются как переменные через TrySetParameter.</summary>
        public bool TryDriveDimensions(string workingCopyPath, IReadOnlyDictionary<string, string> dimensions, out string error)
        {
            // Null or empty input succeeds without touching the document.
            error = null;
            if (dimensions == null || dimensions.Count == 0)
            {
                return true;
            }

            // Values are applied one by one in dictionary order with isText false, so no property
            // fallback applies; the first failure stops the loop, and the values set before it
            // stay in the document.
            foreach (var kv in dimensions)
            {
                if (!TrySetParameter(workingCopyPath, kv.Key, kv.Value, false, out error))
                {
                    return false;
                }
            }

            return true;
        }

        public void Close(string workingCopyPath)
        {
            if (!_open.TryGetValue(workingCopyPath, out var doc))
            {
                return;
            }

            // The entry is removed before closing, so a throwing Close still drops it from the map
            // and a later TryOpen opens the file again.
            _open.Remove(workingCopyPath);
            try
            {
                // Edits not written by TrySave are discarded.
                doc.Close(DocumentCloseOptions.kdDoNotSaveChanges);
            }
            catch { /* уже закрыт */ }
        }

        public void Dispose()
        {
            // The keys are copied first because Close removes entries, which would break
            // enumeration over the live key collection.
            foreach (var path in new List<string>(_open.Keys))
            {
                Close(path);
            }
        }

        /// <summary>
        /// The setters share this precondition: the path must already be open through TryOpen and
        /// the document must yield a top part, and the error names whichever condition failed.
        /// </summary>
        bool TryGetTopPart(string workingCopyPath, out IKompasDocument doc, out IPart7 top, out string error)
        {
            error = null;
            top = null;
            if (!_open.TryGetValue(workingCopyPath, out doc) || doc == null)
            {
                error = "document not open: " + workingCopyPath;
                return false;
            }

            top = KompasHost.TopPart(doc);
            if (top == null)
            {
                error = "not a 3D document (part / assembly): " + workingCopyPath;
                return false;
            }

            return true;
        }

        private static string StripDollar(string name)
        {
            // Only one leading "$" is removed, so "$$x" becomes "$x". TrySetParameter never passes
            // null here, because it trims a null-coalesced name first.
            return name.StartsWith("$", StringComparison.Ordinal) ? name.Substring(1) : name;
        }

        static bool IsChanged(IKompasDocument doc)
        {
            try
            {
                return doc.Changed;
            }
            catch
            {
                return false;
            }
        }

        static bool SamePath(string a, string b)
        {
            // Blank paths never match, so a document that has no saved path cannot be taken for
            // the master.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }

            try
            {
                // Full paths are compared so that relative and absolute forms agree; case is
                // ignored, and an invalid path makes the comparison return false instead of
                // throwing.
                return string.Equals(
                    Path.GetFullPath(a),
                    Path.GetFullPath(b),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
