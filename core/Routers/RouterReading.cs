/*
 * Holds the result of one read of a router or access point and hands that read to the reader for
 * its kind. ReadAsync creates the RouterReading and lets the MikroTik, Asus or SNMP reader fill
 * its lists. It sets Ok only when that reader returns; any other outcome is stored in Error
 * instead of being thrown, except a cancellation requested through ct.
 */
using MrezhovaKarta.Core.Models;

namespace MrezhovaKarta.Core.Routers;

public sealed record WifiClient(string Mac, string? Interface, string? Ssid, int? SignalDbm, string? Ip = null, string? Name = null);
public sealed record AccessEntry(string Mac, bool Blocked, string? Comment);
public sealed record BridgeHost(string Mac, string Port);
public sealed record Neighbor(string? Mac, string? Ip, string? Identity, string? Interface);

/// <summary>Едно прочитане на рутер/точка: какво е казал и какво не е успял.</summary>
public sealed class RouterReading
{
    public string Host { get; init; } = "";
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Identity { get; set; }
    public string? Version { get; set; }
    public List<WifiClient> Clients { get; } = [];
    public Dictionary<string, string> InterfaceSsids { get; } = [];
    public List<AccessEntry> AccessList { get; } = [];
    public List<BridgeHost> BridgeHosts { get; } = [];
    public List<Neighbor> Neighbors { get; } = [];
    public List<string> Warnings { get; } = [];
}

public static class RouterReader
{
    /// <summary>Чете рутера с модула за вида му; грешката отива в Error, не се хвърля.</summary>
    public static async Task<RouterReading> ReadAsync(RouterConfig rc, string? password, string snmpCommunity, CancellationToken ct)
    {
        // Host is set before the try, so a failed reading still names the device it belongs to.
        var r = new RouterReading { Host = rc.Host };
        try
        {
            switch (rc.Kind)
            {
                case RouterKind.MikroTik: await MikroTikReader.ReadAsync(rc, password, r, ct); break;
                case RouterKind.Asus: await AsusReader.ReadAsync(rc, password, r, ct); break;
                // A port of 0 means the standard SNMP port 161, and a User value, when set,
                // replaces the shared community for this device.
                case RouterKind.Snmp: await SnmpReader.ReadAsync(rc.Host, rc.Port == 0 ? 161 : rc.Port, rc.User ?? snmpCommunity, r, ct); break;
                default: throw new NotSupportedException("Няма модул за четене на този вид.");
            }
            r.Ok = true;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A cancellation that did not come from ct, such as an inner timeout, lands here and
            // gets the no-answer message. One that did come from ct skips this catch and
            // propagates.
            r.Ok = false;
            r.Error = e is OperationCanceledException ? "Няма отговор (изтече времето)." : e.Message;
        }
        return r;
    }

    /// <summary>„-63@HT20“, „-63“ → -63.</summary>
    public static int? Dbm(string? text)
    {
        if (text is null) return null;
        var i = text.IndexOf('@');
        // For "-63@HT20" the @ is at index 3, so "-63" is parsed to -63; non-numeric text gives
        // null.
        return int.TryParse(i >= 0 ? text[..i] : text, out var v) ? v : null;
    }
}
