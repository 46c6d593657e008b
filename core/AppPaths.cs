namespace MrezhovaKarta.Core;

public static class AppPaths
{
    public static string? OverrideRoot { get; set; }

    /// <summary>Папката с данните; създава се при първо ползване.</summary>
    public static string Root
    {
        get
        {
            var root = OverrideRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MrezhovaKarta");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static string DatabaseFor(string profileId) => Path.Combine(Root, $"network-{profileId}.db");
}

public static class Log
{
    static readonly object Gate = new();

    public static void Write(string text)
    {
        try { lock (Gate) File.AppendAllText(Path.Combine(AppPaths.Root, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}"); }
        catch { /* логът никога не спира програмата */ }
    }
}
