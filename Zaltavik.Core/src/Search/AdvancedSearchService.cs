/*
 * Filters and ranks notes from a note index and entries from a clipboard history against one
 * criteria object, and builds the tag and folder lists a filter panel offers. Search parses the
 * query text and normalizes the chosen tags and folder. It then gathers candidates from notes and
 * clipboard according to the scope flags, and each candidate must pass every filter before
 * Evaluate decides whether it matches and how it ranks. Each source supplies its own function for
 * where a term occurs, and Snippet cuts the excerpt. Every hit carries its sort keys, so Sort
 * never reads the sources again; the service keeps nothing between calls besides the two injected
 * sources.
 */
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Search;

/// <summary>
/// Считает расширенный поиск: оба источника, все фильты разом.
/// Состояние панели в сервис не пишется — он получает готовый
/// <see cref="AdvancedSearchCriteria"/> и ничего про интерфейс не знает.
/// </summary>
public sealed class AdvancedSearchService
{
    /// <summary>В сниппет попадает кусок вокруг совпадения.</summary>
    private const int SnippetLength = 140;
    /// <summary>
    /// Characters kept before the first match: with a match at position 100 the snippet starts at
    /// 60 and spans up to 140 characters.
    /// </summary>
    private const int SnippetLeadIn = 40;

    private readonly NoteIndex _noteIndex;
    private readonly IClipboardHistory _clipboardHistory;

    public AdvancedSearchService(
        NoteIndex noteIndex,
        IClipboardHistory clipboardHistory)
    {
        _noteIndex = noteIndex;
        _clipboardHistory = clipboardHistory;
    }

    // ------------------------------------------------------------------
    // Данные для панели фильтров (§4.4: списки тегов и папок строятся
    // по реальным данным).
    // ------------------------------------------------------------------

    /// <summary>Все теги так, как их написал автор (первый из встреченных).</summary>
    public IReadOnlyList<string> GetTags() =>
        _noteIndex.Notes
            .SelectMany(n => n.Note.Tags)
            .Where(t => t.Length > 0)
            .GroupBy(SearchTextNormalizer.Normalize)
            .Select(g => g.First())
            .OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>Все папки заметок вместе с их родительскими папками.</summary>
    public IReadOnlyList<string> GetFolders()
    {
        // A case-insensitive set keeps one entry per path, and the spelling added first wins, so
        // "Work/A" and "work/a" appear once.
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var indexed in _noteIndex.Notes)
        {
            // Папка заметки и все её родительские папки, чтобы выбрать
            // можно было любой уровень.
            string folder = indexed.Note.FolderPath;
            // Walks up the path: "a/b/c" adds "a/b/c", "a/b", then "a". An empty path adds
            // nothing, so notes at the root contribute no folder.
            while (folder.Length > 0)
            {
                folders.Add(folder);
                int slash = folder.LastIndexOf('/');
                folder = slash < 0 ? string.Empty : folder[..slash];
            }
        }

        return folders.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Папки с привязкой к области — для выбора из сохранённых фильтров.</summary>
    public IReadOnlyList<SearchFolder> GetAreaFolders()
    {
        // No comparer is passed, so duplicates collapse by SearchFolder's own equality, and the
        // same path in two areas gives two entries.
        var folders = new HashSet<SearchFolder>();

        foreach (var indexed in _noteIndex.Notes)
        {
            SearchScope area = SearchService.ScopeOf(indexed.Note);
            string folder = indexed.Note.FolderPath;
            while (folder.Length > 0)
            {
                folders.Add(new SearchFolder(area, folder));
                int slash = folder.LastIndexOf('/');
                folder = slash < 0 ? string.Empty : folder[..slash];
            }
        }

        // Sorted by the area's enum value first, then by path within each area.
        return folders
            .OrderBy(f => f.Area)
            .ThenBy(f => f.Path, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    // ------------------------------------------------------------------
    // Поиск
    // ------------------------------------------------------------------

    public IReadOnlyList<AdvancedSearchResult> Search(AdvancedSearchCriteria criteria)
    {
        // The index's known-field predicate decides which parts of the text become filters
        // (query.Filters) rather than words (query.Terms).
        var query = SearchQuery.Parse(criteria.Text, _noteIndex.IsKnownField);
        // Tags go through the same normalizer as the query and are then checked against note.Tags
        // by Contains; anything that normalizes to empty is dropped.
        var tags = criteria.Tags
            .Select(SearchTextNormalizer.Normalize)
            .Where(t => t.Length > 0)
            .ToList();
        // A null or empty folder becomes null, which switches off the folder check in PassesFolder
        // and does not block clipboard results.
        string? folder = criteria.Folder is { Length: > 0 } f
            ? SearchTextNormalizer.Normalize(f)
            : null;

        var hits = new List<Hit>();

        // Any of the three note areas triggers one pass over the notes; SearchNotes then checks
        // each note's own area against the flags.
        if (criteria.Scope.HasFlag(SearchScope.Notes) ||
            criteria.Scope.HasFlag(SearchScope.Vault) ||
            criteria.Scope.HasFlag(SearchScope.Projects))
        {
            hits.AddRange(SearchNotes(criteria, query, tags, folder));
        }

        if (criteria.Scope.HasFlag(SearchScope.Clipboard))
        {
            hits.AddRange(SearchClipboard(criteria, query, tags, folder));
        }

        // Sorting happens before projecting, because the sort keys exist only on Hit.
        return Sort(hits, criteria)
            .Select(h => h.Result)
            .ToList();
    }

    /// <summary>
    /// Rank is the SearchMatch used for relevance order, MatchedIn is the union of places where
    /// terms were found, and TermsFound counts terms that matched at least once.
    /// </summary>
    private sealed record Evaluation(SearchMatch Rank, SearchIn MatchedIn, int TermsFound);

    private IEnumerable<Hit> SearchNotes(
        AdvancedSearchCriteria criteria,
        SearchQuery query,
        List<string> tags,
        string? folder)
    {
        foreach (var indexed in _noteIndex.Notes)
        {
            SearchScope scope = SearchService.ScopeOf(indexed.Note);
            // Any DateKind other than Created filters on the update date.
            DateTime? date = criteria.DateKind == SearchDateKind.Created
                ? indexed.Note.Created
                : indexed.Note.Updated;

            // All the cheap filters run before term matching, and the || chain stops at the first
            // one that fails.
            if (!criteria.Scope.HasFlag(scope) ||
                !SearchService.PassesFilters(indexed, query.Filters) ||
                !PassesStatus(indexed, criteria, query.Filters) ||
                !PassesTags(indexed, tags, criteria.RequireAllTags) ||
                !PassesFolder(indexed, folder, criteria.FolderArea, scope, criteria.IncludeSubfolders) ||
                !PassesDate(criteria, date))
            {
                continue;
            }

            // A null evaluation means the terms ruled the note out, so it is skipped.
            var evaluation = Evaluate(query.Terms, criteria, term => Locate(indexed, term, criteria));
            if (evaluation is null)
            {
                continue;
            }

            // The title, folder and both dates travel with the hit only as sort keys.
            yield return new Hit(
                new AdvancedSearchResult(
                    new SearchResult(evaluation.Rank, indexed.Note, ClipboardItem: null),
                    evaluation.MatchedIn,
                    Snippet(indexed.Note.Content, indexed.Content, query.Terms)),
                evaluation.TermsFound,
                indexed.Note.Title,
                indexed.Note.FolderPath,
                indexed.Note.Created,
                indexed.Note.Updated);
        }
    }

    private static bool PassesStatus(IndexedNote note, AdvancedSearchCriteria criteria,
        IReadOnlyList<SearchFilter> filters)
    {
        // Отмеченные статусы относятся только к проектам: записи без статуса
        // при таком фильтре в результаты не попадают.
        if (criteria.Statuses.Count > 0)
        {
            // Once statuses are chosen, IncludeClosed is ignored: a project whose status is listed
            // passes even when it would otherwise be hidden as closed, and every non-project
            // fails.
            return note.Note.IsProject && criteria.Statuses.Contains(note.Status);
        }

        // With no statuses chosen, records that SearchService hides as closed are dropped unless
        // IncludeClosed is set.
        return criteria.IncludeClosed || !SearchService.HiddenAsClosed(note, filters);
    }

    private static bool PassesTags(IndexedNote note, List<string> tags, bool requireAll)
    {
        if (tags.Count == 0)
        {
            return true;
        }

        // Both branches compare the normalized tags with note.Tags by exact Contains.
        return requireAll
            ? tags.All(tag => note.Tags.Contains(tag))
            : tags.Any(tag => note.Tags.Contains(tag));
    }

    private static bool PassesFolder(
        IndexedNote note,
        string? folder,
        SearchScope? folderArea,
        SearchScope noteArea,
        bool includeSubfolders)
    {
        if (folder is null)
        {
            return true;
        }

        // Та же папка в заметке и в проекте — разные записи; если выбрана
        // папка конкретной области, сверяем ещё и её.
        if (folderArea is { } area && area != noteArea)
        {
            // A folder chosen in one area never matches notes of another, even when the path is
            // identical.
            return false;
        }

        // The "/" is appended so that "a/b" with subfolders matches "a/b/c" but not "a/bc".
        return note.Folder == folder ||
               includeSubfolders && note.Folder.StartsWith(folder + "/", StringComparison.Ordinal);
    }

    private static bool PassesDate(AdvancedSearchCriteria criteria, DateTime? date)
    {
        if (!criteria.HasDateRange)
        {
            return true;
        }

        // Once a range is set, records without the chosen date are excluded.
        if (date is null)
        {
            return false;
        }

        // Only calendar days are compared and both bounds are inclusive: To = 5 March still admits
        // 23:59 on 5 March.
        if (criteria.From is { } from && date.Value.Date < from.Date)
        {
            return false;
        }

        if (criteria.To is { } to && date.Value.Date > to.Date)
        {
            return false;
        }

        return true;
    }

    /// <summary>Где в заметке нашлось слово, только среди выбранных источников.</summary>
    private static SearchIn Locate(IndexedNote note, string term, AdvancedSearchCriteria criteria)
    {
        bool whole = criteria.WholeWords;

        // Each source enabled in criteria.In and containing the term adds its flag, so one term
        // can report several places at once.
        SearchIn where = SearchIn.None;
        if (criteria.In.HasFlag(SearchIn.Title) && Contains(note.Title, term, whole))
        {
            where |= SearchIn.Title;
        }
        if (criteria.In.HasFlag(SearchIn.Tags) && note.Tags.Any(tag => Contains(tag, term, whole)))
        {
            where |= SearchIn.Tags;
        }
        // Both field names and field values are searched, and either one is enough.
        if (criteria.In.HasFlag(SearchIn.Fields) &&
            (note.Fields.Keys.Any(name => Contains(name, term, whole)) ||
             note.Fields.Values.Any(value => Contains(value, term, whole))))
        {
            where |= SearchIn.Fields;
        }
        if (criteria.In.HasFlag(SearchIn.Folder) && Contains(note.Folder, term, whole))
        {
            where |= SearchIn.Folder;
        }
        if (criteria.In.HasFlag(SearchIn.Content) && Contains(note.Content, term, whole))
        {
            where |= SearchIn.Content;
        }

        return where;
    }

    private IEnumerable<Hit> SearchClipboard(
        AdvancedSearchCriteria criteria,
        SearchQuery query,
        List<string> tags,
        string? folder)
    {
        // Теги, статусы и папки буфера не существуют: запись с таким фильтром
        // не является результатом по определению.
        if (query.Filters.Count > 0 || tags.Count > 0 || folder is not null)
        {
            // Query filters, tags and a folder all apply only to notes, so any of them yields no
            // clipboard results at all.
            yield break;
        }

        if (criteria.Statuses.Count > 0)
        {
            // Statuses exist only on projects, so a status filter also leaves the clipboard empty.
            yield break;
        }

        foreach (var item in _clipboardHistory.Items)
        {
            // The copy time is converted to local time, so the date range compares local calendar
            // days, as it does for notes.
            var date = item.CopiedAt.LocalDateTime;
            if (!PassesDate(criteria, date))
            {
                continue;
            }

            // The item is normalized on every search, and its content is the only place a term can
            // be found.
            string content = SearchTextNormalizer.Normalize(item.Text);
            var evaluation = Evaluate(
                query.Terms,
                criteria,
                term => criteria.In.HasFlag(SearchIn.Content) && Contains(content, term, criteria.WholeWords)
                    ? SearchIn.Content
                    : SearchIn.None);
            if (evaluation is null)
            {
                continue;
            }

            // For clipboard items the text serves as the title key, the folder key is empty, and
            // both date keys are the copy time.
            yield return new Hit(
                new AdvancedSearchResult(
                    new SearchResult(evaluation.Rank, Note: null, item),
                    evaluation.MatchedIn,
                    Snippet(item.Text, content, query.Terms)),
                evaluation.TermsFound,
                item.Text,
                string.Empty,
                date,
                date);
        }
    }

    /// <summary>
    /// Совпадение всех слов (И) или любого (ИЛИ). Расстояние между словами
    /// не играет роли ни в одном из режимов.
    ///
    /// В режиме И у записи хватает одного нестыкующегося слова, чтобы она
    /// выпала; в режиме ИЛИ ничего из совпавшего не пропадает — разный
    /// список слов в таком режиме и есть смысл выбора.
    /// </summary>
    private static Evaluation? Evaluate(
        IReadOnlyList<string> terms,
        AdvancedSearchCriteria criteria,
        Func<string, SearchIn> locate)
    {
        if (terms.Count == 0)
        {
            // Without terms every record that survived the filters is a result, ranked NoTerms.
            return new Evaluation(SearchMatch.NoTerms, SearchIn.None, TermsFound: 0);
        }

        bool matchAll = criteria.TermMode == SearchTermMode.All;
        SearchIn matchedIn = SearchIn.None;
        int found = 0;
        // In All mode the rank kept is the largest SearchMatch value among the found terms,
        // starting from Title; in Any mode it is the smallest, starting from NoTerms. Sort orders
        // ascending by this value.
        var best = SearchMatch.Title;
        var worst = SearchMatch.NoTerms;

        foreach (string term in terms)
        {
            var where = locate(term);
            if (where == SearchIn.None)
            {
                if (matchAll)
                {
                    // In All mode one missing term rejects the record, and later terms are not
                    // checked.
                    return null;
                }

                continue;
            }

            found++;
            matchedIn |= where;

            var rank = RankOf(where);
            best = rank > best ? rank : best;
            worst = rank < worst ? rank : worst;
        }

        // In Any mode a record with no found term is rejected; otherwise found is at least one.
        return found == 0
            ? null
            : new Evaluation(matchAll ? best : worst, matchedIn, found);
    }

    private static SearchMatch RankOf(SearchIn where)
    {
        // Checked in priority order: a term found in both title and content ranks as Title.
        if (where.HasFlag(SearchIn.Title))
        {
            return SearchMatch.Title;
        }

        if (where.HasFlag(SearchIn.Tags))
        {
            return SearchMatch.Tags;
        }

        if (where.HasFlag(SearchIn.Fields) || where.HasFlag(SearchIn.Folder))
        {
            return SearchMatch.FieldsOrFolder;
        }

        return SearchMatch.Content;
    }

    /// <summary>
    /// Целое слово проверяется с обеих сторон — иначе «кран» находит «кранить».
    /// </summary>
    private static bool Contains(string text, string term, bool wholeWord)
    {
        // Every occurrence is tried, stepping one character forward, so a match that fails the
        // word test does not hide a later one. The comparison is ordinal, and callers pass
        // normalized text and terms.
        for (int position = text.IndexOf(term, StringComparison.Ordinal);
             position >= 0;
             position = text.IndexOf(term, position + 1, StringComparison.Ordinal))
        {
            if (!wholeWord)
            {
                return true;
            }

            // Digits count as word characters too, so "v" is not a whole word inside "v2".
            // Example: "cat" in "catalog cat" fails at 0 because 'a' follows, then at 8 the left
            // neighbour is a space and the end, 11, equals the length, so the result is true.
            bool left = position == 0 || !char.IsLetterOrDigit(text[position - 1]);
            int end = position + term.Length;
            bool right = end >= text.Length || !char.IsLetterOrDigit(text[end]);

            if (left && right)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Кусок текста вокруг совпадения. Если длина нормализованного текста
    /// равна оригиналу, индексы совпадений валидны в обоих — берём
    /// оригинал, чтобы в сниппет не лезла склейка разреженных букв.
    /// </summary>
    private static string Snippet(string original, string normalized, IReadOnlyList<string> terms)
    {
        int start = 0;

        // If normalization changed the length, positions in the normalized text don't map onto the
        // original, so the snippet stays at the start of the text.
        if (normalized.Length == original.Length)
        {
            // The earliest position of any term, or -1 when none is found or there are no terms;
            // Max turns -1 or anything below 40 into 0.
            int first = terms
                .Select(t => normalized.IndexOf(t, StringComparison.Ordinal))
                .Where(i => i >= 0)
                .DefaultIfEmpty(-1)
                .Min();

            start = Math.Max(0, first - SnippetLeadIn);
        }

        // Clipped to the remaining text: for 150 characters starting at 60, the length is 90.
        int length = Math.Min(SnippetLength, original.Length - start);
        var text = original.Substring(start, length).ReplaceLineEndings(" ").Trim();

        // An ellipsis marks each cut side: 300 characters with start 60 and length 140 gets one at
        // both ends.
        return (start > 0 ? "…" : string.Empty) + text + (start + length < original.Length ? "…" : string.Empty);
    }

    private static IEnumerable<Hit> Sort(List<Hit> hits, AdvancedSearchCriteria criteria)
    {
        // Text keys use natural ordering, so titles with numbers sort by value.
        var text = NaturalStringComparer.Instance;
        bool desc = criteria.Descending;

        IOrderedEnumerable<Hit> Ordered(Func<Hit, string> key) =>
            desc ? hits.OrderByDescending(key, text) : hits.OrderBy(key, text);

        // Both directions put records without a date last: ascending sorts false (dated) before
        // true, and descending sorts true (dated) first. Ties are broken by title, always
        // ascending.
        IOrderedEnumerable<Hit> OrderedByDate(Func<Hit, DateTime?> date) =>
            (desc
                ? hits.OrderByDescending(h => date(h) is not null).ThenByDescending(date)
                : hits.OrderBy(h => date(h) is null).ThenBy(date))
            .ThenBy(h => h.Title, text);

        // Relevance order ignores Descending; the other orders follow it only on their first key.
        return criteria.Sort switch
        {
            AdvancedSortOrder.Title => Ordered(h => h.Title),
            AdvancedSortOrder.Folder => Ordered(h => h.Folder).ThenBy(h => h.Title, text),
            AdvancedSortOrder.Updated => OrderedByDate(h => h.Updated),
            AdvancedSortOrder.Created => OrderedByDate(h => h.Created),
            // По релевантности — по совпадению, затем по числу найденных слов,
            // затем заметки впереди буфера, затем по заголовку.
            _ => hits
                .OrderBy(h => h.Result.Result.Match)
                .ThenByDescending(h => h.TermsFound)
                .ThenBy(h => h.Result.Result.Note is null)
                .ThenBy(h => h.Title, text),
        };
    }

    /// <summary>
    /// Pairs the result with the keys Sort needs; Title, Folder and the dates come from the note
    /// or, for clipboard entries, from the copied text and copy time.
    /// </summary>
    private sealed record Hit(
        AdvancedSearchResult Result,
        int TermsFound,
        string Title,
        string Folder,
        DateTime? Created,
        DateTime? Updated);
}
