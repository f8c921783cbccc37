using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Models;

/// <summary>
/// Lays a project's notes out on the board: one column per status of a process step, with the out-of-the-flow
/// notes grouped off to the side by what they went out for. Topics don't restrict a column — they only
/// group the notes into swim lanes (<see cref="GroupByTopic"/>).
/// </summary>
public static class ProjectBoard
{
    /// <summary>The statuses a process step's own column holds, in order.</summary>
    public static IReadOnlyList<DocumentStatus> KindStatuses { get; } =
        [DocumentStatus.Draft, DocumentStatus.Working, DocumentStatus.Done, DocumentStatus.Out];

    /// <summary>The notes that read as one process step's, in the order the board shows them: its
    /// <paramref name="project"/>'s <paramref name="documents"/> that resolve to
    /// <paramref name="kind"/>, one column per status in <see cref="KindStatuses"/>.</summary>
    public static IReadOnlyList<BoardColumn> ForKind(
        IEnumerable<Note> documents, string project, ProjectInfo info, DocumentKind kind)
    {
        // The closed ones stay where they were filed but aren't on the board: they're nothing anyone
        // is waiting on.
        var ofKind = documents.Where(d => !NoteStatus.IsClosed(d) && ProjectDocumentCounts.KindOf(d, project, info) == kind).ToList();
        // Every status in KindStatuses gets a column, even an empty one, so the board always shows
        // the same four columns in the same order.
        return KindStatuses.Select(status => new BoardColumn(status, null,
            InListOrder(ofKind.Where(d => NoteStatus.Get(d) == status)))).ToList();
    }

    /// <summary>The notes out of the flow, grouped by what they went <b>out</b> for (<c>out-for</c>),
    /// the named groups sorted and the unnamed one last.</summary>
    public static IReadOnlyList<BoardColumn> ForOut(IEnumerable<Note> documents) =>
        documents.Where(d => NoteStatus.Get(d) == DocumentStatus.Out && !NoteStatus.IsClosed(d))
            .GroupBy(d => NoteStatus.GetOutFor(d) ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(g => g.Key.Length == 0).ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new BoardColumn(null, g.Key, InListOrder(g))).ToList();

    /// <summary>Notes grouped by the topic they're tagged with — each topic path groups exactly its own
    /// notes (a note wearing <c>draft/chat-history</c> isn't grouped with one wearing only
    /// <c>draft</c>), the topicless ones in a final group with no tag to speak of — every note
    /// exactly once. <see cref="BoardGroup.Name"/> is the topic's last part. Where the grouping belongs
    /// in the order of the swim lanes is the caller's business.</summary>
    public static IReadOnlyList<BoardGroup> GroupByTopic(IEnumerable<Note> notes)
    {
        // Materialised once, because the notes are walked twice: once for the tagged groups and
        // once for the untagged rest.
        var all = notes.ToList();
        // Grouping ignores case, so "Draft/X" and "draft/x" share a lane under whichever spelling
        // came first. The lane's name is what follows the last slash, or the whole key when there
        // is no slash.
        var groups = all.Where(n => n.TopicPath is not null)
            .GroupBy(n => n.TopicPath!, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new BoardGroup(
                g.Key[(g.Key.LastIndexOf('/') + 1)..], g.ToList(), g.Key))
            .ToList();
        // A note with a null TopicPath is never dropped. It goes into a final nameless group,
        // added only when at least one such note exists.
        var untagged = all.Where(n => n.TopicPath is null).ToList();
        if (untagged.Count > 0) groups.Add(new BoardGroup(null, untagged, null));
        return groups;
    }

    /// <summary>
    /// Natural order, so "Step 2" sorts before "Step 10".
    /// </summary>
    private static IReadOnlyList<Note> InListOrder(IEnumerable<Note> notes) =>
        notes.OrderBy(n => n.Title, NaturalStringComparer.Instance).ToList();
}
