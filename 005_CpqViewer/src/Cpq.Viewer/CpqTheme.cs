/*
 * Exposes the shared Cpq.UI theme colours, fonts and global theme setup under the viewer's
 * namespace. Each property reads the library value on every call, so the viewer always shows what
 * Cpq.UI currently returns. Only the three product display strings are defined here.
 */
using System.Drawing;
using Cpq.UI;

namespace Cpq.Viewer;

/// <summary>CadDesktop visual language (gallery chrome).</summary>
public static class CpqTheme
{
    public static Color Primary => Cpq.UI.CpqTheme.Primary;
    public static Color Secondary => Cpq.UI.CpqTheme.Secondary;
    public static Color Cta => Cpq.UI.CpqTheme.Cta;
    public static Color CtaHover => Cpq.UI.CpqTheme.CtaHover;
    public static Color Background => Cpq.UI.CpqTheme.Background;
    public static Color Surface => Cpq.UI.CpqTheme.Surface;
    public static Color Text => Cpq.UI.CpqTheme.Text;
    public static Color Muted => Cpq.UI.CpqTheme.Muted;
    public static Color Border => Cpq.UI.CpqTheme.Border;
    public static Color CtaSoft => Cpq.UI.CpqTheme.CtaSoft;

    public static Font BrandFont => Cpq.UI.CpqTheme.BrandFont;
    public static Font UiFont => Cpq.UI.CpqTheme.UiFont;
    public static Font UiFontBold => Cpq.UI.CpqTheme.UiFontBold;
    public static Font StatusFont => Cpq.UI.CpqTheme.StatusFont;
    public static Font TitleFont => Cpq.UI.CpqTheme.TitleFont;

    /// <summary>
    /// The full CAD and Viewer names and the short brand name. The form uses the Viewer name as its
    /// window title prefix and the short name on its header label.
    /// </summary>
    public static string ProductCad => "Платформа CPQ · CAD";
    public static string ProductViewer => "Платформа CPQ · Viewer";
    public static string ProductShort => "Платформа CPQ";

    /// <summary>
    /// Forwards to the library so the whole application picks up one global theme setup.
    /// </summary>
    public static void ApplyGlobalMaterialTheme() => Cpq.UI.CpqTheme.ApplyGlobalMaterialTheme();
}
