/*
 * Reads an Asus router through its web interface. It logs in with the encoded credentials, keeps
 * the returned token as a cookie, then asks appGet.cgi for the client list and a few NVRAM values
 * in one request. The results go into the RouterReading passed in: identity, firmware version,
 * SSIDs per band and wireless clients. Wired clients are left out, and a missing client list is a
 * warning rather than an error.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MrezhovaKarta.Core.Models;

namespace MrezhovaKarta.Core.Routers;

/// <summary>Asus (уеб интерфейсът): login.cgi с base64(потребител:парола) → бисквитка asus_token, после appGet.cgi.</summary>
public static class AsusReader
{
    public static async Task ReadAsync(RouterConfig rc, string? password, RouterReading r, CancellationToken ct)
    {
        var scheme = rc.UseHttps ? "https" : "http";
        // A zero port means 8443 with HTTPS or 80 without.
        var baseUri = new Uri($"{scheme}://{rc.Host}:{(rc.Port != 0 ? rc.Port : rc.UseHttps ? 8443 : 80)}/");
        var cookies = new CookieContainer();
        using var handler = new HttpClientHandler { CookieContainer = cookies, ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
        using var http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.Referrer = baseUri;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("asusrouter-Android-DUTUtil-1.0.0.245");

        // The user defaults to admin and a missing password to empty. For example, admin with
        // password pw encodes "admin:pw" to "YWRtaW46cHc=".
        var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{rc.User ?? "admin"}:{password ?? ""}"));
        using var login = await http.PostAsync("login.cgi", new FormUrlEncodedContent([new("login_authorization", auth)]), ct);
        // The login reply must be JSON. Without asus_token it throws, adding error_status to the
        // message when present.
        var loginJson = JsonDocument.Parse(await login.Content.ReadAsStringAsync(ct)).RootElement;
        if (!loginJson.TryGetProperty("asus_token", out var token))
            throw new UnauthorizedAccessException("Вход: отказан" + (loginJson.TryGetProperty("error_status", out var es) ? $" (код {es})" : ""));
        // The token is added to the container explicitly, so the next request carries it.
        cookies.Add(baseUri, new Cookie("asus_token", token.GetString()));

        using var get = await http.PostAsync("appGet.cgi", new FormUrlEncodedContent(
            [new("hook", "get_clientlist();nvram_get(productid);nvram_get(firmver);nvram_get(buildno);nvram_get(wl0_ssid);nvram_get(wl1_ssid)")]), ct);
        get.EnsureSuccessStatusCode();
        var root = JsonDocument.Parse(await get.Content.ReadAsStringAsync(ct)).RootElement;
        // Missing, non-string and empty values all count as null.
        string? Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

        r.Identity = Str("productid");
        r.Version = Str("firmver") is { } fw ? fw + (Str("buildno") is { } bn ? "_" + bn : "") : null;
        // The keys "2.4G" and "5G" match the band labels below, so each client picks up its band's
        // SSID.
        if (Str("wl0_ssid") is { } s0) r.InterfaceSsids["2.4G"] = s0;
        if (Str("wl1_ssid") is { } s1) r.InterfaceSsids["5G"] = s1;
        if (!root.TryGetProperty("get_clientlist", out var list)) { r.Warnings.Add("Няма списък с клиенти."); return; }
        foreach (var c in list.EnumerateObject())
        {
            // Entries whose key is not a MAC, or whose value is not an object, are skipped.
            if (MacUtil.Normalize(c.Name) is not { } mac || c.Value.ValueKind != JsonValueKind.Object) continue;
            // ToString returns numbers and strings alike as text, so "1" matches either JSON form
            // of isWL.
            string? F(string n) => c.Value.TryGetProperty(n, out var v) ? v.ToString() : null;
            // isWL: 0 = кабел, 1 = 2.4 GHz, 2/3 = 5 GHz
            var band = F("isWL") switch { "1" => "2.4G", "2" or "3" => "5G", _ => null };
            // Wired and unknown isWL values are dropped.
            if (band is null) continue;
            // Empty ip and name values become null; rssi passes through RouterReader.Dbm.
            r.Clients.Add(new WifiClient(mac, band, r.InterfaceSsids.GetValueOrDefault(band), RouterReader.Dbm(F("rssi")),
                F("ip") is { Length: > 0 } ip ? ip : null, F("name") is { Length: > 0 } nm ? nm : null));
        }
    }
}
