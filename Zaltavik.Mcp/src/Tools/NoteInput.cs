using System.Text.RegularExpressions;
using Zaltavik.Core.Settings;

namespace Zaltavik.Mcp.Tools;

// Shared validation for the write tools. Everything written through MCP is local user data,
// but the caller is an AI that may have assimilated instructions from attached files.
public static class NoteInput
{
    public const int MaxTitleChars = 200;
    public const int MaxContentChars = 200_000;
    public const int MaxTags = 20;
    public const int MaxTagChars = 100;

    // A link destination between "](" and ")" that holds a blank and points at a .md or .enc file.
    private static readonly Regex SpacedNoteLink = new(
        @"(?<=\]\()(?!<)(?<target>[^()\r\n<>]*? [^()\r\n<>]*?\.(?:md|enc)(?:[#?][^()\r\n]*)?)(?=\))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string ValidateTitle(string? title)
    {
        var trimmed = title?.Trim() ?? string.Empty;
        // The title becomes the snippet's file name and its header, so a control character (a tab, a
        // line break or other escape) would make an unusable name - for the model just as for the user.
        if (trimmed.Length is 0 or > MaxTitleChars || trimmed.Any(char.IsControl))
            throw new ModelContextProtocol.McpException($"The title must be one line of 1 to {MaxTitleChars} characters.");
        return trimmed;
    }

    // `startsTheNote` is true when the text IS the note's body (create_note, replace_text): a leading
    // "---" would be read back as the note's header delimiter, so the note would silently lose its
    // metadata. A replacement only splices text into the middle of an existing note, where a standalone
    // "---" line is a valid Markdown horizontal rule and must not be refused.
    public static void ValidateText(string? text, bool startsTheNote)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ModelContextProtocol.McpException("The item has no content.");
        if (text.Length > MaxContentChars)
            throw new ModelContextProtocol.McpException($"The content is too long (at most {MaxContentChars} characters).");
        // Only the first non-blank line is checked, so leading blank lines cannot hide a "---".
        if (startsTheNote && text.TrimStart().Split('\n', 2)[0].Trim() == "---")
            throw new ModelContextProtocol.McpException(
                "The content must not start with a line of three dashes (---): it would be read as the item's header.");
    }

    // A Markdown link's destination ends at its first blank, so a destination with blanks never points
    // at its own file. Blanks in links to .md and .enc files are written as `%20` so the link resolves;
    // links with a scheme (://) stay as they are. Never in code fences: there the text is an example,
    // not a link.
    public static string EncodeLinkSpaces(string text)
    {
        // Fast path: text without a blank or without "](" cannot hold a spaced link and is
        // returned unchanged.
        if (!text.Contains(' ') || !text.Contains("](", StringComparison.Ordinal))
            return text;
        // Splitting on '\n' keeps any '\r' on each line, and joining with '\n' restores the text
        // exactly apart from the encoded blanks.
        var lines = text.Split('\n');
        var inFence = false;
        for (var i = 0; i < lines.Length; i++)
        {
            // Each ``` line toggles the fence state and is never changed; an unclosed fence leaves
            // the rest of the text as it is.
            if (lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal)) { inFence = !inFence; continue; }
            if (inFence) continue;
            lines[i] = SpacedNoteLink.Replace(lines[i], m =>
                m.Value.Contains("://", StringComparison.Ordinal) ? m.Value : m.Value.Replace(" ", "%20", StringComparison.Ordinal));
        }
        return string.Join('\n', lines);
    }

    public static List<string> ValidateTags(string[]? tags)
    {
        var result = new List<string>();
        foreach (var raw in tags ?? [])
        {
            var trimmed = raw?.Trim() ?? string.Empty;
            // Empty or blank tags are skipped, not refused.
            if (trimmed.Length == 0) continue;
            // A tag appears verbatim as a YAML list item, so a comma, a bracket or a line break in it
            // would split the tag or corrupt the header.
            if (trimmed.Length > MaxTagChars || !McpSettingsRules.IsValidTag(trimmed))
                throw new ModelContextProtocol.McpException("A tag must be short text without commas or line breaks.");
            // Duplicates ignoring case are dropped, keeping the first spelling.
            if (!result.Contains(trimmed, StringComparer.CurrentCultureIgnoreCase))
                result.Add(trimmed);
        }
        // The limit counts distinct tags after duplicates are removed, so 25 entries that collapse
        // to 20 are accepted.
        if (result.Count > MaxTags)
            throw new ModelContextProtocol.McpException($"Too many tags (at most {MaxTags}).");
        return result;
    }
}
