using System.Diagnostics;

namespace GarlaTec.Launcher;

/// <summary>
/// Rebuilds a file from an xdelta3-vcdiff patch with the xdelta3 program, run in the transaction's
/// decoder folder so anything it leaves behind is removed with the transaction.
/// </summary>
public sealed class XdeltaDecoder : IBinaryPatchDecoder
{
    public async Task DecodeAsync(string original, string patch, string output,
        long expectedSize, string transaction, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var work = Path.Combine(transaction, "decoder");
        UpdateRules.NoLinks(work);
        Directory.CreateDirectory(work);
        var info = new ProcessStartInfo("xdelta3") { WorkingDirectory = work, UseShellExecute = false };
        foreach (var argument in new[] { "-d", "-f", "-s", original, patch, output }) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new IOException("Could not start xdelta3.");
        // A cancelled update must not leave the decoder writing into the stage.
        using (token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } }))
            await process.WaitForExitAsync(CancellationToken.None);
        token.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new InvalidDataException($"The delta patch could not be applied (xdelta3 exit code {process.ExitCode}).");
        if (!File.Exists(output) || new FileInfo(output).Length != expectedSize)
            throw new InvalidDataException("The rebuilt file does not have the expected size.");
    }
}
