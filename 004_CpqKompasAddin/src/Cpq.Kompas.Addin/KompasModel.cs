/*
 * Helpers over the API7 model. The readers catch COM exceptions and return whatever they collected
 * up to that point, so a list can be partial rather than missing. Variables, features and
 * components are capped at MaxItems, and document properties at 200. COM results are normalized by
 * AsArray and names are read through SafeName. The Find methods scan an enumerator linearly,
 * comparing trimmed names case-insensitively and returning the first match. TrySetProperty is the
 * only writer; unlike the readers it has no try/catch around its COM calls, so their exceptions
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using KompasAPI7;
using Kompas6Constants;

namespace Cpq.Kompas.Addin
{
    /// <summary>
    /// Доступ к модели КОМПАС-3D поверх API7. Всюду лимит <see cref="MaxItems"/>.
    /// </summary>
    public static class KompasModel
    {
        /// <summary>
        /// Caps Variables, Features and Components; Properties uses its own cap of 200.
        /// </summary>
        public const int MaxItems = 500;

        /// <summary>Переменные детали. externalOnly=false — также переменные эскизов/элементов.</summary>
        public static List<IVariable7> Variables(IPart7 part, bool externalOnly, bool inSource = true)
        {
            var vars = new List<IVariable7>();
            if (!(part is IFeature7 feature))
                return vars;
            try
            {
                foreach (var item in AsArray(feature.get_Variables(externalOnly, inSource)))
                {
                    if (item is IVariable7 v)
                        vars.Add(v);
                    if (vars.Count >= MaxItems)
                        break;
                }
            }
            catch { }
            return vars;
        }

        /// <summary>
        /// A blank name gives null. Only the first MaxItems variables are searched. The default
        /// external=false also covers sketch and feature variables.
        /// </summary>
        public static IVariable7 FindVariable(IPart7 part, string name, bool external = false,
            bool inSource = true)
        {
            var key = (name ?? "").Trim();
            if (key.Length == 0)
                return null;
            foreach (var v in Variables(part, external, inSource))
            {
                if (string.Equals(SafeName(v), key, StringComparison.OrdinalIgnoreCase))
                    return v;
            }
            return null;
        }

        /// <summary>Элементы (дерево + под-элементы) одной детали, без вложенных деталей.</summary>
        public static List<IFeature7> Features(IPart7 part, bool through = false)
        {
            var list = new List<IFeature7>();
            if (!(part is IFeature7 feature))
                return list;
            try
            {
                foreach (var item in AsArray(feature.get_SubFeatures(
                    ksTreeTypeEnum.ksTreeAll, through, false)))
                {
                    if (item is IFeature7 f && !(item is IPart7))
                        list.Add(f);
                    if (list.Count >= MaxItems)
                        break;
                }
            }
            catch { }
            return list;
        }

        public static IFeature7 FindFeature(IPart7 part, string name)
        {
            var key = (name ?? "").Trim();
            if (key.Length == 0)
                return null;
            // Always searches with through=true, which is wider than the default Features call.
            foreach (var f in Features(part, true))
            {
                if (string.Equals(SafeName(f), key, StringComparison.OrdinalIgnoreCase))
                    return f;
            }
            return null;
        }

        /// <summary>Полный состав сборки: каждый экземпляр отдельно (Parts, не FindParts).</summary>
        public static List<IPart7> Components(IPart7 part)
        {
            var list = new List<IPart7>();
            if (part == null)
                return list;
            try
            {
                var parts = part.Parts;
                if (parts == null)
                    return list;
                int n = parts.Count;
                for (int i = 0; i < n && list.Count < MaxItems; i++)
                {
                    if (parts.get_Part(i) is IPart7 child)
                        list.Add(child);
                }
            }
            catch { }
            return list;
        }

        // Поиск по имени компонента, затем по имени файла (с расширением и без).
        public static IPart7 FindComponent(IPart7 assembly, string name)
        {
            var key = (name ?? "").Trim();
            if (key.Length == 0)
                return null;
            foreach (var p in Components(assembly))
            {
                if (string.Equals(SafeName(p), key, StringComparison.OrdinalIgnoreCase))
                    return p;
                var file = SafeFileName(p);
                if (file.Length > 0
                    && (string.Equals(Path.GetFileNameWithoutExtension(file), key, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Path.GetFileName(file), key, StringComparison.OrdinalIgnoreCase)))
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Uses the component name, then the file name without extension, then the caller's
        /// fallback.
        /// </summary>
        public static string ComponentLabel(IPart7 part, string fallback)
        {
            var name = SafeName(part);
            if (!string.IsNullOrWhiteSpace(name))
                return name;
            var file = SafeFileName(part);
            if (!string.IsNullOrWhiteSpace(file))
                return Path.GetFileNameWithoutExtension(file);
            return fallback;
        }

        /// <summary>Менеджер исполнений детали. null — у сборки/документа нет.</summary>
        public static IEmbodimentsManager Embodiments(IPart7 part) => part as IEmbodimentsManager;

        /// <summary>Метки исполнений детали (индекс соответствует <see cref="Embodiments"/>).</summary>
        public static List<string> EmbodimentMarkings(IPart7 part)
        {
            var list = new List<string>();
            var manager = Embodiments(part);
            if (manager == null)
                return list;
            try
            {
                int count = manager.EmbodimentCount;
                for (int i = 0; i < count; i++)
                    list.Add(manager.GetEmbodimentMarking(
                        i, ksVariantMarkingTypeEnum.ksVariantMarkingFull, false) ?? "");
            }
            catch { }
            return list;
        }

        /// <summary>Свойства документа через IPropertyMng/IPropertyKeeper.</summary>
        public static List<KeyValuePair<string, string>> Properties(IKompasDocument doc, IPart7 part)
        {
            var result = new List<KeyValuePair<string, string>>();
            if (!(KompasHost.App is IPropertyMng pm))
                return result;
            try
            {
                var keeper = part as IPropertyKeeper;
                foreach (var item in AsArray(pm.GetProperties(doc)))
                {
                    if (!(item is IProperty p))
                        continue;
                    var name = p.Name ?? "";
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    string value = "";
                    // A value is read only when the part is a property keeper and the item is a
                    // _Property; a false result from GetPropertyValue leaves "".
                    if (keeper != null && item is _Property inner)
                    {
                        try
                        {
                            object val = null;
                            bool undef = false;
                            if (keeper.GetPropertyValue(inner, ref val, true, ref undef))
                                value = Format(val);
                        }
                        catch { }
                    }
                    result.Add(new KeyValuePair<string, string>(name, value));
                    if (result.Count >= 200)
                        break;
                }
            }
            catch { }
            return result;
        }

        /// <summary>Запись значения свойства по имени (IPropertyMng→IPropertyKeeper).</summary>
        public static bool TrySetProperty(IKompasDocument doc, IPart7 part, string name, string value, out string error)
        {
            error = null;
            if (!(KompasHost.App is IPropertyMng pm) || !(part is IPropertyKeeper keeper))
            {
                error = "property API unavailable";
                return false;
            }
            foreach (var item in AsArray(pm.GetProperties(doc)))
            {
                if (!(item is IProperty p))
                    continue;
                if (!(item is _Property inner))
                    continue;
                if (!string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (keeper.SetPropertyValue(inner, value, true))
                    return true;
                error = "SetPropertyValue returned false: " + name;
                return false;
            }
            error = "property not found: " + name;
            return false;
        }

        /// <summary>
        /// The case order matters for objects that implement several interfaces: variable first,
        /// then model object, then feature. Other types or a failed read give "".
        /// </summary>
        public static string SafeName(object obj)
        {
            try
            {
                switch (obj)
                {
                    case IVariable7 v: return v.Name ?? "";
                    case IModelObject m: return m.Name ?? "";
                    case IFeature7 f: return f.Name ?? "";
                }
            }
            catch { }
            return "";
        }

        public static string SafeFileName(IPart7 part)
        {
            try { return part.FileName ?? ""; } catch { return ""; }
        }

        /// <summary>Значение переменной — только чтение Value.</summary>
        public static string VariableValue(IVariable7 v)
        {
            // The "G" format with the invariant culture always uses a dot, e.g. 12.5 → "12.5".
            try { return v.Value.ToString("G", CultureInfo.InvariantCulture); }
            catch { return ""; }
        }

        /// <summary>COM-прокси коллекции нормализуем: скаляр / Array → C#-перечисление.</summary>
        public static System.Collections.Generic.IEnumerable<object> AsArray(object value)
        {
            if (value == null)
                yield break;
            if (value is Array arr)
            {
                foreach (var item in arr)
                {
                    if (item != null)
                        yield return item;
                }
                yield break;
            }
            yield return value;
        }

        /// <summary>
        /// IFormattable values use the invariant culture, so 1.5 gives "1.5" on any machine; other
        /// values go through Convert.ToString.
        /// </summary>
        private static string Format(object val)
        {
            if (val == null)
                return "";
            return val is IFormattable f
                ? f.ToString(null, CultureInfo.InvariantCulture)
                : Convert.ToString(val, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
