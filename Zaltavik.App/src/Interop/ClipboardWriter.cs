using System.Runtime.InteropServices;
using System.Windows;

namespace Zaltavik.App.Interop;

/// <summary>
/// Puts text on the clipboard, retrying while another application holds it open.
/// </summary>
public sealed class ClipboardWriter
{
    private const int Attempts = 10;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>Copies <paramref name="text"/> as Unicode text; it stays on the clipboard after the app exits.</summary>
    public Task SetTextAsync(string text)
    {
        var data = new DataObject();
        data.SetText(text, TextDataFormat.UnicodeText);
        return SetDataAsync(data);
    }

    /// <summary>Places a prepared data object, for callers that add formats besides the text.</summary>
    internal static async Task SetDataAsync(DataObject data)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The true flag flushes the data, so it survives this process.
                Clipboard.SetDataObject(data, true);
                return;
            }
            catch (ExternalException) when (attempt < Attempts)
            {
                // CLIPBRD_E_CANT_OPEN: another process has the clipboard open. The last failure is
                // left to the caller.
                await Task.Delay(RetryDelay);
            }
        }
    }
}
