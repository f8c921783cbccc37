namespace Zaltavik.Core.Clipboard;

/// <summary>تاریخچهٔ کلیپ‌بورد: موردهای ثابت‌شده و فهرستِ تازه که بیشینه دارد.</summary>
public interface IClipboardHistory
{
    event EventHandler Changed;

    /// <summary>
    /// Bounds the recent list; pinned items are described separately from it.
    /// </summary>
    int MaxItems { get; set; }

    IReadOnlyList<ClipboardItem> Items { get; }

    ClipboardItem Add(string text, string? sourceApp = null);

    /// <summary>مورد تازهٔ تاریخچه از یک جای‌گذاری، با همهٔ قالب‌های موجود در جای‌گذاری.</summary>
    ClipboardItem Add(ClipboardCapture capture);

    /// <summary>افزودن به ابتدای تاریخچه و در همان حال، ثابت.</summary>
    ClipboardItem AddPinned(string text, string fileName);

    /// <summary>
    /// Loads saved entries back into the history, for example on start-up.
    /// </summary>
    void Restore(IEnumerable<ClipboardHistoryEntry> entries);

    /// <summary>
    /// The file name links the item to its entry in the pinned store.
    /// </summary>
    void MarkPinned(Guid id, string fileName);

    void MarkUnpinned(Guid id);

    bool Remove(Guid id);

    void Clear();
}
