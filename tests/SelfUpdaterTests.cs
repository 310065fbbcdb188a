/*
 * Runs SelfUpdater against a LoopbackServer that serves launcher.json, which describes version
 * 2.0.0, together with the new build it points to. The installed exe sits in a temp folder and
 * holds "launcher 1.0". UpdateFrom records each relaunch path and returns relaunchStarts, which
 * decides whether the swap stands or is undone. The tests check the files left in the folder
 * afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Konigsturm.Launcher.Tests;

public sealed class SelfUpdaterTests : IDisposable
{
    private static readonly byte[] NewBuild = Encoding.UTF8.GetBytes("launcher 2.0");

    // The update server's files by path.
    private readonly Dictionary<string, byte[]> served = new();
    private readonly LoopbackServer server;
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string exe;
    private readonly List<string> relaunched = new();

    public SelfUpdaterTests()
    {
        server = new LoopbackServer(context =>
            served.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out byte[]? body)
                ? LoopbackServer.WriteAsync(context, 200, body)
                : LoopbackServer.WriteAsync(context, 404, []));
        // The sha256 and size are computed from NewBuild itself, so the downloaded file passes its
        // check.
        served["launcher.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "2.0.0",
            file = "launcher/KonigsturmLauncher.exe",
            sha256 = Convert.ToHexString(SHA256.HashData(NewBuild)),
            size = NewBuild.Length,
        });
        served["launcher/KonigsturmLauncher.exe"] = NewBuild;
        exe = Path.Combine(folder, "KonigsturmLauncher.exe");
        File.WriteAllText(exe, "launcher 1.0");
    }

    /// <summary>
    /// The relaunch callback stands for starting the new exe. Returning false makes the updater
    /// roll the swap back.
    /// </summary>
    private Task<bool> UpdateFrom(string currentVersion, bool relaunchStarts) =>
        new SelfUpdater().UpdateIfNeededAsync(server.Url, currentVersion, exe, _ => { },
            path => { relaunched.Add(path); return relaunchStarts; }, CancellationToken.None);

    [Fact]
    public async Task ANewerVersionIsSwappedInAndRelaunched()
    {
        Assert.True(await UpdateFrom("1.0.0", relaunchStarts: true));

        Assert.Equal([exe], relaunched);
        Assert.Equal(NewBuild, File.ReadAllBytes(exe));
        // After a successful swap, the original is kept as .old until CleanUpOldVersion removes
        // it.
        Assert.Equal("launcher 1.0", File.ReadAllText(exe + ".old"));

        SelfUpdater.CleanUpOldVersion(exe);
        Assert.False(File.Exists(exe + ".old"));
    }

    [Fact]
    public async Task WhenTheNewLauncherDoesNotStartTheOriginalIsPutBack()
    {
        Assert.False(await UpdateFrom("1.0.0", relaunchStarts: false));

        Assert.Equal("launcher 1.0", File.ReadAllText(exe));
        // After a failed start, the downloaded build stays as .new while the original exe is
        // restored.
        Assert.Equal(NewBuild, File.ReadAllBytes(exe + ".new"));
        Assert.False(File.Exists(exe + ".old"));
    }

    [Fact]
    public async Task NoNewerVersionChangesNothing()
    {
        // An installed 2.0.0 is equal to the served version, so it does not count as older and
        // nothing is downloaded.
        Assert.False(await UpdateFrom("2.0.0", relaunchStarts: true));
        served.Remove("launcher.json");
        // Without launcher.json the server answers 404. The update then returns false instead of
        // throwing.
        Assert.False(await UpdateFrom("1.0.0", relaunchStarts: true));

        Assert.Empty(relaunched);
        // The folder holds only the exe, so no .new or .old file is left behind.
        Assert.Equal([exe], Directory.GetFiles(folder));
        Assert.Equal("launcher 1.0", File.ReadAllText(exe));
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(folder, recursive: true);
    }
}
