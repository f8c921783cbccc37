namespace Zaltavik.Core.Models;

// The text that goes to the clipboard when a note is copied: its body. A
// command that was stored as a whole fenced block is unwrapped first, so
// pasting lands the command rather than Markdown for one.
//
// Only a body that is exactly one fence pair - fence on the first line, fence
// on the last, nothing else - is unwrapped. Prose around a block is left
// alone: copying then yields the whole body, labels and all, which is what
// the prose there is for.
public static class NoteCopyText
{
    const string Fence = "```";

    public static string Get(Note note)
    {
        // Outer blank lines are stripped first, so a fence pair with blank lines around it still
        // counts as the whole body.
        var text = note.Content.Trim('\r', '\n').TrimEnd();
        return TryGetSingleCodeBlock(text, out var code) ? code : text;
    }

    static bool TryGetSingleCodeBlock(string content, out string code)
    {
        code = string.Empty;
        var lines = content.ReplaceLineEndings("\n").Split('\n');
        if (lines.Length < 2
            || !lines[0].StartsWith(Fence, StringComparison.Ordinal)
            || lines[^1].Trim() != Fence)
            return false;

        var inner = lines[1..^1];
        // A fence line inside means two blocks or a nested one; unwrapping would then join
        // unrelated code.
        if (inner.Any(line => line.TrimStart().StartsWith(Fence, StringComparison.Ordinal)))
            return false;

        code = string.Join('\n', inner);
        return true;
    }
}
