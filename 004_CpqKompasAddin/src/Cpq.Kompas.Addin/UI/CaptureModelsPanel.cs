/*
 * Provides a KOMPAS-3D docked panel that shows the capture state of the active model and lets the
 * user capture it and toggle captured nodes and variables. RefreshState reloads the project,
 * library and matching graph every five seconds and rebuilds the tree and variable list under
 * _suppressChecks. DoCaptureActive captures the active document and carries over earlier choices
 * for matching nodes, then saves and refreshes. The check handlers change the cached graph and
 * write it back through SaveActive. They rely on the _library, _activeGraph and _activeRoot values
 * set by the last refresh.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cpq.Core.Capture;

namespace Cpq.Kompas.Addin
{
    /// <summary>
    /// Панель CPQ «Захват» для КОМПАС-3D: захват активной модели в библиотеку проекта,
    /// дерево захваченных узлов (CheckBox = захвачен) и переменные модели (CheckBox = параметр захвачен).
    /// </summary>
    public sealed class CaptureModelsPanel : UserControl
    {
        /// <summary>
        /// The host assigns this callback; when it is unset, ShowOrFocus does nothing.
        /// </summary>
        public static Action ShowDockedRequested;

        private readonly Label _projectLabel;
        private readonly Button _captureButton;
        private readonly TreeView _tree;
        private readonly CheckedListBox _variables;
        private readonly Label _status;
        private readonly System.Windows.Forms.Timer _refreshTimer;

        /// <summary>
        /// These fields hold the result of the last RefreshState, and the check handlers and
        /// SaveActive edit and save these same objects.
        /// </summary>
        private CaptureLibrary _library;
        private string _projectId;
        private CaptureGraph _activeGraph;
        private CaptureNode _activeRoot;
        /// <summary>
        /// Set while lists are filled in code so that check events raised by filling do not write
        /// to the library.
        /// </summary>
        private bool _suppressChecks;

        public static void ShowOrFocus()
        {
            ShowDockedRequested?.Invoke();
        }

        public CaptureModelsPanel()
        {
            Dock = DockStyle.Fill;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(248, 250, 252);

            _projectLabel = new Label { Dock = DockStyle.Top, Height = 24, Padding = new Padding(8, 4, 8, 0), Text = "Проект: —" };
            _captureButton = new Button { Dock = DockStyle.Top, Height = 30, Text = "Захватить активную модель" };
            _captureButton.Click += (_, _) => DoCaptureActive();
            _tree = new TreeView { Dock = DockStyle.Top, Height = 200, CheckBoxes = true };
            _tree.AfterCheck += TreeOnAfterCheck;
            _variables = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
            _variables.ItemCheck += VariablesOnItemCheck;
            _status = new Label { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(8, 2, 8, 0), ForeColor = Color.FromArgb(87, 83, 78) };

            // Docked controls are laid out from the last added to the first. The status bar takes
            // the bottom, then the project label, button, tree and caption stack from the top, and
            // the variable list fills what remains.
            Controls.Add(_variables);
            Controls.Add(new Label { Dock = DockStyle.Top, Height = 20, Padding = new Padding(8, 2, 8, 0), Text = "Переменные модели" });
            Controls.Add(_tree);
            Controls.Add(_captureButton);
            Controls.Add(_projectLabel);
            Controls.Add(_status);

            _refreshTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _refreshTimer.Tick += (_, _) => RefreshState();
            // The timer starts only once the control has a handle, and it is disposed together
            // with the panel.
            HandleCreated += (_, _) =>
            {
                _refreshTimer.Start();
                RefreshState();
            };
            Disposed += (_, _) => _refreshTimer.Dispose();
        }

        /// <summary>Перечитать проект, библиотеку и активный документ.</summary>
        public void RefreshState()
        {
            // A tick that arrives after disposal returns early instead of touching disposed
            // controls.
            if (IsDisposed)
                return;
            try
            {
                _projectId = DesktopSession.CurrentProjectId;
                var doc = KompasHost.ActiveDocument;
                var path = KompasHost.PathOf(doc);
                _projectLabel.Text = _projectId == null ? "Проект не выбран" : "Проект: " + _projectId;
                _library = _projectId == null ? null : CaptureStore.LoadLibrary(_projectId);
                // Matching runs only with a loaded library and an active document; otherwise the
                // panel shows no graph.
                _activeGraph = _library != null && doc != null ? CaptureStore.FindMatchingActive(_library, path) : null;
                // The root is the node with no ParentId; the tree and variable list hang off it.
                _activeRoot = _activeGraph?.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
                _captureButton.Enabled = _projectId != null && doc != null;
                _captureButton.Text = (_activeGraph != null ? "Перезахватить" : "Захватить")
                    + " активную модель" + (doc == null ? "" : ": " + Path.GetFileName(path));

                _suppressChecks = true;
                _tree.BeginUpdate();
                try
                {
                    _tree.Nodes.Clear();
                    if (_activeGraph != null)
                    {
                        // The root label falls back to the master's name when the graph has no
                        // parentless node.
                        var root = _tree.Nodes.Add(_activeRoot?.Name ?? _activeGraph.Master?.Name);
                        root.Tag = _activeRoot;
                        root.Checked = _activeRoot?.Captured ?? false;
                        foreach (var n in _activeGraph.Nodes.Where(n => !string.IsNullOrEmpty(n.ParentId)))
                        {
                            // A node Bolt with instance index 2 and kind part shows as "Bolt [2] ·
                            // part".
                            var item = root.Nodes.Add(n.Name + (n.InstanceIndex.HasValue ? " [" + n.InstanceIndex + "]" : "") + " · " + n.Kind);
                            item.Tag = n;
                            item.Checked = n.Captured;
                        }
                        root.Expand();
                    }
                }
                finally
                {
                    _tree.EndUpdate();
                }

                _variables.BeginUpdate();
                try
                {
                    _variables.Items.Clear();
                    if (_activeRoot != null)
                    {
                        // Variables are listed only for a graph with a root, and each one is
                        // checked if the root already captures that ID and type.
                        foreach (var item in KompasParameterCatalog.Dimensions(doc))
                            _variables.Items.Add(new ItemView(item), CaptureStore.IsParameterCaptured(_activeRoot, item.Id, item.CadType));
                    }
                }
                finally
                {
                    _variables.EndUpdate();
                }
                _suppressChecks = false;

                _status.Text = _activeGraph == null
                    ? (doc == null ? "Нет активного документа" : "Модель не захвачена")
                    : "Узлов: " + _activeGraph.Nodes.Count + " · параметров: " + _activeRoot?.Parameters.Count;
            }
            catch (Exception ex)
            {
                // The flag is cleared here too, or an exception would leave both check handlers
                // disabled.
                _suppressChecks = false;
                _status.Text = "Ошибка панели: " + ex.Message;
            }
        }

        private void DoCaptureActive()
        {
            var doc = KompasHost.ActiveDocument;
            // _projectId comes from the last refresh, not from a fresh read of the session.
            if (_projectId == null || doc == null)
                return;
            try
            {
                var graph = new KompasCaptureSource(doc).CaptureStructure(_projectId);
                // An invalid tree aborts before the library is loaded or changed.
                if (!DemoCaptureFactory.ValidateTree(graph, out var err))
                {
                    MessageBox.Show("Дерево Capture некорректно: " + err, "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // сохранить выбор прежнего захвата тех же файлов
                var library = CaptureStore.LoadLibrary(_projectId);
                var previous = CaptureStore.FindByMasterPath(library, graph.Master?.Path);
                foreach (var node in graph.Nodes)
                {
                    // A node inherits earlier choices only when both its ID and normalized file
                    // path match the previous capture. It gets that capture's flag and a copy of
                    // its parameter list; other nodes keep the fresh values.
                    var old = previous?.Nodes.FirstOrDefault(o => o.Id == node.Id
                        && string.Equals(CaptureStore.NormPath(o.FilePath), CaptureStore.NormPath(node.FilePath), StringComparison.OrdinalIgnoreCase));
                    if (old == null)
                        continue;
                    node.Captured = old.Captured;
                    node.Parameters = old.Parameters.ToList();
                }

                CaptureStore.UpsertModel(library, graph);
                // The just-captured model becomes the library's primary master.
                library.PrimaryMasterPath = CaptureStore.NormPath(graph.Master?.Path);
                CaptureStore.SaveLibrary(library);
                RefreshState();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка захвата:\n" + ex.Message, "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void TreeOnAfterCheck(object sender, TreeViewEventArgs e)
        {
            // The root's Tag can be null when no root node was found, and then the check is
            // ignored.
            if (_suppressChecks || !(e.Node.Tag is CaptureNode node))
                return;
            node.Captured = e.Node.Checked;
            SaveActive();
        }

        private void VariablesOnItemCheck(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck fires before the item's state changes, so NewValue gives the state being
            // set.
            if (_suppressChecks || _activeRoot == null || !(_variables.Items[e.Index] is ItemView view))
                return;
            var item = view.Item;
            if (e.NewValue == CheckState.Checked)
                CaptureStore.UpsertNodeParameter(_activeRoot, new CadParameter { Id = item.Id, Name = item.Name, Value = item.Value, CadType = item.CadType });
            else
                CaptureStore.RemoveNodeParameter(_activeRoot, item.Id, item.CadType);
            SaveActive();
        }

        private void SaveActive()
        {
            // Nothing is saved before a refresh has found a graph.
            if (_library == null || _activeGraph == null)
                return;
            CaptureStore.UpsertModel(_library, _activeGraph);
            CaptureStore.SaveLibrary(_library);
            _status.Text = "Узлов: " + _activeGraph.Nodes.Count + " · параметров: " + _activeRoot?.Parameters.Count;
        }

        private sealed class ItemView
        {
            public ItemView(CatalogItem item) { Item = item; }
            public CatalogItem Item { get; }
            /// <summary>
            /// CheckedListBox shows this text, for example "Length  =  120".
            /// </summary>
            public override string ToString() => Item.Name + "  =  " + Item.Value;
        }
    }
}
