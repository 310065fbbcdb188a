using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Konigsturm.Launcher;

/// <summary>The account server's public, non-secret settings (from <c>GET /api/config</c>).</summary>
public sealed record ServerConfig(string SpacetimeUri, string Database, string UpdateUrl, string WebsiteUrl, bool RequireVerifiedEmail);

/// <summary>A signed-in account's result: the refresh token for the next session plus the session extras.</summary>
public sealed record AccountSession(string RefreshToken, string Username, string? Email, bool EmailVerified);

/// <summary>
/// Thin async client for the account manager's JSON endpoints — register, login, refresh, resend,
/// logout, and the game's launch-ticket handshake. Every failure surfaces as an
/// <see cref="AccountException"/> carrying a player-facing message.
/// </summary>
public sealed class AccountClient
{
    /// <summary>
    /// One client per instance; the 15-second timeout applies to every endpoint, including waiting
    /// for the response body.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string baseUrl;

    /// <summary>
    /// Trailing slashes are dropped so each "/api/..." path joins with exactly one slash.
    /// </summary>
    public AccountClient(string baseUrl) => this.baseUrl = baseUrl.TrimEnd('/');
    public string BaseUrl => baseUrl;

    public async Task<ServerConfig> GetConfigAsync(CancellationToken ct = default)
    {
        var doc = await SendAsync(HttpMethod.Get, "/api/config", null, ct);
        return new ServerConfig(
            doc.GetProperty("spacetimeUri").GetString()!,
            doc.GetProperty("database").GetString()!,
            doc.GetProperty("updateUrl").GetString()!,
            doc.TryGetProperty("websiteUrl", out var website) ? website.GetString() ?? "" : "",
            doc.TryGetProperty("requireVerifiedEmail", out var rve) && rve.GetBoolean());
    }

    public async Task RegisterAsync(string username, string password, string email, CancellationToken ct = default)
        => await SendAsync(HttpMethod.Post, "/api/register", new { username, password, email }, ct);

    public async Task<AccountSession> LoginAsync(string username, string password, CancellationToken ct = default)
        => ReadSession(await SendAsync(HttpMethod.Post, "/api/login", new { username, password }, ct));

    public async Task<AccountSession> RefreshAsync(string refreshToken, CancellationToken ct = default)
        => ReadSession(await SendAsync(HttpMethod.Post, "/api/refresh", new { refreshToken }, ct));

    public async Task ResendVerificationAsync(string refreshToken, CancellationToken ct = default)
        => await SendAsync(HttpMethod.Post, "/api/resend-verification", new { refreshToken }, ct);

    private static AccountSession ReadSession(JsonElement doc) => new(
        doc.GetProperty("refreshToken").GetString()!,
        doc.GetProperty("username").GetString()!,
        doc.TryGetProperty("email", out var em) && em.ValueKind == JsonValueKind.String ? em.GetString() : null,
        doc.TryGetProperty("emailVerified", out var v) && v.GetBoolean());

    /// <summary>Best-effort session revocation; network errors are swallowed (account is signed out locally regardless).</summary>
    public async Task LogoutAsync(string refreshToken, CancellationToken ct = default)
    {
        // Only AccountException is swallowed; a caller's cancellation still propagates.
        try { await SendAsync(HttpMethod.Post, "/api/logout", new { refreshToken }, ct); }
        catch (AccountException) { /* ignore */ }
    }

    /// <summary>The account's saved spot as (floor, zone) — (0, "") on a fresh account.</summary>
    public async Task<(int Floor, string Zone)> GetLastLocationAsync(string refreshToken, CancellationToken ct = default)
    {
        var doc = await SendAsync(HttpMethod.Post, "/api/last-location", new { refreshToken }, ct);
        // A fresh account may omit either field, giving (0, "").
        return (doc.TryGetProperty("floor", out var f) ? f.GetInt32() : 0,
                doc.TryGetProperty("zone", out var z) ? z.GetString() ?? "" : "");
    }

    /// <summary>Redeem the refresh token for a single-use ticket the game passes as <c>--login-ticket</c>.</summary>
    public async Task<string> GetLaunchTicketAsync(string refreshToken, CancellationToken ct = default)
    {
        var doc = await SendAsync(HttpMethod.Post, "/api/launch-ticket", new { refreshToken }, ct);
        return doc.GetProperty("ticket").GetString()!;
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(method, baseUrl + path);
            if (body is not null) request.Content = JsonContent.Create(body);
            using var response = await http.SendAsync(request, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);

            JsonElement doc = default;
            // An empty body parses as "{}" so callers always get an object; Clone keeps the
            // element valid after the parsed document is released.
            try { doc = JsonDocument.Parse(raw.Length == 0 ? "{}" : raw).RootElement.Clone(); }
            catch (JsonException) { /* non-JSON body (e.g. a proxy error page) — handled below */ }

            if (!response.IsSuccessStatusCode)
            {
                // The server's "error" text is shown only when the body was a JSON object;
                // otherwise the player sees the status code, e.g. "Server error (502)."
                string reason = doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("error", out var er)
                    ? er.GetString() ?? "Request failed."
                    : $"Server error ({(int)response.StatusCode}).";
                throw new AccountException(reason);
            }
            // A success status with a non-JSON body (e.g. a network sign-in page) never came from
            // the account server, so it is neither a result nor something to read fields from.
            if (doc.ValueKind == JsonValueKind.Undefined)
                throw new AccountException("The account server's answer couldn't be read.");
            return doc;
        }
        catch (HttpRequestException)
        {
            throw new AccountException("Can't reach the account server. Check your connection.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new AccountException("The account server took too long to answer.");
        }
    }
}
