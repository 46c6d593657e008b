/*
 * Talks to MikroTik RouterOS over its binary API and fills a RouterReading from several menus.
 * RouterOsApi opens TCP, optionally wrapped in TLS, and exchanges sentences: each word carries a
 * variable-length size prefix, and an empty word ends the sentence. RunAsync sends one command and
 * reads replies until !done, collecting !re rows and the first !trap message. MikroTikReader
 * connects, logs in, then prints each menu in a fixed order; wireless interfaces come before
 * registrations so their SSIDs can be attached to clients.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using MrezhovaKarta.Core.Models;

namespace MrezhovaKarta.Core.Routers;

/// <summary>RouterOS API (TCP 8728, 8729 с TLS): думи с дължина отпред, изречения до празна дума.</summary>
public sealed class RouterOsApi : IAsyncDisposable
{
    readonly TcpClient _tcp = new();
    /// <summary>
    /// Stream.Null until ConnectAsync replaces it with the network stream or the TLS stream; every
    /// read and write goes through this field.
    /// </summary>
    Stream _s = Stream.Null;

    public static async Task<RouterOsApi> ConnectAsync(string host, int port, bool tls, CancellationToken ct)
    {
        var api = new RouterOsApi();
        await api._tcp.ConnectAsync(host, port, ct);
        api._s = api._tcp.GetStream();
        if (tls)
        {
            // Рутерите са със самоподписан сертификат — връзката е само за да не върви паролата открито.
            var ssl = new SslStream(api._s, false, (_, _, _, _) => true);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
            // Later traffic goes through the TLS stream. It was created without leaving the inner
            // stream open, so disposing it also closes the network stream.
            api._s = ssl;
        }
        return api;
    }

    public async Task LoginAsync(string user, string password, CancellationToken ct)
    {
        // Name and password go in one /login command; a !trap reply means the login was refused.
        var reply = await RunAsync(["/login", "=name=" + user, "=password=" + password], ct);
        if (reply.Trap is { } t) throw new UnauthorizedAccessException("Вход: " + t);
    }

    public sealed record Reply(List<Dictionary<string, string>> Rows, string? Trap);

    /// <summary>Изпраща команда и събира !re редовете до !done; !trap дава съобщението.</summary>
    public async Task<Reply> RunAsync(IEnumerable<string> words, CancellationToken ct)
    {
        // The whole sentence is built in memory and sent in one write. The trailing zero byte is
        // the empty word that ends it.
        var ms = new MemoryStream();
        foreach (var w in words) WriteWord(ms, w);
        ms.WriteByte(0);
        await _s.WriteAsync(ms.ToArray(), ct);
        var rows = new List<Dictionary<string, string>>();
        string? trap = null;
        while (true)
        {
            var sentence = await ReadSentenceAsync(_s, ct);
            var attrs = Attrs(sentence);
            // Dispatches on the reply word; unknown reply words are ignored and reading continues.
            switch (sentence[0])
            {
                case "!re": rows.Add(attrs); break;
                // Only the first trap message is kept. Reading continues until !done, which still
                // ends the command.
                case "!trap": trap ??= attrs.GetValueOrDefault("message", "грешка"); break;
                // !fatal throws, using its message word when there is one, instead of returning a
                // Reply.
                case "!fatal": throw new IOException(sentence.ElementAtOrDefault(1) ?? "!fatal");
                case "!done": return new Reply(rows, trap);
            }
        }
    }

    /// <summary>
    /// Skips the reply word and keeps only attribute words. "=name=ether1" gives key "name" and
    /// value "ether1". A value may itself contain '=' because only the second '=' splits, and words
    /// with no second '=' are dropped.
    /// </summary>
    public static Dictionary<string, string> Attrs(List<string> sentence)
    {
        var d = new Dictionary<string, string>();
        foreach (var w in sentence.Skip(1).Where(w => w.StartsWith('=')))
        {
            var i = w.IndexOf('=', 1);
            if (i > 0) d[w[1..i]] = w[(i + 1)..];
        }
        return d;
    }

    public static void WriteWord(Stream s, string word)
    {
        var b = Encoding.UTF8.GetBytes(word);
        int n = b.Length;
        // The prefix grows with size: below 0x80 it is one byte, and below 0x4000 it is two bytes
        // with the top bit set, so a 200-byte word starts 0x80 0xC8. Longer words use three bytes
        // marked 0xC0, then four bytes marked 0xE0.
        if (n < 0x80) s.WriteByte((byte)n);
        else if (n < 0x4000) { s.WriteByte((byte)(n >> 8 | 0x80)); s.WriteByte((byte)n); }
        else if (n < 0x200000) { s.WriteByte((byte)(n >> 16 | 0xC0)); s.WriteByte((byte)(n >> 8)); s.WriteByte((byte)n); }
        else { s.WriteByte((byte)(n >> 24 | 0xE0)); s.WriteByte((byte)(n >> 16)); s.WriteByte((byte)(n >> 8)); s.WriteByte((byte)n); }
        s.Write(b);
    }

    /// <summary>Чете едно изречение: думите до празната.</summary>
    public static async Task<List<string>> ReadSentenceAsync(Stream s, CancellationToken ct)
    {
        var words = new List<string>();
        while (true)
        {
            int n = await ReadByte(s, ct);
            // The high bits of the first byte tell how many length bytes follow, mirroring
            // WriteWord; for example, 0x80 0xC8 decodes to 200.
            if ((n & 0x80) == 0) { }
            else if ((n & 0xC0) == 0x80) n = (n & 0x3F) << 8 | await ReadByte(s, ct);
            else if ((n & 0xE0) == 0xC0) n = ((n & 0x1F) << 8 | await ReadByte(s, ct)) << 8 | await ReadByte(s, ct);
            else n = (((n & 0x0F) << 8 | await ReadByte(s, ct)) << 8 | await ReadByte(s, ct)) << 8 | await ReadByte(s, ct);
            // A zero length is the empty word that ends the sentence, and it is not added.
            if (n == 0) return words;
            var buf = new byte[n];
            // ReadExactlyAsync throws if the stream ends early, so a dropped connection surfaces
            // as an exception rather than as a short word.
            await s.ReadExactlyAsync(buf, ct);
            words.Add(Encoding.UTF8.GetString(buf));
        }
    }

    static async Task<int> ReadByte(Stream s, CancellationToken ct)
    {
        var b = new byte[1];
        await s.ReadExactlyAsync(b, ct);
        return b[0];
    }

    /// <summary>
    /// The stream is disposed first, closing the TLS layer if present and the network stream, then
    /// the TcpClient.
    /// </summary>
    public async ValueTask DisposeAsync() { await _s.DisposeAsync(); _tcp.Dispose(); }
}

public static class MikroTikReader
{
    public static async Task ReadAsync(RouterConfig rc, string? password, RouterReading r, CancellationToken ct)
    {
        // A zero port defaults to 8729 with TLS or 8728 without; UseHttps selects TLS here.
        await using var api = await RouterOsApi.ConnectAsync(rc.Host, rc.Port != 0 ? rc.Port : rc.UseHttps ? 8729 : 8728, rc.UseHttps, ct);
        // The user defaults to admin and a missing password to empty; a refused login throws and
        // ends the read.
        await api.LoginAsync(rc.User ?? "admin", password ?? "", ct);

        // Runs a menu's print. A trap becomes a warning with the path, and the rows received are
        // still returned, so one failing menu does not stop the rest.
        async Task<List<Dictionary<string, string>>> Print(string path)
        {
            var reply = await api.RunAsync([path + "/print"], ct);
            if (reply.Trap is { } t) r.Warnings.Add($"{path}: {t}");
            return reply.Rows;
        }

        // The name from the first identity row, or null when there is none.
        r.Identity = (await Print("/system/identity")).FirstOrDefault()?.GetValueOrDefault("name");
        var res = (await Print("/system/resource")).FirstOrDefault();
        // Version "7.1" with board-name "B" gives "RouterOS 7.1 (B)"; with no version the result
        // is null.
        r.Version = res?.GetValueOrDefault("version") is { } v ? $"RouterOS {v}" + (res.GetValueOrDefault("board-name") is { } b ? $" ({b})" : "") : null;
        // Maps each interface name to its SSID; rows missing either value are skipped.
        foreach (var w in await Print("/interface/wireless"))
            if (w.GetValueOrDefault("name") is { } n && w.GetValueOrDefault("ssid") is { } ssid) r.InterfaceSsids[n] = ssid;
        // Clients whose MAC fails normalization are skipped. The SSID comes from the map built
        // just above, keyed by the registration's interface.
        foreach (var c in await Print("/interface/wireless/registration-table"))
            if (MacUtil.Normalize(c.GetValueOrDefault("mac-address")) is { } mac)
            {
                var iface = c.GetValueOrDefault("interface");
                r.Clients.Add(new WifiClient(mac, iface, iface is null ? null : r.InterfaceSsids.GetValueOrDefault(iface),
                    RouterReader.Dbm(c.GetValueOrDefault("signal-strength")), c.GetValueOrDefault("last-ip")));
            }
        // The flag is set when authentication reads "false" or "no", so both spellings are
        // covered.
        foreach (var a in await Print("/interface/wireless/access-list"))
            if (MacUtil.Normalize(a.GetValueOrDefault("mac-address")) is { } mac)
                r.AccessList.Add(new AccessEntry(mac, a.GetValueOrDefault("authentication") is "false" or "no", a.GetValueOrDefault("comment")));
        // Entries marked local are skipped. The port comes from on-interface, then interface, and
        // is "?" when neither is present.
        foreach (var h in await Print("/interface/bridge/host"))
            if (MacUtil.Normalize(h.GetValueOrDefault("mac-address")) is { } mac && h.GetValueOrDefault("local") != "true")
                r.BridgeHosts.Add(new BridgeHost(mac, h.GetValueOrDefault("on-interface") ?? h.GetValueOrDefault("interface") ?? "?"));
        // Every neighbor row is kept, including those without a valid MAC, where the MAC is null.
        foreach (var n in await Print("/ip/neighbor"))
            r.Neighbors.Add(new Neighbor(MacUtil.Normalize(n.GetValueOrDefault("mac-address")), n.GetValueOrDefault("address"),
                n.GetValueOrDefault("identity"), n.GetValueOrDefault("interface")));
    }
}
