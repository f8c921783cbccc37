namespace Zaltavik.Core.Storage;

/// <summary>
/// Reads a project's toggles out of .project.json: which kinds are on, where each one
/// lives, and in what order. Pure data in, pure data out — no I/O. Toggling files
/// themselves is ProjectKindService's job.
/// </summary>
public static class ProjectKinds
{
    /// <summary>The user's setting for one kind, or null if .project.json never named it.</summary>
    public static ProjectKindSetting? SettingOf(ProjectInfo? info, DocumentKind kind) =>
        info?.Kinds is not null && info.Kinds.TryGetValue(DocumentKinds.Key(kind), out var setting)
            ? setting
            : null;

    /// <summary>
    /// The folder a kind uses right now, or null when the kind is off. The fallback is
    /// the kind's built-in default, so a yaml that names a kind without a folder still
    /// gets a usable one.
    /// </summary>
    public static string? EnabledFolder(ProjectInfo info, DocumentKind kind)
    {
        var setting = SettingOf(info, kind);
        if (setting is null || !setting.Enabled)
            return null;
        // A blank or whitespace folder counts as unset and falls back to the default.
        return string.IsNullOrWhiteSpace(setting.Folder)
            ? DocumentKinds.DefaultFolder(kind)
            : setting.Folder;
    }

    /// <summary>
    /// Where a kind stands in the user's order. An unset Order collapses to the kind's
    /// built-in position, so .project.json only has to record actual changes.
    /// </summary>
    public static int PositionOf(ProjectInfo info, DocumentKind kind) =>
        SettingOf(info, kind)?.Order ?? DocumentKinds.DefaultIndex(kind);

    /// <summary>Every kind, ordered by position (ties break to the built-in order).</summary>
    public static IReadOnlyList<DocumentKind> InOrder(ProjectInfo info) =>
        DocumentKinds.Ordered.OrderBy(kind => PositionOf(info, kind))
            .ThenBy(DocumentKinds.DefaultIndex)
            .ToList();

    /// <summary>The enabled kinds, ordered, paired with their folder.</summary>
    public static IReadOnlyList<(DocumentKind Kind, string Folder)> Enabled(ProjectInfo info) =>
        InOrder(info)
            .Select(kind => (Kind: kind, Folder: EnabledFolder(info, kind)))
            .Where(x => x.Folder is not null)
            .Select(x => (x.Kind, x.Folder!))
            .ToList();

    /// <summary>
    /// Which document kind a path inside a project belongs to, judged by its top folder —
    /// or null when it does not sit in any enabled kind's folder (a folder the user made
    /// themselves, or a document left at the project root).
    /// </summary>
    public static DocumentKind? KindOf(ProjectInfo info, string pathInProject)
    {
        // An empty or root-only path has no top folder, so it belongs to no kind.
        var normalized = AreaPathResolver.Normalize(pathInProject);
        if (normalized.Length == 0)
            return null;
        var slash = normalized.IndexOf('/');
        // A path with no slash is itself the top folder, so a folder named like a kind's folder
        // matches that kind.
        var top = slash < 0 ? normalized : normalized[..slash];
        // Only enabled kinds are tried, so a disabled kind's leftover folder counts as a user
        // folder; the first match in order wins.
        foreach (var (kind, folder) in Enabled(info))
        {
            if (folder.Equals(top, StringComparison.OrdinalIgnoreCase))
                return kind;
        }
        return null;
    }

    /// <summary>
    /// .project.json with one folder renamed, left untouched when no kind used it (including
    /// the fallback case, where a kind with no recorded folder depends on its default).
    /// </summary>
    public static ProjectInfo WithRenamedFolder(ProjectInfo info, string oldFolder, string newFolder)
    {
        // With no recorded kinds every kind uses its default folder, and defaults are never
        // rewritten here.
        if (info.Kinds is null)
            return info;
        // Settings with a null Folder are left alone, so a kind relying on its default folder
        // keeps it even if the old name matches that default.
        var kinds = info.Kinds.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Folder is not null && pair.Value.Folder.Equals(oldFolder, StringComparison.OrdinalIgnoreCase)
                ? pair.Value with { Folder = newFolder }
                : pair.Value);
        return info with { Kinds = kinds };
    }
}
