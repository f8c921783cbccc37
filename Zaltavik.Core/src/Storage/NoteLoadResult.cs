using Zaltavik.Core.Models;

namespace Zaltavik.Core.Storage;

/// <summary>Result of parsing a set of markdown notes from disk.</summary>
public sealed record NoteLoadResult(
    IReadOnlyList<Note> Notes,
    IReadOnlyList<NoteLoadError> Errors);
