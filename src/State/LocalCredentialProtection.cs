/*
 * Turns a password into a prefixed Base64 string encrypted with Windows per-user data protection
 * plus fixed entropy, and turns it back. Stored strings without the prefix are read as Base64 of
 * plain UTF-8 text and reported through the legacy out parameter. Temporary byte buffers holding
 * password bytes are zeroed once used.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenlaLio.State;

/// <summary>
/// Protects locally stored automatic-login passwords with the platform user
/// profile.
/// </summary>
public static class LocalCredentialProtection
{
    private const string Prefix = "dpapi:v1:";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RenvoMex.LocalCredential.v1");

    public static string Protect(string password)
    {
        // Null or empty input maps to an empty string, which Unprotect later decodes as an empty
        // legacy value.
        if (string.IsNullOrEmpty(password)) return "";
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("No secure credential store configured on this platform.");

        byte[] plain = Encoding.UTF8.GetBytes(password);
        try
        {
            byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            return Prefix + Convert.ToBase64String(protectedBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public static string Unprotect(string stored, out bool legacy)
    {
        // The check is ordinal, so only an exact leading match selects the encrypted path.
        legacy = !stored.StartsWith(Prefix, StringComparison.Ordinal);
        byte[] bytes = Convert.FromBase64String(legacy ? stored : stored[Prefix.Length..]);
        try
        {
            if (legacy)
                return Encoding.UTF8.GetString(bytes);
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Windows profile required to unlock saved credentials.");
            byte[] plain = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
            try { return Encoding.UTF8.GetString(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
