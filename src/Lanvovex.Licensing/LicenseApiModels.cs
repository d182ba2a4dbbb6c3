using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lanvovex.Licensing;

/// <summary>Error response from the licensing API. Caller decides if it's final.</summary>
public sealed class LicenseApiException : Exception
{
    public string Code { get; }
    public int Status { get; }
    public JsonElement Body { get; }

    /// <summary>
    /// The body defaults to an undefined JsonElement, so check its ValueKind before reading
    /// properties.
    /// </summary>
    public LicenseApiException(int status, string code, string message, JsonElement body = default) : base(message)
    {
        Status = status;
        Code = code;
        Body = body;
    }

    /// <summary>
    /// True for error codes that mean the license itself can't be used.
    /// </summary>
    public bool IsFinal => Code is "revoked" or "expired" or "deactivated"
        or "unknown_key" or "no_license" or "bad_token" or "token_expired";
}

public sealed record DeviceInfo(string Device_Id, string Device_Name, long Last_Seen);
/// <summary>
/// Expires_At is null for a licence with no end date. Accept stores that as 0.
/// </summary>
public sealed record LicenseView(string Id, string Plan, string Kind, long? Expires_At,
    int Max_Devices, string Key_Hint, string Status);
public sealed record ActivateResult(string Token, LicenseView License, long Server_Time);
public sealed record SessionResult(string Session, AccountView Account);
public sealed record AccountView(string Id, string? Display_Name);
