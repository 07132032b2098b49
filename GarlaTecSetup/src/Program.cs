using System;
using System.IO;
using System.Text.Json;
using GarlaTec.Launcher;

/// <summary>
/// The setup's file work (its start is in Program.Main.cs): the launcher files it installs are the
/// GarlaTecLauncher* files published beside the setup, with the distributor's launcher.config.json
/// when there is one.
/// </summary>
internal static partial class Program {
    private const string Executable = "GarlaTecLauncher.exe", ConfigName = "launcher.config.json";
    private static string Source => AppContext.BaseDirectory;

    internal static string Normalize(string path) {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Enter a folder path.");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
    }

    private static string[] LauncherFiles() => Directory.GetFiles(Source, "GarlaTecLauncher*");

    internal static bool IsInstalled(string folder) =>
        File.Exists(Path.Combine(folder, Executable)) && File.Exists(Path.Combine(folder, ConfigName));

    private static LauncherConfig ReadConfiguration(string path) {
        UpdateRules.NoLinks(path);
        // The same 64 KiB bound as the launcher applies.
        if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("The launcher configuration is missing or too large. Reinstall the launcher.");
        return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllBytes(path), UpdateRules.Json) ?? throw new InvalidDataException("The launcher configuration is invalid. Reinstall the launcher.");
    }

    internal static LauncherConfig InstalledConfiguration(string folder) => ReadConfiguration(Path.Combine(folder, ConfigName));

    internal static void Install(string launcher, string game, bool explicitGameChange) {
        UpdateRules.NoLinks(launcher);
        var installed = IsInstalled(launcher) ? InstalledConfiguration(launcher) : null;
        var distributed = Path.Combine(Source, ConfigName);
        var config = File.Exists(distributed) ? ReadConfiguration(distributed) : installed ?? new("", "", "", false);
        // An existing installation keeps its game folder unless the user chose another one.
        var current = installed?.InstallDirectory ?? config.InstallDirectory;
        config = config with { InstallDirectory = explicitGameChange || string.IsNullOrWhiteSpace(current) ? game : current };
        Directory.CreateDirectory(launcher);
        foreach (var file in LauncherFiles()) {
            var target = Path.Combine(launcher, Path.GetFileName(file));
            UpdateRules.NoLinks(target);
            File.Copy(file, target, true);
        }
        InstallationPaths.ReplaceFile(Path.Combine(launcher, ConfigName), JsonSerializer.SerializeToUtf8Bytes(config, UpdateRules.Json));
    }

    /// <summary>
    /// Removes only the launcher files that still equal the setup's copies; modified files, the
    /// configuration, the game and personal files stay.
    /// </summary>
    internal static int Uninstall(string folder) {
        int removed = 0;
        foreach (var file in LauncherFiles()) {
            var target = Path.Combine(folder, Path.GetFileName(file));
            UpdateRules.NoLinks(target);
            if (!File.Exists(target) || !File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(file))) continue;
            File.Delete(target);
            removed++;
        }
        return removed;
    }
}
