using System.IO;
using System.IO.Pipes;
using Zaltavik.Core.Clipboard;

namespace Zaltavik.App.Interop;

/// <summary>
/// Hands the clipboard history from a restarting process to its successor over a named pipe;
/// the history is kept in memory only, so a restart would lose it otherwise.
/// </summary>
public static class HistoryHandoff
{
    /// <summary>How long the sender waits for the successor to connect before giving up.</summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long the successor waits for the sender's pipe.</summary>
    private const int ClaimTimeoutMilliseconds = 5000;

    /// <summary>
    /// Opens a pipe that serves <paramref name="payload"/> (see <see cref="ClipboardHistoryEntry.Serialize"/>)
    /// once; Drained completes when the successor has read it, or on timeout.
    /// </summary>
    public static (string PipeName, Task Drained) Send(byte[] payload)
    {
        var pipeName = "Zaltavik.History." + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        return (pipeName, ServeAsync(server, payload));
    }

    private static async Task ServeAsync(NamedPipeServerStream server, byte[] payload)
    {
        using var timeout = new CancellationTokenSource(SendTimeout);
        await using (server)
        {
            try
            {
                await server.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
                await server.WriteAsync(payload, timeout.Token).ConfigureAwait(false);
                // Closing before the reader has everything would cut the history short.
                server.WaitForPipeDrain();
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException)
            {
                // The successor never came or went away; its history starts empty.
            }
        }
    }

    /// <summary>Reads the history a predecessor serves on <paramref name="pipeName"/>; empty when none arrives.</summary>
    public static IReadOnlyList<ClipboardHistoryEntry> Claim(string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.In);
            client.Connect(ClaimTimeoutMilliseconds);
            using var buffer = new MemoryStream();
            client.CopyTo(buffer);
            return ClipboardHistoryEntry.Deserialize(buffer.ToArray());
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return [];
        }
    }
}
