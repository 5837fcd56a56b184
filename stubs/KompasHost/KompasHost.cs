// Example host for the KOMPAS-3D stand-in (stubs/Kompas): loads the library Cpq.Kompas.Addin.dll the way
// KOMPAS loads an IKompasLibrary (InitLibrary, FillLibraryMenu, GetLibraryCommandState, RunLibraryCommand,
// BeginUnloadLibrary), opens a stand-in document and runs the library's menu commands. Nothing more.
// Usage: mono KompasHost.exe <model.m3d|model.a3d> [command id ...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Kompas.StandIn;
using KompasLibrary;

namespace KompasHost
{
    public sealed class HostWindow : Form, IKompasLibraryMenu
    {
        private readonly ToolStripMenuItem _libraryMenu;

        public HostWindow(string documentPath)
        {
            Text = "КОМПАС-3D (stand-in)";
            Width = 800;
            Height = 500;
            var menu = new MenuStrip();
            var libraries = new ToolStripMenuItem("Приложения");
            menu.Items.Add(libraries);
            Controls.Add(menu);
            MainMenuStrip = menu;

            var type = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cpq.Kompas.Addin.dll"))
                .GetExportedTypes().First(t => typeof(IKompasLibrary).IsAssignableFrom(t));
            Library = (IKompasLibrary)Activator.CreateInstance(type);
            _libraryMenu = new ToolStripMenuItem(Library.DisplayLibraryName);
            libraries.DropDownItems.Add(_libraryMenu);
            _libraryMenu.DropDownOpening += (_, _) =>
            {
                foreach (var item in _libraryMenu.DropDownItems.OfType<ToolStripMenuItem>())
                {
                    Library.GetLibraryCommandState((int)item.Tag, out var enable, out _);
                    item.Enabled = enable;
                    item.ToolTipText = Library.GetDisableReason((int)item.Tag);
                }
            };

            Kompas.MainWindowHandle = Handle.ToInt32();
            Loaded = Library.InitLibrary(Kompas) && Library.FillLibraryMenu(this);
            if (!string.IsNullOrEmpty(documentPath))
                Kompas.Documents.Open(documentPath, true, false);
            FormClosed += (_, _) => Library.BeginUnloadLibrary();
        }

        public KompasApplication Kompas { get; } = new KompasApplication();
        public IKompasLibrary Library { get; }
        public bool Loaded { get; }
        public ToolStripItemCollection Commands => _libraryMenu.DropDownItems;

        public bool AddMenuCommand(int Command, string Name)
        {
            var item = new ToolStripMenuItem(Name) { Tag = Command };
            item.Click += (_, _) => Run(Command);
            _libraryMenu.DropDownItems.Add(item);
            return true;
        }

        public bool AddSeparator()
        {
            _libraryMenu.DropDownItems.Add(new ToolStripSeparator());
            return true;
        }

        /// <summary>A menu click: KOMPAS runs a command only while the library reports it enabled.</summary>
        public int Run(int command)
        {
            Library.GetLibraryCommandState(command, out var enable, out _);
            return enable ? Library.RunLibraryCommand(command, 0) : 0;
        }

        [STAThread]
        private static void Main(string[] args)
        {
            using var window = new HostWindow(args.FirstOrDefault());
            window.Shown += (_, _) =>
            {
                foreach (var id in args.Skip(1))
                    window.Run(int.Parse(id));
            };
            Application.Run(window);
        }
    }
}
