using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RadialMenuApp.Services;

/// <summary>Keeps the licence session in %AppData%, encrypted for the current Windows user (DPAPI).</summary>
public sealed class LicenseStore
{
    private static readonly byte[] Entropy = "RadialMenuApp.License"u8.ToArray();
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RadialMenuApp", "license.dat");

    /// <summary>A missing, foreign or damaged file loads as no session.</summary>
    public StoredLicenseSession? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredLicenseSession>(json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            CryptographicException or JsonException or PlatformNotSupportedException)
        {
            Log.Warn("The stored licence could not be read", exception);
            return null;
        }
    }

    /// <summary>Errors are left to the caller, which decides whether a failed save matters.</summary>
    public void Save(StoredLicenseSession? session)
    {
        if (session is null)
        {
            File.Delete(_path);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_path, data);
    }
}
