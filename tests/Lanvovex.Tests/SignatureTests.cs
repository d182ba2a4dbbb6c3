/*
 * Checks that TokenVerifier.Verify gives null for a made-up signature, an unknown kid, text with
 * no dot, claims that are not a JSON object and a signature that is not Base64Url, and that
 * ModuleLoader.VerifyManifest refuses three manifests with a made-up signature, one also naming
 * "../evil.dll" and one with version "latest".
 */
using System.Text;
using Lanvovex.Licensing;

namespace Lanvovex.Tests;

public class SignatureTests
{
    /// <summary>
    /// Encodes a claims object with the given kid; every other claim is fixed, so the tokens built
    /// from it differ only in kid and signature.
    /// </summary>
    static string Claims(string kid) => Base64Url.Encode(Encoding.UTF8.GetBytes(
        $$"""{"v":1,"kid":"{{kid}}","iat":0,"exp":4102444800,"grace":0,"sub":"s","lic":"l","plan":"pro","dev":"d"}"""));

    [Fact]
    public void Verify_refuses_forged_malformed_and_unknown_kid_tokens()
    {
        var forged = Claims("v1") + "." + Base64Url.Encode(new byte[64]);
        Assert.Null(TokenVerifier.Verify(forged, LicenseConfig.TokenKeys));
        Assert.Null(TokenVerifier.Verify(Claims("v9") + "." + Base64Url.Encode(new byte[64]), LicenseConfig.TokenKeys));
        Assert.Null(TokenVerifier.Verify("not a token", LicenseConfig.TokenKeys));
        Assert.Null(TokenVerifier.Verify(Base64Url.Encode("[1]"u8.ToArray()) + ".AA", LicenseConfig.TokenKeys));
        Assert.Null(TokenVerifier.Verify(Claims("v1") + ".!!", LicenseConfig.TokenKeys));
    }

    [Fact]
    public void VerifyManifest_refuses_forged_signature_and_unsafe_file_name()
    {
        var loader = new ModuleLoader(Path.GetTempPath());
        var sig = Base64Url.Encode(new byte[64]);
        Assert.False(loader.VerifyManifest(new ProManifest("1.2.0", "Lanvovex.Pro.dll", "00", 1, "1.0.0", sig)));
        Assert.False(loader.VerifyManifest(new ProManifest("1.2.0", "../evil.dll", "00", 1, "1.0.0", sig)));
        Assert.False(loader.VerifyManifest(new ProManifest("latest", "Lanvovex.Pro.dll", "00", 1, "1.0.0", sig)));
    }
}
