using System.Drawing;
using System.Windows.Forms;

namespace Cpq.UI;

public class GalleryButton : Button {}
public static class CpqTheme
{
    public static Color Primary => default; public static Color Secondary => default; public static Color Cta => default;
    public static Color CtaHover => default; public static Color CtaSoft => default; public static Color Background => default;
    public static Color Surface => default; public static Color Text => default; public static Color Muted => default;
    public static Color MutedSoft => default; public static Color Border => default; public static Color Line => default;
    public static Color Ink => default; public static Color Stone => default; public static Color Danger => default;
    public static Color DangerSoft => default; public static Color Success => default; public static Color Warning => default;
    public static Font BrandFont => SystemFonts.DefaultFont; public static Font UiFont => SystemFonts.DefaultFont;
    public static Font UiFontBold => SystemFonts.DefaultFont; public static Font StatusFont => SystemFonts.DefaultFont;
    public static Font TitleFont => SystemFonts.DefaultFont;
    public static string ProductCadWithBuild(System.Reflection.Assembly asm) => "";
    public static void ApplyGlobalMaterialTheme() {}
    public static Control CreateHeaderCard(int height) => new Panel();
}
public static class WorkspaceChrome
{
    public static GalleryButton PrimaryButton(string text, int width = 120, int height = 32) => new();
    public static GalleryButton SecondaryButton(string text, int width = 120, int height = 32) => new();
    public static GalleryButton TertiaryButton(string text, int width = 120, int height = 32) => new();
    public static Button IconButton(string text) => new();
    public static FlowLayoutPanel CreateCommandStrip(int heightPx = 48, bool centered = false) => new();
    public static void AddStripGap(Control strip, int width = 8) {}
    public static Label StripLabel(string text) => new();
    public static Label CreateStripHint(string text) => new();
    public static Control CreateFieldGroup(string caption, Control control, int ctrlHeight = 32) => new Panel();
    public static Control CreateFieldGroup(string caption, out TextBox box, out Label captionLabel, string value) { box = new(); captionLabel = new(); return new Panel(); }
    public static Control CreateFieldGroup(string caption, out TextBox box, string value = "") { box = new(); return new Panel(); }
    public static Control CreateFieldPair(string caption1, out TextBox box1, string value1, string caption2, out TextBox box2, string value2) { box1 = new(); box2 = new(); return new Panel(); }
    public static Control CreateSectionHeading(string text, bool firstSection = false) => new Label();
    public static Control CreatePane(string title, Control content) => new Panel();
    public static Control CreateBoundedPane(string title, Control content, int minHeight) => new Panel();
    public static Label CreateStatusBar(string text) => new();
    public static Control CreateDialogFooter(Control primary, Control secondary) => new Panel();
    public static Control CreateDialogFooterBar(Control left, Control right) => new Panel();
    public static Control CreateDialogFooterPrimaryOnly(Control primary) => new Panel();
    public static FlowLayoutPanel CreateFormActionStrip() => new();
    public static Control CreateTabBody(out Panel panes) { panes = new(); return new Panel(); }
    public static Panel CreateProjectChip(string text, out Label label) { label = new(); return new Panel(); }
    public static Panel CreateEmptyState(string title, string hint) => new Panel();
    public static Panel CreateInfoBanner(string text, bool warning = false) => new();
    public static Control CreatePathPickerRow(string caption, ref TextBox box, string defaultPath, EventHandler onBrowse) => new Panel();
    public static TextBox CreateSearchBox(string placeholder) => new();
    public static Panel CreateCommandHost(params Control[] rows) => new();
    public static void StyleListView(ListView list) {}
    public static void StyleTreeView(TreeView tree) {}
    public static void StyleOwnerDrawTabs(TabControl tabs) {}
}
public static class GalleryDialogShell
{
    public enum DialogSize { Small, Narrow, Standard, Form }
    public static void PrepareForm(Form form, DialogSize size = DialogSize.Standard) {}
    public static Control CreateHeader(string title, string? subtitle = null) => new Panel();
    public static (Control host, FlowLayoutPanel body) CreateFormBody(bool scroll = false, bool scrollable = false) => (new Panel(), new FlowLayoutPanel());
    public static void Mount(Form form, Control header, Control body, Control footer, Control? status = null) {}
}
public static class SplitLayout
{
    public static SplitContainer Create(Orientation orientation, int panel1MinSize = 100, int panel2MinSize = 100, int initialDistance = 200, int panel1Min = -1, int panel2Min = -1, int mainFill = -1) => new();
}
public static class SimpleInputDialog
{
    public static bool TryGet(IWin32Window? owner, string title, string caption, string initial, out string value, string okText = "OK") { value = ""; return false; }
    public static bool TryGetTwo(IWin32Window? owner, string title, string caption1, string initial1, string caption2, string initial2, out string value1, out string value2, string okText = "OK") { value1 = value2 = ""; return false; }
}
public static class DesktopShellAssets { public static bool TryResolveEntryHtml(string app, out string path) { path = ""; return false; } }
public static class CpqElectronLauncher { public static bool TryLaunch(string app) => false; }
