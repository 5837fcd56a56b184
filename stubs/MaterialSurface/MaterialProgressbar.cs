// Stand-in for the MaterialSurface WinForms library (not served by any registry here): the thin progress bar.
using System.Drawing;
using System.Windows.Forms;

namespace MaterialSurface;

/// <summary>Thin bar; while <see cref="IsIndetermine"/> is set a <see cref="PrimaryColor"/> segment sweeps across it.</summary>
public class MaterialProgressbar : Control
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    private bool _indeterminate;
    private int _offset;

    public MaterialProgressbar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        _timer.Tick += (_, _) =>
        {
            _offset = (_offset + Math.Max(4, Width / 60)) % Math.Max(1, Width + Width / 3);
            Invalidate();
        };
    }

    public Color PrimaryColor { get; set; } = Color.FromArgb(25, 118, 210);

    public bool IsIndetermine
    {
        get => _indeterminate;
        set
        {
            _indeterminate = value;
            _offset = 0;
            _timer.Enabled = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var track = new SolidBrush(Color.FromArgb(60, PrimaryColor));
        e.Graphics.FillRectangle(track, ClientRectangle);
        if (!_indeterminate)
            return;
        using var bar = new SolidBrush(PrimaryColor);
        var segment = Math.Max(8, Width / 3);
        e.Graphics.FillRectangle(bar, _offset - segment, 0, segment, Height);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _timer.Dispose();
        base.Dispose(disposing);
    }
}
