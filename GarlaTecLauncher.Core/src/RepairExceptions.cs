namespace GarlaTec.Launcher;

/// <summary>
/// A delta's base no longer matches the local file, so the full file has to be downloaded.
/// </summary>
public sealed class RepairRequiredException(IReadOnlyList<string> files, long bytes) : Exception(
    $"{files.Count} local file(s) changed and need a full repair ({bytes / 1048576.0:0.00} MiB to download). Check for updates again to repair them.");

/// <summary>
/// A file needs a full repair, but the release publishes only a delta for it.
/// </summary>
public sealed class RepairUnavailableException(IReadOnlyList<string> files) : Exception(
    "These files need a full repair that this update channel does not provide: " + string.Join(", ", files) + ". Contact support.");
