// Zaltavik.Core.Storage.ProjectInfoService: reads and writes the .project.json of each project (the model never touches the file).
// The file holds the informative data and the opt-outs per project (ProjectInfo: recycleBin/history).

namespace Zaltavik.Core.Storage;

/// <summary>Information of each project: description, counts, features (history/recycle), and deleting history.</summary>
public sealed class ProjectInfoService
{
    private readonly RootFolderPaths _paths;

    public ProjectInfoService(RootFolderPaths paths) => _paths = paths;

    /// <summary>The informative description of the project; the folder name stands in when no name is stored.</summary>
    public async Task<ProjectInfo> GetAsync(string project, CancellationToken cancellationToken = default)
    {
        var info = await ProjectInfoFile.ReadAsync(FolderOf(project), cancellationToken);
        // With no readable file, the folder name stands in as the name and all switches stay
        // enabled.
        if (info is null) return new ProjectInfo(project);
        return string.IsNullOrWhiteSpace(info.Name) ? info with { Name = project } : info;
    }

    /// <summary> Updates the description (name and text) of the project. Only reads and writes the informative part: 
    /// <c>recycleBin</c>, <c>history</c> and the kinds remain intact.</summary>
    public async Task SetAsync(string project, ProjectInfo info, CancellationToken cancellationToken = default)
    {
        var folder = FolderOf(project);
        // The current file is read first so the switches, kinds and unknown keys carried in Extra
        // survive the update.
        var current = await ProjectInfoFile.ReadAsync(folder, cancellationToken) ?? NewWhereNoFile(folder, info.Name);
        var next = current with
        {
            Name = info.Name.Trim(),
            Description = info.Description.Trim(),
        };
        await ProjectInfoFile.WriteAsync(folder, next, cancellationToken);
    }

    /// <summary>Is the history enabled (absent = ON)?</summary>
    public async Task<bool> IsHistoryEnabledAsync(string project, CancellationToken cancellationToken = default)
    {
        var info = await ProjectInfoFile.ReadAsync(FolderOf(project), cancellationToken);
        // A missing or damaged file counts as enabled.
        return info?.HistoryEnabled ?? true;
    }

    /// <summary>Writes the opt-outs (history / recycle bin) of the project. Preserves their name and description.</summary>
    public async Task SetFeaturesAsync(string project, bool? recycleBin, bool? history,
        CancellationToken cancellationToken = default)
    {
        var folder = FolderOf(project);
        var current = await ProjectInfoFile.ReadAsync(folder, cancellationToken) ?? NewWhereNoFile(folder, project);
        var next = current with
        {
            RecycleBin = recycleBin ?? current.RecycleBin,
            History = history ?? current.History,
        };
        await ProjectInfoFile.WriteAsync(folder, next, cancellationToken);
    }

    // Only a missing file gets a fresh record: one that is there but cannot be read (locked for a
    // moment, or damaged) is refused, so its description, kinds and unknown keys are not written over.
    private static ProjectInfo NewWhereNoFile(string folder, string name) =>
        File.Exists(Path.Combine(folder, ProjectInfoFile.FileName))
            ? throw new IOException($"The {ProjectInfoFile.FileName} of '{name}' cannot be read, so it was left as it is.")
            : new ProjectInfo(name);

    /// <summary>Counts the useful content of the project folder (excluding the hidden paths).</summary>
    public ProjectContents CountContents(string project)
    {
        var folder = FolderOf(project);
        if (!Directory.Exists(folder)) return new ProjectContents(0, 0, 0, 0);

        var cards = 0;
        var folders = 0;
        foreach (var entry in Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(folder, entry);
            // Paths are tested relative to the project root so entries such as the bin and history
            // are skipped from the visible counts.
            if (HiddenPaths.IsHidden(relative)) continue;
            if (Directory.Exists(entry)) folders++;
            else if (entry.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) cards++;
        }

        var recycleFolder = Path.Combine(folder, ".recycle-bin");
        // Only the top level of the bin is counted, and only .md files, so nested folders in the
        // bin add nothing.
        var cardsInRecycleBin = Directory.Exists(recycleFolder) ? Directory.EnumerateFiles(recycleFolder, "*.md").Count() : 0;
        return new ProjectContents(cards, folders, ProjectHistory.CountVersions(folder), cardsInRecycleBin);
    }

    public int CountHistoryVersions(string project) => ProjectHistory.CountVersions(FolderOf(project));

    public Task DeleteHistoryAsync(string project, CancellationToken cancellationToken = default)
        => ProjectHistory.DeleteAllAsync(FolderOf(project), cancellationToken);

    // Validates the project name; the service already provides it the root's Projects folder.
    // The name is a project of the first level, not a relative path.
    internal Task WriteAsync(string project, ProjectInfo info, CancellationToken cancellationToken = default)
        => ProjectInfoFile.WriteAsync(FolderOf(project), info, cancellationToken);

    // Rejects anything that isn't a name of the first level, before composing any path.
    private string FolderOf(string project)
    {
        var normalized = AreaPathResolver.Normalize(project);
        // A normalized name that is empty or still holds a separator would reach outside or below
        // the first level, so it is refused before any path is built.
        if (normalized.Length == 0 || normalized.Contains('/'))
            throw new ArgumentException("A project is a folder of the first level of projects.", nameof(project));
        return Path.Combine(_paths.Projects, normalized);
    }
}
