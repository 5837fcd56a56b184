/*
 * Shows, in one docked or floating panel, either a tree of every model captured in the current
 * project's library or a checklist of parameters of the active SOLIDWORKS document that can be
 * marked for capture. RefreshState is the central path: it reads the current project and active
 * document, reloads the library through CaptureStore, and matches the active document to a stored
 * graph. It then rebuilds the mode buttons and banner and binds either the tree or the parameter
 * list, depending on _mode. Check changes in the tree or list edit the loaded CaptureNode objects
 * in place, then upsert the graph and save the whole library. After the control loads, a timer
 * repeats the refresh, and flags stop re-entrant refreshes and check events raised during
 * rebinding.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cpq.Core.Capture;

namespace Cpq.SolidWorks.Addin
{
    /// <summary>
    /// Боковая панель CPQ «Захваченные модели» и Capture Explorer в одном UserControl.
    /// Режим «Модели» — дерево библиотеки захваченных моделей (CheckBox = захвачен).
    /// Остальные режимы — выбор параметров активной модели для захвата.
    /// Тулбар: Обновить / Данные… / Импорт… / Папка.
    /// </summary>
    public sealed class CaptureModelsPanel : UserControl
    {
        /// <summary>
        /// Static hook shared by every panel instance; when a host assigns it, ShowOrFocus calls it
        /// instead of opening the floating fallback form.
        /// </summary>
        public static Action ShowDockedRequested;

        private readonly Label _projectLabel;
        private readonly Label _buildStampLabel;
        /// <summary>
        /// Header link with two roles: when its Tag is "pick" a click opens the project picker,
        /// otherwise a click captures the active document.
        /// </summary>
        private readonly LinkLabel _actionLink;
        /// <summary>
        /// Message strip whose text, color and visibility are set only by RefreshStateCore.
        /// </summary>
        private readonly Label _banner;
        private readonly Label _modeLabel;
        /// <summary>
        /// Holds the tree and the explorer panel; SetMode shows the tree alone in library mode and
        /// every other child in explorer modes.
        /// </summary>
        private readonly Panel _contentHost;

        // mode A
        private readonly TreeView _tree;
        /// <summary>
        /// One tooltip for the whole tree; TreeOnMouseMove swaps its text to the file path under
        /// the cursor.
        /// </summary>
        private readonly ToolTip _tip;

        // mode B
        private readonly CheckedListBox _explorerList;
        private readonly TextBox _explorerFilter;
        /// <summary>
        /// When checked, BindExplorerList keeps only parameters already captured on the active
        /// root.
        /// </summary>
        private readonly CheckBox _capturedOnly;

        // common footer
        private readonly Label _status;
        /// <summary>
        /// WinForms timer, so ticks run on the UI thread; it starts only after the first deferred
        /// refresh.
        /// </summary>
        private readonly Timer _refreshTimer;
        private readonly ContextMenuStrip _contextMenu;
        /// <summary>
        /// Bottom mode bar whose buttons are disposed and recreated on every refresh by RebuildNav.
        /// </summary>
        private readonly FlowLayoutPanel _explorerNav;

        /// <summary>
        /// Reloaded from disk on every refresh and null while no project is chosen; tree and list
        /// handlers change graphs inside it and save it immediately.
        /// </summary>
        private CaptureLibrary _library;
        /// <summary>
        /// Null means no project is selected; most actions check this first and do nothing or show
        /// a warning.
        /// </summary>
        private string _projectId;
        private ExplorerMode _mode = ExplorerMode.CapturedModels;
        /// <summary>
        /// Set while BindExplorerList refills the list, so adding items with their initial check
        /// state does not write back to the library.
        /// </summary>
        private bool _suppressExplorerToggle;
        /// <summary>
        /// Set while the tree is rebuilt and while the master root checkbox is forced back on, so
        /// TreeOnAfterCheck ignores those programmatic changes.
        /// </summary>
        private bool _suppressTreeCheck;

        // Explorer-режим: активная модель + её корневой узел
        private CaptureGraph _activeGraph;
        /// <summary>
        /// Node with an empty ParentId in _activeGraph (or its first node); explorer parameters are
        /// stored on this node, except instance items.
        /// </summary>
        private CaptureNode _activeRoot;

        /// <summary>Версия сборки для отображения в заголовке.</summary>
        public void SetBuildStamp(string stamp)
        {
            // Does nothing once the label is disposed; a null stamp clears the text.
            if (_buildStampLabel == null || _buildStampLabel.IsDisposed)
                return;
            _buildStampLabel.Text = stamp ?? "";
        }

        /// <summary>
        /// Prefers the host's docked display; without a hook, a single floating form is reused.
        /// </summary>
        public static void ShowOrFocus()
        {
            if (ShowDockedRequested != null)
            {
                ShowDockedRequested();
                return;
            }
            FloatingFallback.Show();
        }

        /// <summary>
        /// Builds the whole layout in code; no data is read until the Load handler runs the first
        /// deferred refresh.
        /// </summary>
        public CaptureModelsPanel()
        {
            Dock = DockStyle.Fill;
            Font = new System.Drawing.Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(248, 250, 252);

            var header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.White, Padding = new Padding(10, 6, 10, 6) };
            // Draws a one-pixel separator along the header's bottom edge.
            header.Paint += delegate (object _, PaintEventArgs e)
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240)))
                    e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            header.Controls.Add(new Label
            {
                AutoSize = false, Text = "Платформа CPQ · Захват",
                Font = new System.Drawing.Font("Segoe UI Semibold", 10.5F, System.Drawing.FontStyle.Bold),
                ForeColor = Color.FromArgb(29, 78, 216), Location = new Point(10, 4), Size = new Size(220, 20), AutoEllipsis = true
            });
            _buildStampLabel = new Label
            {
                AutoSize = true, Text = "",
                Font = new System.Drawing.Font("Segoe UI", 7.5F), ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(230, 6),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            header.Controls.Add(_buildStampLabel);
            _projectLabel = new Label
            {
                AutoSize = false, Location = new Point(10, 28), Size = new Size(250, 18),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                ForeColor = Color.FromArgb(87, 83, 78), Text = "Проект: —"
            };
            header.Controls.Add(_projectLabel);

            var changeProject = new LinkLabel
            {
                AutoSize = true, Text = "Выбрать…", Location = new Point(265, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                LinkColor = Color.FromArgb(180, 83, 9), ActiveLinkColor = Color.FromArgb(217, 119, 6)
            };
            // Refreshes only when the picker reports that a project is selected, so cancelling
            // leaves the panel as it was.
            changeProject.LinkClicked += delegate
            {
                if (ProjectPickerDialog.EnsureSelected(FindForm(), pickIfMissing: true))
                    RefreshState();
            };
            header.Controls.Add(changeProject);

            _actionLink = new LinkLabel
            {
                AutoSize = false, Location = new Point(10, 50), Size = new Size(340, 22),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                LinkColor = Color.FromArgb(180, 83, 9), ActiveLinkColor = Color.FromArgb(217, 119, 6), Text = "",
                Visible = false
            };
            // RefreshStateCore sets the Tag to "pick" when no project is chosen and clears it
            // otherwise, which decides which branch this click takes.
            _actionLink.LinkClicked += delegate
            {
                if (string.Equals(_actionLink.Tag as string, "pick", StringComparison.Ordinal))
                {
                    if (ProjectPickerDialog.EnsureSelected(FindForm(), pickIfMissing: true))
                        RefreshState();
                    return;
                }
                DoCaptureActive();
            };
            header.Controls.Add(_actionLink);

            _banner = new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(10, 6, 10, 6), BackColor = Color.FromArgb(254, 243, 199), Visible = false };

            // -- compact toolbar --
            var tools = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 36,
                Padding = new Padding(6, 4, 6, 2),
                WrapContents = false
            };
            // Toolbar actions; the data and import buttons both open DataManagementForm for the
            // current project id.
            tools.Controls.Add(MkTool("Обновить", delegate { RefreshState(); }));
            tools.Controls.Add(MkTool("Данные…", delegate { DataManagementForm.ShowForProject(FindForm(), _projectId); }));
            tools.Controls.Add(MkTool("Импорт…", delegate { DoImportComponents(); }));
            tools.Controls.Add(MkTool("Папка", delegate
            {
                // Opens Windows Explorer at the capture root; any failure to start the process is
                // swallowed and the returned Process is disposed at once.
                try { System.Diagnostics.Process.Start("explorer.exe", CaptureStore.RootDir)?.Dispose(); } catch { }
            }));

            _modeLabel = new Label
            {
                Dock = DockStyle.Top, Height = 24, Padding = new Padding(10, 4, 10, 0),
                Font = new System.Drawing.Font("Segoe UI Semibold", 9F),
                Text = "Захваченные модели"
            };

            // -- mode B controls --
            var explorerPanel = new Panel { Dock = DockStyle.Fill };
            var filterBar = new Panel { Dock = DockStyle.Top, Height = 32, Padding = new Padding(8, 2, 8, 2) };
            _explorerFilter = new TextBox { Dock = DockStyle.Left, Width = 180 };
            // Both filter controls re-run BindExplorerList on every change, so the list reflects
            // each keystroke.
            _explorerFilter.TextChanged += delegate { BindExplorerList(); };
            _capturedOnly = new CheckBox { Text = "Только захваченные", AutoSize = true, Dock = DockStyle.Right, Padding = new Padding(8, 4, 0, 0) };
            _capturedOnly.CheckedChanged += delegate { BindExplorerList(); };
            filterBar.Controls.Add(_capturedOnly);
            filterBar.Controls.Add(_explorerFilter);
            // CheckOnClick toggles an item on a single click; ItemCheck is raised before the
            // item's state changes, which ExplorerOnItemCheck relies on.
            _explorerList = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                IntegralHeight = false,
                Font = new System.Drawing.Font("Segoe UI", 9F)
            };
            _explorerList.ItemCheck += ExplorerOnItemCheck;
            explorerPanel.Controls.Add(_explorerList);
            // The filter bar is added after the list, so it is docked first at the top and the
            // list fills the remainder.
            explorerPanel.Controls.Add(filterBar);

            _tree = new TreeView
            {
                Dock = DockStyle.Fill,
                HideSelection = false,
                FullRowSelect = true,
                BorderStyle = BorderStyle.FixedSingle,
                ShowLines = true,
                ShowPlusMinus = true,
                CheckBoxes = true
            };
            _tip = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200, ShowAlways = true };
            _tree.MouseMove += TreeOnMouseMove;
            _tree.AfterCheck += TreeOnAfterCheck;
            // Right-click selects the clicked node, because every context-menu action reads the
            // selection through SelectedTag.
            _tree.NodeMouseClick += delegate (object _, TreeNodeMouseClickEventArgs e)
            {
                if (e.Button == MouseButtons.Right)
                    _tree.SelectedNode = e.Node;
            };

            _contextMenu = BuildContextMenu();
            _tree.ContextMenuStrip = _contextMenu;

            _contentHost = new Panel { Dock = DockStyle.Fill };
            _contentHost.Controls.Add(_tree);
            _contentHost.Controls.Add(explorerPanel);
            // Starts hidden because the initial mode is CapturedModels.
            explorerPanel.Visible = false;

            // Панель переключения режимов внизу
            _explorerNav = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                Padding = new Padding(6, 6, 6, 6),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false,
                BackColor = Color.FromArgb(238, 242, 255)
            };
            _explorerNav.Paint += delegate (object _, PaintEventArgs e)
            {
                using (var pen = new Pen(Color.FromArgb(203, 213, 225)))
                    e.Graphics.DrawLine(pen, 0, 0, _explorerNav.ClientSize.Width, 0);
            };
            // Keeps the bar exactly as wide as its parent's client area.
            _explorerNav.Resize += delegate
            {
                if (_explorerNav.Parent != null && _explorerNav.Width != _explorerNav.Parent.ClientSize.Width)
                    _explorerNav.Width = _explorerNav.Parent.ClientSize.Width;
            };

            _status = new Label { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(8, 2, 8, 2), ForeColor = Color.FromArgb(71, 85, 105), Text = "" };

            // Docking is laid out from the last-added control back to the first, so the header
            // lands at the very top, then banner, toolbar and mode label. At the bottom the nav
            // bar sits lowest with the status line above it, and the Fill host added first
            // receives the space left over.
            Controls.Add(_contentHost);
            Controls.Add(_status);
            Controls.Add(_explorerNav);
            Controls.Add(_modeLabel);
            Controls.Add(tools);
            Controls.Add(_banner);
            Controls.Add(header);

            // Polls every 5000 ms; ticks are skipped while the panel is hidden, has no handle or
            // is disposed.
            _refreshTimer = new Timer { Interval = 5000 };
            _refreshTimer.Tick += delegate
            {
                if (!Visible || !IsHandleCreated || IsDisposed) return;
                RefreshState();
            };
            // The first refresh is deferred through SwDeferred.Run, and IsDisposed is checked
            // again inside because the panel may be gone before the delegate runs.
            Load += delegate
            {
                SwDeferred.Run(delegate
                {
                    if (IsDisposed) return;
                    RefreshState();
                    if (!IsDisposed)
                        _refreshTimer.Start();
                });
            };
            // Stops the timer so no tick reaches a disposed panel.
            Disposed += delegate
            {
                try { _refreshTimer.Stop(); } catch { }
            };
        }

        /// <summary>
        /// Creates one flat toolbar button and wires the given handler to its Click.
        /// </summary>
        private static Button MkTool(string text, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
                Height = 26, Margin = new Padding(2), BackColor = Color.White, ForeColor = Color.FromArgb(3, 105, 161),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(186, 230, 253);
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// The mode is stored in Tag so HighlightNav can tell which button is active.
        /// </summary>
        private Button MkNav(string text, ExplorerMode mode)
        {
            var b = new Button
            {
                Text = text, Width = 108, Height = 28, Margin = new Padding(2),
                FlatStyle = FlatStyle.Flat, Tag = mode, Cursor = Cursors.Hand,
                BackColor = Color.White
            };
            b.Click += delegate { SetMode(mode); };
            return b;
        }

        /// <summary>
        /// Always offers "Модели"; the other modes appear only when modelCaptured is true.
        /// Instances appears only for assemblies, Configurations for every non-drawing mode, and
        /// Sheets and Views only for drawings. For example, a document that is neither assembly nor
        /// drawing gets five buttons: Модели, Размеры, Операции, Свойства, Конфигурации.
        /// </summary>
        private void RebuildNav(CaptureDocMode docMode, bool modelCaptured)
        {
            var oldNav = _explorerNav.Controls.Cast<Control>().ToArray();
            _explorerNav.Controls.Clear();
            // Controls.Clear only detaches the buttons, so the old ones are disposed explicitly to
            // release their handles.
            foreach (var b in oldNav) b.Dispose();
            _explorerNav.Controls.Add(MkNav("Модели", ExplorerMode.CapturedModels));
            if (!modelCaptured)
            {
                HighlightNav();
                return;
            }
            _explorerNav.Controls.Add(MkNav("Размеры", ExplorerMode.Dimensions));
            _explorerNav.Controls.Add(MkNav("Операции", ExplorerMode.Features));
            if (docMode == CaptureDocMode.Assembly)
                _explorerNav.Controls.Add(MkNav("Экземпляры", ExplorerMode.Instances));
            _explorerNav.Controls.Add(MkNav("Свойства", ExplorerMode.CustomProperties));
            if (docMode != CaptureDocMode.Drawing)
                _explorerNav.Controls.Add(MkNav("Конфигурации", ExplorerMode.Configurations));
            if (docMode == CaptureDocMode.Drawing)
            {
                _explorerNav.Controls.Add(MkNav("Листы", ExplorerMode.DrawingSheets));
                _explorerNav.Controls.Add(MkNav("Виды", ExplorerMode.DrawingViews));
            }
            HighlightNav();
        }

        /// <summary>
        /// Gives the filled style to the button whose Tag equals _mode and the plain style to every
        /// other tagged button.
        /// </summary>
        private void HighlightNav()
        {
            foreach (Control c in _explorerNav.Controls)
            {
                var b = c as Button;
                if (b == null) continue;
                if (!(b.Tag is ExplorerMode)) continue;
                var m = (ExplorerMode)b.Tag;
                var active = m == _mode;
                b.BackColor = active ? Color.FromArgb(3, 105, 161) : Color.White;
                b.ForeColor = active ? Color.White : Color.FromArgb(15, 23, 42);
            }
        }

        /// <summary>
        /// Does not check whether the mode is available; RefreshStateCore forces the mode back to
        /// CapturedModels when the active document has no graph.
        /// </summary>
        private void SetMode(ExplorerMode mode)
        {
            _mode = mode;
            HighlightNav();
            var library = mode == ExplorerMode.CapturedModels;
            _modeLabel.Text = mode == ExplorerMode.CapturedModels ? "Захваченные модели · ☑ = в наборе захвата"
                : mode == ExplorerMode.Dimensions ? "Размеры и переменные"
                : mode == ExplorerMode.Features ? "Операции"
                : mode == ExplorerMode.Instances ? "Экземпляры (компоненты сборки)"
                : mode == ExplorerMode.CustomProperties ? "Пользовательские свойства"
                : mode == ExplorerMode.Configurations ? "Конфигурации"
                : mode == ExplorerMode.DrawingSheets ? "Листы чертежа"
                : mode == ExplorerMode.DrawingViews ? "Виды чертежа" : "";

            _tree.Visible = library;
            foreach (Control c in _contentHost.Controls)
            {
                if (c != _tree)
                    c.Visible = !library;
            }

            // Library mode goes through the full RefreshState, which is a no-op when a refresh is
            // already running; explorer modes only rebind the list from the current fields.
            if (library)
                RefreshState();
            else
                BindExplorerList();
        }

        /// <summary>
        /// The collection initializer uses ToolStripItemCollection.Add(text, image, onClick). The
        /// Opening handler enables items per selection: uncapture only for non-root nodes, delete
        /// for any node, data management only when a project is set.
        /// </summary>
        private ContextMenuStrip BuildContextMenu()
        {
            var menu = new ContextMenuStrip
            {
                Items =
                {
                    { "Развернуть", null, delegate { _tree.SelectedNode?.Expand(); } },
                    { "Развернуть все", null, delegate { _tree.ExpandAll(); } },
                    { "Свернуть", null, delegate { _tree.SelectedNode?.Collapse(); } },
                    { "Свернуть все", null, delegate { _tree.CollapseAll(); } },
                    new ToolStripSeparator(),
                    { "Показать в проводнике", null, delegate { ShowInExplorer(); } },
                    { "Сделать основной (Run)", null, delegate { SetPrimary(); } },
                    new ToolStripSeparator()
                }
            };
            var miUncapture = new ToolStripMenuItem("Отменить захват детей…", null, delegate { UncaptureChildren(); });
            var miDelete = new ToolStripMenuItem("Удалить ссылки…", null, delegate { DeleteReferences(); });
            var miData = new ToolStripMenuItem("Управление данными…", null, delegate { DataManagementForm.ShowForProject(FindForm(), _projectId); });
            menu.Items.Add(miUncapture);
            menu.Items.Add(miDelete);
            menu.Items.Add(miData);
            menu.Opening += delegate
            {
                var t = SelectedTag();
                miUncapture.Enabled = t != null && !t.IsMasterRoot;
                miDelete.Enabled = t != null;
                miData.Enabled = _projectId != null;
            };
            return menu;
        }

        /// <summary>
        /// Re-entrancy guard: RefreshStateCore may call SetMode, which calls RefreshState again;
        /// that nested call returns immediately.
        /// </summary>
        private bool _refreshBusy;

        /// <summary>Перечитать состояние: проект + библиотека + дерево + кнопка захвата.</summary>
        public void RefreshState()
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            if (_refreshBusy)
                return;
            _refreshBusy = true;
            try
            {
                RefreshStateCore();
            }
            catch (Exception ex)
            {
                // Errors go to the status line instead of propagating, since this runs from timer
                // ticks and UI events.
                try { _status.Text = "Ошибка панели: " + ex.Message; } catch { }
            }
            finally
            {
                _refreshBusy = false;
            }
        }

        private void RefreshStateCore()
        {
            // Remembers the selected path before the tree is rebuilt: the node's own file, else
            // its graph's master path.
            var pathBeforeRebind = SelectedTag()?.Node?.FilePath ?? SelectedTag()?.Graph?.Master?.Path;
            _projectId = DesktopSession.CurrentProjectId;
            var profile = DesktopSession.Load();

            object modelObj = null;
            string activePath = "";
            // If SOLIDWORKS cannot be queried yet, the method returns and leaves the previous UI
            // untouched until the next tick.
            try
            {
                modelObj = SwUiHelpers.ActiveDoc;
                activePath = SwUiHelpers.ActivePath ?? "";
            }
            catch
            {
                // SOLIDWORKS ещё не готов — повтор при следующем обновлении
                return;
            }

            var activeName = string.IsNullOrEmpty(activePath) ? "" : Path.GetFileName(activePath);
            var hasActive = modelObj != null && !string.IsNullOrWhiteSpace(activePath);
            // The document mode is detected from ActiveDoc again, outside the guarded block.
            var docMode = SolidWorksParameterCatalog.DetectMode(SwUiHelpers.ActiveDoc);

            // With no project, every loaded state is cleared, the link switches to the picker role
            // and only the "Модели" button is offered.
            if (_projectId == null)
            {
                _library = null;
                _activeGraph = null;
                _activeRoot = null;
                _projectLabel.Text = "Проект не выбран";
                _actionLink.Visible = true;
                _actionLink.Text = "Выбрать локальный проект…";
                _actionLink.Links.Clear();
                // Replaces the link areas with one that covers the whole new text, so any click on
                // it counts.
                _actionLink.Links.Add(0, _actionLink.Text.Length);
                _actionLink.Tag = "pick";
                _banner.Visible = true;
                _banner.BackColor = Color.FromArgb(254, 226, 226);
                _banner.Text = "Выберите проект (локальная папка + project.lfw.db).";
                _tree.Nodes.Clear();

                RebuildNav(docMode, false);
                _status.Text = "Проект не задан";
                return;
            }

            _actionLink.Tag = null;
            _projectLabel.Text = "Проект: " + _projectId
                + (string.IsNullOrEmpty(profile.OrgId) ? "" : " · " + profile.OrgId);
            // The library is reread on every refresh, so handlers must save their edits before
            // calling RefreshState or the edits are lost.
            _library = CaptureStore.LoadLibrary(_projectId);
            _activeGraph = hasActive
                ? CaptureStore.FindMatchingActive(_library, activePath)
                : null;
            // Root choice mirrors BindLibraryTree: the node with an empty ParentId, else the first
            // node; null when there is no graph or it has no nodes.
            _activeRoot = _activeGraph?.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId))
                        ?? _activeGraph?.Nodes.FirstOrDefault();

            if (hasActive)
            {
                _actionLink.Visible = true;
                // Chooses between recapture and capture wording, depending on whether the active
                // path already matches a stored graph.
                _actionLink.Text = _activeGraph != null
                    ? "Перезахватить активную модель: " + activeName
                    : "Захватить активную модель: " + activeName;
                _actionLink.Links.Clear();
                _actionLink.Links.Add(0, _actionLink.Text.Length);
            }
            else
            {
                _actionLink.Visible = false;
            }

            // Capture-Explorer доступен только при наличии активного документа в Library.
            var explorerAvailable = _activeGraph != null;
            RebuildNav(docMode, explorerAvailable);

            // Banner precedence: an empty library wins; otherwise missing master files; otherwise
            // an active document not yet captured; otherwise the banner is hidden. With three
            // models and one missing master, the text reads "Отсутствует файлов: 1".
            if (_library.Models.Count == 0)
            {
                _banner.Visible = true;
                _banner.BackColor = Color.FromArgb(254, 243, 199);
                _banner.Text = "Нет захваченных моделей. Используйте ссылку выше.";
            }
            else
            {
                var missing = _library.Models.Count(CaptureStore.IsMasterMissing);
                _banner.Visible = missing > 0 || (hasActive && _activeGraph == null);
                if (missing > 0)
                {
                    _banner.BackColor = Color.FromArgb(254, 226, 226);
                    _banner.Text = "Отсутствует файлов: " + missing + " — откройте «Данные…».";
                }
                else if (hasActive && _activeGraph == null)
                {
                    _banner.BackColor = Color.FromArgb(224, 242, 254);
                    _banner.Text = "Активная модель ещё не в библиотеке. Capture Explorer недоступен, пока не захватите.";
                }
            }

            // Falls back to library mode when the active document lost its graph; the nested
            // RefreshState inside SetMode is blocked by _refreshBusy, so this only switches
            // visibility and highlighting, and binding continues below.
            if (_mode != ExplorerMode.CapturedModels && !explorerAvailable)
                SetMode(ExplorerMode.CapturedModels);

            if (_mode == ExplorerMode.CapturedModels)
            {
                BindLibraryTree(activePath, pathBeforeRebind);
                // Status shows the model count and the library's storage path.
                _status.Text = "Библиотека · " + _library.Models.Count + " мод. · " + CaptureStore.LibraryPathFor(_projectId);
            }
            else
            {
                BindExplorerList();
            }
        }

        /// <summary>
        /// Rebuilds the whole tree from _library, keeping user-expanded branches by their FullPath.
        /// Because FullPath is made of labels, a branch whose label changes (for example its
        /// parameter count) comes back collapsed.
        /// </summary>
        private void BindLibraryTree(string activePath, string restorePath)
        {
            if (_library == null)
                return;
            _tree.BeginUpdate();
            // Setting Checked on new nodes raises AfterCheck, which must not save during the
            // rebuild.
            _suppressTreeCheck = true;
            // Раскрытые пользователем ветви — восстановить после перестроения.
            var expanded = new HashSet<string>(StringComparer.Ordinal);
            void Collect(TreeNodeCollection nodes)
            {
                foreach (TreeNode n in nodes)
                {
                    if (n.IsExpanded) expanded.Add(n.FullPath);
                    Collect(n.Nodes);
                }
            }
            void Restore(TreeNodeCollection nodes)
            {
                foreach (TreeNode n in nodes)
                {
                    if (expanded.Contains(n.FullPath)) n.Expand();
                    Restore(n.Nodes);
                }
            }
            Collect(_tree.Nodes);
            _tree.Nodes.Clear();

            foreach (var graph in _library.Models)
            {
                // Master choice: the node with an empty ParentId, else the first node, else a
                // synthetic captured node built from the graph's Master info so that an empty
                // graph still shows a row.
                var master = graph.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId))
                          ?? graph.Nodes.FirstOrDefault()
                          ?? new CaptureNode { Id = "master", Name = graph.Master?.Name ?? "(master)", Kind = "assembly", FilePath = graph.Master?.Path, Captured = true };
                var label = FormatNodeLabel(graph.Master?.Name ?? master.Name, master, true);
                // A star marks the graph whose master path equals the library's primary path,
                // compared after normalization and without case.
                if (string.Equals(CaptureStore.NormPath(graph.Master?.Path), CaptureStore.NormPath(_library.PrimaryMasterPath), StringComparison.OrdinalIgnoreCase))
                    label += "  ★";
                var root = MakeUiNode(graph, master, label, isMasterRoot: true);
                root.Checked = master.Captured;
                // Red when CaptureStore reports the master missing or the root's path does not
                // exist on disk.
                if (CaptureStore.IsMasterMissing(graph) || IsNodeMissing(new NodeTag { Graph = graph, Node = master, IsMasterRoot = true }))
                    root.ForeColor = Color.Red;
                if (!string.IsNullOrEmpty(activePath) && CaptureStore.MatchesActiveDocument(graph, activePath))
                    root.BackColor = Color.FromArgb(254, 243, 199);
                // Applied after the red check, so an uncaptured root is shown grey even if its
                // file is missing.
                if (!master.Captured)
                    root.ForeColor = Color.FromArgb(168, 162, 158);

                AddChildren(root, graph, master.Id);
                _tree.Nodes.Add(root);
                // Roots are always expanded; deeper branches reopen only if they were expanded
                // before.
                root.Expand();
                Restore(root.Nodes);
            }

            // Reselects the node whose path matches the previous selection, if it still exists.
            if (!string.IsNullOrWhiteSpace(restorePath))
                SelectByPath(restorePath);
            _suppressTreeCheck = false;
            _tree.EndUpdate();
        }

        /// <summary>
        /// Recursively adds the children of parentId (ordinal Id match), sorted by name without
        /// case.
        /// </summary>
        private void AddChildren(TreeNode parentUi, CaptureGraph graph, string parentId)
        {
            foreach (var child in graph.Nodes.Where(x => string.Equals(x.ParentId, parentId, StringComparison.Ordinal)).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                var label = FormatNodeLabel(child.Name, child, isRoot: false);
                var ui = MakeUiNode(graph, child, label, isMasterRoot: false);
                ui.Checked = child.Captured;
                // For children a missing file wins over the grey uncaptured color, unlike the
                // root.
                if (IsNodeMissing(new NodeTag { Graph = graph, Node = child }))
                    ui.ForeColor = Color.Red;
                else if (!child.Captured)
                    ui.ForeColor = Color.FromArgb(168, 162, 158);
                parentUi.Nodes.Add(ui);
                AddChildren(ui, graph, child.Id);
            }
        }

        /// <summary>
        /// Builds a row label. For example, name "Bracket", kind "part", instance 2 and three
        /// parameters give "Bracket  (деталь)  ·  экз. 2  ·  3 пар."; the instance part is never
        /// added for roots or for indices of zero or below.
        /// </summary>
        private static string FormatNodeLabel(string name, CaptureNode node, bool isRoot)
        {
            var kind = KindRu(node.Kind);
            var bits = new System.Text.StringBuilder();
            bits.Append(name).Append("  (").Append(kind).Append(")");
            if (!isRoot && node.InstanceIndex > 0)
                bits.Append("  ·  экз. ").Append(node.InstanceIndex);
            if (node.Parameters.Count > 0)
                bits.Append("  ·  ").Append(node.Parameters.Count).Append(" пар.");
            return bits.ToString();
        }

        /// <summary>
        /// Case-insensitive mapping of three known kinds; other non-blank kinds are shown
        /// unchanged, and a null or blank kind becomes "узел".
        /// </summary>
        private static string KindRu(string kind)
        {
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "assembly": return "сборка";
                case "part": return "деталь";
                case "fragment": return "компонент";
                default: return string.IsNullOrWhiteSpace(kind) ? "узел" : kind;
            }
        }

        /// <summary>
        /// A master root cannot be unchecked: it is forced back to checked and marked captured
        /// without saving. A child toggles only its own Captured flag, not its descendants', and is
        /// recolored; then the whole library is saved.
        /// </summary>
        private void TreeOnAfterCheck(object sender, TreeViewEventArgs e)
        {
            if (_suppressTreeCheck) return;
            var tag = e.Node?.Tag as NodeTag;
            if (tag == null || _library == null || _projectId == null) return;

            if (tag.IsMasterRoot)
            {
                _suppressTreeCheck = true;
                e.Node.Checked = true;
                tag.Node.Captured = true;
                _suppressTreeCheck = false;
                return;
            }

            tag.Node.Captured = e.Node.Checked;
            e.Node.ForeColor = e.Node.Checked
                ? (IsNodeMissing(tag) ? Color.Red : Color.FromArgb(28, 25, 23))
                : Color.FromArgb(168, 162, 158);

            CaptureStore.UpsertModel(_library, tag.Graph);
            CaptureStore.SaveLibrary(_library);
        }

        private static TreeNode MakeUiNode(CaptureGraph graph, CaptureNode node, string text, bool isMasterRoot)
        {
            // NodeTag holds the same CaptureNode objects that live in _library, so editing
            // tag.Node edits the library in place.
            return new TreeNode(text) { Tag = new NodeTag { Graph = graph, Node = node, IsMasterRoot = isMasterRoot } };
        }

        /// <summary>
        /// Lists the catalog for the current mode from the live document, filters it, and checks
        /// each entry that is already captured.
        /// </summary>
        private void BindExplorerList()
        {
            if (_library == null || _activeGraph == null || _activeRoot == null)
            {
                _explorerList.Items.Clear();
                _status.Text = "Сначала захватите активную модель";
                return;
            }

            // The active document is read again here, since it can change between refreshes.
            var model = SwUiHelpers.ActiveDoc;
            if (model == null)
            {
                _explorerList.Items.Clear();
                _status.Text = "Нет активного документа";
                return;
            }

            List<CatalogItem> items;
            // CapturedModels and any unlisted mode produce an empty list.
            switch (_mode)
            {
                case ExplorerMode.Dimensions: items = SolidWorksParameterCatalog.Dimensions(model); break;
                case ExplorerMode.Features: items = SolidWorksParameterCatalog.Features(model); break;
                case ExplorerMode.Instances: items = SolidWorksParameterCatalog.Instances(model); break;
                case ExplorerMode.CustomProperties: items = SolidWorksParameterCatalog.CustomProperties(model); break;
                case ExplorerMode.Configurations: items = SolidWorksParameterCatalog.Configurations(model); break;
                case ExplorerMode.DrawingSheets: items = SolidWorksParameterCatalog.DrawingSheets(model); break;
                case ExplorerMode.DrawingViews: items = SolidWorksParameterCatalog.DrawingViews(model); break;
                default: items = new List<CatalogItem>(); break;
            }

            // Case-insensitive substring match on Name or Address; a null Address never matches.
            var filter = (_explorerFilter.Text ?? "").Trim();
            if (filter.Length > 0)
                items = items.Where(i => i.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                                        || (i.Address?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0).ToList();
            if (_capturedOnly.Checked)
                items = items.Where(i => CaptureStore.IsParameterCaptured(_activeRoot, i.Id, i.CadType)
                                        || CaptureStore.IsParameterCaptured(_activeRoot, i.Name, i.CadType)).ToList();

            // Suppression plus BeginUpdate keep the rebuild silent and drawn once.
            _suppressExplorerToggle = true;
            _explorerList.BeginUpdate();
            _explorerList.Items.Clear();
            var capturedCount = 0;
            foreach (var p in items)
            {
                bool captured;
                // Instance items count as captured through the matching node's Captured flag;
                // every other item counts as captured when the root holds a parameter under its Id
                // or its Name.
                if (string.Equals(p.CadType, "instance", StringComparison.OrdinalIgnoreCase))
                {
                    var inst = FindInstanceNode(_activeGraph, p);
                    captured = inst != null && inst.Captured;
                }
                else
                {
                    captured = CaptureStore.IsParameterCaptured(_activeRoot, p.Id, p.CadType)
                               || CaptureStore.IsParameterCaptured(_activeRoot, p.Name, p.CadType);
                }
                if (captured) capturedCount++;
                var label = p.Name;
                // Adds the value for non-instance items and a category prefix for any category
                // other than the four built-in ones; for example, Name "Width", Value "25" and
                // Category "Custom" give "[Custom] Width  =  25".
                if (!string.IsNullOrEmpty(p.Value) && !string.Equals(p.CadType, "instance", StringComparison.OrdinalIgnoreCase)) label += "  =  " + p.Value;
                if (!string.IsNullOrEmpty(p.Category) && p.Category != "Dimensions" && p.Category != "Features" && p.Category != "Document" && p.Category != "Instances")
                    label = "[" + p.Category + "] " + label;
                // The view wrapper keeps the CatalogItem for the check handler and supplies the
                // display text through ToString.
                _explorerList.Items.Add(new CatalogItemView(p, label), captured);
            }
            _explorerList.EndUpdate();
            _suppressExplorerToggle = false;
            _status.Text = "Захвачено " + capturedCount + " / " + items.Count + " · " + _activeGraph.Master?.Name;
        }

        /// <summary>
        /// ItemCheck fires before the list changes, so the index and new value are copied now and
        /// the work is posted with BeginInvoke to run after the event completes.
        /// </summary>
        private void ExplorerOnItemCheck(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck сработает до обновления состояния — читаем новое значение из аргументов
            if (_suppressExplorerToggle || _library == null || _activeGraph == null || _activeRoot == null || _projectId == null)
                return;
            var index = e.Index;
            var newValue = e.NewValue;

            BeginInvoke(new Action(() =>
            {
                // By the time the posted delegate runs, the list may have been rebound by a
                // refresh, so the index is checked again.
                if (index < 0 || index >= _explorerList.Items.Count) return;
                var view = _explorerList.Items[index] as CatalogItemView;
                if (view == null) return;

                var item = view.Item;
                // Instances toggle their node's Captured flag. When checked and the node has no
                // instance-type parameter yet, one is added; when unchecked, instance parameters
                // keyed by either Id or Name are removed.
                if (string.Equals(item.CadType, "instance", StringComparison.OrdinalIgnoreCase))
                {
                    var inst = FindInstanceNode(_activeGraph, item);
                    if (inst != null)
                    {
                        inst.Captured = newValue == CheckState.Checked;
                        if (inst.Captured)
                        {
                            if (inst.Parameters.All(p => !string.Equals(p.CadType, "instance", StringComparison.OrdinalIgnoreCase)))
                            {
                                CaptureStore.UpsertNodeParameter(inst, new CadParameter
                                {
                                    Id = item.Id,
                                    Name = item.Address ?? item.Name,
                                    Value = item.Value,
                                    CadType = "instance",
                                    FragmentName = item.Address ?? item.Name
                                });
                            }
                        }
                        if (!inst.Captured)
                        {
                            CaptureStore.RemoveNodeParameter(inst, item.Id, "instance");
                            CaptureStore.RemoveNodeParameter(inst, item.Name, "instance");
                        }
                    }
                }
                else if (newValue == CheckState.Checked)
                {
                    CaptureStore.UpsertNodeParameter(_activeRoot, new CadParameter { Id = item.Id, Name = item.Name, Value = item.Value, CadType = item.CadType });
                }
                else
                {
                    CaptureStore.RemoveNodeParameter(_activeRoot, item.Id, item.CadType);
                    CaptureStore.RemoveNodeParameter(_activeRoot, item.Name, item.CadType);
                }

                // Every change is persisted at once by upserting the graph and saving the whole
                // library.
                CaptureStore.UpsertModel(_library, _activeGraph);
                CaptureStore.SaveLibrary(_library);
            }));
        }

        /// <summary>
        /// Treats the item's Value as a component file path and matches non-root nodes by
        /// normalized path. One hit is returned directly. With several hits, an "экз. N" suffix in
        /// the name picks the node with InstanceIndex N, else the Nth by name; with three same-path
        /// nodes, "экз. 2" and no index 2, the second by name is chosen. An empty path or no path
        /// hit falls back to a name match on Address or Name.
        /// </summary>
        private static CaptureNode FindInstanceNode(CaptureGraph graph, CatalogItem item)
        {
            var path = CaptureStore.NormPath(item.Value);
            var addr = item.Address ?? item.Name;
            var instances = graph.Nodes.Where(n => !string.IsNullOrEmpty(n.ParentId)).ToList();

            if (path.Length > 0)
            {
                var byPath = instances
                    .Where(n => string.Equals(CaptureStore.NormPath(n.FilePath), path, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (byPath.Count == 1) return byPath[0];
                if (byPath.Count > 1)
                {
                    var m = System.Text.RegularExpressions.Regex.Match(item.Name ?? "", @"экз\.\s*(\d+)");
                    if (m.Success && int.TryParse(m.Groups[1].Value, out var idx))
                    {
                        var byIndex = byPath.FirstOrDefault(n => n.InstanceIndex == idx);
                        if (byIndex != null) return byIndex;
                        if (idx >= 1 && idx <= byPath.Count)
                            return byPath.OrderBy(n => n.Name).ElementAt(idx - 1);
                    }
                    // When several nodes share the path and no index resolves, only a name match
                    // among them is tried; this branch returns null without the general fallback.
                    return byPath.FirstOrDefault(n => string.Equals(n.Name, addr, StringComparison.OrdinalIgnoreCase));
                }
            }

            return instances.FirstOrDefault(n => string.Equals(n.Name, addr, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Last tooltip text, so the tooltip is reset only when the hovered path changes.
        /// </summary>
        private string _hoverPath = "";
        private void TreeOnMouseMove(object sender, MouseEventArgs e)
        {
            var node = _tree.GetNodeAt(e.X, e.Y);
            var path = PathOf(node);
            if (path == _hoverPath) return;
            _hoverPath = path;
            _tip.SetToolTip(_tree, path);
        }

        /// <summary>
        /// Node file path, else the master path for a root node, else an empty string for untagged
        /// or pathless nodes.
        /// </summary>
        private static string PathOf(TreeNode ui)
        {
            var tag = ui?.Tag as NodeTag;
            if (tag == null) return "";
            return tag.Node.FilePath ?? (tag.IsMasterRoot ? tag.Graph.Master?.Path : null) ?? "";
        }

        /// <summary>
        /// A node is missing only when it has a path and no file exists there; a node without a
        /// path never counts as missing.
        /// </summary>
        private static bool IsNodeMissing(NodeTag tag)
        {
            var path = tag.Node.FilePath ?? (tag.IsMasterRoot ? tag.Graph.Master?.Path : null);
            return !string.IsNullOrWhiteSpace(path) && !File.Exists(path);
        }

        private NodeTag SelectedTag()
        {
            return _tree.SelectedNode?.Tag as NodeTag;
        }

        /// <summary>
        /// Selects the first node, depth-first across roots, whose normalized path equals the
        /// wanted one, and scrolls it into view.
        /// </summary>
        private void SelectByPath(string path)
        {
            var want = CaptureStore.NormPath(path);
            foreach (TreeNode root in _tree.Nodes)
            {
                var hit = FindUi(root, want);
                if (hit != null)
                {
                    _tree.SelectedNode = hit;
                    hit.EnsureVisible();
                    return;
                }
            }
        }

        /// <summary>
        /// Pre-order search with case-insensitive comparison of normalized paths.
        /// </summary>
        private static TreeNode FindUi(TreeNode n, string wantNorm)
        {
            if (string.Equals(CaptureStore.NormPath(PathOf(n)), wantNorm, StringComparison.OrdinalIgnoreCase))
                return n;
            foreach (TreeNode child in n.Nodes)
            {
                var f = FindUi(child, wantNorm);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Captures the active document's structure, validates it, and carries over earlier choices
        /// for the same master. It then upserts the graph, marks it primary, saves and refreshes.
        /// It loads a fresh library from disk rather than using _library.
        /// </summary>
        private void DoCaptureActive()
        {
            if (_projectId == null)
            {
                MessageBox.Show("Сначала выберите проект (кнопка «Выбрать…»).", "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var model = SwUiHelpers.ActiveDoc;
            if (model == null)
            {
                MessageBox.Show("Нет активного документа SOLIDWORKS.", "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                var source = new SolidWorksCaptureSource(model);
                var graph = source.CaptureStructure(_projectId);
                // An invalid tree stops the capture before anything is saved.
                if (!DemoCaptureFactory.ValidateTree(graph, out var err))
                {
                    MessageBox.Show("Дерево Capture некорректно: " + err, "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // сохранить *данные* ранее выбранных параметров по тем же файлам (если модель переоткрыли)
                var library = CaptureStore.LoadLibrary(_projectId);
                var previous = CaptureStore.FindByMasterPath(library, graph.Master?.Path);
                if (previous != null)
                    MergePreservedParameters(previous, graph);

                CaptureStore.UpsertModel(library, graph);
                // Every successful capture makes this model the primary one, which moves the star
                // in the tree.
                library.PrimaryMasterPath = CaptureStore.NormPath(graph.Master?.Path);
                CaptureStore.SaveLibrary(library);
                RefreshState();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка захвата:\n" + ex.Message, "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps earlier nodes by normalized file path (the first node per path wins). Each new node
        /// with the same path takes the earlier Captured flag and, when the earlier node had
        /// parameters, deep copies of them.
        /// </summary>
        private static void MergePreservedParameters(CaptureGraph previous, CaptureGraph next)
        {
            var byPath = previous.Nodes
                .Where(n => !string.IsNullOrWhiteSpace(n.FilePath))
                .GroupBy(n => CaptureStore.NormPath(n.FilePath), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var node in next.Nodes)
            {
                var key = CaptureStore.NormPath(node.FilePath);
                if (key.Length == 0 || !byPath.TryGetValue(key, out var old))
                    continue;
                node.Captured = old.Captured;
                if (old.Parameters.Count > 0)
                    node.Parameters = old.Parameters.Select(p => new CadParameter
                    {
                        Id = p.Id, Name = p.Name, Value = p.Value, Unit = p.Unit, CadType = p.CadType, FragmentName = p.FragmentName
                    }).ToList();
            }

            // перекачать верхние параметры из прежнего корня тоже
            var oldRoot = previous.Nodes.FirstOrDefault(x => string.IsNullOrEmpty(x.ParentId));
            var newRoot = next.Nodes.FirstOrDefault(x => string.IsNullOrEmpty(x.ParentId));
            // Afterwards, if both roots have parameters and the old root's distinct Ids
            // (case-insensitive) are fewer than the new root's parameter count, the new root
            // receives the old list; for example, 2 old Ids against 5 new parameters leaves the
            // new root with the old 2. This list shares the old CadParameter objects instead of
            // copying them.
            if (oldRoot != null && newRoot != null && oldRoot.Parameters.Count > 0 && newRoot.Parameters.Count > 0)
            {
                var oldIds = new HashSet<string>(oldRoot.Parameters.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
                if (oldIds.Count > 0 && oldIds.Count < newRoot.Parameters.Count)
                {
                    newRoot.Parameters = oldRoot.Parameters.ToList();
                }
            }
        }

        /// <summary>
        /// Selects the file in Explorer when it exists, otherwise opens its folder, otherwise
        /// reports that both are missing.
        /// </summary>
        private void ShowInExplorer()
        {
            var path = PathOf(_tree.SelectedNode);
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show("У узла нет пути к файлу.", "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                if (File.Exists(path))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"")?.Dispose();
                else
                {
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        System.Diagnostics.Process.Start("explorer.exe", dir)?.Dispose();
                    else
                        MessageBox.Show("Файл и папка не найдены:\n" + path, "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Makes the selected node's graph primary, even when the selection is a child node.
        /// </summary>
        private void SetPrimary()
        {
            if (_library == null || _projectId == null) return;
            var tag = SelectedTag();
            if (tag == null) return;
            _library.PrimaryMasterPath = CaptureStore.NormPath(tag.Graph.Master?.Path);
            CaptureStore.SaveLibrary(_library);
            RefreshState();
        }

        /// <summary>
        /// Yes removes the node's subtree from its graph and also calls CaptureStore.RemoveModel
        /// for the node's normalized path. No removes only the subtree. Cancel changes nothing.
        /// Master roots are refused.
        /// </summary>
        private void UncaptureChildren()
        {
            if (_library == null || _projectId == null) return;
            var tag = SelectedTag();
            if (tag == null || tag.IsMasterRoot) return;
            var choice = MessageBox.Show(
                "Отменить захват «" + tag.Node.Name + "»?\n\n"
                + "Да — убрать из структуры и удалить данные из проекта.\n"
                + "Нет — убрать из структуры, сохранить данные.\n"
                + "Отмена — ничего не менять.",
                "Отменить захват детей",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning);
            if (choice == DialogResult.Cancel) return;
            var graph = tag.Graph;
            var path = CaptureStore.NormPath(tag.Node.FilePath);
            RemoveSubtree(graph, tag.Node.Id);
            CaptureStore.UpsertModel(_library, graph);
            if (choice == DialogResult.Yes && !string.IsNullOrEmpty(path))
                CaptureStore.RemoveModel(_library, path, true);
            CaptureStore.SaveLibrary(_library);
            RefreshState();
        }

        /// <summary>
        /// Needs a selected node but does not pass it on; it only opens the data management form
        /// for the project.
        /// </summary>
        private void DeleteReferences()
        {
            if (_library == null || _projectId == null) return;
            var tag = SelectedTag();
            if (tag == null) return;
            DataManagementForm.ShowForProject(FindForm(), _projectId);
        }

        /// <summary>
        /// Collects descendants by rescanning until no new Id is added, so node order does not
        /// matter. With nodes [C under B, B under A] and root A, the first pass adds B, the second
        /// adds C and the third changes nothing; A, B and C are removed.
        /// </summary>
        private static void RemoveSubtree(CaptureGraph graph, string rootId)
        {
            var remove = new HashSet<string>(StringComparer.Ordinal) { rootId };
            bool changed;
            do
            {
                changed = false;
                foreach (var n in graph.Nodes)
                {
                    if (n.ParentId != null && remove.Contains(n.ParentId) && remove.Add(n.Id))
                        changed = true;
                }
            } while (changed);
            graph.Nodes.RemoveAll(n => remove.Contains(n.Id));
        }

        /// <summary>
        /// Import is handled by the data management form, opened only when a project is set.
        /// </summary>
        private void DoImportComponents()
        {
            if (_projectId == null)
            {
                MessageBox.Show("Сначала выберите проект.", "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DataManagementForm.ShowForProject(FindForm(), _projectId);
        }

        /// <summary>
        /// Links a tree node to its graph and CaptureNode, and records whether it is the master
        /// root.
        /// </summary>
        private sealed class NodeTag
        {
            public CaptureGraph Graph;
            public CaptureNode Node;
            public bool IsMasterRoot;
        }

        /// <summary>
        /// List entry that keeps the catalog item and displays a precomputed label.
        /// </summary>
        private sealed class CatalogItemView
        {
            public CatalogItem Item { get; }
            private readonly string _label;
            public CatalogItemView(CatalogItem item, string label) { Item = item; _label = label; }
            public override string ToString() { return _label; }
        }

        /// <summary>
        /// Keeps one floating form holding its own new panel; FormClosed clears the field, so the
        /// next Show builds a fresh form.
        /// </summary>
        private static class FloatingFallback
        {
            private static Form _form;
            public static void Show()
            {
                if (_form == null || _form.IsDisposed)
                {
                    _form = new Form
                    {
                        Text = "Платформа CPQ · Захваченные модели",
                        Size = new Size(420, 640),
                        MinimumSize = new Size(360, 480),
                        StartPosition = FormStartPosition.CenterScreen,
                        FormBorderStyle = FormBorderStyle.SizableToolWindow
                    };
                    _form.Controls.Add(new CaptureModelsPanel { Dock = DockStyle.Fill });
                    _form.FormClosed += delegate { _form = null; };
                }
                _form.Show();
                _form.BringToFront();
            }
        }

        /// <summary>
        /// Display modes of the panel; only CapturedModels uses the tree, and each other mode picks
        /// one catalog in BindExplorerList.
        /// </summary>
        private enum ExplorerMode
        {
            CapturedModels,
            Dimensions,
            Features,
            CustomProperties,
            Instances,
            Configurations,
            DrawingSheets,
            DrawingViews
        }
    }
}
