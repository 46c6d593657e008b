/*
 * Starts the tray application, keeps one running instance per data folder and relays engine events
 * to the user. Startup parses arguments, takes a named mutex and opens an auto-reset event that a
 * later launch sets to bring the existing window forward. It then loads UI settings, starts an
 * Engine on the active profile's database, and builds the tray icon. Engine events are marshalled
 * to the dispatcher. Alerts are throttled per device and kind, offline ones are delayed and
 * rechecked, and all shown alerts are also forwarded to external channels. A gateway match can
 * swap the profile and restart the engine.
 */
using System.IO;
using System.Windows;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Storage;

namespace MrezhovaKarta.App;

public partial class App
{
    /// <summary>
    /// Base name for the mutex and the show event; a suffix is appended when a data folder is
    /// given, so different folders run side by side.
    /// </summary>
    const string InstanceName = "MrezhovaKarta.SingleInstance.v1";
    Mutex? _mutex;
    EventWaitHandle? _showSignal;
    System.Windows.Forms.NotifyIcon? _tray;
    MainWindow? _main;
    static bool _demo;

    public static App Current => (App)Application.Current;
    public static Engine? Engine { get; private set; }
    public static UiSettings Ui { get; private set; } = new();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The value is the argument after the flag; a trailing flag with no value is ignored.
        var dataDirIndex = Array.IndexOf(e.Args, "--data-dir");
        var dataDirValue = dataDirIndex >= 0 && dataDirIndex + 1 < e.Args.Length ? e.Args[dataDirIndex + 1] : null;
        _demo = e.Args.Contains("--demo");
        // Demo without an explicit folder uses a temp folder, keeping demo data apart from real
        // data.
        if (_demo && dataDirValue == null)
            dataDirValue = Path.Combine(Path.GetTempPath(), "MrezhovaKarta-demo");
        if (dataDirValue != null) AppPaths.OverrideRoot = Path.GetFullPath(dataDirValue);
        // един процес на потребител — вторият подава сигнал към първия и излиза
        var mutexName = InstanceName + (dataDirValue == null ? "" : "." + new string(AppPaths.Root.Where(char.IsLetterOrDigit).TakeLast(60).ToArray()));
        // With a custom root, the suffix is its last 60 letters and digits, e.g. root C:\Data\X
        // gives suffix CDataX.
        _mutex = new Mutex(true, mutexName, out bool owned);
        if (!owned)
        {
            // Wakes the first instance through its show event; any failure, such as the event not
            // yet existing, is swallowed.
            try { EventWaitHandle.OpenExisting(mutexName + ".show").Set(); } catch { }
            Shutdown();
            return;
        }
        // Auto-reset means each Set wakes ShowSignalLoop exactly once.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, mutexName + ".show");
        new Thread(ShowSignalLoop) { IsBackground = true }.Start();

        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write("UI: " + ex.Exception);
            MessageBox.Show(ex.Exception.Message, "Мрежова карта", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the app alive after a UI exception.
            ex.Handled = true;
        };

        // Language is applied before the tray is created because tray texts come from Loc.
        Ui = UiSettings.Load(); Loc.Apply(Ui.Language);
        await StartEngineAsync(Profiles.Active());
        CreateTray();
        if (!e.Args.Contains("--tray")) ShowMain();
        var tab = Array.IndexOf(e.Args, "--tab");
        // The tab index applies only when the main window exists, so --tab has no effect together
        // with --tray.
        if (tab >= 0 && tab + 1 < e.Args.Length && int.TryParse(e.Args[tab + 1], out var ti) && _main != null)
            _main.Tabs.SelectedIndex = ti;
    }

    /// <summary>
    /// Last time an alert was shown per "MAC:Kind" key, used for the 30-minute throttle.
    /// </summary>
    readonly Dictionary<string, DateTime> _lastAlert = [];

    /// <summary>
    /// The previous engine is disposed first, so only one engine and database are open; its events
    /// are posted to the UI thread.
    /// </summary>
    public async Task StartEngineAsync(Profile p)
    {
        if (Engine != null) await Engine.DisposeAsync();
        Engine = new Engine(new Db(AppPaths.DatabaseFor(p.Id))) { Demo = _demo };
        Engine.AlertRaised += a => Dispatcher.BeginInvoke(() => OnAlert(a));
        Engine.GatewayIdentified += (mac, ip) => Dispatcher.BeginInvoke(() => OnNetworkIdentified(mac, ip));
        Engine.Start();
        _main?.AttachEngine();
    }

    public async Task SwitchProfileAsync(Profile p)
    {
        Profiles.SetActive(p.Id);
        await StartEngineAsync(p);
    }

    async void OnNetworkIdentified(string gatewayMac, string gatewayIp)
    {
        var oui = Core.Net.Oui.Instance.Lookup(gatewayMac);
        var fp = "Мрежа " + gatewayIp + (oui == null ? "" : " (" + oui + ")");
        var (p, decision) = Profiles.ForGateway(gatewayMac, fp);
        // Created and Stay need no restart and no balloon; other decisions restart the engine on
        // the returned profile.
        if (decision is Profiles.NetworkDecision.Created or Profiles.NetworkDecision.Stay) return;
        Log.Write($"network: gateway {gatewayIp} {gatewayMac} → profile {p.Id} ({decision})");
        await StartEngineAsync(p);
        _main?.ReloadProfiles();
        _tray?.ShowBalloonTip(6000, Loc.T("AppTitle"),
            decision == Profiles.NetworkDecision.New ? string.Format(Loc.T("NetworkNew"), p.Name)
            : string.Format(Loc.T("NetworkSwitched"), p.Name), System.Windows.Forms.ToolTipIcon.Info);
    }

    void CreateTray()
    {
        using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico")).Stream;
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(stream),
            Text = Loc.T("AppTitle"), Visible = true
        };
        _tray.DoubleClick += (_, _) => ShowMain();
        _tray.BalloonTipClicked += (_, _) => ShowMain();
        RebuildTrayMenu();
    }

    /// <summary>
    /// Replaces the whole menu and tooltip, so calling it again picks up the current Loc strings.
    /// </summary>
    public void RebuildTrayMenu()
    {
        if (_tray == null) return;
        var m = new System.Windows.Forms.ContextMenuStrip();
        m.Items.Add(Loc.T("TrayOpen"), null, (_, _) => ShowMain());
        m.Items.Add(Loc.T("TrayScan"), null, (_, _) => Engine!.ScanNowAsync());
        m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        var donate = new System.Windows.Forms.ToolStripMenuItem("❤ " + Loc.T("DonateTitle"))
        { ForeColor = System.Drawing.Color.FromArgb(0x2e, 0x7d, 0x32) };
        foreach (int amt in UiSettings.DonateAmounts)
            donate.DropDownItems.Add(string.Format(Loc.T("DonateN"), amt), null,
                (_, _) => UiSettings.Open(UiSettings.DonateLink(amt)));
        donate.DropDownItems.Add(Loc.T("DonateOther"), null,
            (_, _) => UiSettings.Open("https://paypal.me/examplemaker"));
        m.Items.Add(donate);
        m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        m.Items.Add(Loc.T("TrayExit"), null, (_, _) => ExitApp());
        _tray.ContextMenuStrip = m;
        _tray.Text = Loc.T("AppTitle");
    }

    public void ShowMain()
    {
        // The window is created once and reused on every later show.
        _main ??= new MainWindow();
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    public void MainHidden()
    {
        // The "still running" hint appears only once; the flag is persisted.
        if (Ui.TrayHintShown || _tray == null) return;
        _tray.ShowBalloonTip(4000, Loc.T("AppTitle"), Loc.T("TrayStillRunning"), System.Windows.Forms.ToolTipIcon.Info);
        Ui.TrayHintShown = true; Ui.Save();
    }

    void OnAlert(Alert a)
    {
        if (!Notify.IsEnabled(Engine!.Db, a.Kind)) return;
        var key = a.Mac + ":" + a.Kind;
        var now = DateTime.UtcNow;
        // Example: an alert shown at 10:00 suppresses the same key at 10:20 but not at 10:31.
        if (_lastAlert.TryGetValue(key, out var last) && now - last < TimeSpan.FromMinutes(30)) return;
        // Offline alerts wait the configured delay, then show only if the device is still known
        // and still offline.
        if (a.Kind == EventKind.DeviceOffline && a.Mac != null)
        {
            var wait = Notify.OfflineDelay(Engine.Db);
            _ = Task.Delay(wait).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
            {
                var d = Engine.Inventory.Get(a.Mac);
                if (d == null || d.Online) return;
                Show(key, a with { Text = a.Text + $" · > {wait.TotalMinutes:0} мин" });
            }));
            return;
        }
        Show(key, a);
    }

    /// <summary>
    /// The throttle timestamp is taken at display time, so a delayed offline alert counts from when
    /// it appears.
    /// </summary>
    void Show(string key, Alert a)
    {
        _lastAlert[key] = DateTime.UtcNow;
        _tray?.ShowBalloonTip(8000, a.Title, a.Text,
            a.Kind is EventKind.DeviceOffline or EventKind.GotShut or EventKind.PowerFlicker ? System.Windows.Forms.ToolTipIcon.Warning
                : System.Windows.Forms.ToolTipIcon.Info);
        var db = Engine!.Db;
        if (!Notifier.AnyChannel(db)) return;
        // Channel sending runs off the UI thread; each returned entry is logged.
        _ = Task.Run(async () =>
        {
            foreach (var f in await Notifier.SendAsync(db, a))
                Log.Write("notify: " + f);
        });
    }

    public async void ExitApp()
    {
        // The icon is hidden before disposal so it does not linger in the tray.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        if (Engine != null) await Engine.DisposeAsync();
        _mutex?.ReleaseMutex();
        Shutdown();
    }

    void ShowSignalLoop()
    {
        // Blocks this background thread until signalled, then shows the window on the UI thread.
        while (_showSignal!.WaitOne())
            Dispatcher.Invoke(ShowMain);
    }
}

public static class Notify
{
    /// <summary>
    /// Only a stored "0" disables a kind, so kinds never configured are enabled.
    /// </summary>
    public static bool IsEnabled(Db db, EventKind k) => db.GetSetting("notify_" + (int)k) != "0";
    public static void SetEnabled(Db db, EventKind k, bool on)
        => db.SetSetting("notify_" + (int)k, on ? "1" : "0");
    /// <summary>
    /// Minutes come from the Notifier settings stored in the same database.
    /// </summary>
    public static TimeSpan OfflineDelay(Db db)
        => TimeSpan.FromMinutes(Notifier.Load(db).OfflineMinutes);
}
