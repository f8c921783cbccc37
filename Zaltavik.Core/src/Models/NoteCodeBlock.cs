namespace Zaltavik.Core.Models;

/// <summary>A fenced code block trimmed out of a note's markdown body.</summary>
public sealed record NoteCodeBlock(string Language, string Title, string Code);
