/*
 * Serves a feed folder from a temporary directory as an in-process HTTP handler, so an Updater
 * built by CreateUpdater fetches its files without a network. Tests publish release files with Put
 * or Release, then sign a manifest with Publish. They run the check-and-apply cycle through
 * InstallAsync and inspect the Game folder. Every requested path is recorded in Requests, and
 * disposing the handler deletes both folders.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarlaTec.Launcher.Tests;

/// <summary>
/// A feed folder served in process to HttpsFeed, signed with a key made for the test, and an empty
/// game folder beside it.
/// </summary>
sealed class TestFeed : HttpMessageHandler
{
    public const string Url = "https://localhost/feed";
    /// <summary>
    /// One fresh directory per instance holds both the feed and the game folders, so tests do not
    /// share files.
    /// </summary>
    readonly string temporary = Directory.CreateTempSubdirectory("garlatec-").FullName;
    public readonly RSA Key = RSA.Create(2048);
    /// <summary>
    /// Appended under a lock in SendAsync; readers should take the same lock while requests may
    /// still be running.
    /// </summary>
    public readonly List<string> Requests = [];
    public readonly bool Atomic;

    public TestFeed(bool atomic = false)
    {
        Atomic = atomic;
        Directory.CreateDirectory(Folder);
        Directory.CreateDirectory(Game);
    }

    public string Folder => Path.Combine(temporary, "feed");
    public string Game => Path.Combine(temporary, "game");
    public string GameFile(string path) => Path.Combine(Game, path);

    // Joined the way the launcher window joins them.
    public Updater CreateUpdater() =>
        new(new HttpsFeed(Url, this), Key.ExportSubjectPublicKeyInfoPem(), null, null, Atomic);

    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    public void Write(string path, byte[] data)
    {
        var full = Path.Combine(Folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, data);
    }

    // Publishes a file under the release and returns its manifest entry.
    public UpdateFile Put(string version, string path, byte[] data)
    {
        Write($"releases/{version}/files/{path}", data);
        // The entry carries the length and uppercase hex SHA-256 of exactly the bytes written, so
        // it matches the served file.
        return new(path, data.Length, Sha(data), path, null);
    }

    public UpdateFile Put(string version, string path, string text) => Put(version, path, Encoding.UTF8.GetBytes(text));

    // The game executable (a script that leaves played.txt), its data folder and the official
    // configuration.
    public List<UpdateFile> Release(string version, string config = "{}") =>
    [
        Put(version, UpdateRules.GameExe, "#!/bin/sh\necho played > played.txt\n"),
        Put(version, "GarlaTec_Data/data.bin", "data " + version),
        Put(version, Updater.OfficialConfig, config)
    ];

    public static Manifest Manifest(string version, IReadOnlyList<UpdateFile> files, int schema = 1,
        IReadOnlyList<TransportPackage>? packages = null, bool packageOnly = false) =>
        new(schema, "GarlaTec", version, "production", UpdateRules.GameExe, DateTimeOffset.UnixEpoch, null, packages,
            false, files, packageOnly);

    // Signs the manifest with RSA-PSS SHA-256 and, on an atomic feed, points current.json at it.
    public string Publish(Manifest manifest)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateRules.Json);
        // An atomic feed keeps each manifest under its release folder and reaches it through
        // current.json; otherwise manifest.json sits at the feed root.
        var prefix = Atomic ? $"releases/{manifest.Version}/" : "";
        Write(prefix + "manifest.json", json);
        Write(prefix + "manifest.sig", Encoding.UTF8.GetBytes(Convert.ToBase64String(
            Key.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))));
        if (Atomic)
            Write("current.json", JsonSerializer.SerializeToUtf8Bytes(new ReleasePointer(1, manifest.Version, Sha(json)), UpdateRules.Json));
        // The hash covers the exact signed bytes, the same value current.json carries.
        return Sha(json);
    }

    public static byte[] Zip(IEnumerable<(string Path, byte[] Data)> entries)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed, and that disposal
        // writes the zip's directory before ToArray reads it.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (path, data) in entries)
            {
                using var output = zip.CreateEntry(path).Open();
                output.Write(data);
            }
        return buffer.ToArray();
    }

    // Check, apply, then the check that follows an update in the launcher window.
    public async Task<UpdatePlan> InstallAsync()
    {
        var updater = CreateUpdater();
        // The plan is disposed after the apply and before the follow-up check runs.
        using (var plan = await updater.CheckAsync(Game, null, default))
            await updater.ApplyAsync(Game, plan, null, default);
        return await updater.CheckAndRestoreOfficialConfigAsync(Game, null, default);
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var path = Uri.UnescapeDataString(request.RequestUri!.AbsolutePath["/feed/".Length..]);
        lock (Requests) Requests.Add(path);
        var file = Path.Combine(Folder, path);
        // A file missing from the feed answers 404 rather than throwing.
        return Task.FromResult(File.Exists(file)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(file)) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    protected override void Dispose(bool disposing)
    {
        // The recursive delete removes the feed, the game folder and anything an update left
        // there.
        if (disposing && Directory.Exists(temporary)) Directory.Delete(temporary, true);
        base.Dispose(disposing);
    }
}
