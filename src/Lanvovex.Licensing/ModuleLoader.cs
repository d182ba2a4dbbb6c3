using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Lanvovex.Licensing;

/// <summary>Outcome of trying to bring the Pro module online — failure is a state, never a crash.</summary>
public sealed class ModuleLoadResult
{
    public IProEntry? Entry { get; init; }
    /// <summary>Plain-English reason, shown in the Pro page. Null on success.</summary>
    public string? Error { get; init; }
    public string? InstalledVersion { get; init; }
}

/// <summary>
/// Fetches, verifies, caches and loads the separately-licensed Pro module.
/// </summary>
public sealed class ModuleLoader
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly string _root;
    private readonly IReadOnlyList<string> _keys;

    public ModuleLoader(string? dataDir = null, IReadOnlyList<string>? moduleKeys = null)
    {
        // Each verified version gets its own subfolder here, for example pro/2.1.0, so older
        // copies stay available to Fallback.
        _root = Path.Combine(dataDir ?? DeviceId.DataDir, "pro");
        // A manifest verifies if any one of these keys accepts it, so more than one key can be
        // trusted at a time.
        _keys = moduleKeys ?? LicenseConfig.ModuleKeys;
    }

    /// <summary>
    /// Exactly what gets signed. The server must produce this byte-for-byte; anything it
    /// free-formats itself will not verify.
    /// </summary>
    public static string SignedText(ProManifest m) =>
        $"LANVOVEX-PRO1|{m.Version}|{m.File}|{m.Sha256}|{m.Size}|{m.MinFree}";

    /// <summary>
    /// Checks the name and version first, then the signature over SignedText. Malformed Base64
    /// gives false instead of throwing.
    /// </summary>
    public bool VerifyManifest(ProManifest m)
    {
        // Reject before signature work: the manifest is attacker-influenced, and the file name
        // is about to become a path and a LoadFrom target.
        if (!SafeName(m.File) || !Version.TryParse(m.Version, out _)) return false;
        var data = Encoding.UTF8.GetBytes(SignedText(m));
        byte[] sig;
        try { sig = Base64Url.Decode(m.Sig); }
        catch (FormatException) { return false; }
        return _keys.Any(k => TokenVerifier.VerifyData(k, data, sig));
    }

    /// <summary>Always returns: a module, or a reason why it could not be brought up.</summary>
    public async Task<ModuleLoadResult> LoadAsync(LicenseManager license, CancellationToken ct = default)
    {
        if (!license.IsPro || license.Token is null)
            return new ModuleLoadResult { Error = "No Pro plan." };

        string? installed = null;
        try
        {
            var json = await license.Api.ProManifestAsync(license.Token, license.DeviceIdValue, ct);
            var m = JsonSerializer.Deserialize<ProManifest>(json, JsonOpts);
            if (m is null || !VerifyManifest(m))
                return Fallback("The Pro update was not signed correctly, so it was ignored.");
            // If MinFree or AppVersion does not parse, this check is skipped rather than blocking
            // Pro.
            if (Version.TryParse(m.MinFree, out var need) && Version.TryParse(license.AppVersion, out var have) && have < need)
                return Fallback($"Pro {m.Version} needs Lanvovex {m.MinFree} or newer. Update Lanvovex first.");

            var dir = Path.Combine(_root, m.Version);
            var dll = Path.Combine(dir, m.File);
            // A cached file that already matches the size and hash is reused without downloading
            // it again.
            if (!File.Exists(dll) || !MatchesManifest(dll, m))
            {
                var bytes = await license.Api.ProDownloadAsync(license.Token, license.DeviceIdValue, m.File, ct);
                // Check size AND bytes before the file ever exists under its own name.
                if (bytes.Length != m.Size || !HashEquals(bytes, m.Sha256))
                    return Fallback("The downloaded Pro file did not match its signature, so it was thrown away.");
                Directory.CreateDirectory(dir);
                // Writing to .part and then moving it means an interrupted write never leaves a
                // truncated file under the real name.
                var tmp = dll + ".part";
                await File.WriteAllBytesAsync(tmp, bytes, ct);
                File.Move(tmp, dll, overwrite: true);
            }
            // The manifest is stored beside the DLL, even when the cached file was reused, so
            // Fallback can re-verify this copy offline later.
            await File.WriteAllTextAsync(Path.Combine(dir, "manifest.json"), json, ct);
            installed = m.Version;
            return Load(dir, m);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or LicenseApiException or IOException or UnauthorizedAccessException or JsonException)
        {
            // Offline or the server is having a bad day: the last good module still beats no Pro at all.
            return Fallback(installed is null
                ? "Could not reach the server, using the Pro build already on this PC."
                : ex.Message);
        }
    }

    /// <summary>Newest cached module that still verifies and still loads, or a reason.</summary>
    private ModuleLoadResult Fallback(string reason)
    {
        if (!Directory.Exists(_root))
            return new ModuleLoadResult { Error = reason };
        // Newest first by folder name. Names that do not parse sort as 0.0, so they come last.
        // 2.10.0 comes before 2.9.1, unlike a plain string sort.
        foreach (var dir in Directory.EnumerateDirectories(_root)
                     .OrderByDescending(d => Version.TryParse(Path.GetFileName(d), out var v) ? v : new Version(0, 0)))
        {
            try
            {
                var mf = Path.Combine(dir, "manifest.json");
                if (!File.Exists(mf)) continue;
                var m = JsonSerializer.Deserialize<ProManifest>(File.ReadAllText(mf), JsonOpts);
                // A directory is keyed by the version IN the file, not just its name, or a
                // doctored manifest could claim an old folder.
                if (m is null || !VerifyManifest(m) || Path.GetFileName(dir) != m.Version) continue;
                // The hash is checked again, so a cached DLL changed on disk is skipped in favour
                // of the next older folder.
                if (!File.Exists(Path.Combine(dir, m.File)) || !MatchesManifest(Path.Combine(dir, m.File), m)) continue;
                var r = Load(dir, m);
                // A copy that verifies but will not load falls through to the next older one.
                if (r.Entry is not null) return r;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            { /* this older copy is damaged; try the next one down */ }
        }
        // With no usable copy, the caller gets back the reason it passed in.
        return new ModuleLoadResult { Error = reason };
    }

    /// <summary>
    /// Load failures come back as an Error result and are not thrown.
    /// </summary>
    private ModuleLoadResult Load(string dir, ProManifest m)
    {
        try
        {
            var dll = Path.Combine(dir, m.File);
            // Re-check immediately before LoadFrom: nothing changed since the hash check.
            if (!MatchesManifest(dll, m))
                return new ModuleLoadResult { Error = "The Pro file on disk changed, so it was not loaded." };
            var asm = System.Reflection.Assembly.LoadFrom(dll);
            // Picks the first exported concrete IProEntry type with a public parameterless
            // constructor. If several qualify, GetExportedTypes order decides.
            var type = asm.GetExportedTypes().FirstOrDefault(t =>
                typeof(IProEntry).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) is not null);
            if (type is null)
                return new ModuleLoadResult { Error = "The Pro file has no entry point." };
            return new ModuleLoadResult { Entry = (IProEntry)Activator.CreateInstance(type)!, InstalledVersion = m.Version };
        }
        catch (Exception ex) when (ex is BadImageFormatException or System.IO.FileLoadException or IOException
                                       or TypeLoadException or System.Reflection.ReflectionTypeLoadException
                                       or MissingMethodException or System.Reflection.TargetInvocationException
                                       or InvalidCastException)
        {
            return new ModuleLoadResult { Error = "The Pro file could not be loaded: " + ex.Message };
        }
    }

    // ---- integrity: size + SHA-256, streamed (the module can be tens of MB) ----
    private static bool MatchesManifest(string file, ProManifest m)
    {
        var fi = new FileInfo(file);
        // Length is compared before hashing, so a file of the wrong size is rejected without
        // reading it.
        if (!fi.Exists || fi.Length != m.Size) return false;
        using var fs = File.OpenRead(file);
        // Hex is compared ignoring case, so the manifest may use upper- or lower-case digits.
        return string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)), m.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HashEquals(byte[] data, string hex) =>
        string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)), hex, StringComparison.OrdinalIgnoreCase);

    /// <summary>A file name from a manifest must be a plain name: no separators, no drive, no "..".</summary>
    private static bool SafeName(string name)
    {
        // "Pro_Module-2.dll" passes, while "a/b.dll", "C:x.dll" and "a..dll" all fail.
        if (name.Length is 0 or > 80) return false;
        if (name.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))) return false;
        return !name.Contains("..");
    }
}
