using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using ExcelDataReader;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Net;
using MrezhovaKarta.Core.Security;

namespace MrezhovaKarta.Core;

public sealed record NameCandidate(string Mac, string Name, string Ip, string Sheet, int Row, bool Uncertain);

/// <summary>Имена от таблица (Excel или CSV): редовете с MAC и име.</summary>
public static class NameImport
{
    public sealed record Sheet(string Name, List<string[]> Rows);

    /// <summary>.xls и .xlsx през ExcelDataReader (всички листове); всичко друго — текст с ; , или табулация.</summary>
    public static List<Sheet> ReadFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // .xls (BIFF) и CSV от Excel носят кодова страница
        if (ext is not (".xls" or ".xlsx")) return [ReadDelimited(Path.GetFileName(path), ReadText(path))];
        using var stream = File.OpenRead(path);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var sheets = new List<Sheet>();
        do
        {
            var rows = new List<string[]>();
            while (reader.Read())
                rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? "").ToArray());
            sheets.Add(new Sheet(reader.Name, rows));
        } while (reader.NextResult());
        return sheets;
    }

    /// <summary>UTF-8 (или по BOM); текст, който не е валиден UTF-8 (CSV от Excel), е в ANSI кодовата страница на културата.</summary>
    static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try { return new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true).ReadToEnd(); }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage).GetString(bytes); }
    }

    static Sheet ReadDelimited(string name, string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var sample = string.Join("\n", lines.Take(20));
        var sep = new[] { ';', '\t', ',' }.MaxBy(c => sample.Count(x => x == c));
        return new Sheet(name, lines.Select(l => SplitQuoted(l, sep)).ToList());
    }

    static string[] SplitQuoted(string line, char sep)
    {
        var cells = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
            else if (ch == '"') quoted = !quoted;
            else if (ch == sep && !quoted) { cells.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        cells.Add(cur.ToString());
        return cells.ToArray();
    }

    /// <summary>Несигурно: ред с повече от една клетка, приличаща на име, или MAC, който се среща пак с друго име.</summary>
    public static List<NameCandidate> Extract(List<Sheet> sheets)
    {
        var list = new List<NameCandidate>();
        foreach (var s in sheets)
            for (int r = 0; r < s.Rows.Count; r++)
            {
                var cells = s.Rows[r].Select(c => c.Trim()).ToArray();
                var mac = cells.Select(MacUtil.Normalize).FirstOrDefault(m => m != null);
                if (mac is null) continue;
                var ip = cells.FirstOrDefault(IsIp) ?? "";
                var names = cells.Where(c => MacUtil.Normalize(c) is null && !IsIp(c) && c.Any(char.IsLetter)).ToList();
                if (names.Count == 0) continue;
                list.Add(new NameCandidate(mac, names[0], ip, s.Name, r + 1, names.Count > 1));
            }
        var clash = list.GroupBy(c => c.Mac).Where(g => g.Select(c => c.Name).Distinct().Count() > 1).Select(g => g.Key).ToHashSet();
        return list.Select(c => clash.Contains(c.Mac) ? c with { Uncertain = true } : c).ToList();
    }

    static bool IsIp(string s) => s.Count(c => c == '.') == 3 && IPAddress.TryParse(s, out _);

    /// <summary>Слага ImportedName; непознат MAC се добавя като офлайн устройство с това име.</summary>
    public static (int written, int unchanged) Apply(Inventory inv, IEnumerable<NameCandidate> candidates)
    {
        int written = 0, unchanged = 0;
        foreach (var c in candidates)
        {
            var d = inv.Get(c.Mac);
            if (d?.ImportedName == c.Name) { unchanged++; continue; }
            d ??= new Device { Mac = c.Mac, Ip = c.Ip is "" ? null : c.Ip, FirstSeen = DateTime.UtcNow, LastSeen = DateTime.UtcNow, InBaseline = true, Vendor = Oui.Instance.Lookup(c.Mac) };
            d.ImportedName = c.Name;
            inv.Update(d);
            written++;
        }
        return (written, unchanged);
    }
}

public sealed class SetupImportResult
{
    public int Names { get; set; }
    public int Routers { get; set; }
    public int Restarts { get; set; }
    public int Alerts { get; set; }
    public bool Topology { get; set; }
    public List<string> Notes { get; } = [];
}

/// <summary>Настройка от JSON (формата е в README.md): имена, рутери, планирани рестарти, очаквани точки, връзки (картата се строи наново с Inventory.Update).</summary>
public static class Importer
{
    public static SetupImportResult ImportSetupJson(Engine engine, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("Очаква се JSON обект.");
        var res = new SetupImportResult();

        var names = new List<NameCandidate>();
        foreach (var (e, i) in Items(root, "names"))
            if (Mac(e, "mac", "names", i, res) is { } mac && Str(e, "name") is { } name) names.Add(new NameCandidate(mac, name, Str(e, "ip") ?? "", "json", i, false));
            else if (Str(e, "name") is null) res.Notes.Add($"names[{i}]: няма име");
        res.Names = NameImport.Apply(engine.Inventory, names).written;

        var routers = engine.Db.LoadRouters();
        foreach (var (e, i) in Items(root, "routers"))
        {
            if (!Enum.TryParse<RouterKind>(Str(e, "kind"), true, out var kind)) { res.Notes.Add($"routers[{i}]: непознат вид „{Str(e, "kind")}“"); continue; }
            if (Str(e, "host") is not { } host) { res.Notes.Add($"routers[{i}]: няма адрес"); continue; }
            var rc = routers.FirstOrDefault(r => r.Host == host) ?? new RouterConfig { Host = host };
            rc.Kind = kind; rc.Port = Int(e, "port") ?? rc.Port; rc.DisplayName = Str(e, "name") ?? rc.DisplayName;
            rc.User = Str(e, "user") ?? rc.User; rc.Ssids = Str(e, "ssids") ?? rc.Ssids;
            if (e.TryGetProperty("tls", out var tls)) rc.UseHttps = tls.GetBoolean();
            engine.Db.SaveRouter(rc);
            if (Str(e, "password") is { } pass) engine.Db.SetRouterSecret(rc.Id, Secrets.Protect(pass));
            res.Routers++;
        }

        foreach (var (e, i) in Items(root, "restarts"))
        {
            if (Mac(e, "mac", "restarts", i, res) is not { } mac) continue;
            engine.Db.AddRestart(new ScheduledRestart { Mac = mac, From = Time(e, "from"), To = Time(e, "to"), MaxMinutes = Int(e, "maxMinutes") ?? 15 });
            res.Restarts++;
        }
        engine.Inventory.Restarts = engine.Db.LoadRestarts();

        var rules = engine.LoadExpectedAp();
        foreach (var (e, i) in Items(root, "expectedAp"))
        {
            if (Mac(e, "mac", "expectedAp", i, res) is not { } mac) continue;
            if (Str(e, "ap") is not { } ap) { res.Notes.Add($"expectedAp[{i}]: няма точка"); continue; }
            rules.RemoveAll(r => r.Mac == mac);
            rules.Add(new WifiInsights.ExpectedApRule(mac, ap, Int(e, "minutes") ?? 15));
            res.Alerts++;
        }
        engine.SaveExpectedAp(rules);

        foreach (var (e, i) in Items(root, "links"))
        {
            if (Mac(e, "mac", "links", i, res) is not { } mac || Mac(e, "to", "links", i, res) is not { } to) continue;
            if (engine.Inventory.Get(mac) is not { } d || engine.Inventory.Get(to) is null) { res.Notes.Add($"links[{i}]: устройството не е познато"); continue; }
            d.LinkedTo = to;
            engine.Inventory.Update(d);
            res.Topology = true;
        }
        return res;
    }

    static IEnumerable<(JsonElement, int)> Items(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var arr) || arr.ValueKind == JsonValueKind.Null) return [];
        if (arr.ValueKind != JsonValueKind.Array) throw new InvalidOperationException($"„{name}“ трябва да е списък.");
        return arr.EnumerateArray().Select((e, i) => (e, i));
    }

    static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) is { Length: > 0 } s ? s : null : null;

    static string? Mac(JsonElement e, string name, string section, int i, SetupImportResult res)
    {
        var mac = MacUtil.Normalize(Str(e, name));
        if (mac is null) res.Notes.Add($"{section}[{i}]: „{Str(e, name)}“ не е MAC адрес");
        return mac;
    }

    static int? Int(JsonElement e, string name) => Str(e, name) is { } s ? int.Parse(s, CultureInfo.InvariantCulture) : null;

    static TimeOnly Time(JsonElement e, string name) => TimeOnly.Parse(Str(e, name) ?? throw new FormatException($"Липсва „{name}“."), CultureInfo.InvariantCulture);
}
