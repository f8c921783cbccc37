using System.Text;
using System.Text.Json;

namespace Zaltavik.Core.Storage;

/// <summary>
/// Stores which template applies to a given folder (the folder plus everything beneath it
/// inherit) in <see cref="FileName"/> under the templates folder, keyed by the
/// area-prefixed normalised folder path. The file is dot-prefixed, so it stays hidden.
/// </summary>
public sealed class FolderTemplateAssignments
{
    public const string FileName = ".folders.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // BOM-free so the file stays byte-stable across read-modify-write cycles.
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly RootFolderPaths _paths;

    public FolderTemplateAssignments(RootFolderPaths paths)
    {
        _paths = paths;
    }

    private string FilePath => Path.Combine(_paths.Templates, FileName);

    /// <summary>
    /// The template file name that applies at <paramref name="folderPath"/> (area-relative): the
    /// deepest assigned folder that is that folder or an ancestor. <c>null</c> when none is assigned.
    /// </summary>
    public async Task<string?> GetAsync(
        string area,
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        var map = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var current = AreaPathResolver.Normalize(folderPath);

        while (true)
        {
            // The Projects root and project folders hold no default template: skip their own
            // entry so a stale one must not shadow a sub-folder's inherited one.
            if (!HasNoTemplate(area, current) && map.TryGetValue(Key(area, current), out var templateFileName))
            {
                return templateFileName;
            }

            // The area root is checked before this exit, so an assignment on the area itself
            // applies to every folder in it.
            if (current.Length == 0)
            {
                return null;
            }

            var separator = current.LastIndexOf('/');
            // Walks up one segment at a time, so "a/b/c" tries "a/b/c", then "a/b", then "a", then
            // the area root "" before giving up.
            current = separator < 0 ? string.Empty : current[..separator];
        }
    }

    /// <summary>
    /// The template explicitly assigned to exactly <paramref name="folderPath"/> — or <c>null</c> —
    /// without inheriting from ancestors.
    /// </summary>
    public async Task<string?> GetOwnAsync(
        string area,
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        // The Projects root and project folders carry no template of their own.
        if (HasNoTemplate(area, AreaPathResolver.Normalize(folderPath)))
        {
            return null;
        }

        var map = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // Key normalises the path itself, so the raw path is passed straight through here.
        return map.GetValueOrDefault(Key(area, folderPath));
    }

    /// <summary>True when <paramref name="normalizedPath"/> is a project's top-level folder.</summary>
    public static bool IsProject(string area, string normalizedPath)
        => area == "projects" && normalizedPath.Length > 0 && !normalizedPath.Contains('/');

    /// <summary>
    /// True when the folder itself carries no template: the <c>Projects</c> root and project folders
    /// (top-level folders stand for projects). Descendants inside them still may.
    /// </summary>
    public static bool HasNoTemplate(string area, string normalizedPath)
        => area == "projects" && !normalizedPath.Contains('/');

    /// <summary>Assigns <paramref name="templateFileName"/> to the folder; pass <c>null</c> to remove.</summary>
    public async Task SetAsync(
        string area,
        string folderPath,
        string? templateFileName,
        CancellationToken cancellationToken = default)
    {
        // Only a non-null template is refused here, so clearing a stale entry at these levels
        // still succeeds.
        if (templateFileName is not null && HasNoTemplate(area, AreaPathResolver.Normalize(folderPath)))
        {
            // Never persist a default at a level that ignores it.
            throw new InvalidOperationException("The Projects root and projects have no default template.");
        }

        var map = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var key = Key(area, folderPath);

        if (templateFileName is null)
        {
            map.Remove(key);
        }
        else
        {
            map[key] = templateFileName;
        }

        await SaveAsync(map, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-keys the assignment of a folder <em>and everything beneath it</em> after that folder is
    /// renamed, moved, or migrated to another <paramref name="newArea"/> (defaults to
    /// <paramref name="area"/>) — assignments are keyed by area-prefixed path, so they'd otherwise be
    /// orphaned. A no-op when there's nothing to move.
    /// </summary>
    public async Task MoveAsync(
        string area,
        string oldPath,
        string newPath,
        CancellationToken cancellationToken = default,
        string? newArea = null)
    {
        var map = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var oldKey = Key(area, oldPath);
        var newKey = Key(newArea ?? area, newPath);

        // Nothing is saved when no key matches, so the file is not rewritten for folders that
        // never had an assignment.
        var moved = map.Keys.Where(key => IsSameOrDescendant(key, oldKey)).ToList();
        if (moved.Count == 0)
        {
            return;
        }

        // Only the matched prefix is swapped, so with old key "notes/a" and new key "work/b",
        // "notes/a/x" becomes "work/b/x"; descendants keep their own suffix and casing.
        var replacements = moved.ToDictionary(
            key => newKey + key[oldKey.Length..],
            key => map[key]);

        // All old keys are removed before any new one is written, so a move onto an overlapping
        // path such as "a" to "a/b" cannot have a fresh key deleted as an old one.
        foreach (var key in moved)
        {
            map.Remove(key);
        }

        foreach (var (key, value) in replacements)
        {
            map[key] = value;
        }

        await SaveAsync(map, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops the assignment of a folder <em>and everything beneath it</em> — it's being deleted, so
    /// it can't keep pointing at the template. A no-op when there's nothing there.
    /// </summary>
    public async Task RemoveAsync(
        string area,
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        var map = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var rootKey = Key(area, folderPath);

        var removed = map.Keys.Where(key => IsSameOrDescendant(key, rootKey)).ToList();
        if (removed.Count == 0)
        {
            return;
        }

        foreach (var key in removed)
        {
            map.Remove(key);
        }

        await SaveAsync(map, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The folders explicitly assigned to <paramref name="templateFileName"/>, as
    /// <c>(area, relativePath)</c> pairs ordered by key. Which ones still exist on disk is the
    /// caller's call (this also surfaces assignments pointing at since-deleted folders).
    /// </summary>
    public async Task<IReadOnlyList<(string Area, string RelativePath)>> ListFoldersAsync(
        string templateFileName,
        CancellationToken cancellationToken = default)
    {
        var map = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var folders = new List<(string Area, string RelativePath)>();

        foreach (var (key, value) in map.OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (value.Equals(templateFileName, StringComparison.OrdinalIgnoreCase))
            {
                // Areas hold no '/', so the first separator splits area from path; a key with none
                // is an assignment on the area root.
                var separator = key.IndexOf('/');
                folders.Add(separator < 0
                    ? (key, string.Empty)
                    : (key[..separator], key[(separator + 1)..]));
            }
        }

        return folders;
    }

    private static string Key(string area, string folderPath)
    {
        var normalized = AreaPathResolver.Normalize(folderPath);
        // The area root keys as the bare area name, so it cannot collide with a folder path in
        // that area.
        return normalized.Length == 0 ? area : $"{area}/{normalized}";
    }

    // The folder itself, or anything beneath it (keys use '/' separators).
    private static bool IsSameOrDescendant(string key, string ancestorKey)
        => key.Equals(ancestorKey, StringComparison.OrdinalIgnoreCase)
        || key.StartsWith(ancestorKey + "/", StringComparison.OrdinalIgnoreCase);

    private async Task<Dictionary<string, string>> LoadAsync(CancellationToken cancellationToken)
    {
        // Missing file and parse failures both yield this case-insensitive empty map, so callers
        // never see null.
        var empty = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(FilePath))
        {
            return empty;
        }

        try
        {
            var json = await File.ReadAllTextAsync(FilePath, Utf8NoBom, cancellationToken).ConfigureAwait(false);
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json);

            // Deserialize yields a case-sensitive dictionary; rebuilding it with OrdinalIgnoreCase
            // makes lookups match keys written in any casing.
            return parsed is null ? empty : new Dictionary<string, string>(parsed, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return empty;
        }
    }

    private async Task SaveAsync(Dictionary<string, string> map, CancellationToken cancellationToken)
    {
        // The templates folder may not exist yet on the first save.
        Directory.CreateDirectory(_paths.Templates);

        // Writing a sibling temp file and then moving it over the target means a crash mid-write
        // leaves the old file whole rather than a truncated one.
        var tempPath = FilePath + ".tmp";
        // Sorting before writing keeps the file's order stable, so unchanged maps produce
        // identical bytes.
        var sorted = map
            .OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static pair => pair.Key, static pair => pair.Value);

        await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(sorted, JsonOptions), Utf8NoBom, cancellationToken)
            .ConfigureAwait(false);
        File.Move(tempPath, FilePath, overwrite: true);
    }

    /// <summary>
    /// Drops every folder assignment pointing at <paramref name="templateFileName"/>, so folders
    /// never dangle on a missing template. A no-op when nothing references it.
    /// </summary>
    public async Task RemoveTemplateAsync(
        string templateFileName,
        CancellationToken cancellationToken = default)
    {
        var map = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var affected = map
            .Where(pair => pair.Value.Equals(templateFileName, StringComparison.OrdinalIgnoreCase))
            .Select(static pair => pair.Key)
            .ToList();

        if (affected.Count == 0)
        {
            return;
        }

        foreach (var key in affected)
        {
            map.Remove(key);
        }

        await SaveAsync(map, cancellationToken).ConfigureAwait(false);
    }
}
