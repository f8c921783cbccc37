using System.Globalization;
using System.Text;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Storage;

/// <summary>
/// A saved version: its name encodes where it came from, <c>&lt;documentId&gt;_&lt;UTC
/// timestamp&gt;.md</c>.
/// </summary>
/// <param name="VersionId">The file name without extension.</param>
/// <param name="DocumentId">The document it records.</param>
/// <param name="Updated">Its recorded time.</param>
/// <param name="Author">Who saved it.</param>
/// <param name="Kind">How it was recorded.</param>
/// <param name="FilePath">Where it lives.</param>
public sealed record HistoryVersion(
    string VersionId,
    string DocumentId,
    DateTime? Updated,
    string Author,
    HistoryAuthorKind Kind,
    string FilePath);

/// <summary>
/// Named versions of documents under a hidden <c>.history</c> folder inside the project's
/// folder.
/// </summary>
public sealed class ProjectHistory
{
    /// <summary>
    /// Folder name inside a history-on project.
    /// </summary>
    public const string FolderName = ".history";

    /// <summary>
    /// Most versions kept per document.
    /// </summary>
    public const int MaxVersions = 50;

    /// <summary>
    /// Saves of one unchanged author within this interval replace the previous version.
    /// </summary>
    public static readonly TimeSpan MergeWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Versions older than this are removed.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(90);

    private const string TimeFormat = "yyyyMMdd'T'HHmmssfff";

    private static readonly UTF8Encoding Utf8NoBom = new(false);

    private readonly Func<string> _areaRootProvider;
    private readonly bool _areaRootIsProject;
    private readonly NoteSerializer _serializer;
    private readonly HistoryAuthorKind _kind;
    private readonly TimeProvider _timeProvider;

    /// <param name="areaRootProvider">The fixed area root, or a project's own folder.</param>
    /// <param name="areaRootIsProject">Whether the root is a project's folder rather than a
    /// whole area (a sync client's). Then its paths carry no project segment.</param>
    /// <param name="serializer">The document serializer versions are written in.</param>
    /// <param name="kind">The author kind of versions written by this instance.</param>
    /// <param name="timeProvider">The clock (UTC for new names, local for merging).</param>
    public ProjectHistory(
        Func<string> areaRootProvider,
        bool areaRootIsProject,
        NoteSerializer serializer,
        HistoryAuthorKind kind,
        TimeProvider? timeProvider = null)
    {
        _areaRootProvider = areaRootProvider;
        _areaRootIsProject = areaRootIsProject;
        _serializer = serializer;
        _kind = kind;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    // Whether the chain may fold into a version recorded moments ago: by a repository
    // that writes its own new version first (a sync transfer), where folding would
    // destroy it.
    private static readonly AsyncLocal<bool> NoMergeScope = new();

    /// <summary>
    /// Turns the merge rule off on this async chain until disposed: every save becomes its
    /// own version.
    /// </summary>
    public static IDisposable SuppressMerge()
    {
        // The value is set on the current async flow. Callees awaited from here see it, but work
        // the caller has already started does not.
        NoMergeScope.Value = true;
        return new Scope();
    }

    /// <summary>
    /// The project folder (relative to the area) that contains a document, or
    /// <c>null</c> for one at the area's top level.
    /// </summary>
    /// <remarks>
    /// A project's own area root is the project folder.
    /// </remarks>
    public string? ProjectFolderOf(string relativePath)
    {
        var area = Path.GetFullPath(_areaRootProvider());

        if (_areaRootIsProject)
        {
            // With a project root, every path belongs to this one project, whatever the relative
            // path is.
            return area;
        }

        var normalized = AreaPathResolver.Normalize(relativePath);
        var separator = normalized.IndexOf('/');
        // A path with no '/' (or one starting with '/') is a top-level document and has no
        // project. For example, "Work/a.md" gives "<area>/Work".
        return separator > 0
            ? Path.Combine(area, normalized[..separator])
            : null;
    }

    /// <summary>
    /// Whether history is on for the document's project (default on). Only meaningful when
    /// <see cref="ProjectFolderOf"/> is not <c>null</c>.
    /// </summary>
    public async Task<bool> IsEnabledAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        var project = ProjectFolderOf(relativePath);
        if (project == null || !Directory.Exists(project))
        {
            return false;
        }

        var info = await ProjectInfoFile.ReadAsync(project, cancellationToken);
        // A missing info file counts as history on.
        return info?.HistoryEnabled ?? true;
    }

    /// <summary>
    /// Records the document's current stored state when its newest version differs.
    /// </summary>
    public async Task CaptureCurrentAsync(string relativePath, string fullPath, CancellationToken cancellationToken = default)
    {
        var project = ProjectFolderOf(relativePath);
        if (project == null || !File.Exists(fullPath))
        {
            return;
        }

        Note current;

        try
        {
            current = _serializer.Parse(await File.ReadAllTextAsync(fullPath, Utf8NoBom, cancellationToken), "document");
        }
        catch (Exception exception) when (exception is NoteFormatException or IOException or UnauthorizedAccessException)
        {
            return;
        }

        var documentId = SafeId(current);
        if (documentId == null)
        {
            return;
        }

        var newest = await NewestAsync(project, documentId, cancellationToken);
        // Comparing Updated first avoids reading the version file when the timestamps already
        // differ. Equal stamps still need Content and Title to match before capture is skipped.
        if (newest != null && await SameStateAsync(newest, current, cancellationToken))
        {
            return;
        }

        // The capture is always recorded as External, whatever this instance's kind is, and it is
        // never merged.
        await WriteVersionAsync(project, current, HistoryAuthorKind.External, documentId, cancellationToken);
    }

    /// <summary>
    /// Records a document after it was saved, folding a same-author save within
    /// <see cref="MergeWindow"/> into the previous version.
    /// </summary>
    public async Task RecordAsync(string relativePath, Note saved, CancellationToken cancellationToken = default)
    {
        var project = ProjectFolderOf(relativePath);
        var documentId = project == null ? null : SafeId(saved);
        if (documentId == null)
        {
            return;
        }

        var newest = await NewestAsync(project!, documentId, cancellationToken);
        var now = _timeProvider.GetLocalNow().DateTime;

        // The merge applies only when this instance writes User versions, no SuppressMerge scope
        // is active, and the newest version is a User save by the same author. The newest
        // version's Updated (local, taken from the saved note) must also be less than MergeWindow
        // before the local now.
        var merge = _kind == HistoryAuthorKind.User &&
                    !NoMergeScope.Value &&
                    newest is { Kind: HistoryAuthorKind.User } &&
                    newest.Updated is { } previous &&
                    string.Equals(newest.Author, saved.UpdatedBy ?? string.Empty, StringComparison.Ordinal) &&
                    now - previous < MergeWindow;

        // The new version is written before the old one is deleted. If the write fails, the
        // previous version survives.
        await WriteVersionAsync(project!, saved, _kind, documentId, cancellationToken);

        if (merge)
        {
            // The file deleted is the one read as newest before the write. The version just
            // written always has a later name, so it is not the one removed.
            File.Delete(newest!.FilePath);
        }

        // Pruning runs after the merge delete, so the count seen here already excludes the folded
        // version.
        PruneVersions(project!, documentId);
    }

    /// <summary>
    /// A document's versions, newest first.
    /// </summary>
    public async Task<IReadOnlyList<HistoryVersion>> ListAsync(
        string projectFolder, string documentId, CancellationToken cancellationToken = default)
    {
        var versions = new List<HistoryVersion>();

        foreach (var file in VersionFiles(projectFolder, documentId))
        {
            var version = await TryReadVersionAsync(file, documentId, cancellationToken);
            if (version != null)
            {
                versions.Add(version);
            }
        }

        return versions;
    }

    private async Task<HistoryVersion?> NewestAsync(
        string projectFolder, string documentId, CancellationToken cancellationToken)
    {
        foreach (var file in VersionFiles(projectFolder, documentId))
        {
            var version = await TryReadVersionAsync(file, documentId, cancellationToken);
            if (version != null)
            {
                return version;
            }
        }

        return null;
    }

    private static IReadOnlyList<string> VersionFiles(string projectFolder, string documentId)
    {
        var folder = Path.Combine(projectFolder, FolderName);
        // An id with invalid file-name characters could alter the search pattern, so it yields no
        // versions.
        if (!Directory.Exists(folder) || documentId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return Array.Empty<string>();
        }

        // The "_*.md" pattern also matches ids that start with this id followed by an underscore.
        // The parsed-id check keeps only exact matches. Ordinal descending order on the
        // fixed-width UTC stamp puts the newest first.
        return Directory
            .EnumerateFiles(folder, documentId + "_*.md")
            .Where(file => TryParseName(file, out var id, out _) && id == documentId)
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .ToList();
    }

    private static bool TryParseName(string file, out string documentId, out DateTime utc)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        var separator = name.LastIndexOf('_');

        documentId = separator > 0 ? name[..separator] : string.Empty;
        utc = default;

        // The text after the last underscore must match TimeFormat exactly and is read as UTC. For
        // example, "a_b_20240101T120000000" gives id "a_b", because an id may itself contain
        // underscores.
        return separator > 0 && DateTime.TryParseExact(
            name[(separator + 1)..],
            TimeFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out utc);
    }

    private static string? SafeId(Note note)
    {
        var id = NoteId.Get(note);
        // An id containing characters invalid in a file name could not form a version name, so
        // such a document gets no history.
        return id == null || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? null : id;
    }

    /// <summary>
    /// Reads a version's full document.
    /// </summary>
    public async Task<Note> ReadAsync(HistoryVersion version, CancellationToken cancellationToken = default)
    {
        return _serializer.Parse(await File.ReadAllTextAsync(version.FilePath, Utf8NoBom, cancellationToken), "document");
    }

    /// <summary>
    /// Makes a version the document's current state: fields and body back, identity kept.
    /// </summary>
    public async Task RestoreAsync(
        INoteRepository repository,
        string relativePath,
        HistoryVersion version,
        CancellationToken cancellationToken = default)
    {
        var current = await repository.LoadAsync(relativePath, cancellationToken)
                      ?? throw new FileNotFoundException("The document no longer exists.", relativePath);
        var restored = await ReadAsync(version, cancellationToken);

        current.Content = restored.Content;
        current.Tags = restored.Tags.ToList();
        current.Flagged = restored.Flagged;

        // The identity survives a restore; every other field is the version's, without
        // anything the version itself recorded as its own history marker.
        var identity = current.Fields.Where(f => f.Key == "_id").ToList();
        current.Fields = new OrderedDictionary<string, object?>();
        foreach (var field in identity)
        {
            current.Fields[field.Key] = field.Value;
        }

        // The version's "_historyKind" marker is dropped so it never becomes a field of the live
        // document.
        foreach (var field in restored.Fields.Where(f => f.Key is not ("_id" or "_historyKind")))
        {
            current.Fields[field.Key] = field.Value;
        }

        // The restore is saved outside the merge rule. Without this, it could fold into and delete
        // a recent same-author version.
        using var written = SuppressMerge();
        await repository.SaveAsync(current, false, cancellationToken);
    }

    /// <summary>
    /// Deletes every version of a project.
    /// </summary>
    public static async Task DeleteAllAsync(string projectFolder, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(projectFolder, FolderName);
        if (!Directory.Exists(folder))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(folder, "*.md"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Delete(file);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Versions a move would lose — only when it crosses into a different, history-off
    /// project.
    /// </summary>
    public async Task<int> VersionsLostOnMoveAsync(
        string oldPath, string targetFolderPath, CancellationToken cancellationToken = default)
    {
        var from = ProjectFolderOfPath(oldPath);
        var to = ProjectFolderOfPath(targetFolderPath);

        if (from != null && to != null && !SameFolder(from, to) && !await IsHistoryOnAsync(to, cancellationToken))
        {
            var ids = await DocumentIdsAsync(oldPath, cancellationToken);
            // Versions are counted only when the target project has history turned off. Moves
            // within a project, or into a history-on one, lose nothing.
            return ids.Sum(id => VersionFiles(from, id).Count);
        }

        return 0;
    }

    /// <summary>
    /// Carries a moved document's versions to its new folder's history, or — when that
    /// folder is history-off — deletes them. Returns versions carried.
    /// </summary>
    /// <remarks>
    /// Walks the target path, which is already there.
    /// </remarks>
    public async Task<int> TransferAfterMoveAsync(
        string oldPath, string newPath, CancellationToken cancellationToken = default)
    {
        var from = ProjectFolderOfPath(oldPath);
        var to = ProjectFolderOfPath(newPath);
        if (from == null || to == null || SameFolder(from, to))
        {
            return 0;
        }

        var keep = await IsHistoryOnAsync(to, cancellationToken);
        var carried = 0;

        // The ids are read from the new location because the move has already happened. A file
        // that no longer parses there gives no id, and its versions stay behind.
        foreach (var documentId in await DocumentIdsAsync(newPath, cancellationToken))
        {
            foreach (var file in VersionFiles(from, documentId))
            {
                if (keep)
                {
                    var folder = Path.Combine(to, FolderName);
                    Directory.CreateDirectory(folder);
                    // With overwrite set to false, a version with the same name already in the
                    // target history throws instead of being replaced.
                    File.Move(file, Path.Combine(folder, Path.GetFileName(file)), false);
                    carried++;
                }
                else
                {
                    File.Delete(file);
                }
            }
        }

        return carried;
    }

    // ============ move helpers ============

    private static bool SameFolder(string a, string b)
    {
        return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<bool> IsHistoryOnAsync(string projectFolder, CancellationToken cancellationToken)
    {
        return (await ProjectInfoFile.ReadAsync(projectFolder, cancellationToken))?.HistoryEnabled ?? true;
    }

    // The first-level folder a path is in, or null for an empty path or — in a sync
    // client's area, where the area IS the project — for every path.
    private string? ProjectFolderOfPath(string path)
    {
        var normalized = AreaPathResolver.Normalize(path);
        if (_areaRootIsProject || normalized.Length == 0)
        {
            return null;
        }

        var separator = normalized.IndexOf('/');
        var area = Path.GetFullPath(_areaRootProvider());
        if (separator < 0 && File.Exists(Path.Combine(area, normalized)))
        {
            // A top-level document file belongs to no project.
            return null;
        }

        // Unlike ProjectFolderOf, a path with no separator that is not a file counts as the folder
        // itself, so "Work" (a moved folder) maps to "<area>/Work".
        return Path.Combine(area, separator < 0 ? normalized : normalized[..separator]);
    }

    // Ids of the documents a path points at: a note file, or a whole folder.
    private async Task<IReadOnlyList<string>> DocumentIdsAsync(string path, CancellationToken cancellationToken)
    {
        var area = Path.GetFullPath(_areaRootProvider());
        var target = Path.Combine(area, AreaPathResolver.Normalize(path).Replace('/', Path.DirectorySeparatorChar));

        IEnumerable<string> files =
            File.Exists(target) ? [target] :
            Directory.Exists(target) ? Directory.EnumerateFiles(target, "*.md", SearchOption.AllDirectories) :
            Array.Empty<string>();

        var ids = new List<string>();
        foreach (var file in files)
        {
            // Hidden files are skipped, so files under history folders inside a moved folder are
            // not treated as documents.
            if (HiddenPaths.IsHidden(Path.GetRelativePath(area, file)))
            {
                continue;
            }

            try
            {
                var id = SafeId(_serializer.Parse(await File.ReadAllTextAsync(file, Utf8NoBom, cancellationToken), "document"));
                if (id != null)
                {
                    ids.Add(id);
                }
            }
            catch (Exception exception) when (exception is NoteFormatException or IOException or UnauthorizedAccessException)
            {
            }
        }

        return ids;
    }

    /// <summary>
    /// Deletes one document's versions, leaving every other file in the folder.
    /// </summary>
    public async Task DeleteVersionsOfAsync(
        string projectFolder, string documentId, CancellationToken cancellationToken = default)
    {
        foreach (var file in VersionFiles(projectFolder, documentId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Delete(file);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// How many versions a project's folder holds, for telling a user before deleting.
    /// </summary>
    public static int CountVersions(string projectFolder)
    {
        var folder = Path.Combine(projectFolder, FolderName);
        return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.md").Count() : 0;
    }

    private async Task<bool> SameStateAsync(HistoryVersion newest, Note current, CancellationToken cancellationToken)
    {
        if (newest.Updated != current.Updated)
        {
            return false;
        }

        var other = await ReadAsync(newest, cancellationToken);
        // Only Content and Title are compared. A change to tags or other fields with the same
        // Updated stamp is not captured.
        return other.Content == current.Content && other.Title == current.Title;
    }

    private async Task WriteVersionAsync(
        string projectFolder, Note state, HistoryAuthorKind kind, string documentId, CancellationToken cancellationToken)
    {
        // A copy: the saved note keeps its own identity, timestamps, and folder.
        var version = _serializer.Parse(_serializer.Serialize(state), "document");
        // This stores the lowercase kind name. TryReadVersionAsync parses it ignoring case and
        // treats anything missing or unknown as External.
        version.Fields["_historyKind"] = kind.ToString().ToLowerInvariant();
        version.Location = null;

        var folder = Path.Combine(projectFolder, FolderName);
        Directory.CreateDirectory(folder);

        var utc = _timeProvider.GetUtcNow().UtcDateTime;
        var path = Path.Combine(folder, VersionName(documentId, utc));

        // Each retry moves the stamp forward 1 ms. Ordering by name then still matches the order
        // of writing.
        while (File.Exists(path))
        {
            // Another save in the same millisecond; the name must still be unique.
            utc = utc.AddMilliseconds(1);
            path = Path.Combine(folder, VersionName(documentId, utc));
        }

        // The version is written to a temporary file and then moved into place. Readers never see
        // a half-written version under its final name.
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, _serializer.Serialize(version), Utf8NoBom, cancellationToken);
        File.Move(temp, path, overwrite: true);
    }

    private static string VersionName(string documentId, DateTime utc)
    {
        return documentId + "_" + utc.ToString(TimeFormat, CultureInfo.InvariantCulture) + ".md";
    }

    private void PruneVersions(string projectFolder, string documentId)
    {
        var files = VersionFiles(projectFolder, documentId);
        var cutoff = _timeProvider.GetUtcNow().UtcDateTime - MaxAge;

        // The loop starts at 1, so the newest version is kept even when it is older than MaxAge.
        // Indexes 50 and above are removed regardless of age, leaving at most MaxVersions.
        for (var i = 1; i < files.Count; i++) // never the newest
        {
            if (i >= MaxVersions ||
                (TryParseName(files[i], out _, out var utc) && utc < cutoff))
            {
                File.Delete(files[i]);
            }
        }
    }

    private async Task<HistoryVersion?> TryReadVersionAsync(string file, string documentId, CancellationToken cancellationToken)
    {
        try
        {
            var text = await File.ReadAllTextAsync(file, Utf8NoBom, cancellationToken);
            var note = _serializer.Parse(text, "document");

            var kind = note.Fields.TryGetValue("_historyKind", out var raw) &&
                       Enum.TryParse<HistoryAuthorKind>(raw?.ToString(), ignoreCase: true, out var parsed)
                ? parsed
                : HistoryAuthorKind.External;

            return new HistoryVersion(
                Path.GetFileNameWithoutExtension(file),
                documentId,
                note.Updated,
                note.UpdatedBy ?? string.Empty,
                kind,
                file);
        }
        catch (Exception exception) when (exception is NoteFormatException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private sealed class Scope : IDisposable
    {
        public void Dispose()
        {
            // Disposing resets the flag to false rather than to its earlier value. A nested scope
            // therefore ends the outer one too.
            NoMergeScope.Value = false;
        }
    }
}
