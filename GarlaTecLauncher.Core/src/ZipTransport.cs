/*
 * Checks the transport ZIP lists in a manifest, then unpacks one downloaded ZIP into a staging
 * directory. Validate works on the manifest alone: it bounds each package, ties each packaged path
 * to exactly one manifest file and checks that remote paths mirror file paths. Extract relies on
 * those rules, checking the archive and each entry against the package and its UpdateFile records,
 * and writes only needed paths not already in place.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarlaTec.Launcher;

// A ZIP is transport only: the archive hash is checked against the manifest,
// entry names are checked again, sizes are bounded, and each extracted byte stream is
// hashed while it is written.
internal static class ZipTransport
{
    /// <summary>
    /// Throws InvalidDataException at the first broken rule; returns early when there are no
    /// packages, no package-only mode and no remote paths.
    /// </summary>
    internal static void Validate(Manifest manifest)
    {
        var packages = manifest.TransportPackages;
        if (packages is null && !manifest.PackageOnly && !manifest.Files.Any(f => f.RemotePath is not null)) return;
        // A null list counts as empty, so a package-only manifest then needs a remote path on
        // every file.
        packages ??= [];
        if (packages.Count > 10000)
            throw new InvalidDataException("Too many transport packages.");
        // ToDictionary throws ArgumentException if two files share a path differing only in case.
        var byPath = manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // covered spans all packages, so a file may sit in only one package.
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in packages)
        {
            var rel = p.Path ?? throw new InvalidDataException("Empty ZIP path.");
            var sha = p.Sha256 ?? throw new InvalidDataException("Empty ZIP hash.");
            // 134217728 is 128 MiB; the name must be transports/<hash>.zip, where the stem equals
            // Sha256 ignoring case.
            if (!Regex.IsMatch(rel, "^transports/[a-fA-F0-9]{64}\\.zip$") || p.Size <= 0 ||
                p.Size > 134217728L ||
                    !Regex.IsMatch(sha, "^[a-fA-F0-9]{64}$") ||
                    !Path.GetFileNameWithoutExtension(rel).Equals(sha, StringComparison.OrdinalIgnoreCase) ||
                    !paths.Add(rel) || p.Files is null || p.Files.Count is < 2 or > 8192)
                throw new InvalidDataException("Invalid transport package.");
            long extracted = 0;
            foreach (var path in p.Files)
            {
                UpdateRules.RelativePath(path);
                // Packaged files must be whole-file downloads with no delta, under 8 MiB in
                // package-only mode or 64 KiB otherwise.
                if (!byPath.TryGetValue(path, out var expected) || !covered.Add(path) ||
                    !expected.FullFileAvailable || expected.Delta is not null ||
                    expected.Size >= (manifest.PackageOnly
                        ? 8388608L
                        : 65536L))
                    throw new InvalidDataException("Invalid file entry in the transport package.");
                if (manifest.PackageOnly && expected.Path.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("AssetBundles must be distributed without repackaging.");
                // checked raises OverflowException on overflow; the uncompressed total is then
                // held to 128 MiB.
                extracted = checked(extracted + expected.Size);
            }
            if (extracted > 134217728L)
                throw new InvalidDataException("The extracted package is too large.");
        }
        foreach (var file in manifest.Files)
        {
            if (file.RemotePath is not null)
            {
                UpdateRules.RelativePath(file.RemotePath);
                var releasePrefix = Regex.Match(
                    file.RemotePath,
                    "^releases/[A-Za-z0-9][A-Za-z0-9._-]{0,63}/files/");
                // The rest after the prefix must equal Path, case included:
                // releases/r1/files/data/a.txt is valid only for Path data/a.txt.
                if (!releasePrefix.Success ||
                    file.RemotePath[releasePrefix.Length..] != file.Path)
                    throw new InvalidDataException("Invalid remote source.");
            }

            // In package-only mode a packaged file must lack a remote path and an unpackaged one
            // must have it.
            if (manifest.PackageOnly && covered.Contains(file.Path) == (file.RemotePath is not null))
                throw new InvalidDataException("Each file must have exactly one active source.");
        }
    }

    internal static async Task Extract(string archive, string stage, TransportPackage package,
        Dictionary<string, UpdateFile> files, HashSet<string> needed, CancellationToken token)
    {
        using var locked = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true);
        // Size and hash are checked before ZipArchive parses anything, so no entry is read from an
        // unverified archive.
        if (locked.Length != package.Size ||
            !Convert.ToHexString(await SHA256.HashDataAsync(locked, token)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("ZIP SHA-256 verification failed.");
        // Hashing read to the end, so the stream is rewound.
        locked.Position = 0;
        using var zip = new ZipArchive(locked, ZipArchiveMode.Read);
        var expected = new HashSet<string>(package.Files, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Since each entry must be listed and unique, an equal count means the archive holds
        // exactly the listed files.
        if (zip.Entries.Count != expected.Count)
            throw new InvalidDataException("Incorrect number of ZIP entries.");
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            UpdateRules.RelativePath(entry.FullName);
            // The high 16 bits of ExternalAttributes carry a Unix mode, where 0xA000 marks a
            // symbolic link.
            if (!expected.Contains(entry.FullName) || !seen.Add(entry.FullName) ||
                !files.TryGetValue(entry.FullName, out var dto) ||
                entry.Length != dto.Size || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("Unexpected ZIP entry.");
            if (!needed.Contains(dto.Path)) continue;
            var dest = UpdateRules.Target(stage, dto.Path);
            // Skips the write when UpdateRules.Matches reports the staged file already fits the
            // record.
            if (await UpdateRules.Matches(dest, dto, token)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Deleting first lets CreateNew fail if a file reappears at dest before opening.
            if (File.Exists(dest)) File.Delete(dest);
            using var input = entry.Open();
            using var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
            try
            {
                long bytes = 0;
                int n;
                while ((n = await input.ReadAsync(buffer.AsMemory(0, 128 * 1024), token)) > 0)
                {
                    // The check runs before each write, so bytes beyond dto.Size are never
                    // written, whatever the entry header claims.
                    bytes += n; if (bytes > dto.Size) throw new InvalidDataException("The ZIP entry exceeded its expected size.");
                    await output.WriteAsync(buffer.AsMemory(0, n), token);
                    hash.AppendData(buffer, 0, n);
                }
                // Data is hashed as it streams, so a short stream or wrong digest fails without
                // re-reading the file.
                if (bytes != dto.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(dto.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA-256 verification failed for a ZIP entry.");
                token.ThrowIfCancellationRequested(); output.Flush(true);
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
        }
    }
}
