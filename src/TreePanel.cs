/*
 * Shows the topology as a zoomable map under a row of zoom buttons and turns gestures on it into
 * actions. A double-click or the context menu opens or renames the device through the hosting
 * MainWindow, and dropping one node on another links them. Refresh reloads the engine's tree into
 * the view.
 */
using System.Windows;
using System.Windows.Controls;
using MrezhovaKarta.Core.Topology;

namespace MrezhovaKarta.App;

/// <summary>Раздел с карта: TopologyView и лента за мащаба. onlyCable = без Wi-Fi клиентите.</summary>
public sealed class TreePanel : DockPanel
{
    private readonly TopologyView _view = new();
    private readonly bool _onlyCable;

    public TreePanel(bool onlyCable)
    {
        _onlyCable = onlyCable;
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
        void Add(string text, Action click) { var b = new Button { Content = text, MinWidth = 36, Margin = new Thickness(0, 0, 4, 0) }; b.Click += (_, _) => click(); bar.Children.Add(b); }
        Add("+", () => _view.ZoomBy(1.2));
        Add("−", () => _view.ZoomBy(1 / 1.2));
        Add("100 %", _view.ResetZoom);
        Add(Loc.T("TreeFit"), _view.Fit);
        SetDock(bar, Dock.Top);
        Children.Add(bar);
        Children.Add(_view);

        _view.NodeDoubleClicked += n => { if (n.Device is { } d) Main?.OpenCard(d.Mac); };
        _view.NodeMenuRequested += (n, _) =>
        {
            if (n.Device is not { } d) return;
            var rename = new MenuItem { Header = Loc.T("MenuRename") };
            rename.Click += (_, _) => Main?.RenameDevice(d.Mac);
            var card = new MenuItem { Header = Loc.T("MenuCard") };
            card.Click += (_, _) => Main?.OpenCard(d.Mac);
            new ContextMenu { Items = { rename, card }, PlacementTarget = _view, IsOpen = true };
        };
        _view.NodeDropped += (node, target) =>
        {
            // A drop involving a node with no device, or made while no engine exists, is ignored.
            // Otherwise the target's MAC becomes the dragged device's link, stored through
            // Inventory.Update before the topology is rebuilt so the new tree uses it.
            if (App.Engine is not { } engine || node.Device is not { } d || target.Device is not { } t) return;
            d.LinkedTo = t.Mac;
            engine.Inventory.Update(d);
            engine.RebuildTopology();
        };
    }

    /// <summary>
    /// Null while the panel is not inside a MainWindow, which makes the menu and double-click
    /// actions do nothing.
    /// </summary>
    private MainWindow? Main => Window.GetWindow(this) as MainWindow;

    public void Refresh() => _view.SetTree(App.Engine?.Topology, _onlyCable ? n => !n.ViaWifi : null);
}
