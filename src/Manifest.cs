namespace Konigsturm.Launcher;

// The game's manifest.json on the update server: the current version, the exe to
// start, and every file of the build.
public sealed class Manifest
{
    public string Version { get; set; } = "";

    /// <summary>
    /// Default used when the manifest leaves out the exe name.
    /// </summary>
    public string GameExe { get; set; } = "Konigsturm.exe";

    public List<ManifestFile> Files { get; set; } = new();
}
