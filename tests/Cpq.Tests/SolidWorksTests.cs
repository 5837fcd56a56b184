using System.IO;
using System.Windows.Forms;
using Cpq.SolidWorks.Addin;
using Microsoft.Win32;
using SolidWorksHost;
using Xunit;

namespace Cpq.Tests;

/// <summary>SolidWorks add-in jobs, run through the example host (stubs/SolidWorksHost) and the SolidWorks stand-in.</summary>
[Collection("SolidWorks")]
public sealed class SolidWorksTests : IDisposable
{
    private const string AddinKey = SwHostSession.AddinsKey + @"\{B4D2E3F1-8C32-4E66-AF21-21D2DF200002}";
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "cpq-sw-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    private readonly SwHostSession _host = new();

    public SolidWorksTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_tmp, "appdata"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(_tmp, "appdata"));
        var samples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples");
        Directory.CreateDirectory(Path.Combine(_tmp, "models"));
        foreach (var file in Directory.GetFiles(samples))
            File.Copy(file, Model(Path.GetFileName(file)));
        SwHostSession.Register(typeof(SwAddin), true);
    }

    public void Dispose()
    {
        if (_host.Addin != null) _host.Disconnect();
        SwHostSession.Register(typeof(SwAddin), false);
        try { Directory.Delete(_tmp, true); } catch { }
    }

    private string Model(string name) => Path.Combine(_tmp, "models", name);

    [Fact]
    public void ConnectAndDisconnect_AddCommandsRibbonTaskPane_RegistrationKeys()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(AddinKey))
            Assert.Equal(1, key?.GetValue(null));
        Assert.True(_host.Connect(typeof(SwAddin).Assembly));

        var group = Assert.Single(_host.App.Commands.Groups);
        Assert.Equal(new[] { "OnExport", "OnViewer", "OnCapture", "OnProject", "OnApply", "OnQueue", "OnApplyFile", "OnData" },
            group.Items.Select(i => i.Callback));
        Assert.All(group.Items, i => Assert.Equal("EnableAlways", i.EnableMethod));
        Assert.Equal(new[] { 1, 2, 3 }, _host.App.Commands.Tabs.Select(t => t.DocType));
        Assert.All(_host.App.Commands.Tabs, t => Assert.Equal(new[] { 3, 3, 2 }, t.Boxes.Select(b => b.Length)));
        var pane = Assert.Single(_host.App.TaskPanes);
        Assert.IsType<CaptureModelsPanel>(pane.Content.Controls[0]);

        Assert.True(_host.Disconnect());
        Assert.Empty(_host.App.Commands.Groups);
        Assert.Empty(_host.App.Commands.Tabs);
        Assert.Empty(_host.App.TaskPanes);
        SwHostSession.Register(typeof(SwAddin), false);
        Assert.Null(Registry.CurrentUser.OpenSubKey(AddinKey));
        Assert.Null(Registry.LocalMachine.OpenSubKey(AddinKey));
    }
}
