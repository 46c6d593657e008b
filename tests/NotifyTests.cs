/*
 * End-to-end tests of alert delivery and of the Home Assistant name reader against local servers
 * from the Stubs namespace on free ports. They check that an alert reaches Telegram, mail and a
 * webhook, and that each broken channel gives one error. They also cover mail through a relay
 * without login, and names matched by MAC or IP with errors kept in IntegrationError. The class is
 * in the "lan" xUnit collection, so it does not run in parallel with other tests in that
 * collection.
 */
using System.Net;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Stubs;
using Xunit;

namespace MrezhovaKarta.Tests;

[Collection("lan")]
public class NotifyTests
{
    static readonly Alert Offline = new(EventKind.DeviceOffline, "AA:00:00:00:00:01", "Изчезна", "NAS (10.0.0.5)");

    [Fact]
    public async Task An_alert_goes_out_on_telegram_mail_and_webhook()
    {
        var db = TestEnv.NewDb();
        Assert.False(Notifier.AnyChannel(db));
        // The webhook end is a bare HttpListener that takes one request and returns its body
        // through posted.
        int tg = TestEnv.FreePort(), smtp = TestEnv.FreePort(), hook = TestEnv.FreePort();
        using var telegram = new TelegramStub(tg, TestEnv.StateFile("""{"token":"123:abc"}"""));
        using var mail = new SmtpStub(smtp, TestEnv.StateFile("""{"user":"me@example.org","password":"pw"}"""));
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{hook}/");
        listener.Start();
        var posted = listener.GetContextAsync().ContinueWith(t =>
        {
            var body = new StreamReader(t.Result.Request.InputStream).ReadToEnd();
            t.Result.Response.Close();
            return body;
        });

        // The Telegram base address comes from the telegram_api setting, which here points at the
        // local server.
        db.SetSetting("telegram_api", $"http://127.0.0.1:{tg}");
        var cfg = Notifier.Load(db);
        // Defaults before anything is saved: 12 minutes offline, 15 minutes bad signal, SMTP port
        // 587.
        Assert.Equal((12, 15, 587), (cfg.OfflineMinutes, cfg.BadSignalMinutes, cfg.SmtpPort));
        cfg.TelegramChatId = "42"; cfg.SmtpHost = "127.0.0.1"; cfg.SmtpPort = smtp; cfg.SmtpUser = "me@example.org";
        cfg.MailTo = "you@example.org"; cfg.WebhookUrl = $"http://127.0.0.1:{hook}/alert";
        Notifier.Save(db, cfg);
        Notifier.SetSecret(db, "n_tg_token", "123:abc");
        Notifier.SetSecret(db, "n_smtp_pass", "pw");
        Assert.True(Notifier.AnyChannel(db));

        Assert.Empty(await Notifier.SendAsync(db, Offline));
        // The Telegram text is the alert's title and detail joined by a newline.
        Assert.Equal(("42", "Изчезна\nNAS (10.0.0.5)"), Assert.Single(telegram.Received));
        Assert.Contains("you@example.org", Assert.Single(mail.Received));
        Assert.Contains("\"kind\":\"DeviceOffline\"", await posted);
    }

    [Fact]
    public async Task Each_broken_channel_gives_one_error()
    {
        var db = TestEnv.NewDb();
        int tg = TestEnv.FreePort(), smtp = TestEnv.FreePort();
        using var telegram = new TelegramStub(tg, TestEnv.StateFile("""{"token":"123:abc"}"""));
        using var mail = new SmtpStub(smtp, TestEnv.StateFile("""{"user":"me@example.org","password":"pw"}"""));
        db.SetSetting("telegram_api", $"http://127.0.0.1:{tg}");
        Notifier.Save(db, new NotifierSettings
        {
            TelegramChatId = "42", SmtpHost = "127.0.0.1", SmtpPort = smtp, SmtpUser = "me@example.org", MailTo = "you@example.org",
            WebhookUrl = $"http://127.0.0.1:{TestEnv.FreePort()}/nobody",
        });
        // The wrong token fails Telegram's path check and the wrong password fails AUTH, and
        // nothing listens on the webhook port. The errors come back in channel order, each
        // starting with the channel name and a colon.
        Notifier.SetSecret(db, "n_tg_token", "wrong");
        Notifier.SetSecret(db, "n_smtp_pass", "wrong");
        var errors = await Notifier.SendAsync(db, Offline);
        Assert.Equal(["Telegram", "E-mail", "Webhook"], errors.Select(e => e.Split(':')[0]));
        Assert.Empty(telegram.Received);
    }

    [Fact]
    public async Task Mail_through_a_relay_without_login_or_sender_goes_from_the_recipient()
    {
        var db = TestEnv.NewDb();
        int smtp = TestEnv.FreePort();
        using var mail = new SmtpStub(smtp, TestEnv.StateFile("{}"));
        Notifier.Save(db, new NotifierSettings { SmtpHost = "127.0.0.1", SmtpPort = smtp, SmtpUser = "", MailTo = "you@example.org" }); // as NotifySave_Click
        // The server state has no user, so it accepts mail without login. With no sender set, the
        // From header uses the recipient address.
        Assert.Empty(await Notifier.SendAsync(db, Offline));
        Assert.Contains("From: you@example.org", Assert.Single(mail.Received));
    }

    /// <summary>
    /// Three entities: a device_tracker with a dash-form MAC, a device_tracker with only an IP, and
    /// a light with an IP.
    /// </summary>
    static string HaState => """
        {"token":"good","states":[
          {"entity_id":"device_tracker.nas","state":"home","attributes":{"friendly_name":"NAS","mac":"aa-00-00-00-00-01"}},
          {"entity_id":"device_tracker.tv","state":"home","attributes":{"friendly_name":"Телевизор","ip":"10.0.0.7"}},
          {"entity_id":"light.kitchen","state":"on","attributes":{"friendly_name":"Лампа","ip":"10.0.0.8"}}]}
        """;

    [Fact]
    public async Task Home_assistant_names_reach_devices_by_mac_and_by_ip()
    {
        int port = TestEnv.FreePort();
        using var ha = new HaStub(port, TestEnv.StateFile(HaState));
        await using var e = new Engine(TestEnv.NewDb());
        foreach (var (mac, ip) in new[] { ("AA:00:00:00:00:01", "10.0.0.5"), ("AA:00:00:00:00:02", "10.0.0.7"), ("AA:00:00:00:00:03", "10.0.0.8") })
            e.Inventory.Update(new Device { Mac = mac, Ip = ip });
        Assert.Equal(2, await e.ReadIntegrationNamesAsync(CancellationToken.None, $"http://127.0.0.1:{port}", "good"));
        Assert.Equal("NAS", Inventory.DisplayName(e.Inventory.Get("AA:00:00:00:00:01")!));
        Assert.Equal("Телевизор", e.Inventory.Get("AA:00:00:00:00:02")!.IntegrationName);
        Assert.Null(e.Inventory.Get("AA:00:00:00:00:03")!.IntegrationName);
    }

    [Fact]
    public async Task A_wrong_home_assistant_token_shows_in_IntegrationError_until_home_assistant_is_switched_off()
    {
        int port = TestEnv.FreePort();
        using var ha = new HaStub(port, TestEnv.StateFile(HaState));
        await using var e = TestEnv.LanEngine();
        // A bad token makes the direct read throw, while a scan keeps the 401 in IntegrationError
        // instead. Clearing the address and token clears the error on the next scan.
        await Assert.ThrowsAsync<HttpRequestException>(() => e.ReadIntegrationNamesAsync(CancellationToken.None, $"http://127.0.0.1:{port}", "bad"));
        e.HaUrl = $"http://127.0.0.1:{port}";
        e.SetHaToken("bad");
        await e.ScanNowAsync();
        Assert.Contains("401", e.IntegrationError);
        e.HaUrl = null; e.SetHaToken(null); // HaSave_Click with an empty address
        await e.ScanNowAsync();
        Assert.Null(e.IntegrationError);
    }
}
