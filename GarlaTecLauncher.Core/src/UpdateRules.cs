/*
 * Checks the updater applies before writing into a game folder. Validate vets a parsed manifest's
 * header, file entries, delta descriptors, total size and file/folder clashes, then defers to
 * ZipTransport. Target maps a manifest path to an absolute path inside the root with no reparse
 * point along it. The installation checks, EnsureGameClosed and Matches gate the update on the
 * folder's layout, on that game copy not running, and on whether a local file already matches by
 * size and SHA-256.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarlaTec.Launcher;

public static class UpdateRules
{
    public const int MaxManifestBytes = 16 * 1024 * 1024;
    public const string GameExe = "GarlaTec.exe";
    public const string WorkName = ".beldevo-launcher";
    /// <summary>
    /// Camel case maps record properties such as GameExecutable to JSON keys like gameExecutable.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Accepts only forward-slash relative paths up to 220 characters whose segments are non-empty,
    /// are not dot segments, and have no trailing dots or spaces, no control or reserved characters
    /// and no Windows device name, so con.txt fails while console.txt passes; a first segment
    /// naming the work folder, launcher files or its config is refused as protected.
    /// </summary>
    public static void RelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 220 || path.Contains('\\') ||
            path.StartsWith('/'))
        {
            throw new InvalidDataException($"Invalid update path: {path}");
        }

        foreach (var part in path.Split('/'))
        {
            if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                part.Any(c => c < ' ' || ":*?\"<>|".Contains(c)) ||
                Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)",
                RegexOptions.IgnoreCase))
                throw new InvalidDataException($"Invalid update path: {path}");
        }

        var firstPart = path.Split('/')[0];
        if (firstPart.Equals(WorkName, StringComparison.OrdinalIgnoreCase) ||
            firstPart.StartsWith("GarlaTecLauncher", StringComparison.OrdinalIgnoreCase) ||
            firstPart.Equals("launcher.config.json", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Protected local file: {path}");
        }
    }

    /// <summary>
    /// Walks up to the filesystem root, throwing if any existing component is a reparse point such
    /// as a link or junction; missing components are skipped, so targets not yet created still
    /// pass.
    /// </summary>
    public static void NoLinks(string fullPath)
    {
        var current = new DirectoryInfo(Path.GetFullPath(fullPath));
        while (current != null)
        {
            if ((File.Exists(current.FullName) || Directory.Exists(current.FullName)) &&
                (File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0)
                throw new IOException($"Links and junctions are unsupported: {current.FullName}");
            current = current.Parent;
        }
    }

    public static string Target(string root, string relative)
    {
        RelativePath(relative);
        // The trailing separator makes the prefix test exact: for root C:\Game, a result of
        // C:\GameData\x does not start with C:\Game\ and is rejected.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot,
            relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Path is outside the game folder.");
        NoLinks(full);
        return full;
    }

    public static void Validate(Manifest manifest)
    {
        if (manifest.Schema is < 1 or > 2 ||
            manifest.GameExecutable != GameExe ||
            !Regex.IsMatch(manifest.Version ?? "", "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$") ||
            manifest.Files == null || manifest.Files.Count is < 1 or > 100_000)
            throw new InvalidDataException("Invalid manifest.");

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in manifest.Files)
        {
            RelativePath(file.Path);
            // Paths are compared case-insensitively, so A.txt and a.txt count as duplicates; a
            // single file may be at most 100 GiB.
            if (!paths.Add(file.Path) || file.Size is < 0 or > 100L * 1024 * 1024 * 1024 ||
                !Regex.IsMatch(file.Sha256 ?? "", "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException("Duplicate file or invalid metadata.");
            // checked raises OverflowException rather than letting the sum wrap below the 500 GiB
            // limit.
            total = checked(total + file.Size);

            // A file with no full download is allowed only under schema 2 and only when it carries
            // a delta.
            if (!file.FullFileAvailable &&
                (manifest.Schema != 2 || file.Delta == null))
                throw new InvalidDataException(
                    "The file has neither a full download nor a compatible delta patch.");
            if (file.Delta != null)
            {
                var delta = file.Delta;
                RelativePath(delta.Path);
                // A delta must be strictly smaller than the file it rebuilds and must live under
                // deltas/.
                if (delta.Algorithm != "xdelta3-vcdiff" ||
                    !delta.Path.StartsWith("deltas/", StringComparison.Ordinal) ||
                    delta.Path.Length > 200 || delta.Size <= 0 || delta.Size >= file.Size ||
                    delta.BaseSize < 0 || delta.BaseSize > 100L * 1024 * 1024 * 1024 ||
                    !Regex.IsMatch(delta.BaseSha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                    !Regex.IsMatch(delta.Sha256 ?? "", "^[a-fA-F0-9]{64}$"))
                    throw new InvalidDataException(
                        $"Invalid delta patch descriptor: {file.Path}");
            }
        }
        if (total > 500L * 1024 * 1024 * 1024)
            throw new InvalidDataException("The update is too large.");
        // Walks each path's ancestors: with entries a/b and a/b/c.txt, trimming a/b/c.txt yields
        // a/b, which is already a file, so the manifest is rejected.
        foreach (var entry in paths)
        {
            var parent = entry;
            while (parent.Contains('/'))
            {
                parent = parent[..parent.LastIndexOf('/')];
                if (paths.Contains(parent))
                    throw new InvalidDataException("File and folder path conflict.");
            }
        }
        ZipTransport.Validate(manifest);
    }

    /// <summary>
    /// Link checks run before the existence test, so a linked root is refused; the game executable
    /// and data folder are checked too, whether or not they exist.
    /// </summary>
    public static void UpdateDirectory(string root)
    {
        NoLinks(root);
        if (!Directory.Exists(root))
            throw new InvalidDataException("The installation folder does not exist.");
        NoLinks(Path.Combine(root, GameExe));
        NoLinks(Path.Combine(root, "GarlaTec_Data"));
    }

    public static void Installation(string root)
    {
        UpdateDirectory(root);
        if (!File.Exists(Path.Combine(root, GameExe)) ||
            !Directory.Exists(Path.Combine(root, "GarlaTec_Data")))
            throw new InvalidDataException(
                "Place GarlaTecLauncher.exe alongside GarlaTec.exe and the GarlaTec_Data folder.");
    }

    public static string PortableInstallation(string launcherDirectory)
    {
        var root = Path.GetFullPath(launcherDirectory);
        Installation(root);
        NoLinks(Path.Combine(root, GameExe));
        NoLinks(Path.Combine(root, "GarlaTec_Data"));
        return root;
    }

    public static void EnsureGameClosed(string root)
    {
        var expected = Path.GetFullPath(Path.Combine(root, GameExe));
        // Candidates are found by name, then the main module path is compared so a game copy
        // elsewhere does not block; a process that cannot be inspected stops the update.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExe)))
        {
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Close the game before updating or starting it again.");
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    throw new IOException(
                        "Could not determine whether the game is running. Close it before continuing.");
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }

    public static async Task<bool> Matches(string path, UpdateFile file,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The length test runs first, so a missing file or a size mismatch is never hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        await using var input = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token));
        // Case-insensitive because ToHexString emits uppercase while the manifest may hold either
        // case.
        return hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
