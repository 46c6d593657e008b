/*
 * Unit tests of the core pieces: per-gateway network profiles, database round trips, the order of
 * display names, subnet and MAC parsing, secret encryption, and what Engine and Inventory keep in
 * the database. Each test takes a fresh database or temp folder from TestEnv. Tests that load
 * NameRules through its static Load leave it empty at the end.
 */
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Net;
using MrezhovaKarta.Core.Security;
using Xunit;

namespace MrezhovaKarta.Tests;

public class FoundationTests
{
    [Fact]
    public void ForGateway_decides_each_network_and_survives_reload()
    {
        AppPaths.OverrideRoot = TestEnv.TempDir();
        var first = Profiles.Active();
        // Trace: the first gateway goes to the profile already active (Created), and seeing it
        // again gives Stay. A second gateway creates and activates another profile (New). The
        // first gateway then switches back to the original profile (Switched) although a different
        // name is passed, which leaves two profiles.
        Assert.Equal(Profiles.NetworkDecision.Created, Profiles.ForGateway("AA:00:00:00:00:01", "Дом").Item2);
        Assert.Equal(Profiles.NetworkDecision.Stay, Profiles.ForGateway("AA:00:00:00:00:01", "Дом").Item2);
        var (office, d) = Profiles.ForGateway("AA:00:00:00:00:02", "Офис");
        Assert.Equal(Profiles.NetworkDecision.New, d);
        Assert.Equal(office.Id, Profiles.Active().Id);
        var (back, d2) = Profiles.ForGateway("AA:00:00:00:00:01", "x");
        Assert.Equal((Profiles.NetworkDecision.Switched, first.Id), (d2, back.Id));
        Assert.Equal(2, Profiles.All().Count);
        Assert.Equal(first.Id, Profiles.Active().Id);
        Assert.Contains(Profiles.Active(), Profiles.All()); // the profile box selects from another read of the list
    }

    [Fact]
    public void Db_round_trips_routers_secrets_restarts_outages_and_events()
    {
        var db = TestEnv.NewDb();
        var rc = new RouterConfig { Kind = RouterKind.Asus, Host = "10.0.0.1", DisplayName = "Хол" };
        db.SaveRouter(rc);
        // WipeAllSecrets must clear both the per-router secret and the named secret while keeping
        // the router row.
        db.SetRouterSecret(rc.Id, Secrets.Protect("тайна"));
        db.SetSecret("ha_token", Secrets.Protect("t"));
        Assert.Equal("тайна", Secrets.Unprotect(db.GetRouterSecret(db.LoadRouters().Single().Id)));
        db.WipeAllSecrets();
        Assert.Null(db.GetRouterSecret(rc.Id));
        Assert.Null(db.GetSecret("ha_token"));
        Assert.Equal("Хол", db.LoadRouters().Single().DisplayName);

        // The window from 23:30 to 00:30 crosses midnight, so Covers must wrap: 00:10 is inside
        // and 01:00 is outside.
        db.AddRestart(new ScheduledRestart { Mac = "AA:00:00:00:00:01", From = new(23, 30), To = new(0, 30), MaxMinutes = 20 });
        var r = Assert.Single(db.LoadRestarts());
        Assert.True(r.Covers(new(0, 10)) && !r.Covers(new(1, 0)));
        db.DeleteRestart(r.Id);
        Assert.Empty(db.LoadRestarts());

        var now = DateTime.UtcNow;
        // Counting outages since 7 days ago: device 1's outage that closed 9 days ago drops out,
        // device 2's outage opened 8 days ago counts because it is still open, and device 1's open
        // one counts, giving 2.
        db.OpenOutage("AA:00:00:00:00:01", now.AddDays(-10)); db.CloseOutage("AA:00:00:00:00:01", now.AddDays(-9));
        db.OpenOutage("AA:00:00:00:00:02", now.AddDays(-8));
        db.OpenOutage("AA:00:00:00:00:01", now.AddHours(-1));
        Assert.Equal(2, db.Outages(now.AddDays(-7)).Count);
        var o = Assert.Single(db.Outages(now.AddDays(-7), "AA:00:00:00:00:01"));
        Assert.Null(o.EndUtc);

        db.AddEvent(EventKind.NewDevice, "AA:00:00:00:00:01", "a");
        db.AddEvent(EventKind.Info, "AA:00:00:00:00:02", "b");
        Assert.Equal("a", Assert.Single(db.RecentEvents(10, "AA:00:00:00:00:01")).Text);
    }

    [Fact]
    public void DisplayName_follows_the_order_and_marks_a_guess()
    {
        var d = new Device { Mac = "4C:5E:0C:00:00:01", Ip = "10.0.0.5", Vendor = "MikroTik" };
        Assert.Equal("MikroTik ?", Inventory.DisplayName(d));
        Assert.True(Inventory.NameIsGuess(d));
        d.Vendor = null;
        Assert.Equal("10.0.0.5 ?", Inventory.DisplayName(d));
        // Without rules, the vendor and then the IP are shown with " ?" as a guess. A matching
        // rule outranks the self, NetBIOS and DNS names, and DNS wins among those three.
        // Integration, imported and manual names each outrank the ones before.
        NameRules.Load("10.0.0.* = Камера");
        d.SelfName = "self"; d.NetBiosName = "nb"; d.DnsName = "dns";
        Assert.Equal("Камера", Inventory.DisplayName(d));
        NameRules.Load("");
        Assert.Equal("dns", Inventory.DisplayName(d));
        d.IntegrationName = "ha"; Assert.Equal("ha", Inventory.DisplayName(d));
        d.ImportedName = "imp"; Assert.Equal("imp", Inventory.DisplayName(d));
        d.ManualName = "ръчно"; Assert.Equal("ръчно", Inventory.DisplayName(d));
        Assert.False(Inventory.NameIsGuess(d));
    }

    [Fact]
    public void Subnet_Parse_rejects_bad_text_and_prefix()
    {
        // Host bits are masked (.77/24 gives .0/24). A missing prefix or bad octet throws
        // FormatException, but a prefix above 32 throws ArgumentException.
        Assert.Equal("192.168.5.0/24", Subnet.Parse("192.168.5.77/24").ToString());
        Assert.Throws<FormatException>(() => Subnet.Parse("192.168.5.0"));
        Assert.Throws<FormatException>(() => Subnet.Parse("300.1.1.1/24"));
        Assert.Throws<ArgumentException>(() => Subnet.Parse("10.0.0.0/40"));
    }

    /// <summary>
    /// Dash, dotted three-group, bare-hex and colon forms all become upper-case colon pairs, and a
    /// one-digit group gains its leading zero.
    /// </summary>
    [Theory]
    [InlineData("aa-bb-cc-dd-ee-0f")]
    [InlineData("aabb.ccdd.ee0f")]
    [InlineData("AABBCCDDEE0F")]
    [InlineData("aa:bb:cc:dd:ee:f")]
    public void MacUtil_Normalize_accepts_the_usual_forms(string text)
        => Assert.Equal("AA:BB:CC:DD:EE:0F", MacUtil.Normalize(text));

    [Fact]
    public void MacUtil_rejects_non_macs_and_sees_random_macs()
    {
        Assert.Null(MacUtil.Normalize("10.0.0.1"));
        Assert.Null(MacUtil.Normalize("AA:BB:CC:DD:EE"));
        // 0xDA has the 0x02 bit of its first octet set, which is the locally administered bit;
        // 0x4C does not.
        Assert.True(MacUtil.IsLocallyAdministered("DA:A1:19:00:00:01"));
        Assert.False(MacUtil.IsLocallyAdministered("4C:5E:0C:00:00:01"));
    }

    [Fact]
    public void Secrets_round_trip_and_refuse_tampering()
    {
        var p = Secrets.Protect("парола");
        Assert.NotEqual("парола", p);
        Assert.Equal("парола", Secrets.Unprotect(p));
        // Flipping the last bit of the decoded data must make Unprotect return null.
        var bytes = Convert.FromBase64String(p); bytes[^1] ^= 1;
        Assert.Null(Secrets.Unprotect(Convert.ToBase64String(bytes)));
    }

    [Fact]
    public async Task Engine_keeps_its_settings_and_loads_the_saved_name_rules()
    {
        var db = TestEnv.NewDb();
        db.SetSetting("name_rules", "AA:00:00:00:00:* = Камера"); // as MainWindow.SaveSettings_Click
        // The first engine is disposed before the second is built, so its settings and device must
        // be in the database by then. NameRules is cleared in between, so the second engine can
        // only get the rule from the saved setting.
        await using (var first = new Engine(db))
        {
            first.ScanInterval = TimeSpan.FromSeconds(90);
            first.ExtraSubnets = "10.9.0.0/24";
            first.Inventory.Update(new Device { Mac = "AA:00:00:00:00:01" });
        }
        NameRules.Load("");
        await using var e = new Engine(db);
        Assert.Equal((90, "10.9.0.0/24"), ((int)e.ScanInterval.TotalSeconds, e.ExtraSubnets));
        Assert.Equal("Камера", Inventory.DisplayName(e.Inventory.Get("AA:00:00:00:00:01")!));
        NameRules.Load("");
    }

    [Fact]
    public void Renamed_and_forgotten_devices_stay_so_in_the_db()
    {
        var db = TestEnv.NewDb();
        var inv = new Inventory(db);
        int changed = 0;
        inv.Changed += () => changed++;
        inv.Update(new Device { Mac = "AA:00:00:00:00:01", ManualName = "Принтер" });
        inv.Update(new Device { Mac = "AA:00:00:00:00:02" });
        inv.Remove("AA:00:00:00:00:02");
        var again = new Inventory(db);
        Assert.Equal("Принтер", Inventory.DisplayName(again.Get("AA:00:00:00:00:01")!));
        Assert.Null(again.Get("AA:00:00:00:00:02"));
        // Three Changed events: one per Update and one for Remove.
        Assert.Equal(3, changed);
    }
}
