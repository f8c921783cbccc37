using Zaltavik.Core.Models;

namespace Zaltavik.Core.Storage;

/// <summary>Result of parsing the note templates.</summary>
public sealed record TemplateLoadResult(
    IReadOnlyList<NoteTemplate> Templates,
    IReadOnlyList<NoteLoadError> Errors);
