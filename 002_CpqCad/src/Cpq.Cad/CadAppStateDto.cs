/*
 * Snapshot of the app's project flag, chip text, active tab and status.
 */
namespace Cpq.Cad;

internal sealed class CadAppStateDto
{
    public bool ProjectOpen { get; set; }
    public string ProjectChip { get; set; } = "";
    public string ActiveTab { get; set; } = "project";
    public string Status { get; set; } = "";
}
