/*
 * Keeps the list of network profiles and the active one in a JSON file under AppPaths.Root. Every
 * call re-reads the file under one static lock, and every change writes it back. A missing file,
 * invalid JSON or an empty list creates and saves a default profile. ForGateway maps the gateway's
 * MAC to a profile, binding, switching to or creating one, and makes it active.
 */
using System.Text.Json;

namespace MrezhovaKarta.Core;

/// <summary>Сравнява се по стойност: полето за профили избира запис от друго прочитане на списъка.</summary>
public sealed record Profile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? GatewayMac { get; set; }
    public override string ToString() => Name;
}

/// <summary>Профил на мрежа (своя база за всяка); пазят се в Root/profiles.json.</summary>
public static class Profiles
{
    public enum NetworkDecision { Created, Stay, Switched, New }

    sealed class State { public string? Active { get; set; } public List<Profile> List { get; set; } = []; }

    static readonly object Gate = new();
    static string FilePath => Path.Combine(AppPaths.Root, "profiles.json");

    static State Read()
    {
        State? s = null;
        // Only JSON errors are swallowed here; file I/O errors reach the caller.
        try { if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)); }
        catch (JsonException) { }
        s ??= new State();
        // Ensures at least one profile exists, which is why callers may fall back to List[0].
        if (s.List.Count == 0) { s.List.Add(new Profile { Id = "default", Name = "Основна мрежа" }); Write(s); }
        return s;
    }

    static void Write(State s) => File.WriteAllText(FilePath, JsonSerializer.Serialize(s));

    /// <summary>
    /// Returns a freshly read list; changes made to it are not saved.
    /// </summary>
    public static List<Profile> All() { lock (Gate) return Read().List; }

    public static Profile Active()
    {
        // An active id that is null or matches no profile falls back to the first profile.
        lock (Gate) { var s = Read(); return s.List.FirstOrDefault(p => p.Id == s.Active) ?? s.List[0]; }
    }

    public static void SetActive(string id)
    {
        // Stored as given; if it matches no profile, Active later falls back to the first one.
        lock (Gate) { var s = Read(); s.Active = id; Write(s); }
    }

    public static Profile Add(string name)
    {
        lock (Gate)
        {
            var s = Read();
            // The id is the first eight hex digits of a new GUID.
            var p = new Profile { Id = Guid.NewGuid().ToString("N")[..8], Name = name };
            s.List.Add(p); Write(s);
            return p;
        }
    }

    /// <summary>Решава кой профил отговаря на мрежата с този шлюз и го прави активен.</summary>
    public static (Profile, NetworkDecision) ForGateway(string gatewayMac, string name)
    {
        lock (Gate)
        {
            var s = Read();
            var active = s.List.FirstOrDefault(p => p.Id == s.Active) ?? s.List[0];
            var decision = NetworkDecision.Stay;
            // The MAC comparison ignores case.
            var owner = s.List.FirstOrDefault(p => string.Equals(p.GatewayMac, gatewayMac, StringComparison.OrdinalIgnoreCase));
            // The active profile already owns this gateway, so nothing is written.
            if (owner == active) return (active, NetworkDecision.Stay);
            // An unbound active profile claims the gateway (Created), and a profile that already
            // owns it becomes active (Switched). Otherwise a new profile with the given name is
            // added (New). For example, an active profile bound to gateway A that meets unknown
            // gateway B gives New.
            if (owner == null && active.GatewayMac == null) { active.GatewayMac = gatewayMac; owner = active; decision = NetworkDecision.Created; }
            else if (owner != null) decision = NetworkDecision.Switched;
            else
            {
                owner = new Profile { Id = Guid.NewGuid().ToString("N")[..8], Name = name, GatewayMac = gatewayMac };
                s.List.Add(owner); decision = NetworkDecision.New;
            }
            s.Active = owner.Id; Write(s);
            return (owner, decision);
        }
    }
}
