namespace Zaltavik.Core.Models;

// A project's identity, stored as _id like any other field but kept apart from
// user fields as a reserved key.
public static class NoteId
{
    public const string FieldName = "_id";

    /// <summary>
    /// A blank or whitespace-only _id counts as no id.
    /// </summary>
    public static string? Get(Note note)
        => note.Fields.TryGetValue(FieldName, out var value) && value?.ToString()?.Trim() is { Length: > 0 } id
            ? id
            : null;

    // Version 7, so the stored ids sort in creation order.
    public static string Ensure(Note note)
    {
        var existing = Get(note);
        if (existing is not null) return existing;

        var id = Guid.CreateVersion7().ToString();
        // Removes any blank _id before inserting, so the key is never duplicated and the id always
        // sits first.
        note.Fields.Remove(FieldName);
        note.Fields.Insert(0, FieldName, id);
        return id;
    }

    // For turning one project into two, where the copy must not keep the
    // original's id.
    public static string Renew(Note note)
    {
        note.Fields.Remove(FieldName);
        return Ensure(note);
    }
}
