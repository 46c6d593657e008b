using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Net;
using MrezhovaKarta.Core.Routers;
using MrezhovaKarta.Core.Storage;

namespace MrezhovaKarta.Core;

/// <summary>Слага прочетеното от точките върху устройствата: коя точка, интерфейс, SSID, сигнал.</summary>
public static class WifiAssociator
{
    /// <summary>Ръчният избор първо (2.4/5 GHz → Wi-Fi), после Wi-Fi при позната точка, виртуална машина, иначе неизвестно.</summary>
    public static LinkKind EffectiveLink(Device d) => d.ManualLink switch
    {
        LinkKind.Wifi2G or LinkKind.Wifi5G => LinkKind.Wifi,
        LinkKind.Unknown => d.ApSource != ApSource.None ? LinkKind.Wifi : Oui.IsVirtual(d.Vendor) ? LinkKind.Virtual : LinkKind.Unknown,
        var k => k,
    };

    public static void Apply(Db db, IEnumerable<Device> devices, IReadOnlyDictionary<string, RouterReading> readings,
                             IReadOnlyList<RouterConfig> routers, string? gatewayIp, DateTime now)
    {
        var ok = readings.Values.Where(r => r.Ok).ToList();
        // Чуто от няколко точки: взема се най-силният сигнал.
        var heard = new Dictionary<string, (string Host, WifiClient C)>();
        foreach (var r in ok)
            foreach (var c in r.Clients)
                if (!heard.TryGetValue(c.Mac, out var prev) || (c.SignalDbm ?? -200) > (prev.C.SignalDbm ?? -200)) heard[c.Mac] = (r.Host, c);
        // През таблиците на суич: MAC на безжичен интерфейс на прочетения уред.
        var viaBridge = new Dictionary<string, (string Host, string Port, string? Ssid)>();
        foreach (var r in ok)
            foreach (var h in r.BridgeHosts.Where(h => r.InterfaceSsids.ContainsKey(h.Port)))
                viaBridge.TryAdd(h.Mac, (r.Host, h.Port, r.InterfaceSsids[h.Port]));

        var all = devices.ToList();
        foreach (var d in all)
        {
            if (heard.TryGetValue(d.Mac, out var h))
            {
                Move(db, d, h.Host, ApSource.Snmp, now, h.C.SignalDbm);
                d.ApInterface = h.C.Interface; d.Ssid = h.C.Ssid ?? d.Ssid; d.SignalDbm = h.C.SignalDbm;
                if (h.C.SignalDbm is int s) db.NoteSignal(d.Mac, h.Host, s, now);
            }
            else if (viaBridge.TryGetValue(d.Mac, out var b))
            {
                Move(db, d, b.Host, ApSource.Lldp, now, null);
                d.ApInterface = b.Port; d.Ssid = b.Ssid; d.SignalDbm = null;
            }
            else if (d.ApHost != null && readings.TryGetValue(d.ApHost, out var was) && was.Ok && d.ApSource != ApSource.Excluded)
            {
                // Точката е прочетена, а не го вижда вече: остава последното известно, отбелязано като старо.
                d.ApStale = true; d.SignalDbm = null;
            }
        }

        // По изключване: онлайн уреди със случаен MAC, които никоя четима точка не вижда → AP-режимната точка или шлюзът.
        var fallback = routers.FirstOrDefault(r => r.Kind == RouterKind.Vendor)?.Host ?? gatewayIp;
        if (ok.Count == 0 || fallback is null) return;
        foreach (var d in all.Where(d => d.Online && MacUtil.IsLocallyAdministered(d.Mac) && !heard.ContainsKey(d.Mac) && !viaBridge.ContainsKey(d.Mac)
                                         && d.Role == DeviceRole.Unknown && (d.ApSource is ApSource.None or ApSource.Excluded || d.ApStale)))
        {
            Move(db, d, fallback, ApSource.Excluded, now, null);
            d.ApInterface = null; d.SignalDbm = null;
        }
    }

    static void Move(Db db, Device d, string host, ApSource source, DateTime now, int? signal)
    {
        if (d.ApHost != null && d.ApHost != host)
        {
            db.AddHop(new ApHop(d.Mac, now, d.ApHost, host, signal));
            d.LastApHost = d.ApHost;
        }
        d.ApHost = host; d.ApSource = source; d.ApSeen = now; d.ApStale = false;
    }
}

public static class WifiInsights
{
    public sealed record ExpectedApRule(string Mac, string Ap, int Minutes);
    public sealed record BetterAp(string Ap, int CurrentSignal, int BestSignal, int Gain);

    /// <summary>На ръба: 2+ смени на точката за последния час.</summary>
    public static bool OnTheEdge(IEnumerable<ApHop> hops, DateTime now) => hops.Count(h => now - h.TimeUtc <= TimeSpan.FromHours(1)) >= 2;

    /// <summary>Друга точка го е чувала (последните 24 ч) с поне minGain dB по-силно от сегашната.</summary>
    public static BetterAp? Better(Device d, IEnumerable<BestSignal> best, DateTime now, int minGain = 10)
    {
        if (!d.Online || d.ApHost is null || d.SignalDbm is not int cur || d.ApSource != ApSource.Snmp) return null;
        var b = best.Where(x => x.Ap != d.ApHost && now - x.TimeUtc <= TimeSpan.FromDays(1)).MaxBy(x => x.SignalDbm);
        return b != null && b.SignalDbm - cur >= minGain ? new BetterAp(b.Ap, cur, b.SignalDbm, b.SignalDbm - cur) : null;
    }
}
