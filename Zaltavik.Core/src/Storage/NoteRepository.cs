/*
 * Keeps notes as individual Markdown files under the resolver's root and converts between files
 * and Note objects through NoteSerializer. Loading walks every ".md" file in name order, skips
 * hidden paths and collects per-file read or format failures instead of stopping. Saves and
 * renames write to a sibling ".tmp" file and then move it over the target. Both compare the file's
 * last-write time with the one recorded at load or at the last save to detect changes made
 * elsewhere. For projects with history enabled, the on-disk version is captured before each write
 * and the written note is recorded after it.
 */
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Storage;

/// <summary>Stores documents as individual Markdown files beneath an area root.</summary>
public sealed class NoteRepository : INoteRepository
{
    /// <summary>
    /// Every write uses UTF-8 without a byte order mark; reads still drop a leading BOM because
    /// ReadAsync turns on BOM detection.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);

    private readonly AreaPathResolver _resolver;
    private readonly NoteSerializer _serializer;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Copied onto every note that ReadAsync returns.
    /// </summary>
    private readonly bool _isProject;
    private readonly INoteAuthor? _author;
    private readonly ProjectHistory? _history;

    public NoteRepository(
        AreaPathResolver resolver,
        NoteSerializer serializer,
        TimeProvider? timeProvider = null,
        bool isProject = false,
        INoteAuthor? author = null,
        ProjectHistory? history = null)
    {
        _resolver = resolver;
        _serializer = serializer;
        // An injected TimeProvider lets callers fix the Created and Updated timestamps; otherwise
        // the system clock is used.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _isProject = isProject;
        _author = author;
        // History only makes sense for projects (snippets are self-contained); non-project areas simply don't get it.
        _history = isProject ? history : null;
    }

    public async Task<NoteLoadResult> LoadAllAsync(CancellationToken cancellationToken = default)
    {
        var notes = new List<Note>();
        var errors = new List<NoteLoadError>();

        // A missing root is treated as an empty area, not an error: both lists come back empty.
        if (!Directory.Exists(_resolver.Root))
            return new NoteLoadResult(notes, errors);

        // The case-insensitive ordinal sort gives a load order that does not depend on filesystem
        // enumeration, e.g. "a.md", "B.md", "c.md".
        foreach (var fullPath in Directory.EnumerateFiles(_resolver.Root, "*.md", SearchOption.AllDirectories)
                                          .Order(StringComparer.OrdinalIgnoreCase))
        {
            // Relative paths use forward slashes on every platform, because HiddenPaths and the
            // folder split in ReadAsync both work on '/'.
            var relativePath = Path.GetRelativePath(_resolver.Root, fullPath).Replace('\\', '/');
            if (HiddenPaths.IsHidden(relativePath))
                continue;

            // Only format, IO and access failures become load errors; any other exception,
            // including cancellation, aborts the whole load.
            try
            {
                notes.Add(await ReadAsync(fullPath, relativePath, cancellationToken));
            }
            catch (Exception exception) when (exception is NoteFormatException or IOException or UnauthorizedAccessException)
            {
                errors.Add(new NoteLoadError(relativePath, exception.Message));
            }
        }

        return new NoteLoadResult(notes, errors);
    }

    public async Task<Note?> LoadAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        var fullPath = _resolver.ResolveFile(relativePath);
        // Returns null for a missing file. The normalized path is passed so FolderPath and
        // FileName are split the same way LoadAllAsync splits them.
        return File.Exists(fullPath) ? await ReadAsync(fullPath, AreaPathResolver.Normalize(relativePath), cancellationToken) : null;
    }

    public async Task SaveAsync(Note note, bool overwriteExternalChanges = false, CancellationToken cancellationToken = default)
    {
        var folder = _resolver.ResolveFolder(note.FolderPath);
        Directory.CreateDirectory(folder);

        // Timestamps are local wall-clock values, and the serializer stores them without an
        // offset.
        var now = _timeProvider.GetLocalNow().DateTime;
        note.Created ??= now;
        note.Updated = now;
        // A note counts as new when it has no file name yet, meaning it was never saved or loaded.
        NoteSignature.Apply(note, _author, isNew: note.FileName is null);

        // Every note gets a stable id.
        NoteId.Ensure(note);

        note.FileName ??= FindFreeFileName(folder, NoteFileName.Slugify(note.Title), currentName: null);
        // Location is cleared on every save, and Serialize only writes "_location" when it is
        // non-empty, so a location read from the file is not written back.
        note.Location = null;

        var fullPath = Path.Combine(folder, note.FileName);

        // The conflict check runs only when the note carries a last-write time from a load or
        // earlier save and the file still exists; passing true for overwriteExternalChanges skips
        // it.
        if (!overwriteExternalChanges
            && note.FileLastWriteUtc is { } expected
            && File.Exists(fullPath)
            && File.GetLastWriteTimeUtc(fullPath) != expected)
        {
            throw new NoteConflictException(note.RelativePath!);
        }

        // Project history: capture the file's current on-disk state before it is overwritten, then record the
        // saved version afterwards.
        var recordHistory = _history is not null && await _history.IsEnabledAsync(note.RelativePath!, cancellationToken);
        if (recordHistory)
            await _history!.CaptureCurrentAsync(note.RelativePath!, fullPath, cancellationToken);

        // The target never holds a half-written note: if the write fails or is cancelled, only the
        // temp file is affected.
        var tempPath = fullPath + ".tmp";
        await File.WriteAllTextAsync(tempPath, _serializer.Serialize(note), Utf8NoBom, cancellationToken);
        File.Move(tempPath, fullPath, overwrite: true);
        // Storing this write's timestamp makes the next save compare against it rather than
        // against the original load.
        note.FileLastWriteUtc = File.GetLastWriteTimeUtc(fullPath);

        if (recordHistory)
            await _history!.RecordAsync(note.RelativePath!, note, cancellationToken);
    }

    /// <inheritdoc />
    public Task DeleteAsync(Note note, CancellationToken cancellationToken = default)
    {
        // A note that was never saved has no path, so nothing happens.
        if (note.RelativePath is { } relativePath)
            File.Delete(_resolver.ResolveFile(relativePath));

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task MoveAsync(Note note, string newFolderPath, CancellationToken cancellationToken = default)
    {
        var oldRelativePath = note.RelativePath
            ?? throw new ArgumentException("The note has not been saved yet.", nameof(note));
        var oldPath = _resolver.ResolveFile(oldRelativePath);
        var newFolder = _resolver.ResolveFolder(newFolderPath);

        // No relocation needed (same folder): leave the file where it is.
        if (string.Equals(Path.GetDirectoryName(oldPath), newFolder, StringComparison.OrdinalIgnoreCase))
            return Task.CompletedTask;

        Directory.CreateDirectory(newFolder);
        // The existing stem is kept, with a suffix if the target folder already has it, e.g.
        // "plan.md" becomes "plan-2.md"; the file content is not rewritten.
        var newName = FindFreeFileName(newFolder, Path.GetFileNameWithoutExtension(oldPath), currentName: null);
        File.Move(oldPath, Path.Combine(newFolder, newName));
        note.FolderPath = AreaPathResolver.Normalize(newFolderPath);
        note.FileName = newName;

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task RenameAsync(Note note, string newTitle, CancellationToken cancellationToken = default)
    {
        var oldRelativePath = note.RelativePath
            ?? throw new ArgumentException("The note has not been saved yet.", nameof(note));
        var oldPath = _resolver.ResolveFile(oldRelativePath);

        // Unlike SaveAsync, there is no way to skip this check, and it runs before the title or
        // file changes.
        if (note.FileLastWriteUtc is { } expected
            && File.Exists(oldPath)
            && File.GetLastWriteTimeUtc(oldPath) != expected)
        {
            throw new NoteConflictException(oldRelativePath);
        }

        // Apply the new title, then write the note under a file name matching it in the same folder.
        note.Title = newTitle.Trim();
        var now = _timeProvider.GetLocalNow().DateTime;
        note.Created ??= now;
        note.Updated = now;
        NoteSignature.Apply(note, _author, isNew: false);

        NoteId.Ensure(note);
        var folder = Path.GetDirectoryName(oldPath)!;
        // Passing the current name lets the note keep its own name when the slug is unchanged,
        // instead of getting "-2" because its own file exists.
        var newName = FindFreeFileName(folder, NoteFileName.Slugify(note.Title), note.FileName);
        var newPath = Path.Combine(folder, newName);
        note.Location = null;

        // Project history: capture the pre-rename version before the rename changes the file name; the
        // post-rename version is recorded under the new name below.
        var recordHistory = _history is not null && await _history.IsEnabledAsync(oldRelativePath, cancellationToken);
        if (recordHistory)
            await _history!.CaptureCurrentAsync(oldRelativePath, oldPath, cancellationToken);

        var tempPath = newPath + ".tmp";
        await File.WriteAllTextAsync(tempPath, _serializer.Serialize(note), Utf8NoBom, cancellationToken);
        File.Move(tempPath, newPath, overwrite: true);

        // The old file is deleted only after the new one is fully in place. When only the case of
        // the name changed and both names refer to one file, it was already overwritten and must not be deleted.
        if (!newName.Equals(note.FileName, StringComparison.OrdinalIgnoreCase)
            || (!newName.Equals(note.FileName, StringComparison.Ordinal)
                && HasExactFile(folder, note.FileName!)
                && HasExactFile(folder, newName)))
            File.Delete(oldPath);

        // Updated only after the delete check, because that check needs the old name; RelativePath
        // then gives the new name for history.
        note.FileName = newName;
        note.FileLastWriteUtc = File.GetLastWriteTimeUtc(newPath);

        if (recordHistory)
            await _history!.RecordAsync(note.RelativePath!, note, cancellationToken);
    }

    /// <summary>Reads a file, tolerating (and avoiding a lock on) in-flight writes by other processes.</summary>
    private async Task<Note> ReadAsync(string fullPath, string relativePath, CancellationToken cancellationToken)
    {
        // The stamp is taken before reading, so if another write lands during the read, the stored
        // stamp is older than the file and the next save raises a conflict.
        var lastWriteUtc = File.GetLastWriteTimeUtc(fullPath);

        // Sharing ReadWrite and Delete lets other processes keep writing, renaming or deleting the
        // file while it is open here.
        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096,
            useAsync: true);
        using var reader = new StreamReader(stream, Utf8NoBom, detectEncodingFromByteOrderMarks: true);
        var text = await reader.ReadToEndAsync(cancellationToken);

        // The file name without ".md" becomes the title when the header has none.
        var note = _serializer.Parse(text, Path.GetFileNameWithoutExtension(fullPath));
        // For example, "work/plans/q1.md" gives FolderPath "work/plans" and FileName "q1.md"; a
        // plain "q1.md" gives an empty FolderPath.
        var slashIndex = relativePath.LastIndexOf('/');
        note.FolderPath = slashIndex < 0 ? string.Empty : relativePath[..slashIndex];
        note.FileName = relativePath[(slashIndex + 1)..];
        note.FileLastWriteUtc = lastWriteUtc;
        note.IsProject = _isProject;
        return note;
    }

    private static string FindFreeFileName(string folder, string stem, string? currentName)
    {
        // The loop has no upper bound: suffix 1 is the bare stem, then "-2", "-3" and so on, e.g.
        // "plan-3.md" when "plan.md" and "plan-2.md" exist.
        for (var suffix = 1; ; suffix++)
        {
            var candidate = (suffix == 1 ? stem : $"{stem}-{suffix}") + ".md";
            // A candidate is accepted when it is exactly the current name, when no file answers to
            // it, or when it matches the current name only by case with no exact-case file,
            // meaning the hit on a case-insensitive filesystem is the note's own file.
            if (candidate.Equals(currentName, StringComparison.Ordinal)
                || !File.Exists(Path.Combine(folder, candidate))
                || (candidate.Equals(currentName, StringComparison.OrdinalIgnoreCase) && !HasExactFile(folder, candidate)))
            {
                return candidate;
            }
        }
    }

    /// <summary>True when the folder holds a file whose name matches exactly, including letter case.</summary>
    private static bool HasExactFile(string folder, string name) =>
        Directory.EnumerateFiles(folder).Any(p => string.Equals(Path.GetFileName(p), name, StringComparison.Ordinal));
}
