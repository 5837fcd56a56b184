// Stand-in for the MaterialSurface WinForms library (not served by any registry here): the modal message dialog.
using System.Drawing;
using System.Windows.Forms;

namespace MaterialSurface;

public enum Buttons { OK, Ok = OK }

public static class Dialog
{
    /// <summary>Shows a modal message over <paramref name="owner"/>; returns the button pressed (Cancel when closed).</summary>
    public static DialogResult Show(IWin32Window owner, string text, string caption, Buttons buttons, bool hasIcon = false)
    {
        using var form = new Form
        {
            Text = caption,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 9.75f),
            Padding = new Padding(24, 20, 24, 16),
        };
        var message = new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            UseMnemonic = false,
            ForeColor = Color.FromArgb(33, 33, 33),
            Location = new Point(hasIcon ? 72 : 24, 24),
        };
        form.Controls.Add(message);
        if (hasIcon)
            form.Controls.Add(new PictureBox { Image = SystemIcons.Information.ToBitmap(), Size = new Size(32, 32), Location = new Point(24, 22) });

        var ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(88, 34),
            BackColor = Color.FromArgb(25, 118, 210),
            ForeColor = Color.White,
        };
        ok.FlatAppearance.BorderSize = 0;
        form.Controls.Add(ok);
        form.AcceptButton = ok;
        form.CancelButton = ok;

        var size = message.GetPreferredSize(new Size(420, 0));
        var width = Math.Max(320, message.Left + Math.Min(size.Width, 420) + 24);
        var textBottom = message.Top + Math.Max(size.Height, hasIcon ? 32 : 0);
        ok.Location = new Point(width - ok.Width - 20, textBottom + 24);
        form.ClientSize = new Size(width, ok.Bottom + 16);
        return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
    }
}
