/*
 * Builds a throwaway modal form from the gallery shell parts, with one caption-and-textbox group
 * per field, and returns the typed texts only when the dialog closes with OK. TryGet and TryGetTwo
 * wrap Ask: a null result becomes false, with empty strings in the outputs.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cpq.UI;

/// <summary>Small modal prompt for one or two text values (gallery layout).</summary>
public static class SimpleInputDialog
{
    public static bool TryGet(IWin32Window? owner, string title, string caption, string initial, out string value, string okText = "OK")
    {
        var values = Ask(owner, title, okText, (caption, initial));
        value = values?[0] ?? "";
        return values != null;
    }

    public static bool TryGetTwo(IWin32Window? owner, string title, string caption1, string initial1, string caption2, string initial2,
        out string value1, out string value2, string okText = "OK")
    {
        var values = Ask(owner, title, okText, (caption1, initial1), (caption2, initial2));
        value1 = values?[0] ?? "";
        value2 = values?[1] ?? "";
        return values != null;
    }

    /// <summary>Shows the prompt; the typed values on OK, null on cancel or close.</summary>
    private static string[]? Ask(IWin32Window? owner, string title, string okText, params (string Caption, string Initial)[] fields)
    {
        using var form = new Form { Text = title };
        GalleryDialogShell.PrepareForm(form, GalleryDialogShell.DialogSize.Narrow);
        // PrepareForm set a minimum from the Narrow size. It is cleared so the smaller ClientSize
        // can apply, then reset to the new outer size. One field gives a 460×206 client area; two
        // fields give 460×262.
        form.MinimumSize = Size.Empty;
        form.ClientSize = new Size(460, 150 + 56 * fields.Length);
        form.MinimumSize = form.Size;
        form.ShowInTaskbar = false;

        var (host, body) = GalleryDialogShell.CreateFormBody();
        var boxes = new TextBox[fields.Length];
        // Each group writes its new TextBox into boxes[i] through the out parameter; the texts are
        // read back from there after the dialog closes.
        for (var i = 0; i < fields.Length; i++)
            body.Controls.Add(WorkspaceChrome.CreateFieldGroup(fields[i].Caption, out boxes[i], fields[i].Initial));

        var ok = WorkspaceChrome.PrimaryButton(okText, 100, 32);
        ok.DialogResult = DialogResult.OK;
        var cancel = WorkspaceChrome.SecondaryButton("Отмена", 100, 32);
        cancel.DialogResult = DialogResult.Cancel;
        // Enter triggers OK and Esc triggers Cancel. The buttons' DialogResult values close the
        // form with that result.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        GalleryDialogShell.Mount(form, GalleryDialogShell.CreateHeader(title), host, WorkspaceChrome.CreateDialogFooter(ok, cancel));
        // Selecting the first box's initial text on Shown lets typing replace it at once.
        form.Shown += (_, _) => boxes[0].SelectAll();

        var result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
        // The texts are read before the using block disposes the form.
        return result == DialogResult.OK ? boxes.Select(b => b.Text).ToArray() : null;
    }
}
