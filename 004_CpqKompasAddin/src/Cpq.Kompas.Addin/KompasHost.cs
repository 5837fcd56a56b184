/*
 * Keeps process-wide static references to the KOMPAS application in both API5 and API7 form;
 * Attach sets them and Detach clears them. IsAttached looks only at the API7 reference. The
 * document helpers wrap COM reads in try/catch and return "", 0 or null instead of throwing, so
 * callers check results rather than catch exceptions. ToApi5Document3D and MainWindow need the
 * API5 object and yield null when only an API7 interface was attached.
 */
using System;
using System.Windows.Forms;
using Kompas6API5;
using KompasAPI7;
using Kompas6Constants;

namespace Cpq.Kompas.Addin
{
    /// <summary>
    /// Единая точка доступа к КОМПАС-3D OLE API. Два слоя:
    ///  - API5  (Kompas6API5) — команды UI, управление документами;
    ///  - API7  (KompasAPI7) — модель: Part7, переменные, элементы, свойства.
    /// </summary>
    public static class KompasHost
    {
        private const int Api5Auto = 1; // 1_API5_auto: API5 в защищённом режиме из API7

        public static KompasObject Kompas5 { get; private set; }
        public static IApplication App { get; private set; }

        public static bool IsAttached => App != null;

        /// <summary>
        /// If the object is an API5 KompasObject, the API7 application is taken from it. Otherwise
        /// it is used directly as API7 and Kompas5 stays null. If neither cast succeeds, both stay
        /// null and IsAttached is false.
        /// </summary>
        public static void Attach(object applicationInterface)
        {
            Kompas5 = applicationInterface as KompasObject;
            App = Kompas5 != null
                ? Kompas5.ksGetApplication7() as IApplication
                : applicationInterface as IApplication;
        }

        public static void Detach()
        {
            App = null;
            Kompas5 = null;
        }

        public static IKompasDocument ActiveDocument
        {
            get
            {
                try { return App?.ActiveDocument; } catch { return null; }
            }
        }

        public static string PathOf(IKompasDocument doc)
        {
            if (doc == null) return "";
            try { return doc.PathName ?? ""; } catch { return ""; }
        }

        public static DocumentTypeEnum TypeOf(IKompasDocument doc)
        {
            // A null document or a failed read gives 0 rather than throwing.
            if (doc == null) return 0;
            try { return doc.DocumentType; } catch { return 0; }
        }

        public static bool Is3D(IKompasDocument doc)
        {
            var t = TypeOf(doc);
            // Part, assembly and technology assembly are the three types counted as 3D.
            return t == DocumentTypeEnum.ksDocumentPart
                || t == DocumentTypeEnum.ksDocumentAssembly
                || t == DocumentTypeEnum.ksDocumentTechnologyAssembly;
        }

        /// <summary>Модель детали/сборки.</summary>
        public static IPart7 TopPart(IKompasDocument doc)
        {
            // A document that is not 3D fails the cast and gives null without a COM call.
            try { return (doc as IKompasDocument3D)?.TopPart; } catch { return null; }
        }

        /// <summary>
        /// API5-документ через TransferInterface; иначе — активный 3D-документ,
        /// если переданный документ активен.
        /// </summary>
        public static ksDocument3D ToApi5Document3D(IKompasDocument doc)
        {
            if (Kompas5 == null)
                return null;
            try
            {
                // The interface conversion is tried first; a throw or a result that is not 3D
                // falls through to the active-document check.
                if (Kompas5.TransferInterface(doc, Api5Auto, 0) is ksDocument3D api5Doc)
                    return api5Doc;
            }
            catch { }

            try
            {
                // ActiveDocument3D returns whatever is active, so it is used only when the passed
                // document is itself active; a null doc throws here and ends in null.
                if (doc.Active)
                {
                    var active = Kompas5.ActiveDocument3D() as ksDocument3D;
                    if (active != null)
                        return active;
                }
            }
            catch { }

            return null;
        }

        public static IWin32Window MainWindow
        {
            get
            {
                try
                {
                    // With no API5 object, or a zero handle, the result is null, so dialogs open
                    // without an owner.
                    int hwnd = Kompas5?.ksGetHWindow() ?? 0;
                    return hwnd != 0 ? new WindowHandle(new IntPtr(hwnd)) : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Minimal IWin32Window over a raw handle, so WinForms dialogs can take the KOMPAS main
        /// window as owner.
        /// </summary>
        private sealed class WindowHandle : IWin32Window
        {
            public WindowHandle(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
    }
}
