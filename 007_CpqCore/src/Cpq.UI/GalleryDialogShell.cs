/*
 * Builds the standard dialog layout in steps the caller runs in order: PrepareForm sizes and
 * colours the form, CreateHeader and CreateFormBody build the parts, and Mount docks them into the
 * form. The body is a FormStack, a top-down flow panel that rewrites each child's width on every
 * layout, so fields stretch with the dialog. Mount relies on the WinForms docking rule that, among
 * the docked controls, the one added last is placed first.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cpq.UI;

/// <summary>Gallery dialog layout: header on top, form body in the middle, footer (and status) at the bottom.</summary>
public static class GalleryDialogShell
{
    public enum DialogSize { Small, Narrow, Standard, Form }

    public static void PrepareForm(Form form, DialogSize size = DialogSize.Standard)
    {
        // Client-area sizes are in pixels; Standard and any unnamed value get 660×620.
        form.ClientSize = size switch
        {
            DialogSize.Small => new Size(720, 560),
            DialogSize.Narrow => new Size(520, 620),
            DialogSize.Form => new Size(580, 660),
            _ => new Size(660, 620),
        };
        // The minimum is three quarters of the outer size, borders included, read after ClientSize
        // is set. For example, an outer width of 680 gives a minimum width of 510.
        form.MinimumSize = new Size(form.Width * 3 / 4, form.Height * 3 / 4);
        form.FormBorderStyle = FormBorderStyle.Sizable;
        form.StartPosition = FormStartPosition.CenterParent;
        form.MinimizeBox = false;
        form.MaximizeBox = false;
        form.BackColor = CpqTheme.Background;
        form.Font = CpqTheme.UiFont;
    }

    public static Control CreateHeader(string title, string? subtitle = null)
    {
        // Padding 12 + 10 plus the 30 px title needs 52, which fits in 56. A subtitle adds its 20
        // px label, giving 72.
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = string.IsNullOrEmpty(subtitle) ? 56 : 72,
            BackColor = CpqTheme.Surface,
            Padding = new Padding(24, 12, 24, 10),
        };
        header.Paint += (_, e) => CpqTheme.DrawBottomLine(e.Graphics, header);
        // The subtitle is added before the title. Both dock to Top, so the title, added later, is
        // placed first and ends up above the subtitle.
        if (!string.IsNullOrEmpty(subtitle))
            header.Controls.Add(new Label
            {
                Text = subtitle,
                Dock = DockStyle.Top,
                Height = 20,
                Font = CpqTheme.StatusFont,
                ForeColor = CpqTheme.Muted,
                AutoEllipsis = true,
            });
        header.Controls.Add(new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = 30,
            Font = CpqTheme.TitleFont,
            ForeColor = CpqTheme.Primary,
            AutoEllipsis = true,
        });
        return header;
    }

    /// <summary>
    /// Padded host plus a top-down stack; every control added to the stack takes the stack's width.
    /// <paramref name="scroll"/> lets a long form scroll instead of clipping.
    /// </summary>
    public static (Control host, FlowLayoutPanel body) CreateFormBody(bool scroll = false)
    {
        // Without scrolling, the host's right padding of 8 plus the stack's 16 matches the 24 on
        // the left. With scrolling, the scroll-bar reserve in FormStack takes the place of the 16.
        var host = new Panel { Dock = DockStyle.Fill, BackColor = CpqTheme.Background, Padding = new Padding(24, 16, 8, 8) };
        var body = new FormStack { Dock = DockStyle.Fill, AutoScroll = scroll, Padding = new Padding(0, 0, scroll ? 0 : 16, 0) };
        host.Controls.Add(body);
        return (host, body);
    }

    /// <summary>Docks header, body, optional status line and footer into <paramref name="form"/>.</summary>
    public static void Mount(Form form, Control header, Control body, Control footer, Control? status = null)
    {
        // Suspending layout turns the four docking changes into one layout pass when layout
        // resumes.
        form.SuspendLayout();
        body.Dock = DockStyle.Fill;
        header.Dock = DockStyle.Top;
        footer.Dock = DockStyle.Bottom;
        // The body is added first so it is docked last and fills what the other parts leave. The
        // footer is added after the status line, so the footer takes the bottom edge and the
        // status sits just above it.
        form.Controls.Add(body);
        if (status != null)
        {
            status.Dock = DockStyle.Bottom;
            form.Controls.Add(status);
        }
        form.Controls.Add(footer);
        form.Controls.Add(header);
        form.ResumeLayout(true);
    }

    private sealed class FormStack : FlowLayoutPanel
    {
        public FormStack()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            BackColor = CpqTheme.Background;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            // Room for the vertical scroll bar is kept whether or not it shows, so widths do not jump.
            var width = ClientSize.Width - Padding.Horizontal - (AutoScroll ? SystemInformation.VerticalScrollBarWidth + 4 : 0);
            // Widths are set before base.OnLayout places the controls, so the flow already sees
            // the final sizes.
            foreach (Control c in Controls)
            {
                // Example: with a client width of 400, AutoScroll on (right padding 0) and a 17 px
                // scroll bar, width is 400 - 21 = 379. A child with no horizontal margin gets 379.
                // The result never falls below 40.
                var w = Math.Max(40, width - c.Margin.Horizontal);
                // Auto-sized labels get only a maximum width, so they wrap. A maximum height of 0
                // means no limit, so AutoSize still grows their height.
                if (c is Label { AutoSize: true })
                {
                    // The equality checks avoid resetting a size on every pass, since setting a
                    // size can request another layout.
                    if (c.MaximumSize.Width != w)
                        c.MaximumSize = new Size(w, 0);
                }
                else if (c.AutoSize)
                {
                    // Other auto-sized controls get equal minimum and maximum widths, which pins
                    // their width while AutoSize still decides their height.
                    if (c.MinimumSize.Width != w)
                        (c.MinimumSize, c.MaximumSize) = (new Size(w, 0), new Size(w, 0));
                }
                else if (c.Width != w)
                    c.Width = w;
            }
            base.OnLayout(levent);
        }
    }
}
