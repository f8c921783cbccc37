namespace Zaltavik.Core.Models;

public static class NoteSignature
{
    // How many characters of a signature a note keeps.
    public const int MaxLength = 100;

    public static void Apply(Note note, INoteAuthor? author, bool isNew)
    {
        var value = Clean(author?.Name);
        // CreatedBy is set only once, on a new note that has none; UpdatedBy follows every apply,
        // even to empty text.
        if (isNew && note.CreatedBy is null)
            note.CreatedBy = value;
        note.UpdatedBy = value;
    }

    // Trimmed, length-bounded, and control characters dropped outright - a
    // newline in _updatedBy would be a rewritten frontmatter block.
    public static string Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var value = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Cut to 100 characters, then trailing space trimmed, so the result may be shorter than
        // 100.
        return value.Length <= MaxLength ? value : value[..MaxLength].TrimEnd();
    }
}
