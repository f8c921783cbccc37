/*
 * Supplies the fixed list of code fence language ids and narrows it by a query, ranking prefix
 * matches ahead of substring matches.
 */
using Zaltavik.Core.Search;

namespace Zaltavik.Core.Markdown.Editing;

/// <summary>Code fence language ids offered by completion.</summary>
public static class CodeLanguages
{
    public static IReadOnlyList<string> All { get; } = [
        "sql","csharp","json","xml","powershell","bash","yaml","javascript","typescript","html","css",
        "python","java","go","rust","markdown","mermaid","diff","ini","text"];

    /// <summary>Languages matching <paramref name="query"/> - prefix matches first, then contains.</summary>
    public static IReadOnlyList<string> Filter(string query)
    {
        var q = SearchTextNormalizer.Normalize(query);
        if (q.Length == 0) return All;
        // Each part keeps All's order and no id appears twice: "script" matches no prefix and
        // yields javascript, then typescript.
        return [.. All.Where(l => l.StartsWith(q, StringComparison.Ordinal)),
            .. All.Where(l => !l.StartsWith(q, StringComparison.Ordinal) && l.Contains(q, StringComparison.Ordinal))];
    }
}
