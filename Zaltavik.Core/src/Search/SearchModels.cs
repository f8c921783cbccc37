using Zaltavik.Core.Models;

namespace Zaltavik.Core.Search;

/// <summary>
/// Options for advanced search. Criteria always combine with AND: a result
/// matches when every supplied criterion matches.
/// </summary>
public sealed class AdvancedSearchCriteria
{
    /// <summary>The words to find, space-separated.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>How the text terms combine.</summary>
    public SearchTermMode TermMode { get; init; }

    /// <summary>Whether the text terms must match as whole words.</summary>
    public bool WholeWords { get; init; }

    /// <summary>Where the text is looked for.</summary>
    public SearchIn In { get; init; } = SearchIn.All;

    /// <summary>Search within one area, or everywhere.</summary>
    public SearchScope Scope { get; init; } = SearchScope.All;

    /// <summary>
    /// Search within a folder, as reported by <see cref="ISearchService.DescribeFolder"/>.
    /// Overrides <see cref="Scope"/> when set. Null or empty means no folder restriction.
    /// </summary>
    public string Folder { get; init; }

    /// <summary>The area of <see cref="Folder"/>.</summary>
    public SearchScope? FolderArea { get; init; }

    /// <summary>The tags to require. Matching is case-insensitive.</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>When several tags are given: true requires all of them,
    /// false accepts any one of them.</summary>
    public bool RequireAllTags { get; init; } = true;

    /// <summary>Which statuses to accept. Empty accepts every status.</summary>
    public IReadOnlyList<DocumentStatus> Statuses { get; init; } = Array.Empty<DocumentStatus>();

    /// <summary>Whether matching documents inside subfolders are included. False keeps only
    /// documents directly in the chosen folder.</summary>
    public bool IncludeSubfolders { get; init; } = true;

    /// <summary>Which date to compare against <see cref="From"/> and <see cref="To"/>.</summary>
    public SearchDateKind DateKind { get; init; }

    /// <summary>The earliest date to include.</summary>
    public DateTime? From { get; init; }

    /// <summary>The last date to include.</summary>
    public DateTime? To { get; init; }

    /// <summary>Whether <see cref="From"/> or <see cref="To"/> is set.</summary>
    public bool HasDateRange => From is not null || To is not null;

    /// <summary>Whether closed documents are included.</summary>
    public bool IncludeClosed { get; init; }

    /// <summary>How matches are ordered.</summary>
    public AdvancedSortOrder Sort { get; init; }

    /// <summary>Reverses <see cref="Sort"/>.</summary>
    public bool Descending { get; init; }
}

/// <summary>
/// A folder in the workspace.
/// </summary>
/// <param name="Area">The area the folder belongs to.</param>
/// <param name="Path">The workspace-relative path, with forward slashes.</param>
public sealed record SearchFolder(SearchScope Area, string Path);

/// <summary>
/// A matched document with enough context to display.
/// </summary>
public sealed record AdvancedSearchResult(
    SearchResult Result,
    SearchIn MatchedIn,
    string Snippet);
