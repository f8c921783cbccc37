using System.Runtime.InteropServices;
using System.Windows;

namespace Zaltavik.App.Interop;

/// <summary>
/// Reads the text selected in the foreground application by sending it Ctrl+C, then puts the
/// previous clipboard content back.
/// </summary>
public sealed class SelectionCapture
{
    private static readonly TimeSpan CopyTimeout = TimeSpan.FromMilliseconds(600);

    /// <summary>The selected text, or null when the application copied no text.</summary>
    public async Task<string?> CaptureAsync()
    {
        // The clipboard object reads whatever the clipboard holds at the time, so the previous
        // content is copied out before Ctrl+C replaces it. Only formats that can be read are kept.
        var previous = new DataObject();
        if (Read(Clipboard.GetDataObject) is { } current)
        {
            foreach (var format in current.GetFormats(false))
            {
                if (Read(() => current.GetData(format, false)) is { } data)
                    previous.SetData(format, data);
            }
        }
        var sequence = GetClipboardSequenceNumber();

        // The hotkey's own modifiers would turn Ctrl+C into another shortcut while still held.
        await KeyboardInput.WaitForModifiersReleasedAsync();
        if (!KeyboardInput.SendCtrlPlus(KeyboardInput.VkC))
            return null;

        // The sequence number changes once the application has written the clipboard.
        var waited = TimeSpan.Zero;
        while (GetClipboardSequenceNumber() == sequence && waited < CopyTimeout)
        {
            await Task.Delay(30);
            waited += TimeSpan.FromMilliseconds(30);
        }
        if (GetClipboardSequenceNumber() == sequence)
            return null;

        var text = Read(() => Clipboard.ContainsText() ? Clipboard.GetText() : null);
        if (previous.GetFormats(false).Length > 0)
            await ClipboardWriter.SetDataAsync(previous);
        else
            Clipboard.Clear();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>Reads from the clipboard; a format that cannot be read or a locked clipboard gives null.</summary>
    private static T? Read<T>(Func<T?> read) where T : class
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is ExternalException or OutOfMemoryException or ArgumentException)
        {
            return null;
        }
    }

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
}
