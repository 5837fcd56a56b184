/*
 * Checks desktop UI helpers: entry-page lookup, the Electron launcher when no runtime is present,
 * the two input dialogs, and initial splitter sizing. Each dialog test arms a WinForms timer
 * before making the modal call, so the tick runs inside the dialog's message loop. The tick fills
 * the text boxes and clicks a button found by its caption. All of this runs on an STA thread, and
 * any exception from that thread is rethrown to the test.
 */
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Cpq.UI;
using Xunit;

namespace Cpq.Tests;

public class UiTests
{
    [Fact]
    public void DesktopShellAssets_FindsEntryPageNextToProgram_AndMissesAbsentOne()
    {
        // The page is written into Assets/desktop-shell under the test output folder, and the
        // resolver must return exactly that file.
        var dir = Path.Combine(AppContext.BaseDirectory, "Assets", "desktop-shell");
        Directory.CreateDirectory(dir);
        var page = Path.Combine(dir, "uitest-app.html");
        File.WriteAllText(page, "<html></html>");
        try
        {
            Assert.True(DesktopShellAssets.TryResolveEntryHtml("uitest-app", out var found));
            Assert.Equal(Path.GetFullPath(page), Path.GetFullPath(found));
            Assert.False(DesktopShellAssets.TryResolveEntryHtml("uitest-missing", out var missing));
            // A miss leaves the out value as an empty string, not null.
            Assert.Equal("", missing);
        }
        finally
        {
            File.Delete(page);
        }
    }

    [Fact]
    public void ElectronLauncher_AnswersFalse_WhenNoRuntimeBesideProgram()
    {
        // The test needs no electron-runtime folder in the output. If one is ever copied there,
        // this precondition fails first.
        Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, "electron-runtime")));
        Assert.False(CpqElectronLauncher.TryLaunch("viewer"));
    }

    [Fact]
    public void SimpleInputDialog_ReturnsTypedValuesOnOk_AndFalseOnCancel()
    {
        var ok = false;
        string first = "", second = "";
        OnStaThread(() =>
        {
            Drive(form =>
            {
                var boxes = Descendants(form).OfType<TextBox>().ToList();
                boxes[0].Text = "door-42";
                boxes[1].Text = "Дверь";
                Button(form, "Создать").PerformClick();
            });
            ok = SimpleInputDialog.TryGetTwo(null, "Новый проект", "Project Id", "p", "Название", "", out first, out second, "Создать");
        });
        Assert.True(ok);
        Assert.Equal(("door-42", "Дверь"), (first, second));

        var cancelled = true;
        string value = "x";
        OnStaThread(() =>
        {
            Drive(form =>
            {
                Descendants(form).OfType<TextBox>().First().Text = "typed";
                Button(form, "Отмена").PerformClick();
            });
            cancelled = !SimpleInputDialog.TryGet(null, "Переименовать", "Имя", "old", out value);
        });
        Assert.True(cancelled);
        // Cancel yields false and an empty value, even though text was typed and the initial value
        // was "old".
        Assert.Equal("", value);
    }

    [Fact]
    public void SplitLayout_StartsAtTheDistance_OrSharesTheRoomWhenTooSmall()
    {
        using var wide = new Form { ClientSize = new System.Drawing.Size(1000, 600) };
        var rules = SplitLayout.Create(Orientation.Vertical, panel1MinSize: 220, panel2MinSize: 140, initialDistance: 320);
        wide.Controls.Add(rules);
        // At 1000 pixels wide, both minimums (220 + 140) fit, so the requested 320 is kept
        // unchanged.
        Assert.Equal((320, 220, 140), (rules.SplitterDistance, rules.Panel1MinSize, rules.Panel2MinSize));

        using var low = new Form { ClientSize = new System.Drawing.Size(800, 406) };
        var tasks = SplitLayout.Create(Orientation.Horizontal, 420, 160, 200);
        low.Controls.Add(tasks);
        // The combined minimums 420 + 160 = 580 exceed the room available, so the expected
        // distance scales panel1's minimum by 400/580: 168000 / 580 = 289 in integer math. The 400
        // is the usable height the test expects from a 406-pixel client area.
        Assert.Equal(400 * 420 / 580, tasks.SplitterDistance);
    }

    /// <summary>Acts on the dialog once it is open (a WinForms timer ticks inside its modal loop).</summary>
    private static void Drive(Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (form == null)
                return;
            // The timer is disposed before acting, so the action runs only once even if the modal
            // loop keeps pumping ticks.
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    private static Button Button(Control root, string text) =>
        Descendants(root).OfType<Button>().Single(b => b.Text == text);

    private static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    private static void OnStaThread(Action body)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The 30-second limit stops a dialog that never closes from hanging the test run.
        Assert.True(thread.Join(TimeSpan.FromSeconds(30)), "dialog did not close");
        if (error != null)
            throw error;
    }
}
