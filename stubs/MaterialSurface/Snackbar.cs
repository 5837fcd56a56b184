// Stand-in for the MaterialSurface WinForms library (not served by any registry here): the snackbar.
using System.Drawing;
using System.Windows.Forms;

namespace MaterialSurface;

public static class Snackbar
{
    /// <summary>
    /// Shows <paramref name="text"/> in a dark bar at the bottom of <paramref name="form"/> for <paramref name="duration"/> seconds;
    /// <paramref name="action"/> (when not empty) is a button that closes it early.
    /// </summary>
    public static void MakeSnackbar(Form form, string text, string action, float duration = 2f, int style = 0)
    {
        if (form == null || form.IsDisposed)
            return;
        var bar = new Panel { BackColor = Color.FromArgb(50, 50, 50), Padding = new Padding(16, 0, 8, 0), Height = 48 };
        var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, (int)(duration * 1000)) };
        void Place(object? sender, EventArgs e) => bar.Location = new Point((form.ClientSize.Width - bar.Width) / 2, form.ClientSize.Height - bar.Height - 16);
        void Close()
        {
            timer.Dispose();
            form.Resize -= Place;
            if (!bar.IsDisposed)
                bar.Dispose();
        }
        timer.Tick += (_, _) => Close();

        var font = new Font("Segoe UI", 9.75f);
        if (!string.IsNullOrEmpty(action))
        {
            var button = new Button
            {
                Text = action.ToUpperInvariant(),
                Dock = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(130, 177, 255),
                Font = new Font(font, FontStyle.Bold),
                AutoSize = true,
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += (_, _) => Close();
            bar.Controls.Add(button);
        }
        bar.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, ForeColor = Color.White, Font = font, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false });

        var width = Math.Min(Math.Max(TextRenderer.MeasureText(text, font).Width + 140, 280), Math.Max(280, form.ClientSize.Width - 32));
        bar.Size = new Size(width, 48);
        Place(null, EventArgs.Empty);
        form.Resize += Place;
        form.Controls.Add(bar);
        bar.BringToFront();
        timer.Start();
    }
}
