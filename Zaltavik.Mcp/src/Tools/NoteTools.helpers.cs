using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;

namespace Zaltavik.Mcp.Tools;

public sealed partial class NoteTools
{
    /// <summary>
    /// Assistants should see an absent value, not an empty one, for "nobody recorded".
    /// </summary>
    private static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    /// <summary>
    /// What each area the search covered actually found, so "nothing in the project" is said next
    /// to the literal reason instead of reading as a snippet search that skipped the project.
    /// </summary>
    private static List<object> Searched(IReadOnlyList<NoteServices> sources, bool all, bool filteredByKindOrStatus)
    {
        var searched = new List<object>();
        foreach (var source in sources)
        {
            searched.Add(source.IsProject
                ? new { area = source.Area, project = source.Project, folder = source.Narrowing?.Path,
                        note = source.Narrowing is null
                            ? "Only the documents of the focused project, not other projects."
                            : $"Only within the narrowed focus ({source.Narrowing.Path}) of the project; the rest of the project is not available." }
                : new { area = source.Area, project = (string?)null, folder = (string?)null,
                        note = filteredByKindOrStatus
                            ? "Left out: snippets have no kind or status, so none can match the kind or status filter."
                            : "All snippets (the vault is never included)." });
        }
        // This note is added only when all was asked for and no project source exists, meaning
        // there was no focus; a single-area call never gets it.
        if (all && sources.All(s => !s.IsProject))
        {
            // A placeholder entry for the projects area, so the empty documents side is explained
            // rather than silently missing.
            searched.Add(new { area = "projects", project = (string?)null, folder = (string?)null,
                               note = "Not searched: no project is in focus, so no documents are available. Use focus_project (or ask the user which project) to include them." });
        }
        return searched;
    }

    /// <summary>
    /// Returns the path of the first narrowed source, or null when no source is narrowed.
    /// </summary>
    private static string? ScopeOf(IEnumerable<NoteServices> sources) => sources.FirstOrDefault(s => s.Narrowing is not null)?.Narrowing?.Path;

    // The wording a caller most needs when the answer is empty: that the documents are searched
    // only within the focus, so "nothing found" is not "the project has nothing on this".
    private static string ScopeNote(IEnumerable<NoteServices> sources, int total)
    {
        var scope = sources.First(s => s.Narrowing is not null).Narrowing!;
        // With no results the wording warns against creating a duplicate, since the document may
        // sit outside the narrowed focus.
        return total == 0
            ? $"Nothing found within the narrowed focus ({scope.Path}) of the project; the document may exist elsewhere in the project. Do not create a duplicate: tell the user, who can change the focus in Zaltavik."
            : $"Project documents are searched only within the narrowed focus ({scope.Path}); the rest of the project is not available.";
    }

    /// <summary>
    /// Several sources in one list are merged by the sort's own key: titles in natural order,
    /// dates newest first, otherwise by match. Ties keep each source's own order.
    /// </summary>
    private static List<(AdvancedSearchResult Result, NoteServices Where)> Merge(
        List<(AdvancedSearchResult Result, NoteServices Where)> found, AdvancedSortOrder order)
    {
        // The natural comparer is used only for titles; dates and match values use their default
        // ordering.
        var comparer = NaturalStringComparer.Instance;
        // LINQ ordering is stable, so items with equal keys keep the order they had in found:
        // sources in turn, and each source in its own search order.
        IOrderedEnumerable<(AdvancedSearchResult Result, NoteServices Where)> ordered = order switch
        {
            AdvancedSortOrder.Title => found.OrderBy(f => f.Result.Result.Note.Title, comparer),
            AdvancedSortOrder.Updated => found.OrderByDescending(f => f.Result.Result.Note.Updated),
            AdvancedSortOrder.Created => found.OrderByDescending(f => f.Result.Result.Note.Created),
            _ => found.OrderBy(f => f.Result.Result.Match)
        };
        return ordered.ToList();
    }
}
