/*
 * Finds secret fields from the types FieldDefinitions reports for a note's fields. Such fields
 * count as secret only in a vault note, and on any other note they are reported as unprotected.
 */
using System.Collections;

namespace Zaltavik.Core.Models;

public static class NoteSecrets
{
    public static bool IsSecret(Note note, string fieldName)
        => note.IsVault && FieldDefinitions.Get(note.Fields, fieldName).Type == FieldType.Secret;

    public static IReadOnlyList<string> SecretFieldNames(Note note)
        => [.. note.Fields.Keys.Where(name => IsSecret(note, name))];

    public static bool HasUnprotectedSecrets(Note note)
        => !note.IsVault && note.Fields.Keys.Any(name => FieldDefinitions.Get(note.Fields, name).Type == FieldType.Secret);

    // Drops every secret field type declared in _fields, and _fields itself
    // once nothing is left in it.
    public static void RemoveSecretTypes(Note note)
    {
        // Does nothing unless _fields holds a map.
        if (!note.Fields.TryGetValue("_fields", out var declared) || declared is not IDictionary declaredTypes)
            return;

        // Each kept entry is copied with its key and value unchanged, and the new map then
        // replaces _fields outright.
        var safe = new Dictionary<object, object?>();
        foreach (DictionaryEntry entry in declaredTypes)
            if (FieldDefinitions.Get(note.Fields, entry.Key.ToString() ?? string.Empty).Type != FieldType.Secret)
                safe[entry.Key] = entry.Value;

        if (safe.Count == 0)
            note.Fields.Remove("_fields");
        else
            note.Fields["_fields"] = safe;
    }
}
