/*
 * A control that shows a project's parameter bindings with their health, and re-links them against
 * the current capture graph and project entities. Opening it and clicking "Пересвязка" both run
 * RunRemap: it loads the graph and entity refs, lets BindingRemapper update the map's health and
 * count broken bindings, saves the map, and redraws the list. The Save button writes the map as it
 * stands.
 */
using Cpq.Core.Capture;
using Cpq.UI;

namespace Cpq.Cad;

public sealed class BindingsForm : UserControl
{
    private readonly string _projectId;
    private BindingMap _map;
    private readonly ListBox _list;
    private readonly Label _status;

    public BindingsForm(string projectId)
    {
        // A blank id becomes "untitled", and this id is used for every load and save below.
        _projectId = string.IsNullOrWhiteSpace(projectId) ? "untitled" : projectId.Trim();
        CaptureGraph graph = CaptureStore.Load(_projectId);
        // A new map takes its capture id from the graph, or an empty string if there is no graph.
        _map = BindingsStore.Load(_projectId) ?? new BindingMap { ProjectId = _projectId, CaptureId = graph?.CaptureId ?? "" };
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;

        FlowLayoutPanel bar = WorkspaceChrome.CreateCommandStrip(48, true);
        _status = WorkspaceChrome.CreateStatusBar("");

        GalleryButton btnRemap = WorkspaceChrome.SecondaryButton("Пересвязка", 110, 32);
        btnRemap.Click += (_, _) => RunRemap();
        GalleryButton btnSave = WorkspaceChrome.PrimaryButton("Сохранить", 100, 32);
        btnSave.Click += (_, _) =>
        {
            BindingsStore.Save(_map);
            _status.Text = "Сохранено · " + BindingsStore.PathFor(_projectId);
            UiMsg.Snack(this, "Привязки сохранены", "", 2);
        };
        bar.Controls.Add(btnRemap);
        bar.Controls.Add(btnSave);

        _list = new ListBox
        {
            Dock = DockStyle.Fill,
            Font = CpqTheme.UiFont,
            IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle
        };
        // The Fill list is added first, so the status bar and strip added after it claim their
        // edges, and the list fills what remains.
        Controls.Add(_list);
        Controls.Add(_status);
        Controls.Add(bar);
        // Because of this call, opening the form already saves the map.
        RunRemap();
    }

    private void RunRemap()
    {
        CaptureGraph graph = CaptureStore.Load(_projectId);
        var entities = LoadEntities();
        // The map is saved even when bindings are broken.
        int broken = BindingRemapper.Remap(_map, graph, entities);
        BindingsStore.Save(_map);
        RefreshList();
        _status.Text = broken == 0
            ? $"All {_map.Bindings.Count} bindings OK"
            : $"{broken} broken / {_map.Bindings.Count} total — fix before Run";
        UiMsg.Snack(this, broken == 0 ? "Пересвязка OK" : $"{broken} ошибок", "", 2.5f);
    }

    private System.Collections.Generic.List<ProjectEntityRef> LoadEntities()
    {
        return ProjectStore.LoadEntityRefs(_projectId);
    }

    private void RefreshList()
    {
        _list.Items.Clear();
        // Grouped by health value, then by id.
        foreach (ParamBinding b in _map.Bindings.OrderBy(x => x.Health).ThenBy(x => x.Id))
        {
            // Health values other than OK are shown as their enum name in upper case.
            string tag = b.Health == BindingHealth.OK ? "OK" : b.Health.ToString().ToUpperInvariant();
            string detail = string.IsNullOrEmpty(b.HealthDetail) ? "" : " — " + b.HealthDetail;
            _list.Items.Add($"[{tag}] {b.CaptureNodeId}.{b.CadParameterId} ← {b.TargetKind}:{b.TargetKey}{detail}");
        }
    }
}
