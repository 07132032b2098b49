/*
 * Declares one asynchronous, cancellable decode over original, patch and output paths.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GarlaTec.Launcher;

public interface IBinaryPatchDecoder
{
    Task DecodeAsync(string original, string patch, string output,
        long expectedSize, string transaction, CancellationToken token);
}
