/*
 * Shows a grid that previews imported name candidates next to what the engine's inventory
 * currently holds for each MAC, lets the user tick rows and edit names, and writes the chosen
 * names when Apply is pressed. Each row's Take and Name changes, plus finished cell edits, refresh
 * the ticked-rows counter. Apply stores the written/unchanged counts from NameImport.Apply in
 * Result and closes with DialogResult true.
 */
using System.IO;
using System.Windows;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MrezhovaKarta.Core;

namespace MrezhovaKarta.App;

public sealed partial class ImportRow : ObservableObject
{
    /// <summary>
    /// Starts ticked only for candidates that are not uncertain; changes raise PropertyChanged,
    /// which recounts.
    /// </summary>
    [ObservableProperty] private bool _take;
    [ObservableProperty] private string _name = "";
    public required string Mac { get; init; }
    public string Ip { get; init; } = "";
    public string Now { get; init; } = "";
    public string Source { get; init; } = "";
    public string Hint { get; init; } = "";
    public bool Uncertain { get; init; }
}

public partial class ImportPreviewWindow : Window
{
    private readonly List<ImportRow> _rows;

    public ImportPreviewWindow(string file, List<NameCandidate> candidates)
    {
        InitializeComponent();
        var inv = App.Engine.Inventory;
        _rows = candidates.Select(c =>
        {
            var d = inv.Get(c.Mac);
            // A MAC unknown to the inventory shows a "not seen" text; otherwise its display name
            // and IP, plus an offline suffix when not online.
            string now = d == null
                ? Loc.T("ImportNotSeen")
                : Inventory.DisplayName(d) + " · " + d.Ip + (d.Online ? "" : $" ({Loc.T("FilterOffline").ToLowerInvariant()})");
            // Uncertainty takes priority, so an uncertain candidate that also has a manual name
            // only shows the uncertain hint.
            string hint = c.Uncertain ? Loc.T("ImportUncertain")
                        : d?.ManualName != null ? Loc.T("ImportManualWins")
                        : "";
            return new ImportRow
            {
                Take = !c.Uncertain, Name = c.Name, Mac = c.Mac, Ip = c.Ip,
                Now = now, Source = $"{c.Sheet}:{c.Row}", Hint = hint, Uncertain = c.Uncertain,
            };
        }).ToList();
        Grid.ItemsSource = _rows;
        InfoText.Text = string.Format(Loc.T("ImportInfo"), Path.GetFileName(file));
        UpdateCount();
        // Every Take or Name change on any row recounts the ticked rows.
        foreach (var r in _rows) r.PropertyChanged += (_, _) => UpdateCount();
    }

    private void UpdateCount()
    {
        CountText.Text = $"{_rows.Count(r => r.Take)} / {_rows.Count}";
    }

    // изчакай завършването на inline-едита
    private void Grid_CellEditEnding(object? sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(UpdateCount);

    public (int written, int unchanged) Result { get; private set; }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Commits a pending row edit first, so a checkbox or name still in edit mode is included
        // in the selection.
        Grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        // Ticked rows with blank names are dropped; names are trimmed, and the sheet/row fields
        // become "" and 0.
        var chosen = _rows.Where(r => r.Take && !string.IsNullOrWhiteSpace(r.Name))
                          .Select(r => new NameCandidate(r.Mac, r.Name.Trim(), r.Ip, "", 0, false));
        Result = NameImport.Apply(App.Engine.Inventory, chosen);
        DialogResult = true;
    }
}
