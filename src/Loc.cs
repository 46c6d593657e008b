using System.Windows;
using System.Linq;

namespace MrezhovaKarta.App;

/// <summary>Локализация: ресурсни речници (Lang/*.xaml) с ключове като {DynamicResource KeyName}.
/// Добавянето на език = нов Lang/xx.xaml + запис в Languages.</summary>
public static class Loc
{
    public static readonly (string Code, string Name)[] Languages =
        { ("bg", "Български"), ("en", "English") };

    public static string Current { get; private set; } = "bg";

    /// <summary>Зарежда речника на езика в Application.Resources (подмяна на предишния речник).</summary>
    public static void Apply(string code)
    {
        if (!Languages.Any(l => l.Code == code)) code = "bg";
        var md = Application.Current.Resources.MergedDictionaries;
        var old = md.FirstOrDefault(d => d.Source?.OriginalString.StartsWith("Lang/", System.StringComparison.Ordinal) == true);
        var fresh = new ResourceDictionary { Source = new System.Uri($"Lang/{code}.xaml", System.UriKind.Relative) };
        if (old != null) md[md.IndexOf(old)] = fresh;
        else md.Add(fresh);
        Current = code;
    }

    public static string T(string key)
        => Application.Current.TryFindResource(key) as string ?? key;
}
