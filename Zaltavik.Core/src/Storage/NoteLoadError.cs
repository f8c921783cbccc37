/*
 * Pairs a failed file's relative path with its error message, for note and template load results.
 */
namespace Zaltavik.Core.Storage;

public sealed record NoteLoadError(string RelativePath, string Message);
