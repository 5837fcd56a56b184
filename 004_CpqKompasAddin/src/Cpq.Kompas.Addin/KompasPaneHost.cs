/*
 * Keeps at most one floating tool window that hosts a CaptureModelsPanel, held in two static
 * fields. Show builds the window on first use or after it was disposed, places it near the right
 * edge of the screen under the cursor, and makes the Kompas main window its owner when there is
 * one. Later calls only show, raise and refresh the existing window. Close and the FormClosed
 * handler both clear the fields, so the next Show builds a new window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cpq.Kompas.Addin
{
    internal static class KompasPaneHost
    {
        private static Form _form;
        private static CaptureModelsPanel _panel;

        public static void Show()
        {
            if (_form == null || _form.IsDisposed)
            {
                _panel = new CaptureModelsPanel { Dock = DockStyle.Fill };
                _form = new Form
                {
                    Text = "Платформа CPQ · Захват",
                    Size = new Size(400, 660),
                    MinimumSize = new Size(360, 480),
                    StartPosition = FormStartPosition.Manual,
                    FormBorderStyle = FormBorderStyle.SizableToolWindow,
                    ShowInTaskbar = false,
                };
                // Example: a working area 1920 wide with top 0 places the 400-wide window at X =
                // 1920 − 400 − 24 = 1496, Y = 96.
                var area = Screen.FromPoint(Cursor.Position).WorkingArea;
                _form.Location = new Point(area.Right - _form.Width - 24, area.Top + 96);
                _form.Controls.Add(_panel);
                _form.FormClosed += (_, _) =>
                {
                    _form = null;
                    _panel = null;
                };

                var owner = KompasHost.MainWindow;
                if (owner != null)
                {
                    _form.Show(owner);
                }
                else
                {
                    _form.Show();
                }
            }
            else
            {
                _form.Show();
            }

            _form.BringToFront();
            try
            {
                _panel?.RefreshState();
            }
            catch
            {
                // ignore
            }
        }

        public static void Close()
        {
            try
            {
                _form?.Close();
            }
            catch
            {
                // ignore
            }

            _form = null;
            _panel = null;
        }
    }
}
