/*
 * Collects user-facing warnings from the engine's router state, the stored history and the current
 * device list into an ordered list of WarningItem entries, each with a text and a flag that marks
 * it as red. Build runs a fixed sequence of checks, so items come out grouped by kind in that
 * order. The apName delegate turns a host into the name shown in messages, and Clean reduces SSID
 * entries to bare names so that the overlap check compares like with like.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Storage;

namespace MrezhovaKarta.App;

/// <summary>Положенията, които заслужават внимание — за балончето и модала.
/// Червено = мрежово проблем; останалото е информация.</summary>
public static class Warnings
{
    public static List<WarningItem> Build(Engine eng, IReadOnlyList<Device> devices, Func<string, string> apName)
    {
        var now = DateTime.UtcNow;
        var warnings = new List<WarningItem>();

        var configured = eng.Db.LoadRouters();
        // Vendor routers are skipped here, so only routers with a supported module can raise a red
        // error item.
        foreach (var r in configured.Where(r => r.Kind != RouterKind.Vendor && r.LastError is not null))
            warnings.Add(new($"{apName(r.Host)}: {r.LastError}", true));

        var integrationError = eng.IntegrationError;
        if (integrationError is not null) warnings.Add(new(integrationError, false));

        // All returns true for an empty router list, so the tip also shows when nothing is
        // configured, except in demo mode.
        if (!eng.Demo && configured.All(r => r.Kind == RouterKind.Vendor))
            warnings.Add(new("Съвет: добавете рутер или точка за достъп с поддържан модул (засега MikroTik или Asus) в Настройки → Рутери, за да виждате към коя точка е закачен всеки Wi-Fi уред, със сигнал и SSID.", false));

        // Only online devices with a known signal rated Bad are listed. Ascending order puts the
        // most negative dBm, the weakest device, first.
        foreach (var d in devices.Where(d => d.Online && d.SignalDbm is int s && SignalQuality.Of(s) == SignalLevel.Bad)
                                 .OrderBy(d => d.SignalDbm))
            warnings.Add(new($"Лош сигнал: {Inventory.DisplayName(d)} {d.SignalDbm} dBm на {apName(d.ApHost)} (както точката чува уреда)", false));

        // Builds the set of SSIDs broadcast by readable routers, cleaned and compared
        // case-insensitively. A vendor router listing any of them overlaps the managed network.
        var managedSsids = eng.RouterResults.Values.SelectMany(r => r.InterfaceSsids.Values)
                                                   .Select(Clean).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var r in configured.Where(r => r.Kind == RouterKind.Vendor && !string.IsNullOrWhiteSpace(r.Ssids)))
        {
            // For Ssids "Home (гост),Office", Clean yields Home and Office, and the message names
            // only those that are also in managedSsids.
            var names = r.Ssids.Split(',').Select(Clean).Where(managedSsids.Contains).ToList();
            if (names.Count > 0)
                warnings.Add(new($"{apName(r.Host)} също излъчва „{string.Join("“, „", names)}“, но не участва в избора на най-добра точка — уреди може да се закачат за него вместо за по-близката точка. Помислете за отделно име на мрежата или черен списък.", false));
        }
        foreach (var (host, since) in eng.ApsEmptySince)
            warnings.Add(new($"{apName(host)} е без нито един Wi-Fi клиент от {since.ToLocalTime():HH:mm} — често след рестарт на Wi-Fi-я; клиентите не се връщат сами.", false));

        // Hops from the last hour are grouped per MAC. A group produces a warning only when
        // OnTheEdge accepts it and the device is in the current list.
        foreach (var g in eng.Db.ApHops(null, now.AddHours(-1)).GroupBy(h => h.Mac).Where(g => WifiInsights.OnTheEdge(g, now)))
            if (devices.FirstOrDefault(d => d.Mac == g.Key) is { } d)
                warnings.Add(new($"{Inventory.DisplayName(d)} прескача между точки (на ръба): " +
                             string.Join(" ↔ ", g.Select(h => apName(h.ToAp)).Distinct()), false));

        // Only the first 200 devices with a MAC are checked, and each one needs its own
        // BestSignals lookup.
        foreach (var d in devices.Where(d => d.Mac is not null).Take(200))
            if (WifiInsights.Better(d, eng.Db.BestSignals(d.Mac!), now) is { } better)
                warnings.Add(new($"{Inventory.DisplayName(d)}: на {apName(d.ApHost)} е с {better.CurrentSignal} dBm, а {apName(better.Ap)} го е чувала с {better.BestSignal} dBm (+{better.Gain} dB). IoT уредите не сменят сами точката.", false));

        // The pattern binds the count to inferred only when it is positive, so at most one summary
        // item is added.
        if (devices.Count(d => d.Online && d.ApSource == ApSource.Excluded) is > 0 and var inferred)
            warnings.Add(new($"{inferred} Wi-Fi уреда са засечени „по изключване“ (не са видени на четима точка) — вероятно са на главния рутер.", false));

        // A blocked entry raises a red item only if the matching device is currently online.
        foreach (var r in eng.RouterResults.Values)
            foreach (var a in r.AccessList.Where(a => a.Blocked))
                if (devices.FirstOrDefault(d => d.Mac == a.Mac) is { Online: true } d)
                    warnings.Add(new(
                        $"{Inventory.DisplayName(d)} е блокиран на {apName(r.Host)} („{a.Comment}“), но е в мрежата — изключете Wi-Fi-я на устройството.", true));

        return warnings;
    }

    /// <summary>Мрежа с правилата „(гост)“/„(банка …)“ я четат и асоциациите, и SSID списъкът.</summary>
    private static string Clean(string s)
    {
        // The check i > 0 keeps a name that starts with '(' whole. For "Guest (гост)" the result
        // is "Guest".
        var i = s.IndexOf('(');
        return (i > 0 ? s.Substring(0, i) : s).Trim();
    }
}
