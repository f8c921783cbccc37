/*
 * Turns field values into plain text for copying, and lists only unreserved fields whose text is
 * non-empty.
 */
using System.Globalization;

namespace Zaltavik.Core.Models;

public static class NoteFieldText
{
    public static IReadOnlyList<string> CopyableFields(Note note)
        => [.. note.Fields.Keys.Where(name => !IsReserved(name) && Get(note, name).Length > 0)];

    public static string Get(Note note, string fieldName)
        => note.Fields.TryGetValue(fieldName, out var value) ? ToText(value) : string.Empty;

    internal static bool IsReserved(string fieldName)
        => NoteSystemFields.IsReserved(fieldName);

    /// <summary>
    /// A string is matched before IEnumerable so it isn't split into characters. Maps give nothing,
    /// lists join recursively, and numbers use invariant culture: [1, 2.5] gives "1, 2.5".
    /// </summary>
    static string ToText(object? value)
        => value switch
        {
            null => string.Empty,
            string text => text,
            System.Collections.IDictionary => string.Empty,
            System.Collections.IEnumerable items => string.Join(", ", items.Cast<object?>().Select(ToText)),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };
}
