/*
 * Defers UI work out of SolidWorks command callbacks. Run posts the action to a hidden control's
 * message loop, which starts a one-shot 100 ms WinForms timer that runs it through Safe. Safe
 * shows any exception in a message box, then re-registers the connected add-in as callback target
 * from SolidWorksHost and SwAddin.AliveInstance. If the pump has no handle or posting throws, the
 * action runs at once on the calling thread.
 */
using System;
using System.Windows.Forms;

namespace Cpq.SolidWorks.Addin
{
    /// <summary>Отложить выполнение на WinForms message pump (вне вызова CommandManager).</summary>
    internal static class SwDeferred
    {
        /// <summary>
        /// Created lazily on the thread of the first call; BeginInvoke runs delegates on the thread
        /// owning its handle.
        /// </summary>
        private static Control? _pump;

        public static void Run(Action action)
        {
            if (action == null)
            {
                return;
            }

            try
            {
                var pump = EnsurePump();
                if (pump.IsHandleCreated)
                {
                    pump.BeginInvoke(new Action(delegate()
                    {
                        // Adds a 100 ms wait after the posted message is handled; stopped and
                        // disposed on the first tick, so the action runs once.
                        var timer = new Timer { Interval = 100 };
                        timer.Tick += delegate(object? _, EventArgs __)
                        {
                            timer.Stop();
                            timer.Dispose();
                            Safe(action);
                        };
                        timer.Start();
                    }));
                }
                else
                {
                    Safe(action);
                }
            }
            catch
            {
                Safe(action);
            }
        }

        private static readonly object Gate = new object();

        private static void Safe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                try { MessageBox.Show(ex.Message, "Платформа CPQ · CAD", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { /* ignore */ }
            }
            finally
            {
                // COM-коллбэки меню могут обнулить callback; модальные окна и таймеры — восстановим до dispose addin.
                try
                {
                    var sw = SolidWorksHost.App;
                    var addin = SwAddin.AliveInstance;
                    // Skipped once the add-in is disconnected (no app, instance or cookie).
                    if (sw != null && addin != null && SolidWorksHost.Cookie != 0)
                    {
                        sw.SetAddinCallbackInfo2(0, addin, SolidWorksHost.Cookie);
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Recreated under Gate when disposed or without a handle; reading Handle forces the window
        /// into existence so BeginInvoke can target it.
        /// </summary>
        private static Control EnsurePump()
        {
            lock (Gate)
            {
                if (_pump != null && !_pump.IsDisposed && _pump.IsHandleCreated)
                {
                    return _pump;
                }

                _pump = new Control();
                _ = _pump.Handle;
                return _pump;
            }
        }
    }
}
