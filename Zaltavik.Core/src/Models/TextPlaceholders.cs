using System.Text.RegularExpressions;

namespace Zaltavik.Core.Models;

/// <summary>
/// <c>{{name}}</c> tokens in a text. Values are substituted verbatim — no size cap, and
/// braces inside a value are left as they are (one pass).
/// </summary>
public static partial class TextPlaceholders
{
    /// <summary>
    /// A name starts with a letter or underscore and may then contain letters, digits, underscores
    /// and hyphens. Spaces inside the braces are allowed, so "{{ name }}" yields "name".
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([\p{L}_][\p{L}\p{N}_\-]*)\s*\}\}")]
    private static partial Regex PlaceholderPattern();

    /// <summary>The distinct placeholder names in <paramref name="text"/>, in first-appearance order.</summary>
    public static IReadOnlyList<string> Extract(string text)
    {
        var names = new List<string>();
        foreach (Match match in PlaceholderPattern().Matches(text))
        {
            var name = match.Groups[1].Value;
            // The comparison is ordinal, so "Name" and "name" are separate placeholders. Apply's
            // dictionary lookup uses whatever comparer the caller's dictionary has.
            if (!names.Contains(name, StringComparer.Ordinal)) names.Add(name);
        }
        return names;
    }

    /// <summary>Each <c>{{name}}</c> in <paramref name="text"/> whose name has an entry in
    /// <paramref name="values"/> replaced by that value. Anything
    /// else is left exactly as written; one pass, so a substituted value is never scanned again.</summary>
    public static string Apply(string text, IReadOnlyDictionary<string, string> values) =>
        PlaceholderPattern().Replace(text, match =>
            values.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);
}
