namespace Cpq.Cad;

/// <summary>
/// States passed by ConnectionMonitor to MainForm, which forwards them to the open settings form.
/// </summary>
public enum ConnectionState
{
    Disconnected,
    LocalStub,
    Online,
    Offline
}

public enum PackConflictChoice
{
    Pull,
    Push,
    Cancel
}
