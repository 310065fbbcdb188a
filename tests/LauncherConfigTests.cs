using System.Runtime.CompilerServices;
using System.Text.Json;
using Xunit;

namespace Konigsturm.Launcher.Tests;

public sealed class LauncherConfigTests
{
    // LauncherConfig.DataDirectory is fixed the first time the class is used, so the local
    // application data folder (XDG_DATA_HOME on Linux) is pointed at a temporary folder as the
    // test assembly loads: no test touches the user's own launcher.json.
    [ModuleInitializer]
    internal static void UseATemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);

    private static string FilePath => Path.Combine(LauncherConfig.DataDirectory, "launcher.json");

    [Fact]
    public void ACorruptFileLoadsAsTheDefaultsAndIsRewritten()
    {
        Assert.StartsWith(Path.GetTempPath(), LauncherConfig.DataDirectory);
        Directory.CreateDirectory(LauncherConfig.DataDirectory);
        File.WriteAllText(FilePath, "{ not json");

        LauncherConfig config = LauncherConfig.Load();

        Assert.Equal(new LauncherConfig().AccountServerUrl, config.AccountServerUrl);
        Assert.Equal(Path.Combine(LauncherConfig.DataDirectory, "game"), config.InstallDirectory);
        var saved = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(FilePath))!;
        Assert.Equal(config.InstallDirectory, saved.InstallDirectory);
    }

    [Fact]
    public void ASavedTargetIsReadBack()
    {
        LauncherConfig config = LauncherConfig.Load();
        config.Target = "Maincloud";
        config.Save();

        Assert.Equal("Maincloud", LauncherConfig.Load().Target);
    }
}
