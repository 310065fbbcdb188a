using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace Konigsturm.Launcher;

// Updates the launcher BINARY itself (this exe) from launcher.json on the update server -
// no account token involved. The game's own Updater checks manifest.json; this is a
// completely separate file.
//
// Swap trick: Windows lets a RUNNING executable's file be RENAMED (the process keeps running
// happily from its now-renamed path) but keeps it locked against anything that'd destroy
// it - overwrite, replace, delete. So:
//   1. download the new launcher to a sibling "<exe>.new" first (the running file untouched)
//   2. rename the running exe to "<exe>.old" (allowed, the process keeps running from .old)
//   3. move "<exe>.new" into the now-vacant real name, then start it and exit - which is
//      what actually releases this process's lock on "<exe>.old" too.
// "<exe>.old" gets cleaned up on the NEXT launcher start (MainWindow's constructor), which
// can finally delete it once this process is actually gone.
public sealed class SelfUpdater
{
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    // Where this exe lives right now - null if the process path can't be determined
    // or the process is not the launcher exe itself.
    public static string? RunningExecutable()
    {
        string? exePath = Environment.ProcessPath;
        if (exePath is null) return null;

        // Only the launcher's own exe; everything else (dotnet.exe mid-debug, an
        // unrelated exe) is left alone.
        return Path.GetFileName(exePath).StartsWith("KonigsturmLauncher", StringComparison.OrdinalIgnoreCase)
            ? exePath : null;
    }

    // Called at the start of every launch: removes the .old exe a PREVIOUS self-update
    // left behind (the process that needed it is gone by now, so the lock is released).
    public static void CleanUpOldVersion(string? exePath = null)
    {
        exePath ??= RunningExecutable();
        if (exePath is null)
            return;

        try
        {
            if (File.Exists(exePath + ".old"))
                File.Delete(exePath + ".old");
        }
        catch { /* still locked or already gone: harmless, tried again next launch */ }
    }

    // Downloads, swaps in, and starts the new exe. Returns true ONLY when the swap
    // committed AND the new launcher was started - the caller should then NOT continue
    // in this process. Every other path returns false:
    //   - the server serves no launcher.json: returns false quietly
    //   - already up to date: false, nothing changed
    //   - a network failure or unreadable reply: false, exe unchanged
    //   - the new exe won't start: the swap is put BACK the way it was, and the
    //     caller gets false to carry on with this exe
    //
    // status gets the download progress so the window can show it.
    public async Task<bool> UpdateIfNeededAsync(
        string updateUrl, string currentVersion, string exePath,
        Action<string> status, Func<string, bool> relaunch,
        CancellationToken ct)
    {
        string baseUrl = updateUrl.TrimEnd('/');
        LauncherRelease? release;

        try
        {
            using HttpResponseMessage response = await http.GetAsync($"{baseUrl}/launcher.json", ct);
            // Non-success HTTP: no launcher info on the server, not a failure.
            if (!response.IsSuccessStatusCode)
                return false;

            string json = await response.Content.ReadAsStringAsync(ct);
            // Case-insensitive so lower-case JSON keys map onto the PascalCase properties.
            release = JsonSerializer.Deserialize<LauncherRelease>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        // No internet, a timeout or a broken reply: leave the exe untouched.
        catch (Exception ex) when (
            (ex is HttpRequestException or JsonException or TaskCanceledException)
            && !ct.IsCancellationRequested)
        {
            return false;
        }

        // No version line, or one that's not a version at all: cannot reason about
        // whether this is an update or a downgrade, so leave the exe untouched.
        if (release is null
            || !Version.TryParse(release.Version, out Version? remote)
            || !Version.TryParse(currentVersion, out Version? current)
            || remote <= current)
        {
            return false;
        }

        string newPath = exePath + ".new";
        string oldPath = exePath + ".old";

        status("Updating the launcher to " + release.Version + "...");
        string downloadUrl = $"{baseUrl}/{string.Join("/", release.File.Split('/').Select(Uri.EscapeDataString))}";

        // Download to the sibling ".new" path ONLY - nothing renamed or replaced yet, so a
        // failure here (or a cancel) leaves the running exe untouched.
        await Downloader.DownloadAsync(http, downloadUrl, newPath, release.Size, release.Sha256,
            bytes => status($"Updating the launcher to {release.Version} ({bytes * 100 / Math.Max(1, release.Size)}%)"),
            ct);

        // Swap: see the class-level comment for why this particular order works at all.
        if (File.Exists(oldPath)) File.Delete(oldPath);
        File.Move(exePath, oldPath);

        try
        {
            File.Move(newPath, exePath);
        }
        catch (Exception)
        {
            // Couldn't put the new exe in place: undo the first rename so again this
            // process is exactly as it started, and let the caller carry on normally.
            File.Move(oldPath, exePath, overwrite: true);
            // Rethrown IOException is caught by MainWindow, which shows it and carries on with
            // this exe.
            throw;
        }

        // Only after the new file sits under the real name is it started, so it runs from the
        // expected path.
        if (relaunch(exePath))
            return true;

        // Put the swapped exe back: the running process is the old launcher
        // either way, so it finishes as if no update happened.
        try
        {
            // Keeps the new build as .new, then restores the original name for the running exe.
            File.Move(exePath, newPath, overwrite: true);
            File.Move(oldPath, exePath, overwrite: true);
        }
        catch { /* best effort - the running copy carries on */ }
        return false;
    }

    // True if the new process actually started - only then has this process any reason to
    // shut down; if it silently fails to launch (path/permissions), the caller falls back
    // to the launcher already running rather than leaving nothing on screen at all.
    public static bool StartExecutable(string exePath)
    {
        try
        {
            // UseShellExecute false starts the exe directly by path.
            return Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false }) is not null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
