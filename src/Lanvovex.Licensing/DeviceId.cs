using System;
using System.IO;
using System.Security.Cryptography;

namespace Lanvovex.Licensing;

/// <summary>
/// Random id kept in LocalApplicationData — 18 bytes, base64url, 24 chars.
/// Falls back to an in-memory id when the file can't be read or written.
/// </summary>
public static class DeviceId
{
    public static string DataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanvovex");

    private static string? _fallback;

    public static string Get()
    {
        var path = Path.Combine(DataDir, "device.id");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // A stored value outside 22–64 characters, or an empty file, is replaced by a
                // newly generated id.
                if (existing.Length >= 22 && existing.Length <= 64) return existing;
            }
            Directory.CreateDirectory(DataDir);
            var id = Base64Url.Encode(RandomNumberGenerator.GetBytes(18));
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Cached so later calls in this process agree on one id while the file stays unusable.
            return _fallback ??= Base64Url.Encode(RandomNumberGenerator.GetBytes(18));
        }
    }
}
