/*
 * Reads a device's description, name and bridge forwarding table over SNMP v2c, with hand-written
 * BER encoding. RequestAsync builds one GET or GETNEXT message and returns the first reply
 * carrying the same request id, resending once after a two-second silence. WalkAsync chains
 * GETNEXT calls until the answers leave the requested subtree. Read, Parse and the OID and integer
 * codecs handle the wire format, and SnmpReader stores the results in a RouterReading.
 */
using System.Net.Sockets;
using System.Text;

namespace MrezhovaKarta.Core.Routers;

/// <summary>SNMP v2c: GET и GETNEXT с BER кодиране (няма пакет за SNMP тук, затова кодирането е написано тук).</summary>
public static class Snmp
{
    public const string SysDescr = "1.3.6.1.2.1.1.1.0", SysName = "1.3.6.1.2.1.1.5.0", FdbPort = "1.3.6.1.2.1.17.4.3.1.2";

    public sealed record VarBind(string Oid, byte Type, byte[] Raw)
    {
        /// <summary>
        /// OCTET STRING values are decoded as UTF-8, and INTEGER, Counter32, Gauge32 and TimeTicks
        /// values as signed decimal. Any other type, such as an OID or IP address value, is shown
        /// as hex.
        /// </summary>
        public string Text => Type == 0x04 ? Encoding.UTF8.GetString(Raw) : Type is 0x02 or 0x41 or 0x42 or 0x43 ? Integer(Raw).ToString() : Convert.ToHexString(Raw);
        /// <summary>
        /// These are the v2c exception values noSuchObject, noSuchInstance and endOfMibView, which
        /// carry no data and end a walk.
        /// </summary>
        public bool Missing => Type is 0x80 or 0x81 or 0x82;
    }

    public static async Task<VarBind> RequestAsync(string host, int port, string community, string oid, bool next, CancellationToken ct)
    {
        using var udp = new UdpClient(host, port);
        // A random non-zero request id ties the reply to this request; Parse returns null for any
        // other id, and the receive loop keeps waiting.
        var id = Random.Shared.Next(1, int.MaxValue);
        var varbind = Tlv(0x30, Tlv(0x06, EncodeOid(oid)), [0x05, 0x00]);
        // The request carries a NULL value (05 00), with error-status and error-index both 0; tag
        // A0 is GET and A1 is GETNEXT.
        var pdu = Tlv(next ? (byte)0xA1 : (byte)0xA0, Tlv(0x02, Int(id)), Tlv(0x02, [0]), Tlv(0x02, [0]), Tlv(0x30, varbind));
        // A version integer of 1 on the wire means SNMP v2c.
        var msg = Tlv(0x30, Tlv(0x02, [1]), Tlv(0x04, Encoding.ASCII.GetBytes(community)), pdu);
        // The first timeout is swallowed and the same message is resent. The second throws
        // TimeoutException, so the longest wait is about four seconds. A cancellation through ct
        // is not caught and propagates.
        for (int attempt = 0; ; attempt++)
        {
            await udp.SendAsync(msg, ct);
            // The timeout is linked to ct, so caller cancellation also ends the receive.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                while (true)
                {
                    var res = await udp.ReceiveAsync(timeout.Token);
                    if (Parse(res.Buffer, id) is { } vb) return vb;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && attempt < 1) { }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException($"SNMP: няма отговор от {host} (общност „{community}“?)."); }
        }
    }

    /// <summary>Обхожда клона с GETNEXT (до max записа).</summary>
    public static async Task<List<VarBind>> WalkAsync(string host, int port, string community, string root, CancellationToken ct, int max = 2000)
    {
        var list = new List<VarBind>();
        var oid = root;
        // max caps the number of entries when a device keeps answering inside the subtree.
        while (list.Count < max)
        {
            var vb = await RequestAsync(host, port, community, oid, true, ct);
            // The trailing dot keeps sibling branches out: with a root ending in ".2", an answer
            // under ".20" fails the check.
            if (vb.Missing || !vb.Oid.StartsWith(root + ".")) break;
            list.Add(vb); oid = vb.Oid;
        }
        return list;
    }

    static VarBind? Parse(byte[] buf, int id)
    {
        int p = 0;
        var msg = Read(buf, ref p); p = msg.Start;
        Read(buf, ref p); Read(buf, ref p); // версия, общност
        var pdu = Read(buf, ref p); p = pdu.Start;
        // A stale or foreign datagram returns null here before its error status is looked at.
        if (Integer(Read(buf, ref p).Value) != id) return null;
        var status = Integer(Read(buf, ref p).Value);
        Read(buf, ref p);
        // A non-zero error-status becomes an IOException, which RouterReader turns into the
        // reading's Error.
        if (status != 0) throw new IOException($"SNMP грешка {status}");
        var list = Read(buf, ref p); p = list.Start;
        // Only the first varbind is read, because every request sends exactly one.
        var vb = Read(buf, ref p); p = vb.Start;
        var oid = Read(buf, ref p); var val = Read(buf, ref p);
        return new VarBind(DecodeOid(oid.Value), val.Tag, val.Value);
    }

    record struct Node(byte Tag, int Start, byte[] Value);

    static Node Read(byte[] b, ref int p)
    {
        var tag = b[p++];
        int len = b[p++];
        // In long form the low seven bits give the count of length bytes: 82 01 2C reads two
        // bytes, giving length 300.
        if ((len & 0x80) != 0) { int n = len & 0x7F; len = 0; for (int i = 0; i < n; i++) len = len << 8 | b[p++]; }
        var node = new Node(tag, p, b[p..(p + len)]);
        p += len;
        return node;
    }

    static byte[] Tlv(byte tag, params byte[][] parts)
    {
        var body = parts.SelectMany(x => x).ToArray();
        // Lengths below 128 take one byte, up to 255 take 81 plus one byte, and larger ones take
        // 82 plus two big-endian bytes.
        var len = body.Length < 0x80 ? [(byte)body.Length] : body.Length < 0x100 ? new byte[] { 0x81, (byte)body.Length } : [0x82, (byte)(body.Length >> 8), (byte)body.Length];
        return [tag, .. len, .. body];
    }

    static byte[] Int(int v)
    {
        // The bytes are reversed into big-endian order and up to three leading zero bytes are
        // dropped: 300 gives 00 00 01 2C, then 01 2C.
        var b = BitConverter.GetBytes(v).Reverse().SkipWhile((x, i) => i < 3 && x == 0).ToArray();
        // A leading 0 keeps a value with its top bit set positive, so 200 becomes 00 C8 instead of
        // C8, which would read as -56.
        return (b[0] & 0x80) != 0 ? [0, .. b] : b;
    }

    /// <summary>
    /// The value is sign-extended from the first byte: FF gives -1, 00 C8 gives 200, and an empty
    /// array gives 0.
    /// </summary>
    static long Integer(byte[] b) => b.Aggregate((b.Length > 0 && (b[0] & 0x80) != 0) ? -1L : 0L, (acc, x) => acc << 8 | x);

    static byte[] EncodeOid(string oid)
    {
        var n = oid.Split('.').Select(uint.Parse).ToArray();
        // The first two arcs share one byte as 40·first+second, so "1.3" becomes 43.
        var outp = new List<byte> { (byte)(n[0] * 40 + n[1]) };
        foreach (var v in n.Skip(2))
        {
            var stack = new Stack<byte>();
            stack.Push((byte)(v & 0x7F));
            // Each later arc is split into 7-bit groups, with the high bit set on every group
            // except the last; the stack puts them in most-significant-first order. For example,
            // 300 gives 82 2C.
            for (var x = v >> 7; x > 0; x >>= 7) stack.Push((byte)(x & 0x7F | 0x80));
            outp.AddRange(stack);
        }
        return outp.ToArray();
    }

    static string DecodeOid(byte[] b)
    {
        // The first byte is split back by 40, so 43 gives 1 and 3.
        var parts = new List<uint> { (uint)b[0] / 40, (uint)b[0] % 40 };
        uint v = 0;
        // Groups are accumulated until a byte without the high bit closes the arc.
        foreach (var x in b.Skip(1)) { v = v << 7 | (uint)(x & 0x7F); if ((x & 0x80) == 0) { parts.Add(v); v = 0; } }
        return string.Join(".", parts);
    }
}

public static class SnmpReader
{
    public static async Task ReadAsync(string host, int port, string community, RouterReading r, CancellationToken ct)
    {
        // Description and name are two separate GETs, and a timeout on either one fails the whole
        // reading.
        r.Version = (await Snmp.RequestAsync(host, port, community, Snmp.SysDescr, false, ct)).Text;
        r.Identity = (await Snmp.RequestAsync(host, port, community, Snmp.SysName, false, ct)).Text;
        // dot1dTpFdbPort: OID завършва с шестте байта на MAC, стойността е номерът на порта.
        foreach (var vb in await Snmp.WalkAsync(host, port, community, Snmp.FdbPort, ct))
        {
            // The MAC is taken from the six arcs after the root and its dot, each parsed as a
            // byte: a tail of "0.17.136.1.2.3" gives 00:11:88:01:02:03. The stored port is "port "
            // followed by the value.
            var tail = vb.Oid[(Snmp.FdbPort.Length + 1)..].Split('.');
            if (tail.Length == 6) r.BridgeHosts.Add(new BridgeHost(string.Join(":", tail.Select(t => byte.Parse(t).ToString("X2"))), "port " + vb.Text));
        }
    }
}
