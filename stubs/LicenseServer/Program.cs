// STAND-IN for the Lanvovex licence server (LicenseConfig.ApiBase) and its Discord sign-in, which
// can't be had here. It refuses every licence request: no key, token or manifest is ever issued.
// The sign-in is bookkeeping only: a PKCE grant for the loopback redirect, and pairing codes that are
// approved when their page is opened (where a person would sign in with Discord).
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

LicenseServer.Build(args).Run();

public static class LicenseServer
{
    sealed record Pairing(string PollSecret, DateTime Expires) { public string? Session { get; set; } }

    public static WebApplication Build(params string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var grants = new ConcurrentDictionary<string, string>();      // grant -> PKCE challenge
        var pairings = new ConcurrentDictionary<string, Pairing>();   // code -> pairing
        var accounts = new ConcurrentDictionary<string, (string Id, string Name)>(); // session -> account

        static IResult Refuse(string code, string message, int status = 403) =>
            Results.Json(new { error = code, message }, statusCode: status);
        static string NewId(int bytes = 24) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));
        string NewSession()
        {
            var session = NewId();
            accounts[session] = ("discord-" + NewId(6), "Discord user");
            return session;
        }
        object AccountOf(string session) => new { id = accounts[session].Id, display_name = accounts[session].Name };

        app.MapPost("/v1/license/activate", (JsonElement body) =>
            body.TryGetProperty("key", out var key) && key.GetString() is { Length: > 0 }
                ? Refuse("unknown_key", "This licence key is not known.", 404)
                : Refuse("no_license", "This account has no licence."));
        app.MapPost("/v1/license/refresh", () => Refuse("bad_token", "This token is not valid."));
        app.MapPost("/v1/license/deactivate", () => Refuse("no_license", "No licence is active on this PC."));
        app.MapPost("/v1/license/redeem", () => Refuse("unknown_key", "This licence key is not known.", 404));
        foreach (var path in new[] { "/v1/pro/manifest", "/v1/pro/presets", "/v1/pro/download" })
            app.MapPost(path, () => Refuse("no_license", "No Pro plan."));

        app.MapGet("/v1/auth/discord/start", (string flow, int port, string state, string challenge) =>
        {
            if (flow != "loopback") return Refuse("bad_flow", "Only the loopback flow is known.", 400);
            var grant = NewId();
            grants[grant] = challenge;
            return Results.Redirect($"http://127.0.0.1:{port}/callback?grant={grant}&state={Uri.EscapeDataString(state)}");
        });
        app.MapPost("/v1/auth/token", (JsonElement body) =>
        {
            var grant = body.TryGetProperty("grant", out var g) ? g.GetString() ?? "" : "";
            var verifier = body.TryGetProperty("verifier", out var v) ? v.GetString() ?? "" : "";
            var hash = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            if (!grants.TryRemove(grant, out var challenge) || challenge != hash)
                return Refuse("bad_grant", "This sign-in grant is unknown or its verifier does not match.", 400);
            var session = NewSession();
            return Results.Json(new { session, account = AccountOf(session) });
        });

        app.MapPost("/v1/pair/start", (HttpRequest req) =>
        {
            var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
            var pairing = pairings[code] = new Pairing(NewId(), DateTime.UtcNow.AddMinutes(5));
            return Results.Json(new
            {
                code, poll_secret = pairing.PollSecret, url = $"{req.Scheme}://{req.Host}/pair/{code}",
                expires_in = 300, interval = 2,
            });
        });
        app.MapGet("/pair/{code}", (string code) =>
        {
            if (!pairings.TryGetValue(code, out var p) || p.Expires < DateTime.UtcNow)
                return Results.Content("<html><body><h2>This code is unknown or has expired.</h2></body></html>", "text/html", statusCode: 404);
            p.Session ??= NewSession();
            return Results.Content("<html><body><h2>Signed in. Go back to Lanvovex.</h2></body></html>", "text/html");
        });
        app.MapPost("/v1/pair/poll", (JsonElement body) =>
        {
            var code = body.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            var secret = body.TryGetProperty("poll_secret", out var s) ? s.GetString() : null;
            if (!pairings.TryGetValue(code, out var p) || p.PollSecret != secret || p.Expires < DateTime.UtcNow)
                return Refuse("bad_pair", "This pairing code is unknown or has expired.");
            if (p.Session is null) return Results.Json(new { status = "pending" });
            pairings.TryRemove(code, out _);
            return Results.Json(new { status = "approved", session = p.Session, account = AccountOf(p.Session) });
        });

        app.MapGet("/v1/account", (HttpRequest req) =>
        {
            var auth = req.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ") && accounts.TryGetValue(auth[7..], out var a)
                ? Results.Json(new { id = a.Id, display_name = a.Name, licenses = Array.Empty<object>() })
                : Refuse("bad_session", "Sign in again.", 401);
        });
        return app;
    }
}
