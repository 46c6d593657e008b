/*
 * Tests for importing names and a setup file. They cover reading xlsx and csv lists into
 * candidates with sheet and row, flagging uncertain rows, and decoding non-UTF-8 csv by the
 * culture's code page. They also check applying candidates to the inventory and ImportSetupJson's
 * per-section counts, notes and exceptions.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Security;
using Xunit;

namespace MrezhovaKarta.Tests;

public class ImportTests
{
    [Fact]
    public void Xlsx_gives_candidates_with_sheet_and_row_and_an_uncertain_row()
    {
        // Reads data/names.xlsx from the test output folder. The third candidate comes from row 1
        // of another sheet and is flagged uncertain.
        var c = NameImport.Extract(NameImport.ReadFile(Path.Combine(AppContext.BaseDirectory, "data", "names.xlsx")));
        Assert.Equal(3, c.Count);
        Assert.Equal(new NameCandidate("AA:00:00:00:00:01", "Принтер", "10.0.0.21", "Офис", 2, false), c[0]);
        Assert.Equal(new NameCandidate("AA:00:00:00:00:02", "NAS", "", "Офис", 4, false), c[1]);
        Assert.Equal(("AA:00:00:00:00:03", "Склад", 1, true), (c[2].Mac, c[2].Sheet, c[2].Row, c[2].Uncertain));
    }

    [Fact]
    public void Csv_is_read_with_its_separator_and_a_mac_named_twice_is_uncertain()
    {
        var path = Path.Combine(TestEnv.TempDir(), "list.csv");
        // The quoted semicolon must stay inside the name, so fields are split on the separator
        // only outside quotes. MAC AA:00:00:00:00:02 appears twice in two spellings, so both of
        // its rows are uncertain. Data rows start at row 2 after the header.
        File.WriteAllText(path, "MAC;Име\nAA:00:00:00:00:01;\"Офис; принтер\"\nAA:00:00:00:00:02;NAS\naa-00-00-00-00-02;Сървър\n");
        var c = NameImport.Extract(NameImport.ReadFile(path));
        Assert.Equal(("Офис; принтер", "list.csv", 2, false), (c[0].Name, c[0].Sheet, c[0].Row, c[0].Uncertain));
        Assert.True(c[1].Uncertain && c[2].Uncertain);
    }

    [Fact]
    public void Csv_that_is_not_utf8_is_read_in_the_ansi_code_page_of_the_culture()
    {
        var path = Path.Combine(TestEnv.TempDir(), "excel.csv");
        // Writes Cyrillic in code page 1251 without a BOM, which is not valid UTF-8. It then sets
        // CurrentCulture to bg-BG so the reader must use that culture's ANSI code page. The
        // culture is restored in finally.
        File.WriteAllBytes(path, CodePagesEncodingProvider.Instance.GetEncoding(1251)!.GetBytes("MAC;Име\r\nAA:00:00:00:00:01;Принтер\r\n"));
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("bg-BG"); // Excel on a Bulgarian Windows
        try { Assert.Equal("Принтер", Assert.Single(NameImport.Extract(NameImport.ReadFile(path))).Name); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Apply_counts_written_and_unchanged_and_adds_an_unseen_mac()
    {
        await using var e = new Engine(TestEnv.NewDb());
        e.Inventory.Update(new Device { Mac = "AA:00:00:00:00:01", Ip = "10.0.0.5", Online = true, ImportedName = "NAS" });
        // Device 1 already carries the imported name NAS, so it counts as unchanged. Device 2 is
        // unknown, so it is added with its name and IP and left offline, which gives (1, 1).
        var (written, unchanged) = NameImport.Apply(e.Inventory,
            [new("AA:00:00:00:00:01", "NAS", "", "", 0, false), new("AA:00:00:00:00:02", "Принтер", "10.0.0.21", "", 0, false)]);
        Assert.Equal((1, 1), (written, unchanged));
        var d = e.Inventory.Get("AA:00:00:00:00:02")!;
        Assert.Equal(("Принтер", "10.0.0.21", false), (Inventory.DisplayName(d), d.Ip, d.Online));
    }

    [Fact]
    public async Task Setup_json_imports_each_part_and_notes_a_bad_entry()
    {
        await using var e = new Engine(TestEnv.NewDb());
        e.Inventory.Update(new Device { Mac = "AA:00:00:00:00:01", Ip = "10.0.0.5" });
        e.Inventory.Update(new Device { Mac = "AA:00:00:00:00:02", Ip = "10.0.0.2" });
        e.Db.SaveRouter(new RouterConfig { Kind = RouterKind.Asus, Host = "10.0.0.1" });
        var r = Importer.ImportSetupJson(e, """
            {"names":[{"mac":"aa-00-00-00-00-01","name":"NAS"},{"mac":"не е mac","name":"x"}],
             "routers":[{"kind":"MikroTik","host":"10.0.0.1","user":"admin","password":"pw","name":"Главен"},{"kind":"Cisco","host":"10.0.0.3"}],
             "restarts":[{"mac":"AA:00:00:00:00:01","from":"03:00","to":"03:20","maxMinutes":25}],
             "expectedAp":[{"mac":"AA:00:00:00:00:01","ap":"10.0.0.1","minutes":5}],
             "links":[{"mac":"AA:00:00:00:00:01","to":"AA:00:00:00:00:02"}]}
            """);
        Assert.Equal((1, 1, 1, 1, true), (r.Names, r.Routers, r.Restarts, r.Alerts, r.Topology));
        Assert.Equal(2, r.Notes.Count);
        var rc = Assert.Single(e.Db.LoadRouters());
        Assert.Equal((RouterKind.MikroTik, "Главен", "pw"), (rc.Kind, rc.DisplayName, Secrets.Unprotect(e.Db.GetRouterSecret(rc.Id))));
        Assert.Equal(25, Assert.Single(e.Inventory.Restarts).MaxMinutes);
        Assert.Equal("10.0.0.1", Assert.Single(e.LoadExpectedAp()).Ap);
        Assert.Equal("AA:00:00:00:00:02", e.Inventory.Get("AA:00:00:00:00:01")!.LinkedTo);
    }

    [Fact]
    public async Task Setup_json_errors_are_the_three_that_MainWindow_catches()
    {
        await using var e = new Engine(TestEnv.NewDb());
        // Malformed JSON, a section of the wrong shape and an invalid time each surface as their
        // own exception type.
        Assert.ThrowsAny<JsonException>(() => Importer.ImportSetupJson(e, "{\"names\": ["));
        Assert.Throws<InvalidOperationException>(() => Importer.ImportSetupJson(e, """{"names":{"mac":"x"}}"""));
        Assert.Throws<FormatException>(() => Importer.ImportSetupJson(e, """{"restarts":[{"mac":"AA:00:00:00:00:01","from":"25:99","to":"03:00"}]}"""));
    }
}
