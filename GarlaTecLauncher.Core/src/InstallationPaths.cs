using System.Text.Json;

namespace GarlaTec.Launcher;

/// <summary>
/// The folder layout shared by the setup and the launcher: a main folder holding Launcher and Game.
/// </summary>
public static class InstallationPaths
{
    static string DefaultMain => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GarlaTec");

    public static string DefaultLauncher => ForRoot(DefaultMain).Launcher;
    public static string DefaultGame => ForRoot(DefaultMain).Game;

    public static (string Launcher, string Game) ForRoot(string main) =>
        (Path.Combine(main, "Launcher"), Path.Combine(main, "Game"));

    public static string MainFromLauncher(string launcher)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcher));
        return Path.GetDirectoryName(full) ?? full;
    }

    /// <summary>
    /// A relative InstallDirectory is taken from the launcher folder; a blank one means the Game
    /// folder beside the launcher.
    /// </summary>
    public static string ResolveGame(LauncherConfig config, string launcherFolder) =>
        string.IsNullOrWhiteSpace(config.InstallDirectory)
            ? ForRoot(MainFromLauncher(launcherFolder)).Game
            : Path.GetFullPath(config.InstallDirectory, Path.GetFullPath(launcherFolder));

    /// <summary>
    /// Creates the game folder when it is missing and proves that files can be written there.
    /// </summary>
    public static void EnsureWritable(string root)
    {
        UpdateRules.NoLinks(root);
        Directory.CreateDirectory(root);
        var probe = Path.Combine(root, UpdateRules.WorkName + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
    }

    /// <summary>
    /// An embedded configuration cannot change, so the choice goes to the preferences file;
    /// otherwise launcher.config.json is rewritten with the new folder.
    /// </summary>
    public static void SaveGameSelection(LauncherConfig config, string folder, string configPath, bool embedded, string preferencesPath)
    {
        if (embedded) ReplaceFile(preferencesPath, JsonSerializer.SerializeToUtf8Bytes(new { installDirectory = folder }));
        else ReplaceFile(configPath, JsonSerializer.SerializeToUtf8Bytes(config with { InstallDirectory = folder }, UpdateRules.Json));
    }

    /// <summary>
    /// Writes a new file, flushes it, then moves it into place, so a crash leaves either the old
    /// file or the whole new one.
    /// </summary>
    public static void ReplaceFile(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        UpdateRules.NoLinks(path);
        UpdateRules.NoLinks(temporary);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (File.Exists(temporary)) File.Delete(temporary);
        Updater.DurableWrite(temporary, bytes);
        File.Move(temporary, path, true);
    }
}
