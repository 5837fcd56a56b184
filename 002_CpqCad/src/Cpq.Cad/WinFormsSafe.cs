/*
 * Disposes controls after first clearing every TreeView in their subtree: check boxes, image lists
 * and nodes. Teardown swallows ObjectDisposedException and InvalidOperationException, and
 * DisposeChildren detaches all children from the parent before disposing each one.
 */
using System.Windows.Forms;

namespace Cpq.Cad;

/// <summary>Avoids "TreeView has detected reference loop" when disposing trees.</summary>
internal static class WinFormsSafe
{
    public static void DisposeChildren(Control? parent)
    {
        if (parent == null || parent.IsDisposed)
            return;
        // The children are copied to an array because Clear and Dispose would change the Controls
        // collection while it is being iterated.
        var kids = new Control[parent.Controls.Count];
        parent.Controls.CopyTo(kids, 0);
        parent.Controls.Clear();
        foreach (var c in kids)
            DisposeControl(c);
    }

    public static void DisposeControl(Control? control)
    {
        if (control == null)
            return;
        try
        {
            if (control.IsDisposed)
                return;
            PrepareForDispose(control);
            control.Dispose();
        }
        catch (ObjectDisposedException)
        {
            // already torn down
        }
        catch (InvalidOperationException)
        {
            // ignore failures during teardown
        }
    }

    private static void PrepareForDispose(Control root)
    {
        if (root.IsDisposed)
            return;
        // Recurses depth-first, so nested trees are emptied before any ancestor is disposed.
        foreach (Control child in root.Controls)
            PrepareForDispose(child);

        if (root is TreeView tv)
        {
            try
            {
                // Clearing runs between BeginUpdate and EndUpdate, and the catch calls EndUpdate
                // again so the tree is not left in update mode.
                tv.BeginUpdate();
                tv.CheckBoxes = false;
                tv.ImageList = null;
                tv.StateImageList = null;
                tv.Nodes.Clear();
                tv.EndUpdate();
            }
            catch
            {
                try { tv.EndUpdate(); } catch { /* ignore */ }
            }
        }
    }
}
