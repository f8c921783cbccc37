namespace Zaltavik.Core.Search;

/// <summary>
/// The toolkit checkboxes. The toolkits are only ever added, never
/// subtracted: each ticked box adds what it finds to the list. A note is
/// listed when it has SOMETHING from any box that is ticked — no boxes
/// means no restriction at all.
/// </summary>
public sealed record ToolkitCriteria(
    /// <summary>Secrets: cards carrying a hidden field, never their values.</summary>
    bool Secrets,
    /// <summary>Codeblocks: anything holding a codeblock.</summary>
    bool CodeBlocks,
    /// <summary>Tags: anything carrying one of these, any of them.</summary>
    System.Collections.Generic.IReadOnlyList<string> Tags,
    /// <summary>Pinned: flagged notes and pinned clips.</summary>
    bool Pinned = false)
{
    /// <summary>
    /// Secrets, codeblocks and pinned on, tags none.
    /// </summary>
    public static ToolkitCriteria Default { get; } =
        new(true, true, System.Array.Empty<string>(), true);

    /// <summary>
    /// Nothing at all: the toolkits off, every note.
    /// </summary>
    public bool IsEmpty => !Secrets && !CodeBlocks && !Pinned && Tags.Count == 0;
}

/// <summary>
/// The toolkit checkboxes together. Every filter applies them the same
/// way so a search and the lists never disagree about what is ticked.
/// </summary>
public static class ToolkitFilter
{
    /// <summary>A note qualifies when it has something from any ticked toolkit.</summary>
    public static bool Matches(Models.Note note, ToolkitCriteria criteria) =>
        criteria.IsEmpty            // nothing ticked is no restriction
        || (criteria.Pinned && note.Flagged)
        || (criteria.Secrets && Models.NoteSecrets.SecretFieldNames(note).Count > 0)
        || (criteria.CodeBlocks && Models.NoteCodeBlocks.Get(note.Content).Count > 0)
        || (criteria.Tags.Count > 0 && note.Tags.Any(t =>
                criteria.Tags.Contains(t, System.StringComparer.OrdinalIgnoreCase)));

    /// <summary>
    /// A clip qualifies when it is pinned and Pinned is ticked, or when
    /// Codeblocks is ticked and its text holds a code fence or scans as
    /// code — the detector the Codeblocks view sorts with, so a ticked
    /// Codeblocks box and that view never disagree.
    /// </summary>
    public static bool Matches(Clipboard.ClipboardItem item, ToolkitCriteria criteria) =>
        criteria.IsEmpty            // nothing ticked is no restriction
        || (criteria.Pinned && item.IsPinned)
        || (criteria.CodeBlocks &&
            (item.Text.Contains("```", System.StringComparison.Ordinal)
             || Clipboard.SmartFolders.CodeLanguageDetector.Detect(item.Text) is not null));
}
