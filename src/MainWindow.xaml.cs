/*
 * Shows the engine's device inventory in a filtered, sorted grid and hosts the settings pages for
 * notifications, discovered infrastructure, the external integration, routers, scheduled restarts
 * and profiles. Engine events either set a dirty flag or queue work on the dispatcher. A
 * one-second timer calls Refresh only when that flag is set, and Refresh matches the row
 * collection against an inventory snapshot keyed by MAC, then recomputes stats, warnings and
 * lists. AttachEngine must run whenever App.Engine is replaced, because it moves the event
 * subscriptions and clears the cached rows. Each Load method fills controls from the database or
 * engine, and each Save or Click handler writes back, reloads what it touched and usually sets the
 * dirty flag.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Discovery;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Net;
using MrezhovaKarta.Core.Routers;
using MrezhovaKarta.Core.Storage;
using Profile = MrezhovaKarta.Core.Profile;

namespace MrezhovaKarta.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rows bound to the grid through _view; a row object is kept across refreshes and filled again
    /// in place, and every row here also appears in _byMac.
    /// </summary>
    private readonly ObservableCollection<DeviceRow> _rows = [];
    /// <summary>
    /// Index from MAC to its row, so Refresh can update existing rows in place and find rows whose
    /// device has left the snapshot.
    /// </summary>
    private readonly Dictionary<string, DeviceRow> _byMac = new();
    private readonly ICollectionView _view;
    /// <summary>
    /// Polls the dirty flag once a second, so a burst of inventory changes collapses into at most
    /// one Refresh per tick.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set while LoadProfiles rebinds ProfileBox, so the SelectionChanged that rebinding raises
    /// does not start a profile switch.
    /// </summary>
    private bool _loadingProfiles;
    /// <summary>
    /// Written by MarkDirty and read by the timer tick; volatile so a write from another thread is
    /// seen by the read. It starts true so the first tick fills the grid.
    /// </summary>
    private volatile bool _dirty = true;

    /// <summary>Двата изгледа — не се пресъздават при шлагбаум/ръчен ред, иначе stub-овете се губят.</summary>
    private readonly TreePanel _cablePanel = new(onlyCable: true);
    private readonly TreePanel _fullPanel = new(onlyCable: false);

    public MainWindow()
    {
        // Must run first: the named controls used below are created here.
        InitializeComponent();

        // Бутоните за дарение идват от едно място (UiSettings), не са хардкоднати.
        foreach (var amount in UiSettings.DonateAmounts)
        {
            // One button per configured amount; each handler captures its own loop variable, so a
            // click opens the link built for that button's amount.
            var b = new Button { Content = $"{amount} €", MinWidth = 52 };
            b.Click += (_, _) => UiSettings.Open(UiSettings.DonateLink(amount));
            DonateButtons.Children.Add(b);
        }
        var other = new Button { Content = Loc.T(nameof(Strings.DonateOther)) };
        other.Click += (_, _) => UiSettings.Open("https://paypal.me/exampledonor");
        DonateButtons.Children.Add(other);
        // Initial visibility follows the saved HideDonate setting; DonateHide_Click and
        // SaveSettings_Click change it later.
        DonateRow.Visibility = App.Ui.HideDonate ? Visibility.Collapsed : Visibility.Visible;

        // The panels are placed once here and only refreshed afterwards, as the field comment
        // requires.
        ConnectedHost.Content = _cablePanel;
        FullHost.Content = _fullPanel;

        // Filter and sort act on the view, not on _rows, so _rows always holds every device and
        // CountText can show visible against total.
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = FilterRow;
        _view.SortDescriptions.Add(new SortDescription(nameof(DeviceRow.IpSort), ListSortDirection.Ascending));
        DevicesGrid.ItemsSource = _view;
        // The tick does nothing when no change was flagged since the last Refresh.
        _refresh.Tick += (_, _) => { if (_dirty) Refresh(); };
        _refresh.Start();

        // AttachEngine also calls LoadSettings, so the settings pages are filled from App.Engine
        // before profiles are listed.
        AttachEngine();
        LoadProfiles();
    }

    /// <summary>Връща прозореца в нормалния режим след връщане от шлагбаума.</summary>
    public void AttachEngine()
    {
        // On a reattach the old engine's handlers are removed first; otherwise the previous engine
        // would keep raising events into this window.
        if (_attached != null)
        {
            _attached.Inventory.Changed -= MarkDirty;
            _attached.StatusChanged -= OnStatusChanged;
            _attached.TopologyChanged -= OnTopologyChanged;
        }
        // The null-forgiving operator asserts that App.Engine is set whenever AttachEngine runs.
        _attached = App.Engine!;
        _attached.Inventory.Changed += MarkDirty;
        _attached.StatusChanged += OnStatusChanged;
        _attached.TopologyChanged += OnTopologyChanged;
        RefreshTrees();
        // Rows from the previous engine are dropped; setting _dirty lets the next tick rebuild
        // them from the new inventory.
        _rows.Clear();
        _byMac.Clear();
        _dirty = true;
        LoadSettings();
    }

    private Engine? _attached;
    private void MarkDirty() => _dirty = true;
    /// <summary>
    /// Status and topology handlers queue their UI work with BeginInvoke so it runs on the window's
    /// dispatcher without blocking the thread that raised the event.
    /// </summary>
    private void OnStatusChanged() => Dispatcher.BeginInvoke(UpdateStatus);
    private void OnTopologyChanged() => Dispatcher.BeginInvoke(RefreshTrees);

    private void RefreshTrees()
    {
        _cablePanel.Refresh();
        _fullPanel.Refresh();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is cancelled and the window only hidden, so this instance and its engine
        // subscriptions stay alive; App.Current.MainHidden is then called.
        e.Cancel = true;
        Hide();
        App.Current.MainHidden();
    }

    public void ReloadProfiles() => LoadProfiles();

    private void LoadProfiles()
    {
        _loadingProfiles = true;
        ProfileBox.ItemsSource = Profiles.All();
        // Selects the entry whose Id equals the active profile's; if none matches, FirstOrDefault
        // yields null and nothing is selected.
        ProfileBox.SelectedItem = Profiles.All().FirstOrDefault(p => p.Id == Profiles.Active().Id);
        _loadingProfiles = false;
    }

    private async void Profile_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns early for a selection made by LoadProfiles, a non-Profile item, or re-selecting
        // the profile that is already active.
        if (_loadingProfiles || ProfileBox.SelectedItem is not Profile p || p.Id == Profiles.Active().Id) return;
        await App.Current.SwitchProfileAsync(p);
    }

    private void ScanNow_Click(object sender, RoutedEventArgs e) => App.Engine.ScanNowAsync();

    // ---------------- Engine events ----------------

    private void UpdateStatus()
    {
        // The scan button is disabled for as long as the engine reports a scan in progress, and
        // the progress bar is shown only then.
        var engine = App.Engine;
        StatusText.Text = engine.Status;
        ScanProgress.Visibility = engine.Scanning ? Visibility.Visible : Visibility.Collapsed;
        ScanProgress.Value = engine.Progress;
        ScanButton.IsEnabled = !engine.Scanning;
        var a = engine.Adapter;
        // When the engine has no adapter, the adapter text keeps its previous value.
        if (a is not null) AdapterText.Text = $"{a.Address} · {a.Subnet} · gw {a.Gateway}";
    }

    // ---------------- Таблици ----------------

    // IP → име на точка за достъп. Първо моделът, който го е отговорил (име, което
    // потребителят е сложил сам), иначе името което устройството се е представило.
    private string? ApName(string? host)
    {
        if (host is null) return null;
        // Every call loads routers from the database and takes an inventory snapshot, which is why
        // Refresh wraps it in a per-refresh cache.
        var cfg = App.Engine.Db.LoadRouters().FirstOrDefault(x => x.Host == host);
        if (!string.IsNullOrWhiteSpace(cfg?.DisplayName)) return cfg.DisplayName;
        // Точката ни често е показана като устройство от карта — името ѝ тогава е там.
        var dev = App.Engine.Inventory.Snapshot().FirstOrDefault(d => d.Ip == host);
        // A manual name wins over an imported one; the pattern matches only when at least one of
        // them is non-null.
        if (dev is not null && (dev.ManualName ?? dev.ImportedName) is { } localName) return localName;
        if (App.Engine.RouterResults.GetValueOrDefault(host)?.Identity is { } id) return id + " (" + host + ")";
        return host;
    }

    private void Refresh()
    {
        // Cleared before the work, so a change that arrives during Refresh sets it again and is
        // picked up on the next tick instead of being lost.
        _dirty = false;
        var engine = App.Engine;
        var now = DateTime.UtcNow;
        var list = engine.Inventory.Snapshot();
        // Outages from the last seven days. counts tallies all of them per MAC, open or ended;
        // lastIssue keeps only ended ones and takes the latest EndUtc. A MAC with three outages,
        // one still open, gets count 3 and the later of the two end times.
        var outages = engine.Db.Outages(now.AddDays(-7));
        var counts = outages.GroupBy(o => o.Mac).ToDictionary(g => g.Key, g => g.Count());
        // The null-forgiving Value is reached only for outages already filtered to a non-null
        // EndUtc.
        var lastIssue = outages.Where(o => o.EndUtc is not null).GroupBy(o => o.Mac).ToDictionary(g => g.Key, g => g.Max(o => o.EndUtc)!.Value);

        var apNames = new Dictionary<string, string?>();
        // Memo shared by row filling and Warnings.Build, so ApName runs once per host per refresh;
        // the assignment expression stores the name and returns it in one step.
        string? CachedApName(string? host) => host is null ? null : apNames.TryGetValue(host, out var n) ? n : apNames[host] = ApName(host);

        var present = new HashSet<string>();
        foreach (var d in list)
        {
            present.Add(d.Mac);
            // A MAC seen for the first time gets a new row in both _byMac and _rows; a known MAC
            // reuses its row.
            if (!_byMac.TryGetValue(d.Mac, out var row)) { row = new DeviceRow { Mac = d.Mac }; _byMac[d.Mac] = row; _rows.Add(row); }
            // Точка за достъп с име, което потребителят е сложил, се показва по това име.
            row.Fill(d, CachedApName, counts.GetValueOrDefault(d.Mac), lastIssue.TryGetValue(d.Mac, out var li) ? li : null, now);
        }
        // ToList copies the keys before removal, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (var mac in _byMac.Keys.Where(k => !present.Contains(k)).ToList())
        {
            _rows.Remove(_byMac[mac]);
            _byMac.Remove(mac);
        }
        // Re-applies filter and sort, since Fill may have changed values they depend on.
        _view.Refresh();
        // Shows visible over total, e.g. "12 / 40" when the filters hide 28 rows.
        CountText.Text = $"{_view.Cast<object>().Count()} / {_rows.Count}";

        StatOnline.Text = list.Count(d => d.Online).ToString();
        StatTotal.Text = list.Count.ToString();
        // Local midnight converted to UTC, so "new" means first seen since local midnight and not
        // part of the baseline; FirstSeen is compared against this UTC instant.
        var today = DateTime.Today.ToUniversalTime();
        StatNew.Text = list.Count(d => !d.InBaseline && d.FirstSeen >= today).ToString();
        // Counts every offline device, so StatOnline plus StatGone equals StatTotal.
        StatGone.Text = list.Count(d => !d.Online).ToString();
        // Only devices whose access point came from Snmp or Lldp are counted.
        StatWifi.Text = list.Count(d => d.ApSource is ApSource.Snmp or ApSource.Lldp).ToString();

        var warnings = Warnings.Build(engine, list, CachedApName);
        WarningsList.ItemsSource = warnings;
        NoWarningsText.Visibility = warnings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The router and event lists are rebuilt from the database on every refresh.
        RoutersList.ItemsSource = engine.Db.LoadRouters().Select(r => new RouterRow(r)).ToList();
        // Event times are shown in local time as "dd.MM HH:mm", e.g. "05.03 14:07".
        EventsList.ItemsSource = engine.Db.RecentEvents().Select(ev => new EventRow(ev.TimeUtc.ToLocalTime().ToString("dd.MM HH:mm"), ev.Text, ev.Kind)).ToList();
        UpdateStatus();
    }

    private bool FilterRow(object o)
    {
        if (o is not DeviceRow d) return false;
        // Checked filters combine with AND; with both Online and Offline checked, no row passes.
        if (FOnline?.IsChecked == true && !d.Online) return false;
        if (FOffline?.IsChecked == true && d.Online) return false;
        if (FNew?.IsChecked == true && !d.IsNew) return false;
        if (FKey?.IsChecked == true && !d.IsKey) return false;
        // A null, empty or whitespace-only search lets every row through the text check.
        var s = SearchBox?.Text?.Trim().ToLowerInvariant();
        return string.IsNullOrEmpty(s) || d.SearchText.Contains(s);
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Filter events can be raised before the constructor assigns _view; the guard makes them
        // do nothing then.
        if (_view is null) return;
        _view.Refresh();
        CountText.Text = $"{_view.Cast<object>().Count()} / {_rows.Count}";
    }

    private void DevicesGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenCard_Click(sender, e);

    private void OpenCard_Click(object sender, RoutedEventArgs e)
    {
        if (DevicesGrid.SelectedItem is DeviceRow row) OpenCard(row.Mac);
    }

    public void OpenCard(string mac)
    {
        // The device is looked up again by MAC; if it has left the inventory since the row was
        // drawn, nothing opens.
        var d = App.Engine.Inventory.Get(mac);
        if (d is null) return;
        var w = new DeviceWindow(d) { Owner = this };
        w.ShowDialog();
        // The card may have changed the device, so the grid is marked for refresh once the dialog
        // closes.
        _dirty = true;
    }

    private void RenameDevice_Click(object sender, RoutedEventArgs e)
    {
        if (DevicesGrid.SelectedItem is DeviceRow row) RenameDevice(row.Mac);
    }

    /// <summary>Ръчно име на устройство — препокрива всичко друго, и на следващото сканиране.</summary>
    public void RenameDevice(string mac)
    {
        var d = App.Engine.Inventory.Get(mac);
        if (d is null) return;
        // The prompt is prefilled with the current manual name, otherwise the display name with
        // trailing spaces and question marks trimmed.
        var answer = InputBox.Ask(this, Loc.T(nameof(Strings.MenuRename)) + " · " + (d.Ip ?? d.Mac),
            d.ManualName ?? Inventory.DisplayName(d).TrimEnd(' ', '?'));
        // A null answer leaves the name unchanged.
        if (answer is null) return;
        // A blank answer clears the manual name; anything else is stored trimmed.
        d.ManualName = string.IsNullOrWhiteSpace(answer) ? null : answer.Trim();
        App.Engine.Inventory.Update(d);
        _dirty = true;
    }

    private void DonateHide_Click(object sender, RoutedEventArgs e)
    {
        // Also unticks DonateShowBox, so a later settings save does not bring the row back.
        App.Ui.HideDonate = true;
        App.Ui.Save();
        DonateRow.Visibility = Visibility.Collapsed;
        DonateShowBox.IsChecked = false;
    }

    // ---------------- Известия ----------------

    private void LoadNotify()
    {
        var db = App.Engine.Db;
        // Secret fields are cleared rather than filled; the tooltip only tells whether a token is
        // stored.
        var cfg = Notifier.Load(db);
        NNew.IsChecked = Notify.IsEnabled(db, EventKind.NewDevice);
        NOff.IsChecked = Notify.IsEnabled(db, EventKind.DeviceOffline);
        NAp.IsChecked = Notify.IsEnabled(db, EventKind.ApProblem);
        NWeak.IsChecked = Notify.IsEnabled(db, EventKind.BadSignal);
        NInfo.IsChecked = Notify.IsEnabled(db, EventKind.Info);
        NOffMin.Text = cfg.OfflineMinutes.ToString();
        NBadMin.Text = cfg.BadSignalMinutes.ToString();
        NTgToken.Password = "";
        NTgToken.ToolTip = Notifier.HasSecret(db, "n_tg_token") ? Loc.T(nameof(Strings.RouterPassKeep)) : Loc.T(nameof(Strings.NotifyTgTokenTip));
        NTgChat.Text = cfg.TelegramChatId ?? "";
        NSmtpHost.Text = cfg.SmtpHost ?? "";
        NSmtpPort.Text = cfg.SmtpPort.ToString();
        NSmtpSsl.IsChecked = cfg.SmtpSsl;
        NSmtpUser.Text = cfg.SmtpUser ?? "";
        NSmtpPass.Password = "";
        NMailTo.Text = cfg.MailTo ?? "";
        NWebhook.Text = cfg.WebhookUrl ?? "";
    }

    private void NotifySave_Click(object sender, RoutedEventArgs e)
    {
        var db = App.Engine.Db;
        Notify.SetEnabled(db, EventKind.NewDevice, NNew.IsChecked == true);
        Notify.SetEnabled(db, EventKind.DeviceOffline, NOff.IsChecked == true);
        Notify.SetEnabled(db, EventKind.ApProblem, NAp.IsChecked == true);
        Notify.SetEnabled(db, EventKind.BadSignal, NWeak.IsChecked == true);
        Notify.SetEnabled(db, EventKind.Info, NInfo.IsChecked == true);

        var cfg = Notifier.Load(db);
        // Non-numeric or negative minutes fall back to 12 and 15; e.g. "abc" or "-5" for offline
        // minutes saves 12.
        cfg.OfflineMinutes = int.TryParse(NOffMin.Text, out var om) && om >= 0 ? om : 12;
        cfg.BadSignalMinutes = int.TryParse(NBadMin.Text, out var bm) && bm >= 0 ? bm : 15;
        cfg.TelegramChatId = NTgChat.Text;
        cfg.SmtpHost = NSmtpHost.Text;
        // Non-numeric port text falls back to 587.
        cfg.SmtpPort = int.TryParse(NSmtpPort.Text, out var sp) ? sp : 587;
        cfg.SmtpSsl = NSmtpSsl.IsChecked == true;
        cfg.SmtpUser = NSmtpUser.Text;
        // MailFrom reuses the SMTP user only when it contains '@'; otherwise it is null.
        cfg.MailFrom = NSmtpUser.Text.Contains('@') ? NSmtpUser.Text : null;
        cfg.MailTo = NMailTo.Text;
        cfg.WebhookUrl = NWebhook.Text;
        Notifier.Save(db, cfg);
        // An empty password box keeps the stored secret; only non-empty input replaces it.
        if (NTgToken.Password.Length > 0) Notifier.SetSecret(db, "n_tg_token", NTgToken.Password);
        if (NSmtpPass.Password.Length > 0) Notifier.SetSecret(db, "n_smtp_pass", NSmtpPass.Password);
        // Reloading shows the values actually saved, including any fallback numbers, and empties
        // the secret boxes again.
        LoadNotify();
        NResult.Text = Loc.T(nameof(Strings.Saved));
    }

    private async void NotifyTest_Click(object sender, RoutedEventArgs e)
    {
        // Saves first so the test uses the current form values; a test click therefore also
        // persists them.
        NotifySave_Click(sender, e);
        if (!Notifier.AnyChannel(App.Engine.Db)) { NResult.Text = Loc.T(nameof(Strings.NotifyNoChannel)); return; }
        NResult.Text = "…";
        // SendAsync returns the error messages; an empty list is reported as success, otherwise
        // the messages are shown one per line.
        var errors = await Notifier.SendAsync(App.Engine.Db, new Alert(EventKind.Info, null, Loc.T(nameof(Strings.AppTitle)), Loc.T(nameof(Strings.NotifyTestText))), CancellationToken.None);
        NResult.Text = errors.Count == 0 ? Loc.T(nameof(Strings.NotifyTestOk)) : string.Join("\n", errors);
    }

    // ---------------- Открита инфраструктура ----------------

    private void LoadFoundInfra()
    {
        var engine = App.Engine;
        var routers = engine.Db.LoadRouters();
        SnmpBox.Text = engine.SnmpCommunity;
        // Lists infrastructure roles and hypervisors, ordered by role and then by numeric IP key,
        // with devices lacking an IP last.
        FoundInfraList.ItemsSource = engine.Inventory.Snapshot()
                                         .Where(d => RoleDetector.IsInfrastructure(d.Role) || d.Role == DeviceRole.Hypervisor)
                                         .OrderBy(d => d.Role)
                                         .ThenBy(d => d.Ip is null ? long.MaxValue : DeviceRow.IpKey(d.Ip))
                                         .Select(d =>
                                         {
                                             var reader = routers.FirstOrDefault(r => r.Host == d.Ip);
                                             var module = d.AdapterHint switch { "mikrotik" => "MikroTik", "asus" => "Asus", "snmp" => "SNMP", _ => "—" };
                                             // Without a router config the status depends on the
                                             // hint; with one, LastError shows as a warning, no
                                             // LastOk yet shows "…", otherwise reading.
                                             var status = reader is null ? (d.AdapterHint == "snmp" ? Loc.T(nameof(Strings.InfraSnmpAuto)) : d.AdapterHint is null ? Loc.T(nameof(Strings.InfraNoModule)) : Loc.T(nameof(Strings.InfraNeedLogin))) :
                                                          reader.LastError is { } err ? "⚠ " + err :
                                                          reader.LastOk is null ? "…" : Loc.T(nameof(Strings.InfraReading));
                                             return new ListItem<Device>(d, $"{Inventory.DisplayName(d)} · {d.Ip} · {RoleText(d.Role)} · {Loc.T(nameof(Strings.InfraModule))}: {module} · {status}");
                                         })
                                         .ToList();
    }

    public static string RoleText(DeviceRole r) => r switch
    {
        DeviceRole.Gateway => Loc.T(nameof(Strings.RoleGateway)),
        DeviceRole.Router => Loc.T(nameof(Strings.RoleRouter)),
        DeviceRole.Switch => Loc.T(nameof(Strings.RoleSwitch)),
        DeviceRole.AccessPoint => Loc.T(nameof(Strings.RoleAp)),
        DeviceRole.Hypervisor => Loc.T(nameof(Strings.RoleHypervisor)),
        _ => "",
    };

    private void FoundInfraLogin_Click(object sender, RoutedEventArgs e)
    {
        // Needs a selected item whose device has an IP; otherwise nothing happens.
        if (FoundInfraList.SelectedItem is not ListItem<Device> { Value.Ip: { } ip } d) return;
        // An existing config for that host is reused; otherwise a new one is prefilled with the
        // kind from the adapter hint and the manual or self-reported name.
        var r = App.Engine.Db.LoadRouters().FirstOrDefault(x => x.Host == ip)
                ?? new RouterConfig { Host = ip, Kind = RouterWindow.KindForHint(d.Value.AdapterHint), DisplayName = d.Value.ManualName ?? d.Value.SelfName };
        // Lists are reloaded and a scan started only when the dialog returns true.
        if (new RouterWindow(r) { Owner = this }.ShowDialog() == true)
        {
            LoadRouters();
            LoadFoundInfra();
            App.Engine.ScanNowAsync();
        }
    }

    private async void FoundInfraRescan_Click(object sender, RoutedEventArgs e)
    {
        // Discovery is awaited so the list is rebuilt from its result.
        await App.Engine.DiscoverAsync(CancellationToken.None);
        LoadFoundInfra();
    }

    private void SnmpSave_Click(object sender, RoutedEventArgs e)
    {
        App.Engine.SnmpCommunity = SnmpBox.Text.Trim();
        SavedText.Text = Loc.T(nameof(Strings.Saved));
    }

    // ---------------- Home Assistant ----------------

    private void LoadHa()
    {
        HaUrlBox.Text = App.Engine.HaUrl ?? "";
        HaTokenBox.Password = "";
        HaTokenState.Text = App.Engine.HasHaToken ? Loc.T(nameof(Strings.RouterPassKeep)) : "";
        HaResult.Text = App.Engine.IntegrationError ?? "";
    }

    private async void HaTest_Click(object sender, RoutedEventArgs e)
    {
        HaResult.Text = "…";
        try
        {
            // An empty token box means the stored token is used; the test stops early when no
            // token is stored either.
            var tok = HaTokenBox.Password.Length > 0 ? HaTokenBox.Password : null;
            if (tok is null && !App.Engine.HasHaToken) { HaResult.Text = Loc.T(nameof(Strings.HaNeedToken)); return; }
            var n = await App.Engine.ReadIntegrationNamesAsync(CancellationToken.None, HaUrlBox.Text.Trim(), tok);
            // The value returned by the read is formatted into the success text; any exception's
            // message is shown instead.
            HaResult.Text = string.Format(Loc.T(nameof(Strings.HaOk)), n);
        }
        catch (Exception ex) { HaResult.Text = ex.Message; }
    }

    private void HaSave_Click(object sender, RoutedEventArgs e)
    {
        App.Engine.HaUrl = string.IsNullOrWhiteSpace(HaUrlBox.Text) ? null : HaUrlBox.Text.Trim();
        if (HaTokenBox.Password.Length > 0) App.Engine.SetHaToken(HaTokenBox.Password);
        if (App.Engine.HaUrl is null) App.Engine.SetHaToken(null);
        LoadHa();
        HaResult.Text = Loc.T(nameof(Strings.Saved));
        App.Engine.ScanNowAsync();
    }

    // ---------------- Страница „Настройки" ----------------

    private void LoadSettings()
    {
        var engine = App.Engine;
        var adapters = LocalNetwork.DetectAll();
        var adapterItems = new List<string> { Loc.T(nameof(Strings.SetAdapterAuto)) };
        adapterItems.AddRange(adapters.Select(a => a.Name));
        AdapterBox.ItemsSource = adapterItems;
        // Item 0 stands for "no adapter name"; SaveSettings maps index 0, or no selection, back to
        // null.
        AdapterBox.SelectedItem = string.IsNullOrEmpty(engine.AdapterName) ? adapterItems[0] : engine.AdapterName;

        IntervalBox.Text = ((int)engine.ScanInterval.TotalSeconds).ToString();
        DnsBox.Text = engine.DnsServer ?? "";
        SubnetsBox.Text = engine.ExtraSubnets ?? "";
        NameRulesBox.Text = engine.Db.GetSetting("name_rules") ?? "";

        LanguageBox.ItemsSource = Loc.Languages;
        LanguageBox.SelectedItem = Loc.Languages.FirstOrDefault(l => l.Code == Loc.Current);
        AutostartBox.IsChecked = UiSettings.Autostart;
        DonateShowBox.IsChecked = !App.Ui.HideDonate;

        // LoadSettings also fills every subpage, so one call refreshes the whole settings area.
        LoadHa();
        LoadNotify();
        LoadFoundInfra();
        LoadRouters();
        LoadRestarts();
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        var engine = App.Engine;
        // Settings apply in order; the adapter, interval and DNS are already set if the subnet
        // check below returns early.
        engine.AdapterName = AdapterBox.SelectedIndex <= 0 ? null : AdapterBox.SelectedItem as string;
        // Non-numeric text or values under 30 seconds leave the current interval unchanged.
        if (int.TryParse(IntervalBox.Text, out var secs) && secs >= 30) engine.ScanInterval = TimeSpan.FromSeconds(secs);
        engine.DnsServer = string.IsNullOrWhiteSpace(DnsBox.Text) ? null : DnsBox.Text.Trim();

        // Each part split on comma, semicolon or space must parse; the first bad one is shown with
        // its error and the method returns without saving the rest.
        foreach (var part in SubnetsBox.Text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
            try { Subnet.Parse(part); }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                MessageBox.Show(part + ": " + ex.Message, Loc.T(nameof(Strings.AppTitle)));
                return;
            }
        engine.ExtraSubnets = SubnetsBox.Text.Trim();

        // Name rules are stored and loaded at once, so they take effect without a restart.
        engine.Db.SetSetting("name_rules", NameRulesBox.Text);
        NameRules.Load(NameRulesBox.Text);

        // Language items are tuples whose first item is the code; only a real change applies it,
        // saves it and rebuilds the tray menu.
        if (LanguageBox.SelectedItem is ValueTuple<string, string> lang && lang.Item1 != Loc.Current)
        {
            Loc.Apply(lang.Item1);
            App.Ui.Language = lang.Item1;
            App.Ui.Save();
            App.Current.RebuildTrayMenu();
        }
        try { UiSettings.Autostart = AutostartBox.IsChecked == true; } catch { /* няма права */ }
        // HideDonate is stored as the inverse of the "show" checkbox.
        App.Ui.HideDonate = DonateShowBox.IsChecked != true;
        App.Ui.Save();
        DonateRow.Visibility = App.Ui.HideDonate ? Visibility.Collapsed : Visibility.Visible;
        SavedText.Text = Loc.T(nameof(Strings.Saved));
        _dirty = true;
    }

    // ---------------- Рутери ----------------

    private void LoadRouters()
    {
        RoutersSettingsList.ItemsSource = App.Engine.Db.LoadRouters()
            .Select(r => new ListItem<RouterConfig>(r, $"{r.Kind} · {r.Host}{(r.DisplayName is null ? "" : " · " + r.DisplayName)}{(r.User is null ? "" : " · " + r.User)}")).ToList();
    }

    private void AddRouter_Click(object sender, RoutedEventArgs e)
    {
        // A null config opens the dialog for a new router.
        if (new RouterWindow(null) { Owner = this }.ShowDialog() == true) { LoadRouters(); App.Engine.ScanNowAsync(); }
    }

    private void EditRouter_Click(object sender, RoutedEventArgs e)
    {
        if (RoutersSettingsList.SelectedItem is not ListItem<RouterConfig> { Value: { } r }) return;
        if (new RouterWindow(r) { Owner = this }.ShowDialog() == true) { LoadRouters(); App.Engine.ScanNowAsync(); }
    }

    private void DeleteRouter_Click(object sender, RoutedEventArgs e)
    {
        if (RoutersSettingsList.SelectedItem is not ListItem<RouterConfig> { Value: { } r }) return;
        if (MessageBox.Show(Loc.T(nameof(Strings.Delete)) + " " + r.Host + "?", Loc.T(nameof(Strings.AppTitle)), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Deleted only after a Yes; the grid is flagged so its router list catches up.
        App.Engine.Db.DeleteRouter(r.Id);
        LoadRouters();
        _dirty = true;
    }

    private void WipePasswords_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Loc.T(nameof(Strings.WipeConfirm)), Loc.T(nameof(Strings.AppTitle)), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Removes all stored secrets after a warning confirmation.
        App.Engine.Db.WipeAllSecrets();
    }

    // ---------------- Планирани рестарти ----------------

    private void LoadRestarts()
    {
        // Lookup used to label each restart with the device's name and IP, falling back to the raw
        // MAC when the device is not in the snapshot.
        var devs = App.Engine.Inventory.Snapshot().ToDictionary(d => d.Mac);
        RestartsList.ItemsSource = App.Engine.Db.LoadRestarts()
            .Select(r => new ListItem<ScheduledRestart>(r, $"{(devs.TryGetValue(r.Mac, out var d) ? Inventory.DisplayName(d) + " " + d.Ip : r.Mac)} · {r.From:HH\\:mm}–{r.To:HH\\:mm} · ≤ {r.MaxMinutes} мин")).ToList();
        // The inventory receives the freshly loaded list so added or deleted restarts take effect.
        App.Engine.Inventory.Restarts = App.Engine.Db.LoadRestarts();
    }

    private void AddRestart_Click(object sender, RoutedEventArgs e)
    {
        // Input matches a device by exact IP or by normalized MAC.
        var dev = App.Engine.Inventory.Snapshot().FirstOrDefault(d => d.Ip == RsIp.Text.Trim() || d.Mac == MacUtil.Normalize(RsIp.Text));
        if (dev is null) { MessageBox.Show("Няма устройство с този IP/MAC.", Loc.T(nameof(Strings.AppTitle))); return; }
        // Times parse with the invariant culture; any parse failure returns silently without
        // adding anything.
        if (!TimeOnly.TryParse(RsFrom.Text, System.Globalization.CultureInfo.InvariantCulture, out var from)
            || !TimeOnly.TryParse(RsTo.Text, System.Globalization.CultureInfo.InvariantCulture, out var to)
            || !int.TryParse(RsMax.Text, out var max)) return;
        App.Engine.Db.AddRestart(new ScheduledRestart { Mac = dev.Mac, From = from, To = to, MaxMinutes = max });
        LoadRestarts();
    }

    private void DeleteRestart_Click(object sender, RoutedEventArgs e)
    {
        if (RestartsList.SelectedItem is not ListItem<ScheduledRestart> { Value: { } r }) return;
        App.Engine.Db.DeleteRestart(r.Id);
        LoadRestarts();
    }

    // ---------------- Профили ----------------

    private void NewProfile_Click(object sender, RoutedEventArgs e)
    {
        // An empty or whitespace-only name does nothing.
        var name = InputBox.Ask(this, Loc.T(nameof(Strings.NewProfile)), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        var p = Profiles.Add(name.Trim());
        LoadProfiles();
        // Selecting the new profile raises Profile_Changed after _loadingProfiles is reset, so the
        // app switches to it.
        ProfileBox.SelectedItem = Profiles.All().First(x => x.Id == p.Id);
    }

    private void ImportNames_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Excel / CSV (*.xls;*.xlsx;*.csv;*.txt)|*.xls;*.xlsx;*.csv;*.txt|All files|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        List<NameCandidate> candidates;
        // Only IO, Excel reader and not-supported errors are caught and shown; other exceptions
        // propagate.
        try { candidates = NameImport.Extract(NameImport.ReadFile(dlg.FileName)); }
        catch (Exception ex) when (ex is IOException or ExcelDataReader.Exceptions.ExcelReaderException or NotSupportedException)
        {
            MessageBox.Show(ex.Message, Loc.T(nameof(Strings.AppTitle)), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (candidates.Count == 0) { MessageBox.Show(Loc.T(nameof(Strings.ImportNothing)), Loc.T(nameof(Strings.AppTitle))); return; }

        var win = new ImportPreviewWindow(dlg.FileName, candidates) { Owner = this };
        // Result counts are shown only when the preview dialog returns true.
        if (win.ShowDialog() != true) return;
        MessageBox.Show(string.Format(Loc.T(nameof(Strings.ImportDone)), win.Result.written, win.Result.unchanged), Loc.T(nameof(Strings.AppTitle)));
        _dirty = true;
    }

    private void ImportJson_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "JSON (*.json)|*.json|All files|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The import is applied to the engine directly; the report below only summarises its
            // result.
            var result = Importer.ImportSetupJson(App.Engine, File.ReadAllText(dlg.FileName));
            // Колко какво е внесъл, и какво е пропуснал — иначе потребителят гадае защо нещо липсва.
            var report = $"Имена: {result.Names}\nРутери: {result.Routers}\nПланирани рестарти: {result.Restarts}\n"
                       + $"Правила за известия: {result.Alerts}\nТопология: {(result.Topology ? "да" : "не")}";
            if (result.Notes.Count > 0) report += "\n\n" + string.Join("\n", result.Notes);
            MessageBox.Show(report, Loc.T(nameof(Strings.AppTitle)));
            // Settings pages are reloaded, the grid flagged and a scan started so the imported
            // data shows everywhere.
            LoadSettings();
            _dirty = true;
            App.Engine.ScanNowAsync();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            MessageBox.Show(ex.Message, Loc.T(nameof(Strings.AppTitle)), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

}
