using System.Text.RegularExpressions;

namespace Zaltavik.Core.Markdown.Editing;

public static partial class ListEditing
{
    // Indentation, a bullet or ordered marker, and the task of a task item.
    [GeneratedRegex("^(?<indent>[ \\t]*)(?<marker>[-*+]|\\d{1,9}[.)])(?<space>[ \\t]+)(?<task>\\[[ xX]\\][ \\t]+)?")]
    private static partial Regex ListItem();

    // Indentation and the quote markers - the prefix a quoted list carries.
    [GeneratedRegex("^(?<indent>[ \\t]{0,3})(?<levels>(?:>[ \\t]?)+)")]
    private static partial Regex Quote();

    /// <returns>The edit continuing the list or quote, or null when Enter should be a plain newline.</returns>
    public static TextEdit? OnEnter(string text, int caret)
    {
        // Returns null when the line is neither a list item nor a quote, when the caret is inside
        // the markers, or when the line is inside a fence.
        var lineStart = MarkdownLines.LineStart(text, caret);
        var lineEnd = MarkdownLines.LineEnd(text, caret);
        var line = text[lineStart..lineEnd];

        var quote = Quote().Match(line);
        var content = quote.Success ? line[quote.Length..] : line;
        var item = ListItem().Match(content);
        if (!quote.Success && !item.Success) return null;

        var markersEnd = lineStart + (quote.Success ? quote.Length : 0) + (item.Success ? item.Length : 0);
        if (caret < markersEnd || MarkdownLines.IsInsideFence(text, lineStart)) return null;

        var carried = quote.Success ? WithTrailingSpace(quote.Value) : string.Empty;
        // For example, Enter on "- " clears the line, and on "> > " it leaves "> ".
        if (text[markersEnd..lineEnd].Trim().Length == 0)
        {
            // An empty item ends its list rather than adding another empty one.
            var ended = item.Success ? carried : OneLevelLess(quote.Value);
            return new TextEdit(lineStart, lineEnd - lineStart, ended, lineStart + ended.Length, 0);
        }

        var nextPrefix = carried;
        if (item.Success)
        {
            var marker = item.Groups["marker"].Value;
            // Ordered markers count up and keep their delimiter: "9)" becomes "10)", while a
            // bullet repeats as it is.
            var nextMarker = char.IsDigit(marker[0])
                ? int.Parse(marker[..^1]) + 1 + marker[^1..]
                : marker;
            // A new task always starts unchecked, even after "[x]".
            var nextTask = item.Groups["task"].Success ? "[ ] " : string.Empty;
            nextPrefix += item.Groups["indent"].Value + nextMarker + item.Groups["space"].Value + nextTask;
        }

        var insert = MarkdownLines.NewLine(text) + nextPrefix;
        return new TextEdit(caret, 0, insert, caret + insert.Length, 0);
    }

    /// <summary>
    /// Works on whole lines touched by the selection; a selection ending just after a newline does
    /// not pull in the next line.
    /// </summary>
    public static TextEdit? Indent(string text, int selectionStart, int selectionLength, bool outdent)
    {
        var firstLine = MarkdownLines.LineStart(text, selectionStart);
        var selectionEnd = selectionStart + selectionLength;
        var lastContentPosition = selectionLength > 0 && text[selectionEnd - 1] == '\n' ? selectionEnd - 1 : selectionEnd;
        var lastLine = MarkdownLines.LineEnd(text, lastContentPosition);
        var original = text[firstLine..lastLine];
        var newline = MarkdownLines.NewLine(text);
        // Lines are split on the document's own newline, so the position update below adds that
        // same length.
        var lines = original.Split(newline);

        var changed = false;
        var delta = new int[lines.Length];
        var position = firstLine;
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            // Fenced lines are left alone, since spaces inside code carry meaning.
            if (!MarkdownLines.IsInsideFence(text, position))
            {
                lines[index] = outdent ? Outdent(line) : Indent(line);
                delta[index] = lines[index].Length - line.Length;
                changed |= delta[index] != 0;
            }
            position += line.Length + newline.Length;
        }

        // Null means nothing moved, for example outdenting plain text.
        if (!changed) return null;

        // Keep the caret with the text on the line it was on, whether or not that text moved.
        var start = Math.Max(firstLine, selectionStart + delta[0]);
        // The selection end moves by the total change across all lines, but never ends up before
        // the start.
        var end = Math.Max(start, selectionEnd + delta.Sum());
        return new TextEdit(firstLine, original.Length, string.Join(newline, lines), start, end - start);
    }

    /// <summary>One level deeper: a nested item keeps its kind at every quote depth.</summary>
    private static string Indent(string line)
    {
        var quote = Quote().Match(line);
        var prefix = quote.Success ? quote.Value : string.Empty;
        var item = ListItem().Match(line[prefix.Length..]);
        // Nesting width is the marker length plus one: "-" takes 2 spaces and "10." takes 4.
        if (item.Success) return prefix + new string(' ', item.Groups["marker"].Length + 1) + line[prefix.Length..];
        if (!quote.Success) return line;

        // "> a" deepens to "> > a"; a bare ">" to "> >".
        return quote.Groups["indent"].Value + "> " + line[quote.Groups["indent"].Length..];
    }

    private static string Outdent(string line)
    {
        var quote = Quote().Match(line);
        var prefix = quote.Success ? quote.Value : string.Empty;
        var rest = line[prefix.Length..];
        var item = ListItem().Match(rest);
        if (item.Success)
        {
            // Removes up to one nesting width of leading spaces, or a single tab.
            var removed = Math.Min(item.Groups["marker"].Length + 1, rest.Length - rest.TrimStart(' ').Length);
            if (removed == 0 && rest.StartsWith('\t')) removed = 1;
            return prefix + rest[removed..];
        }

        // A single quote level stays, so outdenting never turns quoted text into plain text.
        if (!quote.Success || quote.Groups["levels"].Value.Count(c => c == '>') <= 1) return line;

        // "> > a" becomes "> a"; a single quote level is kept.
        return quote.Groups["indent"].Value + line[(quote.Groups["indent"].Length + (quote.Groups["levels"].Value.StartsWith("> ") ? 2 : 1))..];
    }

    /// <summary>A carried quote marker ends with its space so the new line continues the same quote.</summary>
    private static string WithTrailingSpace(string quotePrefix) =>
        quotePrefix.EndsWith('>') ? quotePrefix + " " : quotePrefix;

    /// <summary>Ending a quoted list steps out one quote level, not out of the quote entirely.</summary>
    private static string OneLevelLess(string quotePrefix)
    {
        var quote = Quote().Match(quotePrefix);
        var depth = quote.Groups["levels"].Value.Count(c => c == '>');
        // Rebuilt levels always use "> ", so "> >" with depth 2 gives "> ".
        return depth <= 1 ? string.Empty : quote.Groups["indent"].Value + string.Concat(Enumerable.Repeat("> ", depth - 1));
    }
}
