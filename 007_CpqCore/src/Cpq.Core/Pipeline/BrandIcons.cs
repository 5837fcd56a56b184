/*
 * Draws the add-in's command and main icons into a per-user icons folder. Command strips hold one
 * filled circle per command (8 commands) side by side, and main icons hold one circle. Both kinds
 * are written as 16 and 24 pixel BMPs and as PNGs at six sizes, along with a task pane BMP.
 * EnsureGenerated creates each file only when it is missing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Cpq.Core.Pipeline;

/// <summary>
/// Иконки команд SolidWorks (полосы BMP/PNG по 8 командам, главная иконка, Task Pane), рисуются в IconsDir при первом запуске.
/// Рисунка бренда нет в исходниках: знак — простой круг цвета CTA.
/// </summary>
public static class BrandIcons
{
    private const int CommandCount = 8;
    private static readonly int[] Sizes = { 20, 32, 40, 64, 96, 128 };
    private static readonly Color Cta = Color.FromArgb(0xB4, 0x53, 0x09);

    public static string IconsDir => Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "icons");
    public static string? SmallStripBmp => Path.Combine(IconsDir, "toolbar_16.bmp");
    public static string? LargeStripBmp => Path.Combine(IconsDir, "toolbar_24.bmp");
    public static string? SmallMainBmp => Path.Combine(IconsDir, "main_16.bmp");
    public static string? LargeMainBmp => Path.Combine(IconsDir, "main_24.bmp");
    /// <summary>
    /// Both lists follow Sizes order, so index i matches Sizes[i] in EnsureGenerated's loop.
    /// </summary>
    public static string[] CommandIconList => Sizes.Select(s => Path.Combine(IconsDir, $"toolbar_{s}.png")).ToArray();
    public static string[] MainIconList => Sizes.Select(s => Path.Combine(IconsDir, $"main_{s}.png")).ToArray();
    public static string? TaskPaneIconPath => Path.Combine(IconsDir, "taskpane.bmp");

    public static void EnsureGenerated()
    {
        Directory.CreateDirectory(IconsDir);
        Write(SmallStripBmp!, 16, CommandCount, ImageFormat.Bmp);
        Write(LargeStripBmp!, 24, CommandCount, ImageFormat.Bmp);
        Write(SmallMainBmp!, 16, 1, ImageFormat.Bmp);
        Write(LargeMainBmp!, 24, 1, ImageFormat.Bmp);
        Write(TaskPaneIconPath!, 16, 1, ImageFormat.Bmp);
        for (var i = 0; i < Sizes.Length; i++)
        {
            Write(CommandIconList[i], Sizes[i], CommandCount, ImageFormat.Png);
            Write(MainIconList[i], Sizes[i], 1, ImageFormat.Png);
        }
    }

    private static void Write(string path, int size, int count, ImageFormat format)
    {
        // An existing file is never redrawn; a change to the drawing takes effect only after the
        // file is deleted.
        if (File.Exists(path))
            return;
        using var bmp = new Bitmap(size * count, size);
        using (var g = Graphics.FromImage(bmp))
        using (var brush = new SolidBrush(Cta))
        {
            // PNGs get a transparent background, BMPs a white one.
            g.Clear(format.Equals(ImageFormat.Png) ? Color.Transparent : Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The inset is an eighth of the cell, at least 1 px. For example, a 24 px cell gives
            // inset 3 and an 18 px circle starting at x = i·24 + 3.
            var inset = Math.Max(1, size / 8);
            for (var i = 0; i < count; i++)
                g.FillEllipse(brush, i * size + inset, inset, size - 2 * inset, size - 2 * inset);
        }

        bmp.Save(path, format);
    }
}
