using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// The Search section: the words typed and the tags picked run through
/// <see cref="AdvancedSearchService"/> over notes, projects, the clipboard and, while it is
/// unlocked, the vault. Opening a result hands it to the main view model, which shows it in its
/// section.
/// </summary>
public sealed partial class SearchPageViewModel : ObservableObject
{
    private readonly AdvancedSearchService _search;
    private readonly McpAutoTag _mcpTag;
    private readonly IVaultService _vault;
    private bool _active;

    public SearchPageViewModel(AdvancedSearchService search, McpAutoTag mcpTag, IVaultService vault)
    {
        _search = search;
        _mcpTag = mcpTag;
        _vault = vault;
    }

    /// <summary>Raised with the result the user opened.</summary>
    public event EventHandler<SearchResult>? OpenRequested;

    /// <summary>The words to find; every change searches again.</summary>
    [ObservableProperty]
    public partial string Query { get; set; } = string.Empty;

    /// <summary>Every tag in the notes, with the ones the filter uses marked.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<SearchTagOption> Tags { get; private set; } = [];

    public ObservableCollection<SearchResultRow> Results { get; } = [];

    /// <summary>
    /// Called as the page shows or hides. Showing reads the tags and searches again, since notes
    /// may have changed while the page was hidden.
    /// </summary>
    public void SetActive(bool active)
    {
        _active = active;
        if (!active)
            return;

        var selected = SelectedTags();
        Tags = _search.GetTags().Select(t => new SearchTagOption(t, selected.Contains(t))).ToList();
        Run();
    }

    /// <summary>Filters by exactly these tags and searches again.</summary>
    public void SetSelectedTags(IEnumerable<string> tags)
    {
        var chosen = tags.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        Tags = Tags.Select(t => t with { IsSelected = chosen.Contains(t.Name) }).ToList();
        Run();
    }

    /// <summary>Asks for <paramref name="row"/> to be shown; nothing happens without one.</summary>
    public void Open(SearchResultRow? row)
    {
        if (row is not null)
            OpenRequested?.Invoke(this, row.Result);
    }

    partial void OnQueryChanged(string value) => Run();

    private HashSet<string> SelectedTags() =>
        Tags.Where(t => t.IsSelected).Select(t => t.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);

    private void Run()
    {
        if (!_active)
            return;

        Results.Clear();
        var tags = SelectedTags();
        // With neither words nor tags every record would match; the page stays empty instead.
        if (string.IsNullOrWhiteSpace(Query) && tags.Count == 0)
            return;

        var scope = _vault.IsUnlocked ? SearchScope.All : SearchScope.All & ~SearchScope.Vault;
        var hits = _search.Search(new AdvancedSearchCriteria { Text = Query, Tags = [.. tags], Scope = scope });
        foreach (var hit in hits)
            Results.Add(new SearchResultRow(hit, _mcpTag));
    }
}
