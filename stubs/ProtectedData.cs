// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData, current user), compiled into Core
// only when it is built off Windows. It encrypts with AES-GCM under a per-user key kept in the user's home
// folder (~/.mrezhovakarta-dpapi.key, readable by the user only), created on first use.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    static byte[] Key()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mrezhovakarta-dpapi.key");
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return File.ReadAllBytes(path);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var outp = new byte[12 + 16 + userData.Length];
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(nonce, userData, outp.AsSpan(28), outp.AsSpan(12, 16), optionalEntropy);
        nonce.CopyTo(outp, 0);
        return outp;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("Данните са повредени.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }
}
