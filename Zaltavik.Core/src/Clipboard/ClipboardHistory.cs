using System.Linq;

namespace Zaltavik.Core.Clipboard;

/// <summary>
/// App-session clipboard history. Pure domain state: no Win32, no UI, deterministic under an
/// injected <see cref="TimeProvider" />.
/// </summary>
public sealed class ClipboardHistory : IClipboardHistory
{
    private readonly List<ClipboardItem> _items = new();
    private readonly TimeProvider _timeProvider;
    private int _maxItems;
    private readonly IClipboardCaptureRecorder? _recorder;

    public ClipboardHistory(
        int maxItems = 200,
        TimeProvider? timeProvider = null,
        IClipboardCaptureRecorder? recorder = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _recorder = recorder;
        MaxItems = maxItems;
    }

    public event EventHandler? Changed;

    public int MaxItems
    {
        get => _maxItems;
        set
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            _maxItems = value;
            if (TrimToLimit())
            {
                RaiseChanged();
            }
        }
    }

    /// <remarks>Most-recently-copied first.</remarks>
    public IReadOnlyList<ClipboardItem> Items =>
        _items.OrderByDescending(item => item.CopiedAt).ToArray();

    /// <summary>Records a copy. Null or whitespace-only input is ignored.</summary>
    public ClipboardItem? Add(string text, string? sourceApp = null) =>
        Add(new ClipboardCapture(text, sourceApp));

    /// <summary>
    /// Records a capture, attaching its source attribution. An existing entry with the
    /// same text has its timestamp and source bumped and moves to the front; its pin, if
    /// any, is preserved. An existing entry only takes the capture's source when it has
    /// one — never overwrite a known <c>SourceApp</c> with nothing.
    /// </summary>
    public ClipboardItem? Add(ClipboardCapture capture)
    {
        string? text = capture.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Local time, so restored and live entries share the offset used at capture; ordering in
        // Items and eviction compare these instants.
        DateTimeOffset copiedAt = _timeProvider.GetLocalNow();
        int existing = IndexOfText(text);
        ClipboardItem item;
        if (existing >= 0)
        {
            item = _items[existing];
            item.CopiedAt = copiedAt;
            // Null-coalescing keeps a known source when the new capture has none; a re-copy with a
            // different source replaces it.
            item.SourceApp = capture.SourceApp ?? item.SourceApp;
            // Removed here and reinserted at index 0 below, so a duplicate never occupies two
            // slots and the pin on the bumped entry survives.
            _items.RemoveAt(existing);
        }
        else
        {
            item = new ClipboardItem(text, copiedAt)
            {
                SourceApp = capture.SourceApp,
            };
        }

        // The recorder sees the final item (new or bumped) before it becomes visible, so it can
        // stamp attributes ahead of the Changed event.
        _recorder?.Record(item, capture);

        _items.Insert(0, item);
        // Trim after inserting: with MaxItems 3 and three unpinned entries, the fourth copy evicts
        // the oldest, never the one just added, since it has the newest CopiedAt.
        TrimToLimit();
        RaiseChanged();
        return item;
    }

    /// <summary>
    /// Adds a pinned entry that already exists in the store at <paramref name="fileName" />.
    /// Restore paths only — never pins new text; a text already in history upgrades that
    /// entry instead of duplicating it.
    /// </summary>
    public ClipboardItem AddPinned(string text, string fileName)
    {
        int existing = IndexOfText(text);
        ClipboardItem item;
        if (existing >= 0)
        {
            item = _items[existing];
        }
        else
        {
            // A name like 20240101-120000-ab12.txt restores the pin at that time; a foreign name
            // falls back to now, sorting it as most recent.
            item = new ClipboardItem(text, PinTimeOf(fileName) ?? _timeProvider.GetLocalNow());
            // Appended, not inserted at the front; Items orders by CopiedAt, so list position does
            // not affect display.
            _items.Add(item);
        }

        // No trim follows: pinned entries do not count toward MaxItems, so pinning can never push
        // the count over the limit.
        item.PinnedFileName = fileName;
        RaiseChanged();
        return item;
    }

    /// <summary>
    /// Restores persisted non-pinned history (store restart recovery): each entry is added
    /// at its original <c>CopiedAt</c> if no equal text is already present, so a fresh
    /// session copy always wins. Does not record — these are already persisted.
    /// </summary>
    public void Restore(IEnumerable<ClipboardHistoryEntry> entries)
    {
        bool changed = false;
        foreach (var entry in entries)
        {
            // A text already present, pinned or from this session, is skipped, so the restore
            // never duplicates or overwrites it.
            if (!string.IsNullOrWhiteSpace(entry.Text) && IndexOfText(entry.Text) < 0)
            {
                var item = new ClipboardItem(entry.Text, entry.CopiedAt) { SourceApp = entry.SourceApp };
                // Null attributes mean the entry was recorded without any; SetAttribute also drops
                // empty values, matching the live rules.
                foreach (var (key, value) in entry.Attributes ?? new Dictionary<string, string>())
                {
                    item.SetAttribute(key, value);
                }

                _items.Add(item);
                changed = true;
            }
        }

        if (changed)
        {
            TrimToLimit();
            RaiseChanged();
        }
    }

    /// <summary>
    /// Marks a known entry as persisted at <paramref name="fileName" />; an unknown id is
    /// ignored.
    /// </summary>
    public void MarkPinned(Guid id, string fileName)
    {
        ClipboardItem? item = _items.Find(candidate => candidate.Id == id);
        if (item is null)
        {
            return;
        }

        item.PinnedFileName = fileName;
        RaiseChanged();
    }

    /// <summary>
    /// Marks an entry as no longer persisted; it rejoins normal history (and its max-items
    /// accounting).
    /// </summary>
    public void MarkUnpinned(Guid id)
    {
        ClipboardItem? item = _items.Find(candidate => candidate.Id == id);
        if (item is null)
        {
            return;
        }

        item.PinnedFileName = null;
        // Unpinning adds one to the counted entries, which may now exceed MaxItems and evict the
        // oldest unpinned entry, possibly this one.
        TrimToLimit();
        RaiseChanged();
    }

    /// <summary>
    /// Removes one entry. Pinned entries are intentionally NOT removable here — they must
    /// be unpinned first.
    /// </summary>
    public bool Remove(Guid id)
    {
        // The pinned check sits inside the predicate, so a pinned id returns false and raises no
        // event.
        bool removed = _items.RemoveAll(item => item.Id == id && !item.IsPinned) > 0;
        if (removed)
        {
            RaiseChanged();
        }

        return removed;
    }

    /// <summary>Removes all non-pinned entries; pinned entries are never cleared.</summary>
    public void Clear()
    {
        if (_items.RemoveAll(item => !item.IsPinned) > 0)
        {
            RaiseChanged();
        }
    }

    /// <summary>Exact-string dedup (case-sensitive).</summary>
    private int IndexOfText(string text) =>
        _items.FindIndex(item => string.Equals(item.Text, text, StringComparison.Ordinal));

    /// <summary>
    /// The pinned file name's timestamp prefix, when the name carries one
    /// (<c>yyyyMMdd-HHmmss</c>); a foreign name yields null.
    /// </summary>
    private static DateTimeOffset? PinTimeOf(string fileName)
    {
        // Only the first 15 characters are parsed; anything after the stamp, such as the random
        // suffix, is ignored.
        if (fileName.Length >= 15 &&
            DateTime.TryParseExact(
                fileName[..15], "yyyyMMdd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime stamp))
        {
            // The offset comes from the local zone at that wall-clock time, which matches how
            // PinAsync formats the stamp.
            return new DateTimeOffset(stamp);
        }

        return null;
    }

    /// <returns>Whether any entries were evicted.</returns>
    private bool TrimToLimit()
    {
        // Pinned entries are excluded, so the history can hold MaxItems unpinned entries plus any
        // number of pinned ones.
        int excess = _items.Count(item => !item.IsPinned) - _maxItems;
        if (excess <= 0)
        {
            return false;
        }

        // Oldest non-pinned entries leave the display first; ties keep a deterministic order.
        HashSet<ClipboardItem> evicted = _items
            .Where(item => !item.IsPinned)
            .OrderBy(item => item.CopiedAt)
            .Take(excess)
            .ToHashSet();

        // Matched by reference through the set, so entries sharing a CopiedAt but outside the
        // taken slice stay.
        _items.RemoveAll(evicted.Contains);
        return true;
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
