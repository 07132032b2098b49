/*
 * Checks the rules that keep a release within bounds: which relative paths are refused, how a
 * manifest path maps under the game root, which manifests and transport packages fail validation,
 * and how the HTTPS feed enforces scheme, size and hash. Every refusal surfaces as
 * InvalidDataException, except a missing feed file, which stays an HttpRequestException.
 */
namespace GarlaTec.Launcher.Tests;

public class RulesTests
{
    /// <summary>
    /// Sixty-four hex characters, the shape of a SHA-256 digest, so that only the field under test
    /// makes a manifest invalid.
    /// </summary>
    static readonly string Sha = new('a', 64);
    /// <summary>
    /// A one-byte file whose URL is its own path and which has no remote path or delta.
    /// </summary>
    static UpdateFile File(string path, long size = 1) => new(path, size, Sha, path, null);

    /// <summary>
    /// Refused: empty, rooted, backslash, parent and empty segments, a trailing dot, a colon, a
    /// reserved device name in any folder, and the launcher's own files.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("a\\b")]
    [InlineData("a/../b")]
    [InlineData("a//b")]
    [InlineData("name.")]
    [InlineData("a:b")]
    [InlineData("Data/COM1.txt")]
    [InlineData("GarlaTecLauncher.Core.dll")]
    [InlineData(".BELDEVO-launcher/receipt.bin")]
    [InlineData("launcher.config.json")]
    public void RelativePath_refuses_unsafe_and_protected_paths(string path) =>
        Assert.Throws<InvalidDataException>(() => UpdateRules.RelativePath(path));

    [Fact]
    public void Target_maps_a_manifest_path_inside_the_root()
    {
        var root = Path.GetTempPath();
        Assert.Equal(Path.Combine(root, "GarlaTec_Data", "a b.pak"), UpdateRules.Target(root, "GarlaTec_Data/a b.pak"));
        Assert.Throws<InvalidDataException>(() => UpdateRules.Target(root, "../outside"));
    }

    /// <summary>
    /// One fault per manifest: names equal but for case, a file that is also a folder, no files, a
    /// version that escapes its folder, a malformed hash, no URL, a delta outside schema 2, an
    /// unknown algorithm, a patch as large as its file, a patch outside deltas/, and a different
    /// game executable.
    /// </summary>
    public static TheoryData<Manifest> InvalidManifests() => new()
    {
        TestFeed.Manifest("1", [File("a"), File("A")]),
        TestFeed.Manifest("1", [File("a"), File("a/b")]),
        TestFeed.Manifest("1", []),
        TestFeed.Manifest("../1", [File("a")]),
        TestFeed.Manifest("1", [File("a") with { Sha256 = "zz" }]),
        TestFeed.Manifest("1", [File("a") with { Url = null }]),
        TestFeed.Manifest("1", [File("a", 10) with { Url = null, Delta = new("xdelta3-vcdiff", "deltas/a", 5, Sha, 10, Sha, null) }]),
        TestFeed.Manifest("1", [File("a", 10) with { Delta = new("bsdiff", "deltas/a", 5, Sha, 10, Sha, null) }], schema: 2),
        TestFeed.Manifest("1", [File("a", 10) with { Delta = new("xdelta3-vcdiff", "deltas/a", 10, Sha, 10, Sha, null) }], schema: 2),
        TestFeed.Manifest("1", [File("a", 10) with { Delta = new("xdelta3-vcdiff", "patches/a", 5, Sha, 10, Sha, null) }], schema: 2),
        TestFeed.Manifest("1", [File("a")]) with { GameExecutable = "Other.exe" },
    };

    [Theory]
    [MemberData(nameof(InvalidManifests))]
    public void Validate_refuses_invalid_manifests(Manifest manifest) =>
        Assert.Throws<InvalidDataException>(() => UpdateRules.Validate(manifest));

    /// <summary>
    /// A package named after its own hash, as the first invalid case requires.
    /// </summary>
    static TransportPackage Package(params string[] files) => new($"transports/{Sha}.zip", 100, Sha, files);

    public static TheoryData<Manifest> InvalidTransports() => new()
    {
        // The archive name is not its hash.
        TestFeed.Manifest("1", [File("a"), File("b")], packages: [Package("a", "b") with { Path = "transports/x.zip" }]),
        // A package must hold at least two files, each listed once across packages.
        TestFeed.Manifest("1", [File("a"), File("b")], packages: [Package("a")]),
        TestFeed.Manifest("1", [File("a"), File("b")], packages: [Package("a", "b"), Package("a", "b") with { Path = $"transports/{new string('b', 64)}.zip", Sha256 = new('b', 64) }]),
        TestFeed.Manifest("1", [File("a"), File("b")], packages: [Package("a", "c")]),
        // Outside package-only releases a packaged file stays under 64 KiB.
        TestFeed.Manifest("1", [File("a", 65536), File("b")], packages: [Package("a", "b")]),
        TestFeed.Manifest("1", [File("a.bundle"), File("b")], packages: [Package("a.bundle", "b")], packageOnly: true),
        // In a package-only release every file has exactly one source.
        TestFeed.Manifest("1", [File("a"), File("b"), File("c")], packages: [Package("a", "b")], packageOnly: true),
        TestFeed.Manifest("1", [File("a"), File("b") with { RemotePath = "releases/1/files/b" }], packages: [Package("a", "b")], packageOnly: true),
        TestFeed.Manifest("1", [File("a") with { RemotePath = "releases/1/files/A" }]),
    };

    [Theory]
    [MemberData(nameof(InvalidTransports))]
    public void Transport_validation_refuses_invalid_packages_and_sources(Manifest manifest) =>
        Assert.Throws<InvalidDataException>(() => ZipTransport.Validate(manifest));

    [Fact]
    public void Transport_validation_accepts_a_package_only_release_with_remote_sources() =>
        ZipTransport.Validate(TestFeed.Manifest("1", [File("a"), File("b"), File("c") with { RemotePath = "releases/1/files/c" }],
            packages: [Package("a", "b")], packageOnly: true));

    [Fact]
    public async Task HttpsFeed_checks_url_size_and_hash()
    {
        // Plain HTTP and a query string in the base URL are both refused at construction.
        Assert.Throws<InvalidDataException>(() => new HttpsFeed("http://localhost/feed"));
        Assert.Throws<InvalidDataException>(() => new HttpsFeed("https://localhost/feed?key=1"));
        using var handler = new TestFeed();
        handler.Write("file.bin", "0123456789"u8.ToArray());
        IVerifiedFeed feed = new HttpsFeed(TestFeed.Url, handler);
        var target = Path.Combine(handler.Game, "file.bin");

        Assert.Equal(10, (await feed.ReadAsync("file.bin", 10, default)).Length);
        // Ten bytes are served, so expecting 9 or 11 fails. A matching size with a different hash
        // fails too.
        await Assert.ThrowsAsync<InvalidDataException>(() => feed.ReadAsync("file.bin", 9, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => feed.DownloadAsync("file.bin", target, 11, null, default));
        System.IO.File.Delete(target);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            feed.DownloadVerifiedAsync("file.bin", target, new("file.bin", 10, Sha, null, null), null, default));
        // A missing file fails as an HTTP error, not as invalid data.
        await Assert.ThrowsAsync<HttpRequestException>(() => feed.ReadAsync("missing", 10, default));
    }
}
