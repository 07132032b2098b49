namespace GarlaTec.Launcher;

/// <summary>
/// launcher.config.json, read with UpdateRules.Json: the feed, its trusted key, the game folder
/// (blank for the Game folder beside the launcher) and whether the feed publishes current.json.
/// </summary>
public sealed record LauncherConfig(string UpdatesBaseUrl, string PublicKeyPem, string InstallDirectory, bool AtomicFeed);
