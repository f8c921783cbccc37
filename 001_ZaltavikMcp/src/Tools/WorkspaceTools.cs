using System.ComponentModel;
using System.Linq;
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
        // Built before the refusal check, so the permission state is reported even when the server
        // refuses the session.
        var state = new
        {
            allowed = session.Refusal == null,
            workspaceAllowed = session.WorkspaceAllowed,
            notesCreate = Permission(ws.McpAllowCreate, tag),
            editNotes = Permission(ws.McpAllowEdit, tag),
            writeTag = tag,
            tagSupport = true,
        };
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
        await services.EnsureIndexAsync(cancellationToken);
        var folders = await services.Folders.ListAsync(cancellationToken);
        // The raw tree, not the scope.
        var visibleFolders = folders.Count(f => McpPathGuard.IsAllowedRelativePath(f) && !McpPathGuard.HasReparsePoint(services.Resolver.Root, f));
        // The note count uses the same path rule but no reparse-point check, so it can differ from
        // how the folders are filtered.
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
            // Project folders are further limited to the focus scope when one is set; with no
            // scope every allowed folder is listed.
            projectFolders = all.Where(f => McpPathGuard.IsAllowedRelativePath(f) && !McpPathGuard.HasReparsePoint(focusedServices.Resolver.Root, f)
                    && (scope is null || scope.AllowsFolder(f)))
                .Select(f =>
                {
                    var (top, sub, type) = DocumentKindInput.OfFolder(info, f);
                    return (object)new { path = f, topFolder = top, type, subfolder = sub };
                }).ToList();
            await focusedServices.EnsureIndexAsync(cancellationToken);
            // The index is built before counting, and documents are limited by the same scope as
            // folders, so both figures describe one view.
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

    /// <summary>
    /// Allowing a write action still reports off when no write tag is set, since create and edit
    /// both need that tag.
    /// </summary>
    private static string Permission(bool allowed, string? tag) => allowed ? (tag is null ? "off (no tag set)" : "on") : "off";

}
