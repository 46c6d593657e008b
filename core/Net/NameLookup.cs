/*
 * Resolves a host name for an IPv4 address in two independent ways. One is a reverse DNS PTR query
 * through DnsClient, optionally against a given server; the other is a single NetBIOS node status
 * request over UDP. Both return null instead of throwing on timeouts, malformed answers or network
 * errors, and let cancellation through only when the caller's token was cancelled.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DnsClient;

namespace MrezhovaKarta.Core.Net;

/// <summary>Имена по обратен DNS (към зададения DNS сървър, ако има) и по NetBIOS (node status, UDP 137).</summary>
public static class NameLookup
{
    public static async Task<string?> ReverseDnsAsync(string ip, string? dnsServer, CancellationToken ct)
    {
        try
        {
            // A dnsServer carrying its own non-zero port is used as given; otherwise it is parsed
            // as a bare address on port 53. A one-second timeout and no retries keep each lookup
            // short.
            var client = dnsServer is null ? new LookupClient(new LookupClientOptions { Timeout = TimeSpan.FromSeconds(1), Retries = 0 })
                : new LookupClient(new LookupClientOptions(IPEndPoint.TryParse(dnsServer, out var ep) && ep.Port != 0 ? ep : new IPEndPoint(IPAddress.Parse(dnsServer), 53))
                  { Timeout = TimeSpan.FromSeconds(1), Retries = 0 });
            var res = await client.QueryReverseAsync(IPAddress.Parse(ip), ct);
            // Takes the first PTR answer and strips the trailing root dot, so "nas.lan." becomes
            // "nas.lan".
            return res.Answers.PtrRecords().FirstOrDefault()?.PtrDomainName.Value.TrimEnd('.');
        }
        catch (Exception e) when (e is DnsResponseException or SocketException or FormatException or OperationCanceledException && !ct.IsCancellationRequested)
        { return null; }
    }

    public static async Task<string?> NetBiosAsync(string ip, CancellationToken ct)
    {
        var q = new byte[50];
        // Random two-byte transaction id at the start of the query.
        Random.Shared.NextBytes(q.AsSpan(0, 2));
        q[5] = 1; // един въпрос
        q[12] = 0x20;
        q[13] = (byte)'C'; q[14] = (byte)'K'; // „*“ (0x2A), после нули: всеки полубайт + 'A'
        for (int i = 15; i < 45; i++) q[i] = (byte)'A';
        q[47] = 0x21; q[49] = 1; // NBSTAT, IN
        try
        {
            using var udp = new UdpClient();
            // Connect fixes the peer, so only datagrams from that host are received.
            udp.Connect(IPAddress.Parse(ip), 137);
            await udp.SendAsync(q, ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A 700 ms limit linked to the caller's token. Its expiry surfaces as
            // OperationCanceledException, which is swallowed because ct itself was not cancelled.
            timeout.CancelAfter(700);
            var r = (await udp.ReceiveAsync(timeout.Token)).Buffer;
            // The name count is at offset 56. Each 18-byte entry from offset 57 holds 15 name
            // characters, a suffix byte and two flag bytes.
            if (r.Length < 57) return null;
            int count = r[56];
            // Returns the first entry with a zero suffix byte and a clear group bit, trimmed of
            // padding spaces. The bounds check stops at a truncated entry.
            for (int i = 0, p = 57; i < count && p + 18 <= r.Length; i++, p += 18)
                if (r[p + 15] == 0x00 && (r[p + 16] & 0x80) == 0)
                    return Encoding.ASCII.GetString(r, p, 15).Trim();
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException && !ct.IsCancellationRequested) { }
        return null;
    }
}
