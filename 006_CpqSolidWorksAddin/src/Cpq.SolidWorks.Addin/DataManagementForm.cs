using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cpq.Core.Capture;

namespace Cpq.SolidWorks.Addin;

/// <summary>Управление данными проекта: библиотека захваченных моделей — пути мастеров, основная модель, удаление ссылок.</summary>
public sealed class DataManagementForm : Form
{
    private readonly CaptureLibrary _library;
    private readonly ListView _list;
    private readonly Label _status;

    public static void ShowForProject(IWin32Window? owner, string? projectId)
    {
        // A blank id shows a warning and opens nothing.
        if (string.IsNullOrWhiteSpace(projectId))
        {
            MessageBox.Show("Проект не выбран.", "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var form = new DataManagementForm(projectId!);
        if (owner != null) form.ShowDialog(owner);
        else form.ShowDialog();
    }

    public DataManagementForm(string projectId)
    {
        // The library is loaded once. Every button edits this instance and saves it whole.
        _library = CaptureStore.LoadLibrary(projectId);
        Text = "Платформа CPQ · Управление данными";
        Width = 760;
        Height = 440;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        BackColor = AddinChrome.Surface;

        _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        _list.Columns.Add("Модель", 180);
        _list.Columns.Add("Мастер-файл", 380);
        _list.Columns.Add("Состояние", 120);

        _status = new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(12, 6, 12, 4), Text = "Библиотека: " + CaptureStore.LibraryPathFor(projectId) };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(12, 10, 12, 8), FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.AddRange(new Control[]
        {
            AddinChrome.OutlineButton("Указать файл…", 130, (_, _) => Relink()),
            AddinChrome.OutlineButton("Сменить папку…", 140, (_, _) => MoveFolder()),
            AddinChrome.OutlineButton("Сделать основной", 150, (_, _) => Change(m => _library.PrimaryMasterPath = CaptureStore.NormPath(m.Master?.Path))),
            AddinChrome.OutlineButton("Удалить ссылки", 140, (_, _) => Change(m => CaptureStore.RemoveModel(_library, m.Master?.Path ?? "", true))),
            AddinChrome.PrimaryButton("Закрыть", 100, (_, _) => Close()),
        });

        // The Fill control goes in first because the last-added control docks first. The status
        // label takes the top, the buttons take the bottom, and the list gets the rest.
        Controls.Add(_list);
        Controls.Add(buttons);
        Controls.Add(_status);
        Bind();
    }

    /// <summary>
    /// This is null when nothing is selected or the row's tag is not a CaptureGraph.
    /// </summary>
    private CaptureGraph? Selected => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as CaptureGraph : null;

    private void Bind()
    {
        _list.Items.Clear();
        foreach (var model in _library.Models)
        {
            // The primary model is matched on NormPath results, ignoring case.
            var primary = string.Equals(CaptureStore.NormPath(model.Master?.Path), CaptureStore.NormPath(_library.PrimaryMasterPath), StringComparison.OrdinalIgnoreCase);
            // This falls back to the capture id when the model has no master name.
            var row = new ListViewItem((model.Master?.Name ?? model.CaptureId) + (primary ? "  ★" : "")) { Tag = model };
            row.SubItems.Add(model.Master?.Path ?? "");
            row.SubItems.Add(CaptureStore.IsMasterMissing(model) ? "нет файла" : "ок");
            if (CaptureStore.IsMasterMissing(model)) row.ForeColor = Color.Red;
            _list.Items.Add(row);
        }
    }

    /// <summary>Изменить выбранную модель и сохранить библиотеку.</summary>
    private void Change(Action<CaptureGraph> change)
    {
        var model = Selected;
        if (model == null)
        {
            MessageBox.Show(this, "Выберите модель в списке.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The order is mutate, save, then rebind, so the list shows what was saved. The rebuild
        // clears the list, which drops the selection.
        change(model);
        CaptureStore.SaveLibrary(_library);
        Bind();
    }

    private void Relink()
    {
        // With no selection, this only shows the select-a-model message, because Change returns
        // before saving. No file dialog opens.
        if (Selected == null) { Change(_ => { }); return; }
        using var dlg = new OpenFileDialog { Title = "Новое расположение мастер-файла", FileName = Path.GetFileName(Selected.Master?.Path ?? "") };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            Change(m => CaptureStore.ChangeMasterLocation(_library, m.Master?.Path, dlg.FileName));
    }

    private void MoveFolder()
    {
        // As in Relink, no selection means only the message is shown and no folder dialog opens.
        if (Selected == null) { Change(_ => { }); return; }
        using var dlg = new FolderBrowserDialog { Description = "Новая папка проекта (файлы мастеров)" };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            Change(m => CaptureStore.ChangeFolderLocation(_library, Path.GetDirectoryName(CaptureStore.NormPath(m.Master?.Path)) ?? "", dlg.SelectedPath));
    }
}
