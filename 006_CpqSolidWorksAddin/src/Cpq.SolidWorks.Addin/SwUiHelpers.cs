/*
 * Resolves the active SolidWorks document from SolidWorksHost.App, trying IActiveDoc2 and then
 * ActiveDoc cast to ModelDoc2, and yields null with no application or document.
 */
using SolidWorks.Interop.sldworks;

namespace Cpq.SolidWorks.Addin
{
    /// <summary>Резолв активного документа — только outproc COM из вызывающего потока.</summary>
    public static class SwUiHelpers
    {
        public static ModelDoc2? ActiveDoc
        {
            get
            {
                var doc = SolidWorksHost.App?.IActiveDoc2;
                if (doc == null)
                {
                    doc = SolidWorksHost.App?.ActiveDoc as ModelDoc2;
                }

                return doc;
            }
        }

        /// <summary>
        /// Null for no document, for an unsaved document whose path is empty or whitespace, and for
        /// any exception while reading it.
        /// </summary>
        public static string? ActivePath
        {
            get
            {
                try
                {
                    var doc = ActiveDoc;
                    if (doc == null)
                    {
                        return null;
                    }

                    var path = doc.GetPathName();
                    return string.IsNullOrWhiteSpace(path) ? null : path;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
