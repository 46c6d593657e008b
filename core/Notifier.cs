/*
 * Sends alerts through Telegram, SMTP mail and a webhook, each channel used only when its settings
 * are present. Ordinary settings live as one JSON value under the "notifier" setting. The Telegram
 * token and SMTP password are stored protected through Secrets and unprotected only at send time.
 * SendAsync reloads the settings on every call and runs the channels one after another, collecting
 * failures instead of stopping.
 */
using System.Net;
using System.Net.Mail;
using System.Net.Http.Json;
using System.Text.Json;
using MrezhovaKarta.Core.Security;
using MrezhovaKarta.Core.Storage;

namespace MrezhovaKarta.Core;

public sealed class NotifierSettings
{
    /// <summary>
    /// Defaults apply whenever the stored JSON lacks a property or nothing is stored.
    /// </summary>
    public int OfflineMinutes { get; set; } = 12;
    public int BadSignalMinutes { get; set; } = 15;
    public string? TelegramChatId { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public bool SmtpSsl { get; set; }
    public string? SmtpUser { get; set; }
    public string? MailFrom { get; set; }
    public string? MailTo { get; set; }
    public string? WebhookUrl { get; set; }
}

/// <summary>Известия навън: Telegram, e-mail (SMTP), webhook (POST JSON).</summary>
public static class Notifier
{
    /// <summary>
    /// A missing setting deserializes "{}", which gives all defaults; a stored JSON null gives a
    /// fresh instance.
    /// </summary>
    public static NotifierSettings Load(Db db)
        => JsonSerializer.Deserialize<NotifierSettings>(db.GetSetting("notifier") ?? "{}") ?? new NotifierSettings();
    public static void Save(Db db, NotifierSettings cfg) => db.SetSetting("notifier", JsonSerializer.Serialize(cfg));

    /// <summary>
    /// Checks only that a stored value exists, without unprotecting it.
    /// </summary>
    public static bool HasSecret(Db db, string key) => db.GetSecret(key) != null;
    public static void SetSecret(Db db, string key, string value) => db.SetSecret(key, Secrets.Protect(value));
    static string? Secret(Db db, string key) => Secrets.Unprotect(db.GetSecret(key));

    static bool Set(string? s) => !string.IsNullOrWhiteSpace(s);
    /// <summary>
    /// Telegram needs both a chat id and a stored token under "n_tg_token".
    /// </summary>
    static bool Telegram(Db db, NotifierSettings c) => Set(c.TelegramChatId) && HasSecret(db, "n_tg_token");
    /// <summary>
    /// Mail needs a host and a recipient; the sender falls back to the recipient.
    /// </summary>
    static bool Mail(NotifierSettings c) => Set(c.SmtpHost) && Set(c.MailTo);

    public static bool AnyChannel(Db db)
    {
        var c = Load(db);
        return Telegram(db, c) || Mail(c) || Set(c.WebhookUrl);
    }

    /// <summary>Праща по всеки настроен канал; връща по една грешка за всеки неуспял, без да спира другите.</summary>
    public static async Task<List<string>> SendAsync(Db db, Alert alert, CancellationToken ct = default)
    {
        var c = Load(db);
        var errors = new List<string>();
        var text = $"{alert.Title}\n{alert.Text}";
        // One client with a 20-second timeout serves both the Telegram and webhook posts.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        // Any exception from a channel becomes one "channel: message" entry, so the later channels
        // still run.
        async Task Try(string channel, Func<Task> send)
        {
            try { await send(); }
            catch (Exception e) { errors.Add($"{channel}: {e.Message}"); }
        }

        if (Telegram(db, c))
            await Try("Telegram", async () =>
            {
                // The "telegram_api" setting can replace the API base; its trailing slash is
                // trimmed before the path is appended.
                var api = (db.GetSetting("telegram_api") ?? "https://api.telegram.org").TrimEnd('/');
                using var res = await http.PostAsJsonAsync($"{api}/bot{Secret(db, "n_tg_token")}/sendMessage", new { chat_id = c.TelegramChatId, text }, ct);
                // A non-success status becomes an error carrying the status code and the response
                // body.
                if (!res.IsSuccessStatusCode) throw new HttpRequestException($"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync(ct)}");
            });
        if (Mail(c))
            await Try("E-mail", async () =>
            {
                using var smtp = new SmtpClient(c.SmtpHost, c.SmtpPort) { EnableSsl = c.SmtpSsl, Timeout = 20000 };
                // Credentials are set only when a user is configured; a missing stored password
                // becomes an empty one.
                if (Set(c.SmtpUser)) smtp.Credentials = new NetworkCredential(c.SmtpUser, Secret(db, "n_smtp_pass") ?? "");
                using var msg = new MailMessage(Set(c.MailFrom) ? c.MailFrom! : c.MailTo!, c.MailTo!, alert.Title, alert.Text);
                await smtp.SendMailAsync(msg, ct);
            });
        if (Set(c.WebhookUrl))
            await Try("Webhook", async () =>
            {
                // Posts the kind, MAC, title and text as JSON; a non-success status throws and is
                // recorded.
                using var res = await http.PostAsJsonAsync(c.WebhookUrl, new { kind = alert.Kind.ToString(), mac = alert.Mac, title = alert.Title, text = alert.Text }, ct);
                res.EnsureSuccessStatusCode();
            });
        // An empty list means every configured channel succeeded, or that no channel was
        // configured.
        return errors;
    }
}
