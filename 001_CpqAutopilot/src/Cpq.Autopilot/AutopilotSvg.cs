/*
 * Renders SVG files shipped under the app's assets folder into bitmaps, returning null when a file
 * is missing or can't be drawn, and builds themed flat buttons that carry such an icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Cpq.Cad;
using Cpq.UI;
using Svg;
using Svg.FilterEffects;

namespace Cpq.Autopilot;

public static class AutopilotSvg
{
    public static Image? LoadIcon(string name, int size, Color color)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "autopilot-icons", name + ".svg");
        if (!File.Exists(path)) return null;
        try
        {
            var doc = SvgDocument.Open(path);
            doc.Width = new SvgUnit(size);
            doc.Height = new SvgUnit(size);
            // The requested colour is set as the document's colour before drawing.
            doc.Color = new SvgColourServer(color);
            // The library's render is copied onto a new transparent bitmap with anti-aliasing, and
            // the intermediate image is disposed. The caller owns the returned bitmap.
            using var raw = doc.Draw(size, size);
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            g.DrawImage(raw, 0, 0, size, size);
            return bmp;
        }
        catch { return null; }
    }

    public static Image? LoadBrand(string file, int width, int height)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "brand", file);
        if (!File.Exists(path)) return null;
        try
        {
            var doc = SvgDocument.Open(path);
            // Unlike LoadIcon, the library's rendered image is returned as it is, with no colour
            // and no copy.
            return doc.Draw(width, height);
        }
        catch { return null; }
    }

    public static Button IconButton(string icon, string text, bool primary)
    {
        var btn = new Button
        {
            Text = "  " + text,
            FlatStyle = FlatStyle.Flat,
            Font = CpqTheme.UiFontBold,
            ForeColor = primary ? Color.White : CpqTheme.Ink,
            BackColor = primary ? CpqTheme.Cta : CpqTheme.Surface,
            TextAlign = ContentAlignment.MiddleLeft,
            ImageAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 8, 0),
            Height = 36,
            Width = 140,
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderColor = primary ? CpqTheme.Cta : CpqTheme.Line;
        // The icon is 18 px, white on the primary button and stone on the others. If the icon
        // can't be loaded, the button simply has no image.
        var img = LoadIcon(icon, 18, primary ? Color.White : CpqTheme.Stone);
        if (img != null) btn.Image = img;
        return btn;
    }
}
