/*
 * Reads the active KOMPAS-3D document for capture. It classifies the document as assembly, drawing
 * or part. It also lists the top part's model variables as catalog items, where the id, name and
 * address all hold the variable name and the list is sorted case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KompasAPI7;
using Kompas6Constants;

namespace Cpq.Kompas.Addin
{
    /// <summary>Каталог параметров активного документа КОМПАС-3D (переменные модели).</summary>
    public static class KompasParameterCatalog
    {
        /// <summary>
        /// Both assembly document types map to Assembly, and drawings map to Drawing; every other
        /// type, including any unknown one, falls back to Part.
        /// </summary>
        public static CaptureDocMode DetectMode(IKompasDocument doc)
        {
            switch (KompasHost.TypeOf(doc))
            {
                case DocumentTypeEnum.ksDocumentAssembly:
                case DocumentTypeEnum.ksDocumentTechnologyAssembly:
                    return CaptureDocMode.Assembly;
                case DocumentTypeEnum.ksDocumentDrawing:
                    return CaptureDocMode.Drawing;
                default:
                    return CaptureDocMode.Part;
            }
        }

        /// <summary>Переменные детали/сборки (внешние и внутренние).</summary>
        public static List<CatalogItem> Dimensions(IKompasDocument doc)
        {
            var list = new List<CatalogItem>();
            foreach (var v in KompasModel.Variables(KompasHost.TopPart(doc), false))
            {
                var name = KompasModel.SafeName(v);
                // Variables with a blank name are dropped, since the name becomes both the item's
                // id and its CAD address.
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                list.Add(new CatalogItem
                {
                    Id = name, Name = name, Value = KompasModel.VariableValue(v),
                    CadType = "variable", Category = "Variables", Address = name
                });
            }
            // Ordinal case-insensitive sort, so "Width" and "width" sort together whatever the
            // user's culture.
            return list.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
