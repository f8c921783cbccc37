using System.Text.Json;

namespace Zaltavik.Core.Clipboard;

/// <summary>
/// An immutable snapshot of one clipboard history item — the unit of recovery and
/// restores. Holds no reference to the live item; restoring stamps the capture
/// <see cref="Attributes" /> back onto a new item.
/// </summary>
/// <param name="Text">The captured text.</param>
/// <param name="CopiedAt">When it was copied, in the local offset used at capture.</param>
/// <param name="SourceApp">
/// User-facing source application name, when one could be attributed.
/// </param>
/// <param name="Attributes">
/// Capture attributes in their serialized form (see
/// <see cref="ClipboardItem.Attributes"/>), or null for items recorded without any.
/// </param>
public sealed record ClipboardHistoryEntry(
    string Text,
    DateTimeOffset CopiedAt,
    string? SourceApp,
    Dictionary<string, string>? Attributes = null)
{
    /// <summary>Serializes the current history, pinned entries excluded.</summary>
    public static byte[] Serialize(IEnumerable<ClipboardItem> items)
    {
        // Pinned entries are skipped because their file in the pin store restores them; saving
        // them here too would duplicate them on reload.
        ClipboardHistoryEntry[] entries = items
            .Where(item => !item.IsPinned)
            .Select(item => new ClipboardHistoryEntry(
                item.Text,
                item.CopiedAt,
                item.SourceApp,
                item.Attributes.Count == 0
                    ? null
                    : new Dictionary<string, string>(item.Attributes)))
            .ToArray();
        return JsonSerializer.SerializeToUtf8Bytes(entries);
    }

    /// <summary>
    /// Parses persisted history. Corrupt or foreign data yields an empty list rather than
    /// throwing.
    /// </summary>
    public static IReadOnlyList<ClipboardHistoryEntry> Deserialize(ReadOnlySpan<byte> data)
    {
        try
        {
            ClipboardHistoryEntry[]? entries = JsonSerializer.Deserialize<ClipboardHistoryEntry[]>(data);
            // Null array elements and entries with null Text can come from hand-edited or foreign
            // JSON; they are dropped so Restore needs no null checks.
            return entries?.Where(entry => entry is not null && entry.Text is not null).ToArray()
                   ?? Array.Empty<ClipboardHistoryEntry>();
        }
        catch (JsonException)
        {
            return Array.Empty<ClipboardHistoryEntry>();
        }
    }
}
