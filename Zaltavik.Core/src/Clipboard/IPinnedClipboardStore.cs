/*
 * Declares asynchronous, cancellable loading of pinned clipboard entries, pinning text into a
 * PinnedEntry, and unpinning by file name rather than by entry.
 */
namespace Zaltavik.Core.Clipboard;

/// <summary>
/// ذخیرهٔ موردهای ثابت‌شده در کلیپ‌بورد.
/// </summary>
public interface IPinnedClipboardStore
{
    Task<IReadOnlyList<PinnedEntry>> LoadAsync(CancellationToken cancellationToken = default);

    Task<PinnedEntry> PinAsync(string text, CancellationToken cancellationToken = default);

    Task UnpinAsync(string fileName, CancellationToken cancellationToken = default);
}
