/*
 * Keeps a game installation in step with a signed release feed. A check reads the manifest,
 * verifies its RSA-PSS signature, hashes the installed files (or reuses receipt entries for
 * non-critical ones) and returns an UpdatePlan listing pending, removed and repair files with a
 * byte count. Applying a plan re-reads the manifest and compares it with the plan. It then stages
 * whole files, packages and deltas under the work directory's transaction folder, writes a flushed
 * journal and swaps files in with backups. Any failure runs Recover, which undoes the journal in
 * reverse. After a commit the temporary data is cleared and a receipt is saved, and Launch starts
 * the game only while the plan, root, trust and receipt still agree.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarlaTec.Launcher;

/// <summary>
/// publicKey is a PEM RSA key; it checks manifest signatures and also derives the receipt trust
/// value. When guard or decoder is null, UpdateRules.EnsureGameClosed and XdeltaDecoder are used
/// instead. atomicFeed makes manifest reads go through the current.json pointer into
/// releases/&lt;version&gt;/.
/// </summary>
public sealed class Updater(IFeed? feed, string publicKey, Action<string>? guard = null, IBinaryPatchDecoder? decoder = null, bool atomicFeed = false)
{
  /// <summary>
  /// Caps the Parallel.ForEachAsync workers for whole files and packages. Delta files are not
  /// counted against it because they are rebuilt one by one afterwards.
  /// </summary>
  public const int MaxConcurrentDownloads = 4;
  /// <summary>
  /// Its presence in a manifest decides whether a receipt is written at all. It is always a
  /// critical file, and it is the only path the restore flow may install on its own.
  /// </summary>
  public const string OfficialConfig = "Config/client.json";
  /// <summary>
  /// Called before each check, before and after the downloads, and before every single install
  /// step, so a game started mid-update stops the work.
  /// </summary>
  private readonly Action<string> gameGuard = guard ?? UpdateRules.EnsureGameClosed;
  private readonly IBinaryPatchDecoder patchDecoder = decoder ?? new XdeltaDecoder();

  /// <summary>
  /// Reset at the start of each check. It counts files that are present with the manifest size when
  /// hashing starts, whether or not the hash then matches.
  /// </summary>
  public int LastHashedFiles { get; private set; }

  // These files are always hashed again; a receipt from an earlier session is never enough for them.
  internal static bool Critical(UpdateFile file) =>
    file.Path.Equals(OfficialConfig, StringComparison.OrdinalIgnoreCase) ||
    file.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
    file.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
    file.Path.EndsWith("global-metadata.dat", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Returns null when the hash fails or when the file's receipt token differs before and after
  /// hashing. A non-null result carries the token taken after hashing, which later receipt reuse
  /// compares against.
  /// </summary>
  private async Task<VerifiedFile?> VerifyFile(string path, UpdateFile file, CancellationToken token)
  {
    // Taken before hashing so that any change during the read shows up as a different token.
    var before = InstallationReceipt.Token(path);
    // A missing file or a size mismatch is not counted, but the hash check below still runs.
    if (File.Exists(path) && new FileInfo(path).Length == file.Size) LastHashedFiles++;
    if (!await UpdateRules.Matches(path, file, token)) return null;
    // A file changed while it was being hashed is not verified. Ask for another pass.
    var after = InstallationReceipt.Token(path);
    return before == after ? new(file, after) : null;
  }

  /// <summary>
  /// Writes the receipt after a commit. previous is the receipt loaded before applying; a
  /// non-critical file may reuse its entry when CanReuse accepts the current token, and every other
  /// file is hashed. Any file that fails aborts with an exception, so a partial receipt is never
  /// saved.
  /// </summary>
  private async Task Certify(string root, Manifest manifest, string hash, ReceiptData? previous, CancellationToken token)
  {
    // A receipt is only written for a release that carries the official configuration.
    if (!manifest.Files.Any(f => f.Path.Equals(OfficialConfig, StringComparison.OrdinalIgnoreCase)))
      return;
    // Hold the whole installation stable while hashing the signed release; an edit during verification
    // must not end up in a receipt.
    using var session = new VerificationSession(root, manifest.Files);
    // Keyed case-insensitively like every other path set here; Add throws on a duplicate path.
    var entries = new Dictionary<string, VerifiedFile>(StringComparer.OrdinalIgnoreCase);
    foreach (var file in manifest.Files)
    {
      // Cancellation is checked per file, and always before Save, so a cancelled certification
      // leaves no receipt.
      token.ThrowIfCancellationRequested();
      var path = UpdateRules.Target(root, file.Path);
      var current = InstallationReceipt.Token(path);
      // Critical files never take the reuse branch, even when previous lists them with the same
      // token.
      var verified = !Critical(file) && InstallationReceipt.CanReuse(previous, file, current)
        ? new VerifiedFile(file, current)
        : await VerifyFile(path, file, token);
      // The whole certification fails here; the next check then finds no receipt and hashes
      // everything again.
      if (verified is null) throw new InvalidDataException("The file changed before verification: " + file.Path);
      entries.Add(file.Path, verified);
    }
    // Checked only after all files are hashed, so a change made anywhere in the installation
    // during the loop blocks the receipt.
    if (!session.Current) throw new IOException("The installation changed during verification: " + session.Reason + ". Verify the installation again.");
    // The receipt is bound to the trust value from the public key and to the signed manifest's
    // hash.
    InstallationReceipt.Save(root, InstallationReceipt.Trust(publicKey), hash, entries);
  }

  /// <summary>
  /// Both branches leave a file at destination that matched expected, or throw. With a plain feed
  /// the hash is checked here after the download.
  /// </summary>
  private async Task DownloadChecked(string path, string destination, UpdateFile expected, IProgress<long>? progress, CancellationToken token)
  {
    if (feed is IVerifiedFeed verified)
      // A verifying feed checks the staged artifact itself.
      await verified.DownloadVerifiedAsync(path, destination, expected, progress, token);
    else
    {
      // The plain feed only gets the expected size; the content is proven by the hash test on the
      // next line.
      await feed!.DownloadAsync(path, destination, expected.Size, progress: progress, token: token);
      if (!await UpdateRules.Matches(destination, expected, token)) throw new InvalidDataException("SHA-256 verification failed: " + path);
    }
  }

  /// <summary>
  /// NoLinks runs on the path before CreateDirectory, so whatever already sits at that path is
  /// checked before it is used.
  /// </summary>
  private static string Work(string root)
  {
    var work = Path.Combine(root, UpdateRules.WorkName);
    UpdateRules.NoLinks(work);
    Directory.CreateDirectory(work);
    return work;
  }

  /// <summary>
  /// FileShare.None means any other open of update.lock fails while the returned stream is alive.
  /// Callers hold it with using for the span of a check, an apply or a launch.
  /// </summary>
  private static FileStream Lock(string root)
  {
    var path = Path.Combine(Work(root), "update.lock");
    UpdateRules.NoLinks(path);
    return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
  }

  /// <summary>
  /// Because of CreateNew this throws when the file already exists, so callers must remove an old
  /// copy first. BindResume deletes resume.tmp for this reason, and Recover deletes journal.json
  /// before an apply writes a new one.
  /// </summary>
  internal static void DurableWrite(string path, byte[] bytes)
  {
    // Creates a new file only and flushes its data to disk before returning.
    using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
    stream.Write(bytes);
    stream.Flush(true);
  }

  /// <summary>
  /// Undoes a partly applied install from journal.json. Without a transaction folder or a journal
  /// it does nothing. The journal is deleted only after every entry is handled; if any step throws,
  /// the journal stays, and the next call retries the rollback.
  /// </summary>
  private static void Recover(string root)
  {
    var transaction = Path.Combine(Work(root), "transaction");
    UpdateRules.NoLinks(transaction);
    if (!Directory.Exists(transaction)) return;
    var journal = Path.Combine(transaction, "journal.json");
    UpdateRules.NoLinks(journal);
    if (!File.Exists(journal)) return;
    // The journal is read whole into memory, so anything over 16 MiB is refused before reading.
    if (new FileInfo(journal).Length > 16L * 1024 * 1024) throw new IOException("Invalid recovery journal.");
    // Entries are walked in reverse, so the last install step is undone first. A JSON null is
    // treated like a corrupt journal.
    foreach (var entry in (JsonSerializer.Deserialize<List<JournalEntry>>(File.ReadAllBytes(journal), UpdateRules.Json) ?? throw new IOException("Invalid recovery journal.")).AsEnumerable().Reverse())
    {
      // Each entry maps to three places: the live file, its backup, and the stage copy that a
      // rolled-back new file returns to.
      var destination = UpdateRules.Target(root, entry.Path);
      var backup = UpdateRules.Target(Path.Combine(transaction, "backup"), entry.Path);
      var rolledBack = UpdateRules.Target(Path.Combine(transaction, "stage"), entry.Path);
      // A removal moved the live file into the backup. No backup means that move never ran, so
      // nothing is undone.
      if (entry.Removed)
      {
        // Restore a removed file only when its original is still in the backup.
        if (File.Exists(backup))
        {
          Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
          // Recovery stops rather than overwrite a file that something else created at a removed
          // path.
          if (File.Exists(destination)) throw new IOException("A removed file reappeared during recovery: " + entry.Path);
          File.Move(backup, destination);
        }
      }
      else if (entry.Existed && File.Exists(backup))
      {
        // Put the original back; the installed copy returns to the staging area unless one is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(rolledBack)!);
        // The backup takes the live file's place. With a null third argument, File.Replace
        // discards the installed copy instead of keeping it in the stage.
        if (File.Exists(destination)) File.Replace(backup, destination, File.Exists(rolledBack) ? null : rolledBack);
        else File.Move(backup, destination);
      }
      else if (!entry.Existed && !File.Exists(rolledBack) && File.Exists(destination))
      {
        Directory.CreateDirectory(Path.GetDirectoryName(rolledBack)!);
        File.Move(destination, rolledBack);
      }
    }
    // Reached only when every entry was handled without an exception.
    File.Delete(journal);
  }

  /// <summary>
  /// Walks the tree recursively. Directories that hold only empty directories count as having no
  /// files, and each entry is link-checked before it is inspected.
  /// </summary>
  private static bool HasFiles(string directory)
  {
    UpdateRules.NoLinks(directory);
    if (!Directory.Exists(directory)) return false;
    foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
    {
      UpdateRules.NoLinks(entry);
      if (File.Exists(entry) || Directory.Exists(entry) && HasFiles(entry)) return true;
    }
    return false;
  }

  /// <summary>
  /// Any of these markers means a transaction was started and not finished. Checks then invalidate
  /// the receipt, and the fast play path and Launch refuse to continue.
  /// </summary>
  private static bool HasPendingTransaction(string root)
  {
    var directory = Path.Combine(Work(root), "transaction");
    UpdateRules.NoLinks(directory);
    return File.Exists(Path.Combine(directory, "journal.json")) ||
      File.Exists(Path.Combine(directory, "prior-receipt.bin")) ||
      File.Exists(Path.Combine(directory, "resume.json")) ||
      HasFiles(Path.Combine(directory, "stage")) ||
      HasFiles(Path.Combine(directory, "transports"));
  }

  /// <summary>
  /// Returns the manifest identity that the staged data belongs to. It returns null when
  /// resume.json is absent or both stage and transports are empty, since there is then nothing to
  /// resume.
  /// </summary>
  private static ResumeIdentity? Resume(string root)
  {
    var directory = Path.Combine(Work(root), "transaction");
    var path = Path.Combine(directory, "resume.json");
    UpdateRules.NoLinks(directory);
    UpdateRules.NoLinks(path);
    // && binds tighter than ||, so this returns null when the file is missing or when neither
    // staging folder holds a file.
    if (!File.Exists(path) || !HasFiles(Path.Combine(directory, "stage")) && !HasFiles(Path.Combine(directory, "transports"))) return null;
    if (new FileInfo(path).Length > 4096L) throw new InvalidDataException("Invalid resume identifier.");
    var resume = JsonSerializer.Deserialize<ResumeIdentity>(File.ReadAllBytes(path), UpdateRules.Json);
    // Same rules as the release pointer: a letter or digit, then up to 63 more of letters, digits,
    // dot, underscore or dash, and exactly 64 hex digits. The version later becomes a feed path
    // segment.
    if (resume is null || !Regex.IsMatch(resume.Version ?? "", "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$") ||
      !Regex.IsMatch(resume.ManifestSha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Invalid resume identifier.");
    return resume;
  }

  /// <summary>
  /// Binds the staged data to one manifest. A different version or hash throws instead of mixing
  /// files from two releases; a matching resume.json is kept as it is.
  /// </summary>
  private static void BindResume(string root, Manifest manifest, string hash)
  {
    var current = Resume(root);
    // The version must match exactly, while the hex hash is compared without regard to case.
    if (current is not null && (current.Version != manifest.Version || !current.ManifestSha256.Equals(hash, StringComparison.OrdinalIgnoreCase)))
      throw new InvalidDataException("The staged files belong to another manifest and will be kept separate.");
    var directory = Path.Combine(Work(root), "transaction");
    Directory.CreateDirectory(directory);
    var target = Path.Combine(directory, "resume.json");
    var temporary = Path.Combine(directory, "resume.tmp");
    UpdateRules.NoLinks(target);
    UpdateRules.NoLinks(temporary);
    // When Resume returned null, for example because the stage was empty, an old resume.json is
    // overwritten with this manifest's identity.
    if (File.Exists(target) && current is not null) return;
    // Cleared first because DurableWrite uses CreateNew.
    if (File.Exists(temporary)) File.Delete(temporary);
    DurableWrite(temporary, JsonSerializer.SerializeToUtf8Bytes(new ResumeIdentity(manifest.Version, hash), UpdateRules.Json));
    // The new identity reaches resume.json only after its bytes were flushed, by one overwriting
    // move.
    File.Move(temporary, target, true);
  }

  /// <summary>
  /// Deletes the backup, patches, transports and decoder folders outright, the stage only when no
  /// file remains under it, then resume.json and prior-receipt.bin. The transaction folder goes
  /// last, and only when it is empty.
  /// </summary>
  private static void FinishCommit(string root)
  {
    // After a commit only the transaction's temporary data is left. Verified staged files are kept for reuse.
    void removeDescendants(string path)
    {
      UpdateRules.NoLinks(path);
      if (!Directory.Exists(path)) return;
      foreach (var entry in Directory.EnumerateFileSystemEntries(path))
      {
        UpdateRules.NoLinks(entry);
        if (Directory.Exists(entry)) removeDescendants(entry);
        else File.Delete(entry);
      }
      Directory.Delete(path);
    }
    var directory = Path.Combine(Work(root), "transaction");
    removeDescendants(Path.Combine(directory, "backup"));
    removeDescendants(Path.Combine(directory, "patches"));
    removeDescendants(Path.Combine(directory, "transports"));
    removeDescendants(Path.Combine(directory, "decoder"));
    if (!HasFiles(Path.Combine(directory, "stage"))) removeDescendants(Path.Combine(directory, "stage"));
    var resume = Path.Combine(directory, "resume.json");
    UpdateRules.NoLinks(resume);
    if (File.Exists(resume)) File.Delete(resume);
    var prior = Path.Combine(directory, "prior-receipt.bin");
    UpdateRules.NoLinks(prior);
    if (File.Exists(prior)) File.Delete(prior);
    // A stage that still holds files keeps the transaction folder alive.
    if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
  }

  /// <summary>
  /// The pointer is read unsigned, capped at 4096 bytes, and must declare schema 1. Its version and
  /// hash are trusted only once ReadManifest matches them against the signed manifest.
  /// </summary>
  private async Task<ReleasePointer> ReadReleasePointer(CancellationToken token)
  {
    var pointer = JsonSerializer.Deserialize<ReleasePointer>(await feed!.ReadAsync("current.json", 4096, token), UpdateRules.Json) ??
      throw new InvalidDataException("Empty release pointer.");
    if (pointer.Schema != 1) throw new InvalidDataException("Incompatible release pointer.");
    if (!Regex.IsMatch(pointer.Version ?? "", "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$") ||
      !Regex.IsMatch(pointer.ManifestSha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Invalid release pointer.");
    return pointer;
  }

  /// <summary>
  /// False when either side is null. Versions must match exactly; hashes match regardless of case.
  /// </summary>
  private static bool SameRelease(ReleasePointer? first, ReleasePointer? second) =>
    first is not null && second is not null && first.Version == second.Version &&
    first.ManifestSha256.Equals(second.ManifestSha256, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Returns the signed manifest and the uppercase hex SHA-256 of its exact bytes
  /// (Convert.ToHexString yields uppercase). The signature is checked on the raw bytes before any
  /// deserialization.
  /// </summary>
  private async Task<(Manifest Manifest, string Hash)> ReadManifest(CancellationToken token, string? pinnedVersion = null, string? pinnedHash = null)
  {
    var prefix = "";
    if (atomicFeed)
    {
      // Ignore the mutable origin root. A coherent release must come from its immutable subdirectory.
      if (pinnedVersion is null)
      {
        var pointer = await ReadReleasePointer(token);
        pinnedVersion = pointer.Version;
        pinnedHash = pointer.ManifestSha256;
      }
      // Checked again because pinned values may come from resume.json or a caller rather than from
      // the pointer read just above.
      if (!Regex.IsMatch(pinnedVersion ?? "", "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$") ||
        !Regex.IsMatch(pinnedHash ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Invalid release pointer.");
      // For example, version 1.4.2 reads releases/1.4.2/manifest.json and
      // releases/1.4.2/manifest.sig.
      prefix = "releases/" + pinnedVersion + "/";
    }
    var bytes = await feed!.ReadAsync(prefix + "manifest.json", UpdateRules.MaxManifestBytes, token);
    // The signature file is base64 text of at most 16 KiB; invalid base64 makes
    // Convert.FromBase64String throw.
    var signature = await feed!.ReadAsync(prefix + "manifest.sig", 16 * 1024, token);
    using var rsa = RSA.Create();
    rsa.ImportFromPem(publicKey);
    if (!rsa.VerifyData(bytes, Convert.FromBase64String(Encoding.UTF8.GetString(signature)), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidDataException("The manifest signature is invalid. Installation stopped before applying any files.");
    var manifest = JsonSerializer.Deserialize<Manifest>(bytes, UpdateRules.Json) ?? throw new InvalidDataException("Empty manifest.");
    // Structural validation runs only after the signature has passed.
    UpdateRules.Validate(manifest);
    var hash = Convert.ToHexString(SHA256.HashData(bytes));
    // Stops a pointer of one release from being paired with the signed manifest of another.
    if (atomicFeed && (manifest.Version != pinnedVersion || !hash.Equals(pinnedHash, StringComparison.OrdinalIgnoreCase)))
      throw new InvalidDataException("The release pointer does not match the signed manifest.");
    return (manifest, hash);
  }

  /// <summary>
  /// Wraps the delta's base size and hash in an UpdateFile with no delta and no remote path, so the
  /// normal file check can test the base.
  /// </summary>
  private static Task<bool> BaseMatches(string path, DeltaPatch delta, CancellationToken token) =>
    UpdateRules.Matches(path, new UpdateFile(delta.Path, delta.BaseSize, delta.BaseSha256, null, null), token);

  // Check without installing.
  public Task<UpdatePlan> CheckAsync(string root, IProgress<ProgressInfo>? progress, CancellationToken token, bool forceFull = false) =>
    CheckInstallationAsync(root, progress, token, forceFull);

  /// <summary>
  /// False when the GarlaTec_Data folder is missing, or on the first critical file that fails. Only
  /// critical entries of the given list are hashed, each through VerifyFile, which also counts it.
  /// </summary>
  private async Task<bool> CheckLaunchFilesAsync(string root, IEnumerable<UpdateFile> files, CancellationToken token)
  {
    if (!Directory.Exists(Path.Combine(root, "GarlaTec_Data"))) return false;
    // The critical files are hashed one at a time even when a matching receipt exists.
    foreach (var file in files.Where(Critical)) if (await VerifyFile(UpdateRules.Target(root, file.Path), file, token) is null) return false;
    return true;
  }

  /// <summary>
  /// Core check shared by all public entry points. allowCertifiedRelease allows the receipt-based
  /// fast path. active pins the manifest to a pointer, but a resume identity takes precedence over
  /// it.
  /// </summary>
  private async Task<UpdatePlan> CheckInstallationAsync(string root, IProgress<ProgressInfo>? progress, CancellationToken token,
    bool forceFull = false, bool allowCertifiedRelease = false, ReleasePointer? active = null)
  {
    LastHashedFiles = 0;
    UpdateRules.UpdateDirectory(root);
    using var updateLock = Lock(root);
    gameGuard(root);
    // Interrupted staging cannot be evidence of a complete installation.
    var interrupted = HasPendingTransaction(root);
    Recover(root);
    if (interrupted) InstallationReceipt.Invalidate(root);
    progress?.Report(new("Verifying signed manifest…", 0, 0));
    // Only an atomic feed can serve an older release, so only then is the manifest pinned to the
    // staged resume identity.
    var resume = atomicFeed ? Resume(root) : null;
    var verified = await ReadManifest(token, resume?.Version ?? active?.Version, resume?.ManifestSha256 ?? active?.ManifestSha256);
    var manifest = verified.Manifest;
    // A feed without release pointers serves only its latest manifest, so files staged for an
    // earlier one can never be resumed; they are dropped before the new release is planned.
    if (!atomicFeed && Resume(root) is { } stale && (stale.Version != manifest.Version || !string.Equals(stale.ManifestSha256, verified.Hash, StringComparison.OrdinalIgnoreCase)))
      foreach (var name in new[] { "stage", "transports" })
      {
        var directory = Path.Combine(Work(root), "transaction", name);
        UpdateRules.NoLinks(directory);
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
      }
    // Schema 1 matches what ReadReleasePointer accepts, so this value can be compared with live
    // pointers later.
    var release = new ReleasePointer(1, manifest.Version, verified.Hash);
    var trust = InstallationReceipt.Trust(publicKey);
    var receipt = interrupted ? null : InstallationReceipt.Load(root, trust);
    // Without a current receipt, a superseded one still tells which files a release removed.
    var previous = receipt ?? InstallationReceipt.Load(root, trust, true);
    var current = new Dictionary<string, VerifiedFile>(StringComparer.OrdinalIgnoreCase);
    // Opened before any hashing. Its Current flag is consulted before the fast path is taken or a
    // receipt is saved.
    var session = new VerificationSession(root, manifest.Files);
    var sessionHandedOff = false;

    // The plan keeps the session, the full root path, the trust value and the release, which
    // CheckForPlayAsync and Launch compare against later.
    UpdatePlan Plan(List<UpdateFile> pending, long bytes, List<string>? repair, bool configVerified, bool fast, List<UpdateFile>? removed) =>
      new(manifest, pending, bytes, repair, verified.Hash, configVerified, fast, removed)
      {
        Session = session, VerifiedRoot = Path.GetFullPath(root), VerifiedTrust = trust, VerifiedRelease = release
      };

    try
    {
      // A receipt for this exact release is enough once the critical launch files hash correctly.
      if (allowCertifiedRelease && receipt?.ManifestHash == verified.Hash && receipt.Files.ContainsKey(OfficialConfig) && receipt.Files.ContainsKey(UpdateRules.GameExe) && await CheckLaunchFilesAsync(root, manifest.Files, token) && session.Current)
      {
        sessionHandedOff = true;
        // Returns an empty plan with the fast flag set; apart from the critical launch files,
        // nothing is hashed.
        return Plan([], 0, null, true, true, null);
      }

      // Reset again so the count covers only the full pass and not the critical files hashed by a
      // failed fast-path attempt.
      LastHashedFiles = 0;
      var pending = new List<UpdateFile>();
      var stagedForPlan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var repair = new List<string>();
      long bytes = 0;
      var reused = 0;
      for (var i = 0; i < manifest.Files.Count; i++)
      {
        token.ThrowIfCancellationRequested();
        var f = manifest.Files[i];
        progress?.Report(new($"Checking {f.Path}", i, manifest.Files.Count));
        var path = UpdateRules.Target(root, f.Path);
        var currentToken = InstallationReceipt.Token(path);
        // forceFull turns off all receipt reuse; critical files are hashed in every case.
        var reuse = !forceFull && !Critical(f) && InstallationReceipt.CanReuse(receipt, f, currentToken);
        if (reuse) reused++;
        var unchanged = reuse
          ? new VerifiedFile(f, currentToken)
          : await VerifyFile(path, f, token);
        // Verified files go into current, which can become the receipt further down.
        if (unchanged is not null) { current.Add(f.Path, unchanged); continue; }

        pending.Add(f);
        // A pending file whose stage copy already matches adds no bytes.
        if (await UpdateRules.Matches(UpdateRules.Target(Path.Combine(Work(root), "transaction", "stage"), f.Path), f, token))
        {
          // A file staged by an interrupted transaction only needs installation.
          stagedForPlan.Add(f.Path);
          continue;
        }

        // A delta is only usable while its base still verifies; otherwise the full file is required.
        var canDelta = f.Delta is not null && await BaseMatches(path, f.Delta, token);
        // Example: a 10 MB file with a 1 MB delta whose base verifies adds 1 MB; if the base fails
        // it adds 10 MB. checked throws OverflowException instead of wrapping.
        bytes = checked(bytes + (canDelta ? f.Delta!.Size : f.Size));
        // Only files that have a delta but an unusable base count as repairs; plain missing files
        // do not.
        if (f.Delta is not null && !canDelta) repair.Add(f.Path);
      }

      // A repair that needs a whole file the release does not offer stops the check here.
      var unavailable = pending.Where(file => !file.FullFileAvailable && repair.Contains(file.Path)).Select(file => file.Path).ToList();
      if (unavailable.Count > 0) throw new RepairUnavailableException(unavailable);
      if (manifest.PackageOnly)
      {
        // Package-only releases are downloaded as whole packages unless the package is already staged.
        var needed = pending.Where(file => !stagedForPlan.Contains(file.Path)).ToDictionary(file => file.Path, file => file.Size, StringComparer.OrdinalIgnoreCase);
        foreach (var package in manifest.TransportPackages ?? [])
        {
          var files = package.Files.Where(needed.ContainsKey).ToArray();
          if (files.Length == 0) continue;
          // Example: a 50 MB package holding needed files of 30 MB and 40 MB lowers bytes by 70 MB
          // and, unless the archive is already staged and verifies, raises it by 50 MB.
          bytes -= files.Sum(name => needed[name]);
          if (!await UpdateRules.Matches(UpdateRules.Target(Path.Combine(Work(root), "transaction"), package.Path), new UpdateFile(package.Path, package.Size, package.Sha256, null, null), token)) bytes = checked(bytes + package.Size);
        }
      }
      var manifestPaths = new HashSet<string>(manifest.Files.Select(file => file.Path), StringComparer.OrdinalIgnoreCase);
      // Paths listed in the receipt but absent from the signed manifest become removals.
      var removed = previous?.Files.Values.Where(entry => !manifestPaths.Contains(entry.File.Path)).Select(entry => entry.File).ToList() ?? [];
      // After an interrupted transaction that leaves nothing to install or remove, its leftover
      // data is cleared here.
      var commitCleanup = interrupted && pending.Count == 0 && removed.Count == 0;
      if (commitCleanup) FinishCommit(root);
      var configReceiptVerified = current.ContainsKey(OfficialConfig);
      // A check saves a receipt only when nothing is pending or removed, the configuration
      // verified and the installation stayed unchanged.
      if (pending.Count == 0 && removed.Count == 0 && configReceiptVerified && session.Current)
        InstallationReceipt.Save(root, trust, verified.Hash, current);
      sessionHandedOff = true;
      // The fast flag here means at least one file was taken from the receipt without hashing.
      return Plan(pending, bytes, repair, configReceiptVerified, reused > 0, removed);
    }
    finally
    {
      // The session belongs to the returned plan; otherwise it is released here.
      if (!sessionHandedOff) session.Dispose();
    }
  }

  // Reuses a verified plan only when the signed release and the critical launch files are unchanged.
  public async Task<UpdatePlan> CheckForPlayAsync(string root, UpdatePlan? current, IProgress<ProgressInfo>? progress, CancellationToken token)
  {
    // Reset here because the quick test below can return without running a full check.
    LastHashedFiles = 0;
    UpdateRules.UpdateDirectory(root);
    ReleasePointer? active = null;
    // With an earlier plan, the lock is held only for this quick test. The live release must still
    // equal the plan's release, and the root and trust must be the same. No transaction may be
    // pending, and the receipt must name that manifest hash. Only then are the launch files
    // hashed, and the plan is returned unchanged.
    if (current is not null)
    {
      using var updateLock = Lock(root);
      gameGuard(root);
      // An atomic feed gives the live pointer. Otherwise the manifest is read and hashed to build
      // an equal pointer.
      if (atomicFeed) active = await ReadReleasePointer(token);
      var pointer = active;
      if (pointer is null)
      {
        var (manifest, hash) = await ReadManifest(token);
        pointer = new(1, manifest.Version, hash);
      }
      var trust = InstallationReceipt.Trust(publicKey);
      var receipt = current.VerifiedForPlay && current.VerifiedRoot == Path.GetFullPath(root) &&
        current.VerifiedTrust == trust && SameRelease(pointer, current.VerifiedRelease) && !HasPendingTransaction(root) ?
        InstallationReceipt.Load(root, trust) : null;
      // The launch files are taken from the receipt here, not from a manifest.
      if (receipt is not null && receipt.ManifestHash == current.VerifiedRelease!.ManifestSha256 &&
        await CheckLaunchFilesAsync(root, receipt.Files.Values.Select(entry => entry.File), token) && current.VerifiedForPlay) return current;
    }
    // Read once and passed on, so the full check and the comparison below use the same pointer.
    if (atomicFeed) active ??= await ReadReleasePointer(token);
    // The certified fast path is allowed only on a first check. A plan that failed the quick test
    // gets a full check.
    var result = await CheckInstallationAsync(root, progress, token, allowCertifiedRelease: current is null, active: active);
    // If the published release changed during the check, check once more against the same pointer.
    if (active is null || !result.VerifiedForPlay || SameRelease(active, result.VerifiedRelease)) return result;
    result.Dispose();
    result = await CheckInstallationAsync(root, progress, token, active: active);
    if (!result.VerifiedForPlay || SameRelease(active, result.VerifiedRelease)) return result;
    result.Dispose();
    // Still on a different release after the second check, so play is refused.
    throw new IOException("The installation changed during recovery. Check the version again before playing.");
  }

  // Restores only the official configuration file when it differs from the signed release.
  public async Task<UpdatePlan> CheckAndRestoreOfficialConfigAsync(string root, IProgress<ProgressInfo>? progress, CancellationToken token)
  {
    // Full check, with the certified fast path allowed.
    var checkedPlan = await CheckInstallationAsync(root, progress, token, allowCertifiedRelease: true);
    var file = checkedPlan.Pending.SingleOrDefault(f => f.Path.Equals(OfficialConfig, StringComparison.OrdinalIgnoreCase));
    if (file is null) return checkedPlan;

    // When the configuration is the only change, the checked plan is applied; otherwise a plan holding only that file.
    try
    {
      // A plan whose only change is the configuration goes through the normal apply, which also
      // commits and certifies. Any other plan is narrowed to the configuration alone with
      // configOnly set; that path installs the file but writes no receipt, and its plan is
      // disposed by using.
      if (checkedPlan.Pending.Count == 1 && (checkedPlan.Removed?.Count ?? 0) == 0)
        await ApplyAsync(root, checkedPlan, progress, token, allowFullRepair: true);
      else using (var configPlan = new UpdatePlan(checkedPlan.Manifest, [file], file.Size, null, checkedPlan.ManifestSha256, false, false, null))
        await ApplyInternalAsync(root, configPlan, progress, token, allowFullRepair: true, configOnly: true);
    }
    finally
    {
      // The checked plan is disposed whichever branch ran, even when it throws.
      checkedPlan.Dispose();
    }

    // A fresh check returns a plan, and possibly a receipt, reflecting the restored file.
    return await CheckInstallationAsync(root, progress, token, allowCertifiedRelease: true);
  }

  /// <summary>
  /// Public applies always handle removals and end with a commit and certification.
  /// </summary>
  public Task ApplyAsync(string root, UpdatePlan plan, IProgress<ProgressInfo>? progress, CancellationToken token, bool allowFullRepair = false) =>
    ApplyInternalAsync(root, plan, progress, token, allowFullRepair, false);

  /// <summary>
  /// Applies a plan under the update lock: revalidate, choose sources, check space, download into
  /// the stage, rebuild deltas, then journal and install. The receipt is invalidated before any
  /// staging and is rewritten only after a full commit.
  /// </summary>
  private async Task ApplyInternalAsync(string root, UpdatePlan plan, IProgress<ProgressInfo>? progress, CancellationToken token, bool allowFullRepair, bool configOnly)
  {
    UpdateRules.UpdateDirectory(root);
    // The plan comes from the caller, so its manifest is validated again.
    UpdateRules.Validate(plan.Manifest);

    using var updateLock = Lock(root);
    gameGuard(root);
    // Rolls back any earlier interrupted install before new work starts.
    Recover(root);
    var authenticated = await ReadManifest(token, atomicFeed ? plan.Manifest.Version : null, atomicFeed ? plan.ManifestSha256 : null);
    // Both the hash and the full JSON of the plan's manifest must equal the freshly signed one;
    // any changed field rejects the plan.
    if (plan.ManifestSha256 != authenticated.Hash || JsonSerializer.Serialize(plan.Manifest, UpdateRules.Json) != JsonSerializer.Serialize(authenticated.Manifest, UpdateRules.Json))
      throw new InvalidDataException("The manifest changed. Check for updates again.");
    var trust = InstallationReceipt.Trust(publicKey);
    // Falls back to the superseded receipt so removals can still be found.
    var receipt = InstallationReceipt.Load(root, trust) ?? InstallationReceipt.Load(root, trust, true);

    // Files in the receipt but not in the signed manifest were removed by this release.
    var manifestNames = new HashSet<string>(authenticated.Manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
    // A configuration-only restore never removes files.
    var removedFiles = !configOnly
      ? receipt?.Files.Values.Where(entry => !manifestNames.Contains(entry.File.Path)).Select(entry => entry.File).ToList() ?? []
      : [];
    if (configOnly && (plan.Pending.Count != 1 || !plan.Pending[0].Path.Equals(OfficialConfig, StringComparison.OrdinalIgnoreCase) || (plan.Removed?.Count ?? 0) != 0))
      throw new InvalidDataException("Automatic restoration only supports " + OfficialConfig + ".");
    // The removal list is recomputed and compared as sorted JSON; any difference means the plan is
    // stale.
    if (JsonSerializer.Serialize(removedFiles.OrderBy(f => f.Path), UpdateRules.Json) != JsonSerializer.Serialize((plan.Removed ?? []).OrderBy(f => f.Path), UpdateRules.Json))
      throw new InvalidDataException("The list of removed files changed. Check for updates again.");
    // Nothing to do: the receipt is not touched and no certification runs.
    if (plan.Pending.Count == 0 && removedFiles.Count == 0) return;
    var files = authenticated.Manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
    var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Each pending path must appear only once and equal the signed entry for that path under
    // UpdateFile's equality.
    if (plan.Pending.Any(f => !paths.Add(f.Path) || !files.TryGetValue(f.Path, out var known) || known != f))
      throw new InvalidDataException("Invalid update plan.");
    var transaction = Path.Combine(Work(root), "transaction");
    var cachedTemporaryFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Stage copies that already verify are installed as they are, with no download.
    foreach (var file in plan.Pending)
      if (await UpdateRules.Matches(UpdateRules.Target(Path.Combine(transaction, "stage"), file.Path), file, token))
        cachedTemporaryFiles.Add(file.Path);

    // A delta is used only when its local base still verifies; other delta files need a full repair.
    var differentialFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var repairFiles = new List<string>();
    // Delta files that are already staged skip the base check entirely.
    foreach (var file in plan.Pending.Where(f => !cachedTemporaryFiles.Contains(f.Path) && f.Delta is not null))
      if (await BaseMatches(UpdateRules.Target(root, file.Path), file.Delta!, token)) differentialFiles.Add(file.Path);
      else repairFiles.Add(file.Path);

    // Still to be fetched: pending files without a verified stage copy, delta files included.
    var needed = new HashSet<string>(plan.Pending.Where(f => !cachedTemporaryFiles.Contains(f.Path)).Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
    var packages = new List<TransportPackage>();
    var groupedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var cachedArchives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var package in authenticated.Manifest.TransportPackages ?? [])
    {
      if (!package.Files.Any(needed.Contains)) continue;
      var archive = UpdateRules.Target(transaction, package.Path);
      var staged = await UpdateRules.Matches(archive, new UpdateFile(package.Path, package.Size, package.Sha256, null, null), token);
      // A package is used when the release is package-only, when its archive is already staged, or
      // when every file in it is needed. Example: a package with a and b where only a is needed is
      // skipped, and a is downloaded alone.
      if (authenticated.Manifest.PackageOnly || staged || package.Files.All(needed.Contains))
      { packages.Add(package); if (staged) cachedArchives.Add(package.Path); foreach (var name in package.Files.Where(needed.Contains)) groupedFiles.Add(name); }
    }

    // Example: x needs its full 10 MB, and y has a verified 2 MB delta of a 20 MB file, so total
    // is 12 MB plus any package that still has to be downloaded.
    var total = plan.Pending.Where(f => !cachedTemporaryFiles.Contains(f.Path) && !groupedFiles.Contains(f.Path))
      .Sum(f => differentialFiles.Contains(f.Path) ? f.Delta!.Size : f.Size) +
      packages.Where(p => !cachedArchives.Contains(p.Path)).Sum(p => p.Size);
    long completed = 0;
    // The unavailable check comes first so it wins over the repair request.
    // RepairRequiredException carries the total for the caller.
    var missingRepairFiles = repairFiles.Where(path => !files[path].FullFileAvailable).ToList();
    if (missingRepairFiles.Count > 0) throw new RepairUnavailableException(missingRepairFiles);
    if (repairFiles.Count > 0 && !allowFullRepair) throw new RepairRequiredException(repairFiles, total);
    // Room for the downloads, the patches and the backups of every replaced file.
    var required = checked(plan.Pending.Where(f => !cachedTemporaryFiles.Contains(f.Path)).Sum(f => f.Size) +
      packages.Where(p => !cachedArchives.Contains(p.Path)).Sum(p => p.Size) +
      plan.Pending.Where(f => differentialFiles.Contains(f.Path)).Sum(f => f.Delta!.Size) +
      plan.Pending.Sum(f => File.Exists(UpdateRules.Target(root, f.Path)) ? new FileInfo(UpdateRules.Target(root, f.Path)).Length : 0L));
    if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace < required + 16L * 1024 * 1024)
      throw new IOException("There is not enough disk space for the download and recovery copies.");
    // Done before anything is staged, so an interruption from here on is never taken for a
    // complete installation.
    InstallationReceipt.PreservePrior(root);
    InstallationReceipt.Invalidate(root);
    Directory.CreateDirectory(transaction);
    // Throws when the staged data belongs to another manifest, so files of two releases are never
    // mixed.
    BindResume(root, authenticated.Manifest, authenticated.Hash);
    // Serialises progress updates from the parallel workers.
    var progressGate = new object();
    // Stages one file under its stage path, deleting any older copy first. A delta file has its
    // patch downloaded, its base rebuilt into the stage and the result hashed. Any other file is
    // downloaded whole and checked.
    async Task DownloadFile(UpdateFile file, CancellationToken downloadToken)
    {
      downloadToken.ThrowIfCancellationRequested();
      var temporary = UpdateRules.Target(Path.Combine(transaction, "stage"), file.Path);
      Directory.CreateDirectory(Path.GetDirectoryName(temporary)!);
      if (File.Exists(temporary)) File.Delete(temporary);
      long reported = 0;
      var expectedBytes = differentialFiles.Contains(file.Path) ? file.Delta!.Size : file.Size;
      // Gets this file's running byte count, which may not go back or exceed the expected size.
      // Example: reports of 4 and then 10 for a 10-byte file add 4 and then 6 to completed.
      var fileProgress = new InlineProgress<long>(n =>
      {
        lock (progressGate)
        {
          if (n < reported || n > expectedBytes) throw new InvalidDataException("Invalid download progress.");
          completed = checked(completed + n - reported);
          reported = n;
          progress?.Report(new("Downloading " + file.Path, completed, total));
        }
      });
      if (differentialFiles.Contains(file.Path))
      {
        var delta = file.Delta!;
        var patch = UpdateRules.Target(Path.Combine(transaction, "patches"), delta.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(patch)!);
        if (File.Exists(patch)) File.Delete(patch);
        // Patches are fetched from the release folder itself, not from its files subfolder.
        await DownloadChecked("releases/" + plan.Manifest.Version + "/" + delta.Path, patch, new(delta.Path, delta.Size, delta.Sha256, null, null), fileProgress, downloadToken);
        var destination = UpdateRules.Target(root, file.Path);
        // Read-only sharing keeps other writers off the base while it is checked and decoded.
        using (var current = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          // The base is hashed again just before decoding, because it could have changed since
          // planning.
          if (!await BaseMatches(destination, delta, downloadToken))
            throw new RepairRequiredException([file.Path], file.Size);
          progress?.Report(new("Rebuilding " + file.Path, Interlocked.Read(ref completed), total));
          await patchDecoder.DecodeAsync(destination, patch, temporary, file.Size, transaction, downloadToken);
        }
        // The patch is no longer needed once the rebuilt file exists.
        File.Delete(patch);
        if (!await UpdateRules.Matches(temporary, file, downloadToken))
          throw new InvalidDataException("SHA-256 verification failed: " + file.Path);
      }
      else await DownloadChecked(file.RemotePath ?? "releases/" + plan.Manifest.Version + "/files/" + file.Path, temporary, file, fileProgress, downloadToken);
      // Tops the count up to the full size when the feed reported less, and adds nothing when it
      // already reported everything.
      fileProgress.Report(expectedBytes);
    }
    // Downloads an archive unless a verified copy is already staged, then extracts its needed
    // files into the stage. A package-only release uses the package path as given; other releases
    // prefix the release folder.
    async Task DownloadPackage(TransportPackage package, CancellationToken downloadToken)
    {
      var archive = UpdateRules.Target(transaction, package.Path);
      Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
      if (!cachedArchives.Contains(package.Path))
      {
        if (File.Exists(archive)) File.Delete(archive);
        long packageReported = 0;
        var packageProgress = new InlineProgress<long>(n =>
        {
          lock (progressGate)
          {
            if (n < packageReported || n > package.Size) throw new InvalidDataException("Invalid ZIP download progress.");
            completed = checked(completed + n - packageReported);
            packageReported = n;
            progress?.Report(new("Downloading package", completed, total));
          }
        });
        await DownloadChecked(authenticated.Manifest.PackageOnly ? package.Path : "releases/" + plan.Manifest.Version + "/" + package.Path, archive, new(package.Path, package.Size, package.Sha256, null, null), packageProgress, downloadToken);
        packageProgress.Report(package.Size);
      }
      progress?.Report(new("Verifying and staging package", Interlocked.Read(ref completed), total));
      await ZipTransport.Extract(archive, Path.Combine(transaction, "stage"), package, files, needed, downloadToken);
    }
    // Any failure from here on rolls back through the catch below and is then rethrown.
    try
    {
      // Staged, packaged and delta files are excluded; each job is tagged as either a file or a
      // package.
      var fileJobs = plan.Pending.Where(file => !cachedTemporaryFiles.Contains(file.Path) && !groupedFiles.Contains(file.Path) && !differentialFiles.Contains(file.Path))
        .Select<UpdateFile, (UpdateFile?, TransportPackage?)>(file => (file, null));
      var packageJobs = packages
        .Select<TransportPackage, (UpdateFile?, TransportPackage?)>(package => (null, package));
      // Whole files and packages are downloaded by a bounded number of workers.
      await Parallel.ForEachAsync(fileJobs.Concat(packageJobs), new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentDownloads, CancellationToken = token },
        async (job, downloadToken) =>
      {
        if (job.Item1 is not null) await DownloadFile(job.Item1, downloadToken);
        else await DownloadPackage(job.Item2!, downloadToken);
      });

      // Delta files are rebuilt one after another.
      foreach (var file in plan.Pending.Where(f => differentialFiles.Contains(f.Path)))
        await DownloadFile(file, token);

      token.ThrowIfCancellationRequested();

      // The game is checked again before the delta bases are checked and any file is touched.
      gameGuard(root);
      // The delta bases must still be intact right before installation.
      foreach (var file in plan.Pending.Where(f => differentialFiles.Contains(f.Path)))
      {
        if (!await BaseMatches(UpdateRules.Target(root, file.Path), file.Delta!, token))
          throw new RepairRequiredException([file.Path], file.Size);
      }
      token.ThrowIfCancellationRequested();

      // Only unmodified files are removed; a changed file that left the manifest is kept.
      var removedEntries = new List<UpdateFile>();
      foreach (var removed in removedFiles)
      {
        var existing = UpdateRules.Target(root, removed.Path);
        if (!File.Exists(existing)) continue;
        // Checked against the receipt's entry, so only a file identical to what was last certified
        // is removed.
        if (await VerifyFile(existing, removed, token) is not null) removedEntries.Add(removed);
        else progress?.Report(new("Modified file kept after removal from the manifest: " + removed.Path, completed, total));
      }

      // The journal records which paths existed before any of them is changed, so recovery can roll back.
      var journal = plan.Pending.Select<UpdateFile, JournalEntry>(f => new(f.Path, File.Exists(UpdateRules.Target(root, f.Path)), false))
        .Concat(removedEntries.Select<UpdateFile, JournalEntry>(f => new(f.Path, true, true))).ToList();
      // Written and flushed before the first file moves; CreateNew throws when a journal already
      // exists. Removals come after updates, so Recover undoes them first.
      DurableWrite(Path.Combine(transaction, "journal.json"), JsonSerializer.SerializeToUtf8Bytes(journal, UpdateRules.Json));
      // The loop passes CancellationToken.None to every check, so once the journal exists a cancel
      // does not stop it between files.
      foreach (var entry in journal)
      {
        gameGuard(root);
        var destination = UpdateRules.Target(root, entry.Path);
        var temporary = UpdateRules.Target(Path.Combine(transaction, "stage"), entry.Path);
        var backup = UpdateRules.Target(Path.Combine(transaction, "backup"), entry.Path);
        if (entry.Removed)
        {
          var planned = removedEntries.Single(f => f.Path == entry.Path);
          if (await VerifyFile(destination, planned, CancellationToken.None) is null)
            throw new IOException("A file marked for removal changed before the update was applied.");
          Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
          // Moved rather than deleted, so Recover can put it back from the backup.
          File.Move(destination, backup);
          continue;
        }
        var expected = files[entry.Path];
        // The staged copy is hashed once more right before it goes live.
        if (!await UpdateRules.Matches(temporary, expected, CancellationToken.None))
          throw new InvalidDataException("The temporary file changed before installation: " + entry.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        progress?.Report(new("Installing " + entry.Path, completed, total));
        // The journal's backup path is the sole rollback location.
        if (entry.Existed) File.Replace(temporary, destination, backup);
        else File.Move(temporary, destination);
      }

      // Removing the journal marks the install complete; from here on Recover has nothing to undo.
      File.Delete(Path.Combine(transaction, "journal.json"));
    }
    catch
    {
      // With a journal, the installed files are rolled back. Before the journal was written, no
      // live file has changed.
      Recover(root);
      // Keep complete downloads for the next attempt; drop partial ones.
      foreach (var file in plan.Pending)
      {
        var temporary = UpdateRules.Target(Path.Combine(transaction, "stage"), file.Path);
        // Only the size is compared; kept files are hashed again on the next attempt before reuse.
        if (File.Exists(temporary) && new FileInfo(temporary).Length != file.Size) File.Delete(temporary);
      }
      foreach (var package in packages)
      {
        var archive = UpdateRules.Target(transaction, package.Path);
        if (File.Exists(archive) && new FileInfo(archive).Length != package.Size) File.Delete(archive);
      }
      throw;
    }
    // A configuration-only restore keeps the transaction data and writes no receipt; the follow-up
    // check decides about the receipt.
    if (!configOnly)
    {
      FinishCommit(root);
      // The receipt from before the apply serves as previous, so unchanged non-critical files need
      // no new hash.
      await Certify(root, authenticated.Manifest, authenticated.Hash, receipt, token);
    }
  }

  /// <summary>
  /// Refuses to start unless the plan is verified for play and its root, trust and release still
  /// match. No transaction may be pending, and the current receipt must name the plan's manifest
  /// hash. The lock is held until the method returns, so an update cannot start between the checks
  /// and Process.Start.
  /// </summary>
  public static Process Launch(string root, UpdatePlan plan)
  {
    // Re-check at the process boundary.
    UpdateRules.Installation(root);
    using var launchGuard = Lock(root);
    // Uses the fixed game check, not the guard passed to the constructor.
    UpdateRules.EnsureGameClosed(root);
    if (!plan.VerifiedForPlay || plan.VerifiedRoot != Path.GetFullPath(root) || plan.VerifiedTrust is null || plan.VerifiedRelease is null ||
      HasPendingTransaction(root) ||
      InstallationReceipt.Load(root, plan.VerifiedTrust)?.ManifestHash != plan.VerifiedRelease.ManifestSha256)
      throw new IOException("The installation changed. Check the version again before playing.");
    var executable = Path.Combine(Path.GetFullPath(root), UpdateRules.GameExe);
    // The game runs directly, without the shell, with the installation root as working directory.
    var info = new ProcessStartInfo(executable){WorkingDirectory = Path.GetFullPath(root), UseShellExecute = false};
    // A null result from Process.Start is turned into an IOException.
    return Process.Start(info) ?? throw new IOException("Could not start the game client.");
  }
}
