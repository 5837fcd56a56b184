// Example host: plays T-FLEX CAD's part for the Платформа CPQ plug-in (T-FLEX CAD can't be had here).
// It loads the plug-in as T-FLEX does, opens a stand-in document and presses the named commands.
// usage: mono TFlexHost.exe <document.grb> [command ...]   e.g. sample.grb "Захват модели" "Экспорт .cpq"
using Cpq.TFlex.Addin;

var plugin = new CpqTFlexPluginFactory().CreateInstance();
plugin.Load();
Console.WriteLine(plugin.ToolbarCaption + ": " + string.Join(", ", plugin.Commands.Values));
if (args.Length == 0 || TFlex.Application.OpenDocument(args[0]) == null)
{
    Console.Error.WriteLine("usage: TFlexHost <document> [command ...]");
    return 2;
}
foreach (var name in args.Skip(1))
{
    var id = plugin.Commands.FirstOrDefault(c => c.Value == name).Key;
    Console.WriteLine("> " + name);
    plugin.RunCommand(id);
}
return 0;
