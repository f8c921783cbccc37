namespace Zaltavik.Core.Clipboard;

/// <summary>
/// Pins and unpins clipboard entries: the service writes or deletes the <c>.txt</c> store
/// file and updates the history model together, so every caller shares one set of rules.
/// The store write is authoritative: a failed pin rejects instead of looking pinned.
/// </summary>
public sealed class ClipboardPinService
{
    private readonly IPinnedClipboardStore _store;
    private readonly IClipboardHistory _history;

    public ClipboardPinService(IPinnedClipboardStore store, IClipboardHistory history)
    {
        _store = store;
        _history = history;
    }

    /// <summary>
    /// Restores persistent pins into the history model at launch.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The store returns entries in ordinal file-name order, which is also timestamp order, so
        // restored pins arrive oldest first.
        IReadOnlyList<PinnedEntry> pins = await _store.LoadAsync(cancellationToken);
        foreach (var entry in pins)
        {
            _history.AddPinned(entry.Text, entry.FileName);
        }
    }

    /// <summary>Pins an entry: write the store file, then mark the model. The store write is
    /// authoritative — a failure rejects instead of showing a pin tied to no file.</summary>
    public async Task PinAsync(ClipboardItem item, CancellationToken cancellationToken = default)
    {
        // Already pinned means no second file is written; a repeat call does nothing.
        if (item.IsPinned)
        {
            return;
        }

        // If the write throws, MarkPinned is never reached and the item stays unpinned.
        PinnedEntry stored = await _store.PinAsync(item.Text, cancellationToken);
        _history.MarkPinned(item.Id, stored.FileName);
    }

    /// <summary>Removes the backing store file (if any), then demotes the model entry.
    /// The store delete is authoritative.</summary>
    public async Task UnpinAsync(ClipboardItem item, CancellationToken cancellationToken = default)
    {
        // Capture the file first: MarkUnpinned clears PinnedFileName.
        string? fileName = item.PinnedFileName;
        if (fileName is null)
        {
            return;
        }

        // The store is deleted first; if that throws, the item stays pinned and still points at
        // its file.
        await _store.UnpinAsync(fileName, cancellationToken);
        _history.MarkUnpinned(item.Id);
    }

    /// <summary>Removes one clipboard entry. Pinned entries are not removed; they must be
    /// unpinned first.</summary>
    public Task<bool> RemoveAsync(ClipboardItem item, CancellationToken cancellationToken = default) =>
        Task.FromResult(!item.IsPinned && _history.Remove(item.Id));

    /// <summary>Pins an unpinned entry, unpins a pinned one.</summary>
    public Task TogglePinAsync(ClipboardItem item, CancellationToken cancellationToken = default) =>
        item.IsPinned ? UnpinAsync(item, cancellationToken) : PinAsync(item, cancellationToken);
}
