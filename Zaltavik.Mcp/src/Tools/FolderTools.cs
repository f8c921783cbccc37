/*
 * Exposes two MCP tools over one area's folder tree: one lists folders with their direct item
 * counts, templates and document kinds, and the other creates a folder. Both open a session
 * through the shared McpContext and pick the area's services from the area argument. Listing makes
 * sure the index is ready first, because the counts are read from it. Creation checks the settings
 * permission and the write tag before it touches the file system, and it writes an audit entry
 * only after the folder exists.
 */
using System.ComponentModel;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;

namespace Zaltavik.Mcp.Tools;

// Lets the model see the folder tree first, so it can answer "where does this go?" and name folders
// before creating one, instead of creating a new folder for every loosely related note.
[McpServerToolType]
public sealed class FolderTools
{
    private readonly McpContext _context;

    public FolderTools(McpContext context) => _context = context;

    [McpServerTool(Name = "list_folders", ReadOnly = true)]
    [Description("Lists folders with the number of items directly in each and the template new ones get. The top level has an empty path. area=projects lists the focused project's folders.")]
    public async Task<string> ListFolders(
        [Description("Required: snippets or projects.")] string? area = null,
        CancellationToken cancellationToken = default)
    {
        var services = (await _context.OpenAsync(cancellationToken)).RequireArea(area);
        // The counts below come from Index.Notes, so the index has to be ready before it is read.
        await services.EnsureIndexAsync(cancellationToken);
        var root = services.Resolver.Root;
        // The notes are grouped by their exact folder path, ignoring case, so a folder counts only
        // the items directly inside it. For example, two notes whose FolderPath values differ only
        // in case fall under one key with a count of 2. Vault notes and notes without a relative
        // path are left out.
        var counts = services.Index.Notes.Select(n => n.Note)
            .Where(n => !n.IsVault && n.RelativePath is not null)
            .GroupBy(n => n.FolderPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Inside a narrowed project only the folders the focus allows are listed, and the top level
        // is left out.
        var scope = services.Narrowing;
        var paths = new List<string>();
        // The empty path stands for the top level, and it is added only when no focus narrows the
        // project.
        if (scope is null)
            paths.Add(string.Empty);
        // Each folder must pass the path rules and cross no reparse point, and while a focus is
        // set it must also fall inside that focus.
        paths.AddRange((await services.Folders.ListAsync(cancellationToken))
            .Where(f => McpPathGuard.IsAllowedRelativePath(f)
                && !McpPathGuard.HasReparsePoint(root, f)
                && (scope is null || scope.AllowsFolder(f))));

        var info = await services.ReadProjectInfoAsync(cancellationToken);
        var folders = new List<object>();
        foreach (var path in paths)
        {
            // The template is resolved once for each folder. The top level goes through the same
            // lookup with its empty path.
            var (template, templateFolder) = services.TemplateKey(path);
            var resolvedTemplate = await services.Templates.GetForFolderAsync(template, templateFolder, cancellationToken);
            var (kind, folderTask, orderBy) = DocumentKindInput.OfFolder(info, path);
            // A folder that has no notes has no key in counts, so GetValueOrDefault reports 0 for
            // it.
            folders.Add(new { path, itemCount = counts.GetValueOrDefault(path), template = resolvedTemplate.Name, kind, orderBy, folderTask });
        }

        return ToolOutput.Json(new
        {
            area = services.Area,
            project = services.Project,
            focus = scope?.Path,
            focusNote = scope is null ? null
                : scope.IsDocument
                    ? $"The focus is narrowed to the single document '{scope.Path}': there are no folders to list. Folders can still be created elsewhere in the project (create_folder)."
                    : $"Only the narrowed focus ({scope.Path}) and the folders below it are listed; the rest of the project cannot be read. Folders can still be created elsewhere in the project (create_folder).",
            folders
        });
    }

    [McpServerTool(Name = "create_folder", ReadOnly = false, Destructive = false, Idempotent = false)]
    [Description("Adds a folder to the snippets (area=snippets) or to the focused project (area=projects), also outside a narrowed focus. Needs the user's permission to create items in Zaltavik settings. " +
                 "Look at list_folders first: add a folder only when none fits, never a duplicate. Missing parent folders are made too.")]
    public async Task<string> CreateFolder(
        [Description("Path of the new folder, e.g. SQL/MSSQL.")] string folder,
        [Description("Required: snippets or projects.")] string? area = null,
        CancellationToken cancellationToken = default)
    {
        var session = await _context.OpenAsync(cancellationToken);
        var services = session.RequireArea(area);
        // Both settings checks come before the path is read, so when creating is switched off the
        // call is refused even if no path was given.
        if (!session.Workspace.McpAllowCreate)
            throw new McpException("Creating items is switched off. The user can allow it in Zaltavik settings (MCP server).");
        if (session.WriteTag is null)
            throw new McpException("Creating items needs a tag, and none is set. The user can set it in Zaltavik settings (MCP server).");
        var path = McpPathGuard.NormalizeFolderPath(folder);
        // This catches input that is empty once normalized, as opposed to a path that is not
        // allowed.
        if (path.Length == 0)
            throw new McpException("No folder was given. Name the new folder, e.g. SQL/MSSQL.");
        // A link on the way could lead outside the area, so such a path is refused like any other.
        if (McpPathGuard.HasReparsePoint(services.Resolver.Root, path))
            throw new McpException("Path is not allowed. Only folders inside the area are available; the vault is never accessible.");
        try
        {
            await services.Folders.CreateAsync(path, cancellationToken);
        }
        catch (ArgumentException)
        {
            // An ArgumentException from CreateAsync is reported with the same refusal as a reparse
            // point, so the model gets one message for both.
            throw new McpException("Path is not allowed. Only folders inside the area are available; the vault is never accessible.");
        }
        catch (IOException) when (Directory.Exists(services.Resolver.ResolveFolder(path)))
        {
            // This filter must stay ahead of the general IOException catch. An I/O failure is
            // reported as a duplicate only when the folder is really there afterwards; any other
            // failure goes on to the generic message.
            throw new McpException($"The folder '{path}' already exists. Use it (list_folders shows the folders).");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new McpException("The folder could not be created (file access problem).");
        }
        // The audit entry is written only when the create succeeded, because every failure above
        // throws before reaching this line.
        _context.Audit.Write("create_folder", session.WorkspaceName, UpdateNoteTools.LoggedPath(services, path));
        return ToolOutput.Json(new { created = true, folder = path, area = services.Area, project = services.Project });
    }
}
