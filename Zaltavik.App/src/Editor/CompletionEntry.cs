namespace Zaltavik.App.Editor;

/// <summary>
/// One row of the completion drop-down: the text shown, an optional hint beside it, and what
/// choosing it inserts (a slash item, a fence language or a note link target).
/// </summary>
public sealed record CompletionEntry(string Label, string? Detail, object Payload);
