using System.Text.RegularExpressions;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Markdown.Editing;

/// <summary>
/// Keeps a note's relative links valid after the note moves between areas.
/// </summary>
public static partial class AreaLinkRewriter
{
    // Inside the destination of an inline link: "](target)" with optional spaces and a title.
    [GeneratedRegex("(?<=\\]\\()(?<href>[^)\\s]+)(?=[)\\s])")]
    private static partial Regex LinkTarget();

    /// <summary>
    /// Returns the rewritten text and how many targets actually changed; links that do not resolve
    /// to a note are left untouched.
    /// </summary>
    public static (string Text, int Rewritten) Rewrite(
        string text, string oldPath, NoteArea oldArea, string newPath, NoteArea newArea)
    {
        var rewritten = 0;
        var result = LinkTarget().Replace(text, match =>
        {
            var href = match.Value;
            // Links are resolved against the old location, because that is where they were written
            // to be valid.
            if (NoteLinkResolver.Resolve(oldPath, oldArea, href) is not { } link)
                return href;

            // An anchor or query such as "#intro" or "?v=2" is carried over onto the new path.
            var suffix = SuffixOf(href);
            var newHref = NoteLinks.RelativePath(newPath, link.Path, newArea, link.Area) + suffix;
            // Targets that come out unchanged are not counted, so a zero count means the text
            // needs no save.
            if (!string.Equals(newHref, href, StringComparison.Ordinal)) rewritten++;
            return newHref;
        });

        return (result, rewritten);
    }

    /// <summary>True when the note at <paramref name="fromPath"/> links to the note at <paramref name="targetPath"/>.</summary>
    public static bool LinksTo(
        string text, string fromPath, NoteArea fromArea, string targetPath, NoteArea targetArea)
    {
        foreach (Match match in LinkTarget().Matches(text))
        {
            // Note paths compare without case, while areas must match exactly.
            if (NoteLinkResolver.Resolve(fromPath, fromArea, match.Value) is { } link &&
                link.Area == targetArea &&
                string.Equals(link.Path, targetPath, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string SuffixOf(string href)
    {
        var index = href.IndexOfAny(['#', '?']);
        return index < 0 ? string.Empty : href[index..];
    }
}
