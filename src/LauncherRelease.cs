namespace Konigsturm.Launcher;

// The launcher's own launcher.json on the update server: the latest launcher version
// and where to download it.
public sealed class LauncherRelease
{
    public string Version { get; set; } = "";

    /// <summary>
    /// Relative to the update URL; each path segment is escaped separately when the URL is built.
    /// </summary>
    public string File { get; set; } = "launcher/KonigsturmLauncher.exe";

    public string Sha256 { get; set; } = "";

    /// <summary>
    /// Also the divisor for the percent shown; zero is clamped to 1.
    /// </summary>
    public long Size { get; set; }
}
