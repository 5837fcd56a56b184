/*
 * Implements the COM library object that the Kompas host loads. The host calls InitLibrary to
 * attach KompasHost, route the capture panel's docked-show requests and start ApplyJobWatcher, and
 * BeginUnloadLibrary later undoes these steps. In between, the host fills the menu, asks for
 * command state and runs commands by integer id. The capture and apply commands first need a
 * project from ProjectPickerDialog. Export shows a settings dialog, then runs ExportPipeline over
 * a KompasCadAdapter with a progress form, and can open the viewer on the archive it produces. A
 * static assembly-resolve hook loads a fixed set of dependencies from the add-in's own folder, and
 * the COM register and unregister functions add or remove the Kompas_Library subkey.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Cpq.Core.Models;
using Cpq.Core.Pipeline;
using KompasAPI7;
using KompasLibrary;
using Microsoft.Win32;

namespace Cpq.Kompas.Addin
{
    /// <summary>
    /// Платформа CPQ · CAD — библиотека IKompasLibrary.
    /// Регистрация: HKLM\SOFTWARE\Classes\CLSID\{guid}\Kompas_Library
    ///             InprocServer32 → mscoree.dll
    /// </summary>
    [ComVisible(true)]
    [Guid("C5E3F4A2-9D43-4F77-B032-32E3EF300003")]
    [ProgId("Cpq.Kompas.Addin")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CpqKompasLibrary : IKompasLibrary
    {
        /// <summary>
        /// Ids passed to Menu.AddMenuCommand. The host sends them back to GetLibraryCommandState,
        /// GetDisableReason and RunLibraryCommand, so both sides must use the same values.
        /// </summary>
        private const int CmdExport = 1;
        private const int CmdOpenViewer = 2;
        private const int CmdCapture = 3;
        private const int CmdApplyQuick = 4;
        private const int CmdApplyPending = 6;

        /// <summary>
        /// The static constructor runs before the first instance is created, so the resolve hook is
        /// in place before InitLibrary uses Cpq.Core or Kompas interop types that may exist only
        /// beside this assembly.
        /// </summary>
        static CpqKompasLibrary()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        #region IKompasLibrary

        public int Version => 1;

        public string LibraryName => "Платформа CPQ · CAD";

        public string DisplayLibraryName => "Платформа CPQ · CAD";

        public string LibraryHelpFile => "";

        public int ProtectNumber => 0;

        public bool IsOnApplication7 => false;

        /// <summary>
        /// Only the eight listed function ids report as supported. Every other value, including
        /// enum members not named here, returns false.
        /// </summary>
        public bool get_IsFunctionEnable(ksKompasLibraryFunctionEnum FunctionID)
        {
            switch ((int)FunctionID)
            {
                case 17003:
                case 17004:
                case 17007:
                case 17009:
                case 17010:
                case 17011:
                case 17012:
                case 17013:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the attach result rather than a fixed true, so a host that could not be attached
        /// reports failure. An exception from Attach, the delegate wiring or the watcher start also
        /// returns false.
        /// </summary>
        public bool InitLibrary([In, MarshalAs(UnmanagedType.IDispatch)] object ApplicationInterface)
        {
            try
            {
                KompasHost.Attach(ApplicationInterface);
                // Routes the panel's docked-show request to KompasPaneHost.Show.
                // BeginUnloadLibrary clears it again.
                CaptureModelsPanel.ShowDockedRequested = KompasPaneHost.Show;
                ApplyJobWatcher.Start();
                return KompasHost.IsAttached;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Undoes InitLibrary in reverse order: close the pane, drop the delegate, stop the
        /// watcher, then detach. Detach is outside the try, so it still runs when a step above
        /// throws, and the method always returns true.
        /// </summary>
        public bool BeginUnloadLibrary()
        {
            try
            {
                KompasPaneHost.Close();
                CaptureModelsPanel.ShowDockedRequested = null;
                ApplyJobWatcher.Stop();
            }
            catch
            {
                // ignore
            }

            KompasHost.Detach();
            return true;
        }

        /// <summary>
        /// A null menu returns false and adds nothing. Otherwise the five commands are added, with
        /// a separator between the export and viewer pair and the capture and apply group.
        /// </summary>
        public bool FillLibraryMenu(IKompasLibraryMenu Menu)
        {
            if (Menu == null)
            {
                return false;
            }

            Menu.AddMenuCommand(CmdExport, "Экспорт пакета");
            Menu.AddMenuCommand(CmdOpenViewer, "Открыть Viewer");
            Menu.AddSeparator();
            Menu.AddMenuCommand(CmdCapture, "Захват структуры");
            Menu.AddMenuCommand(CmdApplyQuick, "Применить");
            Menu.AddMenuCommand(CmdApplyPending, "Очередь CAD");

            return true;
        }

        /// <summary>
        /// Enable is true only when GetDisableReasonCore returns null. For example, CmdCapture with
        /// no active document gets a reason, so Enable is false. Checked is always 0, so no command
        /// shows as checked.
        /// </summary>
        public bool GetLibraryCommandState(int Command, out bool Enable, out int Checked)
        {
            Checked = 0;
            Enable = GetDisableReasonCore(Command) == null;
            return true;
        }

        [return: MarshalAs(UnmanagedType.BStr)]
        public string GetDisableReason(int Command)
        {
            return GetDisableReasonCore(Command) ?? string.Empty;
        }

        /// <summary>
        /// An exception from any command is shown in an error box owned by the main window and
        /// returns 0. A normal return gives 1, even when the command stopped early because the user
        /// cancelled or no project was chosen. DemoMode is not read.
        /// </summary>
        public int RunLibraryCommand(int Command, int DemoMode)
        {
            try
            {
                RunCommand(Command);
                return 1;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    KompasHost.MainWindow,
                    ex.Message,
                    "Платформа CPQ",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// This member and the three below decline their feature: no context panel, no converter
        /// and no macros.
        /// </summary>
        public bool FillContextPanel(object ContextPanel)
        {
            return false;
        }

        public bool ContextPanelStyleComboChanged(string StyleComboID, int styleType, int newValue)
        {
            return false;
        }

        public object GetKompasConverter()
        {
            return null;
        }

        public bool CreateMacroFromSample(int MacroReference)
        {
            return false;
        }

        #endregion

        #region Commands (меню)

        /// <summary>
        /// Returns null when the command may run, otherwise the text shown to the user. Export and
        /// quick apply need a document that KompasHost.Is3D accepts, and capture needs any active
        /// document. The viewer and pending-queue ids go to the default branch and are always
        /// enabled.
        /// </summary>
        private static string GetDisableReasonCore(int command)
        {
            switch (command)
            {
                case CmdExport:
                case CmdApplyQuick:
                    if (!KompasHost.Is3D(KompasHost.ActiveDocument))
                    {
                        return "Недоступно: нет активной детали или сборки";
                    }
                    return null;
                case CmdCapture:
                    if (KompasHost.ActiveDocument == null)
                    {
                        return "Недоступно: нет активного документа";
                    }
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Dispatches by id with early returns, and unknown ids do nothing. Capture, quick apply
        /// and the pending queue each stop without a message when EnsureSelected returns false. The
        /// viewer and export need no project.
        /// </summary>
        private static void RunCommand(int id)
        {
            if (id == CmdOpenViewer)
            {
                LaunchViewer(null);
                return;
            }

            if (id == CmdCapture)
            {
                if (!ProjectPickerDialog.EnsureSelected(null, false))
                {
                    return;
                }
                CaptureModelsPanel.ShowOrFocus();
                return;
            }

            if (id == CmdApplyQuick)
            {
                if (!ProjectPickerDialog.EnsureSelected(null, false))
                {
                    return;
                }
                KompasApplyCommands.QuickApplyActiveDocument();
                return;
            }

            if (id == CmdApplyPending)
            {
                if (!ProjectPickerDialog.EnsureSelected(null, false))
                {
                    return;
                }
                KompasApplyCommands.ProcessPendingJobs();
                return;
            }

            if (id == CmdExport)
            {
                RunExport();
            }
        }

        /// <summary>
        /// Checks the document again here, so running the command with no part or assembly active
        /// ends in a warning instead of reaching the adapter.
        /// </summary>
        private static void RunExport()
        {
            var doc = KompasHost.ActiveDocument;
            if (doc == null || !KompasHost.Is3D(doc))
            {
                System.Windows.Forms.MessageBox.Show(
                    KompasHost.MainWindow,
                    "Нет активной детали или сборки.",
                    "Платформа CPQ",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            var path = KompasHost.PathOf(doc);
            // The base name comes from the document path, or is "Model" when the path is empty.
            // For example, a path ending in Shaft plus any extension gives "Shaft" and a suggested
            // file Shaft.cpq in the user's Personal folder.
            var name = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(path) ? "Model" : path);
            var suggested = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                name + ".cpq");

            ExportOptions options;
            using (var dlg = new ExportSettingsForm(name, suggested))
            {
                // Cancel, or OK with null ResultOptions, ends the export before any progress
                // window appears.
                if (dlg.ShowDialog(KompasHost.MainWindow) != System.Windows.Forms.DialogResult.OK || dlg.ResultOptions == null)
                {
                    return;
                }

                options = dlg.ResultOptions;
                // Title is set to the name taken from the document after the dialog closes,
                // replacing any value the dialog put there.
                options.Title = name;
            }

            using (var progressForm = new ExportProgressForm())
            {
                progressForm.Show(KompasHost.MainWindow);
                progressForm.Apply(new ExportProgress
                {
                    Percent = 1,
                    Stage = "Старт экспорта",
                    Detail = "LOD: " + options.Lod,
                });
                // Pumps the message loop once, so the modeless progress form can paint before the
                // pipeline runs on this same thread.
                System.Windows.Forms.Application.DoEvents();

                var adapter = new KompasCadAdapter(doc);
                // The pipeline receives the adapter for this document, a runner created from
                // ToolPaths.InstallRoot and the ToolPaths.LoadPreviewAsset method. The progress
                // form is passed to Run below.
                var pipeline = new ExportPipeline(
                    adapter,
                    GltfJsxLocator.CreateRunner(ToolPaths.InstallRoot),
                    ToolPaths.LoadPreviewAsset);

                ExportResult result;
                try
                {
                    result = pipeline.Run(options, progressForm);
                }
                finally
                {
                    progressForm.Close();
                }

                // On failure, ErrorSummary is shown, or a generic text when it is null.
                if (!result.Success)
                {
                    System.Windows.Forms.MessageBox.Show(
                        KompasHost.MainWindow,
                        result.ErrorSummary ?? "Ошибка экспорта",
                        "Платформа CPQ",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                // Warnings are appended one per line only when there are any.
                var msg = "Экспорт завершён:\n" + result.ArchivePath + "\nКачество: " + options.Lod;
                if (result.Warnings.Count > 0)
                {
                    msg += "\n\nПредупреждения:\n" + string.Join("\n", result.Warnings);
                }

                // With OpenInViewer set, the viewer opens at once and the summary, including its
                // warnings, is never shown.
                if (options.OpenInViewer)
                {
                    LaunchViewer(result.ArchivePath);
                    return;
                }

                var answer = System.Windows.Forms.MessageBox.Show(
                    KompasHost.MainWindow,
                    msg + "\n\nОткрыть в Viewer?",
                    "Платформа CPQ",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Information);
                if (answer == System.Windows.Forms.DialogResult.Yes)
                {
                    LaunchViewer(result.ArchivePath);
                }
            }
        }

        /// <summary>
        /// A null or empty path starts the viewer with no arguments, as the menu command does.
        /// Otherwise the path is wrapped in double quotes so a path with spaces stays one argument.
        /// If the executable is missing, a warning is shown before Process.Start is reached.
        /// </summary>
        private static void LaunchViewer(string archivePath)
        {
            var exe = ToolPaths.ViewerExe;
            if (!File.Exists(exe))
            {
                System.Windows.Forms.MessageBox.Show(
                    KompasHost.MainWindow,
                    "Viewer не найден.\nУстановите модуль Viewer (или полный пакет Платформа CPQ · CAD).",
                    "Платформа CPQ",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            var arguments = string.IsNullOrEmpty(archivePath) ? string.Empty : '"' + archivePath + '"';
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = arguments,
                UseShellExecute = true,
            });
        }

        #endregion

        #region Assembly resolve

        /// <summary>
        /// The runtime calls this when it cannot find an assembly, and returning null leaves the
        /// load failed. Only names accepted by IsPrivateDependency are served, and only from this
        /// assembly's folder: a request for "System.Memory, Version=..." loads System.Memory.dll
        /// from there. Only the simple name is used, so version and key in the request are not
        /// compared. The catch-all ensures the handler never throws back into the runtime.
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var assemblyName = new AssemblyName(args.Name);
                if (string.IsNullOrEmpty(assemblyName.Name))
                {
                    return null;
                }

                if (!IsPrivateDependency(assemblyName.Name))
                {
                    return null;
                }

                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir))
                {
                    return null;
                }

                var candidate = Path.Combine(dir, assemblyName.Name + ".dll");
                if (!File.Exists(candidate))
                {
                    return null;
                }

                return Assembly.LoadFrom(candidate);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive list of simple assembly names. Any other name is left to normal
        /// binding.
        /// </summary>
        private static bool IsPrivateDependency(string name)
        {
            return name.Equals("System.Text.Json", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Text.Encodings.Web", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Memory", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Buffers", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Runtime.CompilerServices.Unsafe", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Threading.Tasks.Extensions", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Numerics.Vectors", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.ValueTuple", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Microsoft.Bcl.AsyncInterfaces", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Cpq.Core", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Kompas6API5", StringComparison.OrdinalIgnoreCase)
                || name.Equals("KompasAPI7", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Kompas6Constants", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Kompas6Constants3D", StringComparison.OrdinalIgnoreCase)
                || name.Equals("KompasLibrary", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Registration (regasm /codebase)

        /// <summary>Регистрация в реестре HKLM: ключ Kompas_Library + InprocServer32.</summary>
        [ComRegisterFunction]
        public static void RegisterKompasLib(Type t)
        {
            // The GUID is upper-cased and wrapped in braces to build the CLSID key path. If that
            // key is absent, nothing is written.
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Classes\CLSID\{" + t.GUID.ToString().ToUpperInvariant() + @"}", true))
            {
                if (root == null)
                {
                    return;
                }

                // The subkey carries no values, and its handle is closed right away.
                root.CreateSubKey("Kompas_Library")?.Close();

                // Sets the default value of InprocServer32 to mscoree.dll in the system folder.
                // This is skipped when that subkey does not exist.
                using (RegistryKey inproc = root.OpenSubKey("InprocServer32", true))
                {
                    inproc?.SetValue(
                        null,
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mscoree.dll"));
                }
            }
        }

        /// <summary>
        /// Removes only the Kompas_Library subkey. Passing false means no exception is thrown when
        /// it is already gone, and a missing CLSID key returns early.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterKompasLib(Type t)
        {
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Classes\CLSID\{" + t.GUID.ToString().ToUpperInvariant() + @"}", true))
            {
                if (root == null)
                {
                    return;
                }

                root.DeleteSubKey("Kompas_Library", false);
            }
        }

        #endregion
    }
}
