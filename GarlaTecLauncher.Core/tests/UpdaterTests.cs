/*
 * Drives the updater end to end against a TestFeed that serves a signed release from a local
 * folder. It covers checking, applying, delta patches rebuilt with the xdelta3 tool, zip transport
 * packages, removal of dropped files, journal rollback, rehash policy, play checks and atomic
 * release pointers. Most tests publish a manifest, install it through feed.InstallAsync, then
 * change the feed or the game folder and check again. TestFeed.Requests records every feed path
 * fetched, which the tests use to prove what was or was not downloaded.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarlaTec.Launcher.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task Check_lists_pending_files_and_refuses_a_bad_signature()
    {
        using var feed = new TestFeed();
        var files = feed.Release("1");
        feed.Publish(TestFeed.Manifest("1", files));
        // Nothing is installed yet, so every file is pending. The download is their summed size,
        // and the plan is not verified for play.
        using (var plan = await feed.CreateUpdater().CheckAsync(feed.Game, null, default))
        {
            Assert.Equal(files, plan.Pending);
            Assert.Equal(files.Sum(f => f.Size), plan.DownloadBytes);
            Assert.False(plan.VerifiedForPlay);
        }

        // A signature that cannot verify aborts the install before any game file is written, so
        // only the work folder is left.
        feed.Write("manifest.sig", "AAAA"u8.ToArray());
        await Assert.ThrowsAsync<InvalidDataException>(() => feed.InstallAsync());
        Assert.Equal(new[] { UpdateRules.WorkName }, Directory.GetFileSystemEntries(feed.Game).Select(e => Path.GetFileName(e)));
    }

    [Fact]
    public async Task Apply_installs_a_full_release_that_is_ready_to_play()
    {
        using var feed = new TestFeed();
        // The second argument is the official configuration's content, which is checked after
        // install.
        var hash = feed.Publish(TestFeed.Manifest("1", feed.Release("1", "{\"official\":true}")));
        using var plan = await feed.InstallAsync();

        Assert.True(plan.VerifiedForPlay);
        Assert.Equal("{\"official\":true}", File.ReadAllText(feed.GameFile(Updater.OfficialConfig)));
        // The receipt loads only through a trust built from the feed's public key. It records the
        // hash that Publish returned.
        var trust = InstallationReceipt.Trust(feed.Key.ExportSubjectPublicKeyInfoPem());
        Assert.Equal(hash, InstallationReceipt.Load(feed.Game, trust)?.ManifestHash);
    }

    // Release 1 installed with the given data file, the base of a delta.
    static async Task<TestFeed> InstalledWithData(byte[] data)
    {
        var feed = new TestFeed();
        var v1 = feed.Release("1");
        // Index 1 of a release is its data file, replaced here with the given bytes.
        v1[1] = feed.Put("1", "GarlaTec_Data/data.bin", data);
        feed.Publish(TestFeed.Manifest("1", v1));
        (await feed.InstallAsync()).Dispose();
        return feed;
    }

    // Publishes release 2, whose data file has one byte changed and comes only as an xdelta3 patch.
    static (List<UpdateFile> Files, byte[] Updated, byte[] Patch) PublishDelta(TestFeed feed, byte[] original)
    {
        var updated = original.ToArray();
        // Flipping byte 100 changes one byte and keeps the length, so the patch stays small. The
        // original must be longer than 100 bytes.
        updated[100] ^= 0xFF;
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, "old"), original);
            File.WriteAllBytes(Path.Combine(folder, "new"), updated);
            // Encodes a VCDIFF patch from old to new into the file named patch. xdelta3 must be
            // findable for the process to start.
            using (var xdelta = Process.Start(new ProcessStartInfo("xdelta3", "-e -s old new patch") { WorkingDirectory = folder })!)
                xdelta.WaitForExit();
            var patch = File.ReadAllBytes(Path.Combine(folder, "patch"));
            feed.Write("releases/2/deltas/data.bin.vcdiff", patch);
            var files = feed.Release("2");
            // With no URL, the file can only be rebuilt from the patch. The delta records the
            // patch size and hash, then the base size and hash it applies to.
            files[1] = new(files[1].Path, updated.Length, TestFeed.Sha(updated), null, null,
                new("xdelta3-vcdiff", "deltas/data.bin.vcdiff", patch.Length, TestFeed.Sha(patch), original.Length,
                    TestFeed.Sha(original), null));
            feed.Publish(TestFeed.Manifest("2", files, schema: 2));
            return (files, updated, patch);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task Delta_update_is_rebuilt_with_xdelta3()
    {
        var original = RandomNumberGenerator.GetBytes(64 * 1024);
        using var feed = await InstalledWithData(original);

        var (_, updated, patch) = PublishDelta(feed, original);
        var updater = feed.CreateUpdater();
        using (var plan = await updater.CheckAsync(feed.Game, null, default))
        {
            // Only the patch is counted for download, and the full data file is never requested.
            Assert.Equal(patch.Length, plan.DownloadBytes);
            await updater.ApplyAsync(feed.Game, plan, null, default);
        }

        Assert.Equal(updated, File.ReadAllBytes(feed.GameFile("GarlaTec_Data/data.bin")));
        Assert.DoesNotContain(feed.Requests, r => r == "releases/2/files/GarlaTec_Data/data.bin");
    }

    [Fact]
    public async Task Delta_with_a_changed_base_needs_a_full_repair()
    {
        var original = RandomNumberGenerator.GetBytes(4096);
        using var feed = await InstalledWithData(original);
        // The installed base no longer matches the delta's base hash, so the patch cannot apply.
        File.WriteAllText(feed.GameFile("GarlaTec_Data/data.bin"), "edited");

        var (v2, updated, _) = PublishDelta(feed, original);
        var file = v2[1];
        var updater = feed.CreateUpdater();
        // Without a published full file there is no repair.
        await Assert.ThrowsAsync<RepairUnavailableException>(() => updater.CheckAsync(feed.Game, null, default));

        // Publishing the full file under its own path makes a repair possible. The check lists the
        // file, and apply refuses it until allowFullRepair is set.
        v2[1] = file with { Url = file.Path };
        feed.Put("2", file.Path, updated);
        feed.Publish(TestFeed.Manifest("2", v2, schema: 2));
        using var plan = await updater.CheckAsync(feed.Game, null, default);
        Assert.Equal(file.Path, Assert.Single(plan.RepairFiles!));
        await Assert.ThrowsAsync<RepairRequiredException>(() => updater.ApplyAsync(feed.Game, plan, null, default));
        await updater.ApplyAsync(feed.Game, plan, null, default, allowFullRepair: true);
        Assert.Equal(updated, File.ReadAllBytes(feed.GameFile(file.Path)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Zip_transport_packages_install_their_files(bool packageOnly)
    {
        using var feed = new TestFeed();
        var files = feed.Release("1");
        // One archive holds every file of the release and is named after its lowercase hash.
        var archive = TestFeed.Zip(files.Select(f => (f.Path, File.ReadAllBytes(Path.Combine(feed.Folder, "releases/1/files", f.Path)))));
        var package = new TransportPackage($"transports/{TestFeed.Sha(archive).ToLowerInvariant()}.zip", archive.Length,
            TestFeed.Sha(archive), files.Select(f => f.Path).ToList());
        // A package-only release keeps the archive at the feed root; otherwise it sits in the
        // release folder.
        feed.Write((packageOnly ? "" : "releases/1/") + package.Path, archive);
        feed.Publish(TestFeed.Manifest("1", files, packages: [package], packageOnly: packageOnly));

        using (var check = await feed.CreateUpdater().CheckAsync(feed.Game, null, default))
            Assert.Equal(packageOnly ? archive.Length : files.Sum(f => f.Size), check.DownloadBytes);
        using var plan = await feed.InstallAsync();

        Assert.True(plan.VerifiedForPlay);
        Assert.Contains((packageOnly ? "" : "releases/1/") + package.Path, feed.Requests);
        Assert.DoesNotContain(feed.Requests, r => r.Contains("/files/"));
    }

    [Fact]
    public async Task A_file_that_left_the_manifest_is_removed_unless_modified()
    {
        using var feed = new TestFeed();
        var v1 = feed.Release("1");
        v1.Add(feed.Put("1", "GarlaTec_Data/old.bin", "old"));
        v1.Add(feed.Put("1", "GarlaTec_Data/edited.bin", "edited"));
        feed.Publish(TestFeed.Manifest("1", v1));
        (await feed.InstallAsync()).Dispose();
        // Edited after install, this file no longer matches what release 1 installed, so it
        // survives release 2 while old.bin is deleted.
        File.WriteAllText(feed.GameFile("GarlaTec_Data/edited.bin"), "mine");

        feed.Publish(TestFeed.Manifest("2", feed.Release("2")));
        using var plan = await feed.InstallAsync();

        Assert.True(plan.VerifiedForPlay);
        Assert.False(File.Exists(feed.GameFile("GarlaTec_Data/old.bin")));
        Assert.Equal("mine", File.ReadAllText(feed.GameFile("GarlaTec_Data/edited.bin")));
    }

    [Fact]
    public async Task Check_rolls_back_the_journal_of_an_interrupted_apply()
    {
        using var feed = new TestFeed();
        feed.Publish(TestFeed.Manifest("1", feed.Release("1", "v1")));
        (await feed.InstallAsync()).Dispose();

        // The state an apply of release 2 leaves when it stops after installing the configuration.
        var v2 = feed.Release("2", "v2");
        feed.Publish(TestFeed.Manifest("2", v2));
        // Hand-built journal state: the old configuration is moved into backup, the new one is
        // written in its place, and a journal entry names it.
        var transaction = Path.Combine(feed.Game, UpdateRules.WorkName, "transaction");
        var config = feed.GameFile(Updater.OfficialConfig);
        Directory.CreateDirectory(Path.Combine(transaction, "backup", "Config"));
        File.Move(config, Path.Combine(transaction, "backup", Updater.OfficialConfig));
        File.WriteAllText(config, "v2");
        File.WriteAllBytes(Path.Combine(transaction, "journal.json"),
            JsonSerializer.SerializeToUtf8Bytes(new[] { new JournalEntry(Updater.OfficialConfig, true) }, UpdateRules.Json));

        using var plan = await feed.CreateUpdater().CheckAsync(feed.Game, null, default);

        // The check restores the backup and removes the journal before planning.
        Assert.Equal("v1", File.ReadAllText(config));
        Assert.False(File.Exists(Path.Combine(transaction, "journal.json")));
        // The rolled-back copy stays staged, so only the data file is downloaded.
        Assert.Equal(2, plan.Pending.Count);
        Assert.Equal(v2[1].Size, plan.DownloadBytes);
    }

    [Fact]
    public async Task Files_staged_for_a_superseded_release_do_not_block_the_next_update()
    {
        using var feed = new TestFeed();
        feed.Publish(TestFeed.Manifest("1", feed.Release("1")));
        // The game starts while release 1 downloads, so the apply stops with every file staged.
        var guards = 0;
        // The third call of the guard throws, as if the game were running.
        var updater = new Updater(new HttpsFeed(TestFeed.Url, feed), feed.Key.ExportSubjectPublicKeyInfoPem(),
            _ => { if (++guards == 3) throw new IOException("The game is running."); });
        using (var plan = await updater.CheckAsync(feed.Game, null, default))
            await Assert.ThrowsAsync<IOException>(() => updater.ApplyAsync(feed.Game, plan, null, default));

        feed.Publish(TestFeed.Manifest("2", feed.Release("2")));
        // Release 2 installs over the files left staged for release 1.
        using var installed = await feed.InstallAsync();
        Assert.True(installed.VerifiedForPlay);
        Assert.Equal("data 2", File.ReadAllText(feed.GameFile("GarlaTec_Data/data.bin")));
    }

    [Fact]
    public async Task Verify_rehashes_every_file_and_the_official_config_is_restored()
    {
        using var feed = new TestFeed();
        var files = feed.Release("1");
        feed.Publish(TestFeed.Manifest("1", files));
        (await feed.InstallAsync()).Dispose();
        var updater = feed.CreateUpdater();

        (await updater.CheckAsync(feed.Game, null, default)).Dispose();
        // A plain check rehashes only two files and trusts the rest from the receipt. forceFull
        // rehashes every file.
        Assert.Equal(2, updater.LastHashedFiles);
        (await updater.CheckAsync(feed.Game, null, default, forceFull: true)).Dispose();
        Assert.Equal(files.Count, updater.LastHashedFiles);

        // An edit of the same length and a later write time is not taken from the receipt.
        var data = feed.GameFile("GarlaTec_Data/data.bin");
        // The upper-case text is the only change, and rehashing catches it, so the data file alone
        // is pending.
        File.WriteAllText(data, "DATA 1");
        File.SetLastWriteTimeUtc(data, DateTime.UtcNow.AddMinutes(1));
        using (var plan = await updater.CheckAsync(feed.Game, null, default))
            Assert.Equal("GarlaTec_Data/data.bin", Assert.Single(plan.Pending).Path);

        File.WriteAllText(feed.GameFile(Updater.OfficialConfig), "{\"cheat\":1}");
        // The tampered configuration is overwritten with the official {} and the plan reports it
        // as verified.
        using var restored = await updater.CheckAndRestoreOfficialConfigAsync(feed.Game, null, default);
        Assert.Equal("{}", File.ReadAllText(feed.GameFile(Updater.OfficialConfig)));
        Assert.True(restored.ConfigVerified);
    }

    [Fact]
    public async Task Play_reuses_the_verified_plan_and_launches_the_game()
    {
        using var feed = new TestFeed();
        feed.Publish(TestFeed.Manifest("1", feed.Release("1")));
        (await feed.InstallAsync()).Dispose();
        // Mode 0755 lets the test release's game executable run on Unix.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(feed.GameFile(UpdateRules.GameExe), (UnixFileMode)0b111_101_101);
        var updater = feed.CreateUpdater();

        using var plan = await updater.CheckForPlayAsync(feed.Game, null, null, default);
        Assert.True(plan.VerifiedForPlay);
        // Passing the verified plan back returns that same plan instead of checking again.
        Assert.Same(plan, await updater.CheckForPlayAsync(feed.Game, plan, null, default));
        using (var game = Updater.Launch(feed.Game, plan))
            await game.WaitForExitAsync();
        // The game wrote played.txt, which shows it ran.
        Assert.True(File.Exists(feed.GameFile("played.txt")));

        // Appending one space to the official configuration makes Launch refuse the plan with an
        // IOException.
        File.AppendAllText(feed.GameFile(Updater.OfficialConfig), " ");
        Assert.Throws<IOException>(() => Updater.Launch(feed.Game, plan));
    }

    [Fact]
    public async Task Atomic_feed_installs_the_pointed_release_and_refuses_a_mismatched_pointer()
    {
        using var feed = new TestFeed(atomic: true);
        feed.Publish(TestFeed.Manifest("1", feed.Release("1")));
        using (var plan = await feed.InstallAsync())
            Assert.True(plan.VerifiedForPlay);
        // With an atomic feed, the manifest comes from the release folder.
        Assert.Contains("releases/1/manifest.json", feed.Requests);

        // A pointer to release 1 whose manifest hash differs from the published one is refused,
        // and the error message names the release pointer.
        feed.Write("current.json", JsonSerializer.SerializeToUtf8Bytes(new ReleasePointer(1, "1", new string('0', 64)), UpdateRules.Json));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => feed.CreateUpdater().CheckAsync(feed.Game, null, default));
        Assert.Contains("release pointer", error.Message);
    }
}
