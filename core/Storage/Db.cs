/*
 * Stores one profile's settings, protected secrets, devices, routers, scheduled restarts, events,
 * outages, access-point hops and best signals in a SQLite file. The constructor builds the
 * connection string and creates any missing tables, so the object can be used right after
 * construction. Every public call opens its own connection through Exec or Query, runs
 * parameterized SQL and disposes the connection. Devices and routers are stored as JSON in a
 * single column. Times are written through T as round-trip UTC text and read back through P.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MrezhovaKarta.Core.Models;

namespace MrezhovaKarta.Core.Storage;

/// <summary>Базата на един профил (SQLite). Всяко извикване отваря своя връзка, затова е безопасно от няколко нишки.</summary>
public sealed class Db
{
    /// <summary>
    /// The connection string is the only state kept; no connection stays open between calls.
    /// </summary>
    readonly string _cs;

    /// <summary>
    /// Each statement is IF NOT EXISTS, so opening an existing file keeps its data and leaves
    /// existing tables as they are. In signals, the key (mac, ap) allows one row per device and
    /// access point.
    /// </summary>
    const string Schema = """
        CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT);
        CREATE TABLE IF NOT EXISTS secrets(key TEXT PRIMARY KEY, value TEXT);
        CREATE TABLE IF NOT EXISTS devices(mac TEXT PRIMARY KEY, data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS routers(id INTEGER PRIMARY KEY AUTOINCREMENT, data TEXT NOT NULL, secret TEXT);
        CREATE TABLE IF NOT EXISTS restarts(id INTEGER PRIMARY KEY AUTOINCREMENT, mac TEXT NOT NULL, from_t TEXT, to_t TEXT, max_min INTEGER);
        CREATE TABLE IF NOT EXISTS events(id INTEGER PRIMARY KEY AUTOINCREMENT, time TEXT NOT NULL, kind INTEGER, mac TEXT, text TEXT);
        CREATE TABLE IF NOT EXISTS outages(id INTEGER PRIMARY KEY AUTOINCREMENT, mac TEXT NOT NULL, start TEXT NOT NULL, end_t TEXT);
        CREATE TABLE IF NOT EXISTS hops(id INTEGER PRIMARY KEY AUTOINCREMENT, mac TEXT NOT NULL, time TEXT NOT NULL, from_ap TEXT, to_ap TEXT, signal INTEGER);
        CREATE TABLE IF NOT EXISTS signals(mac TEXT NOT NULL, ap TEXT NOT NULL, signal INTEGER, time TEXT, PRIMARY KEY(mac, ap));
        CREATE INDEX IF NOT EXISTS ix_events_mac ON events(mac);
        CREATE INDEX IF NOT EXISTS ix_outages_mac ON outages(mac);
        """;

    public Db(string path)
    {
        _cs = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        Exec(Schema);
    }

    /// <summary>
    /// A value of unspecified kind is treated as local time by ToUniversalTime. Because every
    /// stored time has the same UTC "o" format, the &gt;= text comparisons in Outages and ApHops
    /// follow chronological order.
    /// </summary>
    static string T(DateTime t) => t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    /// <summary>
    /// RoundtripKind keeps the Z suffix as DateTimeKind.Utc, so values come back as UTC.
    /// </summary>
    static DateTime P(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    SqliteConnection Open() { var c = new SqliteConnection(_cs); c.Open(); return c; }

    int Exec(string sql, params (string, object?)[] args)
    {
        using var c = Open();
        using var cmd = Cmd(c, sql, args);
        return cmd.ExecuteNonQuery();
    }

    static SqliteCommand Cmd(SqliteConnection c, string sql, (string, object?)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // Null becomes DBNull, which is why SetRouterSecret can clear a secret and why a null mac
        // makes "$m IS NULL" true in the filtered queries.
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// All rows are read into the list before the connection is disposed, so the result can still
    /// be used afterwards.
    /// </summary>
    List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        using var c = Open();
        using var cmd = Cmd(c, sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    static string? S(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    // ---- settings and secrets
    public string? GetSetting(string key) => Query("SELECT value FROM settings WHERE key=$k", r => S(r, 0), ("$k", key)).FirstOrDefault();
    /// <summary>
    /// A null value deletes the key. Otherwise the upsert inserts the key or overwrites its value.
    /// </summary>
    public void SetSetting(string key, string? value)
    {
        if (value is null) Exec("DELETE FROM settings WHERE key=$k", ("$k", key));
        else Exec("INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v", ("$k", key), ("$v", value));
    }
    /// <summary>Защитена стойност (вече минала през Secrets.Protect).</summary>
    public string? GetSecret(string key) => Query("SELECT value FROM secrets WHERE key=$k", r => S(r, 0), ("$k", key)).FirstOrDefault();
    public void SetSecret(string key, string? protectedValue)
    {
        if (protectedValue is null) Exec("DELETE FROM secrets WHERE key=$k", ("$k", key));
        else Exec("INSERT INTO secrets(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v", ("$k", key), ("$v", protectedValue));
    }
    /// <summary>Паролите на рутерите, на известията и ключът на Home Assistant.</summary>
    public void WipeAllSecrets() { Exec("UPDATE routers SET secret=NULL"); Exec("DELETE FROM secrets"); }

    // ---- devices
    public List<Device> LoadDevices() => Query("SELECT data FROM devices", r => JsonSerializer.Deserialize<Device>(r.GetString(0))!);
    public void SaveDevice(Device d) => SaveDevices([d]);
    /// <summary>Всички в една транзакция (след сканиране — иначе по един запис на диска за всяко устройство).</summary>
    public void SaveDevices(IEnumerable<Device> list)
    {
        // One connection and one transaction cover the whole batch. If an exception occurs before
        // Commit, disposing the transaction rolls it back, so none of the batch is stored.
        using var c = Open();
        using var tx = c.BeginTransaction();
        foreach (var d in list)
        {
            using var cmd = Cmd(c, "INSERT INTO devices(mac,data) VALUES($m,$d) ON CONFLICT(mac) DO UPDATE SET data=$d", [("$m", d.Mac), ("$d", JsonSerializer.Serialize(d))]);
            // Microsoft.Data.Sqlite requires each command on a connection with an active
            // transaction to be given that transaction.
            cmd.Transaction = tx;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }
    public void DeleteDevice(string mac) => Exec("DELETE FROM devices WHERE mac=$m", ("$m", mac));

    // ---- routers
    public List<RouterConfig> LoadRouters() => Query("SELECT id, data FROM routers ORDER BY id", r =>
    {
        // The id column overrides whatever Id the JSON holds.
        var rc = JsonSerializer.Deserialize<RouterConfig>(r.GetString(1))!;
        rc.Id = r.GetInt32(0);
        return rc;
    });
    /// <summary>Записва рутера; нов получава своя Id.</summary>
    public void SaveRouter(RouterConfig rc)
    {
        // An Id of 0 marks a new router; RETURNING gives the new row id, which is written back
        // into rc for later updates and secrets.
        if (rc.Id == 0)
            rc.Id = Query("INSERT INTO routers(data) VALUES($d) RETURNING id", r => r.GetInt32(0), ("$d", JsonSerializer.Serialize(rc)))[0];
        else Exec("UPDATE routers SET data=$d WHERE id=$i", ("$d", JsonSerializer.Serialize(rc)), ("$i", rc.Id));
    }
    public void DeleteRouter(int id) => Exec("DELETE FROM routers WHERE id=$i", ("$i", id));
    /// <summary>
    /// Returns null both when the router is missing and when no secret is set.
    /// </summary>
    public string? GetRouterSecret(int id) => Query("SELECT secret FROM routers WHERE id=$i", r => S(r, 0), ("$i", id)).FirstOrDefault();
    public void SetRouterSecret(int id, string? protectedPass) => Exec("UPDATE routers SET secret=$s WHERE id=$i", ("$s", protectedPass), ("$i", id));

    // ---- scheduled restarts
    public List<ScheduledRestart> LoadRestarts() => Query("SELECT id, mac, from_t, to_t, max_min FROM restarts ORDER BY id", r => new ScheduledRestart
    {
        Id = r.GetInt32(0), Mac = r.GetString(1), From = TimeOnly.Parse(r.GetString(2), CultureInfo.InvariantCulture),
        To = TimeOnly.Parse(r.GetString(3), CultureInfo.InvariantCulture), MaxMinutes = r.GetInt32(4),
    });
    /// <summary>
    /// Times are stored as HH:mm, so seconds are dropped; LoadRestarts parses that text back.
    /// </summary>
    public void AddRestart(ScheduledRestart s)
        => s.Id = Query("INSERT INTO restarts(mac,from_t,to_t,max_min) VALUES($m,$f,$t,$x) RETURNING id", r => r.GetInt32(0),
            ("$m", s.Mac), ("$f", s.From.ToString("HH:mm", CultureInfo.InvariantCulture)), ("$t", s.To.ToString("HH:mm", CultureInfo.InvariantCulture)), ("$x", s.MaxMinutes))[0];
    public void DeleteRestart(int id) => Exec("DELETE FROM restarts WHERE id=$i", ("$i", id));

    // ---- events and outages
    public void AddEvent(EventKind kind, string? mac, string text, DateTime? timeUtc = null)
        => Exec("INSERT INTO events(time,kind,mac,text) VALUES($t,$k,$m,$x)", ("$t", T(timeUtc ?? DateTime.UtcNow)), ("$k", (int)kind), ("$m", mac), ("$x", text));
    /// <summary>
    /// A null mac returns events for all devices. Ordering by id descending lists the newest
    /// insertions first.
    /// </summary>
    public List<EventRecord> RecentEvents(int limit = 30, string? mac = null)
        => Query("SELECT time, kind, mac, text FROM events WHERE $m IS NULL OR mac=$m ORDER BY id DESC LIMIT $l",
            r => new EventRecord(P(r.GetString(0)), (EventKind)r.GetInt32(1), S(r, 2), r.GetString(3)), ("$m", mac), ("$l", limit));

    public void OpenOutage(string mac, DateTime startUtc) => Exec("INSERT INTO outages(mac,start) VALUES($m,$s)", ("$m", mac), ("$s", T(startUtc)));
    /// <summary>
    /// Every open outage of this MAC is closed, not only the latest one.
    /// </summary>
    public void CloseOutage(string mac, DateTime endUtc) => Exec("UPDATE outages SET end_t=$e WHERE mac=$m AND end_t IS NULL", ("$m", mac), ("$e", T(endUtc)));
    /// <summary>Прекъсванията, започнали или още продължаващи след since.</summary>
    public List<OutageRow> Outages(DateTime since, string? mac = null)
        => Query("SELECT mac, start, end_t FROM outages WHERE (start>=$s OR end_t IS NULL OR end_t>=$s) AND ($m IS NULL OR mac=$m) ORDER BY start",
            r => new OutageRow(r.GetString(0), P(r.GetString(1)), r.IsDBNull(2) ? null : P(r.GetString(2))), ("$s", T(since)), ("$m", mac));

    // ---- Wi-Fi history
    public void AddHop(ApHop h) => Exec("INSERT INTO hops(mac,time,from_ap,to_ap,signal) VALUES($m,$t,$f,$a,$s)",
        ("$m", h.Mac), ("$t", T(h.TimeUtc)), ("$f", h.FromAp), ("$a", h.ToAp), ("$s", h.SignalDbm));
    /// <summary>
    /// A null mac returns the hops of every device, newest first.
    /// </summary>
    public List<ApHop> ApHops(string? mac, DateTime since)
        => Query("SELECT mac, time, from_ap, to_ap, signal FROM hops WHERE time>=$s AND ($m IS NULL OR mac=$m) ORDER BY time DESC",
            r => new ApHop(r.GetString(0), P(r.GetString(1)), S(r, 2), r.GetString(3), r.IsDBNull(4) ? null : r.GetInt32(4)), ("$s", T(since)), ("$m", mac));
    /// <summary>Пази най-силния сигнал, с който всяка точка е чула устройството.</summary>
    public void NoteSignal(string mac, string ap, int dbm, DateTime timeUtc)
        => Exec("INSERT INTO signals(mac,ap,signal,time) VALUES($m,$a,$s,$t) ON CONFLICT(mac,ap) DO UPDATE SET signal=$s, time=$t WHERE $s>=signal",
            ("$m", mac), ("$a", ap), ("$s", dbm), ("$t", T(timeUtc)));
    /// <summary>
    /// Because NoteSignal only replaces a stored signal that is no stronger than the new one, each
    /// row holds the best value seen. For example, -70 stored, then -65 replaces it, and a later
    /// -80 is ignored. The rows come back strongest first.
    /// </summary>
    public List<BestSignal> BestSignals(string mac)
        => Query("SELECT ap, signal, time FROM signals WHERE mac=$m ORDER BY signal DESC", r => new BestSignal(r.GetString(0), r.GetInt32(1), P(r.GetString(2))), ("$m", mac));
}
