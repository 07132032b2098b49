/*
 * Builds a WPF setup window entirely in code that installs, reinstalls, opens or uninstalls the
 * launcher in a chosen folder. The constructor restores the last launcher folder from a small JSON
 * state file, derives the main folder from it and wires the events. On load, and whenever the main
 * or launcher folder changes, DetectSelectedAsync checks on a worker task whether the launcher is
 * installed and switches the main button between Install and Open. Install and uninstall run their
 * core work on a worker task while the busy flag disables inputs and blocks closing. The state
 * file and the shortcuts are handled afterwards as separate steps whose failures become warnings,
 * and shortcuts are made and checked through the WScript.Shell COM object.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.Json;
using GarlaTec.Launcher;

internal sealed class SetupWindow : Window {
    /// <summary>
    /// busy is set while an install or uninstall runs. detecting is set while a folder check is
    /// pending. updatingFields silences the TextChanged handlers while code writes a text box.
    /// gameEdited records a user edit of the game folder, so that detection and main folder changes
    /// stop overwriting it.
    /// </summary>
    private bool busy, installed, detecting, updatingFields, gameEdited;
    /// <summary>
    /// Each detection takes the next number, and its result is applied only if no newer detection
    /// has started since, so a slow check of an earlier folder cannot overwrite the state of the
    /// current one.
    /// </summary>
    private int detectionGeneration;
    /// <summary>
    /// open starts the launcher process and defaults to Process.Start; the constructor can supply
    /// another action.
    /// </summary>
    private readonly SetupLocations locations; private readonly Action<ProcessStartInfo> open;
    /// <summary>
    /// Accepts six-digit colours such as "#0C0E1C" and eight-digit ones with a leading alpha byte
    /// such as "#F10C0E1C".
    /// </summary>
    private static SolidColorBrush Color(string value) => (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
    private static BitmapImage Asset(string name) => new(new Uri("pack://application:,,,/Assets/" + name));
    /// <summary>
    /// The launcher box is read-only, so its text changes only through the main folder, the
    /// restored state or code.
    /// </summary>
    private readonly TextBox mainFolder = new(), launcher = new() { IsReadOnly = true }, game = new();
    private readonly Button install = new() { Content = "Install launcher", IsDefault = true };
    private readonly Button reinstall = new() { Content = "Reinstall launcher", Visibility = Visibility.Collapsed };
    private readonly Button remove = new() { Content = "Uninstall launcher" }, cancel = new() { Content = "Close", IsCancel = true };
    private readonly CheckBox shortcut = new() { Content = "Create a desktop shortcut", IsChecked = true }, launch = new() { Content = "Open launcher after installation", IsChecked = false };
    private readonly TextBlock status = new() { Text = "This setup installs the launcher. To download the game, open the launcher and click Install.", TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Controls that SetBusy disables, filled by Field and by the two check boxes.
    /// </summary>
    private readonly List<Control> inputs = [];
    /// <summary>
    /// Main folder before its latest change, used to decide whether the game folder still follows
    /// it.
    /// </summary>
    private string previousMain = "";

    /// <summary>
    /// Without arguments the current user's real locations are used and processes are started with
    /// Process.Start.
    /// </summary>
    public SetupWindow(SetupLocations? testLocations = null, Action<ProcessStartInfo>? opener = null) {
        locations = testLocations ?? SetupLocations.Current();
        open = opener ?? (info => Process.Start(info));
        launcher.Text = locations.DefaultLauncher;
        game.Text = locations.DefaultGame;
        try {
            UpdateRules.NoLinks(locations.StateFile);
            // The state file is read only if it exists and is at most 4096 bytes long. Any of the
            // exception types listed below keeps the default launcher folder and shows a message
            // instead.
            if (File.Exists(locations.StateFile) && new FileInfo(locations.StateFile).Length <= 4096) {
                using var state = JsonDocument.Parse(File.ReadAllBytes(locations.StateFile));
                // A missing launcherDirectory property throws KeyNotFoundException and a
                // non-string value throws InvalidOperationException, and both are caught below.
                launcher.Text = Program.Normalize(state.RootElement.GetProperty("launcherDirectory").GetString()!);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException) { status.Text = "Could not restore the previous folder. Select the launcher folder."; }
        // Only outside tests and without a state file: a Programs\GarlaTec folder under local
        // application data that holds launcher.config.json replaces the default launcher folder.
        if (testLocations is null && !File.Exists(locations.StateFile)) {
            string oldDefault = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GarlaTec");
            if (File.Exists(Path.Combine(oldDefault, "launcher.config.json"))) launcher.Text = oldDefault;
        }
        // previousMain is seeded here so that the first edit of the main folder can tell whether
        // the game folder still matches the derived one.
        mainFolder.Text = InstallationPaths.MainFromLauncher(launcher.Text); previousMain = mainFolder.Text;
        Title = "GarlaTec — Setup"; Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/GarlaTec.ico"));
        Width = 900; MinWidth = 640; MinHeight = 724; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Color("#0C0E1C"); Foreground = Color("#F0EDF8"); FontFamily = new("Segoe UI"); FontSize = 14; UseLayoutRounding = true;
        // Styles keyed by type apply to every Button and TextBox in the window unless a control
        // sets the property itself, as install does with its background.
        var buttonStyle = new Style(typeof(Button)); buttonStyle.Setters.Add(new Setter(BackgroundProperty, Color("#34304F"))); buttonStyle.Setters.Add(new Setter(ForegroundProperty, Color("#FFFFFF"))); buttonStyle.Setters.Add(new Setter(BorderBrushProperty, Color("#7F6AA7"))); buttonStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(16, 10, 16, 10))); buttonStyle.Setters.Add(new Setter(FontSizeProperty, 14.0)); buttonStyle.Setters.Add(new Setter(MinHeightProperty, 40.0)); Resources.Add(typeof(Button), buttonStyle);
        var textStyle = new Style(typeof(TextBox)); textStyle.Setters.Add(new Setter(BackgroundProperty, Color("#202239"))); textStyle.Setters.Add(new Setter(ForegroundProperty, Color("#FFFFFF"))); textStyle.Setters.Add(new Setter(BorderBrushProperty, Color("#8876B5"))); textStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(10))); textStyle.Setters.Add(new Setter(FontSizeProperty, 14.0)); textStyle.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, Brushes.White)); Resources.Add(typeof(TextBox), textStyle);

        // The header row has a fixed 210 height and the body is sized to content, and
        // SizeToContent.Height makes the window height follow.
        var root = new Grid(); root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(210) }); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Content = root;
        var header = new Grid { ClipToBounds = true }; root.Children.Add(header);
        // The Viewbox shows only part of the image: it starts 59% across and 7% down and covers
        // 39% of the width and 25% of the height.
        header.Background = new ImageBrush(Asset("Reference.png")) { Viewbox = new Rect(.59, .07, .39, .25), ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Stretch = Stretch.UniformToFill };
        // The gradient fades from alpha F1 on the left to 30 on the right, so the logo and title
        // stay readable over the image.
        header.Children.Add(new Border { Background = new LinearGradientBrush(new GradientStopCollection { new(Color("#F10C0E1C").Color, 0), new(Color("#A00C0E1C").Color, .55), new(Color("#300C0E1C").Color, 1) }, new Point(0, 0), new Point(1, 0)) });
        var headerContent = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(26, 20, 20, 20), VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(headerContent);
        headerContent.Children.Add(new Image { Source = Asset("Logo.png"), Width = 150, Height = 150, Margin = new Thickness(0, 0, 22, 0) });
        var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; headerContent.Children.Add(title);
        title.Children.Add(new TextBlock { Text = "GarlaTec", FontFamily = new("Georgia"), FontSize = 40 });
        title.Children.Add(new TextBlock { Text = "Official launcher installer", FontSize = 18, Foreground = Color("#CEC2E8"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        var body = new StackPanel { Margin = new Thickness(26, 12, 26, 22) }; Grid.SetRow(body, 1); root.Children.Add(body);
        var form = new StackPanel { Margin = new Thickness(18) }; body.Children.Add(new Border { Child = form, Background = Color("#17192C"), BorderBrush = Color("#403354"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) });
        // The underscore marks an access key, and Label.Target moves focus to the box. The
        // launcher field gets no Browse button because it is derived from the main folder.
        Field(form, "_Main folder", mainFolder, true);
        Field(form, "Launcher folder (existing installations keep their folder)", launcher, false);
        Field(form, "_Game folder (you can select an existing partial installation)", game, true);
        var options = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        shortcut.Foreground = launch.Foreground = Foreground; shortcut.Margin = new Thickness(0, 0, 24, 8); launch.Margin = new Thickness(0, 0, 0, 8);
        options.Children.Add(shortcut); options.Children.Add(launch); form.Children.Add(options); inputs.Add(shortcut); inputs.Add(launch);
        form.Children.Add(new Border { Child = status, Padding = new Thickness(12), BorderBrush = Color("#65438D"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Background = Color("#232039") });
        // Polite live setting lets screen readers announce changes of the status text.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) }; body.Children.Add(buttons);
        install.Background = Color("#7130C0"); install.FontWeight = FontWeights.Bold; install.Margin = new Thickness(0, 0, 10, 10);
        remove.Margin = new Thickness(0, 0, 10, 10); reinstall.Margin = new Thickness(0, 0, 10, 10); cancel.Margin = new Thickness(0, 0, 0, 10); buttons.Children.Add(install); buttons.Children.Add(reinstall); buttons.Children.Add(remove); buttons.Children.Add(cancel);

        // Once a launcher is detected, the same button opens it instead of installing. Clicks are
        // ignored while busy or detecting.
        install.Click += async (_, _) => { if (!busy && !detecting) { if (installed) OpenLauncher(); else await InstallSelectedAsync(); } };
        reinstall.Click += async (_, _) => { if (!busy && !detecting && installed) await InstallSelectedAsync(); };
        // When MainFolderChangedAsync writes this box, updatingFields is set, so detection is not
        // started twice.
        launcher.TextChanged += async (_, _) => { if (!busy && !updatingFields) await DetectSelectedAsync(); };
        mainFolder.TextChanged += async (_, _) => { if (!busy && !updatingFields) await MainFolderChangedAsync(); };
        // Only user edits set gameEdited, because code always writes the game box with
        // updatingFields set.
        game.TextChanged += (_, _) => { if (!updatingFields) gameEdited = true; };
        Loaded += async (_, _) => await DetectSelectedAsync();
        remove.Click += async (_, _) => {
            // Nothing is removed unless the user confirms with OK.
            if (busy || MessageBox.Show(this, "This removes only verified files from the selected launcher installation. Your game, modified files, and personal files are kept.", "Uninstall launcher", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            SetBusy(true);
            try {
                string selected = Program.Normalize(launcher.Text);
                // Uninstall runs on a worker task and returns the count of files it removed.
                int removed = await Task.Run(() => Program.Uninstall(selected));
                // Shortcuts are removed only if they point to this launcher. The files are already
                // gone, so installed is cleared first, and a shortcut that is kept only adds a warning.
                installed = false; UpdateActions(); var warnings = new List<string>();
                // In remove mode, Shortcut throws for a shortcut that targets another
                // installation, and that message becomes a warning.
                foreach (string folder in new[] { locations.Desktop, locations.StartMenu }) try { Shortcut(selected, true, folder); } catch (Exception ex) { warnings.Add(ex.Message); }
                status.Text = $"Launcher uninstalled. Files removed: {removed}. Your game and personal files were kept.";
                if (warnings.Count > 0) status.Text += " Warnings: " + string.Join(" ", warnings);
            } catch (Exception ex) { status.Text = ex.Message; } finally { SetBusy(false); }
        };
        // Close is refused while busy, and the Closing handler also cancels closing by the title
        // bar.
        cancel.Click += (_, _) => { if (!busy) Close(); };
        Closing += (_, e) => { if (busy) e.Cancel = true; };
    }

    /// <summary>
    /// Recomputes button text, visibility and enabled state from installed, busy and detecting.
    /// Call it after changing any of them.
    /// </summary>
    private void UpdateActions() {
        install.Content = installed ? "Open launcher" : "Install launcher";
        reinstall.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        // Reinstall is enabled whenever idle but is only visible when installed. Uninstall also
        // needs an installed launcher.
        install.IsEnabled = reinstall.IsEnabled = !busy && !detecting; remove.IsEnabled = !busy && !detecting && installed; cancel.IsEnabled = !busy;
    }
    /// <summary>
    /// Toggles every registered input and then refreshes the buttons.
    /// </summary>
    private void SetBusy(bool value) { busy = value; foreach (Control input in inputs) input.IsEnabled = !value; UpdateActions(); }
    private async Task DetectSelectedAsync() {
        // Claims a new generation and disables the action buttons until this check or a newer one
        // finishes.
        int generation = ++detectionGeneration; detecting = true; UpdateActions();
        try {
            string folder = Program.Normalize(launcher.Text);
            bool found = await Task.Run(() => Program.IsInstalled(folder));
            // A superseded result, or one that arrives after an install or uninstall has started,
            // is discarded without touching installed or the status.
            if (generation != detectionGeneration || busy) return;
            installed = found;
            if (found) {
                // The configuration is read on the UI thread, after the worker task has confirmed
                // the installation.
                var config = Program.InstalledConfiguration(folder);
                // The game folder is taken from the installed configuration only when the user has
                // not chosen one.
                if (!gameEdited) {
                    updatingFields = true;
                    try { game.Text = InstallationPaths.ResolveGame(config, folder); }
                    finally { updatingFields = false; }
                }
                status.Text = "The launcher is installed. You can open or reinstall it.";
                // Each successful detection also recreates the Start menu shortcut, and a failure
                // is appended to the status instead of clearing installed.
                try { Shortcut(folder, false, locations.StartMenu); }
                catch (Exception ex) { status.Text += " Could not create the Start menu shortcut: " + ex.Message; }
            }
            else status.Text = "Choose the folders and click Install launcher. Your game files are kept.";
        } catch (Exception ex) {
            // Errors from superseded checks are dropped, so they cannot override the state of the
            // current folder.
            if (generation == detectionGeneration) {
                installed = false;
                status.Text = ex.Message;
            }
        }
        finally { if (generation == detectionGeneration) { detecting = false; UpdateActions(); } }
    }
    private async Task MainFolderChangedAsync() {
        try {
            string main = Program.Normalize(mainFolder.Text);
            (string derivedLauncher, string derivedGame) = InstallationPaths.ForRoot(main);
            // The game folder follows the main folder only if the user never edited it and it
            // still equals the game folder derived from the previous main folder, compared
            // case-insensitively. A custom game folder is kept.
            bool gameFollowsMain = !gameEdited && Program.Normalize(game.Text).Equals(InstallationPaths.ForRoot(previousMain).Game, StringComparison.OrdinalIgnoreCase);
            updatingFields = true;
            // updatingFields stops the launcher TextChanged handler from starting a detection,
            // because detection is awaited explicitly right after.
            try { launcher.Text = derivedLauncher; if (gameFollowsMain) game.Text = derivedGame; previousMain = main; }
            finally { updatingFields = false; }
            await DetectSelectedAsync();
        } catch (Exception ex) { installed = false; status.Text = ex.Message; UpdateActions(); }
    }
    /// <summary>
    /// Writes to a uniquely named temporary file, flushes it to disk, then moves it over the state
    /// file with overwrite. A reader sees the old file or the complete new one, and the finally
    /// block deletes the temporary file if the move did not happen.
    /// </summary>
    private void RememberLauncher(string folder) {
        UpdateRules.NoLinks(locations.StateFile); Directory.CreateDirectory(Path.GetDirectoryName(locations.StateFile)!);
        string temporary = locations.StateFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(JsonSerializer.SerializeToUtf8Bytes(new { launcherDirectory = folder })); output.Flush(true); } File.Move(temporary, locations.StateFile, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// SetBusy runs before any await, so repeated clicks are ignored while the install runs.
    /// </summary>
    private async Task InstallSelectedAsync() {
        SetBusy(true); bool completed = false; var warnings = new List<string>();
        try {
            string selected = Program.Normalize(launcher.Text), selectedGame = Program.Normalize(game.Text);
            // Captured before the worker task starts, so Install receives the state at the moment
            // of the click.
            bool explicitGameChange = gameEdited;
            status.Text = "Installing launcher…";
            await Task.Run(() => Program.Install(selected, selectedGame, explicitGameChange));
            // The installation is checked again after Install, and a launcher that cannot open
            // counts as a failure.
            installed = Program.IsInstalled(selected);
            if (!installed) throw new IOException("The installation is incomplete. The launcher cannot open.");
            // Resetting gameEdited after success lets later detections fill the game folder from
            // the configuration again.
            completed = true; gameEdited = false;
            updatingFields = true;
            try { game.Text = Program.InstalledConfiguration(selected).InstallDirectory; }
            finally { updatingFields = false; }
            // Failures of the steps after install become warnings; the installation still counts
            // as completed.
            void Protect(Action action) { try { action(); } catch (Exception ex) { warnings.Add(ex.Message); } }
            Protect(() => RememberLauncher(selected));
            Protect(() => Shortcut(selected, false, locations.StartMenu));
            if (shortcut.IsChecked == true) Protect(() => Shortcut(selected, false, locations.Desktop));
            status.Text = "Launcher installed. Click Open launcher.";
            if (warnings.Count > 0) status.Text += " Warnings: " + string.Join(" ", warnings);
        } catch (Exception ex) { status.Text = ex.Message; }
        finally { SetBusy(false); }
        // Opening happens after SetBusy(false), and only when the install step completed.
        if (completed && launch.IsChecked == true) OpenLauncher();
    }
    /// <summary>
    /// The installation is checked again before starting, so a launcher removed in the meantime
    /// clears installed and shows a message instead.
    /// </summary>
    private void OpenLauncher() { try {
        string selected = Program.Normalize(launcher.Text);
        if (!Program.IsInstalled(selected)) { installed = false; UpdateActions(); throw new IOException("The installation is incomplete. Reinstall the launcher before opening it."); }
        // Started through the shell, with the launcher folder as working directory.
        open(new(Path.Combine(selected, "GarlaTecLauncher.exe")) { UseShellExecute = true, WorkingDirectory = selected });
    } catch (Exception ex) { status.Text = "Could not open the launcher: " + ex.Message; } }
    /// <summary>
    /// The shortcut file is always named GarlaTec.lnk, in the given folder or on the desktop when
    /// none is given.
    /// </summary>
    internal static void Shortcut(string launcher, bool remove, string? directory = null) {
        string path = Path.Combine(directory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GarlaTec.lnk");
        string target = Path.Combine(launcher, "GarlaTecLauncher.exe");
        UpdateRules.NoLinks(path);
        // Removing a shortcut that does not exist does nothing.
        if (remove && !File.Exists(path)) return;
        // Creating requires the launcher executable to exist, and the target folder is created
        // when missing.
        if (!remove) { if (!File.Exists(target)) throw new IOException("Cannot create a shortcut because the launcher is missing."); UpdateRules.NoLinks(Path.GetDirectoryName(path)!); Directory.CreateDirectory(Path.GetDirectoryName(path)!); }
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic? shortcut = null;
        try {
            shortcut = shell.CreateShortcut(path);
            // CreateShortcut loads an existing .lnk, so a shortcut with a different target is
            // neither overwritten nor deleted, and the call throws instead.
            if (File.Exists(path) && !string.Equals((string)shortcut.TargetPath, target, StringComparison.OrdinalIgnoreCase)) throw new IOException("The existing shortcut points to another installation and was kept.");
            if (remove) File.Delete(path); else { shortcut.TargetPath = target; shortcut.WorkingDirectory = launcher; shortcut.IconLocation = target + ",0"; shortcut.Description = "GarlaTec Launcher"; shortcut.Save(); VerifyShortcut(launcher, path); }
        } finally {
            // The COM objects are released in finally even when a step throws.
            if (shortcut is not null) Marshal.FinalReleaseComObject(shortcut);
            Marshal.FinalReleaseComObject(shell);
        }
    }
    /// <summary>
    /// Reopens the saved shortcut and requires the launcher target, the launcher folder as working
    /// directory, an icon taken from the target and no arguments. Any mismatch throws.
    /// </summary>
    internal static void VerifyShortcut(string launcher, string path) {
        UpdateRules.NoLinks(path);
        if (!File.Exists(path)) throw new IOException("Could not create the shortcut.");
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!; dynamic? shortcut = null;
        try { shortcut = shell.CreateShortcut(path); string target = Path.Combine(launcher, "GarlaTecLauncher.exe"); bool current = string.Equals((string)shortcut.TargetPath, target, StringComparison.OrdinalIgnoreCase) && string.Equals((string)shortcut.WorkingDirectory, launcher, StringComparison.OrdinalIgnoreCase) && ((string)shortcut.IconLocation).StartsWith(target + ",", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty((string)shortcut.Arguments); if (!current) throw new IOException("The shortcut does not point to the installed launcher."); }
        finally { if (shortcut is not null) Marshal.FinalReleaseComObject(shortcut); Marshal.FinalReleaseComObject(shell); }
    }
    /// <summary>
    /// Adds a labelled row with an optional Browse button and registers the controls in inputs.
    /// </summary>
    private void Field(StackPanel form, string label, TextBox field, bool browseAllowed = true) {
        var labelControl = new Label { Content = label, Target = field, Padding = new Thickness(0), FontWeight = FontWeights.SemiBold, Foreground = Foreground }; form.Children.Add(labelControl);
        // Screen readers get the label without the access key underscore.
        AutomationProperties.SetName(field, label.Replace("_", ""));
        var row = new DockPanel { Margin = new Thickness(0, 7, 0, 16) };
        var browse = new Button { Content = "Browse…", Margin = new Thickness(10, 0, 0, 0) }; AutomationProperties.SetName(browse, "Browse for " + label.Replace("_", ""));
        browse.Click += (_, _) => {
            if (busy) return;
            var dialog = new OpenFolderDialog { Title = label.Replace("_", "") };
            // Setting Text raises TextChanged, so a chosen main folder starts the same update as
            // typing.
            if (dialog.ShowDialog(this) == true) field.Text = dialog.FolderName;
        };
        // The Browse button is docked right and added before the box, so the box fills the
        // remaining width.
        DockPanel.SetDock(browse, Dock.Right);
        if (browseAllowed) row.Children.Add(browse);
        row.Children.Add(field);
        form.Children.Add(row);
        inputs.Add(field); if (browseAllowed) inputs.Add(browse);
    }
    /// <summary>
    /// Holds every path the window uses, so tests can pass other folders to the constructor.
    /// </summary>
    internal sealed record SetupLocations(string DefaultLauncher, string DefaultGame, string Desktop, string StartMenu, string StateFile) {
        /// <summary>
        /// The Start menu entry lives in a GarlaTec subfolder of Programs. The remembered folder is
        /// stored under local application data.
        /// </summary>
        internal static SetupLocations Current() => new(InstallationPaths.DefaultLauncher, InstallationPaths.DefaultGame, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "GarlaTec"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarlaTec", "Setup", "installation.json"));
    }
}
