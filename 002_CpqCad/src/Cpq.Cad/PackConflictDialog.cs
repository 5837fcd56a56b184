/*
 * Shows a modal Yes/No/Cancel warning about a pack conflict and maps the user's answer to a
 * PackConflictChoice.
 */
using System.Windows.Forms;

namespace Cpq.Cad;

/// <summary>Blocking confirm when pull/push conflict detected.</summary>
public static class PackConflictDialog
{
    public static PackConflictChoice Ask(IWin32Window? owner, bool localDirty)
    {
        // localDirty changes only the wording, adding that unsaved local edits exist; Yes still
        // means pull and No still means push.
        var msg = localDirty
            ? "Конфликт pack: на сервере новее, локально есть несохранённые правки.\n\n" +
              "Да = Pull (взять сервер)\nНет = Push (отправить локальное)\nОтмена = ничего не делать"
            : "На сервере новее локального pack.\n\nДа = Pull с сервера\nНет = Push локального\nОтмена = ничего не делать";

        // With an owner the box is modal to that window; without one, the ownerless overload is
        // used.
        var r = owner == null
            ? MessageBox.Show(msg, "Платформа CPQ · CAD", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning)
            : MessageBox.Show(owner, msg, "Платформа CPQ · CAD", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

        // Any result other than Yes or No, including closing the box, becomes Cancel.
        if (r == DialogResult.Yes) return PackConflictChoice.Pull;
        if (r == DialogResult.No) return PackConflictChoice.Push;
        return PackConflictChoice.Cancel;
    }
}
