using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Search;

/// <summary>
/// Search over Notes and the Clipboard History (plan.md §3.3).
///
/// Notes are searched through <see cref="NoteIndex"/>. The Clipboard is searched
/// as plain text: item contents are richer than Markdown, and at the default
/// 50-item history plain text is plenty fast without a second index.
/// </summary>
public sealed class SearchService
{
    private readonly NoteIndex _noteIndex;
    private readonly IClipboardHistory _clipboardHistory;

    public SearchService(NoteIndex noteIndex, IClipboardHistory clipboardHistory)
    {
        _noteIndex = noteIndex;
        _clipboardHistory = clipboardHistory;
    }

    /// <summary>
    /// Runs a parsed query over the chosen scopes and returns ranked results.
    /// An empty query yields nothing, so the window shows a prompt rather than
    /// every note and clipboard item.
    /// </summary>
    /// <param name="includeFields">
    /// Adds one extra row per matching metadata value, so the value the query was
    /// aimed at is visible without opening the note. Off by default: a plain
    /// search stays a list of notes.
    /// </param>
    public IReadOnlyList<SearchResult> Search(
        string text, SearchScope scope = SearchScope.All, bool includeFields = false)
    {
        var query = SearchQuery.Parse(text, _noteIndex.IsKnownField);

        var results = new List<SearchResult>();
        // Notes, Vault and Projects all live in one index, so a single pass handles any mix of
        // them.
        if (scope.HasFlag(SearchScope.Notes) || scope.HasFlag(SearchScope.Vault) || scope.HasFlag(SearchScope.Projects))
        {
            results.AddRange(SearchNotes(query, scope, includeFields));
        }

        if (scope.HasFlag(SearchScope.Clipboard))
        {
            results.AddRange(SearchClipboard(query));
        }

        // SearchMatch is sorted ascending, so the lowest value (Title) comes first. Within a rank,
        // notes come before clipboard items because the second key is 0 for a note.
        return results
            .OrderBy(r => r.Match)
            .ThenBy(r => r.Note is null ? 1 : 0) // notes before clipboard within a rank
            .ToList();
    }

    private IEnumerable<SearchResult> SearchNotes(SearchQuery query, SearchScope scope, bool includeFields)
    {
        var ranked = new List<(SearchResult Result, IndexedNote Indexed)>();

        foreach (var note in _noteIndex.Notes)
        {
            var noteScope = note.Note.IsVault
                ? SearchScope.Vault
                : note.Note.IsProject ? SearchScope.Projects : SearchScope.Notes;
            // The scope is checked before ranking, and filters before terms, so a note outside the
            // scope is never text-matched.
            if (!scope.HasFlag(noteScope) || !PassesFilters(note, query.Filters) || HiddenAsClosed(note, query.Filters))
            {
                continue;
            }

            var rank = RankTerms(note, query.Terms);
            if (rank is null)
            {
                continue;
            }

            ranked.Add((new SearchResult(rank.Value, note.Note), note));
        }

        // Within a rank, the naming convention (`001-...` sorts first) decides
        // the order, which is how the notes are meant to be read.
        foreach (var (result, indexed) in ranked
            .OrderBy(m => m.Result.Note!.Title, NaturalStringComparer.Instance))
        {
            yield return result;

            if (includeFields)
            {
                foreach (var field in FieldResults(indexed, query.Terms))
                {
                    // Each field row has the same rank as its note, so it stays directly below
                    // that note after the final sort.
                    yield return new SearchResult(result.Match, indexed.Note, FieldName: field);
                }
            }
        }
    }

    /// <summary>
    /// Metadata fields of a matching note that the query was aimed at.
    ///
    /// A note can carry dozens of fields, and most value-less ones (empty
    /// <c>url:</c>, a <c>version</c> with no value) turn out to be substrings of
    /// unrelated words — <c>autori</c> "contains" <c>url</c>. Surfacing every
    /// field that happens to share a term with the query drowns the one or two
    /// that actually matter in noise.
    ///
    /// So a field is only surfaced when it supports the match: its name is a term,
    /// or starts with one (<c>server</c> → <c>server_environment_url:</c>). This drops
    /// the value-matched fields too, but the note already matched on exactly those
    /// values — this is the second lens for it, not the answer to every query.
    ///
    /// Single-term queries expand nothing; filter queries already show their
    /// fields through <c>key: value</c>.
    /// </summary>
    private static IEnumerable<string> FieldResults(IndexedNote note, IReadOnlyList<string> terms)
    {
        if (terms.Count < 2)
        {
            return [];
        }

        // A single letter is noise: it is a substring of every word in the vault.
        var named = terms.Where(t => t.Length >= 2).ToList();

        var fields = note.FieldNames.Where(f => f.HasValue).ToList();
        var matchesTerm = fields.Where(f => named.Contains(f.Normalized));
        // A field can match both on its name and on a prefix of it; Distinct removes the
        // duplicate, and Take(3) is applied after, so the three are distinct fields.
        var termStartsField = fields.Where(f => named.Any(t => f.Normalized.StartsWith(t, StringComparison.Ordinal)));

        return matchesTerm.Concat(termStartsField).Select(f => f.Name).Distinct().Take(MaxFieldResultsPerNote).ToList();
    }

    private IEnumerable<SearchResult> SearchClipboard(SearchQuery query)
    {
        // Custom metadata filters only describe Notes.
        if (query.Filters.Count > 0)
        {
            // Any filter excludes every clipboard item, even a built-in one such as tag:.
            yield break;
        }

        foreach (var item in _clipboardHistory.Items)
        {
            var text = SearchTextNormalizer.Normalize(item.Text);
            // With no terms, All over an empty list is true, so every item matches.
            if (!query.Terms.All(term => text.Contains(term, StringComparison.Ordinal)))
            {
                continue;
            }

            // A search with no terms lists the newest items; any real term makes
            // it a plain content match.
            var rank = query.Terms.Count == 0 ? SearchMatch.NoTerms : SearchMatch.Content;
            yield return new SearchResult(rank, ClipboardItem: item);
        }
    }

    /// <summary>Which scope a note belongs to, for the Notes/Vault lists.</summary>
    internal static SearchScope ScopeOf(Note note)
    {
        return note.IsVault
            ? SearchScope.Vault
            : note.IsProject ? SearchScope.Projects : SearchScope.Notes;
    }

    internal static bool PassesFilters(IndexedNote note, IReadOnlyList<SearchFilter> filters) =>
        filters.All(filter => filter.Kind switch
        {
            SearchFilterKind.Tag => note.Tags.Any(tag =>
                tag.Contains(filter.Value, StringComparison.Ordinal)),
            SearchFilterKind.Folder => note.Folder.Contains(filter.Value, StringComparison.Ordinal),
            SearchFilterKind.Title => note.Title.Contains(filter.Value, StringComparison.Ordinal),
            SearchFilterKind.Status => note.Note.IsProject && StatusMatches(note.Status, filter.Value),
            _ => note.Fields.TryGetValue(filter.FieldName, out var value)
                && value.Contains(filter.Value, StringComparison.Ordinal),
        });

    /// <summary>
    /// A value can name a project status by its key (<c>status:doing</c>) or by
    /// its label (<c>status:aktivan</c>). A prefix match, so partly-typed values
    /// narrow the results as they are typed.
    /// </summary>
    private static bool StatusMatches(DocumentStatus status, string value) =>
        NoteStatus.Key(status).StartsWith(value, StringComparison.Ordinal)
        || SearchTextNormalizer.Normalize(NoteStatus.Label(status)).StartsWith(value, StringComparison.Ordinal);

    /// <summary>
    /// A closed project is hidden unless the user asked for one. Filtering on
    /// <c>status:</c> is what asks; until then a closed project is out of sight
    /// exactly like a hidden note.
    /// </summary>
    internal static bool HiddenAsClosed(IndexedNote note, IReadOnlyList<SearchFilter> filters) =>
        note.IsClosed && !filters.Any(f => f.Kind == SearchFilterKind.Status);

    /// <summary>Weakest (highest) rank across the query terms, or null if any term misses.</summary>
    private static SearchMatch? RankTerms(IndexedNote note, IReadOnlyList<string> terms)
    {
        if (terms.Count == 0)
        {
            return SearchMatch.NoTerms;
        }

        // Starts at the strongest rank. Each term can only make the result weaker, so for example
        // a Title hit plus a Content hit gives Content.
        var best = SearchMatch.Title;
        foreach (var term in terms)
        {
            var rank = RankTerm(note, term);
            if (rank is null)
            {
                // One missing term rejects the note, which is what keeps terms joined by AND.
                return null;
            }

            if (rank > best)
            {
                best = rank.Value;
            }
        }

        return best;
    }

    private static SearchMatch? RankTerm(IndexedNote note, string term)
    {
        // The checks run strongest first, and the first hit decides the term's rank.
        if (note.Title.Contains(term, StringComparison.Ordinal))
        {
            return SearchMatch.Title;
        }

        if (note.Tags.Any(tag => tag.Contains(term, StringComparison.Ordinal)))
        {
            return SearchMatch.Tags;
        }

        // Folder and custom fields are their own notch of relevance: being stored
        // in projects/ClickUp or carrying a "pages" field says the note is about
        // those things, which is exactly why Zaltavik stores them.
        if (note.Folder.Contains(term, StringComparison.Ordinal)
            || note.Fields.Keys.Any(name => name.Contains(term, StringComparison.Ordinal))
            || note.Fields.Values.Any(value => value.Contains(term, StringComparison.Ordinal)))
        {
            return SearchMatch.FieldsOrFolder;
        }

        return note.Content.Contains(term, StringComparison.Ordinal) ? SearchMatch.Content : null;
    }

    /// <summary>Most relevant field values shown under a single note.</summary>
    private const int MaxFieldResultsPerNote = 3;

    /// <summary>
    /// Shortest term that can qualify a field on its own; anything shorter is a
    /// substring of too many words.
    /// </summary>
    private const int MinFieldTermLength = 2;
}
