using System.Security.Cryptography;
using System.Text.Json;

namespace GarlaTec.Launcher;

/// <summary>
/// A snapshot of a file's state; equal tokens mean the file was not rewritten in between.
/// </summary>
public sealed record FileToken(long Length, long LastWriteTicksUtc);

public sealed record VerifiedFile(UpdateFile File, FileToken? Token);

public sealed record ReceiptData(string Trust, string ManifestHash, Dictionary<string, VerifiedFile> Files);

/// <summary>
/// Records, for one trusted key and one manifest hash, every verified file with the token seen
/// when it was hashed, so unchanged non-critical files need not be hashed again.
/// </summary>
public static class InstallationReceipt
{
    const string Name = "receipt.bin";
    const string PriorName = "prior-receipt.bin";
    // A receipt holds one entry per manifest file, so it may grow past the manifest itself.
    const long MaxBytes = 8L * UpdateRules.MaxManifestBytes;

    static string Current(string root) => Path.Combine(root, UpdateRules.WorkName, Name);
    static string Prior(string root) => Path.Combine(root, UpdateRules.WorkName, "transaction", PriorName);

    /// <summary>
    /// A missing file has no token, so it never matches one taken while the file existed.
    /// </summary>
    public static FileToken? Token(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? new(info.Length, info.LastWriteTimeUtc.Ticks) : null;
    }

    public static string Trust(string publicKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        return Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()));
    }

    public static void Save(string root, string trust, string manifestHash, Dictionary<string, VerifiedFile> entries) =>
        InstallationPaths.ReplaceFile(Current(root),
            JsonSerializer.SerializeToUtf8Bytes(new ReceiptData(trust, manifestHash, entries), UpdateRules.Json));

    /// <summary>
    /// Returns null for a missing, unreadable or oversized receipt, or one made for another key.
    /// </summary>
    public static ReceiptData? Load(string root, string trust, bool prior = false)
    {
        var path = prior ? Prior(root) : Current(root);
        try
        {
            UpdateRules.NoLinks(path);
            if (!File.Exists(path) || new FileInfo(path).Length > MaxBytes) return null;
            var data = JsonSerializer.Deserialize<ReceiptData>(File.ReadAllBytes(path), UpdateRules.Json);
            if (data?.Files is null || data.Trust != trust) return null;
            return data with { Files = new(data.Files, StringComparer.OrdinalIgnoreCase) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the receipt of the installed release for the transaction; an older prior receipt wins,
    /// because it still describes what was installed before the first interrupted attempt.
    /// </summary>
    public static void PreservePrior(string root)
    {
        var current = Current(root);
        var prior = Prior(root);
        UpdateRules.NoLinks(current);
        UpdateRules.NoLinks(prior);
        if (!File.Exists(current) || File.Exists(prior)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(prior)!);
        File.Copy(current, prior);
    }

    public static void Invalidate(string root)
    {
        var current = Current(root);
        UpdateRules.NoLinks(current);
        if (File.Exists(current)) File.Delete(current);
    }

    public static bool CanReuse(ReceiptData? receipt, UpdateFile file, FileToken? token) =>
        token is not null && receipt is not null && receipt.Files.TryGetValue(file.Path, out var entry) &&
        entry.File == file && entry.Token == token;
}

/// <summary>
/// Takes the token of every manifest file when it starts; it stays current only while none of
/// them changes, and never after it is disposed.
/// </summary>
public sealed class VerificationSession : IDisposable
{
    readonly List<(string Path, string Full, FileToken? Token)> files;
    bool disposed;

    public VerificationSession(string root, IEnumerable<UpdateFile> manifestFiles) =>
        files = manifestFiles.Select(file =>
        {
            var full = UpdateRules.Target(root, file.Path);
            return (file.Path, full, InstallationReceipt.Token(full));
        }).ToList();

    public bool Current => !disposed && Reason is null;

    /// <summary>
    /// The first file that changed since the session started, or null.
    /// </summary>
    public string? Reason => files.FirstOrDefault(f => InstallationReceipt.Token(f.Full) != f.Token).Path;

    public void Dispose() => disposed = true;
}
