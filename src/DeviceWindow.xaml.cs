/*
 * Shows and edits one device in a dialog. The constructor gathers facts from several sources into
 * a padded text block: the device record, outages, Wi-Fi hops, best signals and events from the
 * engine database, and router access lists and other inventory entries. It fills the edit controls
 * and merges outages, recent events and Wi-Fi roams into one history list. Save_Click writes the
 * edits back to the same Device instance, rewrites the expected-AP rules and rebuilds the
 * topology. Forget_Click removes the device after a Yes. The _aps and _others lists built here map
 * combo-box indexes back to values when saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;

namespace MrezhovaKarta.App;

public partial class DeviceWindow : Window
{
    private readonly Device _d;
    /// <summary>
    /// LinkBox positions match this array one to one, with Unknown first and shown as the automatic
    /// choice.
    /// </summary>
    private static readonly LinkKind[] LinkOrder = { LinkKind.Unknown, LinkKind.Wired, LinkKind.Wifi2G, LinkKind.Wifi5G };
    /// <summary>
    /// Access-point hosts; entry i appears at ExpectedApBox index i+1, because index 0 is the "—"
    /// item.
    /// </summary>
    private List<string> _aps = new();
    /// <summary>
    /// Devices that can be chosen as the link target; entry i appears at LinkedBox index i+1.
    /// </summary>
    private List<Device> _others = new();

    public DeviceWindow(Device d)
    {
        InitializeComponent();
        _d = d;
        TitleText.Text = Inventory.DisplayName(d);
        Title = TitleText.Text;

        var eng = App.Engine;
        // Outages from the last seven days feed both the outage-count row and the history list.
        var outages = eng.Db.Outages(DateTime.UtcNow.AddDays(-7), d.Mac);
        var sb = new System.Text.StringBuilder();
        // Skips null values and values that print as an empty string, so missing fields add no
        // line. The key is left-padded to 15 characters, so "IP" is followed by 13 spaces, a
        // separator space and the value.
        void Row(string k, object? v) { if (v != null && v.ToString() != "") sb.AppendLine($"{k,-15} {v}"); }
        Row("Статус", d.Online ? "онлайн" : $"изчезнал от {d.LastSeen.ToLocalTime():dd.MM.yyyy HH:mm}");
        Row("IP", d.Ip);
        Row("MAC", d.Mac + (MacUtil.IsLocallyAdministered(d.Mac) ? "  (случаен/локален)" : ""));
        Row("Производител", d.Vendor);
        Row("DNS име", d.DnsName);
        Row("NetBIOS", d.NetBiosName);
        Row("Внесено име", d.ImportedName);
        Row("Име от интегр.", d.IntegrationName == null ? null : $"{d.IntegrationName} ({d.IntegrationSource})");
        if (Inventory.NameIsGuess(d)) Row("Името", "непотвърдено — впишете ръчно име по-долу");
        // Shows the link that is actually in effect, which may differ from the manual choice
        // stored on the device.
        Row("Връзка", DeviceRow.LinkLabel(WifiAssociator.EffectiveLink(d)));
        if (d.ApHost != null)
        {
            Row("Точка", d.ApHost + (d.ApSource == ApSource.Excluded ? " (по изключване)" : $" ({d.ApSource})"));
            Row("Интерфейс", d.ApInterface);
            Row("SSID", d.Ssid);
            // Picks the first case that applies: a measured dBm with its quality label, the
            // no-signal text for an Excluded source, the last AP time when the data is stale,
            // otherwise a dash.
            Row("Сигнал", d.SignalDbm is { } dbm
                ? $"{dbm} dBm · {Loc.T(SignalQuality.LangKey(SignalQuality.Of(dbm)))} ({Loc.T("SignalHeardByAp")})"
                : d.ApSource == ApSource.Excluded ? Loc.T("NoSignalData")
                : d.ApStale ? string.Format(Loc.T("ApStaleFrom"), d.ApSeen?.ToLocalTime().ToString("dd.MM HH:mm")) : "—");
            Row("Последно на т.", d.ApSeen?.ToLocalTime().ToString("dd.MM HH:mm"));
        }
        // Shows the previous point only when it differs from the current one.
        if (d.LastApHost != null && d.LastApHost != d.ApHost)
            Row("Предишна точка", $"{d.LastApHost} (история, не е текуща)");
        foreach (var rr in eng.RouterResults.Values)
        {
            foreach (var a in rr.AccessList.Where(a => a.Mac == d.Mac))
                Row("Access-list", $"{rr.Host}: {(a.Blocked ? "block" : "allow")} {a.Comment}");
        }
        var now = DateTime.UtcNow;
        var hops = eng.Db.ApHops(d.Mac, now.AddDays(-7));
        if (WifiInsights.OnTheEdge(hops, now))
            Row("На ръба", "прескача между точки (2+ пъти за час)");
        var better = WifiInsights.Better(d, eng.Db.BestSignals(d.Mac), now, 10);
        if (better != null)
            Row("По-добра точка", $"{eng.ApLabel(better.Ap)}: {better.BestSignal} dBm (+{better.Gain} dB)");
        // Applies only when the device's own IP is a key in RouterResults. It lists every blocked
        // entry there by inventory name, or by MAC when the entry is not in the inventory.
        if (d.Ip != null && eng.RouterResults.TryGetValue(d.Ip, out var myRouter)
            && myRouter.AccessList.Any(a => a.Blocked))
            Row("Блокирани тук", string.Join(", ", myRouter.AccessList.Where(a => a.Blocked)
                .Select(a => { var dv = eng.Inventory.Get(a.Mac); return (dv != null ? Inventory.DisplayName(dv) : a.Mac) + (a.Comment == null ? "" : $" ({a.Comment})"); })));
        if (d.Model != null) Row("Модел", d.Model);
        if (d.RoleWhy != null) Row("Роля", d.RoleWhy);
        if (d.Services != null) Row("Услуги", d.Services);
        Row("Първо видян", d.FirstSeen.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        Row("Пинг", d.LastRttMs == null ? null : $"{d.LastRttMs:0} ms");
        // Count is an int and is never null or empty, so this row always appears, even with 0.
        Row("Прекъсв. 7 д", outages.Count);

        // TrimEnd drops the newline left by the last AppendLine.
        Facts.Text = sb.ToString().TrimEnd();

        NameBox.Text = d.ManualName ?? "";
        LinkBox.ItemsSource = LinkOrder.Select(k => k == LinkKind.Unknown ? Loc.T("CardAuto") : DeviceRow.LinkLabel(k)).ToList();
        // If ManualLink is not in LinkOrder, IndexOf returns -1 and nothing is selected. Save then
        // maps -1 to index 0, which is Unknown.
        LinkBox.SelectedIndex = Array.IndexOf(LinkOrder, d.ManualLink);
        KeyBox.IsChecked = d.IsKey;
        NoPingBox.IsChecked = d.NoPing;
        NoteBox.Text = d.Note ?? "";

        // ----------------------------------------------- връзки
        _aps = eng.Db.LoadRouters()
            .Where(r => r.Kind is RouterKind.Vendor or RouterKind.Omada or RouterKind.MikroTik)
            .Select(r => r.Host)
            .Concat(eng.Inventory.Snapshot().Where(x => x.Role == DeviceRole.AccessPoint && x.Ip != null).Select(x => x.Ip!))
            .Distinct().ToList();
        ExpectedApBox.ItemsSource = new[] { "—" }.Concat(_aps.Select(eng.ApLabel)).ToList();
        var er = eng.LoadExpectedAp().FirstOrDefault(r => r.Mac == d.Mac);
        // A saved AP missing from _aps gives -1 + 1 = 0, so "—" is shown. Saving without changing
        // it then drops the rule.
        ExpectedApBox.SelectedIndex = er == null ? 0 : _aps.IndexOf(er.Ap) + 1;
        if (er != null) ExpectedMinBox.Text = er.Minutes.ToString();
        // Leaves out this device and every device that is already linked to another.
        _others = eng.Inventory.Snapshot().Where(x => x.Mac != d.Mac && x.LinkedTo == null)
            .OrderBy(x => Inventory.DisplayName(x)).ToList();
        LinkedBox.ItemsSource = new[] { "—" }.Concat(_others.Select(x => $"{Inventory.DisplayName(x)} ({x.Ip ?? x.Mac})")).ToList();
        LinkedBox.SelectedIndex = d.LinkedTo == null ? 0 : _others.FindIndex(x => x.Mac == d.LinkedTo) + 1;

        // ------------------------------------------------ събитията — на едно място
        var ev = outages.Select(o => new EventRow(o.StartUtc.ToLocalTime().ToString("dd.MM HH:mm"),
                o.EndUtc is { } end ? $"прекъсване {(int)(end - o.StartUtc).TotalMinutes} мин" : "прекъсване (продължава)", EventKind.Outage, o.StartUtc))
            .Concat(eng.Db.RecentEvents(50, d.Mac).Select(e => new EventRow(e.TimeUtc.ToLocalTime().ToString("dd.MM HH:mm"), e.Text, e.Kind, e.TimeUtc)))
            .OrderByDescending(x => x.At).ToList();
        // хопове — ако е клиент на Wi-Fi
        ev.InsertRange(0, hops.Take(20).Select(h => new EventRow(h.TimeUtc.ToLocalTime().ToString("dd.MM HH:mm"),
            $"Wi-Fi: {eng.ApLabel(h.FromAp)} → {eng.ApLabel(h.ToAp)}{(h.SignalDbm == null ? "" : $" ({h.SignalDbm} dBm)")}", EventKind.Roam, h.TimeUtc)));
        // The roams are put first and then the whole list is sorted again, so they fall in time
        // order among outages and events.
        HistoryList.ItemsSource = ev.OrderByDescending(x => x.At).ToList();
    }

    // --------------------------------------------------------------- действия

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Text made only of whitespace clears the manual name to null.
        _d.ManualName = string.IsNullOrWhiteSpace(NameBox.Text) ? null : NameBox.Text.Trim();
        // Math.Max turns an empty selection (-1) into Unknown.
        _d.ManualLink = LinkOrder[Math.Max(0, LinkBox.SelectedIndex)];
        _d.IsKey = KeyBox.IsChecked == true;
        _d.NoPing = NoPingBox.IsChecked == true;
        _d.Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();

        // -------------------------------------------------- ръчна връзка
        _d.LinkedTo = LinkedBox.SelectedIndex > 0 ? _others[LinkedBox.SelectedIndex - 1].Mac : null;

        // -------------------------------------- очаквана точка
        var rules = App.Engine.LoadExpectedAp().Where(r => r.Mac != _d.Mac).ToList();
        // rules already holds every other device's rule. Index 0 leaves this device without one.
        if (ExpectedApBox.SelectedIndex > 0)
        {
            // Минути — от кутията; ако е празна, не е число или не е положителна, 15.
            rules.Add(new WifiInsights.ExpectedApRule(_d.Mac, _aps[ExpectedApBox.SelectedIndex - 1],
                int.TryParse(ExpectedMinBox.Text, out var m) && m > 0 ? m : 15));
        }
        // The full list is written back, replacing the stored set.
        App.Engine.SaveExpectedAp(rules);

        // Update runs before RebuildTopology so the new LinkedTo value is in the inventory when
        // the map is rebuilt.
        App.Engine.Inventory.Update(_d);
        // "Свързан към" влиза в мрежовата карта.
        App.Engine.RebuildTopology();
        // Setting DialogResult closes the dialog and tells the caller that something changed.
        DialogResult = true;
    }

    private void Forget_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes returns and leaves the device in place.
        if (MessageBox.Show(Loc.T("CardForget") + ": " + Inventory.DisplayName(_d) + "?",
            Loc.T("AppTitle"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Removes the device by MAC; the in-memory _d is not used after this.
        App.Engine.Inventory.Remove(_d.Mac);
        DialogResult = true;
    }
}
