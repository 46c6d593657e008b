/*
 * Tests for building the topology tree and for relinking devices in it. The tree is built from
 * device lists and router readings through TopologyBuilder.Build, and nodes are found by MAC with
 * a recursive search. The cases cover the WAN root with and without a gateway, and placement from
 * bridge tables, Wi-Fi APs, manual links and shared IPs. A final case checks that an edited
 * LinkedTo and RebuildTopology reshape the engine's tree and fire TopologyChanged.
 */
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Routers;
using MrezhovaKarta.Core.Topology;
using Xunit;

namespace MrezhovaKarta.Tests;

public class TopologyTests
{
    /// <summary>
    /// Device n gets MAC AA:00:00:00:00:0n and IP 10.0.0.n, so device 1 has the gateway IP passed
    /// to Build.
    /// </summary>
    static Device Dev(int n, DeviceRole role = DeviceRole.Unknown) => new() { Mac = $"AA:00:00:00:00:0{n}", Ip = $"10.0.0.{n}", Online = true, Role = role };
    /// <summary>
    /// Depth-first search by MAC; it returns null, with the warning suppressed, when no node has
    /// that MAC.
    /// </summary>
    static TopoNode Find(TopoNode root, string mac) => root.Device?.Mac == mac ? root : root.Children.Select(c => Find(c, mac)).FirstOrDefault(x => x != null)!;

    [Fact]
    public void Gateway_is_the_wan_root_and_without_one_the_network_is()
    {
        var gw = Dev(1, DeviceRole.Gateway);
        var root = TopologyBuilder.Build([gw, Dev(2)], new Dictionary<string, RouterReading>(), "10.0.0.1", "Мрежа 10.0.0.0/24");
        Assert.Equal((NodeKind.Wan, gw), (root.Kind, root.Device));
        // A device placed under the root with no table evidence gets Guess confidence.
        Assert.Equal(Confidence.Guess, Assert.Single(root.Children).Confidence);

        var bare = TopologyBuilder.Build([Dev(2)], new Dictionary<string, RouterReading>(), null, "Мрежа 10.0.0.0/24");
        Assert.Equal((NodeKind.Wan, "Мрежа 10.0.0.0/24", null), (bare.Kind, bare.Name, bare.Device));
    }

    [Fact]
    public void Switch_table_wifi_clients_manual_links_and_unknown_ap_each_find_their_place()
    {
        var sw = Dev(2, DeviceRole.Switch);
        var pc = Dev(3);
        var phone = Dev(4); phone.ApHost = "10.0.0.2"; phone.ApSource = ApSource.Snmp;
        var cam = Dev(5); cam.LinkedTo = pc.Mac;
        var tablet = Dev(6); tablet.ManualLink = LinkKind.Wifi5G;
        var sameBox = Dev(7); sameBox.Ip = pc.Ip;
        var reading = new RouterReading { Host = "10.0.0.2", Ok = true };
        reading.InterfaceSsids["wlan1"] = "Дом";
        // The phone appears on both wlan1 and ether2, and the gateway's MAC on ether1 beside the
        // switch. The expected tree puts the phone under the switch via Wi-Fi.
        reading.BridgeHosts.AddRange([new(sw.Mac, "ether1"), new(pc.Mac, "ether4"), new(phone.Mac, "wlan1"), new(phone.Mac, "ether2"), new("AA:00:00:00:00:01", "ether1")]);
        var root = TopologyBuilder.Build([Dev(1, DeviceRole.Gateway), sw, pc, phone, cam, tablet, sameBox],
            new Dictionary<string, RouterReading> { ["10.0.0.2"] = reading }, "10.0.0.1", "x");

        var swNode = Find(root, sw.Mac);
        // The switch's IP matches the reading's host, so it is expected as an AP node with the
        // bridge hosts below it.
        Assert.Equal(NodeKind.Ap, swNode.Kind);
        var pcNode = Find(swNode, pc.Mac);
        Assert.Equal(("ether4", Confidence.Confirmed), (pcNode.Port, pcNode.Confidence));
        // sameBox shares pc's IP, so it is shown as linked to pc instead of as a child of its own.
        Assert.Equal(sameBox.Mac, Assert.Single(pcNode.Linked).Mac);
        Assert.True(Find(swNode, phone.Mac).ViaWifi);
        // The camera's LinkedTo points at pc, so it becomes pc's only child with Manual
        // confidence.
        Assert.Equal(Confidence.Manual, Assert.Single(pcNode.Children).Confidence);
        var unknown = Assert.Single(root.Children, c => c.Kind == NodeKind.Unknown);
        // The tablet has a manual Wi-Fi link but no known AP, so it goes under an Unknown node at
        // the root.
        Assert.Equal(tablet.Mac, Assert.Single(unknown.Children).Device!.Mac);
    }

    [Fact]
    public async Task Dragging_a_node_links_the_device_and_rebuilds_the_map()
    {
        await using var e = new Engine(TestEnv.NewDb());
        var (a, b) = (Dev(2), Dev(3));
        e.Inventory.Update(a); e.Inventory.Update(b);
        // Adding devices through the inventory already rebuilds the engine's tree, with both
        // devices directly under the root.
        Assert.Equal(2, e.Topology!.Children.Count);
        var changed = 0;
        e.TopologyChanged += () => changed++;
        a.LinkedTo = b.Mac; // TreePanel's NodeDropped
        e.Inventory.Update(a);
        e.RebuildTopology();
        Assert.Equal(a.Mac, Assert.Single(Assert.Single(e.Topology.Children).Children).Device!.Mac);
        Assert.True(changed > 0);
    }
}
