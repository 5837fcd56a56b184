/*
 * Shows Material snackbars and dialogs for a host control, resolving it to its form first; when
 * there is no live form, the message is dropped silently.
 */
using MaterialSurface;

namespace Cpq.Cad;

/// <summary>Material dialogs and snackbars instead of the native MessageBox.</summary>
internal static class UiMsg
{
    private static Form? ResolveForm(Control? host)
    {
        // A Form host is used as is; any other control yields its containing form, and a disposed
        // form counts as none.
        var form = host as Form ?? host?.FindForm();
        return form is { IsDisposed: false } ? form : null;
    }

    public static void Snack(Control? host, string message, string action = "", float duration = 2f)
    {
        if (ResolveForm(host) is not { } form)
            return;
        Snackbar.MakeSnackbar(form, message, action, duration);
    }

    public static void Alert(Control? host, string message, string title = "Платформа CPQ · CAD")
    {
        if (ResolveForm(host) is not { } owner)
            return;
        Dialog.Show(owner, message, title, Buttons.Ok, true);
    }
}
