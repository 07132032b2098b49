/*
 * Drives the launcher window. On load it reads the configuration and the chosen game folder. The
 * Update, Verify and Play handlers then fetch an UpdatePlan on the thread pool and apply it when
 * files are pending or removed. After applying, they fetch again through the config-restoring
 * check and show that plan. The busy flag, the operation token source and gameProcess are shared
 * state, and SetBusy recomputes every button from them, so it runs after each change.
 * VisualProgress passes worker-thread reports to the UI, rendering at most one per timer tick,
 * with ticks at least 100 ms apart.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace GarlaTec.Launcher.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The plan currently shown. It is owned by the window and disposed by ClearPlan, or by
    /// ShowPlan when a different plan replaces it.
    /// </summary>
    private UpdatePlan? plan;
    private bool busy;
    /// <summary>
    /// Created by SetBusy(true) and disposed by SetBusy(false). Worker calls read operation!.Token,
    /// so they must run between those two calls.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Becomes true only after RefreshInstallation loads the configuration and checks the game
    /// paths. Update, Verify and Play all require it.
    /// </summary>
    private bool updateDirectoryReady;
    private string installRoot = InstallationPaths.DefaultGame;
    private readonly string configPath = Path.Combine(AppContext.BaseDirectory, "launcher.config.json");
    /// <summary>
    /// Replaced by LoadConfiguration.
    /// </summary>
    private LauncherConfig config = new("", "", "", false);
    private Process? gameProcess;
    /// <summary>
    /// Canceled and disposed when the window closes, so ObserveGameExitAsync stops waiting without
    /// touching the UI.
    /// </summary>
    private readonly CancellationTokenSource gameExitCancellation = new();
    public MainWindow()
    {
        InitializeComponent();
        Closed += (_, _) =>
        {
            gameExitCancellation.Cancel();
            gameExitCancellation.Dispose();
        };
        // Refreshes the installation. When the arguments are exactly "--preview <png path>", it
        // also renders the window to that PNG, appends state markers to "<path>.log" and closes
        // the window.
        Loaded += async (_, _) => {
            RefreshInstallation();
            var args = Environment.GetCommandLineArgs();
            if (args.Length == 3 && args[1] == "--preview")
            {
                File.AppendAllText(args[2] + ".log", "LOADED\n");
                if (updateDirectoryReady)
                    File.AppendAllText(args[2] + ".log",
                        $"CONFIG_OK embedded={EmbeddedConfiguration} atomicFeed={config.AtomicFeed} configuredGameDirectory={installRoot}\n");
                File.AppendAllText(args[2] + ".log", $"STARTUP_STATE play={PlayButton.IsEnabled} folder={GamePathButton.IsEnabled} cancel={CancelButton.IsEnabled} action={UpdateButton.Content}\n");
                UpdateLayout();
                // Awaiting an empty ApplicationIdle dispatcher operation lets pending layout and
                // rendering finish before the snapshot.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                // Rendering at 96 DPI makes the pixel size equal the window's device-independent
                // size.
                var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(this);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var stream = File.Create(args[2]);
                encoder.Save(stream);
                File.AppendAllText(args[2] + ".log", "RENDERED\n");
                Close();
            }
        };
    }
    /// <summary>
    /// True when the assembly carries the configuration resource. LoadConfiguration then reads from
    /// the resource and adds the atomicFeed, key-size and preferences checks.
    /// </summary>
    private bool EmbeddedConfiguration => Assembly.GetExecutingAssembly()
        .GetManifestResourceInfo("GarlaTec.PublicConfiguration.json") is not null;
    private string PreferencesPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GarlaTec", "Launcher", "paths.json");
    /// <summary>
    /// Returns installDirectory from launcher.config.json beside the executable. It returns null
    /// when the file is missing, larger than 64 KiB, not a JSON object or lacks a string value, or
    /// when an I/O, access or JSON error occurs.
    /// </summary>
    private string? ReadInstalledGameDirectory()
    {
        try
        {
            // Exceptions from NoLinks other than the three types caught below propagate to the
            // caller.
            UpdateRules.NoLinks(configPath);
            if (!File.Exists(configPath) || new FileInfo(configPath).Length > 64 * 1024) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(configPath));
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("installDirectory", out var value) &&
                value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
    /// <summary>
    /// Reads configuration bytes from the embedded resource when present, otherwise from
    /// launcher.config.json, and deserializes them. With an embedded configuration, the install
    /// directory comes from the per-user preferences file or, failing that, from the file beside
    /// the executable. Every failure throws, and RefreshInstallation reports it through Error.
    /// </summary>
    private void LoadConfiguration()
    {
        using var embedded = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("GarlaTec.PublicConfiguration.json");
        byte[] bytes;
        if (embedded is not null)
        {
            // The size is checked before copying, so a resource over 65536 bytes is rejected
            // without being buffered.
            if (embedded.Length > 64 * 1024)
                throw new InvalidDataException("The embedded launcher configuration is too large.");
            using var buffer = new MemoryStream();
            embedded.CopyTo(buffer);
            bytes = buffer.ToArray();
        }
        else
        {
            UpdateRules.NoLinks(configPath);
            if (!File.Exists(configPath) || new FileInfo(configPath).Length > 64 * 1024)
                throw new InvalidDataException("A valid launcher configuration is missing.");
            bytes = File.ReadAllBytes(configPath);
        }
        // Deserialize returns null for a JSON null literal, and that case is turned into an error
        // here.
        config = JsonSerializer.Deserialize<LauncherConfig>(bytes, UpdateRules.Json)
            ?? throw new InvalidDataException("Invalid launcher configuration.");
        if (EmbeddedConfiguration)
        {
            if (!config.AtomicFeed) throw new InvalidDataException("The launcher configuration must enable atomicFeed.");
            using var trusted = RSA.Create();
            // The imported key is only used here to check its size; the PEM text itself stays in
            // config for every Updater.
            trusted.ImportFromPem(config.PublicKeyPem.AsSpan());
            if (trusted.KeySize != 3072) throw new InvalidDataException("Invalid trusted RSA key.");
            UpdateRules.NoLinks(PreferencesPath);
            if (File.Exists(PreferencesPath))
            {
                if (new FileInfo(PreferencesPath).Length > 4096)
                    throw new InvalidDataException("The launcher preferences file is too large.");
                using var document = JsonDocument.Parse(File.ReadAllBytes(PreferencesPath));
                // The preferences must be an object with exactly one property, installDirectory,
                // holding a non-blank string. An object with installDirectory plus any second
                // property is rejected.
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    document.RootElement.EnumerateObject().Count() != 1 ||
                    !document.RootElement.TryGetProperty("installDirectory", out var directory) ||
                    directory.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(directory.GetString()))
                    throw new InvalidDataException("Invalid folder preferences.");
                // The with expression creates a new record with only InstallDirectory changed.
                config = config with { InstallDirectory = directory.GetString()! };
            }
            else if (ReadInstalledGameDirectory() is { } installed && !string.IsNullOrWhiteSpace(installed))
                config = config with { InstallDirectory = installed };
        }
        // Every feed and Updater created later needs both values.
        if (string.IsNullOrWhiteSpace(config.UpdatesBaseUrl) || string.IsNullOrWhiteSpace(config.PublicKeyPem))
            throw new InvalidDataException("The distributor has not configured the update service yet.");
        // installRoot is computed from the merged configuration and the launcher folder, and shown
        // as the folder button's tooltip.
        installRoot = InstallationPaths.ResolveGame(config, AppContext.BaseDirectory);
        GamePathButton.ToolTip = installRoot;
    }
    /// <summary>
    /// The client counts as present only when both the game executable and the GarlaTec_Data folder
    /// exist under installRoot.
    /// </summary>
    private bool HasClient() => File.Exists(Path.Combine(installRoot, UpdateRules.GameExe)) &&
                                Directory.Exists(Path.Combine(installRoot, "GarlaTec_Data"));
    /// <summary>
    /// An update is needed when any file is pending or removed. A null Removed list counts as zero.
    /// </summary>
    private static bool HasUpdate(UpdatePlan result) => result.Pending.Count > 0 || (result.Removed?.Count ?? 0) > 0;
    /// <summary>
    /// Play needs a checked plan with a manifest hash whose file list includes GarlaTec.exe, the
    /// client present on disk, and no game already running.
    /// </summary>
    private bool ReadyToPlay() =>
        gameProcess is null &&
        plan is
        {
            // The property pattern also rejects a null plan.
            VerifiedForPlay: true,
            ManifestSha256: not null
        } &&
        plan.Manifest.Files.Any(file => file.Path.Equals(UpdateRules.GameExe, StringComparison.OrdinalIgnoreCase)) &&
        HasClient();
    /// <summary>
    /// A token source is created only on the false-to-true transition, so a repeated SetBusy(true)
    /// keeps the running operation's token. Calls of SetBusy(busy) only refresh the buttons after
    /// gameProcess changes.
    /// </summary>
    private void SetBusy(bool value) {
        if (value && !busy) operation = new CancellationTokenSource();
        if (!value) { operation?.Dispose(); operation = null; }

        busy = value;
        CancelButton.IsEnabled = value;
        GamePathButton.IsEnabled = !value && gameProcess is null;
        VerifyButton.IsEnabled = !value && gameProcess is null && updateDirectoryReady && HasClient();
        UpdateButton.IsEnabled = !value && gameProcess is null && updateDirectoryReady;
        PlayButton.IsEnabled = !value && gameProcess is null && updateDirectoryReady && HasClient();
        ProgressBar.IsIndeterminate = value;
    }
    /// <summary>
    /// Completed 3 of Total 12 sets the bar to 25; a Total of 0 shows an indeterminate bar instead.
    /// </summary>
    private VisualProgress Progress() => new(p => {
        StatusText.Text = p.Message;
        ProgressBar.IsIndeterminate = p.Total == 0;
        ProgressBar.Value = p.Total > 0 ? 100d * p.Completed / p.Total : 0;
    });

    /// <summary>
    /// Drops the plan, so Play needs a fresh check afterwards. It then maps known exception types
    /// to messages and ends the busy state.
    /// </summary>
    private void Error(Exception ex)
    {
        ClearPlan();
        Badge.Text = "Unverified";
        // Arms are tested in order. A TaskCanceledException caused by a user cancel gets the first
        // message, while other TaskCanceledExceptions reach the service message. The operation
        // still exists here because SetBusy(false) runs after the switch.
        var message = ex switch
        {
            OperationCanceledException when operation?.IsCancellationRequested == true =>
                "Operation canceled. Check the game client again.",
            UnauthorizedAccessException => "Could not write to the game folder. Check its permissions.",
            HttpRequestException or TaskCanceledException => "Could not verify the update service. Try again later.",
            JsonException => "The configuration or manifest is invalid. Contact support.",
            RepairUnavailableException => "Your game files need repair because they differ from the required version. This update channel does not provide full repairs. Contact support.",
            RepairRequiredException => "Local files have changed. Click UPDATE to check them and see available repair options.",
            _ => ex.Message
        };
        StatusText.Text = message;
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Value = 0;
        SetBusy(false);
    }
    private void ClearPlan()
    {
        plan?.Dispose();
        plan = null;
    }
    /// <summary>
    /// Builds a new feed and Updater on each call and runs the check on the thread pool.
    /// restoreConfig selects CheckAndRestoreOfficialConfigAsync; otherwise forceFull goes to
    /// CheckAsync. It must run while busy, since it reads operation!.Token.
    /// </summary>
    private async Task<UpdatePlan> FetchPlanAsync(bool forceFull = false, bool restoreConfig = false) {
        using var feed = new HttpsFeed(config.UpdatesBaseUrl);
        using var progress = Progress();
        var updater = new Updater(feed, config.PublicKeyPem, null, null, config.AtomicFeed);
        // The feed and progress are disposed only after the awaited task completes, because the
        // await happens inside the using scope.
        return await Task.Run(() => restoreConfig ?
            updater.CheckAndRestoreOfficialConfigAsync(installRoot, progress, operation!.Token) :
            updater.CheckAsync(installRoot, progress, operation!.Token, forceFull));
    }
    /// <summary>
    /// Takes ownership of result. The old plan is kept alive when it is the same instance, as when
    /// ObserveGameExitAsync passes plan back in.
    /// </summary>
    private void ShowPlan(UpdatePlan result)
    {
        if (!ReferenceEquals(plan, result)) plan?.Dispose();
        plan = result;
        VersionText.Text = "Published version " + result.Manifest.Version;
        var ready = ReadyToPlay();
        var hasUpdate = HasUpdate(result);
        // "UPDATE & PLAY" appears only when an installed client has pending changes.
        PlayButton.Content = hasUpdate && HasClient() ? "UPDATE & PLAY" : "PLAY";
        Badge.Text = ready ? "Up to date" : hasUpdate ? "Update available" : "Installation incomplete";
        // Shows the download size in MiB, so 5242880 bytes appears as 5.00 MiB.
        StatusText.Text = ready ? "Game is up to date. Ready to play." :
            hasUpdate ? $"Files to install: {result.Pending.Count} · Download: {result.DownloadBytes/1048576.0:0.00} MiB" +
                        (result.RepairFiles is {Count:>0} ? " · Some files require full repair." : "") :
            "A complete installation and a verified copy of the official Config/client.json are required. The active manifest must include that file.";
        ProgressBar.Value = result.Pending.Count == 0 ? 100 : 0;
    }
    /// <summary>
    /// Resets to an unchecked state: reloads configuration, runs NoLinks on the game executable and
    /// data folder paths, and labels the buttons for install or update. Any error leaves
    /// updateDirectoryReady false, which keeps Update, Verify and Play disabled.
    /// </summary>
    private void RefreshInstallation() {
        ClearPlan();
        updateDirectoryReady = false;
        try {
            LoadConfiguration();
            UpdateRules.NoLinks(Path.Combine(installRoot, UpdateRules.GameExe));
            UpdateRules.NoLinks(Path.Combine(installRoot, "GarlaTec_Data"));
            var installed = HasClient();
            // Set only after every check above has succeeded.
            updateDirectoryReady = true;
            UpdateButton.Content = installed ? "UPDATE" : "INSTALL";
            PlayButton.Content = "PLAY";
            VersionText.Text = installed ? "Version checked when you play" : "Select an installation folder";
            Badge.Text = installed ? "Installed" : "Installation not found";
            StatusText.Text = installed ? "Click PLAY to check for updates and start the game." :
                "Already installed? Choose the folder containing GarlaTec.exe under Game folder.";
            ProgressBar.Value = 0;
        } catch (Exception ex) {
            Error(ex);
        } finally {
            // Runs even after Error has already called SetBusy(false), so the buttons always
            // reflect the final updateDirectoryReady.
            SetBusy(false);
        }
    }
    /// <summary>
    /// UpdateAsync catches its own exceptions, so these async void handlers do not let exceptions
    /// escape. Verify passes forceFull as true.
    /// </summary>
    private async void UpdateClicked(object sender, RoutedEventArgs e) => await UpdateAsync(false);
    private async void VerifyClicked(object sender, RoutedEventArgs e) => await UpdateAsync(true);

    /// <summary>
    /// Returns false only when the user declines repair. Otherwise it applies the plan on the
    /// thread pool and returns true, and any failure propagates.
    /// </summary>
    private async Task<bool> ApplyPlanAsync(UpdatePlan result) {
        if (!result.Manifest.Files.Any(file => file.Path.Equals(Updater.OfficialConfig, StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidDataException("Verification requires the official Config/client.json in the active manifest.");
        }
        var repair = result.RepairFiles is {Count: > 0};
        if (repair && MessageBox.Show(this,
            "Local files differ from the official versions. Repair will restore the official files, including Config/client.json, and keep your personal data.",
            "Repair", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;
        using var feed = new HttpsFeed(config.UpdatesBaseUrl);
        using var progress = Progress();
        await Task.Run(() => new Updater(feed, config.PublicKeyPem, null, null, config.AtomicFeed).ApplyAsync(installRoot, result, progress, operation!.Token, repair));
        return true;
    }
    /// <summary>
    /// Returns at once while busy, during a game or before a successful refresh. It checks that the
    /// folder is writable, fetches a plan and applies it when it changes anything, then fetches
    /// again with restoreConfig so the displayed plan reflects the applied files.
    /// </summary>
    private async Task UpdateAsync(bool forceFull) {
        if (busy || gameProcess != null || !updateDirectoryReady) return;
        ClearPlan();
        SetBusy(true);
        UpdatePlan? fresh = null;
        try {
            InstallationPaths.EnsureWritable(installRoot);
            fresh = await FetchPlanAsync(forceFull);
            if (!fresh.Manifest.Files.Any(f => f.Path.Equals(Updater.OfficialConfig, StringComparison.OrdinalIgnoreCase))) {
                throw new InvalidDataException("Verification requires the official Config/client.json in the active manifest.");
            }
            var initialUpdate = HasUpdate(fresh);
            if (initialUpdate) initialUpdate = await ApplyPlanAsync(fresh);
            if (initialUpdate) {
                // Disposed and nulled before the second fetch, so a failure there cannot dispose
                // it again in finally.
                fresh.Dispose();
                fresh = null;
                fresh = await FetchPlanAsync(restoreConfig: true);
            }
            ShowPlan(fresh);
            // ShowPlan now owns the plan. Clearing the local keeps finally from disposing it.
            fresh = null;
        } catch (Exception ex) {
            Error(ex);
        } finally {
            fresh?.Dispose();
            SetBusy(false);
        }
    }
    /// <summary>
    /// Passes the current plan to CheckForPlayAsync, applies the result when needed, verifies again
    /// and calls StartGame. StartGame launches nothing if ReadyToPlay fails.
    /// </summary>
    private async void PlayClicked(object sender, RoutedEventArgs e) {
        if (busy || gameProcess != null || !updateDirectoryReady || !HasClient()) return;
        SetBusy(true);
        try {
            StatusText.Text = "Checking the published version…";
            using var feed = new HttpsFeed(config.UpdatesBaseUrl);
            using var progress = Progress();
            var current = plan;
            var result = await Task.Run(() => new Updater(feed, config.PublicKeyPem, null, null, config.AtomicFeed).CheckForPlayAsync(installRoot, current, progress, operation!.Token));
            // ShowPlan takes ownership before applying, so if a later step throws, Error's
            // ClearPlan disposes the plan.
            ShowPlan(result);
            var initialUpdate = HasUpdate(result);
            if (initialUpdate) initialUpdate = await ApplyPlanAsync(result);
            if (initialUpdate) {
                var verified = await FetchPlanAsync(restoreConfig: true);
                ShowPlan(verified);
            }
            StartGame();
        } catch (Exception ex) {
            Error(ex);
        } finally {
            SetBusy(false);
        }
    }
    /// <summary>
    /// Checks cancellation once more before launching, so a late Cancel still stops the launch.
    /// With gameProcess set, SetBusy(busy) disables every button, since each requires a null
    /// gameProcess. The exit observer is left running without an await.
    /// </summary>
    private void StartGame() {
        if (!ReadyToPlay()) return;
        operation?.Token.ThrowIfCancellationRequested();
        var process = Updater.Launch(installRoot, plan);
        gameProcess = process;
        StatusText.Text = "Game started.";
        Badge.Text = "In game";
        SetBusy(busy);
        _ = ObserveGameExitAsync(process, gameExitCancellation.Token);
    }
    /// <summary>
    /// Waits off the UI thread, then returns to the dispatcher to clear gameProcess and redisplay
    /// the plan. The ReferenceEquals checks ignore a process that is no longer the current game.
    /// Cancellation from closing the window is swallowed without UI work. The process is disposed
    /// on every path.
    /// </summary>
    private async Task ObserveGameExitAsync(Process process, CancellationToken token)
    {
        try
        {
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            // Catches a close that happens just as the game exits, so the dispatcher call is
            // skipped.
            token.ThrowIfCancellationRequested();
            await Dispatcher.InvokeAsync(() =>
            {
                if (!ReferenceEquals(gameProcess, process)) return;
                gameProcess = null;
                if (plan is not null) ShowPlan(plan);
                else
                {
                    Badge.Text = "Unverified";
                    StatusText.Text = "Verify the installation before playing.";
                }
                SetBusy(busy);
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (ReferenceEquals(gameProcess, process))
                        Error(new IOException("Could not confirm that the game client closed. " + ex.Message));
                });
            }
        }
        finally { process.Dispose(); }
    }
    /// <summary>
    /// Only requests cancellation. The busy state ends when the running handler's finally calls
    /// SetBusy(false).
    /// </summary>
    private void CancelClicked(object sender, RoutedEventArgs e) {
        operation?.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = "Canceling… If installation is being finalized, wait for it to finish.";
    }
    /// <summary>
    /// Saves the chosen folder, then reloads everything through RefreshInstallation, which also
    /// discards any checked plan.
    /// </summary>
    private void GamePathClicked(object sender, RoutedEventArgs e)
    {
        if (busy || gameProcess != null) return;
        try
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Game folder",
                InitialDirectory = installRoot
            };
            if (dialog.ShowDialog(this) is not true) return;
            InstallationPaths.SaveGameSelection(
                config,
                dialog.FolderName,
                configPath,
                EmbeddedConfiguration,
                PreferencesPath);
            RefreshInstallation();
        }
        catch (Exception ex)
        {
            Error(ex);
        }
    }
    /// <summary>
    /// While busy, the close is refused and cancellation is requested, so the user must close again
    /// once the operation ends. Otherwise the plan is disposed.
    /// </summary>
    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        if (busy)
        {
            e.Cancel = true;
            CancelClicked(this, new RoutedEventArgs());
            return;
        }
        ClearPlan();
    }
}
/// <summary>
/// Keeps only the newest report. Report may run on any thread and just swaps the stored value,
/// while the dispatcher timer renders it, so reports arriving between ticks are dropped.
/// </summary>
internal sealed class VisualProgress : IProgress<ProgressInfo>, IDisposable
{
    private ProgressInfo? latest;
    private int disposed;
    private long lastRender;
    private readonly DispatcherTimer timer;

    public VisualProgress(Action<ProgressInfo> render)
    {
        timer = new(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        timer.Tick += (_, _) =>
        {
            var now = Stopwatch.GetTimestamp();
            // A tick within 100 ms of the last render is skipped, and the value stays in latest
            // for the next tick.
            if (lastRender != 0 && Stopwatch.GetElapsedTime(lastRender, now) < TimeSpan.FromMilliseconds(100))
                return;
            // Exchange takes and clears the value in one atomic step, so each report is rendered
            // at most once.
            var value = Interlocked.Exchange(ref latest, null);
            if (value is null) return;
            lastRender = now;
            render(value);
        };
        timer.Start();
    }

    public void Report(ProgressInfo value)
    {
        // Reports after Dispose are ignored.
        if (Volatile.Read(ref disposed) != 0) return;
        Interlocked.Exchange(ref latest, value);
    }

    /// <summary>
    /// Stopping the timer and clearing latest means nothing more is rendered after disposal.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref disposed, 1);
        timer.Stop();
        Interlocked.Exchange(ref latest, null);
    }
}
