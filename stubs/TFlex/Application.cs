// Stand-in for the T-FLEX CAD .NET API (TFlexAPI): the application object and the plug-in base
// classes that T-FLEX loads. T-FLEX CAD can't be had here; a host program (stubs/TFlexHost) plays its part.
using TFlex.Model;

namespace TFlex
{
    public static class Application
    {
        private static readonly List<Document> Open = new List<Document>();

        /// <summary>Активный документ: последний открытый.</summary>
        public static Document ActiveDocument => Open.LastOrDefault();

        public static Document OpenDocument(string fileName)
        {
            var full = Path.GetFullPath(fileName);
            var doc = Open.FirstOrDefault(d => string.Equals(d.FileName, full, StringComparison.OrdinalIgnoreCase));
            if (doc != null)
                return doc;
            if (!File.Exists(full))
                return null;
            doc = Document.Open(full);
            Open.Add(doc);
            return doc;
        }

        internal static void Forget(Document document) => Open.Remove(document);
    }

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(int commandId) { CommandID = commandId; }
        public int CommandID { get; }
        public Document Document => Application.ActiveDocument;
    }

    public abstract class PluginFactory
    {
        public abstract Plugin CreateInstance();
        public abstract Guid ID { get; }
        public abstract string Name { get; }
    }

    public abstract class Plugin
    {
        private readonly Dictionary<int, string> _commands = new Dictionary<int, string>();

        protected Plugin(PluginFactory factory) { Factory = factory; }

        public PluginFactory Factory { get; }
        public IReadOnlyDictionary<int, string> Commands => _commands;
        public string ToolbarCaption { get; private set; }

        protected virtual void OnInitialize() { }
        protected virtual void OnCreateTools() { }
        protected virtual void OnCommand(CommandEventArgs args) { }

        protected void RegisterCommand(int id, string prompt) => _commands[id] = prompt;
        protected void CreateToolbar(string caption, int[] commandIds) => ToolbarCaption = caption;

        /// <summary>What T-FLEX does when it loads the plug-in.</summary>
        public void Load()
        {
            OnInitialize();
            OnCreateTools();
        }

        /// <summary>What T-FLEX does when the user presses a command button.</summary>
        public void RunCommand(int id) => OnCommand(new CommandEventArgs(id));
    }
}
