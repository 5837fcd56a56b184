/*
 * A user control that shows one project's CAD capture graph as a model-structure tree with a
 * parameter table for the selected node, and lets the user save, import and export that graph as
 * JSON. Every view reads from the single `_graph` field: the constructor loads it or builds an
 * empty placeholder, `BindTree` rebuilds the tree and path line from it, and `ShowParams` fills
 * the table for whichever tree node is selected. Import swaps in a new graph only after it parses
 * and passes validation, then persists it and rebinds. Export writes the in-memory graph, so
 * unsaved state is exported as it is.
 */
using System.Windows.Forms;
using Cpq.Core.Capture;
using Cpq.UI;

namespace Cpq.Cad;

public sealed class CaptureForm : UserControl
{
    private readonly string _projectId;
    /// <summary>
    /// Not readonly because a successful import replaces the whole graph; all display code reads it
    /// fresh.
    /// </summary>
    private CaptureGraph _graph;
    private readonly TreeView _tree;
    private readonly ListView _params;
    private readonly Label _pathLine;
    private readonly Label _status;
    private readonly Panel _emptyHost;
    private readonly SplitContainer _split;

    public CaptureForm(string projectId)
    {
        // A null or blank id becomes "untitled", otherwise the id is trimmed; this value keys
        // loading, saving, the status path and the default export file name.
        _projectId = string.IsNullOrWhiteSpace(projectId) ? "untitled" : projectId.Trim();
        // When the store has nothing for this id, an empty placeholder is used, which `BindTree`
        // shows as the empty state.
        _graph = CaptureStore.Load(_projectId) ?? EmptyGraph(_projectId);

        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;

        var strip = WorkspaceChrome.CreateCommandStrip(48, true);
        var btnSave = WorkspaceChrome.PrimaryButton("Сохранить", 108, 32);
        // Saves whatever `_graph` currently holds, including a freshly imported one, and shows the
        // file path it was written to.
        btnSave.Click += (_, _) =>
        {
            CaptureStore.Save(_graph);
            _status.Text = "Сохранено · " + CaptureStore.PathFor(_projectId);
            UiMsg.Snack(this, "Захват сохранён", "", 2f);
        };
        var btnImport = WorkspaceChrome.SecondaryButton("Импорт…", 96, 32);
        btnImport.Click += (_, _) => ImportJson();
        var btnExport = WorkspaceChrome.SecondaryButton("Экспорт…", 96, 32);
        btnExport.Click += (_, _) => ExportJson();
        strip.Controls.Add(btnSave);
        strip.Controls.Add(btnImport);
        strip.Controls.Add(btnExport);

        _pathLine = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            Padding = new Padding(16, 6, 16, 0),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            BackColor = CpqTheme.Background,
        };

        _split = SplitLayout.Create(Orientation.Vertical, 380, 180, 220);
        _split.BackColor = CpqTheme.Border;
        _tree = new TreeView();
        WorkspaceChrome.StyleTreeView(_tree);
        // Each selection change rebuilds the parameter table for the newly selected node.
        _tree.AfterSelect += (_, _) => ShowParams();

        _params = new ListView();
        WorkspaceChrome.StyleListView(_params);
        // These four columns line up with the four strings each row gets in `ShowParams`.
        _params.Columns.Add("Параметр", 160);
        _params.Columns.Add("Значение", 200);
        _params.Columns.Add("Ед.", 56);
        _params.Columns.Add("Id", 100);

        var treePane = WorkspaceChrome.CreatePane("Структура модели", _tree);
        var paramPane = WorkspaceChrome.CreatePane("Захваченные параметры", _params);
        _split.Panel1.Controls.Add(treePane);
        _split.Panel2.Controls.Add(paramPane);

        _emptyHost = WorkspaceChrome.CreateEmptyState(
            "Нет захваченной модели",
            "Откройте модель в T-FLEX и выполните Capture в Add-in,\nили импортируйте JSON захвата.");
        // Starts hidden; `BindTree` decides whether the empty state or the split view is shown.
        _emptyHost.Visible = false;

        _status = WorkspaceChrome.CreateStatusBar(CaptureStore.PathFor(_projectId));

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = CpqTheme.Background,
        };
        // Docked controls are laid out in reverse of the order they were added, so the strip added
        // last takes the top edge above the path line, and the fill panel added first gets the
        // remaining space.
        content.Controls.Add(_split);
        content.Controls.Add(_emptyHost);
        Controls.Add(content);
        Controls.Add(_status);
        Controls.Add(_pathLine);
        Controls.Add(strip);
        // Called last because it writes to the tree, list, labels, split and empty host, which
        // must all exist by now.
        BindTree();
    }

    /// <summary>
    /// The empty master name makes the first check in `BindTree` show the empty state for this
    /// placeholder.
    /// </summary>
    private static CaptureGraph EmptyGraph(string projectId) =>
        new()
        {
            ProjectId = projectId,
            CaptureId = "empty",
            CadSystem = "T-FLEX",
            CapturedAtUtc = DateTimeOffset.UtcNow,
            SourceNote = "empty",
            Master = new MasterRef { Name = "", Path = "" },
            Nodes = [],
        };

    private void BindTree()
    {
        // Every return path below pairs this with `EndUpdate`, so the tree is never left
        // suspended.
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        _params.Items.Clear();

        // The empty state is shown when there are no nodes, the master name is blank, or the name
        // starts with the "(нет" prefix.
        if (_graph.Nodes.Count == 0 || string.IsNullOrWhiteSpace(_graph.Master?.Name) || _graph.Master.Name.StartsWith("(нет", StringComparison.Ordinal))
        {
            _pathLine.Text = "Мастер не выбран";
            _emptyHost.Visible = true;
            _split.Visible = false;
            _tree.EndUpdate();
            return;
        }

        // A graph that has nodes but fails validation also gets the empty state, and the path line
        // shows the reason.
        if (!DemoCaptureFactory.ValidateTree(_graph, out var validationError))
        {
            _pathLine.Text = "Некорректный захват: " + validationError;
            _emptyHost.Visible = true;
            _split.Visible = false;
            _tree.EndUpdate();
            return;
        }

        _emptyHost.Visible = false;
        _split.Visible = true;
        _pathLine.Text = $"{_graph.Master.Name}    ·    {_graph.Master.Path}    ·    rev {_graph.Master.Rev}";

        // The root is the first node with a null or empty `ParentId`.
        var root = _graph.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
        // Builds the subtree depth-first; `Tag` holds the node id so `ShowParams` can find the
        // node again. Kind matching ignores case, so "Assembly" shows as "сборка", while an
        // unknown kind such as "sketch" is shown unchanged.
        TreeNode AddRecursive(CaptureNode n)
        {
            var kind = string.Equals(n.Kind, "assembly", StringComparison.OrdinalIgnoreCase) ? "сборка"
                : string.Equals(n.Kind, "part", StringComparison.OrdinalIgnoreCase) ? "деталь"
                : n.Kind;
            var tn = new TreeNode(n.Name + "   (" + kind + ")") { Tag = n.Id };
            foreach (var ch in DemoCaptureFactory.ChildrenOf(_graph, n.Id))
                tn.Nodes.Add(AddRecursive(ch));
            return tn;
        }

        // With no root the tree stays empty and the status bar keeps its earlier text.
        if (root is null)
        {
            _tree.EndUpdate();
            return;
        }

        var rootTn = AddRecursive(root);
        _tree.Nodes.Add(rootTn);
        _tree.ExpandAll();
        _tree.SelectedNode = rootTn;
        _tree.EndUpdate();
        // Called explicitly after `EndUpdate` so the table shows the root's parameters once
        // binding finishes.
        ShowParams();
        _status.Text = $"{_graph.Nodes.Count} узлов · {_graph.SourceNote} · {CaptureStore.PathFor(_projectId)}";
    }

    private void ShowParams()
    {
        _params.Items.Clear();
        // Null when nothing is selected or the tag is not a string, and the table then stays
        // cleared.
        var id = _tree.SelectedNode?.Tag as string;
        if (id is null) return;
        var node = _graph.Nodes.FirstOrDefault(n => n.Id == id);
        if (node is null) return;
        if (node.Parameters.Count == 0)
        {
            // A single placeholder row tells the user the node really has no parameters, rather
            // than leaving the table looking unloaded.
            _params.Items.Add(new ListViewItem(["(нет параметров)", "", "", ""]));
            return;
        }
        foreach (var p in node.Parameters)
        {
            var val = p.Value ?? "";
            // Long values are cut to fit: a 100-character value becomes its first 77 characters
            // plus "…", 78 characters in all.
            if (val.Length > 80) val = val[..77] + "…";
            var li = new ListViewItem([p.Name ?? "", val, p.Unit ?? "", p.Id ?? ""]);
            _params.Items.Add(li);
        }
    }

    private void ImportJson()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Capture JSON|*.json;*.capture.json|All|*.*",
            Title = "Импорт Capture JSON",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // `_graph` is left untouched until the file both parses and validates, so a bad import
            // never replaces the shown model.
            var g = CaptureSerializer.ReadFile(dlg.FileName);
            if (g is null)
            {
                UiMsg.Alert(this, "Не удалось разобрать JSON.", Text);
                return;
            }
            if (!DemoCaptureFactory.ValidateTree(g, out var err))
            {
                UiMsg.Alert(this, "Дерево невалидно: " + err, Text);
                return;
            }
            // The project id is overwritten so the save below goes to this form's project,
            // whatever id the file carried.
            g.ProjectId = _projectId;
            _graph = g;
            CaptureStore.Save(_graph);
            BindTree();
            // Set after `BindTree`, because `BindTree` writes its own status text on success.
            _status.Text = "Импортировано · " + dlg.FileName;
            UiMsg.Snack(this, "Захват импортирован", "", 2f);
        }
        catch (Exception ex)
        {
            UiMsg.Alert(this, ex.Message, Text);
        }
    }

    private void ExportJson()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "Capture JSON|*.capture.json|JSON|*.json",
            FileName = _projectId + ".capture.json",
            Title = "Экспорт Capture JSON",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Writes the in-memory graph, so unsaved changes are exported too; I/O errors are
            // shown in an alert.
            CaptureSerializer.WriteFile(dlg.FileName, _graph);
            _status.Text = "Экспортировано · " + dlg.FileName;
            UiMsg.Snack(this, "Захват экспортирован", "", 2f);
        }
        catch (Exception ex)
        {
            UiMsg.Alert(this, ex.Message, Text);
        }
    }
}
