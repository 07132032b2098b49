/*
 * Defines the records that describe an update plan and an HTTPS feed that fetches update metadata
 * and payload files. HttpsFeed normalizes one base URL and resolves relative paths beneath it. It
 * opens each GET request once the headers arrive. ReadAsync buffers small bodies up to a byte cap.
 * Downloads stream into a new file and check the declared length and the running size, plus a
 * SHA-256 hash on the verified interface path. UpdatePlan owns an optional verification session,
 * which it disposes, and uses that session's Current flag to decide readiness for play.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GarlaTec.Launcher;

public sealed record ReleasePointer(int Schema, string Version, string ManifestSha256);
public sealed record ProgressInfo(string Message, long Completed, long Total);
public sealed record UpdatePlan(Manifest Manifest, List<UpdateFile> Pending, long DownloadBytes = 0, List<string>? RepairFiles = null, string? ManifestSha256 = null, bool ConfigVerified = false, bool FastCheck = false, List<UpdateFile>? Removed = null) : IDisposable
{
    /// <summary>
    /// Disposed together with the plan; a null session makes VerifiedForPlay false.
    /// </summary>
    internal VerificationSession? Session { get; init; }
    internal string? VerifiedRoot { get; init; }
    internal string? VerifiedTrust { get; init; }
    internal ReleasePointer? VerifiedRelease { get; init; }
    /// <summary>
    /// Ready to play only when config was verified, nothing is pending or to be removed, and the
    /// session still reports current.
    /// </summary>
    public bool VerifiedForPlay => ConfigVerified && Pending.Count == 0 && (Removed?.Count ?? 0) == 0 && Session?.Current == true;
    public void Dispose() => Session?.Dispose();
}
public sealed record JournalEntry(string Path, bool Existed, bool Removed = false);
sealed record ResumeIdentity(string? Version, string? ManifestSha256);
public sealed class HttpsFeed : IVerifiedFeed, IDisposable
{
    readonly HttpClient client; readonly Uri root;
    /// <summary>
    /// Redirects are not followed, so a redirect response fails EnsureSuccessStatusCode.
    /// </summary>
    public HttpsFeed(string url) : this(url, new HttpClientHandler { AllowAutoRedirect = false, MaxConnectionsPerServer = 4 }) { }
    internal HttpsFeed(string url, HttpMessageHandler handler)
    { if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme != "https" || !string.IsNullOrEmpty(parsed.UserInfo + parsed.Query + parsed.Fragment)) throw new InvalidDataException("Configure an HTTPS URL without user information, a query, or a fragment."); root = new Uri(parsed.AbsoluteUri.TrimEnd('/') + "/"); client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }; }
    /// <summary>
    /// Each segment is escaped separately, so "a b/c.pak" becomes "a%20b/c.pak" and the slashes
    /// still separate path levels.
    /// </summary>
    Uri Resolve(string path) => new(root, string.Join('/', path.Split('/').Select(Uri.EscapeDataString)));
    /// <summary>
    /// Only current.json asks caches to revalidate. On success the caller owns and must dispose the
    /// response; on failure it is disposed here before the exception propagates.
    /// </summary>
    async Task<HttpResponseMessage> OpenAsync(string path, CancellationToken token)
    { using var request = new HttpRequestMessage(HttpMethod.Get, Resolve(path)); if (path == "current.json") request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true }; var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token); try { response.EnsureSuccessStatusCode(); return response; } catch { response.Dispose(); throw; } }
    /// <summary>
    /// The cap is checked before each write, so a body of exactly limit bytes passes. With limit
    /// 10000, the first 8192-byte read is kept, and a second full read would reach 16384 and throw.
    /// </summary>
    public async Task<byte[]> ReadAsync(string path, int limit, CancellationToken token)
    { using var response = await OpenAsync(path, token); using var input = await response.Content.ReadAsStreamAsync(token); using var result = new MemoryStream(); var buffer = new byte[8192]; int count; while ((count = await input.ReadAsync(buffer, token)) > 0) { if (result.Length + count > limit) throw new InvalidDataException("Update metadata is too large."); result.Write(buffer, 0, count); } return result.ToArray(); }
    public Task DownloadAsync(string path, string destination, long expectedSize, IProgress<long>? progress, CancellationToken token) => DownloadCoreAsync(path, destination, expectedSize, null, progress, token);
    /// <summary>
    /// Only the verified path passes a hash; DownloadAsync checks size alone.
    /// </summary>
    Task IVerifiedFeed.DownloadVerifiedAsync(string path, string destination, UpdateFile expected, IProgress<long>? progress, CancellationToken token) => DownloadCoreAsync(path, destination, expected.Size, expected.Sha256, progress, token);
    /// <summary>
    /// A Content-Length header is compared only when present; the running total enforces the size
    /// either way, and a short body fails after the loop. CreateNew throws if the destination
    /// already exists. The hex digest is compared case-insensitively. Flush(true) pushes the data
    /// to disk only after every size and hash check has passed.
    /// </summary>
    async Task DownloadCoreAsync(string path, string destination, long expectedSize, string? expectedHash, IProgress<long>? progress, CancellationToken token)
    { using var response = await OpenAsync(path, token); if (response.Content.Headers.ContentLength is { } length && length != expectedSize) throw new InvalidDataException("The HTTP download size does not match the manifest."); using var input = await response.Content.ReadAsStreamAsync(token); using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true); using var hash = expectedHash == null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024); try { var total = 0L; int count; while ((count = await input.ReadAsync(buffer, token)) > 0) { total += count; if (total > expectedSize) throw new InvalidDataException("The download exceeded the expected size."); await output.WriteAsync(buffer.AsMemory(0, count), token); hash?.AppendData(buffer.AsSpan(0, count)); progress?.Report(total); } if (total != expectedSize) throw new InvalidDataException("The download is incomplete."); if (hash != null && !Convert.ToHexString(hash.GetHashAndReset()).Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SHA-256 verification failed: " + path); token.ThrowIfCancellationRequested(); output.Flush(true); } finally { ArrayPool<byte>.Shared.Return(buffer); } }
    /// <summary>
    /// The handler passed to HttpClient is disposed with it by default.
    /// </summary>
    public void Dispose() => client.Dispose();
}
