namespace Zaltavik.Core.Clipboard;

/// <summary>
/// One fragment captured from the clipboard, with its source attribution — the capture
/// channel for history. Everything here is optional except <see cref="Text" />.
/// </summary>
/// <param name="Text">The copied text, after newline normalization.</param>
/// <param name="SourceApp">
/// User-facing source application name, when one could be attributed.
/// </param>
/// <param name="SourceExecutable">
/// Executable file name (for example <c>chrome.exe</c>) when one could be attributed.
/// </param>
/// <param name="SourceDescription">
/// Free-form context recorded with the text.
/// </param>
public sealed record ClipboardCapture(
    string Text,
    string? SourceApp = null,
    string? SourceExecutable = null,
    string? SourceDescription = null);
