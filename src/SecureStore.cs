using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Konigsturm.Launcher;

// The account refresh token, encrypted for the current Windows user and written to a file.
public static class SecureStore
{
    /// <summary>
    /// One file per data directory, shared by every account signed in on this Windows user.
    /// </summary>
    private static string FilePath => Path.Combine(LauncherConfig.DataDirectory, "session.bin");

    public static void Save(string refreshToken)
    {
        Directory.CreateDirectory(LauncherConfig.DataDirectory);

        // CurrentUser scope: only the same Windows user on this machine can decrypt the file.
        byte[] encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(refreshToken),
            optionalEntropy: null,
            DataProtectionScope.CurrentUser);

        // Overwrites any earlier token, so only one session is ever remembered.
        File.WriteAllBytes(FilePath, encrypted);
    }

    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            byte[] decrypted = ProtectedData.Unprotect(
                File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);

            return Encoding.UTF8.GetString(decrypted);
        }
        catch
        {
            // Corrupt or from another Windows user: treat as "not logged in".
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            // Failures are ignored, so a file that cannot be deleted is still loaded on the next
            // start.
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
        catch { /* ignore */ }
    }
}
