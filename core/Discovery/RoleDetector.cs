using System.Net.Sockets;
using System.Text.RegularExpressions;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Routers;

namespace MrezhovaKarta.Core.Discovery;

/// <summary>Какво е устройството: пробва портове и SNMP → Services, AdapterHint, Role, RoleWhy, Model, SelfName.</summary>
public static class RoleDetector
{
    static readonly (int Port, string Name)[] Ports =
    [
        (22, "ssh"), (23, "telnet"), (53, "dns"), (80, "http"), (443, "https"), (445, "smb"), (902, "esxi"), (8006, "proxmox"),
        (8291, "winbox"), (8728, "routeros-api"), (8729, "routeros-api-tls"), (8123, "home-assistant"), (9100, "printer"),
    ];

    public static bool IsInfrastructure(DeviceRole role) => role is DeviceRole.Gateway or DeviceRole.Router or DeviceRole.Switch or DeviceRole.AccessPoint;

    public static async Task ProbeAsync(Device d, string? gatewayIp, string community, CancellationToken ct)
    {
        var ip = d.Ip!;
        var open = (await Task.WhenAll(Ports.Select(async p => await TcpOpenAsync(ip, p.Port, ct) ? p : default)))
                   .Where(p => p.Name != null).ToList();
        string? sysDescr = null;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            sysDescr = (await Snmp.RequestAsync(ip, 161, community, Snmp.SysDescr, false, cts.Token)).Text;
            if (await Snmp.RequestAsync(ip, 161, community, Snmp.SysName, false, cts.Token) is { Missing: false, Text: { Length: > 0 } name }) d.SelfName = name;
        }
        catch (Exception e) when (e is SocketException or TimeoutException or IOException or OperationCanceledException && !ct.IsCancellationRequested) { }

        string? webTitle = null;
        if (open.Any(p => p.Port == 80))
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                var html = await http.GetStringAsync($"http://{ip}/", ct);
                webTitle = Regex.Match(html, "<title>([^<]*)</title>", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
                if (html.Contains("ASUS", StringComparison.OrdinalIgnoreCase)) d.AdapterHint = "asus";
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { }

        bool Has(int port) => open.Any(p => p.Port == port);
        var names = open.Select(p => p.Name).ToList();
        if (sysDescr != null) names.Add("snmp");
        d.Services = string.Join(", ", names);
        if (Has(8728) || Has(8729)) d.AdapterHint = "mikrotik";
        else if (d.AdapterHint != "asus" && sysDescr != null) d.AdapterHint = "snmp";
        d.Model = sysDescr?.Split('\n')[0].Trim() is { Length: > 0 } m ? m : webTitle is { Length: > 0 } t ? t : d.Model;

        (d.Role, d.RoleWhy) =
            d.Ip == gatewayIp ? (DeviceRole.Gateway, "шлюзът на адаптера")
            : Has(8006) || Has(902) ? (DeviceRole.Hypervisor, Has(8006) ? "отговаря Proxmox (8006)" : "отговаря ESXi (902)")
            : sysDescr != null && Regex.IsMatch(sysDescr, "switch", RegexOptions.IgnoreCase) ? (DeviceRole.Switch, "SNMP: " + sysDescr)
            : sysDescr != null && Regex.IsMatch(sysDescr, @"access point|\bAP\b", RegexOptions.IgnoreCase) ? (DeviceRole.AccessPoint, "SNMP: " + sysDescr)
            : d.AdapterHint == "mikrotik" ? (DeviceRole.Router, "отговаря RouterOS API (8728)")
            : d.AdapterHint == "asus" ? (DeviceRole.AccessPoint, "уеб вход на Asus")
            : Has(53) && (Has(80) || Has(443)) ? (DeviceRole.Router, "DNS и уеб интерфейс")
            : (d.Role, d.RoleWhy);
    }

    static async Task<bool> TcpOpenAsync(string ip, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(800);
        try { await tcp.ConnectAsync(ip, port, cts.Token); return true; }
        catch (Exception e) when (e is SocketException or OperationCanceledException && !ct.IsCancellationRequested) { return false; }
    }
}
