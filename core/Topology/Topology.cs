/*
 * Builds the network tree from device records and router readings, which are keyed by host.
 * Devices first become one node per box, with online devices sharing an IP folded into a single
 * node. The gateway's node, or a placeholder, becomes the WAN root. Nodes are then attached in
 * passes of falling certainty: manual links, then neighbour and bridge port tables, then
 * access-point client lists or a shared unknown Wi-Fi node, and finally the root itself. Put
 * attaches a node only once, so an earlier pass wins.
 */
using MrezhovaKarta.Core.Discovery;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Routers;

namespace MrezhovaKarta.Core.Topology;

public enum NodeKind { Device, Wan, Ap, Unknown, Wlc, Radio, Controller, Latch }
public enum Confidence { Guess, Confirmed, Manual }

public sealed class TopoNode
{
    public string Name { get; set; } = "";
    public NodeKind Kind { get; set; }
    public Device? Device { get; set; }
    public List<TopoNode> Children { get; } = [];
    public string? Port { get; set; }
    public bool ViaWifi { get; set; }
    public Confidence Confidence { get; set; }
    public bool? Online { get; set; }
    public string Why { get; set; } = "";
    public bool NameGuess { get; set; }
    /// <summary>Други онлайн MAC-ове със същия IP — същата кутия.</summary>
    public List<Device> Linked { get; } = [];
}

/// <summary>Дървото на мрежата: шлюзът горе, инфраструктурата по таблиците на суичовете, Wi-Fi под точките.</summary>
public static class TopologyBuilder
{
    public static TopoNode Build(IReadOnlyList<Device> devices, IReadOnlyDictionary<string, RouterReading> readings, string? gatewayIp, string networkName)
    {
        // Една кутия с няколко MAC-а (същият IP): първият онлайн е възелът, другите се сгъват в него.
        var nodes = new Dictionary<string, TopoNode>();
        // byIp keeps the first node seen for each IP and is how router hosts are matched to nodes.
        var byIp = new Dictionary<string, TopoNode>();
        // Online devices come first, then devices in MAC order, so the node kept for an IP is the
        // online device whose MAC sorts first.
        foreach (var d in devices.OrderByDescending(d => d.Online).ThenBy(d => d.Mac))
        {
            // Folding happens only when both devices are online. An offline device with a used IP
            // gets its own node, but it is not entered in byIp.
            if (d.Ip != null && d.Online && byIp.TryGetValue(d.Ip, out var same) && same.Device!.Online) { same.Linked.Add(d); nodes[d.Mac] = same; continue; }
            // The node is an Ap when the role says so or when a reading for its IP reported
            // interface SSIDs.
            var n = nodes[d.Mac] = new TopoNode
            {
                Name = Inventory.DisplayName(d), NameGuess = Inventory.NameIsGuess(d), Device = d, Online = d.Online,
                Kind = d.Role == DeviceRole.AccessPoint || d.Ip != null && readings.TryGetValue(d.Ip, out var r) && r.InterfaceSsids.Count > 0 ? NodeKind.Ap : NodeKind.Device,
            };
            if (d.Ip != null) byIp.TryAdd(d.Ip, n);
        }

        // When the gateway's device is known, that node becomes the root and keeps its device.
        // Otherwise a device-less placeholder named after the network stands in.
        var gw = gatewayIp != null && byIp.TryGetValue(gatewayIp, out var g) ? g : null;
        var root = gw ?? new TopoNode { Name = networkName, Why = "шлюзът още не е видян" };
        root.Kind = NodeKind.Wan; root.Confidence = Confidence.Confirmed;
        if (gw != null) root.Why = "шлюзът на адаптера";

        // Seeding with root means the root is never attached under anything.
        var placed = new HashSet<TopoNode> { root };
        void Put(TopoNode child, TopoNode parent, Confidence c, string why, string? port = null, bool wifi = false)
        {
            // A node already placed is left where it is, whatever a later pass finds.
            if (!placed.Add(child)) return;
            child.Confidence = c; child.Why = why; child.Port = port; child.ViaWifi = wifi;
            parent.Children.Add(child);
        }
        TopoNode? NodeOfHost(string host) => byIp.GetValueOrDefault(host);
        // Folded MACs map to the same node, so Distinct keeps each node once.
        var distinct = nodes.Values.Distinct().Where(n => n != root).ToList();

        // 1. Ръчно „свързан към“.
        foreach (var n in distinct.Where(n => n.Device!.LinkedTo != null))
            if (nodes.TryGetValue(n.Device!.LinkedTo!, out var target) && target != n && !IsUnder(target, n))
                Put(n, target, Confidence.Manual, "ръчно „свързан към“");

        // 2. Съседи (MNDP/LLDP/CDP) и bridge host: най-близкият суич е онзи, чийто порт държи най-малко MAC-ове.
        foreach (var r in readings.Values.Where(r => r.Ok))
            if (NodeOfHost(r.Host) is { } sw)
                foreach (var nb in r.Neighbors)
                    if (((nb.Mac != null ? nodes.GetValueOrDefault(nb.Mac) : null) ?? (nb.Ip != null ? NodeOfHost(nb.Ip) : null)) is { } nn && nn != sw && nn != root && !IsUnder(sw, nn))
                        Put(nn, sw, Confidence.Confirmed, $"съсед на {sw.Name}", nb.Interface);
        // Each bridge entry is paired with the number of MACs on its port. Entries on ports that
        // appear in InterfaceSsids are wireless and are left for Wi-Fi placement.
        var ports = readings.Values.Where(r => r.Ok && NodeOfHost(r.Host) != null)
            .SelectMany(r => r.BridgeHosts.GroupBy(h => h.Port).SelectMany(p => p.Select(h => (Sw: NodeOfHost(r.Host)!, h.Mac, h.Port, Count: p.Count(), Wifi: r.InterfaceSsids.ContainsKey(h.Port)))))
            .Where(x => !x.Wifi).ToList();
        // Клиент, изброен от точка (Snmp, Lldp), отива под нея в стъпка 3, не по таблицата.
        foreach (var n in distinct.Where(n => n.Device!.ApSource is not (ApSource.Snmp or ApSource.Lldp)).OrderBy(n => RoleDetector.IsInfrastructure(n.Device!.Role) ? 0 : 1))
        {
            // The port holding the fewest MACs marks the closest switch: seen alone on a port of
            // switch A and among 12 on switch B, the node goes under A. Infrastructure is placed
            // first so end devices can follow it.
            var best = ports.Where(x => x.Mac == n.Device!.Mac && x.Sw != n).OrderBy(x => x.Count).FirstOrDefault();
            // The default tuple has a null Sw when no entry matched. The IsUnder check stops a
            // switch from being put below its own descendant.
            if (best.Sw != null && !IsUnder(best.Sw, n)) Put(n, best.Sw, Confidence.Confirmed, $"таблица на {best.Sw.Name}, порт {best.Port}", best.Port);
        }

        // 3. Wi-Fi клиенти под своята точка; без позната точка — под общия „неизвестна точка“.
        TopoNode? unknown = null;
        foreach (var n in distinct.Where(n => !placed.Contains(n)))
        {
            var d = n.Device!;
            if (d.ApHost != null && d.ApSource != ApSource.None)
            {
                // An access point host with no node of its own falls back to the root.
                var ap = NodeOfHost(d.ApHost) ?? root;
                // A plain device that clients report as their access point is promoted to Ap kind.
                if (ap != n) { if (ap.Kind == NodeKind.Device) ap.Kind = NodeKind.Ap;
                    Put(n, ap, d.ApSource == ApSource.Excluded ? Confidence.Guess : Confidence.Confirmed,
                        d.ApSource == ApSource.Excluded ? "по изключване" : $"в клиентите на {ap.Name}", d.ApInterface, true); }
            }
            else if (WifiAssociator.EffectiveLink(d) == LinkKind.Wifi)
            {
                // The unknown node is created only when needed and is added to the root directly,
                // not through Put.
                unknown ??= new TopoNode { Name = "Wi-Fi (неизвестна точка)", Kind = NodeKind.Unknown, Why = "никоя прочетена точка не го вижда" };
                // The checks keep the unknown node from being added to the root a second time.
                if (unknown.Children.Count == 0 && !root.Children.Contains(unknown)) root.Children.Add(unknown);
                Put(n, unknown, Confidence.Guess, "Wi-Fi, точката не е известна", wifi: true);
            }
        }

        // 4. Останалите — направо под корена (предположение).
        foreach (var n in distinct.Where(n => !placed.Contains(n)))
            Put(n, root, Confidence.Guess, "няма данни за мястото");
        return root;
    }

    /// <summary>
    /// Searches the whole subtree of parent depth-first; true when maybeChild appears anywhere
    /// below it.
    /// </summary>
    static bool IsUnder(TopoNode maybeChild, TopoNode parent)
        => parent.Children.Contains(maybeChild) || parent.Children.Any(k => IsUnder(maybeChild, k));
}
