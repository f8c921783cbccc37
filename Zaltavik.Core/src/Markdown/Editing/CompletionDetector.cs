/*
 * Decides from the text between line start and caret which completion is open: a fence language, a
 * slash command, a [[ title or a ]( link path, tried in that order with the first match winning.
 * Start offsets are positions in the whole text, not the line, and inside a fenced block no
 * completion is offered.
 */
using System.Text.RegularExpressions;

namespace Zaltavik.Core.Markdown.Editing;

public static partial class CompletionDetector
{
    private const int MaxQueryLength = 60;

    public static CompletionContext? Detect(string text, int caret)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        var lineStart = MarkdownLines.LineStart(text, caret);
        var beforeCaret = text[lineStart..caret];
        var insideFence = MarkdownLines.IsInsideFence(text, lineStart);

        // A fence-looking line inside a fence closes it, so it gets no language completion.
        if (FenceStart().Match(beforeCaret) is { Success: true } fence)
            return insideFence ? null : new CompletionContext(
                CompletionKind.FenceLanguage, lineStart + fence.Groups["lang"].Index, fence.Groups["lang"].Value);

        // Everything below is inline syntax, which is meaningless inside a fenced block.
        if (insideFence) return null;

        if (SlashStart().Match(beforeCaret) is { Success: true } slash)
            return new CompletionContext(
                CompletionKind.Slash, lineStart + slash.Groups["slash"].Index, slash.Groups["query"].Value);

        var bracket = beforeCaret.LastIndexOf("[[", StringComparison.Ordinal);
        // The latest [[ wins; for "see [[my no" the query is "my no" and Start points at the
        // brackets.
        if (bracket >= 0 && IsOpenQuery(beforeCaret.AsSpan(bracket + 2), allowSpaces: true))
            return new CompletionContext(
                CompletionKind.NoteLinkTitle, lineStart + bracket, beforeCaret[(bracket + 2)..]);

        var target = beforeCaret.LastIndexOf("](", StringComparison.Ordinal);
        // Paths may not contain spaces or tabs, so a space after "](" ends the query.
        if (target >= 0 && IsOpenQuery(beforeCaret.AsSpan(target + 2), allowSpaces: false))
            return new CompletionContext(
                CompletionKind.NoteLinkPath, lineStart + target + 2, beforeCaret[(target + 2)..]);

        return null;
    }

    /// <summary>A query stays open until the link is closed, up to a length limit.</summary>
    private static bool IsOpenQuery(ReadOnlySpan<char> query, bool allowSpaces) =>
        query.Length <= MaxQueryLength && query.IndexOfAny(")]") < 0 && (allowSpaces || query.IndexOfAny(" \t") < 0);

    /// <summary>
    /// Only indentation, three or more backticks or tildes, and language characters may precede the
    /// caret.
    /// </summary>
    [GeneratedRegex($@"^[ \t]*(?:`{{3,}}|~{{3,}})(?<lang>[A-Za-z0-9#+_-]*)$")]
    private static partial Regex FenceStart();

    [GeneratedRegex($@"^[ \t]*(?<slash>/)(?<query>[A-Za-z0-9#+_-]*)$")]
    private static partial Regex SlashStart();
}
