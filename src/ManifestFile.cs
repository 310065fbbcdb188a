namespace Konigsturm.Launcher;

// One file of the game build as listed in manifest.json.
public sealed class ManifestFile
{
    public long Size { get; set; }

    /// <summary>
    /// Relative to the install directory, as GameExe is combined with it.
    /// </summary>
    public string Path { get; set; } = "";

    public string Sha256 { get; set; } = "";
}
