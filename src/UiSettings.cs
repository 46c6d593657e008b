/*
 * Holds user interface preferences stored as JSON in ui.json under the application root. It also
 * offers helpers for opening donation links and for switching per-user autostart through the
 * registry Run key. Load falls back to defaults when the file is absent, holds invalid JSON or
 * deserializes to null, and Save overwrites the whole file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using MrezhovaKarta.Core;

namespace MrezhovaKarta.App;

public sealed class UiSettings
{
    public const string DonateUrl = "https://paypal.me/exampleuser";
    public static readonly int[] DonateAmounts = [2, 5, 10, 20];

    public string Language { get; set; } = "bg";
    public bool TrayHintShown { get; set; }
    public bool HideDonate { get; set; }

    /// <summary>
    /// For amount 5 this yields DonateUrl followed by /5EUR.
    /// </summary>
    public static string DonateLink(int amount) => $"{DonateUrl}/{amount}EUR";

    public static void Open(string url)
    {
        // Shell execute lets the operating system pick the default handler for the URL, and any
        // launch failure is silently ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private static string FilePath => Path.Combine(AppPaths.Root, "ui.json");
    public static UiSettings Load()
    {
        try
        {
            // Only JsonException is caught, so I/O errors while reading the file still reach the
            // caller.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath)) ?? new UiSettings();
        }
        catch (JsonException) { }
        return new UiSettings();
    }
    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this));

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "MrezhovaKarta";

    /// <summary>Стартира се с --tray, за да не изскача на пълен екран при всяко включване.</summary>
    public static bool Autostart
    {
        // Autostart counts as on whenever the value exists, whatever command it holds.
        get { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue(RunName) is not null; }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so that spaces in it survive, and --tray is appended. Deleting
            // passes false, so removing a missing value does not throw.
            if (value) k.SetValue(RunName, "\"" + Environment.ProcessPath + "\" --tray");
            else k.DeleteValue(RunName, false);
        }
    }
}
