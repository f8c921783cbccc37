namespace Zaltavik.Core.Models;

// A column on the board: a workflow status, what the column is for, and the
// notes it holds.
public sealed record BoardColumn(DocumentStatus? Status, string Purpose, IReadOnlyList<Note> Notes)
{
    /// <summary>The status's key, or "out" for a column of the out board, which has no status.</summary>
    public string Key => Status is { } status ? NoteStatus.Key(status) : NoteStatus.Key(DocumentStatus.Out);
}
