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
/// bin - journalling every one of them so Manage's undo can restore a
/// document to exactly its previous state.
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
            var useBin = permanent ? null : (bool?)await _bin.IsEnabledAsync(Path.Combine(project, ProjectRecycleBin.CoverFileName), cancellationToken);

            foreach (var target in documents)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                Note note;
                try
                {
                    note = await _projectRepository.GetAsync(target.Section, target.Id); // trashed included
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
                    var entry = await _bin.TrashAsync(note, project, cancellationToken);
                    if (entry is null)
                    {
                        counts.skipped++; // already in the bin, or the source could not be removed
                        continue;
                    }

                    _history.Record(HistoryAction.MovedToBin, entry, target.Section, [target.Id]);
                    counts.trashed++;
                    continue;
                }

                try
                {
                    // A document already in the bin has its bin entry dropped first, so no entry
                    // points at a deleted document.
                    if (note.IsTrashed)
                        await _bin.RemoveFromTrashAsync(note, project, cancellationToken); // no copy - the delete is the removal
                    await _projectRepository.DeleteAsync(target.Section, note.Id);
                    // The bin id and last-modified stamp from the target go into the journal so
                    // undo can put the document back as it was.
                    _history.Record(HistoryAction.Deleted, project, target.Section, [note.Id], target.BinId,
                        target.LastModified);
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
            var items = await _bin.ReadAsync(project, cancellationToken);
            // Only listed entries that still exist in the bin are visited; an id with no entry is
            // neither skipped nor failed, just not counted.
            foreach (var item in System.Linq.Enumerable.Where(items, item => System.Linq.Enumerable.Contains(binIds, item.Id)))
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                // Looked up again, not trusted from the listing: the bin is
                // edited by hand, and a path may have been changed between
                // the user's listing and the run.
                if (!_bin.TryResolve(project, item.Path, out var stored))
                {
                    counts.skipped++;
                    continue;
                }

                // A copy whose stamp or size differs from the listing is left alone, since the
                // user chose to delete what they saw, not what is there now.
                if (FileHasChanged(stored, item))
                {
                    counts.skipped++;
                    continue;
                }

                // The copy's file name without extension is the document id the repository deletes
                // by.
                var slug = Path.GetFileNameWithoutExtension(stored);
                Note? note;
                try
                {
                    note = _bin.ReadDocument(stored, item.Section);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    counts.failed++;
                    continue;
                }

                // A copy that reads back as nothing counts as failed, not skipped, because the
                // entry still exists.
                if (note is null)
                {
                    counts.failed++;
                    continue;
                }

                try
                {
                    await _projectRepository.DeleteAsync(item.Section, slug);
                    // Carries the bin entry the delete was taken from, so undo
                    // cannot restore a document and leave a dead entry behind.
                    _history.Record(HistoryAction.DeletedFromBin, project, item.Section, [slug], RelativeBinId(project, stored), item.LastWrite.ToUniversalTime());
                }
                catch
                {
                    counts.failed++; // the document is not gone, and neither is its copy
                    continue;
                }

                // The copy goes only after the document is deleted: the reverse
                // order could lose both.
                _bin.DeleteEntryFile(stored);
                counts.binDeleted++;
            }
        }

        return new MaintenanceResult(counts.trashed, counts.deleted, counts.binDeleted, counts.skipped, counts.failed);
    }

    private static bool FileHasChanged(string path, BinItem listed)
    {
        // 0.001s is this file's own notion of "unchanged": the listing
        // truncates to milliseconds, while the file's own stamp keeps its
        // 100ns remainder - without slack every listed document would look changed.
        var write = File.GetLastWriteTimeUtc(path);
        // For example, a listed 12:00:00.123 against a stamp of 12:00:00.1234567 differs by
        // 0.0004567s and still counts as unchanged.
        const double slackSeconds = 0.001;
        return Math.Abs((write - listed.LastWrite.ToUniversalTime()).TotalSeconds) > slackSeconds
            || new FileInfo(path).Length != listed.Bytes;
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
