using System.Diagnostics;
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
        await Task.Delay(200);
        await e.ScanNowAsync();

        Assert.Equal(TestLan.Bridge, e.Adapter?.Name);
        Assert.False(e.Scanning);
        foreach (var i in new[] { 1, 2 })
        {
            var d = e.Inventory.Get(TestLan.Mac(i));
            Assert.NotNull(d);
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
        e.Db.AddRestart(new ScheduledRestart { Mac = TestLan.Mac(2), From = TimeOnly.FromDateTime(now.AddHours(-1)), To = TimeOnly.FromDateTime(now.AddHours(1)), MaxMinutes = 60 });
        e.Inventory.Restarts = e.Db.LoadRestarts();
        var alerts = new List<Alert>();
        e.AlertRaised += alerts.Add;
        try
        {
            TestLan.Set(1, false); TestLan.Set(2, false);
            await e.ScanNowAsync();
            Assert.False(e.Inventory.Get(TestLan.Mac(1))!.Online);
            Assert.Null(Assert.Single(e.Db.Outages(DateTime.UtcNow.AddHours(-1), TestLan.Mac(1))).EndUtc);
            Assert.Equal(TestLan.Mac(1), Assert.Single(alerts, a => a.Kind == EventKind.DeviceOffline).Mac);
        }
        finally { TestLan.Set(1, true); TestLan.Set(2, true); }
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
        using var server = Process.Start("ip", $"netns exec mkh1 python3 -m http.server 8728 --bind {TestLan.Ip(1)}")!;
        try
        {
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
}
