/*
 * Integration and unit tests for reading routers and placing Wi-Fi clients. Local MikroTik and
 * Asus stubs serve JSON state files, and real snmpd processes answer SNMP; these feed
 * Engine.ReadRouterAsync and full ScanNowAsync runs. Assertions cover the resulting readings,
 * inventory fields, AP hops, best signals and alerts. Rewriting a stub's state file between scans
 * simulates a client roaming. The pure WifiInsights and WifiAssociator rules are checked directly
 * with hand-built devices and readings.
 */
using System.Diagnostics;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Routers;
using MrezhovaKarta.Core.Security;
using MrezhovaKarta.Stubs;
using Xunit;

namespace MrezhovaKarta.Tests;

[Collection("lan")]
public class RouterTests
{
    /// <summary>
    /// Builds the MikroTik stub's state: the login it accepts and a table of rows per API path.
    /// Each client becomes a registration-table row on wlan1, whose SSID the reading is expected to
    /// resolve. The $$$ raw string keeps single and double braces as literal JSON and interpolates
    /// only triple braces. The access-list row with authentication "false" is the one the test
    /// expects to come back as Blocked.
    /// </summary>
    static string MikroTikState(string identity, params (string Mac, string Signal)[] clients) => $$$"""
        {"user":"admin","password":"pw","tables":{
          "/system/identity":[{"name":"{{{identity}}}"}],
          "/system/resource":[{"version":"7.14.3","board-name":"hAP ax3"}],
          "/interface/wireless":[{"name":"wlan1","ssid":"Дом"}],
          "/interface/wireless/registration-table":[{{{string.Join(",", clients.Select(c => $$"""{"mac-address":"{{c.Mac}}","interface":"wlan1","signal-strength":"{{c.Signal}}"}"""))}}}],
          "/interface/wireless/access-list":[{"mac-address":"AA:00:00:00:00:09","authentication":"false","comment":"гост"}],
          "/interface/bridge/host":[{"mac-address":"AA:00:00:00:00:05","on-interface":"ether3"}],
          "/ip/neighbor":[{"mac-address":"AA:00:00:00:00:06","address":"10.0.0.6","identity":"sw1","interface":"ether2"}]}}
        """;

    [Fact]
    public async Task MikroTik_reading_through_the_saved_password_and_a_wrong_one()
    {
        int port = TestEnv.FreePort();
        // The signal "-58@HT20" carries a rate suffix, and the assertion below expects only the
        // -58 to reach SignalDbm.
        using var stub = new MikroTikStub(port, TestEnv.StateFile(MikroTikState("Рутер", ("AA:00:00:00:00:01", "-58@HT20"))));
        await using var e = new Engine(TestEnv.NewDb());
        var rc = new RouterConfig { Kind = RouterKind.MikroTik, Host = "127.0.0.1", Port = port, User = "admin" };
        e.Db.SaveRouter(rc);
        // With no password passed to ReadRouterAsync, the first read must use this stored
        // protected secret. The third argument used below overrides it.
        e.Db.SetRouterSecret(rc.Id, Secrets.Protect("pw"));
        var r = await e.ReadRouterAsync(rc, CancellationToken.None);
        Assert.True(r.Ok, r.Error);
        Assert.Equal(("Рутер", "RouterOS 7.14.3 (hAP ax3)"), (r.Identity, r.Version));
        Assert.Equal(("AA:00:00:00:00:01", "Дом", (int?)-58), (r.Clients[0].Mac, r.Clients[0].Ssid, r.Clients[0].SignalDbm));
        Assert.True(Assert.Single(r.AccessList).Blocked);
        Assert.Equal("ether3", Assert.Single(r.BridgeHosts).Port);
        Assert.Equal("sw1", Assert.Single(r.Neighbors).Identity);

        // An explicit wrong password must fail, and the stub's login error text must reach Error.
        var bad = await e.ReadRouterAsync(rc, CancellationToken.None, "wrong");
        Assert.False(bad.Ok);
        Assert.Contains("invalid user name or password", bad.Error);
    }

    [Fact]
    public async Task Asus_reading_and_a_refused_login()
    {
        int port = TestEnv.FreePort();
        using var stub = new AsusStub(port, TestEnv.StateFile("""
            {"user":"admin","password":"pw","nvram":{"productid":"RT-AX58U","firmver":"3.0.0.4","buildno":"388","wl0_ssid":"Дом","wl1_ssid":"Дом-5"},
             "clientlist":{"AA:00:00:00:00:01":{"mac":"AA:00:00:00:00:01","ip":"10.0.0.5","isWL":"2","rssi":"-61"},
                           "AA:00:00:00:00:02":{"mac":"AA:00:00:00:00:02","ip":"10.0.0.6","isWL":"0","rssi":"0"}}}
            """));
        await using var e = new Engine(TestEnv.NewDb());
        var rc = new RouterConfig { Kind = RouterKind.Asus, Host = "127.0.0.1", Port = port, User = "admin" };
        var r = await e.ReadRouterAsync(rc, CancellationToken.None, "pw");
        Assert.True(r.Ok, r.Error);
        Assert.Equal(("RT-AX58U", "3.0.0.4_388"), (r.Identity, r.Version));
        // Only the wireless client is expected (isWL "2"); the wired one (isWL "0") is dropped.
        // isWL "2" maps to the 5G band and the wl1 SSID.
        var c = Assert.Single(r.Clients);
        Assert.Equal(("AA:00:00:00:00:01", "5G", "Дом-5", (int?)-61), (c.Mac, c.Interface, c.Ssid, c.SignalDbm));
        Assert.False((await e.ReadRouterAsync(rc, CancellationToken.None, "wrong")).Ok);
    }

    [Fact]
    public async Task Snmp_reading_from_snmpd_gives_identity_and_version()
    {
        int port = TestEnv.FreePort();
        var conf = Path.Combine(TestEnv.TempDir(), "snmpd.conf");
        File.WriteAllText(conf, $"agentAddress udp:127.0.0.1:{port}\nrocommunity mktest 127.0.0.1\nsysName mk-snmp\nsysDescr MK test switch\n");
        // In net-snmp's snmpd, -f keeps it in the foreground and -Lo logs to stdout. -C skips the
        // default config files, so only this conf's community and names apply.
        using var snmpd = Process.Start(new ProcessStartInfo("snmpd", ["-f", "-Lo", "-C", "-c", conf]) { RedirectStandardOutput = true })!;
        try
        {
            await using var e = new Engine(TestEnv.NewDb()) ;
            e.SnmpCommunity = "mktest";
            var rc = new RouterConfig { Kind = RouterKind.Snmp, Host = "127.0.0.1", Port = port };
            var r = await e.ReadRouterAsync(rc, CancellationToken.None);
            // snmpd needs time to bind the port, so the read is retried up to 20 times, 250 ms
            // apart, about 5 seconds in all.
            for (int i = 0; i < 20 && !r.Ok; i++) { await Task.Delay(250); r = await e.ReadRouterAsync(rc, CancellationToken.None); }
            Assert.True(r.Ok, r.Error);
            Assert.Equal(("mk-snmp", "MK test switch"), (r.Identity, r.Version));
            // For an SNMP router, User is expected to act as the community and take precedence
            // over e.SnmpCommunity, so this read must fail.
            rc.User = "wrong-community";
            Assert.False((await e.ReadRouterAsync(rc, CancellationToken.None)).Ok);
        }
        finally { snmpd.Kill(); }
    }

    [Fact]
    public async Task Scan_puts_a_client_on_its_ap_writes_a_hop_and_raises_the_wifi_alerts()
    {
        int p1 = TestEnv.FreePort(), p2 = TestEnv.FreePort();
        string s1 = TestEnv.StateFile(MikroTikState("ap1", (TestLan.Mac(1), "-80"))), s2 = TestEnv.StateFile(MikroTikState("ap2"));
        using var ap1 = new MikroTikStub(p1, s1);
        using var ap2 = new MikroTikStub(p2, s2);
        await using var e = TestEnv.LanEngine();
        // Both stubs listen on loopback but are saved under different host names, so they count as
        // two APs. The third entry's port is freed right after it is chosen and nothing listens
        // there, so its reading fails.
        foreach (var (host, port) in new[] { ("127.0.0.1", p1), ("localhost", p2), ("127.0.0.2", TestEnv.FreePort()) })
        {
            var rc = new RouterConfig { Kind = RouterKind.MikroTik, Host = host, Port = port, User = "admin" };
            e.Db.SaveRouter(rc);
            e.Db.SetRouterSecret(rc.Id, Secrets.Protect("pw"));
        }
        // A limit of 0 minutes lets the -80 dBm reading raise BadSignal in the very first scan.
        Notifier.Save(e.Db, new NotifierSettings { BadSignalMinutes = 0 });
        e.SaveExpectedAp([new WifiInsights.ExpectedApRule(TestLan.Mac(1), "localhost", 0)]);
        var alerts = new List<Alert>();
        e.AlertRaised += alerts.Add;

        await e.ScanNowAsync();
        var d = e.Inventory.Get(TestLan.Mac(1))!;
        Assert.Equal(("127.0.0.1", ApSource.Snmp, "Дом", (int?)-80), (d.ApHost, d.ApSource, d.Ssid, d.SignalDbm));
        Assert.Equal(LinkKind.Wifi, WifiAssociator.EffectiveLink(d));
        Assert.Contains(alerts, a => a.Kind == EventKind.BadSignal && a.Mac == d.Mac);
        Assert.Contains(alerts, a => a.Kind == EventKind.ApProblem && a.Mac == d.Mac);
        // An alert for a router that cannot be read carries no MAC and uses the host as its title.
        Assert.Contains(alerts, a => a.Kind == EventKind.ApProblem && a.Mac == null && a.Title == "127.0.0.2");
        Assert.NotNull(e.Db.LoadRouters().Single(r => r.Host == "127.0.0.2").LastError);

        // The client moves from ap1 to ap2 between scans, which must record one hop from the old
        // AP to the new one with the new signal. The emptied ap1 must show up in ApsEmptySince,
        // and each AP keeps its own best signal.
        File.WriteAllText(s1, MikroTikState("ap1"));
        File.WriteAllText(s2, MikroTikState("ap2", (TestLan.Mac(1), "-50")));
        await e.ScanNowAsync();
        d = e.Inventory.Get(TestLan.Mac(1))!;
        Assert.Equal(("localhost", "127.0.0.1"), (d.ApHost, d.LastApHost));
        var hop = Assert.Single(e.Db.ApHops(d.Mac, DateTime.UtcNow.AddHours(-1)));
        Assert.Equal(("127.0.0.1", "localhost", (int?)-50), (hop.FromAp, hop.ToAp, hop.SignalDbm));
        Assert.Contains("127.0.0.1", e.ApsEmptySince.Keys);
        Assert.Equal(2, e.Db.BestSignals(d.Mac).Count);
        Assert.Single(alerts, a => a.Mac == null); // a reading that keeps failing is told once
    }

    [Fact]
    public async Task A_found_snmp_switch_is_named_and_read_each_scan_and_each_broken_router_alert_names_its_device()
    {
        var conf = Path.Combine(TestEnv.TempDir(), "snmpd.conf");
        // snmpd runs inside host 1's namespace on the standard port. Its community is allowed only
        // from the test LAN's /29, so the engine must reach it through the bridge.
        File.WriteAllText(conf, $"agentAddress udp:{TestLan.Ip(1)}:161\nrocommunity mktest 10.213.0.0/29\nsysName mk-switch\nsysDescr MK test switch\n");
        using var snmpd = Process.Start(new ProcessStartInfo("ip", ["netns", "exec", "mkh1", "snmpd", "-f", "-Lo", "-C", "-c", conf]) { RedirectStandardOutput = true })!;
        try
        {
            await using var e = TestEnv.LanEngine();
            e.SnmpCommunity = "mktest";
            // A router saved on host 2's IP must fail to read. The test expects that failure's
            // alert to carry host 2's MAC, found through its IP.
            e.Db.SaveRouter(new RouterConfig { Kind = RouterKind.MikroTik, Host = TestLan.Ip(2), Port = 1 }); // nothing listens there
            var alerts = new List<Alert>();
            e.AlertRaised += alerts.Add;
            await e.ScanNowAsync(); // discovery finds snmpd on host 1
            var sw = e.Inventory.Get(TestLan.Mac(1))!;
            Assert.Equal(("snmp", "mk-switch"), (sw.AdapterHint, Inventory.DisplayName(sw)));
            Assert.Equal(TestLan.Mac(2), Assert.Single(alerts, a => a.Kind == EventKind.ApProblem).Mac);
            // The first scan only discovers the switch; this second scan is expected to read it.
            // Its result is keyed by IP in RouterResults, yet it is never saved as a RouterConfig.
            await e.ScanNowAsync();
            var r = e.RouterResults[TestLan.Ip(1)];
            Assert.True(r.Ok, r.Error);
            Assert.Equal("mk-switch", r.Identity);
            Assert.Single(e.Db.LoadRouters());
        }
        finally { snmpd.Kill(true); }
    }

    [Fact]
    public void OnTheEdge_needs_two_ap_changes_within_the_hour()
    {
        var now = DateTime.UtcNow;
        ApHop Hop(int minutesAgo) => new("AA:00:00:00:00:01", now.AddMinutes(-minutesAgo), "a", "b", null);
        // Hops 5 and 50 minutes ago both fall inside the last hour and count as two changes. At 70
        // minutes the second hop is outside, leaving one.
        Assert.True(WifiInsights.OnTheEdge([Hop(5), Hop(50)], now));
        Assert.False(WifiInsights.OnTheEdge([Hop(5), Hop(70)], now));
    }

    [Fact]
    public void Better_ap_needs_the_gain_a_recent_reading_and_a_measured_client()
    {
        var now = DateTime.UtcNow;
        var d = new Device { Mac = "AA:00:00:00:00:01", Online = true, ApHost = "ap1", ApSource = ApSource.Snmp, SignalDbm = -75 };
        var best = new List<BestSignal> { new("ap1", -60, now), new("ap2", -64, now), new("ap3", -50, now.AddDays(-2)) };
        var b = WifiInsights.Better(d, best, now);
        // ap1 is the current AP and is skipped. ap3's -50 is two days old and ignored. ap2 gives
        // -64 - (-75) = 11 dB of gain.
        Assert.Equal(("ap2", -75, -64, 11), (b!.Ap, b.CurrentSignal, b.BestSignal, b.Gain));
        // With 12 as the last argument, the 11 dB gain is too small and no better AP is offered.
        Assert.Null(WifiInsights.Better(d, best, now, 12));
        d.ApSource = ApSource.Excluded;
        // An Excluded placement has no measured signal from its AP, so no comparison is made.
        Assert.Null(WifiInsights.Better(d, best, now));
    }

    [Fact]
    public void Random_macs_that_no_readable_ap_lists_are_placed_by_exclusion_on_the_ap_mode_unit()
    {
        var phone = new Device { Mac = "DA:00:00:00:00:01", Online = true };
        var listed = new Device { Mac = "AA:00:00:00:00:02", Online = true };
        var reading = new RouterReading { Host = "10.0.0.2", Ok = true };
        reading.Clients.Add(new WifiClient(listed.Mac, "wlan1", "Дом", -60));
        WifiAssociator.Apply(TestEnv.NewDb(), [phone, listed], new Dictionary<string, RouterReading> { ["10.0.0.2"] = reading },
            [new RouterConfig { Kind = RouterKind.Vendor, Host = "10.0.0.3" }], "10.0.0.1", DateTime.UtcNow);
        Assert.Equal(("10.0.0.3", ApSource.Excluded, LinkKind.Wifi), (phone.ApHost, phone.ApSource, WifiAssociator.EffectiveLink(phone)));
        Assert.Equal(("10.0.0.2", ApSource.Snmp), (listed.ApHost, listed.ApSource));
    }
}
