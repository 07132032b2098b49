/*
 * Checks how installation paths are found and saved: the game folder is resolved from the
 * configuration relative to the launcher folder, the main folder is recovered from the launcher
 * folder, a game folder is checked for writability, and a chosen game folder is saved to one of
 * two places. Each test that touches the disk builds its own temporary folders and deletes them at
 * the end.
 */
using System.Text.Json;

namespace GarlaTec.Launcher.Tests;

public class InstallationPathsTests
{
    static readonly string Main = Path.Combine(Path.GetTempPath(), "GarlaTec");
    static readonly string Launcher = InstallationPaths.ForRoot(Main).Launcher;
    /// <summary>
    /// The install directory is blank, so the default game folder applies.
    /// </summary>
    static readonly LauncherConfig Config = new("https://localhost/feed", "KEY", "", true);

    [Fact]
    public void ResolveGame_takes_blank_relative_and_absolute_folders()
    {
        // A blank folder resolves to Game beside the launcher folder. A relative folder is taken
        // from the launcher folder, so ../Other lands in the main folder. An absolute folder is
        // returned unchanged.
        Assert.Equal(Path.Combine(Main, "Game"), InstallationPaths.ResolveGame(Config, Launcher));
        Assert.Equal(Path.Combine(Main, "Other"), InstallationPaths.ResolveGame(Config with { InstallDirectory = "../Other" }, Launcher));
        var absolute = Path.Combine(Path.GetTempPath(), "Elsewhere");
        Assert.Equal(absolute, InstallationPaths.ResolveGame(Config with { InstallDirectory = absolute }, Launcher));
    }

    [Fact]
    public void MainFromLauncher_ignores_a_trailing_separator() =>
        Assert.Equal(Main, InstallationPaths.MainFromLauncher(Launcher + Path.DirectorySeparatorChar));

    [Fact]
    public void EnsureWritable_creates_a_missing_game_folder_and_leaves_no_probe()
    {
        // The Game folder does not exist yet. The empty listing afterwards shows that any probe
        // written to test writability is removed.
        var root = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Game");
        InstallationPaths.EnsureWritable(root);
        Assert.Empty(Directory.GetFileSystemEntries(root));
        Directory.Delete(Path.GetDirectoryName(root)!, true);
    }

    [Fact]
    public void SaveGameSelection_writes_the_preferences_or_the_configuration()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var configPath = Path.Combine(folder, "launcher.config.json");
        var preferences = Path.Combine(folder, "GarlaTec", "Launcher", "paths.json");
        var game = Path.Combine(folder, "My Game");

        // With an embedded configuration only the preferences change, in the one shape the launcher accepts.
        InstallationPaths.SaveGameSelection(Config, game, configPath, true, preferences);
        using (var document = JsonDocument.Parse(File.ReadAllBytes(preferences)))
        {
            var property = Assert.Single(document.RootElement.EnumerateObject());
            Assert.Equal(("installDirectory", game), (property.Name, property.Value.GetString()));
        }
        Assert.False(File.Exists(configPath));

        // Without an embedded configuration, the whole configuration is written with the chosen
        // folder. It reads back equal when parsed with the UpdateRules.Json options.
        InstallationPaths.SaveGameSelection(Config, game, configPath, false, preferences);
        Assert.Equal(Config with { InstallDirectory = game },
            JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllBytes(configPath), UpdateRules.Json));
        Directory.Delete(folder, true);
    }
}
