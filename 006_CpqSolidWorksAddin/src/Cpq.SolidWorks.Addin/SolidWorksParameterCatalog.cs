/*
 * Builds flat lists of CatalogItem rows describing a SolidWorks document: dimensions, features,
 * component instances, custom properties, configurations, drawing sheets and drawing views. Each
 * list method reads the document through the SolidWorks API inside try blocks that swallow
 * exceptions, so a failure yields the rows gathered so far or an empty list rather than an error.
 * A row carries a kind-prefixed Id, a display Name, an optional Value, an Address holding the raw
 * item name, a CadType and a Category. DetectMode maps the document type to a CaptureDocMode, and
 * AddPropsFromManager is the shared reader behind CustomProperties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Cpq.SolidWorks.Addin
{
    /// <summary>Строка каталога параметров SolidWorks.</summary>
    public sealed class CatalogItem
    {
        /// <summary>
        /// Each list method gives Id its own prefix, such as "dim:", "feature:" or "prop:", so rows
        /// of different kinds never share an Id.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Value and Address have no default and stay null when a list method leaves them unset, as
        /// DrawingSheets does with Value.
        /// </summary>
        public string Value { get; set; }
        public string Address { get; set; }
        public string CadType { get; set; } = "";
        public string Category { get; set; } = "";
    }

    /// <summary>Каталог параметров активного документа SolidWorks.</summary>
    public static class SolidWorksParameterCatalog
    {
        /// <summary>
        /// Falls back to Part both for a null document and for any type other than assembly or
        /// drawing.
        /// </summary>
        public static CaptureDocMode DetectMode(ModelDoc2 doc)
        {
            if (doc == null) return CaptureDocMode.Part;
            // GetType here is the SolidWorks document method returning an integer type code, not
            // Object.GetType, which is why it can be cast to swDocumentTypes_e.
            switch ((swDocumentTypes_e)doc.GetType())
            {
                case swDocumentTypes_e.swDocASSEMBLY:
                    return CaptureDocMode.Assembly;
                case swDocumentTypes_e.swDocDRAWING:
                    return CaptureDocMode.Drawing;
                default:
                    return CaptureDocMode.Part;
            }
        }

        /// <summary>
        /// Walks the feature tree and, inside each feature, its chain of display dimensions,
        /// stopping at 400 rows; a failure in one feature skips only that feature, while a failure
        /// outside the loop still returns the rows found so far, sorted by name.
        /// </summary>
        public static List<CatalogItem> Dimensions(ModelDoc2 doc)
        {
            const int cap = 400;
            var list = new List<CatalogItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                for (Feature f = doc.FirstFeature() as Feature; f != null && list.Count < cap; f = f.GetNextFeature() as Feature)
                {
                    try
                    {
                        object dspObj = f.GetFirstDisplayDimension();
                        while (dspObj != null && list.Count < cap)
                        {
                            if (dspObj is DisplayDimension dsp)
                            {
                                // Prefers GetDimension2(0) and uses GetDimension only when that
                                // yields no Dimension.
                                var dim = dsp.GetDimension2(0) as Dimension ?? dsp.GetDimension() as Dimension;
                                if (dim != null)
                                {
                                    string full = dim.FullName ?? dim.Name ?? "";
                                    // seen.Add returns false for a name already listed, matched
                                    // case-insensitively, so a dimension reached again from
                                    // another display dimension adds no second row; blank names
                                    // are skipped.
                                    if (!string.IsNullOrWhiteSpace(full) && seen.Add(full))
                                    {
                                        string display = null;
                                        // Value is the user-unit value, then SystemValue if that
                                        // throws, and null if both throw; both are formatted
                                        // invariantly, so 12.5 becomes "12.5" on any locale.
                                        try { display = dim.GetUserValueIn(doc).ToString(CultureInfo.InvariantCulture); }
                                        catch { try { display = dim.SystemValue.ToString(CultureInfo.InvariantCulture); } catch { } }
                                        list.Add(new CatalogItem
                                        {
                                            Id = "dim:" + full, Name = full, Value = display,
                                            CadType = "dimension", Category = "Dimensions", Address = full
                                        });
                                    }
                                }
                            }
                            // Advancing happens for every entry, including ones that are not a
                            // DisplayDimension or were skipped, so the while loop keeps moving
                            // through the chain.
                            dspObj = f.GetNextDisplayDimension(dspObj);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return list
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lists named features with their type name as Value; the 400 cap counts every feature
        /// visited, including unnamed ones that add no row.
        /// </summary>
        public static List<CatalogItem> Features(ModelDoc2 doc)
        {
            const int cap = 400;
            var list = new List<CatalogItem>();
            try
            {
                int n = 0;
                for (Feature f = doc.FirstFeature() as Feature; f != null && n < cap; f = f.GetNextFeature() as Feature)
                {
                    // n rises before the blank-name check, so it is the feature's 1-based position
                    // in the tree and keeps Ids distinct for features sharing a name, e.g.
                    // "feature:3:Sketch1".
                    n++;
                    var name = f.Name ?? "";
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    string type = "";
                    // If GetTypeName2 throws, GetTypeName is tried alone; if both throw, Value
                    // stays empty.
                    try { type = f.GetTypeName2() ?? f.GetTypeName() ?? ""; } catch { try { type = f.GetTypeName() ?? ""; } catch { } }
                    list.Add(new CatalogItem
                    {
                        Id = "feature:" + n + ":" + name, Name = name, Value = type,
                        CadType = "feature", Category = "Features", Address = name
                    });
                }
            }
            catch { }
            return list
                .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lists unsuppressed components of an assembly, returns an empty list for any other
        /// document, and numbers repeats of the same file so each instance gets a distinct display
        /// name.
        /// </summary>
        public static List<CatalogItem> Instances(ModelDoc2 doc)
        {
            var rows = new List<(int idx, string name, string path, string key, string kind)>();
            try
            {
                if (!(doc is AssemblyDoc asm)) return new List<CatalogItem>();
                if (!(asm.GetComponents(true) is object[] comps)) return new List<CatalogItem>();
                int index = 0;
                foreach (var comp in comps)
                {
                    if (!(comp is Component2 c)) continue;
                    // A component whose suppression state cannot be read is kept rather than
                    // skipped.
                    try { if (c.GetSuppression() == (int)swComponentSuppressionState_e.swComponentSuppressed) continue; }
                    catch { }
                    // index counts only kept components, so both the 2000 cap and the Ids ignore
                    // suppressed ones.
                    index++;
                    if (index > 2000) break;
                    string path = "";
                    try { path = c.GetPathName() ?? ""; } catch { }
                    string name = c.Name2 ?? "";
                    // The name falls back to the file name without extension, then to "Component_"
                    // plus index.
                    if (string.IsNullOrWhiteSpace(name)) name = System.IO.Path.GetFileNameWithoutExtension(path);
                    if (string.IsNullOrWhiteSpace(name)) name = "Component_" + index;
                    // Instances of one file share its path as key; without a path the name is the
                    // key.
                    string key = string.IsNullOrWhiteSpace(path) ? name : path;
                    string kind = "part";
                    // Only a .sldasm extension, compared case-insensitively, marks an assembly;
                    // any other or missing extension counts as a part.
                    var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                    if (ext == ".sldasm") kind = "assembly";
                    rows.Add((index, name, path, key, kind));
                }
            }
            catch { }

            // Totals per key come first so a suffix is added only to repeated keys: three rows
            // sharing one path, named Bolt-1, Bolt-2 and Bolt-3, become "Bolt-1 · экз. 1", "Bolt-2
            // · экз. 2" and "Bolt-3 · экз. 3", numbered in component order before the final sort,
            // while a file used once keeps its plain name.
            var keyCounts = rows
                .GroupBy(x => x.key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            var runningByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var list = new List<CatalogItem>();
            foreach (var row in rows)
            {
                runningByKey.TryGetValue(row.key, out var running);
                running++;
                runningByKey[row.key] = running;
                keyCounts.TryGetValue(row.key, out var total);
                var displayName = total > 1 ? row.name + " · экз. " + running : row.name;
                // Id embeds the row's index so it is unique, and Address keeps the raw component
                // name without the suffix.
                list.Add(new CatalogItem
                {
                    Id = "instance:" + row.idx + ":" + row.name,
                    Name = displayName,
                    Value = row.path,
                    CadType = "instance",
                    Category = "Instances",
                    Address = row.name
                });
            }
            return list.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Reads the document-level manager (empty configuration name) under category "Document",
        /// then those of at most the first 20 configurations, each under "Configuration:" plus its
        /// name; a failure in one configuration skips only that one.
        /// </summary>
        public static List<CatalogItem> CustomProperties(ModelDoc2 doc)
        {
            var list = new List<CatalogItem>();
            try
            {
                var cpm = doc.Extension.get_CustomPropertyManager("");
                AddPropsFromManager(list, cpm, "Document");
            }
            catch { }

            try
            {
                if (doc.GetConfigurationNames() is string[] configs)
                {
                    foreach (var cfg in configs.Take(20))
                    {
                        try
                        {
                            var cpm = doc.Extension.get_CustomPropertyManager(cfg);
                            AddPropsFromManager(list, cpm, "Configuration:" + cfg);
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Rows are deduplicated case-insensitively on category and name, keeping the first, so
            // one property name can still appear once per category.
            return list
                .GroupBy(x => (x.Category ?? "") + "|" + x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lists each non-blank configuration name in the order returned, marking the one that
        /// matches the active configuration case-insensitively with "active"; if reading the active
        /// one fails, none is marked.
        /// </summary>
        public static List<CatalogItem> Configurations(ModelDoc2 doc)
        {
            var list = new List<CatalogItem>();
            try
            {
                if (!(doc.GetConfigurationNames() is string[] names)) return list;
                string active = "";
                try { active = doc.ConfigurationManager?.ActiveConfiguration?.Name ?? ""; } catch { }
                foreach (var n in names)
                {
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    list.Add(new CatalogItem
                    {
                        Id = "config:" + n,
                        Name = n,
                        Value = string.Equals(n, active, StringComparison.OrdinalIgnoreCase) ? "active" : "",
                        CadType = "configuration",
                        Category = "Configurations",
                        Address = n
                    });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Numbers sheets from 1 in the order returned; a null sheet name becomes "Sheet_" plus its
        /// number in Name while Address stays null.
        /// </summary>
        public static List<CatalogItem> DrawingSheets(ModelDoc2 doc)
        {
            var list = new List<CatalogItem>();
            try
            {
                if (!(doc is DrawingDoc draw)) return list;
                if (!(draw.GetSheetNames() is string[] names)) return list;
                int index = 0;
                foreach (var name in names)
                {
                    index++;
                    list.Add(new CatalogItem
                    {
                        Id = "sheet:" + index + ":" + name,
                        Name = name ?? "Sheet_" + index,
                        CadType = "drawingSheet",
                        Category = "Sheets",
                        Address = name
                    });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Each entry of draw.GetViews is read either as a per-sheet array, whose first element is
        /// skipped, or as a View given directly.
        /// </summary>
        public static List<CatalogItem> DrawingViews(ModelDoc2 doc)
        {
            var list = new List<CatalogItem>();
            try
            {
                if (!(doc is DrawingDoc draw)) return list;
                if (!(draw.GetViews() is object[] sheets)) return list;
                int index = 0;
                foreach (var sheetObj in sheets)
                {
                    if (!(sheetObj is object[] viewsOnSheet))
                    {
                        // A direct View is named by GetName2, then Name, and added only with a
                        // non-blank name; the 400 limit below does not apply to it.
                        if (sheetObj is View directView)
                        {
                            index++;
                            string nm = null;
                            try { nm = directView.GetName2() ?? directView.Name ?? ""; }
                            catch { nm = directView.Name ?? ""; }
                            if (!string.IsNullOrWhiteSpace(nm))
                                list.Add(new CatalogItem
                                {
                                    Id = "drawingView:" + index + ":" + nm, Name = nm,
                                    CadType = "drawingView", Category = "Views", Address = nm
                                });
                        }
                        continue;
                    }
                    foreach (var v in viewsOnSheet.Skip(1)) // первый элемент — вид самого листа
                    {
                        if (!(v is View view)) continue;
                        // index is shared across sheets and rises before the blank-name check, so
                        // Ids stay distinct; once it passes 400, no further views from sheet
                        // arrays are added.
                        index++;
                        if (index > 400) break;
                        string nm = null;
                        try { nm = view.GetName2() ?? view.Name ?? ""; }
                        catch { nm = view.Name ?? ""; }
                        if (string.IsNullOrWhiteSpace(nm)) continue;
                        list.Add(new CatalogItem
                        {
                            Id = "drawingView:" + index + ":" + nm, Name = nm,
                            CadType = "drawingView", Category = "Views", Address = nm
                        });
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Tries GetAll2, which also returns resolved values, and falls back to GetAll without them
        /// if it throws; if both throw, or names is not a string array, nothing is added.
        /// </summary>
        static void AddPropsFromManager(List<CatalogItem> list, CustomPropertyManager cpm, string category)
        {
            if (cpm == null) return;
            object names = null;
            object types = null;
            object values = null;
            object resolved = null;
            try { cpm.GetAll2(ref names, ref types, ref values, ref resolved); }
            catch
            {
                try { cpm.GetAll(ref names, ref types, ref values); }
                catch { return; }
            }
            if (!(names is string[] n)) return;
            var v = values as string[];
            var r = resolved as string[];
            for (int i = 0; i < n.Length; i++)
            {
                var name = n[i];
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Per index the resolved value wins, then the raw value, then an empty string,
                // with bounds checks in case the arrays differ in length; when GetAll was used, r
                // is null and the raw value is taken.
                string val = (r != null && i < r.Length) ? r[i]
                    : (v != null && i < v.Length) ? v[i] : "";
                list.Add(new CatalogItem
                {
                    Id = "prop:" + category + ":" + name,
                    Name = name,
                    Value = val ?? "",
                    CadType = "customProperty",
                    Category = category,
                    Address = name
                });
            }
        }
    }
}
