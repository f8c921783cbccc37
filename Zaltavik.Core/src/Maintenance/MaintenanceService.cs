using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Maintenance;

/// <summary>What one maintenance run did, document by document.</summary>
public sealed record MaintenanceResult(int Trashed, int Deleted, int BinDeleted, int Skipped, int Failed)
{
    /// <summary>Documents that will no longer appear in Manage memory.</summary>
    public int Total => Trashed + Deleted + BinDeleted;
}

/// <summary>
/// Stores a document in the recycle bin, force-deletes it, or empties the
/// bin - a deleted document takes its saved versions along, as a bin item
/// deleted for good does.
/// </summary>
/// <remarks>
/// A bin that is disabled degrades to a permanent delete instead of failing -
/// a cleanup that cannot do one thing should still do the rest, and the
/// result says plainly how each document went.
/// </remarks>
public sealed class MaintenanceService
{
    private readonly ProjectRecycleBin _bin;
    private readonly INoteRepository _projectRepository;
    private readonly ProjectHistory _history;
    private readonly TimeProvider _timeProvider;

    public MaintenanceService(
        ProjectRecycleBin bin, INoteRepository projectRepository, ProjectHistory history,
        TimeProvider? timeProvider = null)
    {
        _bin = bin;
        _projectRepository = projectRepository;
        _history = history;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>True when soft delete can run here.</summary>
    /// <remarks>One question, one answer, for Manage to show and Settings to report.</remarks>
    public Task<bool> UsesBinAsync(string documentPath, CancellationToken cancellationToken = default) =>
        _bin.IsEnabledAsync(documentPath, cancellationToken);

    /// <summary>
    /// One project's slice of a maintenance run - documents and bin items.
    /// </summary>
    /// <remarks>
    /// One method for all three jobs, because what varies is only where each
    /// document's section is taken from: <paramref name="documents"/> for
    /// trashing or deleting, <paramref name="binIds"/> for emptying the bin.
    /// </remarks>
    public async Task<MaintenanceResult> RunAsync(
        string project, IReadOnlyList<MaintenanceTarget>? documents, bool permanent,
        IReadOnlyCollection<string>? binIds, int binDays,
        CancellationToken cancellationToken = default)
    {
        var counts = (trashed: 0, deleted: 0, binDeleted: 0, skipped: 0, failed: 0);

        if (documents is not null)
        {
            // Checked once per run, against the project's cover file, so every document in the
            // slice goes the same way; a permanent run never asks, leaving useBin null and taking
            // the delete path.
            var useBin = permanent ? null : (bool?)await _bin.IsEnabledAsync(Path.Combine(project, ProjectInfoFile.FileName), cancellationToken);

            foreach (var target in documents)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                Note note;
                try
                {
                    note = await _projectRepository.LoadAsync(target.Path, cancellationToken)
                        ?? throw new FileNotFoundException("The document no longer exists.", target.Path);
                }
                catch (FileNotFoundException)
                {
                    counts.skipped++; // vanished between listing and cleaning
                    continue;
                }

                // A disabled bin lands here as false and falls through to the permanent delete
                // below instead of failing the run.
                if (useBin == true)
                {
                    try
                    {
                        await _bin.TrashAsync(target.Path, cancellationToken);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        counts.skipped++; // the source could not be removed
                        continue;
                    }

                    counts.trashed++;
                    continue;
                }

                try
                {
                    // The document goes first, then its history.
                    await _projectRepository.DeleteAsync(note, cancellationToken);
                    if (NoteId.Get(note) is { } id && _history.ProjectFolderOf(target.Path) is { } folder)
                        await _history.DeleteVersionsOfAsync(folder, id, cancellationToken);
                    counts.deleted++;
                }
                catch
                {
                    counts.failed++;
                }
            }
        }

        // An empty set of bin ids skips reading the bin index altogether.
        if (binIds is not null && binIds.Count > 0)
        {
            // Looked up again, not trusted from the listing: the bin is
            // edited by hand, and an entry may have gone between
            // the user's listing and the run.
            var items = await _bin.ListAsync(project, cancellationToken);
            // Only listed entries that still exist in the bin are visited; an id with no entry is
            // neither skipped nor failed, just not counted.
            foreach (var item in System.Linq.Enumerable.Where(items, item => System.Linq.Enumerable.Contains(binIds, item.BinId)))
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // The copy and the versions of its document go together.
                    await _bin.DeletePermanentlyAsync(item, cancellationToken);
                }
                catch
                {
                    counts.failed++; // the copy is not gone
                    continue;
                }

                counts.binDeleted++;
            }
        }

        return new MaintenanceResult(counts.trashed, counts.deleted, counts.binDeleted, counts.skipped, counts.failed);
    }

    /// <summary>
    /// The bin index records a copy relative to its project, where the folder
    /// is portable; a copy outside the project keeps its full path.
    /// </summary>
    private static string RelativeBinId(string project, string path)
    {
        var full = Path.GetFullPath(path);
        // Matching on root plus a backslash keeps a sibling such as "ProjA2" from passing as
        // inside "ProjA"; the comparison ignores case.
        return project.TrimEnd('\\') is var root && full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
            ? full[(root.Length + 1)..]
            : full; // a copy outside the project remembers itself
    }
}
