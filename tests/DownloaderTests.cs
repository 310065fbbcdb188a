using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Konigsturm.Launcher.Tests;

public sealed class DownloaderTests : IDisposable
{
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("0123456789 the whole game file");

    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    // A .part file holds the first ten bytes; the server answers the Range request with the given
    // status and a request without Range with the whole file.
    [Theory]
    [InlineData(206)] // resumed from the part's length
    [InlineData(200)] // the server ignored Range: rewritten from the start
    [InlineData(416)] // the part no longer lines up: started over
    public async Task APartFileIsResumedOrStartedOverAsTheServerAnswers(int rangeAnswer)
    {
        var ranges = new List<string>();
        using var server = new LoopbackServer(context =>
        {
            string? range = context.Request.Headers["Range"];
            ranges.Add(range ?? "");
            return (range, rangeAnswer) switch
            {
                (null, _) or (_, 200) => LoopbackServer.WriteAsync(context, 200, Content),
                (_, 206) => LoopbackServer.WriteAsync(context, 206, Content[10..]),
                _ => LoopbackServer.WriteAsync(context, rangeAnswer, []),
            };
        });
        string destination = Path.Combine(folder, "Game.exe");
        File.WriteAllBytes(destination + ".part", Content[..10]);

        using var http = new HttpClient();
        await Downloader.DownloadAsync(http, server.Url + "/Game.exe", destination, Content.Length,
            Convert.ToHexString(SHA256.HashData(Content)), _ => { }, CancellationToken.None);

        Assert.Equal(rangeAnswer == 416 ? ["bytes=10-", ""] : ["bytes=10-"], ranges);
        Assert.Equal(Content, File.ReadAllBytes(destination));
        Assert.False(File.Exists(destination + ".part"));
    }

    public void Dispose() => Directory.Delete(folder, recursive: true);
}
