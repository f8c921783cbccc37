/*
 * Keeps the chosen field's name under _default. Set removes the entry when the name is null or is
 * not an existing field.
 */
namespace Zaltavik.Core.Models;

// The default field is metadata kept on the note, not in the body.
public static class NoteDefaultField
{
    public const string FieldName = "_default";

    public static string? Get(Note note)
    {
        // Matching ignores case and skips reserved keys, and the result is the note's own key, so
        // a stored "email" resolves to "Email".
        return note.Fields.TryGetValue(FieldName, out var value) && value?.ToString() is { Length: > 0 } name
            ? note.Fields.Keys.FirstOrDefault(key => !NoteSystemFields.IsReserved(key)
                && key.Equals(name, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    public static void Set(Note note, string? fieldName)
    {
        if (fieldName is not null && note.Fields.ContainsKey(fieldName) && fieldName
            is not "_fields"
            and not FieldName)
            note.Fields[FieldName] = fieldName;
        else
            note.Fields.Remove(FieldName);
    }
}
