namespace Zaltavik.Core.Clipboard;

/// <summary>مصرف‌کنندهٔ هر جای‌گذاریِ تازه در کلیپ‌بورد، با همان <see cref="ClipboardCapture"/> موجود در قلاب.</summary>
public interface IClipboardCaptureRecorder
{
    /// <summary>
    /// Called for each new capture, with the same capture object the history item was made from.
    /// </summary>
    void Record(ClipboardItem item, ClipboardCapture capture);
}
