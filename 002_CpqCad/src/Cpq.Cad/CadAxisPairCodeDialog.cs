/*
 * Prompts the user for a pairing code and returns the entered text, which may be empty, or null
 * when the dialog is cancelled.
 */
using System.Windows.Forms;
using Cpq.UI;

namespace Cpq.Cad
{
    public static class CadAxisPairCodeDialog
    {
        public static string? Ask(IWin32Window owner)
        {
            if (!SimpleInputDialog.TryGet(
                    owner,
                    "Код привязки",
                    "Код из ЛК. Пусто допустимо только на localhost (legacy).",
                    "",
                    out string value,
                    "OK"))
                return null;

            return value;
        }
    }
}
