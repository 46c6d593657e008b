/*
 * Keeps the profile's devices in memory keyed by MAC. It loads them from Db when constructed and
 * writes each change back through Db under one lock, then raises Changed. It also works out a
 * device's shown name from its name fields and the user's pattern rules, normalizes MAC text and
 * grades Wi-Fi signal strength. NameRules.Load must run before any rule name can appear, because
 * the rule list starts empty.
 */
using System.Text.RegularExpressions;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Storage;

namespace MrezhovaKarta.Core;

/// <summary>Устройствата на профила; пазят се в базата.</summary>
public sealed class Inventory
{
    readonly Db _db;
    /// <summary>
    /// Keys are Device.Mac exactly as stored. ToDictionary throws if the database returns two
    /// devices with the same MAC text.
    /// </summary>
    readonly Dictionary<string, Device> _byMac;
    /// <summary>
    /// Guards both the dictionary and the Db writes, so memory and database change together.
    /// </summary>
    readonly object _gate = new();

    public event Action? Changed;
    public IReadOnlyList<ScheduledRestart> Restarts { get; set; }

    public Inventory(Db db)
    {
        _db = db;
        _byMac = db.LoadDevices().ToDictionary(d => d.Mac);
        Restarts = db.LoadRestarts();
    }

    /// <summary>
    /// Returns a new list, so callers can enumerate it while other threads update the dictionary.
    /// The Device objects are shared, not copied.
    /// </summary>
    public IReadOnlyList<Device> Snapshot() { lock (_gate) return _byMac.Values.ToList(); }
    public Device? Get(string mac) { lock (_gate) return _byMac.GetValueOrDefault(mac); }

    public void Update(Device d)
    {
        // Replaces any device with the same MAC, in memory and in the database, inside one lock.
        lock (_gate) { _byMac[d.Mac] = d; _db.SaveDevice(d); }
        // Changed is raised after the lock is released, so subscribers never run while holding
        // _gate.
        Changed?.Invoke();
    }

    /// <summary>Записва няколко наведнъж и съобщава веднъж (след сканиране).</summary>
    public void UpdateAll(IEnumerable<Device> list)
    {
        lock (_gate)
        {
            // The input is materialized once, so the same devices go both into the dictionary and
            // to SaveDevices. When the list holds a MAC twice, the later device wins in memory.
            var all = list.ToList();
            foreach (var d in all) _byMac[d.Mac] = d;
            _db.SaveDevices(all);
        }
        // Raised once for the whole batch, not once per device.
        Changed?.Invoke();
    }

    public void Remove(string mac)
    {
        // A MAC missing from the dictionary is ignored there, but DeleteDevice is still called.
        lock (_gate) { _byMac.Remove(mac); _db.DeleteDevice(mac); }
        Changed?.Invoke();
    }

    /// <summary>Ръчно, внесено, от интеграция, по правило, DNS, NetBIOS, собствено; иначе производител или IP с „ ?“.</summary>
    public static string DisplayName(Device d)
        => Confirmed(d) ?? (d.Vendor ?? d.Ip ?? d.Mac) + " ?";

    /// <summary>
    /// True when DisplayName had to fall back to vendor, IP or MAC and so ends with " ?".
    /// </summary>
    public static bool NameIsGuess(Device d) => Confirmed(d) is null;

    static string? Confirmed(Device d)
        => new[] { d.ManualName, d.ImportedName, d.IntegrationName, NameRules.Match(d), d.DnsName, d.NetBiosName, d.SelfName }
           .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
}

/// <summary>Правилата на потребителя: по едно на ред, „шаблон = име“; шаблонът (с *) се сравнява с MAC, IP, DNS и NetBIOS име.</summary>
public static class NameRules
{
    /// <summary>
    /// Load replaces the whole list and never mutates it, so Match sees either the old list or the
    /// new one. volatile makes the new reference visible to other threads.
    /// </summary>
    static volatile List<(Regex Pattern, string Name)> _rules = [];

    public static void Load(string? text)
    {
        var list = new List<(Regex, string)>();
        foreach (var line in (text ?? "").Split('\n'))
        {
            var i = line.IndexOf('=');
            // Skips lines with no '=', lines starting with '=', and lines starting with '#' after
            // leading spaces. Only the first '=' splits the line, so the name may itself contain
            // '='.
            if (i <= 0 || line.TrimStart().StartsWith('#')) continue;
            // Trim also removes the '\r' that CRLF text leaves after splitting on '\n'.
            var pattern = line[..i].Trim(); var name = line[(i + 1)..].Trim();
            if (pattern.Length == 0 || name.Length == 0) continue;
            // Escapes the pattern and turns each * into .*, anchored at both ends and
            // case-insensitive. For example, "aa:bb:*" becomes ^aa:bb:.*$ and matches
            // "AA:BB:CC:01:02:03".
            list.Add((new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase), name));
        }
        _rules = list;
    }

    public static string? Match(Device d)
    {
        // Rules are tried in text order, and the first rule matching any non-null field wins.
        foreach (var (re, name) in _rules)
            if (new[] { d.Mac, d.Ip, d.DnsName, d.NetBiosName }.Any(v => v != null && re.IsMatch(v))) return name;
        return null;
    }
}

public static class MacUtil
{
    /// <summary>„aa-bb-cc-dd-ee-ff“, „aabb.ccdd.eeff“, „aabbccddeeff“, „a:b:c:d:e:f“ → „AA:BB:CC:DD:EE:FF“; иначе null.</summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        string hex;
        var parts = t.Split(':', '-');
        // Handles the colon or dash form with six groups of one or two digits, padding each group
        // on the left. So "a:b:c:d:e:f" becomes "0A0B0C0D0E0F" after upper-casing.
        if (parts.Length == 6 && parts.All(p => p.Length is 1 or 2)) hex = string.Concat(parts.Select(p => p.PadLeft(2, '0')));
        else hex = t.Replace(".", "");
        if (hex.Length != 12 || !hex.All(Uri.IsHexDigit)) return null;
        hex = hex.ToUpperInvariant();
        // Cuts the 12 digits into six pairs joined by colons.
        return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    /// <summary>Вторият бит на първия байт: случаен/локален адрес (напр. частни Wi-Fi адреси на телефоните).</summary>
    public static bool IsLocallyAdministered(string mac)
        => Normalize(mac) is { } m && (Convert.ToByte(m[..2], 16) & 0x02) != 0;
}

public static class SignalQuality
{
    /// <summary>
    /// Thresholds are inclusive: -67 is Good, -70 and -75 are Fair, and -76 is Bad.
    /// </summary>
    public static SignalLevel Of(int dbm) => dbm >= -67 ? SignalLevel.Good : dbm >= -75 ? SignalLevel.Fair : SignalLevel.Bad;
    /// <summary>
    /// Any level other than Good or Fair maps to SignalBad.
    /// </summary>
    public static string LangKey(SignalLevel level) => level switch
    {
        SignalLevel.Good => "SignalGood",
        SignalLevel.Fair => "SignalFair",
        _ => "SignalBad",
    };
}
