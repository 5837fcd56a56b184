/*
 * Holds the process-wide SolidWorks application reference and cookie read by the drawing tasks and
 * the catalog; IsConnected and RequireApp both test App for null.
 */
using System;
using SolidWorks.Interop.sldworks;

namespace Cpq.SolidWorks.Addin
{
    /// <summary>Глобальная ссылка на SolidWorks для задач и каталога.</summary>
    public static class SolidWorksHost
    {
        public static ISldWorks App { get; set; }

        public static int Cookie { get; set; }

        public static bool IsConnected => App != null;

        public static ISldWorks RequireApp()
            => App ?? throw new InvalidOperationException("SOLIDWORKS host not connected (SolidWorksHost.App is null).");
    }
}
