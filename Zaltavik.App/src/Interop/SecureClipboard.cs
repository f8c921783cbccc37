using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace Zaltavik.App.Interop;

/// <summary>
/// Copies secrets: the text is marked so Windows clipboard history, cloud clipboard and
/// clipboard monitors leave it out, and it is cleared again after <see cref="ClearAfter"/>.
/// </summary>
public sealed class SecureClipboard
{
    /// <summary>The format clipboard monitors (this app's own included) skip.</summary>
    internal const string ExcludeFromMonitors = "ExcludeClipboardContentFromMonitorProcessing";

    private int _copies;

    /// <summary>How long a secret stays on the clipboard.</summary>
    public TimeSpan ClearAfter { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Copies the secret and schedules its removal.</summary>
    public async Task SetTextAsync(string text)
    {
        var data = new DataObject();
        data.SetText(text, TextDataFormat.UnicodeText);
        data.SetData(ExcludeFromMonitors, new MemoryStream(new byte[4]));
        // A DWORD 0 in these formats keeps the text out of Win+V history and the cloud
        // clipboard; Windows versions without those features ignore them.
        data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
        data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
        await ClipboardWriter.SetDataAsync(data);
        _ = ClearLaterAsync(text, ++_copies);
    }

    private async Task ClearLaterAsync(string text, int copy)
    {
        // The wait resumes on the UI thread, which the clipboard calls need.
        await Task.Delay(ClearAfter);
        // A later secret restarts the countdown, and anything the user copied since is left alone.
        if (copy != _copies)
            return;
        try
        {
            if (Clipboard.ContainsText() && Clipboard.GetText() == text)
                Clipboard.Clear();
        }
        catch (ExternalException)
        {
            // The clipboard is held by another process; the secret stays until the next copy.
        }
    }
}
