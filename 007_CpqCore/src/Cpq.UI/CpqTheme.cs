/*
 * Holds the shared gallery palette and fonts as static read-only properties, plus a few helpers
 * the other chrome factories use: a header card, hairline painters, a CAD window title with the
 * build string, and a menu renderer. All colours and fonts are created once, when the type is
 * first used. Every control that takes a font gets the same Font instance, so disposing one would
 * break all of them. The renderer is installed process-wide through ToolStripManager, so it
 * reaches every tool strip whose RenderMode follows the manager.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Cpq.UI;

/// <summary>Платформа CPQ gallery chrome: palette, fonts and the header card shared by Cad, Autopilot and Viewer.</summary>
public static class CpqTheme
{
    /// <summary>
    /// Each colour is an opaque RGB value fixed at type initialisation; the properties have getters
    /// only, so the palette cannot be changed at run time.
    /// </summary>
    public static Color Primary { get; } = Color.FromArgb(30, 41, 59);
    public static Color Secondary { get; } = Color.FromArgb(71, 85, 105);
    public static Color Cta { get; } = Color.FromArgb(37, 99, 235);
    public static Color CtaHover { get; } = Color.FromArgb(29, 78, 216);
    public static Color CtaSoft { get; } = Color.FromArgb(219, 234, 254);
    public static Color Background { get; } = Color.FromArgb(245, 246, 248);
    public static Color Surface { get; } = Color.White;
    public static Color Text { get; } = Color.FromArgb(31, 41, 55);
    public static Color Muted { get; } = Color.FromArgb(107, 114, 128);
    public static Color MutedSoft { get; } = Color.FromArgb(241, 243, 246);
    public static Color Border { get; } = Color.FromArgb(214, 219, 226);
    public static Color Line { get; } = Color.FromArgb(229, 231, 235);
    public static Color Ink { get; } = Color.FromArgb(17, 24, 39);
    public static Color Stone { get; } = Color.FromArgb(87, 83, 78);
    /// <summary>
    /// Danger and DangerSoft form the pair that the warning variant of the info banner uses for
    /// text and background.
    /// </summary>
    public static Color Danger { get; } = Color.FromArgb(220, 38, 38);
    public static Color DangerSoft { get; } = Color.FromArgb(254, 226, 226);
    public static Color Success { get; } = Color.FromArgb(22, 163, 74);
    public static Color Warning { get; } = Color.FromArgb(217, 119, 6);

    // Segoe UI where Windows has it; elsewhere (Mono) Liberation Sans, close enough in width for the fixed layouts.
    private static readonly string Family = FontFamily.Families.Any(f => f.Name == "Segoe UI") ? "Segoe UI" : "Liberation Sans";
    /// <summary>
    /// Sizes are in points, the Font default unit; BrandFont, UiFontBold and TitleFont are the bold
    /// variants.
    /// </summary>
    public static Font BrandFont { get; } = new(Family, 10.5f, FontStyle.Bold);
    public static Font UiFont { get; } = new(Family, 9.75f);
    public static Font UiFontBold { get; } = new(Family, 9.75f, FontStyle.Bold);
    public static Font StatusFont { get; } = new(Family, 9f);
    public static Font TitleFont { get; } = new(Family, 14f, FontStyle.Bold);

    /// <summary>Window title of the CAD workbench with the build of <paramref name="asm"/>.</summary>
    public static string ProductCadWithBuild(Assembly asm)
    {
        // The informational version is preferred because it can carry a "+suffix". Example:
        // "1.2.0+abcdef1234567" has '+' at index 5, and its length 19 exceeds 13, so it is cut to
        // "1.2.0+abcdef1", keeping seven characters after the plus.
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // If neither version is available, build stays null, plus becomes -1, and the title is
        // returned without a version.
        var build = string.IsNullOrWhiteSpace(info) ? asm.GetName().Version?.ToString() : info;
        var plus = build?.IndexOf('+') ?? -1;
        if (plus >= 0 && build!.Length > plus + 8)
            build = build.Substring(0, plus + 8); // 1.0.0+<commit>: short commit id
        return string.IsNullOrWhiteSpace(build) ? "Платформа CPQ · CAD" : "Платформа CPQ · CAD · v" + build;
    }

    /// <summary>Menus and tool strips of the process take the gallery palette.</summary>
    public static void ApplyGlobalMaterialTheme() =>
        ToolStripManager.Renderer = new ToolStripProfessionalRenderer(new GalleryColorTable());

    /// <summary>White top bar with a bottom hairline; the caller places brand, chip and buttons on it.</summary>
    public static Control CreateHeaderCard(int height)
    {
        // The hairline is painted rather than being a child control, so it is redrawn on every
        // Paint and follows the card width.
        var card = new Panel { Dock = DockStyle.Top, Height = height, BackColor = Surface };
        card.Paint += (_, e) => DrawBottomLine(e.Graphics, card);
        return card;
    }

    /// <summary>
    /// The line is drawn at Height - 1 so it lies inside the client area; a new pen is created and
    /// disposed on each paint.
    /// </summary>
    internal static void DrawBottomLine(Graphics g, Control c)
    {
        using var pen = new Pen(Border);
        g.DrawLine(pen, 0, c.Height - 1, c.Width, c.Height - 1);
    }

    /// <summary>
    /// This is the counterpart of DrawBottomLine for footers, drawing on row 0.
    /// </summary>
    internal static void DrawTopLine(Graphics g, Control c)
    {
        using var pen = new Pen(Border);
        g.DrawLine(pen, 0, 0, c.Width, 0);
    }

    /// <summary>
    /// Only menu colours are overridden; everything else keeps the ProfessionalColorTable defaults.
    /// The selected flat colour and both gradient ends are all CtaSoft, so a hovered item is a
    /// solid light fill with a Cta border.
    /// </summary>
    private sealed class GalleryColorTable : ProfessionalColorTable
    {
        public override Color MenuItemSelected => CtaSoft;
        public override Color MenuItemBorder => Cta;
        public override Color MenuBorder => Border;
        public override Color ToolStripDropDownBackground => Surface;
        public override Color ImageMarginGradientBegin => Surface;
        public override Color ImageMarginGradientMiddle => Surface;
        public override Color ImageMarginGradientEnd => Surface;
        public override Color MenuItemSelectedGradientBegin => CtaSoft;
        public override Color MenuItemSelectedGradientEnd => CtaSoft;
    }
}
