/*
 * Builds the icons and the group filter strip for the model rule grid. CreateImageList draws eight
 * 16×16 icons in the order of the Img constants, so each constant is also that icon's index in the
 * list. Both ImageIndex overloads map onto those indices and fall back to ImgOther.
 * CreateEntityStrip makes one button per ParamKindUtil.FilterGroups entry and stores the buttons
 * in the strip's Tag, so RefreshStrip can restyle them when the selection changes elsewhere. The
 * selected group lives with the caller, reached through the getter and setter delegates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Cpq.Core.ModelRules;
using Cpq.UI;

namespace Cpq.Cad;

/// <summary>
/// 보유 모델 규칙 그리드용 — 조건식 화면 스타일 엔티티 줄 + 스타일 아이콘(조건식 타일과 동일 색).
/// </summary>
internal static class ModelRulesEntityUi
{
    /// <summary>
    /// These values are positions in the ImageList, so their order must match the Add calls in
    /// CreateImageList.
    /// </summary>
    public const int ImgAll = 0;
    public const int ImgDimension = 1;
    public const int ImgOperation = 2;
    public const int ImgParameter = 3;
    public const int ImgProperty = 4;
    public const int ImgFile = 5;
    public const int ImgDrawing = 6;
    public const int ImgOther = 7;

    public static ImageList CreateImageList()
    {
        // 32-bit depth keeps the alpha channel, so the transparent background that DrawIcon clears
        // to shows through.
        var list = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
        // Adding in ascending constant order makes index 0 ImgAll through index 7 ImgOther.
        list.Images.Add(DrawIcon(ImgAll));
        list.Images.Add(DrawIcon(ImgDimension));
        list.Images.Add(DrawIcon(ImgOperation));
        list.Images.Add(DrawIcon(ImgParameter));
        list.Images.Add(DrawIcon(ImgProperty));
        list.Images.Add(DrawIcon(ImgFile));
        list.Images.Add(DrawIcon(ImgDrawing));
        list.Images.Add(DrawIcon(ImgOther));
        return list;
    }

    public static int ImageIndex(ParamKind kind)
    {
        // A kind is mapped to its group first; a group not listed here, All included, yields
        // ImgOther.
        return ParamKindUtil.GroupOf(kind) switch
        {
            RuleEntityGroup.Dimension => ImgDimension,
            RuleEntityGroup.Parameter => ImgParameter,
            RuleEntityGroup.Property => ImgProperty,
            RuleEntityGroup.File => ImgFile,
            RuleEntityGroup.Drawing => ImgDrawing,
            RuleEntityGroup.Operation => ImgOperation,
            _ => ImgOther
        };
    }

    /// <summary>
    /// Unlike the kind overload, this one maps All to its own icon, which the strip's buttons use.
    /// </summary>
    public static int ImageIndex(RuleEntityGroup group) => group switch
    {
        RuleEntityGroup.All => ImgAll,
        RuleEntityGroup.Dimension => ImgDimension,
        RuleEntityGroup.Operation => ImgOperation,
        RuleEntityGroup.Parameter => ImgParameter,
        RuleEntityGroup.Property => ImgProperty,
        RuleEntityGroup.File => ImgFile,
        RuleEntityGroup.Drawing => ImgDrawing,
        _ => ImgOther
    };

    /// <summary>유형 스트립 — FilterGroups(규칙 유형별 적용 가능 목록).</summary>
    public static FlowLayoutPanel CreateEntityStrip(ImageList images, Func<RuleEntityGroup> getCurrent,
        Action<RuleEntityGroup> setCurrent)
    {
        var strip = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(8, 6, 8, 4),
            WrapContents = false,
            AutoScroll = true,
            BackColor = CpqTheme.Surface
        };
        var buttons = new List<Button>();
        foreach (var group in ParamKindUtil.FilterGroups)
        {
            var g = group;
            var btn = new Button
            {
                Text = "  " + ParamKindUtil.GroupDisplayName(g),
                Tag = g,
                AutoSize = true,
                Height = 28,
                MinimumSize = new Size(72, 28),
                Padding = new Padding(6, 0, 10, 0),
                Margin = new Padding(0, 0, 6, 0),
                Font = CpqTheme.StatusFont,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Image = images.Images[ImageIndex(g)],
                TextImageRelation = TextImageRelation.ImageBeforeText,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextAlign = ContentAlignment.MiddleLeft
            };
            btn.FlatAppearance.BorderSize = 1;
            // After setting, the handler reads the group back through getCurrent, so the highlight
            // shows what the caller actually holds rather than the clicked value.
            btn.Click += (_, _) =>
            {
                setCurrent(g);
                StyleButtons(buttons, getCurrent());
            };
            buttons.Add(btn);
            strip.Controls.Add(btn);
        }
        // Styles the initial selection once every button exists.
        StyleButtons(buttons, getCurrent());
        // RefreshStrip finds the buttons through this Tag.
        strip.Tag = buttons;
        return strip;
    }

    public static void RefreshStrip(FlowLayoutPanel strip, RuleEntityGroup current)
    {
        // A panel whose Tag is not this list, such as one not built here, is left unchanged.
        if (strip.Tag is List<Button> buttons)
            StyleButtons(buttons, current);
    }

    private static void StyleButtons(List<Button> buttons, RuleEntityGroup current)
    {
        foreach (var b in buttons)
        {
            // Every button in the list was given a RuleEntityGroup Tag. If current is not among
            // the FilterGroups, no button is highlighted.
            bool active = (RuleEntityGroup)b.Tag! == current;
            b.BackColor = active ? CpqTheme.CtaSoft : CpqTheme.MutedSoft;
            b.ForeColor = active ? CpqTheme.Cta : CpqTheme.Text;
            b.FlatAppearance.BorderColor = active ? CpqTheme.Cta : CpqTheme.Border;
            // With AutoSize on, switching to the bold font can change a button's width.
            b.Font = active ? CpqTheme.UiFontBold : CpqTheme.StatusFont;
        }
    }

    /// <summary>
    /// Returns a new bitmap that the caller owns. Any value other than the Img constants draws the
    /// three-dot icon.
    /// </summary>
    private static Bitmap DrawIcon(int kind)
    {
        var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Starts fully transparent so only the strokes show on the button or grid background.
        g.Clear(Color.Transparent);
        var cyan = CpqTheme.Cta;
        var ink = CpqTheme.Ink;
        var muted = CpqTheme.Muted;
        switch (kind)
        {
            case ImgAll: // ALL — 메뉴 라인
                using (var pen = new Pen(ink, 1.4f))
                {
                    g.DrawLine(pen, 3, 4, 13, 4);
                    g.DrawLine(pen, 3, 8, 13, 8);
                    g.DrawLine(pen, 3, 12, 13, 12);
                }
                break;
            case ImgDimension: // 치수 — 화살표 선
                using (var pen = new Pen(cyan, 1.5f))
                {
                    // The horizontal shaft runs along y=8 from x=2 to x=14. Each pair of 3-pixel
                    // diagonals meets the shaft at one end to form an arrowhead.
                    g.DrawLine(pen, 2, 8, 14, 8);
                    g.DrawLine(pen, 2, 8, 5, 5);
                    g.DrawLine(pen, 2, 8, 5, 11);
                    g.DrawLine(pen, 14, 8, 11, 5);
                    g.DrawLine(pen, 14, 8, 11, 11);
                }
                break;
            case ImgOperation: // 연산자 — 원 + 막대
                using (var brush = new SolidBrush(cyan))
                using (var pen = new Pen(ink, 1.2f))
                {
                    // The 8×8 circle at (4,4) is centered on (8,8), and the 12×2 bar outlines a
                    // band across it at y=7 to 9.
                    g.FillEllipse(brush, 4, 4, 8, 8);
                    g.DrawRectangle(pen, 2, 7, 12, 2);
                }
                break;
            case ImgParameter: // 파라미터 — ƒ
                using (var font = new Font("Segoe UI Semibold", 8f, FontStyle.Bold))
                using (var brush = new SolidBrush(cyan))
                    g.DrawString("ƒ", font, brush, 2f, 1f);
                break;
            case ImgProperty: // 속성 — 태그
                using (var brush = new SolidBrush(Color.FromArgb(254, 243, 199)))
                using (var pen = new Pen(cyan, 1.2f))
                using (var dot = new SolidBrush(cyan))
                {
                    // The five points outline a tag whose tip is at (14,8). The dot at (5,7) marks
                    // its hole.
                    var pts = new[] { new Point(3, 4), new Point(10, 4), new Point(14, 8), new Point(10, 12), new Point(3, 12) };
                    g.FillPolygon(brush, pts);
                    g.DrawPolygon(pen, pts);
                    g.FillEllipse(dot, 5, 7, 2, 2);
                }
                break;
            case ImgFile: // 파일 — 문서
                using (var pen = new Pen(muted, 1.3f))
                using (var brush = new SolidBrush(Color.White))
                {
                    g.FillRectangle(brush, 4, 2, 8, 12);
                    g.DrawRectangle(pen, 4, 2, 8, 12);
                    g.DrawLine(pen, 6, 5, 10, 5);
                    g.DrawLine(pen, 6, 8, 10, 8);
                    g.DrawLine(pen, 6, 11, 9, 11);
                }
                break;
            case ImgDrawing: // 도면 — 프레임
                using (var pen = new Pen(ink, 1.3f))
                {
                    // The outer frame spans (2,3) to (14,13). The line at y=6 splits off a header
                    // band, and the small box sits below it.
                    g.DrawRectangle(pen, 2, 3, 12, 10);
                    g.DrawLine(pen, 2, 6, 14, 6);
                    g.DrawRectangle(pen, 5, 8, 5, 3);
                }
                break;
            default: // 기타
                using (var brush = new SolidBrush(muted))
                {
                    // Three 2-pixel dots, 4 pixels apart, sit on the vertical middle.
                    g.FillEllipse(brush, 3, 7, 2, 2);
                    g.FillEllipse(brush, 7, 7, 2, 2);
                    g.FillEllipse(brush, 11, 7, 2, 2);
                }
                break;
        }
        return bmp;
    }
}
