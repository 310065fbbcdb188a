using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Konigsturm.Launcher;

// Installs and updates the GAME from manifest.json on the update server; the launcher's
// own exe is SelfUpdater's job. Each file is checked against the manifest's size and
// SHA-256, so only missing or changed files are downloaded.
public sealed class Updater
{
    // Written into the install directory only once every file of a version is in place,
    // so a half-finished install never reads as installed.
    private const string VersionFileName = "version.txt";

    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static string? InstalledVersion(string installDirectory)
    {
        string path = Path.Combine(installDirectory, VersionFileName);
        string version = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        return version.Length > 0 ? version : null;
    }

    // Every failure becomes an AccountException, the only error MainWindow shows; a cancel
    // by the caller's own token still propagates.
    public async Task<Manifest> FetchManifestAsync(string updateUrl, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await http.GetAsync($"{updateUrl.TrimEnd('/')}/manifest.json", ct);
            if (!response.IsSuccessStatusCode)
                throw new AccountException($"The update server has no game build ({(int)response.StatusCode}).");

            string json = await response.Content.ReadAsStringAsync(ct);
            // Case-insensitive so lower-case JSON keys map onto the PascalCase properties.
            return JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? throw new JsonException();
        }
        catch (HttpRequestException)
        {
            throw new AccountException("Can't reach the update server. Check your connection.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new AccountException("The update server took too long to answer.");
        }
        catch (JsonException)
        {
            throw new AccountException("The update server sent an unreadable game manifest.");
        }
    }

    public async Task<Manifest> UpdateAsync(string updateUrl, string installDirectory,
        IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        Manifest manifest = await FetchManifestAsync(updateUrl, ct);
        string baseUrl = updateUrl.TrimEnd('/');
        double totalBytes = Math.Max(1, manifest.Files.Sum(f => f.Size));
        long doneBytes = 0;

        foreach (ManifestFile file in manifest.Files)
        {
            string target = Path.Combine(installDirectory, file.Path);
            long before = doneBytes;
            progress.Report(new UpdateProgress($"Checking {file.Path}...", before / totalBytes));

            bool current = File.Exists(target) && new FileInfo(target).Length == file.Size
                && string.Equals(await Downloader.HashFileAsync(target, ct), file.Sha256, StringComparison.OrdinalIgnoreCase);
            if (!current)
            {
                string url = $"{baseUrl}/{string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString))}";
                await Downloader.DownloadAsync(http, url, target, file.Size, file.Sha256,
                    bytes => progress.Report(new UpdateProgress($"Downloading {file.Path}...", (before + bytes) / totalBytes)),
                    ct);
            }
            doneBytes += file.Size;
        }

        Directory.CreateDirectory(installDirectory);
        File.WriteAllText(Path.Combine(installDirectory, VersionFileName), manifest.Version);
        progress.Report(new UpdateProgress("Up to date.", 1));
        return manifest;
    }
}
