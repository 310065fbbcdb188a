/*
 * Runs Updater against a LoopbackServer whose files and manifest.json are set up by Publish.
 * Requested paths are recorded in order, which shows exactly which files each update fetched. The
 * tests cover three cases: a fresh install followed by an incremental one, a hash mismatch that
 * must leave no version recorded, and an unreachable server.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Konigsturm.Launcher.Tests;

public sealed class UpdaterTests : IDisposable
{
    // The update server's files by path, and every path asked for, in order.
    private readonly Dictionary<string, byte[]> served = new();
    private readonly List<string> requested = new();
    private readonly LoopbackServer server;
    private readonly string installDirectory = Directory.CreateTempSubdirectory().FullName;
    private readonly Updater updater = new();

    public UpdaterTests()
    {
        server = new LoopbackServer(context =>
        {
            // Updater escapes each path segment, so "data/level one.pak" arrives as
            // "data/level%20one.pak". Unescaping it restores the dictionary key.
            string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            requested.Add(path); // LoopbackServer handles one request at a time
            return served.TryGetValue(path, out byte[]? body)
                ? LoopbackServer.WriteAsync(context, 200, body)
                : LoopbackServer.WriteAsync(context, 404, []);
        });
    }

    // Serves the files with a manifest.json listing them; listedBytes stands for what the
    // manifest claims, so a test can make it disagree with what is served.
    private void Publish(string version, Dictionary<string, string> files, Func<string, byte[]>? listedBytes = null)
    {
        foreach (var (path, text) in files) served[path] = Encoding.UTF8.GetBytes(text);
        var list = files.Keys.Select(path =>
        {
            // When listedBytes is given, the manifest's size and hash come from those bytes rather
            // than from the served ones.
            byte[] bytes = listedBytes?.Invoke(path) ?? served[path];
            return new { path, size = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
        });
        served["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { version, gameExe = "Game.exe", files = list });
    }

    private sealed class Recorder : IProgress<UpdateProgress>
    {
        public readonly List<UpdateProgress> Reports = new();
        public void Report(UpdateProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task InstallsIntoAnEmptyFolderThenDownloadsOnlyTheChangedFile()
    {
        var files = new Dictionary<string, string> { ["Game.exe"] = "exe v1", ["data/level one.pak"] = "level v1" };
        Publish("1.0", files);
        var progress = new Recorder();

        // This URL ends in a slash and the later call's does not. Updater trims a trailing slash,
        // so both forms give the same request paths.
        Manifest installed = await updater.UpdateAsync(server.Url + "/", installDirectory, progress, CancellationToken.None);

        Assert.Equal("1.0", installed.Version);
        Assert.Equal("1.0", Updater.InstalledVersion(installDirectory));
        Assert.Equal("level v1", File.ReadAllText(Path.Combine(installDirectory, "data", "level one.pak")));
        // The final report is always "Up to date." with a fraction of 1.
        Assert.Equal(1, progress.Reports[^1].Fraction);
        Assert.Contains(progress.Reports, p => p.Status.Contains("data/level one.pak"));

        files["data/level one.pak"] = "level v2";
        Publish("1.1", files);
        requested.Clear();

        await updater.UpdateAsync(server.Url, installDirectory, new Recorder(), CancellationToken.None);

        // Game.exe still matches its size and hash, so it is skipped. Only the manifest and the
        // changed level file are fetched.
        Assert.Equal(["manifest.json", "data/level one.pak"], requested);
        Assert.Equal("level v2", File.ReadAllText(Path.Combine(installDirectory, "data", "level one.pak")));
        Assert.Equal("1.1", Updater.InstalledVersion(installDirectory));
    }

    [Fact]
    public async Task AFileThatDoesNotMatchItsHashRecordsNoVersion()
    {
        // "tampered" and "original" are both 8 bytes, so the size check passes and only the
        // SHA-256 comparison rejects the download.
        Publish("1.0", new() { ["Game.exe"] = "tampered" }, _ => Encoding.UTF8.GetBytes("original"));

        await Assert.ThrowsAsync<AccountException>(
            () => updater.UpdateAsync(server.Url, installDirectory, new Recorder(), CancellationToken.None));

        // version.txt is written only after every file is in place, so the failed run records no
        // version.
        Assert.Null(Updater.InstalledVersion(installDirectory));
        Assert.False(File.Exists(Path.Combine(installDirectory, "Game.exe")));
    }

    [Fact]
    public async Task AnUnreachableUpdateServerGivesAnAccountException()
    {
        // A port taken from FreePort has no listener, so the connection fails and surfaces as an
        // AccountException.
        var ex = await Assert.ThrowsAsync<AccountException>(
            () => updater.FetchManifestAsync($"http://127.0.0.1:{LoopbackServer.FreePort()}", CancellationToken.None));
        Assert.Contains("update server", ex.Message);
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(installDirectory, recursive: true);
    }
}
