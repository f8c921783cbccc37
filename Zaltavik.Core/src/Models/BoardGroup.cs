namespace Zaltavik.Core.Models;

// One topic group on the board, with its notes and an optional path.
public sealed record BoardGroup(string Topic, IReadOnlyList<Note> Notes, string? Path = null);
