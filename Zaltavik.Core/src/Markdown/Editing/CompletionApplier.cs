/*
 * Turns a chosen completion into a TextEdit that replaces text from the context's Start, so the
 * typed trigger and query are overwritten. Footnotes and reference links also append a numbered
 * definition at the end of the note, and note links become relative paths. Replace converts
 * inserted line feeds to the document's line ending and keeps the caret on the same character.
 */
using System.Text.RegularExpressions;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Markdown.Editing;

public static class CompletionApplier
{
    public static TextEdit Slash(string text, CompletionContext context, int caret, SlashItem item)
    {
        // Footnote: the mark replaces the slash command and the caret lands after the appended
        // definition.
        if (item.Id == "footnote")
            return WithDefinition(text, context, caret,
                mark: "[^{0}]", definitionPattern: @"^\[\^(\d+)\]:", definition: "[^{0}]: ", caretInDefinition: true);
        // Reference link: the caret stays between the first pair of brackets of the mark.
        if (item.Id == "reflink")
            return WithDefinition(text, context, caret,
                mark: "[$|$][{0}]", definitionPattern: @"^\[(\d+)\]:", definition: "[{0}]: ", caretInDefinition: false);

        var (insert, position) = SlashMenu.ResolveCaret(item.Insert);
        return Replace(text, context.Start, caret - context.Start, insert, position);
    }

    /// <summary>A mark at the caret plus a definition numbered after the existing ones.</summary>
    private static TextEdit WithDefinition(
        string text, CompletionContext context, int caret,
        string mark, string definitionPattern, string definition, bool caretInDefinition)
    {
        // The next number is one past the highest existing definition: with [^1]: and [^3]:
        // present it is 4, with none it is 1.
        var highest = Regex.Matches(text, definitionPattern, RegexOptions.Multiline)
            .Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max() + 1;
        var newline = MarkdownLines.NewLine(text);

        var (placed, markCaret) = SlashMenu.ResolveCaret(string.Format(mark, highest));
        // Text after the caret follows the mark, minus trailing line breaks, and the edit runs to
        // the end of the note.
        var before = (placed + text[caret..]).TrimEnd('\r', '\n');
        var lastLine = before[(before.LastIndexOf('\n') + 1)..];
        // After an existing definition line, one line break keeps definitions together; otherwise
        // a blank line separates them.
        var gap = lastLine.StartsWith('[') && lastLine.Contains("]:") ? newline : newline + newline;
        var insert = before + gap + string.Format(definition, highest);
        var caretPosition = context.Start + (caretInDefinition ? insert.Length : markCaret);
        return new TextEdit(context.Start, text.Length - context.Start, insert, caretPosition, 0);
    }

    public static TextEdit FenceLanguage(string text, CompletionContext context, int caret, string language)
    {
        var lineEnd = MarkdownLines.LineEnd(text, caret);
        var hasClosingFence = HasLaterFence(text, lineEnd);
        var (insert, position) = SlashMenu.ResolveCaret(hasClosingFence ? language : language + "\n$|$\n" + FenceMarker(text, context.Start));
        var removeLength = Math.Max(lineEnd, caret) - context.Start;
        return Replace(text, context.Start, removeLength, insert, hasClosingFence ? insert.Length : position);
    }

    public static TextEdit NoteLink(
        string text, CompletionContext context, int caret, LinkTarget target, string currentNotePath)
    {
        // The current note is taken to be in the target's area, except that a vault target is
        // reached from the snippets area.
        var relativePath = NoteLinks.RelativePath(
            currentNotePath, target.Path,
            target.Area == NoteArea.Vault ? NoteArea.Snippets : target.Area, target.Area);
        if (context.Kind == CompletionKind.NoteLinkTitle)
        {
            // '[' and ']' would break the link label.
            var closeEnd = text.AsSpan(caret).StartsWith("]]") ? caret + 2 : caret;
            var escaped = target.Title.Replace("[", @"\[").Replace("]", @"\]");
            var replacement = $"[{escaped}]({relativePath})";
            return Replace(text, context.Start, closeEnd - context.Start, replacement, replacement.Length);
        }

        // An existing ')' right after the caret is consumed so the link ends with exactly one.
        var closing = caret < text.Length && text[caret] == ')';
        return Replace(text, context.Start, caret - context.Start + (closing ? 1 : 0),
            relativePath + ")", relativePath.Length + 1);
    }

    private static TextEdit Replace(string text, int offset, int removeLength, string insert, int caretInInsert)
    {
        var newline = MarkdownLines.NewLine(text);
        if (newline != "\n")
        {
            // Each line feed before the caret gains a carriage return, so for an insert of a, line
            // feed, b with caret 2, the caret becomes 3.
            caretInInsert += insert[..caretInInsert].Count(c => c == '\n');
            insert = insert.Replace("\n", newline);
        }
        return new TextEdit(offset, removeLength, insert, offset + caretInInsert, 0);
    }

    /// <summary>The closing fence repeats the opening one, or ``` when that is too short.</summary>
    private static string FenceMarker(string text, int languageStart)
    {
        var firstOnLine = MarkdownLines.LineStart(text, languageStart);
        var opening = text[firstOnLine..languageStart].Trim();
        return opening.Length < 3 ? "```" : opening;
    }

    /// <summary>Whether any later line is a fence line.</summary>
    private static bool HasLaterFence(string text, int lineEnd)
    {
        // Reports true at the first fence line after the current one, wherever it is.
        for (var start = lineEnd; start < text.Length;)
        {
            var lineBreak = text.IndexOf('\n', start);
            if (lineBreak < 0) return false;
            start = lineBreak + 1;
            if (start < text.Length && MarkdownLines.IsFenceLine(text[start..MarkdownLines.LineEnd(text, start)]))
                return true;
        }

        return false;
    }
}
