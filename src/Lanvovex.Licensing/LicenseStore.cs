using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanvovex.Licensing;

/// <summary>
/// Licence state on disk, encrypted with the Windows DPAPI.
///
/// DPAPI is per-user, so a copy of the file does nothing on another machine and
/// nothing on another Windows account. Entropy ties it to this application.
/// </summary>
public sealed class LicenseStore
{
    /// <summary>
    /// These bytes must never change. Different entropy makes existing files unreadable, and Load
    /// then treats the user as signed out.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("lanvovex-license-v1");
    private readonly string _file;

    public LicenseStore(string? dataDir = null)
    {
        _file = Path.Combine(dataDir ?? DeviceId.DataDir, "license.dat");
    }

    public StoredLicense Load()
    {
        try
        {
            if (!File.Exists(_file))
                return new StoredLicense();
            // CurrentUser scope means only the same Windows user on this machine can decrypt the
            // file.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_file), Entropy, DataProtectionScope.CurrentUser);
            // A JSON "null" deserializes to null and is mapped to an empty licence.
            return JsonSerializer.Deserialize<StoredLicense>(bytes) ?? new StoredLicense();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // A corrupted or foreign copy is treated as "not signed in", never as an error.
            return new StoredLicense();
        }
    }

    public void Save(StoredLicense data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(data), Entropy, DataProtectionScope.CurrentUser);
            // If writing fails, the state lives only in memory until a later Save succeeds.
            File.WriteAllBytes(_file, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
        {
            // Not being able to save the licence must never take the application down.
        }
    }

    /// <summary>
    /// A missing file is a no-op. Delete failures are ignored.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_file))
                File.Delete(_file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
