namespace Zaltavik.Core.Models;

// A column on the board: a workflow status, what the column is for, and the
// notes it holds.
public sealed record BoardColumn(DocumentStatus? Status, string Purpose, IReadOnlyList<Note> Notes);
