using System.Security.Cryptography;
using System.Text;

namespace MrezhovaKarta.Core.Security;

/// <summary>Пароли и ключове, защитени с DPAPI за текущия потребител (base64 в базата).</summary>
public static class Secrets
{
    public static string Protect(string text)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    /// <summary>null, когато данните не могат да се разшифроват (друг потребител, повредени).</summary>
    public static string? Unprotect(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is CryptographicException or FormatException) { return null; }
    }
}
