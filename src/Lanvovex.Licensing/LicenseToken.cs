namespace Lanvovex.Licensing;

/// <summary>The claims carried by a signed license token: format version, signing key id, issue and
/// expiry times, grace period, subject, license id, plan and bound device.</summary>
public sealed record LicenseToken(
    int V,
    string Kid,
    long Iat,
    long Exp,
    long Grace,
    string Sub,
    string Lic,
    string Plan,
    string Dev);
