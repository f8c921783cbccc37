using System.Text;
using System.Text.RegularExpressions;

namespace Zaltavik.Core.Search;

public enum SearchFilterKind
{
    Tag,
    Folder,
    Title,
    Status,
    /// <summary>A custom <c>key: value</c> metadata field.</summary>
    Field,
}

/// <summary>
/// A single <c>key:value</c> qualifier, such as <c>tag:feature</c>. All
/// filters must match; their values are compared case-insensitively and
/// diacritics-insensitively as substrings.
///
/// For <see cref="SearchFilterKind.Field"/> the key is a custom metadata field;
/// for the others it is the fixed kind.
/// </summary>
public sealed record SearchFilter(SearchFilterKind Kind, string FieldName, string Value);

/// <summary>
/// A query typed by the user: free terms joined by AND, plus optional
/// <c>key:value</c> filters (plan.md §3.3).
///
/// Examples:
/// <c>iskrcavanje aws</c> — notes containing both words anywhere;
/// <c>tag:auth handoff</c> — notes tagged <c>auth</c> containing <c>handoff</c>.
/// Quotes keep several words together: <c>"exact phrase"</c>.
/// </summary>
public sealed class SearchQuery
{
    /// <summary>True when there is nothing to filter or search on.</summary>
    public bool IsEmpty => Terms.Count == 0 && Filters.Count == 0;

    /// <summary>
    /// Parses user input. A token only becomes a filter when its key is a known
    /// metadata field and its value is non-empty; otherwise the token is kept as
    /// a plain term, so a stray colon never empties the results.
    /// </summary>
    public static SearchQuery Parse(string query, Func<string, bool> isKnownField)
    {
        var terms = new List<string>();
        var filters = new List<SearchFilter>();

        foreach (var token in Tokenize(query ?? string.Empty))
        {
            // "colon > 0" excludes a token that starts with a colon, so ":foo" is kept as an
            // ordinary term.
            var colon = token.IndexOf(':');
            if (colon > 0 && FieldNamePattern.IsMatch(token[..colon])
                && TryCreateFilter(token, colon, isKnownField, out var filter))
            {
                // A known key with an empty value ("tag:") returns true with no filter: the token
                // is dropped instead of filtering everything out or turning into a search term.
                if (filter is not null)
                {
                    filters.Add(filter);
                }

                continue;
            }

            // Terms are folded the same way as the indexed text, so every later comparison can be
            // ordinal.
            var term = SearchTextNormalizer.Normalize(token);
            if (term.Length > 0)
            {
                terms.Add(term);
            }
        }

        return new SearchQuery { Terms = terms, Filters = filters };
    }

    /// <summary>
    /// Recognizes the built-in filter keys, then falls back to known custom
    /// fields. Returns false (and no filter) when the token is just prose such as
    /// a time.
    /// </summary>
    private static bool TryCreateFilter(
        string token, int colon, Func<string, bool> isKnownField, out SearchFilter? filter)
    {
        filter = null;
        // The key is folded too, so "Tag:", "TAG:" and "tag:" all give the same filter kind.
        var key = SearchTextNormalizer.Normalize(token[..colon]);

        var kind = key switch
        {
            "tag" or "tagovi" => SearchFilterKind.Tag,
            "folder" or "mapa" => SearchFilterKind.Folder,
            "naslov" or "title" => SearchFilterKind.Title,
            "status" => SearchFilterKind.Status,
            _ when isKnownField(key) => SearchFilterKind.Field,
            _ => (SearchFilterKind?)null,
        };
        if (kind is null)
        {
            return false;
        }

        var value = SearchTextNormalizer.Normalize(token[(colon + 1)..]);
        if (value.Length > 0)
        {
            // FieldName is only meaningful for custom fields; the built-in kinds leave it empty.
            filter = new SearchFilter(kind.Value, kind is SearchFilterKind.Field ? key : string.Empty, value);
        }

        return true;
    }

    /// <summary>
    /// Splits on whitespace, keeping quoted text together. Quote characters
    /// themselves are dropped.
    /// </summary>
    private static IEnumerable<string> Tokenize(string query)
    {
        var current = new StringBuilder();
        var inQuotes = false;

        foreach (var ch in query)
        {
            if (ch == '"')
            {
                // A quote toggles the mode and is not appended, so an unmatched quote keeps
                // everything after it as one token.
                inQuotes = !inQuotes;
            }
            else if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }
            }
            else
            {
                current.Append(ch);
            }
        }

        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    public IReadOnlyList<string> Terms { get; init; } = Array.Empty<string>();
    public IReadOnlyList<SearchFilter> Filters { get; init; } = Array.Empty<SearchFilter>();

    /// <summary>A custom key is any identifier made of letters, digits, _ and -.</summary>
    private static readonly Regex FieldNamePattern = new(
        @"^[\p{L}\p{N}_-]+$",
        RegexOptions.Compiled);
}
