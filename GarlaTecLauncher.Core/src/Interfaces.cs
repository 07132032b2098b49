/*
 * Adapts a delegate into IProgress and declares feeds that read bounded bytes, download to a
 * destination with a size and, internally, download checked against an UpdateFile record.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarlaTec.Launcher;

public sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the delegate at once on the reporting thread, with no synchronization-context posting
    /// as Progress&lt;T&gt; does.
    /// </summary>
    public void Report(T value) => report(value);
}

public interface IFeed : IDisposable
{
    Task<byte[]> ReadAsync(string path, int limit, CancellationToken token);
    Task DownloadAsync(string path, string destination, long expectedSize, IProgress<long>? progress, CancellationToken token);
}

internal interface IVerifiedFeed : IFeed
{
    Task DownloadVerifiedAsync(string path, string destination, UpdateFile expected, IProgress<long>? progress, CancellationToken token);
}
