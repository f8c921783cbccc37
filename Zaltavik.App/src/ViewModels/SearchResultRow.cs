using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// A search hit, shaped for the search picker's result card: the relevance-ordered result, its
/// title and kind, the area, when it changed, and a content snippet for a content hit. Each detail
/// is its own property so a result with nothing to show leaves the binding empty and the card simply
/// omits that part.
/// </summary>
public sealed class SearchResultRow
{
    /// <summary>The longest title a clipboard hit shows, so a lengthy copy doesn't fill the card.</summary>
    private const int MaxClipboardTitle = 80;

    public SearchResultRow(AdvancedSearchResult hit, McpAutoTag mcpTag)
    {
        Result = hit.Result;
        // The "found in" line appears only when the search recorded a matched part; with no flags
        // the text stays empty and HasFoundIn hides it.
        FoundInText = hit.MatchedIn != SearchIn.None
            ? Loc.F("search.foundIn", MatchedParts(hit.MatchedIn))
            : string.Empty;

        // A hit with no note is taken to be a clipboard hit, so ClipboardItem is dereferenced
        // below without a check.
        if (hit.Result.Note is { } note)
        {
            Title = note.Title;
            KindText = Loc.T(note.IsVault ? "search.kindVault" : note.IsProject ? "search.kindProject" : "search.kindNote");
            Location = note.FolderPath;
            // Vault notes get no tag chips; TagItems keeps its empty default so HasTags stays
            // false.
            if (!note.IsVault)
            {
                var switchTag = mcpTag.SwitchTag;
                // Tags come back ordered by McpFirst, and only the one equal to the switch tag,
                // ignoring case in the current culture, is marked; a null switch tag marks none.
                TagItems = mcpTag.McpFirst(note.Tags)
                    .Select(tag => new TagItem(tag, switchTag is not null && string.Equals(tag, switchTag, StringComparison.CurrentCultureIgnoreCase)))
                    .ToList();
            }
            if (note.IsProject)
            {
                // A project always carries a lifecycle status; show the current one.
                var status = NoteStatus.Get(note);
                // StatusKey and StatusText are set only for projects, so every other note leaves
                // both empty and HasStatus false.
                StatusKey = NoteStatus.Key(status);
                StatusText = NoteStatus.Label(status);
                // The quiet return mark applies only to a discussion that has come back.
                ShowReturnMark = status == DocumentStatus.Out && NoteStatus.GetExpectReturn(note);
            }
            // Missing dates are dropped before the join, so a note with only one date shows no
            // stray separator and one with neither shows an empty line.
            DatesText = string.Join("  ·  ", new string?[]
            {
                note.Updated is { } modified ? Loc.F("search.modified", modified.ToString("g")) : null,
                note.Created is { } created ? Loc.F("search.created", created.ToString("g")) : null,
            }.OfType<string>());
            // Vault content never surfaces as an excerpt, even when the hit was on content.
            Snippet = note.IsVault ? string.Empty : hit.Snippet;
        }
        else
        {
            var clipboard = hit.Result.ClipboardItem!;
            // The first line, trimmed: a clipboard entry has no real title.
            var firstLine = clipboard.Text.ReplaceLineEndings(" ").Trim();
            // Titles longer than 80 characters are cut to 80 and given an ellipsis, e.g. a
            // 200-character copy shows 81 characters.
            Title = firstLine.Length > MaxClipboardTitle ? firstLine[..MaxClipboardTitle] + "…" : firstLine;
            KindText = Loc.T("search.kindClipboard");
            // A missing source app becomes an empty location, which hides the location and its
            // separator.
            Location = clipboard.SourceApp ?? string.Empty;
            // The copy time is converted to local time before formatting, unlike note dates, which
            // are formatted as stored.
            DatesText = Loc.F("search.copied", clipboard.CopiedAt.LocalDateTime.ToString("g"));
            // A clipboard entry carries no snippet; its individual line already is the find.
            Snippet = string.Empty;
        }
    }

    /// <summary>The search hit, passed back when the user picks a result.</summary>
    public SearchResult Result { get; }

    public string Title { get; }
    public string KindText { get; }
    public string Location { get; }

    /// <summary>The tags shown on the row, already MCP-first.</summary>
    public IReadOnlyList<TagItem> TagItems { get; } = [];

    /// <summary>True when the row has a location to show.</summary>
    public bool HasLocation => Location.Length > 0;

    /// <summary>The separator between kind and location — empty when there is no location, so a trailing dot never shows.</summary>
    public string LocationSeparator => HasLocation ? "  ·  " : string.Empty;

    /// <summary>True when the row has tags to show.</summary>
    public bool HasTags => TagItems.Count > 0;

    /// <summary>The status's language-neutral key — empty when the note carries none. Drives the row's tint.</summary>
    public string StatusKey { get; } = string.Empty;

    /// <summary>The status's localized label; empty when there is none to show.</summary>
    public string StatusText { get; } = string.Empty;

    /// <summary>True when the result has a status worth showing — only projects carry one.</summary>
    public bool HasStatus => StatusKey.Length > 0;

    /// <summary>True for a project that resumed work expects to inform of its completion; drives the quiet mark.</summary>
    public bool ShowReturnMark { get; }

    /// <summary>When the result was changed and when it was created, or when a clipboard entry was copied.</summary>
    public string DatesText { get; }

    /// <summary>The short excerpt around a content hit — empty when there is none to show.</summary>
    public string Snippet { get; }

    /// <summary>True when the row has a content excerpt to show.</summary>
    public bool HasSnippet => Snippet.Length > 0;

    /// <summary>A line saying what of the document matched the search, e.g. "Found in: tags, content".</summary>
    public string FoundInText { get; }

    /// <summary>True when the result says what matched.</summary>
    public bool HasFoundIn => FoundInText.Length > 0;

    /// <summary>The matched parts joined in their natural order, e.g. "Title, Content".</summary>
    private static string MatchedParts(SearchIn parts)
    {
        // The order of these checks fixes the order in the line, regardless of the flag values.
        var list = new List<string>();
        if (parts.HasFlag(SearchIn.Title)) list.Add(Loc.T("search.in.title"));
        if (parts.HasFlag(SearchIn.Tags)) list.Add(Loc.T("search.in.tags"));
        if (parts.HasFlag(SearchIn.Fields)) list.Add(Loc.T("search.in.fields"));   // kind-specific fields
        if (parts.HasFlag(SearchIn.Folder)) list.Add(Loc.T("search.in.folder"));
        if (parts.HasFlag(SearchIn.Content)) list.Add(Loc.T("search.in.content"));

        // Returns an empty string when no listed flag is set.
        return string.Join(", ", list);
    }

    /// <summary>
    /// The title is what a text-only rendering of the row shows.
    /// </summary>
    public override string ToString() => Title;
}
