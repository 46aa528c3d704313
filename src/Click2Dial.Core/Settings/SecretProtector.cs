using System.Security.Cryptography;
using System.Text;

namespace Click2Dial.Core.Settings;

/// <summary>
/// Protects the phone password with Windows DPAPI (<see cref="DataProtectionScope.CurrentUser"/>),
/// so only this Windows account on this machine can read it back. No master password to invent or
/// forget — and nothing that turns a stolen file into a stolen phone.
/// </summary>
public static class SecretProtector
{
    // Entropy is not a separate secret worth protecting; it just keeps our ciphertext from being
    // decryptable by some other DPAPI caller that happens to run as the same user.
    private static readonly byte[] Entropy = "RALNONO.Click2Dial.PhonePassword.v1"u8.ToArray();

    public static string Protect(string secret)
    {
        byte[] plain = Encoding.UTF8.GetBytes(secret);
        try
        {
            byte[] sealedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(sealedBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Returns null if the value is absent or no longer decryptable (different user, corrupt file).</summary>
    public static string? Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64)) return null;
        try
        {
            byte[] sealedBytes = Convert.FromBase64String(protectedBase64);
            byte[] plain = ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser);
            try { return Encoding.UTF8.GetString(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
