namespace Zaltavik.Core.Models;

/// <summary>
/// A parsed note, in any area.
///
/// Notes are the one record in the system: a snippet, a project note and a
/// vault note are the same shape. The distinction is drawn by which folder
/// they live under, not by what they contain.
/// </summary>
public sealed class Note
{
    /// <summary>Where this note lives, e.g. "projects/example/architecture"; empty at the root.</summary>
    public string FolderPath { get; set; } = string.Empty;

    /// <summary>"2026-04-30.md". Null before the note has been saved.</summary>
    public string? FileName { get; set; }

    /// <summary>
    /// Can be empty for a note that has not been given a title.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>When the note was first written.</summary>
    public DateTime? Created { get; set; }

    /// <summary>When the note was last edited.</summary>
    public DateTime? Updated { get; set; }

    /// <summary>Who wrote the note.</summary>
    public string? CreatedBy { get; set; }

    /// <summary>Who made the latest recorded change.</summary>
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// Tag matching elsewhere ignores case, so tags differing only in case count as the same tag.
    /// </summary>
    public List<string> Tags { get; set; } = new();

    /// <summary>The note's location, when it records one.</summary>
    public string? Location { get; set; }

    /// <summary>
    /// The Favourite flag. Orthogonal to every other placement — a flagged project note
    /// still lives in its project folder; the flag adds the Favourites view beside it.
    /// </summary>
    public bool Flagged { get; set; }

    /// <summary>
    /// The file's last-write time in UTC, when the note was read from a file. Null for a
    /// note that was never read from one.
    /// </summary>
    public DateTime? FileLastWriteUtc { get; set; }

    /// <summary>Card fields. Value may be string, number, date or a list of strings.</summary>
    public OrderedDictionary<string, object?> Fields { get; set; } = new();

    /// <summary>The markdown that follows the front matter — body, snippets, templates and code blocks all live here.</summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>In the Vault area.</summary>
    public bool IsVault { get; set; }

    /// <summary>Under <c>projects/</c> — a separate tree from snippets and the vault.</summary>
    public bool IsProject { get; set; }

    /// <summary>
    /// A project note's topic folder: the third segment of
    /// <c>projects/{project}/{topic}/...</c>. Null when the note is at project level or in
    /// any other area.
    /// </summary>
    public string? Topic => IsProject
        ? FolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries) is { Length: > 2 } parts
            ? parts[2]
            : null
        : null;

    /// <summary>
    /// The folder path from the topic down: <c>{topic}/copy-examples</c> for
    /// <c>projects/{project}/{topic}/copy-examples</c>, null where
    /// <see cref="Topic"/> is.
    /// </summary>
    public string? TopicPath => IsProject
        ? FolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries) is { Length: > 2 } parts
            ? string.Join('/', parts.Skip(2))
            : null
        : null;

    /// <summary>Forward-slash path relative to the notes root, including <c>.md</c>. Null before the note has a filename.</summary>
    public string? RelativePath => FileName is null
        ? null
        : FolderPath.Length == 0 ? FileName : $"{FolderPath}/{FileName}";

    /// <summary>
    /// The note's key: its relative path, prefixed with <c>vault://</c> or
    /// <c>projects://</c> by area. Null before the note has a relative path.
    /// </summary>
    public string? IndexKey => RelativePath is null ? null : IndexKeyFor(RelativePath, IsVault, IsProject);

    /// <summary>
    /// The key for a relative path in an area. Snippet keys are the
    /// relative path as-is.
    /// </summary>
    public static string IndexKeyFor(string relativePath, bool isVault = false, bool isProject = false)
        => isVault ? "vault://" + relativePath
            : isProject ? "projects://" + relativePath
            : relativePath;
}

/// <summary>
/// The one place notes know their own area: folder names, and deriving it from
/// a note that was already read.
/// </summary>
public static class NoteAreas
{
    /// <summary>
    /// The area's folder name under the workspace root.
    /// </summary>
    public static string FolderName(this NoteArea area) => area switch
    {
        NoteArea.Snippets => "snippets",
        NoteArea.Projects => "projects",
        NoteArea.Vault => "vault",
        _ => throw new System.ArgumentOutOfRangeException(nameof(area))
    };

    /// <summary>Vault and Projects are flags on the note; everything else is a snippet.</summary>
    public static NoteArea Of(Note note) =>
        note.IsVault ? NoteArea.Vault
        : note.IsProject ? NoteArea.Projects
        : NoteArea.Snippets;

    /// <summary>Null for a name that names no area.</summary>
    public static NoteArea? FromFolderName(string name) =>
        System.Linq.Enumerable.Cast<NoteArea?>(System.Enum.GetValues<NoteArea>()).FirstOrDefault(a => System.String.Equals(a!.Value.FolderName(), name, System.StringComparison.Ordinal));
}
