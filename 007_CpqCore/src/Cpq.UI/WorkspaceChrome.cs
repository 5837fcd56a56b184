/*
 * Static factories that build or restyle WinForms controls for the workbench from CpqTheme colours
 * and fonts; the class keeps no state between calls. Field groups, path pickers and footers are
 * composed from the private helpers FieldGroup, FooterPanel and RightGroup. They rely on the
 * WinForms rule that, among docked controls, the one added last is placed first, which is why
 * captions are added after their controls and fill controls before their neighbours. Borders and
 * hairlines are painted in Paint handlers, not built as separate controls.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cpq.UI;

/// <summary>Factories for the workbench chrome: buttons, command strips, panes, fields, footers, status bars.</summary>
public static class WorkspaceChrome
{
    /// <summary>
    /// The group height used by FieldGroup is CaptionHeight + control height + 2.
    /// </summary>
    private const int CaptionHeight = 20;
    /// <summary>
    /// CreateBoundedPane also uses this value to compute the pane's total height.
    /// </summary>
    private const int PaneTitleHeight = 30;

    /// <summary>
    /// The border colour equals the back colour, so GalleryButton drops the border. TertiaryButton
    /// gets no border the same way, since both colours are Transparent; only SecondaryButton has a
    /// 1 px Border outline.
    /// </summary>
    public static GalleryButton PrimaryButton(string text, int width = 120, int height = 32) =>
        new(text, width, height, CpqTheme.Cta, Color.White, CpqTheme.Cta, CpqTheme.CtaHover);

    public static GalleryButton SecondaryButton(string text, int width = 120, int height = 32) =>
        new(text, width, height, CpqTheme.Surface, CpqTheme.Ink, CpqTheme.Border, CpqTheme.MutedSoft);

    public static GalleryButton TertiaryButton(string text, int width = 120, int height = 32) =>
        new(text, width, height, Color.Transparent, CpqTheme.Cta, Color.Transparent, CpqTheme.CtaSoft);

    /// <summary>
    /// The 32 px width grows only when the text is wider than 12 px, because GalleryButton takes
    /// the text width + 20. That width is measured with the bold font, before Font is switched to
    /// UiFont here.
    /// </summary>
    public static Button IconButton(string text)
    {
        var b = SecondaryButton(text, 32, 32);
        b.Font = CpqTheme.UiFont;
        b.Padding = Padding.Empty;
        return b;
    }

    /// <summary>Top toolbar; <paramref name="centered"/> centres 32 px controls vertically in the strip.</summary>
    public static FlowLayoutPanel CreateCommandStrip(int heightPx = 48, bool centered = false)
    {
        // Centering 32 px controls in the default 48 px strip gives a top padding of (48 - 32) / 2
        // = 8. Strips shorter than 32 get 0. Without centering, the top padding is 6.
        var top = centered ? Math.Max(0, (heightPx - 32) / 2) : 6;
        var strip = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = heightPx,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = CpqTheme.Surface,
            Padding = new Padding(12, top, 12, 0),
        };
        strip.Paint += (_, e) => CpqTheme.DrawBottomLine(e.Graphics, strip);
        return strip;
    }

    /// <summary>
    /// The gap is a transparent panel with no margin, so its width is exactly the spacing added.
    /// </summary>
    public static void AddStripGap(Control strip, int width = 8) =>
        strip.Controls.Add(new Panel { Size = new Size(width, 32), Margin = Padding.Empty, BackColor = Color.Transparent });

    /// <summary>
    /// The label is sized by hand, not with AutoSize: its width is the StatusFont text width + 4,
    /// and its height is 32 to match the buttons, so MiddleLeft text lines up with button captions.
    /// </summary>
    public static Label StripLabel(string text) => new()
    {
        Text = text,
        AutoSize = false,
        Size = new Size(TextRenderer.MeasureText(text, CpqTheme.StatusFont).Width + 4, 32),
        TextAlign = ContentAlignment.MiddleLeft,
        Font = CpqTheme.StatusFont,
        ForeColor = CpqTheme.Muted,
        Margin = new Padding(0, 0, 4, 0),
    };

    public static Label CreateStripHint(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Top,
        Height = 26,
        Font = CpqTheme.StatusFont,
        ForeColor = CpqTheme.Muted,
        Padding = new Padding(14, 4, 14, 0),
        TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true,
    };

    /// <summary>Caption above <paramref name="control"/>; the control takes the width of the group.</summary>
    public static Control CreateFieldGroup(string caption, Control control, int ctrlHeight = 32) =>
        FieldGroup(caption, control, ctrlHeight, out _);

    /// <summary>
    /// A text field uses a 24 px control height, so the group is 20 + 24 + 2 = 46 px tall, plus its
    /// 8 px bottom margin.
    /// </summary>
    public static Control CreateFieldGroup(string caption, out TextBox box, out Label captionLabel, string value)
    {
        box = NewTextBox(value);
        return FieldGroup(caption, box, 24, out captionLabel);
    }

    public static Control CreateFieldGroup(string caption, out TextBox box, string value = "") =>
        CreateFieldGroup(caption, out box, out _, value);

    /// <summary>
    /// The pair copies height and margin from the left group but gets no width, so a FormStack
    /// parent sets it. Each column takes half, and the inner margins of 6 leave 12 px between the
    /// boxes.
    /// </summary>
    public static Control CreateFieldPair(string caption1, out TextBox box1, string value1, string caption2, out TextBox box2, string value2)
    {
        var left = CreateFieldGroup(caption1, out box1, value1);
        var right = CreateFieldGroup(caption2, out box2, value2);
        var pair = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            Height = left.Height,
            Margin = left.Margin,
            BackColor = Color.Transparent,
        };
        pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        left.Dock = right.Dock = DockStyle.Fill;
        left.Margin = new Padding(0, 0, 6, 0);
        right.Margin = new Padding(6, 0, 0, 0);
        pair.Controls.Add(left, 0, 0);
        pair.Controls.Add(right, 1, 0);
        return pair;
    }

    /// <summary>
    /// The hairline is painted under the text, which is aligned to the bottom. Every heading except
    /// the first gets 14 px above it to separate sections.
    /// </summary>
    public static Control CreateSectionHeading(string text, bool firstSection = false)
    {
        var heading = new Label
        {
            Text = text,
            Height = 30,
            Font = CpqTheme.UiFontBold,
            ForeColor = CpqTheme.Primary,
            TextAlign = ContentAlignment.BottomLeft,
            Margin = new Padding(0, firstSection ? 0 : 14, 0, 8),
            BackColor = Color.Transparent,
        };
        heading.Paint += (_, e) => CpqTheme.DrawBottomLine(e.Graphics, heading);
        return heading;
    }

    /// <summary>Titled white card that fills its parent; <paramref name="content"/> fills the card.</summary>
    public static Control CreatePane(string title, Control content)
    {
        // The 1 px padding keeps children inside the painted border. The rectangle is drawn at
        // Width - 1 and Height - 1 because DrawRectangle covers one pixel more than its size in
        // each direction.
        var card = new Panel { Dock = DockStyle.Fill, BackColor = CpqTheme.Surface, Padding = new Padding(1) };
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(CpqTheme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        var caption = new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = PaneTitleHeight,
            Font = CpqTheme.UiFontBold,
            ForeColor = CpqTheme.Text,
            Padding = new Padding(10, 0, 10, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
        };
        // The content is added before the caption, so the caption, docked first, takes the top and
        // the content fills the rest.
        content.Dock = DockStyle.Fill;
        card.Controls.Add(content);
        card.Controls.Add(caption);
        // The transparent outer panel leaves an 8 px gap around the card.
        var outer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8), BackColor = Color.Transparent };
        outer.Controls.Add(card);
        return outer;
    }

    /// <summary>Pane for a form body: fixed height so the list shows at least <paramref name="minHeight"/> px.</summary>
    public static Control CreateBoundedPane(string title, Control content, int minHeight)
    {
        // Docking is removed so a FormStack can set the width, and the outer padding is cleared so
        // no gap is taken from the height. The height is minHeight + 30 for the title + 2 for the
        // card's 1 px padding; for example, 200 gives 232.
        var pane = CreatePane(title, content);
        pane.Dock = DockStyle.None;
        pane.Padding = Padding.Empty;
        pane.Margin = new Padding(0, 4, 0, 8);
        pane.Height = minHeight + PaneTitleHeight + 2;
        return pane;
    }

    /// <summary>
    /// UseMnemonic is false, so an '&amp;' in status text is shown as typed.
    /// </summary>
    public static Label CreateStatusBar(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Bottom,
        Height = 28,
        Font = CpqTheme.StatusFont,
        ForeColor = CpqTheme.Muted,
        BackColor = CpqTheme.Surface,
        Padding = new Padding(12, 4, 12, 4),
        TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true,
        UseMnemonic = false,
    };

    /// <summary>Dialog footer: <paramref name="primary"/> at the right edge, <paramref name="secondary"/> left of it.</summary>
    public static Control CreateDialogFooter(Control primary, Control secondary)
    {
        var footer = FooterPanel();
        footer.Controls.Add(RightGroup(primary, secondary));
        return footer;
    }

    /// <summary>Footer with one control at the left edge and one at the right edge.</summary>
    public static Control CreateDialogFooterBar(Control left, Control right)
    {
        var footer = FooterPanel();
        // The left group auto-sizes and its control's margin is cleared, so the control sits
        // exactly at the footer's padded left edge.
        var leftGroup = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
        left.Margin = Padding.Empty;
        leftGroup.Controls.Add(left);
        footer.Controls.Add(RightGroup(right));
        footer.Controls.Add(leftGroup);
        return footer;
    }

    public static Control CreateDialogFooterPrimaryOnly(Control primary)
    {
        var footer = FooterPanel();
        footer.Controls.Add(RightGroup(primary));
        return footer;
    }

    /// <summary>Row of buttons inside a form body.</summary>
    public static FlowLayoutPanel CreateFormActionStrip() => new()
    {
        Dock = DockStyle.Top,
        Height = 40,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = false,
        Margin = new Padding(0, 4, 0, 6),
        BackColor = Color.Transparent,
    };

    /// <summary>Body of a tab: the caller docks strips/status into it and adds <paramref name="panes"/> (fill, padded).</summary>
    public static Control CreateTabBody(out Panel panes)
    {
        // The returned panel and panes are not connected here; the caller adds panes after docking
        // its strips.
        panes = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8), BackColor = CpqTheme.Background };
        return new Panel { Dock = DockStyle.Fill, BackColor = CpqTheme.Background };
    }

    /// <summary>Rounded-looking chip for the header; the caller positions it and sizes the label with it.</summary>
    public static Panel CreateProjectChip(string text, out Label label)
    {
        // The label gets a copy of the chip's 320×28 size once. Resizing the chip afterwards does
        // not resize the label.
        var chip = new Panel { Size = new Size(320, 28), BackColor = CpqTheme.MutedSoft };
        chip.Paint += (_, e) =>
        {
            using var pen = new Pen(CpqTheme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, chip.Width - 1, chip.Height - 1);
        };
        label = new Label
        {
            Text = text,
            Location = Point.Empty,
            Size = chip.Size,
            Padding = new Padding(10, 0, 10, 0),
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Text,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Cursor = Cursors.Hand,
            UseMnemonic = false,
        };
        chip.Controls.Add(label);
        return chip;
    }

    public static Panel CreateEmptyState(string title, string hint)
    {
        // The title is added after the hint, so it docks to the top first and the hint sits below
        // it. The 80 px top padding pushes both down from the edge.
        var host = new Panel { Dock = DockStyle.Fill, BackColor = CpqTheme.Background, Padding = new Padding(24, 80, 24, 24) };
        var hintLabel = new Label
        {
            Text = hint,
            Dock = DockStyle.Top,
            Height = 60,
            Font = CpqTheme.UiFont,
            ForeColor = CpqTheme.Muted,
            TextAlign = ContentAlignment.TopCenter,
        };
        var titleLabel = new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = 40,
            Font = CpqTheme.TitleFont,
            ForeColor = CpqTheme.Primary,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        host.Controls.Add(hintLabel);
        host.Controls.Add(titleLabel);
        return host;
    }

    /// <summary>Tinted note; its first control is the text label (callers retint it).</summary>
    public static Panel CreateInfoBanner(string text, bool warning = false)
    {
        // The banner has no Dock and no width; inside a FormStack, its width is set on each
        // layout.
        var banner = new Panel
        {
            Height = 44,
            Padding = new Padding(12, 4, 12, 4),
            Margin = new Padding(0, 4, 0, 8),
            BackColor = warning ? CpqTheme.DangerSoft : CpqTheme.MutedSoft,
        };
        // Callers find the label as Controls[0], so it must remain the first child added.
        banner.Controls.Add(new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            Font = CpqTheme.StatusFont,
            ForeColor = warning ? CpqTheme.Danger : CpqTheme.Text,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false,
            BackColor = Color.Transparent,
        });
        return banner;
    }

    /// <summary>Caption, path box and "Обзор…" button; creates <paramref name="box"/> when the caller has none.</summary>
    public static Control CreatePathPickerRow(string caption, ref TextBox box, string defaultPath, EventHandler onBrowse)
    {
        // When the caller passes a null box, a new one is created and written back through ref. In
        // either case the box's text is replaced by defaultPath.
        box ??= NewTextBox("");
        box.Text = defaultPath;
        box.Dock = DockStyle.Fill;
        var browse = SecondaryButton("Обзор…", 96, 28);
        browse.Dock = DockStyle.Right;
        browse.Click += onBrowse;
        var row = new Panel { Height = 28, BackColor = Color.Transparent };
        // The box is added first so it is docked last and fills the row. The browse button, added
        // last, takes the right edge, and the 8 px spacer sits between them.
        row.Controls.Add(box);
        row.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.Transparent });
        row.Controls.Add(browse);
        return FieldGroup(caption, row, 28, out _);
    }

    /// <summary>Search box with a grey hint shown while it is empty and unfocused.</summary>
    public static TextBox CreateSearchBox(string placeholder)
    {
        var box = new TextBox { Width = 220, Font = CpqTheme.UiFont, Margin = new Padding(0, 4, 10, 0) };
        var hint = new Label
        {
            Text = placeholder,
            Font = CpqTheme.UiFont,
            ForeColor = CpqTheme.Muted,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(2, 1),
            Cursor = Cursors.IBeam,
        };
        hint.Click += (_, _) => box.Focus();
        box.Controls.Add(hint);
        // The hint is visible only when the box is empty and unfocused. Setting Text in code fires
        // TextChanged, so it updates the hint as well.
        void Sync() => hint.Visible = box.TextLength == 0 && !box.Focused;
        box.TextChanged += (_, _) => Sync();
        box.GotFocus += (_, _) => Sync();
        box.LostFocus += (_, _) => Sync();
        return box;
    }

    /// <summary>Stacks command strips top to bottom in one docked header.</summary>
    public static Panel CreateCommandHost(params Control[] rows)
    {
        var host = new Panel { Dock = DockStyle.Top, BackColor = CpqTheme.Surface };
        // The rows are added in reverse: the last added docks first, so rows[0] ends up at the
        // top. The host height is the sum of the row heights; for example, a 48 px strip and a 26
        // px hint give 74.
        for (var i = rows.Length - 1; i >= 0; i--)
        {
            rows[i].Dock = DockStyle.Top;
            host.Controls.Add(rows[i]);
        }
        host.Height = rows.Sum(r => r.Height);
        return host;
    }

    public static void StyleListView(ListView list)
    {
        list.View = View.Details;
        list.FullRowSelect = true;
        list.HideSelection = false;
        list.BorderStyle = BorderStyle.None;
        list.Font = CpqTheme.UiFont;
        list.BackColor = CpqTheme.Surface;
        list.ForeColor = CpqTheme.Text;
        list.Dock = DockStyle.Fill;
    }

    public static void StyleTreeView(TreeView tree)
    {
        tree.BorderStyle = BorderStyle.None;
        tree.Font = CpqTheme.UiFont;
        tree.BackColor = CpqTheme.Surface;
        tree.ForeColor = CpqTheme.Text;
        tree.HideSelection = false;
        tree.ItemHeight = 22;
        tree.Dock = DockStyle.Fill;
    }

    /// <summary>Flat tabs: the selected one is white with a CTA underline, the others muted.</summary>
    public static void StyleOwnerDrawTabs(TabControl tabs)
    {
        // Owner drawing with a fixed 150×32 item size gives every tab the same width; long titles
        // are cut with an ellipsis by the DrawItem handler.
        tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        tabs.SizeMode = TabSizeMode.Fixed;
        tabs.ItemSize = new Size(150, 32);
        tabs.Font = CpqTheme.UiFont;
        tabs.DrawItem += (_, e) =>
        {
            // The selected tab gets a white fill, a 3 px Cta bar along its bottom edge and bold
            // Ink text; the other tabs stay on the background colour with muted text.
            var selected = e.Index == tabs.SelectedIndex;
            var r = e.Bounds;
            using (var back = new SolidBrush(selected ? CpqTheme.Surface : CpqTheme.Background))
                e.Graphics.FillRectangle(back, r);
            if (selected)
            {
                using var bar = new SolidBrush(CpqTheme.Cta);
                e.Graphics.FillRectangle(bar, r.Left, r.Bottom - 3, r.Width, 3);
            }
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text,
                selected ? CpqTheme.UiFontBold : CpqTheme.UiFont, r,
                selected ? CpqTheme.Ink : CpqTheme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
    }

    /// <summary>
    /// A null value becomes an empty string.
    /// </summary>
    private static TextBox NewTextBox(string value) => new()
    {
        Text = value ?? "",
        Font = CpqTheme.UiFont,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = CpqTheme.Surface,
        ForeColor = CpqTheme.Ink,
    };

    /// <summary>
    /// The 360 px width is only a starting value; a FormStack parent replaces it. The control is
    /// added before the caption so the caption docks to the top first and the control sits below
    /// it.
    /// </summary>
    private static Panel FieldGroup(string caption, Control control, int ctrlHeight, out Label captionLabel)
    {
        var group = new Panel
        {
            Dock = DockStyle.Top,
            Width = 360,
            Height = CaptionHeight + ctrlHeight + 2,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = Color.Transparent,
        };
        captionLabel = new Label
        {
            Text = caption,
            Dock = DockStyle.Top,
            Height = CaptionHeight,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            TextAlign = ContentAlignment.BottomLeft,
            AutoEllipsis = true,
        };
        control.Dock = DockStyle.Top;
        control.Height = ctrlHeight;
        group.Controls.Add(control);
        group.Controls.Add(captionLabel);
        return group;
    }

    /// <summary>
    /// A 60 px height minus 14 px of padding at top and bottom leaves 32 px, which matches the
    /// default button height.
    /// </summary>
    private static Panel FooterPanel()
    {
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            BackColor = CpqTheme.Surface,
            Padding = new Padding(20, 14, 20, 14),
        };
        footer.Paint += (_, e) => CpqTheme.DrawTopLine(e.Graphics, footer);
        return footer;
    }

    /// <summary>
    /// In right-to-left flow, the first button sits at the right edge. Each button's 8 px left
    /// margin separates it from the next, while the rightmost button is flush with the footer
    /// padding.
    /// </summary>
    private static FlowLayoutPanel RightGroup(params Control[] buttons)
    {
        var group = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
        };
        foreach (var b in buttons)
        {
            b.Margin = new Padding(8, 0, 0, 0);
            group.Controls.Add(b);
        }
        return group;
    }
}
