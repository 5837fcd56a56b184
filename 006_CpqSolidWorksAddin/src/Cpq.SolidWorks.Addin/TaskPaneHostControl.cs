/*
 * WinForms control that fills its task pane window with a CaptureModelsPanel and matches its size
 * to a suitable ancestor window. When its handle is created it sizes itself, starts a 100 ms timer
 * repeating SyncToParent, and queues a panel refresh through SwDeferred. The timer is stopped and
 * disposed with the control, and each resize relayouts the panel.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cpq.SolidWorks.Addin
{
    /// <summary>Host-form вкладки SOLIDWORKS (Isolated Task Pane): весь CaptureModelsPanel внутри COM-окна.</summary>
    internal sealed class TaskPaneHostControl : UserControl
    {
        private readonly CaptureModelsPanel _panel;
        private readonly Timer _sizeTimer;
        /// <summary>
        /// Standard SetWindowPos flags: keep Z-order, do not activate, show the window.
        /// </summary>
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;

        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int x,
            int y,
            int cx,
            int cy,
            uint uFlags);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        public CaptureModelsPanel Panel => _panel;

        public TaskPaneHostControl()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(248, 250, 252);
            MinimumSize = new Size(240, 320);
            Size = new Size(360, 720);

            _panel = new CaptureModelsPanel { Dock = DockStyle.Fill };
            Controls.Add(_panel);

            _sizeTimer = new Timer { Interval = 100 };
            _sizeTimer.Tick += delegate(object? _, EventArgs __) { SyncToParent(); };
            HandleCreated += delegate(object? _, EventArgs __)
            {
                SyncToParent();
                _sizeTimer.Start();
                // The refresh runs later, when the control may already be disposed; the IsDisposed
                // check covers that.
                SwDeferred.Run(() =>
                {
                    if (!IsDisposed)
                    {
                        _panel.RefreshState();
                    }
                });
            };
            Disposed += delegate(object? _, EventArgs __)
            {
                try
                {
                    _sizeTimer.Stop();
                    _sizeTimer.Dispose();
                }
                catch
                {
                    // ignore
                }
            };
            Resize += delegate(object? _, EventArgs __)
            {
                _panel.PerformLayout();
            };
        }

        public void SetBuildStamp(string stamp)
        {
            _panel.SetBuildStamp(stamp);
        }

        /// <summary>
        /// Walks up at most five ancestors and uses the first whose client area is at least
        /// 180×200, resizing this window to fill it at 0,0. A 20×20 parent is passed over, and a
        /// 320×640 grandparent gives a 320×640 host. SetWindowPos is skipped if the size already
        /// matches; with no qualifying ancestor or a failed call the size stays unchanged.
        /// </summary>
        public void SyncToParent()
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                var child = Handle;
                for (var depth = 0; depth < 5; depth++)
                {
                    var parent = GetParent(child);
                    if (parent == IntPtr.Zero)
                    {
                        break;
                    }

                    if (!GetClientRect(parent, out var rect))
                    {
                        break;
                    }

                    var w = rect.Right - rect.Left;
                    var h = rect.Bottom - rect.Top;
                    if (w >= 180 && h >= 200)
                    {
                        if (Width != w || Height != h)
                        {
                            SetWindowPos(Handle, IntPtr.Zero, 0, 0, w, h, SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW);
                        }

                        return;
                    }

                    // SW часто отдаёт крошечный client rect контейнеру — берём размах окна выше
                    child = parent;
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
