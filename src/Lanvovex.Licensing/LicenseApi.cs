using System.Net.Http.Json;
using System.Text.Json;

namespace Lanvovex.Licensing;

/// <summary>
/// Property names with underscores still bind to snake_case JSON such as "poll_secret" and
/// "expires_in", because Json matches names case-insensitively.
/// </summary>
public sealed record PairStart(string Code, string Poll_Secret, string Url, int Expires_In, int Interval);

/// <summary>Client for the license server's HTTP API.</summary>
public sealed class LicenseApi : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// WhenWritingNull drops null members from request bodies, so a null key or session-less
    /// activate sends no "key" field at all.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    public LicenseApi(string? baseUrl = null, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = new Uri(baseUrl ?? LicenseConfig.ApiBase);
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Lanvovex");
    }

    public string BaseUrl => _http.BaseAddress!.ToString().TrimEnd('/');

    public Task<ActivateResult> ActivateAsync(string deviceId, string deviceName, string appVersion, string? key,
        string? session, CancellationToken ct = default)
        => Post<ActivateResult>("/v1/license/activate",
            new { device_id = deviceId, device_name = deviceName, app_version = appVersion, key }, session, ct);

    public Task<ActivateResult> RefreshAsync(string token, string deviceId, string appVersion, CancellationToken ct = default)
        => Post<ActivateResult>("/v1/license/refresh", new { token, device_id = deviceId, app_version = appVersion }, null, ct);

    /// <summary>
    /// The response is read as JSON only so that failures surface as LicenseApiException. Its
    /// content is discarded.
    /// </summary>
    public async Task DeactivateAsync(string deviceId, string? key, string? session, CancellationToken ct = default)
        => await Post<JsonElement>("/v1/license/deactivate", new { device_id = deviceId, key }, session, ct);

    /// <summary>Exchanges a sign-in grant and its verifier for a session.</summary>
    public Task<SessionResult> ExchangeGrantAsync(string grant, string verifier, CancellationToken ct = default)
        => Post<SessionResult>("/v1/auth/token", new { grant, verifier }, null, ct);

    public Task<PairStart> PairStartAsync(CancellationToken ct = default)
        => Post<PairStart>("/v1/pair/start", new { }, null, ct);

    public Task<JsonElement> PairPollAsync(string code, string pollSecret, CancellationToken ct = default)
        => Post<JsonElement>("/v1/pair/poll", new { code, poll_secret = pollSecret }, null, ct);

    public Task<JsonElement> RedeemAsync(string key, string? session, CancellationToken ct = default)
        => Post<JsonElement>("/v1/license/redeem", new { key }, session, ct);

    public async Task<JsonElement> AccountAsync(string session, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/v1/account");
        req.Headers.Authorization = new("Bearer", session);
        return await Send<JsonElement>(req, ct);
    }

    /// <summary>POST /v1/pro/manifest: the signed bundle index.</summary>
    public Task<string> ProManifestAsync(string token, string deviceId, CancellationToken ct = default)
        => PostText("/v1/pro/manifest", new { token, device_id = deviceId }, ct);

    public Task<string> ProPresetsAsync(string token, string deviceId, CancellationToken ct = default)
        => PostText("/v1/pro/presets", new { token, device_id = deviceId }, ct);

    /// <summary>
    /// The body is returned as raw bytes, not as JSON.
    /// </summary>
    public async Task<byte[]> ProDownloadAsync(string token, string deviceId, string file, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/v1/pro/download")
        {
            Content = JsonContent.Create(new { token, device_id = deviceId, file })
        };
        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
            throw await ToException(res);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    private async Task<string> PostText(string path, object body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
            throw await ToException(res);
        return await res.Content.ReadAsStringAsync(ct);
    }

    private async Task<T> Post<T>(string path, object body, string? session, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: Json) };
        // Without a session no Authorization header is sent.
        if (session is not null)
            req.Headers.Authorization = new("Bearer", session);
        return await Send<T>(req, ct);
    }

    private async Task<T> Send<T>(HttpRequestMessage req, CancellationToken ct)
    {
        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
            throw await ToException(res);
        try
        {
            // A literal JSON null body becomes "Empty response". An empty or unparseable success
            // body becomes bad_response, carrying the success status code.
            return await res.Content.ReadFromJsonAsync<T>(Json, ct)
                   ?? throw new LicenseApiException((int)res.StatusCode, "bad_response", "Empty response");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new LicenseApiException((int)res.StatusCode, "bad_response",
                "The server sent an answer Lanvovex could not read.");
        }
    }

    /// <summary>
    /// A non-JSON error body, such as an HTML proxy page, maps to code "http_502" for a 502. A JSON
    /// body without "error" maps to code "error". The message falls back to the code.
    /// </summary>
    private static async Task<LicenseApiException> ToException(HttpResponseMessage res)
    {
        try
        {
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // The root is cloned because doc is disposed on return, and the exception keeps the
            // element.
            var root = doc.RootElement.Clone();
            var code = root.TryGetProperty("error", out var err) ? err.GetString() ?? "error" : "error";
            var msg = root.TryGetProperty("message", out var m) ? m.GetString() ?? code : code;
            return new LicenseApiException((int)res.StatusCode, code, msg, root);
        }
        catch (JsonException)
        {
            return new LicenseApiException((int)res.StatusCode, "http_" + (int)res.StatusCode, "Server error");
        }
    }

    /// <summary>
    /// This also disposes any handler passed to the constructor, because HttpClient owns it by
    /// default.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
