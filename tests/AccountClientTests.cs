/*
 * Tests AccountClient against a LoopbackServer whose answers are staged per path in answers before
 * each call. The handler parses every non-empty request body into received, keyed by path, so a
 * test can check both what the client read from a response and what it sent. A path with no canned
 * answer gets 404 with an empty body. xUnit builds a new instance for each test, so every test
 * gets its own server, client and dictionaries, and Dispose stops the server.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace Konigsturm.Launcher.Tests;

public sealed class AccountClientTests : IDisposable
{
    // The server's canned answer per path, and the JSON body each path was sent.
    private readonly Dictionary<string, (int Status, string Body)> answers = new();
    private readonly Dictionary<string, JsonElement> received = new();
    private readonly LoopbackServer server;
    private readonly AccountClient client;

    public AccountClientTests()
    {
        server = new LoopbackServer(async context =>
        {
            string path = context.Request.Url!.AbsolutePath;
            string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            // Clone keeps the element usable after the JsonDocument it came from is gone. A second
            // request to the same path overwrites the first one's body.
            if (body.Length > 0) received[path] = JsonDocument.Parse(body).RootElement.Clone();
            // Any path the test did not stage answers 404 with an empty body.
            var (status, answer) = answers.TryGetValue(path, out var canned) ? canned : (404, "");
            await LoopbackServer.WriteAsync(context, status, Encoding.UTF8.GetBytes(answer));
        });
        client = new AccountClient(server.Url + "/");
    }

    [Fact]
    public async Task SignInAndRefreshGiveTheSession()
    {
        answers["/api/login"] = (200, """{"refreshToken": "r1", "username": "Alice", "emailVerified": true}""");
        answers["/api/refresh"] = (200, """{"refreshToken": "r2", "username": "Alice", "email": "a@example.com"}""");

        AccountSession session = await client.LoginAsync("alice", "secret");
        AccountSession refreshed = await client.RefreshAsync("r1");

        // The login answer has no email, so the session's Email is null. The refresh answer has no
        // emailVerified, so it reads as false.
        Assert.Equal(new AccountSession("r1", "Alice", null, true), session);
        Assert.Equal("secret", received["/api/login"].GetProperty("password").GetString());
        Assert.Equal(new AccountSession("r2", "Alice", "a@example.com", false), refreshed);
        // Checks that the token passed to RefreshAsync is the one sent in the refreshToken field.
        Assert.Equal("r1", received["/api/refresh"].GetProperty("refreshToken").GetString());
    }

    [Fact]
    public async Task SignUpSendsUsernamePasswordAndEmail()
    {
        answers["/api/register"] = (200, "");

        await client.RegisterAsync("alice", "secret", "a@example.com");

        JsonElement sent = received["/api/register"];
        Assert.Equal("alice", sent.GetProperty("username").GetString());
        Assert.Equal("secret", sent.GetProperty("password").GetString());
        Assert.Equal("a@example.com", sent.GetProperty("email").GetString());
    }

    [Fact]
    public async Task LaunchTicketAndLastLocation()
    {
        answers["/api/launch-ticket"] = (200, """{"ticket": "t-123"}""");
        answers["/api/last-location"] = (200, """{"floor": 3, "zone": "Crypt"}""");

        Assert.Equal("t-123", await client.GetLaunchTicketAsync("r1"));
        // The staged answer {"floor": 3, "zone": "Crypt"} is expected to come back as the tuple
        // (3, "Crypt").
        Assert.Equal((3, "Crypt"), await client.GetLastLocationAsync("r1"));

        answers["/api/last-location"] = (200, "{}"); // a new account has no saved spot
        // With both fields absent, the location reads as floor 0 and an empty zone rather than
        // failing.
        Assert.Equal((0, ""), await client.GetLastLocationAsync("r1"));
    }

    [Fact]
    public async Task ServerConfigWithAndWithoutTheOptionalFields()
    {
        answers["/api/config"] = (200, """{"spacetimeUri": "https://st", "database": "db", "updateUrl": "https://up", "websiteUrl": "https://web", "requireVerifiedEmail": true}""");
        Assert.Equal(new ServerConfig("https://st", "db", "https://up", "https://web", true), await client.GetConfigAsync());

        answers["/api/config"] = (200, """{"spacetimeUri": "https://st", "database": "db", "updateUrl": "https://up"}""");
        // The second answer leaves out websiteUrl and requireVerifiedEmail, which are expected to
        // default to an empty string and false.
        Assert.Equal(new ServerConfig("https://st", "db", "https://up", "", false), await client.GetConfigAsync());
    }

    [Fact]
    public async Task RefusalsShowAPlayerFacingMessage()
    {
        answers["/api/login"] = (401, """{"error": "Wrong username or password."}""");
        // The 502 answer is HTML rather than JSON, so there is no error field to show. The
        // expected message is built from the status code instead.
        answers["/api/refresh"] = (502, "<html>Bad Gateway</html>");
        answers["/api/logout"] = (500, """{"error": "down"}""");

        var refused = await Assert.ThrowsAsync<AccountException>(() => client.LoginAsync("alice", "wrong"));
        Assert.Equal("Wrong username or password.", refused.Message);
        var proxy = await Assert.ThrowsAsync<AccountException>(() => client.RefreshAsync("r1"));
        Assert.Equal("Server error (502).", proxy.Message);
        await client.LogoutAsync("r1"); // signing out locally goes on regardless
        // The logout request still reached the server even though its 500 answer was not thrown.
        Assert.True(received.ContainsKey("/api/logout"));

        // FreePort closes the port again before returning, so connecting to it is refused, which
        // is how the unreachable case is made.
        var offline = new AccountClient($"http://127.0.0.1:{LoopbackServer.FreePort()}");
        var unreachable = await Assert.ThrowsAsync<AccountException>(() => offline.GetConfigAsync());
        Assert.Equal("Can't reach the account server. Check your connection.", unreachable.Message);
    }

    public void Dispose() => server.Dispose();
}
