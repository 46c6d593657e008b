/*
 * Shared data shapes passed between storage, network readers and the inventory. They include the
 * enums for events, roles, router kinds, signal, access-point source and link type, the device
 * record, router settings, restart windows and small history records. Only Device and
 * ScheduledRestart carry logic: a 24-hour newness test and a time-window test that handles windows
 * crossing midnight.
 */
namespace MrezhovaKarta.Core.Models;

public enum EventKind { Info, NewDevice, DeviceOffline, ApProblem, BadSignal, GotShut, PowerFlicker, Outage, Roam }
public enum DeviceRole { Unknown, Gateway, Router, Switch, AccessPoint, Hypervisor }
/// <summary>Vendor = точка за достъп без модул (само SSID-и за сравнение).</summary>
public enum RouterKind { MikroTik, Asus, Snmp, Vendor, Omada }
public enum SignalLevel { Good, Fair, Bad }
/// <summary>Snmp = в клиентската таблица на точка; Lldp = през таблиците на суич; Excluded = по изключване.</summary>
public enum ApSource { None, Snmp, Lldp, Excluded }
public enum LinkKind { Unknown, Wired, Wifi, Virtual, Wifi2G, Wifi5G }

public sealed class Device
{
    /// <summary>
    /// Inventory keys its dictionary by this text, so two devices with the same value here replace
    /// each other.
    /// </summary>
    public string Mac { get; set; } = "";
    public string? Ip { get; set; }
    public bool Online { get; set; }
    /// <summary>
    /// IsNew compares this with the caller's UTC time. Seen first at 10:00 and checked at 09:59 the
    /// next day, the device is still new unless InBaseline is set; at 10:00 it no longer is.
    /// </summary>
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    public bool InBaseline { get; set; }
    public bool IsKey { get; set; }
    public bool NoPing { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Inventory.DisplayName reads these name fields. Any non-blank one, or a matching name rule,
    /// makes the shown name confirmed rather than a guess.
    /// </summary>
    public string? ManualName { get; set; }
    public string? ImportedName { get; set; }
    public string? IntegrationName { get; set; }
    public string? IntegrationSource { get; set; }
    public string? DnsName { get; set; }
    public string? NetBiosName { get; set; }
    public string? SelfName { get; set; }
    public string? Vendor { get; set; }
    public string? Model { get; set; }
    public DeviceRole Role { get; set; }
    public string? RoleWhy { get; set; }
    public string? AdapterHint { get; set; }
    public string? Services { get; set; }
    public double? LastRttMs { get; set; }
    public LinkKind ManualLink { get; set; }
    public string? LinkedTo { get; set; }
    public string? ApHost { get; set; }
    public string? ApInterface { get; set; }
    public ApSource ApSource { get; set; }
    public string? Ssid { get; set; }
    public int? SignalDbm { get; set; }
    public DateTime? ApSeen { get; set; }
    public bool ApStale { get; set; }
    public string? LastApHost { get; set; }

    /// <summary>Нов = видян за пръв път след основата, в последните 24 часа.</summary>
    public bool IsNew(DateTime nowUtc) => !InBaseline && nowUtc - FirstSeen < TimeSpan.FromDays(1);
}

/// <summary>
/// A record with settable properties, so equality compares every field and "with" copies can be
/// edited separately.
/// </summary>
public sealed record RouterConfig
{
    public int Id { get; set; }
    public RouterKind Kind { get; set; }
    public string Host { get; set; } = "";
    /// <summary>
    /// Zero means the reader's default port: 8728 or 8729 for MikroTik and 80 or 8443 for Asus,
    /// chosen by UseHttps.
    /// </summary>
    public int Port { get; set; }
    public string? DisplayName { get; set; }
    /// <summary>
    /// For MikroTik this switches the binary API to TLS; it does not mean HTTP.
    /// </summary>
    public bool UseHttps { get; set; }
    public string? User { get; set; }
    public string? Ssids { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastOk { get; set; }
}

public sealed class ScheduledRestart
{
    public int Id { get; set; }
    public string Mac { get; set; } = "";
    /// <summary>
    /// Covers treats both ends as inclusive. With From 23:00 and To 02:00, From is later than To,
    /// so the window wraps: 01:00 is covered and 12:00 is not. When From equals To, only that exact
    /// time is covered.
    /// </summary>
    public TimeOnly From { get; set; }
    public TimeOnly To { get; set; }
    public int MaxMinutes { get; set; }

    /// <summary>Часът (местно време) е в прозореца From–To, и през полунощ.</summary>
    public bool Covers(TimeOnly t) => From <= To ? t >= From && t <= To : t >= From || t <= To;
}

public sealed record OutageRow(string Mac, DateTime StartUtc, DateTime? EndUtc);
public sealed record EventRecord(DateTime TimeUtc, EventKind Kind, string? Mac, string Text);
public sealed record ApHop(string Mac, DateTime TimeUtc, string? FromAp, string ToAp, int? SignalDbm);
public sealed record BestSignal(string Ap, int SignalDbm, DateTime TimeUtc);
