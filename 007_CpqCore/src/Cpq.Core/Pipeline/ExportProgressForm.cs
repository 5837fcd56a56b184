/*
 * Shows export progress in a small fixed dialog: a bold stage line, a detail line and a 0–100 bar.
 * The dialog is also the IProgress sink the pipeline reports to. Report forwards to Apply. Apply
 * moves calls from other threads onto the form's thread with BeginInvoke and repaints at once, so
 * each update shows even while the UI thread stays busy.
 */
using System.Drawing;
using System.Windows.Forms;
using Cpq.Core.Models;

namespace Cpq.Core.Pipeline;

/// <summary>Окно хода экспорта .cpq в add-in: этап, подробности, полоса процентов.
/// Как IProgress показывает ход сразу: конвейер идёт в потоке UI, и Progress&lt;T&gt; донёс бы его лишь после закрытия окна.</summary>
public sealed class ExportProgressForm : Form, IProgress<ExportProgress>
{
    private readonly Label _stage;
    private readonly Label _detail;
    private readonly ProgressBar _bar;

    public ExportProgressForm()
    {
        Text = "Платформа CPQ · Экспорт .cpq";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // With no control box the title bar has no close button, so the user cannot dismiss the
        // dialog from there.
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 110);
        _stage = new Label { Location = new Point(16, 14), Size = new Size(388, 22), Font = new Font(Font, FontStyle.Bold) };
        _detail = new Label { Location = new Point(16, 40), Size = new Size(388, 22), AutoEllipsis = true };
        _bar = new ProgressBar { Location = new Point(16, 72), Size = new Size(388, 20), Minimum = 0, Maximum = 100 };
        Controls.AddRange(new Control[] { _stage, _detail, _bar });
    }

    public void Apply(ExportProgress p)
    {
        // Reports that arrive after the form is disposed are dropped instead of touching disposed
        // controls.
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            // Re-enters Apply on the form's thread; BeginInvoke queues the call and returns
            // without waiting for it.
            BeginInvoke(new Action(() => Apply(p)));
            return;
        }

        _stage.Text = p.Stage;
        _detail.Text = p.Detail ?? "";
        // Clamps into the bar's 0..100 range because ProgressBar rejects out-of-range values, e.g.
        // 130 → 100 and -5 → 0.
        _bar.Value = Math.Max(0, Math.Min(100, p.Percent));
        // Refresh paints synchronously; a busy UI thread would otherwise not process queued paint
        // messages until the work ends.
        Refresh();
    }

    void IProgress<ExportProgress>.Report(ExportProgress p) => Apply(p);
}
