using System.Globalization;
using System.Text;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Storage;

/// <summary>
/// A project's recycle bin. Each item is a standalone note file in the project's .recycle-bin folder.
/// The file keeps the document's original path as _location and the deletion time as _deletedAt.
/// Restore brings an item back to its original path and renames it when that path is taken.
/// </summary>
public sealed class ProjectRecycleBin
{
    /// <summary>The name of the bin folder in a project root.</summary>
    public const string FolderName = ".recycle-bin";

    /// <summary>The suffix added to a restored item's original name when it already exists.</summary>
    public const string RestoredSuffix = " (restored)";

    /// <summary>
    /// Bin files are read and written as UTF-8 without a byte order mark, so the front matter
    /// starts at the first byte.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly Func<string> _projectsRootProvider;
    private readonly NoteSerializer _serializer;
    private readonly TimeProvider _timeProvider;

    public ProjectRecycleBin(Func<string> projectsRootProvider, NoteSerializer serializer, TimeProvider? timeProvider = null)
    {
        _projectsRootProvider = projectsRootProvider;
        _serializer = serializer;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Read on every use, so a changed projects root takes effect at once; GetFullPath makes
    /// relative results absolute.
    /// </summary>
    private string Root => Path.GetFullPath(_projectsRootProvider());

    /// <summary>Whether the recycle bin (vs. permanent deletion) is in effect for the project of a document.</summary>
    public async Task<bool> IsEnabledAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        var project = ProjectOf(relativePath);
        if (project is null || !Directory.Exists(ProjectFolder(project)))
            return false;
        var info = await ProjectInfoFile.ReadAsync(ProjectFolder(project), cancellationToken);
        // A project without an info file, or with no setting in it, uses the bin by default.
        return info?.RecycleBinEnabled ?? true;
    }

    /// <summary>
    /// Moves a document into the bin as a standalone file, recording its original path and the deletion
    /// time, and removes the document's file.
    /// </summary>
    public async Task<BinItem> TrashAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        var normalized = AreaPathResolver.Normalize(relativePath);
        var project = ProjectOf(normalized)
            ?? throw new ArgumentException("A document of a project is needed.", nameof(relativePath));
        // The normalized path uses '/', so it is turned into the platform separator before joining
        // it to the root.
        var source = Path.Combine(Root, normalized.Replace('/', Path.DirectorySeparatorChar));
        var note = _serializer.Parse(await File.ReadAllTextAsync(source, Utf8NoBom, cancellationToken), Path.GetFileNameWithoutExtension(source));
        var now = _timeProvider.GetLocalNow().DateTime;
        // Keep the original path so the item can be restored there.
        note.Location = "projects/" + normalized;
        // The sortable "s" format, for example "2024-03-05T14:07:09", has no offset and is parsed
        // back by ListAsync with the invariant culture.
        note.Fields["_deletedAt"] = now.ToString("s", CultureInfo.InvariantCulture);
        // A stable id for the trashed note, so its versions can be found later.
        NoteId.Ensure(note);
        // The bin file name is a fresh GUID, so two deleted documents with the same name never
        // collide in the bin.
        var binId = Guid.NewGuid().ToString("N");

        var projectFolder = ProjectFolder(project);
        var destinationFolder = Path.Combine(projectFolder, FolderName);
        Directory.CreateDirectory(destinationFolder);
        var target = Path.Combine(destinationFolder, binId + ".md");
        var temp = target + ".tmp";
        // The note is written to a .tmp file first and then moved into place, so a failed write
        // never leaves a half-written bin item.
        await File.WriteAllTextAsync(temp, _serializer.Serialize(note), Utf8NoBom, cancellationToken);
        File.Move(temp, target, overwrite: true);
        // The source is deleted only after the bin copy exists, so a failure before this line
        // keeps the document.
        File.Delete(source);
        return new BinItem(binId, note.Title, normalized, now, target);
    }

    /// <summary>
    /// Moves every document of a folder (and its sub-folders) into the bin. Hidden paths are skipped.
    /// </summary>
    public async Task<IReadOnlyList<BinItem>> TrashFolderAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        var normalized = AreaPathResolver.Normalize(folderPath);
        var absolute = Path.Combine(Root, normalized.Replace('/', Path.DirectorySeparatorChar));
        if (!Directory.Exists(absolute))
            return [];
        var trashed = new List<BinItem>();
        // ToList takes a snapshot first, because TrashAsync deletes files from the tree being
        // walked.
        foreach (var file in Directory.EnumerateFiles(absolute, "*.md", SearchOption.AllDirectories).ToList())
        {
            // GetRelativePath yields '\' on Windows; TrashAsync expects '/' paths.
            var relative = Path.GetRelativePath(Root, file).Replace('\\', '/');
            if (HiddenPaths.IsHidden(relative))
                continue;
            // One failing document stops the loop, and the items already trashed stay in the bin.
            trashed.Add(await TrashAsync(relative, cancellationToken));
        }
        return trashed;
    }

    /// <summary>A project's recycle-bin items, newest-deleted first (files without an original path are skipped).</summary>
    public async Task<IReadOnlyList<BinItem>> ListAsync(string project, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(ProjectFolder(project), FolderName);
        if (!Directory.Exists(folder))
            return [];
        var items = new List<BinItem>();
        foreach (var file in Directory.EnumerateFiles(folder, "*.md"))
        {
            try
            {
                var note = _serializer.Parse(await File.ReadAllTextAsync(file, Utf8NoBom, cancellationToken), "document");
                var location = note.Location;
                // Only items whose _location starts with "projects/" can be restored, so the rest
                // are left out of the list.
                var structure = !string.IsNullOrEmpty(location) && location.StartsWith("projects/", StringComparison.Ordinal)
                    ? location["projects/".Length..]
                    : null;
                if (structure is null)
                    continue;
                // A missing or unparsable _deletedAt gives a null time rather than skipping the
                // item.
                DateTime? deletedAt = note.Fields.TryGetValue("_deletedAt", out var value)
                    && DateTime.TryParse(value?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                        ? parsed
                        : null;
                items.Add(new BinItem(Path.GetFileNameWithoutExtension(file), note.Title, structure, deletedAt, file));
            }
            catch (Exception ex) when (ex is NoteFormatException or IOException or UnauthorizedAccessException)
            {
                // skip damaged or momentarily inaccessible note files
            }
        }
        // Items without a deletion time sort as DateTime.MinValue, so they come last.
        return [.. items.OrderByDescending(i => i.DeletedAt ?? DateTime.MinValue)];
    }

    /// <summary>The Markdown body (the note content section) of a bin item, or <see langword="null"/> when missing.</summary>
    public async Task<string?> ReadContentAsync(BinItem item, CancellationToken cancellationToken = default)
    {
        try
        {
            var note = _serializer.Parse(await File.ReadAllTextAsync(item.FilePath, Utf8NoBom, cancellationToken), "document");
            return note.Content;
        }
        catch (Exception ex) when (ex is NoteFormatException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A bin item as a project note, for a read-only preview;
    /// <see langword="null"/> when damaged or missing.
    /// </summary>
    public async Task<Note?> ReadNoteAsync(BinItem item, CancellationToken cancellationToken = default)
    {
        try
        {
            var note = _serializer.Parse(await File.ReadAllTextAsync(item.FilePath, Utf8NoBom, cancellationToken), "document");
            // Marked as a project note so the preview treats it like any other note of a project.
            note.IsProject = true;
            return note;
        }
        catch (Exception ex) when (ex is NoteFormatException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The bin item count of a project.</summary>
    public int Count(string project)
    {
        var folder = Path.Combine(ProjectFolder(project), FolderName);
        // Counts every .md file, so damaged files or files without a location are included, unlike
        // ListAsync.
        return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.md").Count() : 0;
    }

    /// <summary>
    /// Restores a bin item to its original path; on a path conflict the name gets
    /// the RestoredSuffix. Returns the new project-relative path.
    /// </summary>
    public async Task<string> RestoreAsync(BinItem item, CancellationToken cancellationToken = default)
    {
        var note = _serializer.Parse(await File.ReadAllTextAsync(item.FilePath, Utf8NoBom, cancellationToken), "document");
        var structure = AreaPathResolver.Normalize(item.Location);
        var slot = structure.LastIndexOf('/');
        var folderRelative = slot < 0 ? string.Empty : structure[..slot];
        // For "notes/a/b.md", folderRelative is "notes/a" and baseName is "b".
        var baseName = Path.GetFileNameWithoutExtension(structure[(slot + 1)..]);
        var destinationFolder = Path.Combine(Root, folderRelative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(destinationFolder);

        // On a conflict the restored file gets a suffixed name.
        var name = baseName + ".md";
        var attempt = 1;
        while (File.Exists(Path.Combine(destinationFolder, name)))
        {
            // Names run "b.md", then "b (restored).md", then "b (restored) 2.md", "b (restored)
            // 3.md" and so on.
            name = baseName + RestoredSuffix + (attempt == 1 ? string.Empty : " " + attempt) + ".md";
            attempt++;
        }
        // The bin-only fields are removed so the restored file reads as an ordinary document
        // again.
        note.Location = null;
        note.Fields.Remove("_deletedAt");
        var target = Path.Combine(destinationFolder, name);
        var temp = target + ".tmp";
        await File.WriteAllTextAsync(temp, _serializer.Serialize(note), Utf8NoBom, cancellationToken);
        // overwrite is false, so a file that appears at the name after the existence check makes
        // this move throw instead of replacing it.
        File.Move(temp, target, overwrite: false);
        File.Delete(item.FilePath);
        // The returned path is relative to the projects root and always uses '/'.
        return folderRelative.Length == 0 ? name : folderRelative + "/" + name;
    }

    /// <summary>Deletes a bin item (its file and its versions) without return.</summary>
    public async Task DeletePermanentlyAsync(BinItem item, CancellationToken cancellationToken = default)
    {
        string? id = null;
        try
        {
            var note = _serializer.Parse(await File.ReadAllTextAsync(item.FilePath, Utf8NoBom, cancellationToken), "document");
            id = NoteId.Get(note);
        }
        catch (Exception ex) when (ex is NoteFormatException or IOException) { /* best effort: still delete the file */ }
        File.Delete(item.FilePath);
        if (id is not null)
            await new ProjectHistory(() => Root, false, _serializer, HistoryAuthorKind.User, _timeProvider)
                .DeleteVersionsOfAsync(ProjectFolder(item.Project), id, cancellationToken);
    }

    /// <summary>Deletes all bin items of a project, returning how many were removed.</summary>
    public async Task<int> EmptyAsync(string project, CancellationToken cancellationToken = default)
    {
        // Only listed items are removed, so files that ListAsync skips stay in the folder.
        var items = await ListAsync(project, cancellationToken);
        foreach (var item in items)
            await DeletePermanentlyAsync(item, cancellationToken);
        return items.Count;
    }

    /// <summary>Permanently deletes a project's bin items deleted more than <paramref name="days"/> days ago (zero or negative days = never).</summary>
    public async Task<int> PurgeExpiredAsync(string project, int days, CancellationToken cancellationToken = default)
    {
        if (days <= 0)
            return 0;
        // Uses local time because _deletedAt was recorded in local time; with 30 days, an item
        // deleted 31 days ago is purged.
        var limit = _timeProvider.GetLocalNow().DateTime.AddDays(-days);
        var items = await ListAsync(project, cancellationToken);
        // Items without a deletion time are never purged by age.
        var expired = items.Where(i => i.DeletedAt is { } deleted && deleted < limit).ToList();
        foreach (var item in expired)
            await DeletePermanentlyAsync(item, cancellationToken);
        return expired.Count;
    }

    /// <summary>All projects available in the projects folder (visible project folders only).</summary>
    public IReadOnlyList<string> Projects()
    {
        var root = Root;
        if (!Directory.Exists(root))
            return [];
        return [.. Directory.EnumerateDirectories(root)
            .Select(dir => Path.GetFileName(dir))
            .Where(name => !HiddenPaths.IsHiddenName(name))];
    }

    private string ProjectFolder(string project) => Path.Combine(Root, project);

    /// <summary>The project of '&lt;project&gt;/...'; paths without a folder have no project.</summary>
    private static string? ProjectOf(string relativePath)
    {
        var normalized = AreaPathResolver.Normalize(relativePath);
        var slot = normalized.IndexOf('/');
        // slot > 0 rejects a leading '/', and "note.md" with no folder gives null.
        return slot > 0 ? normalized[..slot] : null;
    }
}
