/*
 * Declares an immutable positional record that carries six manifest values together.
 */
namespace Lanvovex.Licensing;

public sealed record ProManifest(string Version, string File, string Sha256, long Size, string MinFree, string Sig);
