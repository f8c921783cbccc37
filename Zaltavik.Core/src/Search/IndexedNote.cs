/*
 * Builds a search-ready snapshot of a Note, normalizing title, folder, content, tags and custom
 * field names and values once, when the entry is created. Status and closed state are also
 * computed up front. Custom fields skip reserved system keys, and secret fields keep their name
 * but index an empty value. Flatten turns nested field values into plain space-separated text.
 * Entries are only built through Create.
 */
using System.Collections;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Search;

/// <summary>
/// An in-memory index entry, with the searchable text normalized once at index time rather than on every keystroke.
/// </summary>
public sealed class IndexedNote
{
    private IndexedNote(Note note)
    {
        Note = note;
        Title = SearchTextNormalizer.Normalize(note.Title);
        Folder = SearchTextNormalizer.Normalize(note.FolderPath);
        Content = SearchTextNormalizer.Normalize(note.Content);
        Tags = note.Tags.Select(SearchTextNormalizer.Normalize).ToArray();
        Status = NoteStatus.Get(note);
        IsClosed = NoteStatus.IsClosed(note);

        var fields = new Dictionary<string, string>();
        var names = new List<IndexedField>();
        foreach (var (key, value) in note.Fields)
        {
            if (NoteSystemFields.IsReserved(key))
                continue; // system-managed metadata — searchable and filterable via the typed members, never as author text
            var normalized = SearchTextNormalizer.Normalize(key);
            var isSecret = NoteSecrets.IsSecret(note, key);
            // If two keys normalize to the same text, the later one overwrites the value but both
            // still appear in names. A secret field stays filterable by name while its content is
            // indexed as empty.
            fields[normalized] = isSecret ? string.Empty : SearchTextNormalizer.Normalize(Flatten(value));
            // HasValue comes from NoteFieldText, not from the indexed value, so a secret field
            // with content still reports a value.
            names.Add(new IndexedField(key, normalized, NoteFieldText.Get(note, key).Length > 0));
        }

        Fields = fields;
        FieldNames = names;
    }

    internal IReadOnlyList<IndexedField> FieldNames { get; }

    public Note Note { get; }

    internal string Title { get; }

    internal string Folder { get; }

    internal string Content { get; }

    internal IReadOnlyList<string> Tags { get; }

    internal DocumentStatus Status { get; }

    internal bool IsClosed { get; }

    internal IReadOnlyDictionary<string, string> Fields { get; }

    public static IndexedNote Create(Note note) => new(note);

    /// <summary>
    /// Dictionaries list all keys, then all values. For example, {a: 1, b: [2, 3]} becomes "a b 1 2
    /// 3". The string and dictionary cases come before IEnumerable because both would otherwise
    /// match it.
    /// </summary>
    private static string Flatten(object? value) => value switch
    {
        null => string.Empty,
        string text => text,
        IDictionary dictionary => string.Join(' ', dictionary.Keys.Cast<object?>().Concat(dictionary.Values.Cast<object?>()).Select(Flatten)),
        IEnumerable enumerable => string.Join(' ', enumerable.Cast<object?>().Select(Flatten)),
        _ => value.ToString() ?? string.Empty
    };

    internal sealed record IndexedField(string Name, string Normalized, bool HasValue);
}
