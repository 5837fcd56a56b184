// Stand-in for the MaterialSurface WinForms library (not served by any registry here).
using System.Drawing;
using System.Windows.Forms;

namespace MaterialSurface;

public class MaterialCard : Panel { public enum CardStyle { OutlinedCard } public Color CardColor { get; set; } public CardStyle Style { get; set; } public int Radius { get; set; } public int ShawdowDepth { get; set; } }
public class MaterialProgressbar : Control { public Color PrimaryColor { get; set; } public bool IsIndetermine { get; set; } }
public enum Buttons { OK, Ok = OK }
public static class Dialog { public static DialogResult Show(IWin32Window owner, string text, string caption, Buttons buttons, bool hasIcon = false) => DialogResult.OK; }
public static class Snackbar { public static void MakeSnackbar(Form form, string text, string action, float duration = 2f, int style = 0) {} }
