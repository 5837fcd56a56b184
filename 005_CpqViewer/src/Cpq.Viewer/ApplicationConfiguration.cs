/*
 * Turns on visual styles and GDI+-free default text rendering before any form is created.
 */
using System.Windows.Forms;
using Cpq.UI;

namespace Cpq.Viewer;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
