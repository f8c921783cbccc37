using System.Collections.Frozen;

namespace Zaltavik.Core.Clipboard;

/// <summary>
/// One clipboard history entry: the copied text, when it was copied, optional source
/// attribution and capture attributes, and — once persisted — where. The <see cref="Id" />
/// is generated per instance and is not stable across restarts.
/// </summary>
public sealed class ClipboardItem
{
    private Dictionary<string, string>? _attributes;

    public ClipboardItem(string text, DateTimeOffset copiedAt)
    {
        Text = text;
        CopiedAt = copiedAt;
    }

    public Guid Id { get; } = Guid.NewGuid();

    public string Text { get; }

    public DateTimeOffset CopiedAt { get; internal set; }

    /// <summary>
    /// User-facing application name of the source, e.g. "Notepad" or "Chrome". Null when
    /// no source could be attributed.
    /// </summary>
    public string? SourceApp { get; internal set; }

    /// <summary>
    /// Capture attributes — context flags recorded at copy time. Keys are compared
    /// ordinally; empty for items recorded without any.
    /// </summary>
    public IReadOnlyDictionary<string, string> Attributes =>
        (IReadOnlyDictionary<string, string>?)_attributes ?? FrozenDictionary<string, string>.Empty;

    /// <summary>
    /// A missing key and an item with no attributes at all both read as null.
    /// </summary>
    public string? GetAttribute(string key) =>
        _attributes is not null && _attributes.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Sets an attribute; a null or empty value removes the key.
    /// </summary>
    public void SetAttribute(string key, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // The null-conditional avoids allocating a dictionary just to remove from it.
            _attributes?.Remove(key);
            return;
        }

        (_attributes ??= new Dictionary<string, string>(StringComparer.Ordinal))[key] = value;
    }

    /// <summary>
    /// Live-only state: file name of the pinned store entry, or null while unpinned. Not
    /// part of the snapshot — the store is the source of truth; see
    /// <see cref="ClipboardPinService.LoadAsync" />.
    /// </summary>
    public string? PinnedFileName { get; internal set; }

    public bool IsPinned => PinnedFileName is not null;
}
