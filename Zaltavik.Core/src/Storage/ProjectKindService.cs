using System.Text;

namespace Zaltavik.Core.Storage;

/// <summary>
/// Writes the user's kind toggles and folder names to .project.json, and creates the
/// folders and templates those toggles stand for. Toggling a kind off keeps its files:
/// this builds and deletes folders, never the documents inside them.
/// </summary>
public sealed class ProjectKindService(
    RootFolderPaths paths,
    FolderTemplateAssignments assignments,
    ProjectInfoService projectInfo)
{
    /// <summary>
    /// Turns a kind on: records it enabled, brings its folder into being (the project
    /// folder gets its own name when the setting gives one), and — for kinds with a
    /// document format — creates its template and points the folder at it. Enabling a
    /// kind whose folder already belongs to another enabled kind is refused.
    /// </summary>
    public async Task EnableAsync(string project, DocumentKind kind, CancellationToken cancellationToken = default)
    {
        var info = await projectInfo.GetAsync(project, cancellationToken);
        // An empty recorded folder falls back to the default, but a whitespace-only one is kept as
        // given.
        var folder = ProjectKinds.SettingOf(info, kind)?.Folder is { Length: > 0 } named
            ? named
            : DocumentKinds.DefaultFolder(kind);
        // The kind itself is excluded, so re-enabling an already enabled kind with the same folder
        // is not refused.
        if (ProjectKinds.Enabled(info).Any(x => x.Kind != kind &&
                                                x.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                $"The folder '{folder}' already belongs to another kind.");
        }

        var root = Path.Combine(paths.Projects, AreaPathResolver.Normalize(project));
        var directory = Path.Combine(root, folder);
        // A file with the folder's name would make CreateDirectory fail, so this gives a clearer
        // error first.
        if (File.Exists(directory))
            throw new IOException($"'{folder}' exists and is not a folder.");
        Directory.CreateDirectory(directory);

        if (DocumentKinds.HasTemplate(kind))
        {
            // The template file must exist before the folder is pointed at it.
            await EnsureTemplateAsync(kind, cancellationToken);
            await assignments.SetAsync(
                "projects",
                AreaPathResolver.Normalize(project) + "/" + folder,
                DocumentKinds.TemplateFileName(kind),
                cancellationToken);
        }

        // The folder is written back even when it came from the default, so a later change to the
        // default does not move this kind.
        await SaveSettingAsync(project, info, kind,
            (ProjectKinds.SettingOf(info, kind) ?? new ProjectKindSetting()) with
            { Enabled = true, Folder = folder }, cancellationToken);
    }

    /// <summary>
    /// Records the user's order for the kinds. Kinds they left out keep their slots,
    /// appended after the ones they named, so a stale call cannot make a kind vanish.
    /// </summary>
    public async Task SetOrderAsync(
        string project,
        IReadOnlyList<DocumentKind> order,
        CancellationToken cancellationToken = default)
    {
        var info = await projectInfo.GetAsync(project, cancellationToken);
        // Duplicates are dropped, and kinds missing from the call follow in built-in order; for
        // example, naming only the third kind gives it Order 0 and the rest 1 and 2.
        var complete = order.Distinct()
            .Concat(DocumentKinds.Ordered.Except(order))
            .ToList();
        // The copy uses a case-insensitive comparer, so a key stored with different casing is
        // updated rather than added twice.
        var kinds = new Dictionary<string, ProjectKindSetting>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in info.Kinds ?? new Dictionary<string, ProjectKindSetting>()) kinds[pair.Key] = pair.Value;
        for (var i = 0; i < complete.Count; i++)
        {
            var key = DocumentKinds.Key(complete[i]);
            // Every kind gets an explicit Order, so positions no longer fall back to built-in
            // defaults after this call.
            kinds[key] = (kinds.GetValueOrDefault(key) ?? new ProjectKindSetting()) with { Order = i };
        }
        await projectInfo.WriteAsync(project, info with { Kinds = kinds }, cancellationToken);
    }

    /// <summary>
    /// Turns a kind off. Deletes its folder only when nothing was left in it — documents
    /// stay on disk, so re-enabling the kind brings everything back.
    /// </summary>
    public async Task DisableAsync(string project, DocumentKind kind, CancellationToken cancellationToken = default)
    {
        var info = await projectInfo.GetAsync(project, cancellationToken);
        var setting = ProjectKinds.SettingOf(info, kind);
        // A kind that is already off or never recorded leaves .project.json and the disk untouched.
        if (setting is null || !setting.Enabled)
            return;
        // The setting was just checked as enabled, so EnabledFolder cannot return null here.
        var folder = ProjectKinds.EnabledFolder(info, kind)!;

        var normalized = AreaPathResolver.Normalize(project);
        var root = Path.Combine(paths.Projects, normalized);
        var directory = Path.Combine(root, folder);
        // A folder holding any file or subfolder is kept, and so is its template assignment.
        if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
        {
            Directory.Delete(directory);
            await assignments.RemoveAsync("projects", normalized + "/" + folder, cancellationToken);
        }

        // The folder is kept in the setting so re-enabling finds the same folder and its
        // documents.
        await SaveSettingAsync(project, info, kind, setting with { Enabled = false, Folder = folder }, cancellationToken);
    }

    /// <summary>
    /// Enabled kinds whose folder is gone — the project as .project.json describes it does
    /// not match the disk.
    /// </summary>
    public async Task<IReadOnlyList<DocumentKind>> MissingFoldersAsync(
        string project, CancellationToken cancellationToken = default)
    {
        var info = await projectInfo.GetAsync(project, cancellationToken);
        var root = Path.Combine(paths.Projects, AreaPathResolver.Normalize(project));
        return ProjectKinds.Enabled(info)
            .Where(x => !Directory.Exists(Path.Combine(root, x.Folder)))
            .Select(x => x.Kind)
            .ToList();
    }

    private async Task SaveSettingAsync(
        string project, ProjectInfo info, DocumentKind kind, ProjectKindSetting setting, CancellationToken cancellationToken)
    {
        // The whole map is rebuilt from info, so changes written since info was read are
        // overwritten.
        var kinds = new Dictionary<string, ProjectKindSetting>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in info.Kinds ?? new Dictionary<string, ProjectKindSetting>()) kinds[pair.Key] = pair.Value;
        kinds[DocumentKinds.Key(kind)] = setting;
        await projectInfo.WriteAsync(project, info with { Kinds = kinds }, cancellationToken);
    }

    private async Task EnsureTemplateAsync(DocumentKind kind, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(paths.Templates);
        var file = Path.Combine(paths.Templates, DocumentKinds.TemplateFileName(kind));
        // An existing template is never overwritten, keeping any edits the user made to it.
        if (!File.Exists(file))
            await File.WriteAllTextAsync(file, DocumentKinds.TemplateText(kind), new UTF8Encoding(false), cancellationToken);
    }
}
