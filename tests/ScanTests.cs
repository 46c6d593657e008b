/*
 * End-to-end scan tests on the namespace test LAN. Each test drives an Engine with ScanNowAsync or
 * DiscoverAsync while toggling host links, the default route, ARP entries or local listeners. It
 * then checks inventory state, outages in the database, events and raised alerts. Key hosts,
 * restart windows, new devices, discovered services, a change of network and an engine disposed
 * mid-scan are covered. The "lan" collection runs these tests one at a time over a shared TestLan.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Discovery;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Storage;
using Xunit;

namespace MrezhovaKarta.Tests;

[Collection("lan")]
public class ScanTests
{
    [Fact]
    public async Task Start_with_a_data_dir_scans_the_test_lan_and_finds_its_hosts()
    {
        AppPaths.OverrideRoot = TestEnv.TempDir(); // --data-dir, as App.OnStartup
        await using var e = TestEnv.LanEngine(new Db(AppPaths.DatabaseFor(Profiles.Active().Id)));
        var alerts = new List<Alert>();
        e.AlertRaised += alerts.Add;
        e.Start();
        // Start may begin its own scan, so a short pause comes before the explicit scan whose
        // results are checked.
        await Task.Delay(200);
        await e.ScanNowAsync();

        Assert.Equal(TestLan.Bridge, e.Adapter?.Name);
        Assert.False(e.Scanning);
        foreach (var i in new[] { 1, 2 })
        {
            var d = e.Inventory.Get(TestLan.Mac(i));
            Assert.NotNull(d);
            // Both hosts found in the first scan are expected to enter the baseline. Their
            // 4C:5E:0C prefix is expected to resolve to the MikroTik vendor, and no alerts may be
            // raised.
            Assert.Equal((TestLan.Ip(i), true, "MikroTik", true), (d.Ip, d.Online, d.Vendor, d.InBaseline));
        }
        Assert.Empty(alerts);
    }

    [Fact]
    public async Task Key_host_going_down_opens_an_outage_and_alerts_unless_inside_its_restart_window()
    {
        await using var e = TestEnv.LanEngine();
        await e.ScanNowAsync();
        foreach (var i in new[] { 1, 2 }) { var d = e.Inventory.Get(TestLan.Mac(i))!; d.IsKey = true; e.Inventory.Update(d); }
        var now = DateTime.Now;
        // The window runs from one hour before to one hour after now, so host 2 going down now is
        // inside its restart window. No offline alert is expected for it.
        e.Db.AddRestart(new ScheduledRestart { Mac = TestLan.Mac(2), From = TimeOnly.FromDateTime(now.AddHours(-1)), To = TimeOnly.FromDateTime(now.AddHours(1)), MaxMinutes = 60 });
        e.Inventory.Restarts = e.Db.LoadRestarts();
        var alerts = new List<Alert>();
        e.AlertRaised += alerts.Add;
        try
        {
            TestLan.Set(1, false); TestLan.Set(2, false);
            await e.ScanNowAsync();
            Assert.False(e.Inventory.Get(TestLan.Mac(1))!.Online);
            // The outage for host 1 stays open (no EndUtc) while the host is down.
            Assert.Null(Assert.Single(e.Db.Outages(DateTime.UtcNow.AddHours(-1), TestLan.Mac(1))).EndUtc);
            Assert.Equal(TestLan.Mac(1), Assert.Single(alerts, a => a.Kind == EventKind.DeviceOffline).Mac);
        }
        finally { TestLan.Set(1, true); TestLan.Set(2, true); }
        // Once the links are back up, the same outage must be closed and an Info alert raised for
        // host 1.
        await e.ScanNowAsync();
        Assert.NotNull(Assert.Single(e.Db.Outages(DateTime.UtcNow.AddHours(-1), TestLan.Mac(1))).EndUtc);
        Assert.Contains(alerts, a => a.Kind == EventKind.Info && a.Mac == TestLan.Mac(1));
    }

    [Fact]
    public async Task Host_appearing_after_the_baseline_raises_NewDevice()
    {
        // No ARP entry for host 3 from earlier tests, nor one that failed while it was down.
        void Forget() => TestEnv.Run("ip", "neigh", "flush", "to", TestLan.Ip(3), "dev", TestLan.Bridge);
        Forget();
        await using var e = TestEnv.LanEngine();
        await e.ScanNowAsync();
        var alerts = new List<Alert>();
        e.AlertRaised += alerts.Add;
        try
        {
            // Host 3 comes up only after the baseline scan, so it must be flagged as new and not
            // put in the baseline.
            TestLan.Set(3, true);
            Forget();
            await e.ScanNowAsync();
        }
        finally { TestLan.Set(3, false); }
        Assert.Equal((EventKind.NewDevice, TestLan.Mac(3)), (Assert.Single(alerts).Kind, alerts[0].Mac));
        Assert.False(e.Inventory.Get(TestLan.Mac(3))!.InBaseline);
        Assert.Contains(e.Db.RecentEvents(), ev => ev.Kind == EventKind.NewDevice && ev.Mac == TestLan.Mac(3));
    }

    [Fact]
    public async Task DiscoverAsync_finds_the_routeros_port_and_calls_the_host_a_router()
    {
        await using var e = TestEnv.LanEngine();
        await e.ScanNowAsync();
        Assert.Equal("", e.Inventory.Get(TestLan.Mac(1))!.Services);
        // An HTTP server on 8728 in host 1's namespace stands in for the RouterOS API port. The
        // test expects an open port alone to mark the service and the router role.
        using var server = Process.Start("ip", $"netns exec mkh1 python3 -m http.server 8728 --bind {TestLan.Ip(1)}")!;
        try
        {
            // Waits up to 50 × 100 ms for the server to accept connections before discovery probes
            // it.
            for (int i = 0; i < 50; i++)
                try { using var c = new TcpClient(); await c.ConnectAsync(TestLan.Ip(1), 8728); break; }
                catch (SocketException) { await Task.Delay(100); }
            await e.DiscoverAsync(CancellationToken.None);
        }
        finally { server.Kill(); }
        var d = e.Inventory.Get(TestLan.Mac(1))!;
        Assert.Contains("routeros-api", d.Services);
        Assert.Equal(("mikrotik", DeviceRole.Router), (d.AdapterHint, d.Role));
        Assert.True(RoleDetector.IsInfrastructure(d.Role));
    }
    [Fact]
    public async Task Another_network_is_told_again_and_its_scan_writes_nothing_into_the_active_profile()
    {
        AppPaths.OverrideRoot = TestEnv.TempDir();
        await using var e = TestEnv.LanEngine(new Db(AppPaths.DatabaseFor(Profiles.Active().Id)));
        var told = new List<string>();
        e.GatewayIdentified += (mac, _) => told.Add(mac);
        var alerts = new List<Alert>();
        e.AlertRaised += alerts.Add;
        try
        {
            TestLan.Gateway(1);
            await e.ScanNowAsync();
            Profiles.ForGateway(told[0], "A"); // App.OnNetworkIdentified: the active profile now owns it
            var d = e.Inventory.Get(TestLan.Mac(1))!; d.IsKey = true; e.Inventory.Update(d);
            // The default route now points at host 2, so the network looks like a different one.
            // Host 1 going down on that network must not touch the active profile: no outage, no
            // alert, and it stays online.
            TestLan.Gateway(2); TestLan.Set(1, false);
            await e.ScanNowAsync();
        }
        finally { TestLan.Gateway(null); TestLan.Set(1, true); }
        Assert.Equal([TestLan.Mac(1), TestLan.Mac(2)], told);
        Assert.True(e.Inventory.Get(TestLan.Mac(1))!.Online);
        Assert.Empty(e.Db.Outages(DateTime.UtcNow.AddHours(-1)));
        Assert.Empty(alerts);
    }

    [Fact]
    public async Task A_scan_held_at_the_routers_keeps_what_changed_meanwhile_and_when_stopped_has_saved_its_outages()
    {
        var router = new TcpListener(IPAddress.Loopback, 0); // takes the reading's connection and holds it
        router.Start();
        var port = ((IPEndPoint)router.LocalEndpoint).Port;
        var db = TestEnv.NewDb();
        TcpClient? held = null;
        await using (var e = TestEnv.LanEngine(db))
        {
            await e.ScanNowAsync();
            var (edited, deleted) = (new RouterConfig { Kind = RouterKind.MikroTik, Host = "127.0.0.1", Port = port }, new RouterConfig { Kind = RouterKind.MikroTik, Host = "localhost", Port = port });
            e.Db.SaveRouter(edited); e.Db.SaveRouter(deleted);
            // Not awaited: the scan stalls while the listener holds both router connections and
            // never answers.
            var scan = e.ScanNowAsync();
            using (var c1 = await router.AcceptTcpClientAsync())
            using (var c2 = await router.AcceptTcpClientAsync())
            {
                // These edits happen while the scan is held. After it finishes they must survive
                // and must not be overwritten by the scan's own saves.
                e.Inventory.Remove(TestLan.Mac(2)); // "Forget" on the device card
                edited.DisplayName = "Главен"; e.Db.SaveRouter(edited); // the router window
                e.Db.DeleteRouter(deleted.Id);
            }
            await scan;
            Assert.Null(e.Inventory.Get(TestLan.Mac(2)));
            var rc = Assert.Single(e.Db.LoadRouters());
            Assert.Equal("Главен", rc.DisplayName);
            // The held connections are closed without an answer, so the surviving router gets an
            // error recorded.
            Assert.NotNull(rc.LastError);

            TestLan.Set(1, false);
            // Waits until the scan reaches the router reading, with host 1 already down, then lets
            // the using block dispose the engine mid-scan.
            try { _ = e.ScanNowAsync(); held = await router.AcceptTcpClientAsync(); }
            finally { TestLan.Set(1, true); }
        } // disposed while the routers are read: Exit or a profile switch
        held.Dispose();
        // A fresh Inventory over the same database must see host 1 offline with an open outage, so
        // both were saved before disposal finished.
        Assert.False(new Inventory(db).Get(TestLan.Mac(1))!.Online);
        Assert.Null(Assert.Single(db.Outages(DateTime.UtcNow.AddHours(-1), TestLan.Mac(1))).EndUtc);
    }
}
