using System.IO;
using System.Text.Json;

namespace Konigsturm.Launcher;

/// <summary>
/// The tiny local launcher.json — where the account server lives and where the game goes. Kept
/// user-editable plain JSON.
/// </summary>
public sealed class LauncherConfig
{
    /// <summary>AppData\Local\Konigsturm.</summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Konigsturm");

    private static string FilePath => Path.Combine(DataDirectory, "launcher.json");

    /// <summary>Public account-manager base url.</summary>
    public string AccountServerUrl { get; set; } = "https://accounts.game.example";
    /// <summary>Empty = <see cref="DataDirectory"/>\game.</summary>
    public string InstallDirectory { get; set; } = "";
    public string Target { get; set; } = "Local";
    public bool ShowServerSwitch { get; set; } = true;
    public string LocalUri { get; set; } = "https://spacetime.game.example";
    public string LocalDatabase { get; set; } = "mmo-inventory";
    public string MaincloudUri { get; set; } = "https://maincloud.spacetimedb.com";
    public string MaincloudDatabase { get; set; } = "mmo-inventory";

    public static LauncherConfig Load()
    {
        // The folder must exist before Save writes launcher.json into it.
        Directory.CreateDirectory(DataDirectory);
        LauncherConfig config;
        try
        {
            config = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(FilePath)) ?? new LauncherConfig()
                : new LauncherConfig();
        }
        catch { config = new LauncherConfig(); } // corrupt file → defaults, then rewritten below

        // A blank install directory resolves to DataDirectory\game, so callers never see an empty
        // path.
        if (string.IsNullOrWhiteSpace(config.InstallDirectory))
            config.InstallDirectory = Path.Combine(DataDirectory, "game");
        // Saving on every load creates the file on first run and writes any newly added settings
        // with their defaults.
        config.Save(); // ensure the file exists / normalize it
        return config;
    }

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
