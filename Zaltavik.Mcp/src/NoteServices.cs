using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;

namespace Zaltavik.Mcp;

/// <summary>
/// The Core services every tool works through, for one area of a workspace: its snippets, or the
/// documents of one project. Paths the tools take and give are relative to that area's folder
/// (<c>snippets</c> or <c>projects/&lt;project&gt;</c>), never to the workspace root.
/// </summary>
/// <remarks>
/// Built by <see cref="McpContext"/> and kept while the workspace root (and the project) stay the
/// same; notes are signed with the shared <see cref="McpAuthor"/>.
/// </remarks>
public sealed class NoteServices
{
    private NoteServices(string root, string? project, McpAuthor author)
    {
        Root = root;
        Project = project;
        var paths = new RootFolderPaths();
        paths.Set(root);
        var areaRoot = project is null ? paths.Notes : Path.Combine(paths.Projects, project);
        Resolver = new AreaPathResolver(() => areaRoot, Area);
        Serializer = new NoteSerializer();
        // A project's own folder is its history root (its paths carry no project segment), and the
        // versions written here are marked as made over MCP.
        Repository = new NoteRepository(Resolver, Serializer, isProject: IsProject, author: author,
            history: IsProject ? new ProjectHistory(() => areaRoot, true, Serializer, HistoryAuthorKind.Mcp) : null);
        var assignments = new FolderTemplateAssignments(paths);
        // Template assignments of a project's folders are keyed "projects/<project>/<folder>", so the
        // project is their area; a folder made in it is never taken for a project of its own.
        Folders = new NoteFolderService(Resolver, assignments, project is null ? "snippets" : "projects/" + project);
        Templates = new TemplateService(paths, assignments, Serializer);
        Index = new NoteIndex(Repository);
        // The server has no clipboard: searches cover notes only, so an empty history stands in.
        Search = new AdvancedSearchService(Index, new ClipboardHistory());
    }

    /// <summary>The snippets of the workspace at <paramref name="root"/>.</summary>
    public static NoteServices Create(string root, McpAuthor author) => new(root, null, author);

    /// <summary>The documents of one project (a folder under <c>projects</c>) of the workspace at <paramref name="root"/>.</summary>
    public static NoteServices CreateForProject(string root, string project, McpAuthor author) => new(root, project, author);

    /// <summary>The workspace root (full path), not the area folder; that one is <c>Resolver.Root</c>.</summary>
    public string Root { get; }

    /// <summary>The project name; null for the snippets.</summary>
    public string? Project { get; }

    /// <summary>The part of the project the user narrowed the focus to; set by McpContext on every request.</summary>
    public FocusScope? Narrowing { get; set; }

    public bool IsProject => Project is not null;

    /// <summary>"snippets" or "projects": the area as the client names it.</summary>
    public string Area => IsProject ? "projects" : "snippets";

    public ITemplateService Templates { get; }

    public INoteRepository Repository { get; }

    public NoteIndex Index { get; }

    public AreaPathResolver Resolver { get; }

    public INoteFolderService Folders { get; }

    public AdvancedSearchService Search { get; }

    /// <summary>The search scope that holds this area's notes.</summary>
    public SearchScope Scope => IsProject ? SearchScope.Projects : SearchScope.Notes;

    public NoteSerializer Serializer { get; }

    /// <summary>
    /// The project's <c>.project.json</c>; a missing or damaged file reads as a project with no
    /// kinds, and snippets always read as that.
    /// </summary>
    public async Task<ProjectInfo> ReadProjectInfoAsync(CancellationToken cancellationToken = default)
        => IsProject
            ? await ProjectInfoFile.ReadAsync(Resolver.Root, cancellationToken) ?? new ProjectInfo(Project!)
            : new ProjectInfo(string.Empty);

    /// <summary>
    /// Reads the area into the index. Done on every call that needs it: the app may have changed
    /// the files since the last one.
    /// </summary>
    public Task EnsureIndexAsync(CancellationToken cancellationToken = default)
        => Index.ReloadAsync(cancellationToken);

    /// <summary>
    /// The (area, folder) under which the template of an area folder is assigned: project folders
    /// are keyed by their path under <c>projects</c>.
    /// </summary>
    public (string Area, string Folder) TemplateKey(string? folder)
    {
        var normalized = AreaPathResolver.Normalize(folder ?? string.Empty);
        return IsProject
            ? ("projects", normalized.Length == 0 ? Project! : Project + "/" + normalized)
            : ("snippets", normalized);
    }
}
