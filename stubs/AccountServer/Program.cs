// A stand-in for the account manager and the update server, so the launcher can be started and
// tried end to end on one machine. It is no part of the launcher: accounts live in memory and are
// gone when it stops, mail is "sent" by writing the link to the console, and passwords are kept
// as typed.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
int port = settings.GetValue("Port", 5080);
string root = $"http://127.0.0.1:{port}";
// Loopback only: the stand-in is for trying the launcher on this machine, never a public server.
builder.WebHost.UseUrls(root);
var app = builder.Build();

string updateFolder = Path.GetFullPath(settings.GetValue("UpdateFolder", "updates")!);
Directory.CreateDirectory(updateFolder);
string updateUrl = settings.GetValue("UpdateUrl", "") is { Length: > 0 } u ? u : root + "/updates";
string websiteUrl = settings.GetValue("WebsiteUrl", "") is { Length: > 0 } w ? w : root;
bool requireVerifiedEmail = settings.GetValue("RequireVerifiedEmail", false);

var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var sessions = new ConcurrentDictionary<string, Account>();
var verifications = new ConcurrentDictionary<string, Account>();

const string SessionExpired = "Your session has expired. Please sign in again.";
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);
Account? SessionOf(TokenRequest request) =>
    request.RefreshToken is { } token && sessions.TryGetValue(token, out var account) ? account : null;
IResult NewSession(Account account)
{
    string token = NewToken();
    sessions[token] = account;
    return Results.Json(new { refreshToken = token, username = account.Username, email = account.Email, emailVerified = account.Verified });
}
void SendVerificationMail(Account account)
{
    string code = NewToken();
    verifications[code] = account;
    Console.WriteLine($"Verification mail to {account.Email}: {root}/verify?code={code}");
}

app.MapGet("/api/config", () => Results.Json(new
{
    spacetimeUri = settings.GetValue("SpacetimeUri", "http://127.0.0.1:3000"),
    database = settings.GetValue("Database", "mmo-inventory"),
    updateUrl,
    websiteUrl,
    requireVerifiedEmail,
}));

app.MapPost("/api/register", (Credentials request) =>
{
    if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password)
        || string.IsNullOrWhiteSpace(request.Email))
        return Refuse(400, "Please fill in a username, a password and an email address.");
    var account = new Account(request.Username.Trim(), request.Password, request.Email.Trim());
    if (!accounts.TryAdd(account.Username, account))
        return Refuse(409, "That username is already taken.");
    SendVerificationMail(account);
    return Results.Json(new { });
});

app.MapPost("/api/login", (Credentials request) =>
    request.Username is { } name && accounts.TryGetValue(name.Trim(), out var account) && account.Password == request.Password
        ? NewSession(account)
        : Refuse(401, "Wrong username or password."));

// The used token is revoked, so each refresh token works once.
app.MapPost("/api/refresh", (TokenRequest request) =>
    request.RefreshToken is { } token && sessions.TryRemove(token, out var account)
        ? NewSession(account)
        : Refuse(401, SessionExpired));

app.MapPost("/api/resend-verification", (TokenRequest request) =>
{
    if (SessionOf(request) is not { } account) return Refuse(401, SessionExpired);
    SendVerificationMail(account);
    return Results.Json(new { });
});

app.MapPost("/api/logout", (TokenRequest request) =>
{
    if (request.RefreshToken is { } token) sessions.TryRemove(token, out _);
    return Results.Json(new { });
});

// Only the game saves a location, and the stand-in has none: every account is new, so both fields
// are left out.
app.MapPost("/api/last-location", (TokenRequest request) =>
    SessionOf(request) is not null ? Results.Json(new { }) : Refuse(401, SessionExpired));

app.MapPost("/api/launch-ticket", (TokenRequest request) =>
{
    if (SessionOf(request) is not { } account) return Refuse(401, SessionExpired);
    if (requireVerifiedEmail && !account.Verified)
        return Refuse(403, "Please verify your email address before playing.");
    // The game server would redeem it once; the stand-in only hands out a fresh one each time.
    return Results.Json(new { ticket = NewToken() });
});

app.MapGet("/verify", (string code) =>
{
    if (!verifications.TryRemove(code, out var account)) return Results.Text("This link is not valid.", statusCode: 404);
    account.Verified = true;
    return Results.Text($"The email address of {account.Username} is verified.");
});

app.MapGet("/forgot-password", () => Results.Text("Your password would be reset here."));

// Static files answer Range requests, which the launcher's resumable download relies on.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(updateFolder),
    RequestPath = "/updates",
    ServeUnknownFileTypes = true,
});

Console.WriteLine($"Account and update server stand-in on {root}, serving {updateFolder} at {updateUrl}");
app.Run();

sealed class Account(string username, string password, string email)
{
    public string Username { get; } = username;
    public string Password { get; } = password;
    public string Email { get; } = email;
    public bool Verified { get; set; }
}

record Credentials(string? Username, string? Password, string? Email);
record TokenRequest(string? RefreshToken);
