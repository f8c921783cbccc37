using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Models;

/// <summary>How many of a project's notes are in one status — a segment of its bar.</summary>
public sealed record StatusCount(DocumentStatus Status, int Count);

/// <summary>How many of the open notes read as one process step's (<see cref="ProjectDocumentCounts.KindOf"/>).
/// <see cref="DocumentKind.Note"/> is the catch-all and is always shown.</summary>
public sealed record KindCount(DocumentKind Kind, int Count);

/// <summary>A process step of the project's flow and its open note count, or — with <c>Kind</c>
/// <c>null</c> — how many of the notes are out of the flow.</summary>
public sealed record ProcessCount(DocumentKind? Kind, int Count);

/// <summary>How a project's notes break down by what they read as and what they're at — the
/// overview's "how far the work has come". Pure, like <see cref="NoteStatus"/>.</summary>
public static class ProjectDocumentCounts
{
    /// <summary>For the overview: the statuses that get a segment and a badge. <c>Closed</c> is kept
    /// apart (<see cref="NoteStatus.IsClosed"/>).</summary>
    public static IReadOnlyList<DocumentStatus> ListedStatuses { get; } =
        [DocumentStatus.Draft, DocumentStatus.Working, DocumentStatus.Done, DocumentStatus.Obsolete];

    /// <summary>Given the project's notes, how many are in each status, in the enum's order.</summary>
    public static IReadOnlyList<StatusCount> ByStatus(IEnumerable<Note> documents)
    {
        // Every status starts at zero, so the result always has one entry per enum value,
        // including zero counts, in enum order.
        var counts = Enum.GetValues<DocumentStatus>().ToDictionary(s => s, _ => 0);
        // Closed notes are counted here too, since this step applies no IsClosed filter.
        foreach (var d in documents) counts[NoteStatus.Get(d)]++;
        return counts.Select(c => new StatusCount(c.Key, c.Value)).ToList();
    }

    /// <summary>The project's own notes — anywhere under <paramref name="project"/>, but not another
    /// project whose ID merely shares the prefix.</summary>
    public static IEnumerable<Note> DocumentsOf(IEnumerable<Note> notes, string project) =>
        notes.Where(n => n.IsProject && (n.FolderPath.Equals(project, StringComparison.OrdinalIgnoreCase)
            || n.FolderPath.StartsWith(project + "/", StringComparison.OrdinalIgnoreCase)));

    /// <summary>Given the project's notes and its flow's vocabulary, how many sit in each process
    /// step, in kind order — the kinds not switched on in this project left out — plus
    /// <see cref="DocumentKind.Note"/>, the catch-all, always there.</summary>
    /// <remarks>They're the project's <b>open</b> notes (<see cref="NoteStatus.IsClosed"/>): the counts
    /// are how much open work is in each kind, not how much work has been filed there.</remarks>
    public static IReadOnlyList<KindCount> ByKind(
        IEnumerable<Note> documents, string project, ProjectInfo info)
    {
        // Note is always kept as the catch-all. Any other kind is kept only when EnabledFolder
        // finds a folder for it in this project.
        var kinds = ProjectKinds.InOrder(info).Where(k => k == DocumentKind.Note || ProjectKinds.EnabledFolder(info, k) is not null).ToList();
        var counts = kinds.ToDictionary(k => k, _ => 0);
        foreach (var d in documents.Where(d => !NoteStatus.IsClosed(d)))
        {
            var kind = KindOf(d, project, info);
            // A note that resolves to a kind not switched on in this project is not counted at
            // all. It is not added to Note.
            if (counts.ContainsKey(kind)) counts[kind]++;
        }
        return kinds.Select(k => new KindCount(k, counts[k])).ToList();
    }

    /// <summary>What a document is going by, in <paramref name="info"/>'s flow <paramref name="project"/>
    /// — the same resolution as <see cref="ProjectKinds.KindOf"/>, taken relative to the project's path.</summary>
    public static DocumentKind KindOf(Note document, string project, ProjectInfo info)
    {
        // A note sitting directly in the project folder gets an empty relative path. Otherwise the
        // project prefix and its slash are cut off, so "p/specs/a" under "p" becomes "specs/a".
        // This assumes the note lies under the project path, as DocumentsOf ensures.
        var relative = document.FolderPath.Length > project.Length
            ? document.FolderPath[(project.Length + 1)..] : string.Empty;
        // A path that resolves to no kind reads as Note.
        return ProjectKinds.KindOf(info, relative) ?? DocumentKind.Note;
    }

    /// <summary>The flow's process, in one pass: each of its kinds in order with its open count
    /// (<see cref="ByKind"/>), then the notes out of the flow (<see cref="DocumentStatus.Out"/>, not
    /// closed), whose <see cref="ProcessCount.Kind"/> is <c>null</c>.</summary>
    public static IReadOnlyList<ProcessCount> ByProcess(
        IEnumerable<Note> documents, string project, ProjectInfo info)
    {
        // Materialised because the notes are enumerated twice: once by ByKind and once for the Out
        // count.
        var notes = documents.ToList();
        var steps = ByKind(notes, project, info);
        return steps.Select(k => new ProcessCount(k.Kind, k.Count))
            .Append(new ProcessCount(null, notes.Count(d => NoteStatus.Get(d) == DocumentStatus.Out
                && !NoteStatus.IsClosed(d))))
            .ToList();
    }

    /// <summary>The project's notes in one <paramref name="status"/>.</summary>
    public static IEnumerable<Note> WithStatus(IEnumerable<Note> documents, DocumentStatus status) =>
        documents.Where(d => NoteStatus.Get(d) == status);
}
