/*
 * Network helpers used by scanning. They look up a vendor from the MAC prefix in an embedded text
 * table and do IPv4 subnet arithmetic on 32-bit integers. They also list the machine's active IPv4
 * adapters with their subnets and gateways, and read the ARP cache by running arp and extracting
 * IP and MAC pairs with a regular expression. MAC text passes through MacUtil.Normalize, so
 * prefixes compare in the form "AA:BB:CC".
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace MrezhovaKarta.Core.Net;

/// <summary>Производител по първите три байта на MAC (малка таблица с разпространените марки).</summary>
public sealed class Oui
{
    /// <summary>
    /// Built once on first use. The map is written only in the constructor, so lookups take no
    /// lock.
    /// </summary>
    public static Oui Instance { get; } = new();
    readonly Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase);

    Oui()
    {
        using var s = typeof(Oui).Assembly.GetManifestResourceStream("MrezhovaKarta.Core.Net.oui.txt")!;
        using var r = new StreamReader(s);
        // A line's first eight characters are the key and must be followed by a space at index 8;
        // the rest is the vendor. A later line with the same key overwrites an earlier one.
        while (r.ReadLine() is { } line)
            if (line.Length > 9 && line[8] == ' ') _map[line[..8]] = line[9..].Trim();
    }

    /// <summary>
    /// Normalizes first, so "aa-bb-cc-11-22-33" looks up "AA:BB:CC", and the map ignores case
    /// anyway.
    /// </summary>
    public string? Lookup(string mac)
        => MacUtil.Normalize(mac) is { } m ? _map.GetValueOrDefault(m[..8]) : null;

    /// <summary>Виртуални машини (VMware, Hyper-V, VirtualBox, QEMU/KVM, Xen, Parallels, Proxmox).</summary>
    public static bool IsVirtual(string? vendor)
        => vendor is not null && Regex.IsMatch(vendor, "VMware|Hyper-V|VirtualBox|QEMU|Xen|Parallels|Proxmox", RegexOptions.IgnoreCase);
}

/// <summary>IPv4 подмрежа „a.b.c.d/n“.</summary>
public sealed record Subnet(IPAddress Network, int Prefix)
{
    /// <summary>
    /// Prefix 0 is special-cased because C# masks a 32-bit shift count, so shifting by 32 would
    /// leave every bit set. For example, /24 gives 0xFFFFFF00.
    /// </summary>
    uint Mask => Prefix == 0 ? 0 : uint.MaxValue << (32 - Prefix);

    public static Subnet Parse(string text)
    {
        var parts = text.Trim().Split('/');
        // Requires exactly one slash and an integer prefix.
        if (parts.Length != 2 || !int.TryParse(parts[1], out var prefix))
            throw new FormatException($"„{text}“ не е подмрежа (пример: 192.168.1.0/24).");
        if (!IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            throw new FormatException($"„{parts[0]}“ не е IPv4 адрес.");
        // An out-of-range prefix throws ArgumentException rather than FormatException.
        if (prefix is < 8 or > 32) throw new ArgumentException($"Префиксът /{prefix} е извън 8–32.");
        return FromAddress(ip, prefix);
    }

    public static Subnet FromAddress(IPAddress ip, int prefix)
    {
        var s = new Subnet(ip, prefix);
        return s with { Network = ToIp(ToUInt(ip) & s.Mask) };
    }

    /// <summary>
    /// Addresses that are not IPv4 are never contained.
    /// </summary>
    public bool Contains(IPAddress ip) => ip.AddressFamily == AddressFamily.InterNetwork && (ToUInt(ip) & Mask) == ToUInt(Network);

    /// <summary>Адресите на хостовете (без мрежовия и broadcast при /30 и по-малки).</summary>
    public IEnumerable<IPAddress> Hosts()
    {
        // /31 and /32 keep every address. Wider prefixes drop the network and broadcast addresses,
        // so /24 yields 254 hosts from .1 to .254, and /31 yields both of its addresses.
        uint net = ToUInt(Network), count = Prefix >= 31 ? (uint)(1 << (32 - Prefix)) : (uint)(1 << (32 - Prefix)) - 2;
        uint first = Prefix >= 31 ? net : net + 1;
        for (uint i = 0; i < count; i++) yield return ToIp(first + i);
    }

    public override string ToString() => $"{Network}/{Prefix}";

    static uint ToUInt(IPAddress ip) { var b = ip.GetAddressBytes(); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
    static IPAddress ToIp(uint v) => new([(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);
}

public sealed record NetAdapter(string Name, IPAddress Address, Subnet Subnet, IPAddress? Gateway);

public static class LocalNetwork
{
    /// <summary>Работещите адаптери с IPv4 адрес (без loopback).</summary>
    public static List<NetAdapter> DetectAll()
    {
        var list = new List<NetAdapter>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Skips interfaces that are down and loopback interfaces; other statuses such as
            // Unknown pass.
            if (nic.OperationalStatus == OperationalStatus.Down || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var props = nic.GetIPProperties();
            var gw = props.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            // One entry per IPv4 address, so an adapter with two addresses yields two entries
            // sharing one gateway.
            foreach (var ua in props.UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
                list.Add(new NetAdapter(nic.Name, ua.Address, Subnet.FromAddress(ua.Address, ua.PrefixLength), gw));
        }
        return list;
    }

    /// <summary>ARP таблицата от „arp -a“: редовете на Windows и на Linux (net-tools) носят IP и MAC.</summary>
    public static List<(string Ip, string Mac)> ReadArp()
    {
        // On systems other than Windows, -n keeps the output numeric so the regex sees addresses.
        var psi = new System.Diagnostics.ProcessStartInfo("arp", OperatingSystem.IsWindows() ? "-a" : "-an")
        { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot leave arp blocked
        // while this waits.
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return ParseArp(text);
    }

    public static List<(string Ip, string Mac)> ParseArp(string text)
    {
        var list = new List<(string, string)>();
        foreach (Match m in Regex.Matches(text, @"(\d{1,3}(?:\.\d{1,3}){3})\D+?((?:[0-9a-fA-F]{1,2}[:-]){5}[0-9a-fA-F]{1,2})"))
            if (MacUtil.Normalize(m.Groups[2].Value) is { } mac && mac != "FF:FF:FF:FF:FF:FF" && !mac.StartsWith("01:00:5E"))
                list.Add((m.Groups[1].Value, mac));
        return list;
    }
}
