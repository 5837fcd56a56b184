/*
 * Implements the SOLIDWORKS add-in COM object. ConnectToSW stores the application and cookie in
 * this instance and in SolidWorksHost, and registers itself as the callback target. It then builds
 * a command group of eight commands with a ribbon tab for parts, assemblies and drawings, and
 * defers the WinForms task pane. Each command callback only queues work through SwDeferred.
 * DisconnectFromSW tears the UI down and clears the shared static state, and a static
 * AssemblyResolve hook loads listed dependencies from the add-in's folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Cpq.Core.Models;
using Cpq.Core.Pipeline;
using Microsoft.Win32;
using Cpq.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using Application = System.Windows.Forms.Application;

namespace Cpq.SolidWorks.Addin
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("B4D2E3F1-8C32-4E66-AF21-21D2DF200002")]
    [ProgId("Cpq.SolidWorks.Addin")]
    [ComDefaultInterface(typeof(ICpqSwCommands))]
    public class SwAddin : ISwAddin, ICpqSwCommands
    {
        /// <summary>Маркер «живой» сессии, чтобы отложенный UI ходил в актуальный SolidWorks.</summary>
        public static SwAddin? AliveInstance { get; private set; }

        /// <summary>
        /// Runs before the first SwAddin is created, so the resolve hook is installed before
        /// ConnectToSW or any other instance member runs.
        /// </summary>
        static SwAddin()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }
        /// <summary>
        /// ID of this add-in's command group; the same value removes the group at disconnect and
        /// before it is recreated at connect.
        /// </summary>
        private const int CmdGroupId = 1601;
        /// <summary>
        /// Written at the top of the UI log and handed to the task pane host, so a log and a pane
        /// can be matched to the same build.
        /// </summary>
        private const string BuildStamp = "2026-08-21.1601";
        /// <summary>
        /// User IDs 0..7 are passed to AddCommandItem2 both as the user ID and as the image-list
        /// index, so the icon order in the strip bitmaps must follow these numbers; get_CommandID
        /// later maps them to the IDs SolidWorks assigns.
        /// </summary>
        private const int IdExport = 0;
        private const int IdViewer = 1;
        private const int IdCapture = 2;
        private const int IdProject = 3;
        private const int IdApply = 4;
        private const int IdQueue = 5;
        private const int IdApplyFile = 6;
        private const int IdData = 7;
        /// <summary>
        /// Used only to log the SolidWorks command ID of each item after activation.
        /// </summary>
        private static readonly int[] AllUserIds =
        {
            IdExport, IdViewer, IdCapture, IdProject,
            IdApply, IdQueue, IdApplyFile, IdData
        };
        /// <summary>
        /// Returning null leaves the load to fail as usual. For a request "System.Text.Json,
        /// Version=…", the simple name System.Text.Json passes the filter, and &lt;add-in
        /// folder&gt;/System.Text.Json.dll is loaded if it exists. The requested version is not
        /// compared. Any exception also yields null.
        /// </summary>
        private static System.Reflection.Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
        {
            try
            {
                var name = new System.Reflection.AssemblyName(args.Name).Name ?? "";
                if (!IsPrivateDependency(name))
                {
                    return null;
                }
                // The folder of this add-in's own DLL, not the host process's startup directory.
                var dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir))
                {
                    return null;
                }
                var path = Path.Combine(dir, name + ".dll");
                return File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Compares simple names case-insensitively, with no version, culture or key; anything
        /// outside this list is left to default probing.
        /// </summary>
        private static bool IsPrivateDependency(string name) =>
            name.Equals("System.Text.Json", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System.Text.Encodings.Web", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System.Memory", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System.Buffers", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System.Runtime.CompilerServices.Unsafe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System.Threading.Tasks.Extensions", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System.Numerics.Vectors", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System.ValueTuple", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Microsoft.Bcl.AsyncInterfaces", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Cpq.Core", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Microsoft.Data.Sqlite", StringComparison.OrdinalIgnoreCase)
            || name.Equals("SQLitePCLRaw.core", StringComparison.OrdinalIgnoreCase)
            || name.Equals("SQLitePCLRaw.batteries_v2", StringComparison.OrdinalIgnoreCase)
            || name.Equals("SQLitePCLRaw.provider.e_sqlite3", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Set in ConnectToSW; the cookie identifies this add-in to GetCommandManager and
        /// SetAddinCallbackInfo2.
        /// </summary>
        private ISldWorks? _sw;
        private int _cookie;
        private ICommandGroup? _cmdGroup;
        /// <summary>
        /// The task pane view and its WinForms host are created lazily by EnsureTaskPane and
        /// released together.
        /// </summary>
        private TaskpaneView? _taskPane;
        private TaskPaneHostControl? _taskPaneHost;
        private CaptureModelsPanel? _capturePanel;

        /// <summary>
        /// SetAddinCallbackInfo2 makes SolidWorks invoke the method names given to AddCommandItem2
        /// (OnExport, EnableAlways and the rest) on this object. SolidWorksHost and AliveInstance
        /// are set first because SwDeferred.Safe reads them to re-register after each deferred
        /// action. On any exception the shared state is reset and false is returned, failing the
        /// load.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                AliveInstance = this;
                _sw = (ISldWorks)ThisSW;
                _cookie = Cookie;
                SolidWorksHost.App = _sw;
                SolidWorksHost.Cookie = Cookie;
                _sw.SetAddinCallbackInfo2(0, this, Cookie);

                // A failure here is ignored; AddCommandManagerUi calls it again and logs the
                // message.
                try { BrandIcons.EnsureGenerated(); } catch { /* ignore */ }
                AddCommandManagerUi();
                // Task Pane (WinForms) грузится отложенно — тяжёлый WinForms не на пути загрузки CommandManager.
                SwDeferred.Run(() =>
                {
                    EnsureTaskPane();
                    try { _taskPaneHost?.Panel.RefreshState(); } catch { /* ignore */ }
                });
                // Lets the capture panel request the docked view: the pane is created if needed,
                // shown and refreshed. Cleared at disconnect so it stops reaching this instance.
                CaptureModelsPanel.ShowDockedRequested = () =>
                {
                    EnsureTaskPane();
                    try { _taskPane?.ShowView(); } catch { /* ignore */ }
                    try { _taskPaneHost?.Panel.RefreshState(); } catch { /* ignore */ }
                };
                return true;
            }
            catch (Exception ex)
            {
                try { MessageBox.Show("ConnectToSW: " + ex.Message, "Платформа CPQ · CAD", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { /* ignore */ }
                AliveInstance = null;
                SolidWorksHost.App = null;
                SolidWorksHost.Cookie = 0;
                _sw = null;
                return false;
            }
        }

        /// <summary>
        /// Each cleanup step swallows its own errors, and the finally block clears the group
        /// reference and the shared static state even if something escapes. AliveInstance is
        /// cleared only while it still points here, so a newer connected instance keeps it. Returns
        /// true whenever the method completes.
        /// </summary>
        public bool DisconnectFromSW()
        {
            try
            {
                CaptureModelsPanel.ShowDockedRequested = null;
                if (_taskPane != null)
                {
                    // The view is deleted before the host whose window handle it displays is
                    // disposed.
                    try { _taskPane.DeleteView(); } catch { /* ignore */ }
                    _taskPane = null;
                }
                if (_taskPaneHost != null)
                {
                    try { _taskPaneHost.Dispose(); } catch { /* ignore */ }
                    _taskPaneHost = null;
                    _capturePanel = null;
                }
                if (_sw != null)
                {
                    try
                    {
                        var cm = _sw.GetCommandManager(_cookie);
                        // Tabs are removed before the group, in the same order used at connect.
                        RemoveOurTabs(cm);
                        cm.RemoveCommandGroup2(CmdGroupId, true);
                    }
                    catch { /* ignore */ }
                }
            }
            finally
            {
                _cmdGroup = null;
                SolidWorksHost.App = null;
                SolidWorksHost.Cookie = 0;
                _sw = null;
                if (AliveInstance == this)
                {
                    AliveInstance = null;
                }
            }
            return true;
        }

        // ICpqSwCommands — отложенный UI (не блокировать CommandManager WndProc)
        public void OnExport() => SwDeferred.Run(RunExport);

        /// <summary>
        /// Starts the viewer with no archive argument.
        /// </summary>
        public void OnViewer() => SwDeferred.Run(() => LaunchViewer(null));

        /// <summary>
        /// Capture, apply, queue and data commands require a selected project: EnsureSelected is
        /// checked inside the deferred action, and false ends the command with no further UI.
        /// </summary>
        public void OnCapture()
        {
            SwDeferred.Run(() =>
            {
                if (!ProjectPickerDialog.EnsureSelected())
                {
                    return;
                }

                CaptureModelsPanel.ShowOrFocus();
            });
        }

        /// <summary>
        /// Unlike the other commands, passes promptIfMissing: true so the picker appears when no
        /// project is set; its result is ignored.
        /// </summary>
        public void OnProject() => SwDeferred.Run(() => ProjectPickerDialog.EnsureSelected(null, promptIfMissing: true));

        public void OnApply()
        {
            SwDeferred.Run(() =>
            {
                if (!ProjectPickerDialog.EnsureSelected())
                {
                    return;
                }

                SolidWorksApplyCommands.QuickApplyActiveDocument();
            });
        }

        public void OnQueue()
        {
            SwDeferred.Run(() =>
            {
                if (!ProjectPickerDialog.EnsureSelected())
                {
                    return;
                }

                SolidWorksApplyCommands.ProcessPendingJobs();
            });
        }

        /// <summary>
        /// Applies a job file without first checking for a selected project.
        /// </summary>
        public void OnApplyFile() => SwDeferred.Run(SolidWorksApplyCommands.ApplyJobFromFile);

        public void OnData()
        {
            SwDeferred.Run(() =>
            {
                if (!ProjectPickerDialog.EnsureSelected())
                {
                    return;
                }

                DataManagementForm.ShowForProject(null, ProjectPickerDialog.CurrentProjectId);
            });
        }

        /// <summary>
        /// Named as the enable callback of every command item; it returns 1 on every path, so the
        /// reported state never depends on connection or document.
        /// </summary>
        public int EnableAlways()
        {
            try
            {
                if (_sw == null)
                {
                    return 1;
                }
                _ = _cookie;
                return 1;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Rebuilds the command UI from scratch. It removes this add-in's tabs and group plus a
        /// fixed list of other group IDs, then creates the group with ignorePrevious true. Next it
        /// assigns icons, adds eight items, activates the group and builds the ribbon tabs. Each
        /// step appends to a log that replaces command-ui.log at the end, or when group creation
        /// fails.
        /// </summary>
        private void AddCommandManagerUi()
        {
            if (_sw == null)
            {
                return;
            }

            var cm = _sw.GetCommandManager(_cookie);
            var log = new StringBuilder();
            log.AppendLine("BuildStamp=" + BuildStamp);
            try
            {
                RemoveOurTabs(cm);
                cm.RemoveCommandGroup2(CmdGroupId, true);
                // Each extra removal has its own try so one failure does not stop the rest; a
                // failure before this loop is logged as Cleanup.
                foreach (var oldId in new[] { 1, 1001, 1102, 1205, 1307, 1308, 1401, 1402, 1403, 1404, 1501, 1502 })
                {
                    try
                    {
                        cm.RemoveCommandGroup2(oldId, true);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            catch (Exception ex)
            {
                log.AppendLine("Cleanup: " + ex.Message);
            }

            // CreateCommandGroup2 reports an error code through this ref parameter; it is only
            // logged.
            var cmdErr = 0;
            _cmdGroup = cm.CreateCommandGroup2(
                CmdGroupId,
                "Платформа CPQ",
                "Захват, Apply и экспорт для SOLIDWORKS",
                "Захват, Apply и экспорт для SOLIDWORKS",
                -1,
                true,
                ref cmdErr);
            log.AppendLine($"CreateCommandGroup2 errors={cmdErr} ignorePrevious={true}");
            // Without a group nothing else can be added, so the log is written and the user told
            // before returning.
            if (_cmdGroup == null)
            {
                WriteUiLog(log.ToString());
                MessageBox.Show("Не удалось создать Command Group.", "Платформа CPQ · CAD",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try { BrandIcons.EnsureGenerated(); } catch (Exception ex) { log.AppendLine("Icons: " + ex.Message); }

            log.AppendLine($"IconsDir={BrandIcons.IconsDir}");
            log.AppendLine($"LargeStrip exists={(!string.IsNullOrEmpty(BrandIcons.LargeStripBmp) && File.Exists(BrandIcons.LargeStripBmp))}");

            // The strip bitmaps are set only if the small strip file exists; the large strip and
            // main icons are assigned with it without their own check.
            if (!string.IsNullOrEmpty(BrandIcons.SmallStripBmp) && File.Exists(BrandIcons.SmallStripBmp))
            {
                _cmdGroup.SmallIconList = BrandIcons.SmallStripBmp;
                _cmdGroup.LargeIconList = BrandIcons.LargeStripBmp;
                _cmdGroup.SmallMainIcon = BrandIcons.SmallMainBmp;
                _cmdGroup.LargeMainIcon = BrandIcons.LargeMainBmp;
            }

            // An exception here only skips IconList and MainIconList and is logged; the group
            // still gets its items.
            try
            {
                if (BrandIcons.CommandIconList.Length > 0)
                {
                    _cmdGroup.IconList = BrandIcons.CommandIconList;
                    _cmdGroup.MainIconList = BrandIcons.MainIconList;
                    log.AppendLine("IconList OK");
                }
            }
            catch (Exception ex)
            {
                log.AppendLine("IconList skipped: " + ex.Message);
            }
            // Each item appears both in the menu and on the toolbar.
            const int menuTb = (int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem);
            AddItem(IdExport,
                "Экспорт .cpq",
                "Экспорт геометрии в пакет модели .cpq",
                nameof(OnExport), menuTb);
            AddItem(IdViewer, "Открыть Viewer", "Запуск Viewer", nameof(OnViewer), menuTb);
            AddItem(IdCapture, "Захват модели", "Захват структуры и параметров", nameof(OnCapture), menuTb);
            AddItem(IdProject, "Выбрать проект", "Выбор папки проекта", nameof(OnProject), menuTb);
            AddItem(IdApply, "Применить", "Quick Apply активного документа", nameof(OnApply), menuTb);
            AddItem(IdQueue, "Очередь CAD", "Обработать pending Apply jobs", nameof(OnQueue), menuTb);
            AddItem(IdApplyFile, "Apply из файла", "Применить Apply job из JSON", nameof(OnApplyFile), menuTb);
            AddItem(IdData, "Управление данными", "Библиотека захваченных моделей", nameof(OnData), menuTb);

            _cmdGroup.HasToolbar = true;
            _cmdGroup.HasMenu = true;
            // get_CommandID is read after Activate, here and in CreateRibbonTabs, so tab creation
            // must follow activation.
            var activated = _cmdGroup.Activate();
            log.AppendLine($"Activate={activated}");
            for (var k = 0; k < AllUserIds.Length; k++)
            {
                var uid = AllUserIds[k];
                log.AppendLine($"CommandID[{uid}]={_cmdGroup.get_CommandID(uid)}");
            }

            CreateRibbonTabs(cm, forceRebuild: true, log);
            WriteUiLog(log.ToString());
        }

        /// <summary>
        /// The user ID doubles as the image-list index, and the name doubles as the tooltip.
        /// </summary>
        private void AddItem(int userId, string name, string hint, string callback, int menuTb)
        {
            _cmdGroup!.AddCommandItem2(
                name, -1, hint, name,
                userId, callback, nameof(EnableAlways), userId, menuTb);
        }

        /// <summary>
        /// For part, assembly and drawing documents, removes this add-in's tabs under other names
        /// and drops the current tab when forceRebuild is set. It then creates a tab with three
        /// boxes: capture/project/data, apply/queue/apply-file and export/viewer. A failed tab is
        /// skipped and a failed box loses only its row. Exceptions are logged per document type and
        /// the loop continues.
        /// </summary>
        private void CreateRibbonTabs(ICommandManager cm, bool forceRebuild, StringBuilder log)
        {
            if (_cmdGroup == null)
            {
                return;
            }

            // docType: 1=part, 2=assembly, 3=drawing
            int[] docTypes = { (int)swDocumentTypes_e.swDocPART, (int)swDocumentTypes_e.swDocASSEMBLY, (int)swDocumentTypes_e.swDocDRAWING };
            int[][] layout =
            {
                new[] { IdCapture, IdProject, IdData },
                new[] { IdApply, IdQueue, IdApplyFile },
                new[] { IdExport, IdViewer }
            };

            for (var i = 0; i < docTypes.Length; i++)
            {
                var docType = docTypes[i];
                try
                {
                    // Убираем любые свои вкладки под старыми именами (даже при forceRebuild)
                    var existing = cm.GetCommandTab(docType, "Платформа CPQ");
                    foreach (var legacyName in new[] { "Платформа CPQ · CAD", "Platforma CPQ", "Платформа CPQ · CAD" })
                    {
                        try
                        {
                            var legacy = cm.GetCommandTab(docType, legacyName);
                            if (legacy != null && !ReferenceEquals(legacy, existing))
                            {
                                cm.RemoveCommandTab(legacy);
                                log.AppendLine($"Removed legacy tab '{legacyName}' docType={docType}");
                            }
                        }
                        catch { /* ignore */ }
                    }

                    // With forceRebuild false, an existing tab is kept and only renamed and made
                    // visible below.
                    if (existing != null && forceRebuild)
                    {
                        cm.RemoveCommandTab(existing);
                        existing = null;
                        log.AppendLine($"Removed stale tab docType={docType}");
                    }

                    if (existing == null)
                    {
                        existing = cm.AddCommandTab(docType, "Платформа CPQ");
                        log.AppendLine($"AddCommandTab docType={docType} => {existing != null}");
                        if (existing == null)
                        {
                            continue;
                        }

                        foreach (var row in layout)
                        {
                            var box = existing.AddCommandTabBox();
                            if (box == null)
                            {
                                log.AppendLine("AddCommandTabBox failed");
                                continue;
                            }

                            var cmdIds = new int[row.Length];
                            var flags = new int[row.Length];
                            for (var k = 0; k < row.Length; k++)
                            {
                                // Box commands take the IDs SolidWorks assigned at activation, not
                                // the user IDs.
                                cmdIds[k] = _cmdGroup.get_CommandID(row[k]);
                                flags[k] = 2;
                            }

                            var ok = box.AddCommands(cmdIds, flags);
                            log.AppendLine($"AddCommands [{string.Join(",", cmdIds)}] => {ok}");
                            if (!ok)
                            {
                                log.AppendLine($"FAILED AddCommands for docType={docType}");
                            }
                        }
                    }

                    if (existing != null)
                    {
                        existing.Name = "Платформа CPQ";
                        existing.Visible = true;
                    }
                }
                catch (Exception ex)
                {
                    log.AppendLine($"CreateRibbonTabs docType={docType} EX: " + ex);
                }
            }
        }

        /// <summary>
        /// Tries all three names on all three document types; each lookup has its own try so a
        /// missing tab or failing call does not stop the others.
        /// </summary>
        private void RemoveOurTabs(ICommandManager cm)
        {
            foreach (var doc in new[]
                     {
                         (int)swDocumentTypes_e.swDocPART,
                         (int)swDocumentTypes_e.swDocASSEMBLY,
                         (int)swDocumentTypes_e.swDocDRAWING
                     })
            {
                foreach (var name in new[] { "Платформа CPQ", "Платформа CPQ · CAD", "Platforma CPQ" })
                {
                    try
                    {
                        var tab = cm.GetCommandTab(doc, name);
                        if (tab != null)
                        {
                            cm.RemoveCommandTab(tab);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites command-ui.log under the local data folder; any I/O error is swallowed, so
        /// logging cannot abort loading.
        /// </summary>
        private static void WriteUiLog(string text)
        {
            try
            {
                var dir = Path.Combine(ProductDirs.LocalAppData, "SolidWorksAddin");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "command-ui.log"), text);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// A live pane is reused by fitting the host to its parent and showing it. Otherwise any
        /// old view and host are released and new ones built. The handle is created before
        /// CreateTaskpaneView2 because DisplayWindowFromHandlex64 embeds that window handle. Called
        /// from the deferred connect step and from ShowDockedRequested, whichever comes first
        /// creates the pane.
        /// </summary>
        private void EnsureTaskPane()
        {
            if (_sw == null)
            {
                return;
            }

            if (_taskPane != null && _taskPaneHost != null && !_taskPaneHost.IsDisposed)
            {
                try
                {
                    _taskPaneHost.SyncToParent();
                    _taskPane.ShowView();
                }
                catch
                {
                    // ignore
                }
                return;
            }

            // Прежние панель и хост (вид не создан или хост закрыт) — освободить перед новыми.
            try { _taskPane?.DeleteView(); } catch { /* ignore */ }
            _taskPane = null;
            _taskPaneHost?.Dispose();
            _taskPaneHost = new TaskPaneHostControl();
            _taskPaneHost.SetBuildStamp(BuildStamp);
            // CreateControl raises HandleCreated, which starts the host's resize timer and queues
            // a panel refresh.
            if (!_taskPaneHost.IsHandleCreated)
            {
                _taskPaneHost.CreateControl();
            }
            _capturePanel = _taskPaneHost.Panel;
            var tpImage = BrandIcons.TaskPaneIconPath;
            // A missing icon file is replaced by an empty path instead of being passed to
            // SolidWorks.
            if (string.IsNullOrEmpty(tpImage) || !File.Exists(tpImage))
            {
                tpImage = "";
            }
            _taskPane = _sw.CreateTaskpaneView2(tpImage, "Платформа CPQ · CAD");
            // If SolidWorks returns no view, the new host stays undisplayed, and the next call
            // rebuilds because _taskPane is null.
            if (_taskPane == null)
            {
                return;
            }

            // The host is fitted right after embedding; its own timer keeps the size in sync
            // afterwards.
            var displayed = _taskPane.DisplayWindowFromHandlex64(_taskPaneHost.Handle.ToInt64());
            _taskPaneHost.SyncToParent();
            try
            {
                _taskPane.ShowView();
            }
            catch
            {
                // ignore
            }

            // Appended rather than overwritten, so this line follows the command UI log written at
            // connect.
            try
            {
                var logDir = Path.Combine(ProductDirs.LocalAppData, "SolidWorksAddin");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "command-ui.log"),
                    Environment.NewLine + "TaskPane ok=" + displayed +
                    " host=" + _taskPaneHost.Handle.ToInt64() +
                    " size=" + _taskPaneHost.Width + "x" + _taskPaneHost.Height +
                    " stamp=" + BuildStamp + Environment.NewLine);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// An unsaved document (empty path) gets title Model and output Model.cpq in the user's
        /// Documents folder. For C:\parts\Bracket.SLDPRT the title is Bracket and the output
        /// Bracket.cpq. Cancelling the dialog or getting no options ends the command.
        /// </summary>
        private void RunExport()
        {
            var doc = SwUiHelpers.ActiveDoc;
            if (doc == null)
            {
                MessageBox.Show("Нет активного документа.", "Платформа CPQ · CAD",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var path = doc.GetPathName() ?? "";
            var title = string.IsNullOrWhiteSpace(path) ? "Model" : System.IO.Path.GetFileNameWithoutExtension(path);
            var defaultOut = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                title + ".cpq");

            ExportOptions options;
            using (var dlg = new ExportSettingsForm(title, defaultOut))
            {
                if (dlg.ShowDialog() != DialogResult.OK || dlg.ResultOptions == null)
                {
                    return;
                }

                options = dlg.ResultOptions;
                // The title is reset to the document-derived value whatever the dialog returned.
                options.Title = title;
            }

            using (var progress = new ExportProgressForm())
            {
                progress.Show();
                progress.Apply(new ExportProgress { Percent = 1, Stage = "Старт экспорта", Detail = "LOD: " + options.Lod });
                // Lets the progress form paint before the pipeline runs on this same thread.
                Application.DoEvents();

                var pipeline = new ExportPipeline(
                    new SolidWorksCadAdapter(doc),
                    GltfJsxLocator.CreateRunner(new[] { ToolPaths.InstallRoot }),
                    ToolPaths.LoadPreviewAsset);

                ExportResult result;
                try
                {
                    result = pipeline.Run(options, progress);
                }
                catch (Exception ex)
                {
                    // An exception becomes a failed result, so the progress form is still closed
                    // and the error shown like any pipeline failure.
                    result = new ExportResult { Success = false, ErrorSummary = ex.Message };
                }
                progress.Close();

                if (!result.Success)
                {
                    MessageBox.Show(result.ErrorSummary ?? "Ошибка экспорта", "Платформа CPQ · CAD",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The viewer is launched only when requested and a path exists; otherwise the path
                // is shown, even if empty.
                if (options.OpenInViewer && !string.IsNullOrEmpty(result.ArchivePath))
                {
                    LaunchViewer(result.ArchivePath);
                }
                else
                {
                    MessageBox.Show($"Экспорт: {result.ArchivePath}", "Платформа CPQ · CAD",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Warns and returns if the viewer executable is missing. The path is quoted so one with
        /// spaces stays a single argument; null or empty starts the viewer with no arguments.
        /// Disposing the Process releases the handle without waiting for or closing the viewer.
        /// </summary>
        private static void LaunchViewer(string? archivePath)
        {
            var viewerExe = ToolPaths.ViewerExe;
            if (!File.Exists(viewerExe))
            {
                MessageBox.Show("Viewer не найден.\nУстановите модуль Viewer (или полный пакет Платформа CPQ · CAD).",
                    "Платформа CPQ · CAD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var args = string.IsNullOrEmpty(archivePath) ? "" : "\"" + archivePath + "\"";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = viewerExe,
                Arguments = args,
                UseShellExecute = true
            })?.Dispose();
        }

        /// <summary>
        /// On COM registration, writes the add-in key under the SolidWorks Addins path in HKLM and
        /// HKCU with a title and description; the hives get different default values. The key
        /// repeats the class Guid, so both must change together.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            var keyPath = @"SOFTWARE\SolidWorks\Addins\{B4D2E3F1-8C32-4E66-AF21-21D2DF200002}";
            using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key?.SetValue(null, 0);
                key?.SetValue("Title", "Платформа CPQ · CAD");
                key?.SetValue("Description", "Захват, Apply и экспорт для SOLIDWORKS");
            }
            using (var current = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                current?.SetValue(null, 1);
                current?.SetValue("Title", "Платформа CPQ · CAD");
                current?.SetValue("Description", "Захват, Apply и экспорт для SOLIDWORKS");
            }
        }

        /// <summary>
        /// Deletes both keys; false makes a missing key no error, and each hive has its own try so
        /// one failure does not block the other.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            var keyPath = @"SOFTWARE\SolidWorks\Addins\{B4D2E3F1-8C32-4E66-AF21-21D2DF200002}";
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
            }
            catch
            {
                // ignore
            }
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            }
            catch
            {
                // ignore
            }
        }
    }
}
