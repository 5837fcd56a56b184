using System.Drawing;
using System.Windows.Forms;

namespace Cpq.UI;

/// <summary>Flat gallery button: filled (primary), outlined (secondary) or text-only (tertiary).</summary>
public class GalleryButton : Button
{
    public GalleryButton()
    {
        FlatStyle = FlatStyle.Flat;
        Font = CpqTheme.UiFontBold;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        Margin = new Padding(0, 0, 8, 0);
        TextAlign = ContentAlignment.MiddleCenter;
    }

    internal GalleryButton(string text, int width, int height, Color back, Color fore, Color border, Color hover) : this()
    {
        Text = text;
        // Never narrower than its text: callers size by eye, fonts differ between machines.
        Size = new Size(Math.Max(width, TextRenderer.MeasureText(text, Font).Width + 20), height);
        BackColor = back;
        ForeColor = fore;
        FlatAppearance.BorderSize = border == back ? 0 : 1;
        if (border != back)
            FlatAppearance.BorderColor = border;
        FlatAppearance.MouseOverBackColor = hover;
        FlatAppearance.MouseDownBackColor = hover;
    }
}
