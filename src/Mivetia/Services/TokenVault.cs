using System.Security.Cryptography;
using System.Text;

namespace Mivetia.Services;

/// <summary>
/// Keeps the account token on disk, protected for the current Windows user, so no other account
/// on the machine can read it.
/// </summary>
public static class TokenVault
{
    private static string FilePath => Path.Combine(Settings.DataDirectory, "token.bin");

    /// <summary>
    /// A missing file, or one that this user cannot unprotect, means no saved token.
    /// </summary>
    public static string? Load()
    {
        if (!File.Exists(FilePath)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser)); }
        catch (CryptographicException) { return null; }
    }

    public static void Save(string token)
    {
        Directory.CreateDirectory(Settings.DataDirectory);
        File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    public static void Clear() { if (File.Exists(FilePath)) File.Delete(FilePath); }
}
