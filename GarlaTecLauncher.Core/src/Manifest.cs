/*
 * Records describing a published update: the manifest header and file list, each file's size,
 * SHA-256 hash and download sources, optional delta patch descriptors, and transport packages
 * grouping files.
 */
using System.Text.Json.Serialization;

namespace GarlaTec.Launcher;

public sealed record UpdateFile(string Path, long Size, string Sha256, string? Url, UrlMap? Urls,
    DeltaPatch? Delta = null, string? RemotePath = null)
{
    /// <summary>
    /// True when a plain URL or a per-environment map exists; otherwise the file can only be
    /// rebuilt from its delta.
    /// </summary>
    [JsonIgnore] public bool FullFileAvailable => !string.IsNullOrWhiteSpace(Url) || Urls != null;
}

public sealed record DeltaPatch(string Algorithm, string Path, long Size, string Sha256,
    long BaseSize, string BaseSha256, string? Url);

public sealed record UrlMap(string? Development, string? Test, string? Production);

public sealed record Manifest(
    int Schema,
    string Product,
    string Version,
    string Channel,
    string GameExecutable,
    DateTimeOffset PublishedAtUtc,
    string? Momentum,
    IReadOnlyList<TransportPackage>? TransportPackages,
    bool ReplaceUserFiles,
    IReadOnlyList<UpdateFile> Files,
    bool PackageOnly = false
);

public sealed record TransportPackage(string Path, long Size, string Sha256, IReadOnlyList<string> Files);
