/*
 * Runs install, reinstall and uninstall against a temporary main folder. The test output folder
 * serves as the setup's source of launcher files and of the distributed configuration.
 */
namespace GarlaTec.Launcher.Tests;

public class SetupTests
{
    [Fact]
    public void Install_reinstall_and_uninstall_keep_the_game_folder_and_changed_files()
    {
        // The setup's own folder is the test's output folder: it holds the launcher files to install.
        var executable = Path.Combine(AppContext.BaseDirectory, "GarlaTecLauncher.exe");
        var distributed = Path.Combine(AppContext.BaseDirectory, "launcher.config.json");
        File.WriteAllText(executable, "launcher");
        File.WriteAllText(distributed, """{"updatesBaseUrl":"https://localhost/feed","publicKeyPem":"KEY","installDirectory":"","atomicFeed":true}""");
        var main = Directory.CreateTempSubdirectory().FullName;
        string launcher = Path.Combine(main, "Launcher"), game = Path.Combine(main, "Game"), other = Path.Combine(main, "Other");
        try
        {
            // The installed configuration copies the distributed one, with the game folder filled
            // in.
            Program.Install(launcher, game, false);
            Assert.True(Program.IsInstalled(launcher));
            Assert.Equal("launcher", File.ReadAllText(Path.Combine(launcher, "GarlaTecLauncher.exe")));
            Assert.Equal(new LauncherConfig("https://localhost/feed", "KEY", game, true), Program.InstalledConfiguration(launcher));

            // Without the final flag, an existing game folder is kept. With the flag, the new
            // folder replaces it.
            Program.Install(launcher, other, false);
            Assert.Equal(game, Program.InstalledConfiguration(launcher).InstallDirectory);
            Program.Install(launcher, other, true);
            Assert.Equal(other, Program.InstalledConfiguration(launcher).InstallDirectory);

            File.WriteAllText(Path.Combine(launcher, "GarlaTecLauncher.exe"), "changed");
            // Uninstall returns how many files it removed: every GarlaTecLauncher* file of the
            // source except the edited executable. The executable stays, along with the
            // configuration, which no longer matches the distributed copy.
            Assert.Equal(Directory.GetFiles(AppContext.BaseDirectory, "GarlaTecLauncher*").Length - 1, Program.Uninstall(launcher));
            Assert.Equal(["GarlaTecLauncher.exe", "launcher.config.json"], Directory.GetFiles(launcher).Select(Path.GetFileName).Order());
        }
        finally
        {
            File.Delete(executable);
            File.Delete(distributed);
            Directory.Delete(main, true);
        }
    }
}
