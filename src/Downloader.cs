using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Konigsturm.Launcher;

/// <summary>
/// Resumable, verified file download. Streams to a <c>.part</c> file, resuming with an HTTP <c>Range</c>
/// request when the server supports it; on a full file it verifies the SHA-256, retrying the whole attempt
/// (with backoff) on transient network failure.
/// </summary>
public static class Downloader
{
    private const int FlushEveryBytes = 1 << 20; // keep ~1 MB resumable on unclean exit
    private static readonly TimeSpan[] RetryDelays =
        { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Download <paramref name="url"/> to <paramref name="destination"/>, verifying <paramref name="expectedSha256"/>.
    /// <paramref name="onBytes"/> reports the *total* bytes written so far (including any resumed prefix).
    /// </summary>
    public static async Task DownloadAsync(HttpClient http, string url, string destination,
        long expectedSize, string expectedSha256, Action<long> onBytes, CancellationToken ct)
    {
        string part = destination + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        int attempt = 0;
        while (true)
        {
            try
            {
                await AttemptAsync(http, url, part, expectedSize, onBytes, ct);

                string actual = await HashFileAsync(part, ct);
                if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Deleting here means the next run downloads from zero instead of resuming
                    // onto bad bytes.
                    File.Delete(part); // corrupt — start this file over next time
                    throw new AccountException($"{Path.GetFileName(destination)} arrived corrupted - try again.");
                }
                File.Move(part, destination, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException
                                       && !ct.IsCancellationRequested)
            {
                if (attempt >= RetryDelays.Length)
                    throw new AccountException($"The download kept failing: {ex.Message} (the partial file is kept - run it again to resume).");
                await Task.Delay(RetryDelays[attempt], ct);
                attempt++;
            }
        }
    }

    private static async Task AttemptAsync(HttpClient http, string url, string part,
        long expectedSize, Action<long> onBytes, CancellationToken ct)
    {
        long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A partial longer than the expected size can't be resumed, so it is discarded.
        if (existing > expectedSize) { File.Delete(part); existing = 0; }   // nonsense partial
        // An expected size of 0 always downloads, so an empty file is still fetched and hashed.
        if (existing == expectedSize && expectedSize > 0) { onBytes(existing); return; } // fully downloaded already

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);

        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

        // The partial no longer lines up with the file (replaced on the server) — restart clean.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            File.Delete(part);
            throw new IOException("the partial file did not match; restarting");
        }

        if (!response.IsSuccessStatusCode)
            throw new AccountException($"Download failed ({(int)response.StatusCode}) for {url}.");

        // A server that ignores Range answers 200 with the whole file, so the part file is
        // recreated rather than appended to.
        bool resuming = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!resuming) existing = 0; // server sent the whole file — overwrite

        using var input = await response.Content.ReadAsStreamAsync(ct);
        // FileShare.Read lets the file be read while the download writes it.
        using var output = new FileStream(part, resuming ? FileMode.Append : FileMode.Create,
                                          FileAccess.Write, FileShare.Read);
        long total = existing;
        long sinceFlush = 0;
        onBytes(total);

        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            total += read;
            sinceFlush += read;
            // Periodic flushes bound the loss on a crash to about 1 MB of unwritten data.
            if (sinceFlush >= FlushEveryBytes) { await output.FlushAsync(ct); sinceFlush = 0; }
            onBytes(total);
        }
        await output.FlushAsync(ct);
    }

    /// <summary>Lowercase hex SHA-256 of a file.</summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        using var stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        // Lowercase hex, e.g. 64 characters; the comparison above ignores case anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
