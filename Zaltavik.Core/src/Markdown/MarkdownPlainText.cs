/*
 * Reduces Markdown to plain text for short previews. FirstLine returns the first line that is not
 * empty after Clean, cut to maxLength characters. Clean drops fence and rule lines, strips
 * heading, quote and list prefixes, unwraps images, links, code and emphasis, and collapses
 * whitespace.
 */
using System.Text.RegularExpressions;

namespace Zaltavik.Core.Markdown;

public static partial class MarkdownPlainText
{
    public static string FirstLine(string markdown, int maxLength = 120)
    {
        foreach (var line in markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            var cleaned = Clean(line);
            if (cleaned.Length > 0)
                return cleaned.Length <= maxLength ? cleaned : cleaned[..maxLength];
        }
        return string.Empty;
    }

    public static string Clean(string line)
    {
        var cleaned = line.Trim();
        // An empty result makes FirstLine skip the line.
        if (cleaned.StartsWith("```", StringComparison.Ordinal) ||
            cleaned.StartsWith("~~~", StringComparison.Ordinal) ||
            RuleOrSeparator().IsMatch(cleaned))
        {
            return string.Empty;
        }

        cleaned = LinePrefix().Replace(cleaned, string.Empty);
        // Images go first, so the link pattern can't leave a stray '!' from "![alt](src)".
        cleaned = Image().Replace(cleaned, "$1");
        cleaned = Link().Replace(cleaned, "$1");
        cleaned = FootnoteMark().Replace(cleaned, string.Empty);
        cleaned = InlineCode().Replace(cleaned, "$1");
        // "**bold**" becomes "bold"; the opening and closing runs must match and touch non-space
        // text.
        cleaned = Emphasis().Replace(cleaned, "$2");
        cleaned = UnderscoreEmphasis().Replace(cleaned, "$2");
        cleaned = cleaned.Replace("|", " ").Replace("\\", string.Empty);
        return Spaces().Replace(cleaned, " ").Trim();
    }

    /// <summary>
    /// Matches table separators such as "|---|:--:|" and rules such as "***" or "- - -".
    /// </summary>
    [GeneratedRegex("^(\\|?\\s*:?-{3,}:?\\s*)+\\|?$|^([-*_=])(\\s*\\2){2,}$")]
    private static partial Regex RuleOrSeparator();

    /// <summary>
    /// Stacked prefixes are all removed: "&gt; - [x] item" becomes "item".
    /// </summary>
    [GeneratedRegex("^(#{1,6}\\s+|(>\\s?)+|[-*+]\\s+(\\[[ xX]\\]\\s+)?|\\d+[.)]\\s+)+")]
    private static partial Regex LinePrefix();

    [GeneratedRegex("!\\[([^\\]]*)\\]\\([^)]*\\)")]
    private static partial Regex Image();

    [GeneratedRegex("\\[([^\\]]*)\\](\\([^)]*\\)|\\[[^\\]]*\\])")]
    private static partial Regex Link();

    [GeneratedRegex("\\[\\^[^\\]]*\\]")]
    private static partial Regex FootnoteMark();

    [GeneratedRegex("`+([^`]*)`+")]
    private static partial Regex InlineCode();

    [GeneratedRegex("(\\*{1,3}|~~|\\+\\+)(?=\\S)(.+?)(?<=\\S)\\1")]
    private static partial Regex Emphasis();

    [GeneratedRegex("(?<!\\w)(_{1,3})(?=\\S)(.+?)(?<=\\S)\\1(?!\\w)")]
    private static partial Regex UnderscoreEmphasis();

    [GeneratedRegex("\\s+")]
    private static partial Regex Spaces();
}
