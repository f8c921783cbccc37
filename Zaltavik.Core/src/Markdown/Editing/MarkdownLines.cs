namespace Zaltavik.Core.Markdown.Editing;

/// <summary>Line-level facts about Markdown source that the editor services all ask the same way.</summary>
internal static class MarkdownLines
{
    /// <summary>
    /// Position may equal text.Length, which returns the start of the last line.
    /// </summary>
    public static int LineStart(string text, int position) =>
        position == 0 ? 0 : text.LastIndexOf('\n', position - 1) + 1;

    /// <summary>
    /// The end comes before a "\r\n" pair so line text never holds the "\r"; a lone "\r" followed
    /// by "\n" at the position itself ends there.
    /// </summary>
    public static int LineEnd(string text, int position)
    {
        var lineBreak = text.IndexOf('\n', position);
        if (lineBreak <= 0 || text[lineBreak - 1] != '\r') return lineBreak < 0 ? text.Length : lineBreak;

        var end = lineBreak - 1;
        return end >= position ? end : lineBreak;
    }

    /// <summary>The document's own line ending, so list and quote edits keep it.</summary>
    public static string NewLine(string text) => text.Contains("\r\n") ? "\r\n" : "\n";

    public static bool IsFenceLine(string line)
    {
        var opening = line.TrimStart();
        return opening.StartsWith("```", StringComparison.Ordinal) || opening.StartsWith("~~~", StringComparison.Ordinal);
    }

    /// <summary>Whether a fence is already open when the line starting at <paramref name="lineStart"/> is reached.</summary>
    public static bool IsInsideFence(string text, int lineStart)
    {
        // Counts fence lines from the top, so this costs time in proportion to the text before
        // lineStart on every call.
        var inFence = false;
        for (var start = 0; start < lineStart;)
        {
            var end = LineEnd(text, start);
            // Any fence line toggles the state; the fence character and its length are not
            // matched.
            if (IsFenceLine(text[start..Math.Min(end, lineStart)])) inFence = !inFence;
            var next = text.IndexOf('\n', start);
            if (next < 0) break;
            start = next + 1;
        }

        return inFence;
    }
}
