/*
 * Builds a throwaway root folder of Markdown notes with front-matter headers and loads them into a
 * NoteIndex, which reads snippets and projects through two repositories. It then runs the simple
 * SearchService, the query parser and the AdvancedSearchService against that index and an
 * in-memory clipboard history. Each test writes its notes and awaits ReloadAsync before searching,
 * because the services read from the index rather than the disk. Results are compared as ordered
 * arrays, so ranking and sort order are part of what is asserted.
 */
using Xunit;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;

namespace Zaltavik.Tests;

public sealed class SearchTests : IDisposable
{
    /// <summary>
    /// Deleted in Dispose; xUnit builds a new instance for each test, so every test starts from an
    /// empty folder.
    /// </summary>
    private readonly TempFolder _root = new();
    private readonly NoteIndex _index;
    /// <summary>
    /// Shared by both search services; tests add entries to it directly so that they surface as
    /// clipboard results after the notes.
    /// </summary>
    private readonly ClipboardHistory _clipboard = new(200);

    public SearchTests()
    {
        var paths = new RootFolderPaths();
        paths.Set(_root.Path);
        var serializer = new NoteSerializer();
        // Notes under projects/ come through this second repository, flagged as project, which is
        // how status-bearing notes such as the obsolete plan reach the index.
        _index = new NoteIndex(new NoteRepository(new AreaPathResolver(paths), serializer),
            projectRepository: new NoteRepository(AreaPathResolver.ForProjects(paths), serializer, isProject: true));
    }

    public void Dispose() => _root.Dispose();

    /// <summary>
    /// The header text must end in a newline, since the closing --- is appended right after it.
    /// </summary>
    private void Note(string path, string title, string header = "", string content = "text") =>
        _root.Write(path, $"---\n_title: {title}\n{header}---\n\n{content}");

    /// <summary>
    /// Note hits map to their title and clipboard hits to their text, so one array shows both kinds
    /// in rank order.
    /// </summary>
    private static string[] Titles(IEnumerable<SearchResult> results) =>
        results.Select(r => r.Note?.Title ?? r.ClipboardItem!.Text).ToArray();

    [Fact]
    public async Task SimpleSearch_RanksTitleHitsFirstAndAppliesFilters()
    {
        // The notes match the term in a title, in content, not at all, and in an obsolete project
        // note.
        Note("snippets/misc/notes.md", "Notes", "owner: Ána\n", "we host on AWS");
        Note("snippets/ops/deploy.md", "Deploy AWS", "_tags: [ops]\n");
        Note("snippets/misc/roots.md", "Roots", content: "iskrčavanje");
        Note("projects/P/notes/old.md", "Old aws plan", "_status: obsolete\n");
        await _index.ReloadAsync();
        _clipboard.Add("aws cli");
        var search = new SearchService(_index, _clipboard);

        // The title hit ranks above the content hit and the clipboard entry comes last; the
        // obsolete note is left out of a plain search.
        Assert.Equal(["Deploy AWS", "Notes", "aws cli"], Titles(search.Search("aws")));
        // Filter key and value are matched without regard to case.
        Assert.Equal(["Deploy AWS"], Titles(search.Search("Tag:OPS aws")));
        // A custom header key works as a filter, and its value matches with accents and case
        // folded.
        Assert.Equal(["Notes"], Titles(search.Search("owner:ana")));
        // Content with a diacritic is found by its plain-letter spelling.
        Assert.Equal(["Roots"], Titles(search.Search("iskrcavanje")));
        // A partial status value selects the obsolete note that the plain search hides.
        Assert.Equal(["Old aws plan"], Titles(search.Search("status:obs aws")));
        Assert.Equal(["aws cli"], Titles(search.Search("aws", SearchScope.Clipboard)));
    }

    [Fact]
    public void Query_KeepsKnownKeysAsFiltersAndEverythingElseAsTerms()
    {
        // The predicate admits owner as a field key and rejects ghost, so ghost:y stays a term, as
        // do 10:30 and :x; tag: with no value vanishes from both lists, and the quoted phrase
        // becomes one lowercased term.
        var query = SearchQuery.Parse("Tag:Auth \"Exact phrase\" 10:30 :x ghost:y tag: owner:Ána", key => key == "owner");

        Assert.Equal(["exact phrase", "10:30", ":x", "ghost:y"], query.Terms);
        Assert.Equal(
            [new SearchFilter(SearchFilterKind.Tag, "", "auth"), new SearchFilter(SearchFilterKind.Field, "owner", "ana")],
            query.Filters);
        // A query holding only a valueless filter keeps neither terms nor filters, so it counts as
        // empty.
        Assert.True(SearchQuery.Parse(" tag: ", _ => false).IsEmpty);
    }

    /// <summary>
    /// Three tagged snippets in nested folders and three project notes with working, done and
    /// obsolete statuses; Zeta carries no updated stamp.
    /// </summary>
    private async Task<AdvancedSearchService> AdvancedAsync()
    {
        Note("snippets/work/api/alpha.md", "Alpha", "_tags: [API, v2]\n_updated: 2024-03-10T09:00:00\n", "refresh the token daily");
        Note("snippets/work/beta.md", "Beta", "_tags: [api]\n_updated: 2024-05-01T09:00:00\n");
        Note("snippets/home/gamma.md", "Gamma", "_tags: [api]\n_updated: 2024-03-15T09:00:00\n");
        Note("projects/P/notes/delta.md", "Delta", "_status: working\n_updated: 2024-03-12T09:00:00\n");
        Note("projects/P/notes/epsilon.md", "Epsilon", "_status: done\n_updated: 2024-04-12T09:00:00\n");
        Note("projects/P/notes/zeta.md", "Zeta", "_status: obsolete\n");
        await _index.ReloadAsync();
        return new AdvancedSearchService(_index, _clipboard);
    }

    [Fact]
    public async Task AdvancedSearch_CombinesFolderTagsStatusAndDates()
    {
        var search = await AdvancedAsync();
        string[] Find(AdvancedSearchCriteria criteria) => [.. search.Search(criteria).Select(r => r.Result.Note!.Title)];

        // The folder matches without regard to case and includes subfolders by default, so
        // work/api counts; Beta falls outside the date window and Gamma is in another folder.
        Assert.Equal(["Alpha"], Find(new() { Folder = "Work", Tags = ["api"], From = new(2024, 3, 1), To = new(2024, 3, 31) }));
        // With subfolders off, only the note lying directly in work remains.
        Assert.Equal(["Beta"], Find(new() { Folder = "work", IncludeSubfolders = false }));
        // The status filter keeps the two project notes with those statuses, and descending by
        // updated puts the later one first.
        Assert.Equal(["Epsilon", "Delta"], Find(new() { Statuses = [DocumentStatus.Working, DocumentStatus.Done], Sort = AdvancedSortOrder.Updated, Descending = true }));
        // With only an upper bound, the earlier notes come back sorted by title instead of by
        // date.
        Assert.Equal(["Alpha", "Delta", "Gamma"], Find(new() { To = new(2024, 3, 31), Sort = AdvancedSortOrder.Title }));
        // Tags come back distinct and lowercased, so API and api collapse into one.
        Assert.Equal(["api", "v2"], search.GetTags());
        // Folders are relative to the area roots and include every ancestor folder; they keep
        // their own case and are ordered without regard to it.
        Assert.Equal(["home", "P", "P/notes", "work", "work/api"], search.GetFolders());
    }

    [Fact]
    public async Task AdvancedSearch_MatchesTermsByModeWordsAndPlace()
    {
        var search = await AdvancedAsync();
        _clipboard.Add("token for ci");
        string[] Find(string text, SearchTermMode mode = SearchTermMode.All, bool whole = false, SearchIn where = SearchIn.All,
            bool closed = false, SearchScope scope = SearchScope.All) =>
            [.. search.Search(new() { Text = text, TermMode = mode, WholeWords = whole, In = where, IncludeClosed = closed, Scope = scope })
                .Select(r => r.Result.Note?.Title ?? "clip")];

        // All mode needs every term, and no note contains missing.
        Assert.Empty(Find("token missing"));
        // Any mode also matches the clipboard entry added above, which comes after the notes.
        Assert.Equal(["Alpha", "clip"], Find("token missing", SearchTermMode.Any));
        // Terms match as substrings unless whole words are required.
        Assert.Equal(["Alpha", "clip"], Find("tok"));
        // Whole-word matching rejects tok inside token.
        Assert.Empty(Find("tok", whole: true));
        // Limiting the places to title and tags skips the content hit.
        Assert.Empty(Find("token", where: SearchIn.Title | SearchIn.Tags));
        // Zeta is obsolete, so it stays hidden until IncludeClosed is set.
        Assert.Empty(Find("zeta"));
        Assert.Equal(["Zeta"], Find("zeta", closed: true));
        // Delta lives under projects/, and this scope leaves projects out.
        Assert.Empty(Find("delta", scope: SearchScope.Notes | SearchScope.Clipboard));

        // The hit records where the term matched, and because the body is short, the snippet is
        // the whole content line.
        var hit = search.Search(new() { Text = "token" })[0];
        Assert.Equal((SearchIn.Content, "refresh the token daily"), (hit.MatchedIn, hit.Snippet));
    }
}
