// Stand-in for the SolidWorks application object (ISldWorks) with its CommandManager, command groups,
// ribbon tabs and task panes. It keeps what the add-in hands it (the callback object, the command items
// with their callback names) and invokes a command by name as SolidWorks does on a click (RunCommand).
// Documents are the stand-in's own JSON model files (SwDocument.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public sealed class SwApp : SldWorks
    {
        private readonly List<SwDoc> _open = new List<SwDoc>();
        private SwDoc _active;

        public object Callbacks { get; private set; }
        public int Cookie { get; private set; }
        public SwCommandManager Commands { get; } = new SwCommandManager();
        public List<SwTaskpaneView> TaskPanes { get; } = new List<SwTaskpaneView>();

        /// <summary>
        /// ModuleHandle is ignored; the callback object and cookie are only stored, and RunCommand
        /// later calls methods on that object by reflection.
        /// </summary>
        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie)
        {
            Callbacks = AddinCallbacks;
            this.Cookie = Cookie;
            return true;
        }

        /// <summary>
        /// Any cookie gives the one shared command manager.
        /// </summary>
        public CommandManager GetCommandManager(int Cookie) => Commands;

        public TaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip)
        {
            var view = new SwTaskpaneView(this, ToolTip);
            TaskPanes.Add(view);
            return view;
        }

        public ModelDoc2 IActiveDoc2 => _active;
        public object ActiveDoc => _active;

        /// <summary>
        /// Type and Options are ignored: the document's kind comes from its file, and a document
        /// that is already open is handed back again.
        /// </summary>
        public ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings)
        {
            var doc = Find(FileName);
            if (doc == null)
            {
                if (!File.Exists(FileName)) { Errors = 2; return null; } // swFileNotFoundError
                try { doc = SwDoc.Load(FileName, this); }
                catch { Errors = 1; return null; } // swGenericError
                _open.Add(doc);
            }
            if (!string.IsNullOrEmpty(Configuration)) doc.ShowConfiguration2(Configuration);
            _active = doc;
            return doc;
        }

        public void CloseDoc(string Name)
        {
            var doc = Find(Name);
            if (doc == null) return;
            _open.Remove(doc);
            if (_active == doc) _active = _open.LastOrDefault();
        }

        public ModelDoc2 GetOpenDocument(string DocName) => Find(DocName);
        public ModelDoc2 IGetOpenDocumentByName2(string DocumentName) => Find(DocumentName);

        private SwDoc Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return _open.FirstOrDefault(d => SamePath(d.PathName, name))
                   ?? _open.FirstOrDefault(d => string.Equals(d.Title, name, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool SamePath(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>What a click on a command does: ask its enable method, then call its callback by name.</summary>
        public bool RunCommand(string callback)
        {
            var item = Commands.Groups.SelectMany(g => g.Items).FirstOrDefault(i => i.Callback == callback)
                       ?? throw new InvalidOperationException("no command with callback " + callback);
            var type = Callbacks.GetType();
            if (!string.IsNullOrEmpty(item.EnableMethod)
                && Convert.ToInt32(type.GetMethod(item.EnableMethod).Invoke(Callbacks, null)) == 0)
                return false;
            type.GetMethod(callback).Invoke(Callbacks, null);
            return true;
        }
    }

    public sealed class SwCommandManager : CommandManager
    {
        public List<SwCommandGroup> Groups { get; } = new List<SwCommandGroup>();
        public List<SwCommandTab> Tabs { get; } = new List<SwCommandTab>();

        public CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors)
        {
            if (Groups.Any(g => g.UserId == UserID)) { Errors = 1; return null; }
            var group = new SwCommandGroup(this, UserID, Title);
            Groups.Add(group);
            Errors = 0;
            return group;
        }

        public int RemoveCommandGroup2(int UserId, bool RuntimeOnly) => Groups.RemoveAll(g => g.UserId == UserId) > 0 ? 0 : 1;

        public CommandTab GetCommandTab(int DocType, string Name) => Tabs.FirstOrDefault(t => t.DocType == DocType && t.Name == Name);

        public CommandTab AddCommandTab(int DocType, string Name)
        {
            if (GetCommandTab(DocType, Name) != null) return null;
            var tab = new SwCommandTab { DocType = DocType, Name = Name };
            Tabs.Add(tab);
            return tab;
        }

        public bool RemoveCommandTab(CommandTab Tab) => Tabs.Remove(Tab as SwCommandTab);

        internal bool IsCommandId(int id) => Groups.Any(g => g.Items.Any(i => i.CommandId == id));
    }

    public sealed class SwCommandItem
    {
        public string Name, Callback, EnableMethod;
        public int UserId, CommandId = -1;
    }

    public sealed class SwCommandGroup : CommandGroup
    {
        private readonly SwCommandManager _manager;
        public int UserId { get; }
        public string Title { get; }
        public List<SwCommandItem> Items { get; } = new List<SwCommandItem>();

        internal SwCommandGroup(SwCommandManager manager, int userId, string title) { _manager = manager; UserId = userId; Title = title; }

        public string SmallIconList { get; set; }
        public string LargeIconList { get; set; }
        public string SmallMainIcon { get; set; }
        public string LargeMainIcon { get; set; }
        public object IconList { get; set; }
        public object MainIconList { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }

        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            Items.Add(new SwCommandItem { Name = Name, Callback = CallbackFunction, EnableMethod = EnableMethod, UserId = UserID });
            return Items.Count - 1;
        }

        /// <summary>Command ids are handed out on activation, as in SolidWorks.</summary>
        public bool Activate()
        {
            // Ids follow a fixed formula, unlike SolidWorks, which assigns its own: group 5 with
            // item 2 gets 502.
            foreach (var item in Items) item.CommandId = UserId * 100 + item.UserId;
            return true;
        }

        public int get_CommandID(int UserID) => Items.FirstOrDefault(i => i.UserId == UserID)?.CommandId ?? -1;
    }

    public sealed class SwCommandTab : CommandTab
    {
        public int DocType { get; set; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public List<int[]> Boxes { get; } = new List<int[]>();

        public CommandTabBox AddCommandTabBox() => new SwCommandTabBox(this);

        private sealed class SwCommandTabBox : CommandTabBox
        {
            private readonly SwCommandTab _tab;
            public SwCommandTabBox(SwCommandTab tab) { _tab = tab; }

            public bool AddCommands(object CommandIDs, object TextType)
            {
                if (!(CommandIDs is int[] ids) || !(TextType is int[] types) || ids.Length != types.Length || ids.Any(id => id < 0))
                    return false;
                _tab.Boxes.Add(ids);
                return true;
            }
        }
    }

    /// <summary>Task pane: the add-in's window (found by its handle) is shown in a tool window of its own.</summary>
    public sealed class SwTaskpaneView : TaskpaneView
    {
        private readonly SwApp _app;
        public string ToolTip { get; }
        public Control Content { get; private set; }
        public Form Window { get; private set; }

        internal SwTaskpaneView(SwApp app, string toolTip) { _app = app; ToolTip = toolTip; }

        /// <summary>
        /// Unlike SolidWorks, which docks the window in its task pane, the control is moved into a
        /// separate floating tool window that ShowView then shows; a handle not owned by a WinForms
        /// control gives false.
        /// </summary>
        public bool DisplayWindowFromHandlex64(long Handle)
        {
            Content = Control.FromHandle(new IntPtr(Handle));
            if (Content == null) return false;
            Window = new Form { Text = ToolTip, Width = 380, Height = 720, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false };
            Window.Controls.Add(Content);
            return true;
        }

        public bool ShowView()
        {
            if (Window == null || Window.IsDisposed) return false;
            Window.Show();
            return true;
        }

        public bool DeleteView()
        {
            _app.TaskPanes.Remove(this);
            if (Window != null && !Window.IsDisposed)
            {
                Window.Controls.Clear();
                Window.Dispose();
            }
            Window = null;
            Content = null;
            return true;
        }
    }
}
