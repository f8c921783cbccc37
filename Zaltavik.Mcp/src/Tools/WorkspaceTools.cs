/*
 * Provides the get_workspace and focus_project tools. GetWorkspace opens a session and reports its
 * permissions; unless the session carries a refusal, it counts the workspace's visible folders and
 * indexed notes and, when a project is focused, lists that project's folders with their kinds and
 * counts its documents within the focus scope. FocusProject either creates a missing project,
 * makes it the focus and reopens the session, or hands the choice to ChooseProjectAsync, and then
 * reports the resulting focus.
 */
using System.ComponentModel;
using System.Linq;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Zaltavik.Core.Storage;

namespace Zaltavik.Mcp.Tools;

[McpServerToolType]
public sealed class WorkspaceTools
{
    // Always true: this server can create and edit items (the settings decide how much).
    public const bool WriteToolsAvailable = true;

    private readonly McpContext _context;

    public WorkspaceTools(McpContext context) => _context = context;

    [McpServerTool(Name = "get_workspace", ReadOnly = true), Description(
        "Shows the workspace in use, the projects and focus, and what this server is allowed to do. Works even when the server is switched off.")]
    public async Task<string> GetWorkspace(CancellationToken cancellationToken = default)
    {
        var session = await _context.OpenAsync(cancellationToken);
        var ws = session.Workspace;
        var tag = session.WriteTag;
        // allowed reflects only whether the session carries a refusal; the create and edit entries
        // also show whether a write tag exists.
        var state = new
        {
            allowed = session.Refusal == null,
            workspaceAllowed = session.WorkspaceAllowed,
            notesCreate = Permission(ws.McpAllowCreate, tag),
            editNotes = Permission(ws.McpAllowEdit, tag),
            writeTag = tag,
            tagSupport = true,
        };
        // A refused session returns just the state and the refusal notice, before any area
        // services are required or indexes built.
        if (session.Refusal is not null)
        {
            return ToolOutput.Json(new
            {
                workspace = session.WorkspaceName,
                state,
                notice = session.Refusal,
            });
        }

        var services = session.Require();
        // The index is built if needed before the note count below reads it.
        await services.EnsureIndexAsync(cancellationToken);
        var folders = await services.Folders.ListAsync(cancellationToken);
        // The raw tree, not the scope.
        var visibleFolders = folders.Count(f => McpPathGuard.IsAllowedRelativePath(f) && !McpPathGuard.HasReparsePoint(services.Resolver.Root, f));
        // A note counts when it has a relative path that the path guard allows.
        var notes = services.Index.Notes.Count(n => n.Note.RelativePath is { } p && McpPathGuard.IsAllowedRelativePath(p));
        var focusedServices = session.TryGetProject();
        int? projectNotes = null;
        List<object>? projectFolders = null;
        if (focusedServices is not null)
        {
            // How each folder is used, from the project info.
            var info = await focusedServices.ReadProjectInfoAsync(cancellationToken);
            var scope = focusedServices.Narrowing;
            var all = await focusedServices.Folders.ListAsync(cancellationToken);
            // Project folders pass the same path and reparse-point checks as workspace folders
            // and, when a scope is set, must lie within it; each is labelled with the top folder,
            // subfolder and type taken from the project info.
            projectFolders = all.Where(f => McpPathGuard.IsAllowedRelativePath(f) && !McpPathGuard.HasReparsePoint(focusedServices.Resolver.Root, f)
                    && (scope is null || scope.AllowsFolder(f)))
                .Select(f =>
                {
                    var (top, sub, type) = DocumentKindInput.OfFolder(info, f);
                    return (object)new { path = f, topFolder = top, type, subfolder = sub };
                }).ToList();
            // The project index is ensured before counting documents, which are also limited to
            // the focus scope when one is set.
            await focusedServices.EnsureIndexAsync(cancellationToken);
            projectNotes = focusedServices.Index.Notes.Count(n => n.Note.RelativePath is { } p && McpPathGuard.IsAllowedRelativePath(p)
                    && (scope is null || scope.AllowsDocument(p)));
        }

        return ToolOutput.Json(new
        {
            workspace = session.WorkspaceName,
            state,
            notes,
            folders = visibleFolders,
            projects = session.Projects,
            focus = new
            {
                mode = session.Focus.Mode,
                project = session.Focus.Project,
                path = session.Focus.Scope?.Path,
                kind = session.Focus.Scope is null ? null : session.Focus.Scope.IsDocument ? "document" : "folder",
                scope = session.Focus.Scope?.Describe(),
                documents = projectNotes,
                projectFolders,
                notice = session.Focus.Notice,
                guidance = session.Focus.Locked ? "The focus is locked in Zaltavik; only the user can change it." : "No focus is locked: choose the project with focus_project (ask the user if it is unclear).",
            },
        });
    }

    [McpServerTool(Name = "focus_project", ReadOnly = false, Destructive = false, Idempotent = true), Description(
        "Chooses the project whose documents area=projects works on (get_workspace lists the projects); an empty project clears the choice. " +
        "Fails when the user locked the focus in Zaltavik: only the user can change it then. " +
        "create=true first makes the project when there is none of that name: only when the user asked for a new project, and only if the user allowed creating items.")]
    public async Task<string> FocusProject(
        [Description("Project name as listed by get_workspace. Empty to clear the choice.")] string? project = null,
        [Description("true: make the project if it does not exist yet (only when the user asked for it).")] bool create = false,
        CancellationToken cancellationToken = default)
    {
        var session = await _context.OpenAsync(cancellationToken);
        var name = project?.Trim();
        var created = false;
        // A locked focus makes nothing: ChooseProjectAsync refuses it below with its own words.
        if (create && !session.Focus.Locked && !string.IsNullOrEmpty(name)
            && !session.Projects.Contains(name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Require is called only on the create path, to get the root under which the projects'
            // folder paths are built.
            var root = session.Require().Root;
            // Creating needs both the create permission and a write tag, matching the "off (no tag
            // set)" state that get_workspace reports.
            if (!session.Workspace.McpAllowCreate || session.WriteTag is null)
                throw new McpException("Creating is switched off (or no tag is set), so no project was made. The user can allow it in Zaltavik settings (MCP server).");
            if (!McpProjects.IsValidName(name))
                throw new McpException("A project name must be one folder name: no slashes, no leading dot and no characters the file system refuses.");
            var paths = new RootFolderPaths();
            paths.Set(root);
            try
            {
                // Through the projects' folder service, so the project gets its information file
                // like one made in Zaltavik.
                await new NoteFolderService(AreaPathResolver.ForProjects(paths), new FolderTemplateAssignments(paths), "projects")
                    .CreateAsync(name, cancellationToken);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                throw new McpException($"The project '{name}' could not be made (file access problem or a name the file system refuses).");
            }
            // After creating, the new project becomes the focus and the session is reopened so the
            // response shows it; ChooseProjectAsync is not called on this path.
            _context.SetFreeProject(name);
            _context.Audit.Write("focus_project", session.WorkspaceName, "projects/" + name);
            session = await _context.OpenAsync(cancellationToken);
            created = true;
        }
        else
        {
            // Otherwise, including when the name already exists, create is false or the focus is
            // locked, ChooseProjectAsync decides, and an empty project clears the choice.
            session = await _context.ChooseProjectAsync(project, cancellationToken);
        }

        return ToolOutput.Json(new
        {
            project = session.Focus.Project,
            mode = session.Focus.Mode,
            created,
            projects = session.Projects,
            notice = session.Focus.Notice,
        });
    }

    /// <summary>
    /// e.g. allowed with no tag gives "off (no tag set)", allowed with a tag gives "on", and not
    /// allowed gives "off" whatever the tag.
    /// </summary>
    private static string Permission(bool allowed, string? tag) => allowed ? (tag is null ? "off (no tag set)" : "on") : "off";

}
