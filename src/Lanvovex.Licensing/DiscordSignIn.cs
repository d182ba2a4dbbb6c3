/*
 * Signs a user in through the licensing website by one of two flows, each ending in a
 * SessionResult. LoopbackAsync listens on a local port and opens the browser at the API's start
 * URL with that port, a random state and a SHA-256 challenge. It accepts connections until
 * HandleRequest returns a grant whose state matches, then exchanges grant and verifier through the
 * API. PairAsync instead shows a code and URL, then polls the API until approval or expiry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvovex.Licensing;

public static class DiscordSignIn
{
    /// <summary>
    /// Loopback PKCE: listen on 127.0.0.1:0, point the browser at start with our port, receive
    /// the grant on /callback, exchange it for a session. 3 minutes to get through the website.
    /// </summary>
    public static async Task<SessionResult> LoopbackAsync(LicenseApi api, CancellationToken ct)
    {
        // 32 random bytes encode to 43 characters. Only the verifier's SHA-256 challenge goes into
        // the browser URL; the verifier itself is sent later with the grant exchange.
        var verifier = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // A callback whose state differs from this value yields no grant.
        var state = Base64Url.Encode(RandomNumberGenerator.GetBytes(16));

        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint once the
        // listener has started.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Process.Start(new ProcessStartInfo(
                $"{api.BaseUrl}/v1/auth/discord/start?flow=loopback&port={port}&state={state}&challenge={challenge}")
            { UseShellExecute = true });

            // Linked to the caller's token, so either caller cancellation or the 3-minute limit
            // ends the accept loop with an OperationCanceledException thrown out of this method.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(3));

            string? grant = null;
            while (grant is null)
            {
                // Stray connections, such as a favicon request or a callback with the wrong state,
                // return null and the loop keeps accepting.
                using var client = await listener.AcceptTcpClientAsync(timeout.Token);
                using var perClient = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
                // A client that stalls for 5 seconds is dropped without ending the loop; once the
                // overall timeout has fired, the exception filter lets cancellation propagate.
                perClient.CancelAfter(TimeSpan.FromSeconds(5));
                try { grant = await HandleRequest(client, state, perClient.Token); }
                catch (OperationCanceledException) when (!timeout.IsCancellationRequested) { }
                catch (Exception e) when (e is IOException or SocketException) { }
            }
            // Uses the caller's token rather than the timeout source, so the 3-minute limit does
            // not cover the exchange.
            return await api.ExchangeGrantAsync(grant, verifier, ct);
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Pairing-code flow: shows the code and URL, then polls until the code is approved or expires.
    /// </summary>
    public static async Task<SessionResult> PairAsync(LicenseApi api, Action<string, string> show, CancellationToken ct)
    {
        var start = await api.PairStartAsync(ct);
        show(start.Code, start.Url);
        // A failed browser launch is ignored because the code and URL were already passed to show.
        try { Process.Start(new ProcessStartInfo(start.Url) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }

        var deadline = DateTime.UtcNow.AddSeconds(start.Expires_In);
        while (DateTime.UtcNow < deadline)
        {
            // The wait comes before each poll and is never shorter than 2 seconds, even if
            // Interval is 0.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, start.Interval)), ct);
            var result = await api.PairPollAsync(start.Code, start.Poll_Secret, ct);
            // A missing status or any value other than "approved" means keep polling.
            if (result.TryGetProperty("status", out var status) && status.GetString() == "approved")
            {
                var session = result.GetProperty("session").GetString()!;
                var account = result.GetProperty("account");
                return new SessionResult(
                    session,
                    new AccountView(account.GetProperty("id").GetString()!,
                        account.TryGetProperty("display_name", out var n) ? n.GetString() : null));
            }
        }
        throw new TimeoutException("The pairing code expired.");
    }

    private static async Task<string?> HandleRequest(TcpClient client, string expectedState, CancellationToken ct)
    {
        var stream = client.GetStream();
        var buffer = new byte[4096];
        // Reads at most 4096 bytes in one read. Only the request line is parsed, e.g. "GET
        // /callback?grant=abc&state=xyz HTTP/1.1" splits into method, target and version; an empty
        // read gives one element and fails the check below.
        var read = await stream.ReadAsync(buffer, ct);
        var request = Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n")[0].Split(' ');

        string? grant = null;
        var ok = false;
        if (request.Length >= 2 && request[1].StartsWith("/callback", StringComparison.Ordinal))
        {
            var q = request[1].IndexOf('?');
            var query = q >= 0 ? request[1][(q + 1)..] : "";
            string? g = null, s = null;
            // For "grant=abc&state=xyz" this gives g="abc" and s="xyz". Pairs without '=' are
            // skipped, and a repeated key overwrites the earlier value.
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                if (kv.Length == 2)
                {
                    if (kv[0] == "grant") g = Uri.UnescapeDataString(kv[1]);
                    else if (kv[0] == "state") s = Uri.UnescapeDataString(kv[1]);
                }
            }
            // A missing grant or state, or a state mismatch, leaves grant null and ok false.
            if (g is not null && s is not null &&
                CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(s), Encoding.UTF8.GetBytes(expectedState)))
            {
                grant = g;
                ok = true;
            }
        }

        // Both outcomes answer 200 with a small page; only the wording differs.
        var body = ok
            ? "<html><body style='background:#0B0B0C;color:#E8E6E1;font-family:Consolas,monospace;padding:48px'>" +
              "<h2>signed in</h2><p>you can close this tab and go back to Lanvovex.</p></body></html>"
            : "<html><body style='background:#0B0B0C;color:#E8E6E1;font-family:Consolas,monospace;padding:48px'>" +
              "<h2>nothing to do here</h2></body></html>";
        var bytes = Encoding.UTF8.GetBytes(body);
        // Content-Length is the UTF-8 byte count of the body, and Connection: close tells the
        // browser not to reuse the socket.
        var header = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(bytes, ct);
        return grant;
    }
}
