/*
 * Table row for one device that WPF bindings read, filled from a Device model by Fill. Fill
 * derives the display values from the model, Core helpers and app resources: link label and brush,
 * access-point text, signal text and colour, and the "since" time. IpSort and SearchText are
 * computed without backing fields, so Fill raises their change notifications itself. Brush lookups
 * go through App.Current, so the application resources must be loaded.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;

namespace MrezhovaKarta.App;

/// <summary>
/// Řádek tabulky.
/// </summary>
public sealed partial class DeviceRow : ObservableObject
{
    public required string Mac { get; init; }

    [ObservableProperty] private bool _online;
    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private bool _isKey;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _nameGuess;
    [ObservableProperty] private string? _ip;
    [ObservableProperty] private string? _vendor;
    [ObservableProperty] private LinkKind _link;
    [ObservableProperty] private string _linkText = "";
    [ObservableProperty] private Brush _linkBrush = Brushes.Gray;
    [ObservableProperty] private string? _ap;
    [ObservableProperty] private string? _ssid;
    [ObservableProperty] private int? _signal;
    [ObservableProperty] private string? _signalText;
    [ObservableProperty] private Brush _signalBrush = Brushes.Black;
    [ObservableProperty] private DateTime _since;
    [ObservableProperty] private string _sinceText = "";
    [ObservableProperty] private int _outages;

    /// <summary>IP pro řazení jako číslo (192.168.1.10 > 192.168.1.9). Chybějící IP jde dolů.</summary>
    public long IpSort => Ip is null ? long.MaxValue : IpKey(Ip);

    public static long IpKey(string ip) =>
        ip.Split('.').Aggregate(0L, (acc, p) => acc * 256 + (long.TryParse(p, out var v) ? v : 0));

    /// <summary>Jedním stringem hledá uživatel (jméno, IP, MAC, výrobce, AP, SSID).</summary>
    public string SearchText => $"{Name} {Ip} {Mac} {Vendor} {Ap} {Ssid}".ToLowerInvariant();

    /// <summary>
    /// Only Wired, Wifi and Virtual get themed resource brushes. Wifi2G, Wifi5G and Unknown all
    /// fall back to gray.
    /// </summary>
    public static Brush BrushFor(LinkKind k) => k switch
    {
        LinkKind.Wired => (Brush)App.Current.FindResource("WiredBrush"),
        LinkKind.Wifi => (Brush)App.Current.FindResource("WifiBrush"),
        LinkKind.Virtual => (Brush)App.Current.FindResource("VirtualBrush"),
        _ => Brushes.Gray,
    };

    public static string LinkLabel(LinkKind k) => k switch
    {
        LinkKind.Wired => Loc.T("LinkWired"),
        LinkKind.Wifi => Loc.T("LinkWifi"),
        LinkKind.Virtual => Loc.T("LinkVirtual"),
        LinkKind.Wifi2G => Loc.T("LinkWifi2G"),
        LinkKind.Wifi5G => Loc.T("LinkWifi5G"),
        _ => Loc.T("LinkUnknown"),
    };

    /// <summary>Naplní z modelu. lastOutageEnd — konec posledního výpadku (u online zařízení začátek připojení).</summary>
    public void Fill(
        Device d,
        Func<string?, string?> apName,
        int outages,
        DateTime? lastOutageEnd,
        DateTime nowUtc)
    {
        Online = d.Online;
        IsNew = d.IsNew(nowUtc);
        IsKey = d.IsKey;
        Name = Inventory.DisplayName(d);
        NameGuess = Inventory.NameIsGuess(d);
        // IpSort depends on Ip but has no generated notification, so it is raised here by hand.
        Ip = d.Ip; OnPropertyChanged(nameof(IpSort));
        Vendor = d.Vendor;

        var lk = WifiAssociator.EffectiveLink(d);
        // An unknown link with no access-point source is shown as Wired, with a "?" added to the
        // label.
        var wiredGuess = lk == LinkKind.Unknown && d.ApSource == ApSource.None;
        if (wiredGuess) lk = LinkKind.Wired;
        Link = lk;
        LinkText = LinkLabel(lk) + (wiredGuess ? "?" : "");
        LinkBrush = BrushFor(lk);
        // SNMP or LLDP sources show the AP name. Exclusion adds a suffix. A Wi-Fi device with no
        // source gets the unknown-AP label. Anything else shows no AP.
        Ap = d.ApSource switch
        {
            ApSource.Snmp or ApSource.Lldp => apName(d.ApHost),
            ApSource.Excluded => apName(d.ApHost) + " (" + Loc.T("ByExclusion") + ")",
            _ when lk == LinkKind.Wifi => Loc.T("UnknownAp"),
            _ => null,
        };
        Ssid = d.Ssid;
        Signal = d.SignalDbm;
        if (d.SignalDbm is int db)
        {
            var lvl = SignalQuality.Of(db);
            SignalText = $"{db} dBm · {Loc.T(SignalQuality.LangKey(lvl))}";
            SignalBrush = lvl switch
            {
                SignalLevel.Bad => (Brush)App.Current.FindResource("Bad"),
                SignalLevel.Fair => (Brush)App.Current.FindResource("Warn"),
                _ => (Brush)App.Current.FindResource("Ok"),
            };
        }
        else
        {
            // With no dBm value, an excluded AP shows the no-signal text. A stale AP with a known
            // sighting time shows that time as local HH:mm. Otherwise the text is empty.
            SignalText = d.ApSource == ApSource.Excluded
                ? Loc.T("NoSignalData")
                : d.ApStale && d.ApSeen is { } s ? string.Format(Loc.T("ApStaleFrom"), s.ToLocalTime().ToString("HH:mm")) : null;
            SignalBrush = Brushes.Gray;
        }

        // „Od“: u online zařízení — připojen; u offline — naposledy viděn.
        Since = d.Online ? (lastOutageEnd ?? d.FirstSeen) : d.LastSeen;
        SinceText = Since.ToLocalTime().ToString("dd.MM HH:mm");
        Outages = outages;
        // SearchText combines several properties, so one notification at the end covers all of
        // them.
        OnPropertyChanged(nameof(SearchText));
    }
}
