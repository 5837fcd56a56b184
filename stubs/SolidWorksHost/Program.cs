// Example host for the SolidWorks add-in (SolidWorks itself can't be had here). It does what SolidWorks
// does with an add-in and no more: finds it under HKCU\SOFTWARE\SolidWorks\Addins, creates it, calls
// ConnectToSW with the stand-in application, opens documents, calls command callbacks by name as a click
// does, and calls DisconnectFromSW. Usage:
//   SolidWorksHost.exe [--register] [--unregister] [model.sldprt|.sldasm|.slddrw ...] [OnExport|OnCapture|... ...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;
using SolidWorks.StandIn;

namespace SolidWorksHost
{
    public sealed class SwHostSession
    {
        public const int Cookie = 1;
        public const string AddinsKey = @"SOFTWARE\SolidWorks\Addins";
        public SwApp App { get; } = new SwApp();
        public ISwAddin Addin { get; private set; }

        /// <summary>What regasm /codebase does: runs the add-in's [ComRegisterFunction] or [ComUnregisterFunction].</summary>
        public static void Register(Type addinType, bool register)
        {
            var attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            addinType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .First(m => m.IsDefined(attribute, false)).Invoke(null, new object[] { addinType });
        }

        /// <summary>SolidWorks start: an add-in whose key holds 1 is created by its CLSID and connected.</summary>
        public bool Connect(Assembly addinAssembly)
        {
            using var addins = Registry.CurrentUser.OpenSubKey(AddinsKey);
            // Connects only the first enabled add-in it can create and stops, unlike SolidWorks,
            // which loads every enabled add-in.
            foreach (var clsid in addins?.GetSubKeyNames() ?? new string[0])
            {
                using var key = addins.OpenSubKey(clsid);
                if (!Equals(key?.GetValue(null), 1)) continue;
                var type = addinAssembly.GetTypes().FirstOrDefault(t => t.IsClass && string.Equals("{" + t.GUID + "}", clsid, StringComparison.OrdinalIgnoreCase));
                if (type == null) continue;
                Addin = (ISwAddin)Activator.CreateInstance(type);
                var connected = Addin.ConnectToSW(App, Cookie);
                Pump();
                return connected;
            }
            return false;
        }

        public ModelDoc2 Open(string path)
        {
            int errors = 0, warnings = 0;
            var ext = Path.GetExtension(path).ToLowerInvariant();
            var type = ext == ".sldasm" ? 2 : ext == ".slddrw" ? 3 : 1;
            var doc = App.OpenDoc6(Path.GetFullPath(path), type, 1, "", ref errors, ref warnings);
            Pump();
            return doc;
        }

        public bool Run(string callback)
        {
            var ran = App.RunCommand(callback);
            Pump();
            return ran;
        }

        public bool Disconnect()
        {
            var ok = Addin.DisconnectFromSW();
            Addin = null;
            Pump();
            return ok;
        }

        /// <summary>Lets deferred work and timers of the add-in run, as SolidWorks' message loop does.</summary>
        public static void Pump(int rounds = 10)
        {
            // Pumps a fixed number of rounds, unlike SolidWorks' continuous message loop; add-in
            // work deferred past about 200 ms (10 × 20 ms) waits for the next call.
            for (var i = 0; i < rounds; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public string Describe()
        {
            var cm = App.Commands;
            return string.Join(Environment.NewLine,
                cm.Groups.Select(g => $"command group {g.UserId} «{g.Title}»: {string.Join(", ", g.Items.Select(i => i.Name + " → " + i.Callback))}")
                    .Concat(cm.Tabs.Select(t => $"ribbon tab «{t.Name}» doc type {t.DocType}: {t.Boxes.Count} boxes"))
                    .Concat(App.TaskPanes.Select(p => $"task pane «{p.ToolTip}»: {p.Content?.Controls.Cast<Control>().FirstOrDefault()?.GetType().Name}"))
                    .DefaultIfEmpty("no command groups, tabs or task panes"));
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var addinType = typeof(Cpq.SolidWorks.Addin.SwAddin);
            if (args.Contains("--register")) SwHostSession.Register(addinType, true);

            var host = new SwHostSession();
            if (!host.Connect(addinType.Assembly))
            {
                Console.WriteLine("add-in not registered or ConnectToSW failed (run with --register)");
                return 1;
            }
            Console.WriteLine(host.Describe());

            foreach (var file in args.Where(File.Exists))
                Console.WriteLine((host.Open(file) != null ? "opened " : "could not open ") + file);
            foreach (var callback in args.Where(a => a.StartsWith("On")))
                Console.WriteLine(callback + (host.Run(callback) ? " done" : " disabled"));

            host.Disconnect();
            Console.WriteLine("after DisconnectFromSW: " + host.Describe());
            if (args.Contains("--unregister")) SwHostSession.Register(addinType, false);
            return 0;
        }
    }
}
