using System.ComponentModel;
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
        await services.EnsureIndexAsync(cancellationToken);
        var root = services.Resolver.Root;
        // Counts come from the index, so it is built first; vault notes and notes without a
        // relative path are left out, and folder paths are grouped ignoring case to match the
        // lookups below.
        var counts = services.Index.Notes.Select(n => n.Note)
            .Where(n => !n.IsVault && n.RelativePath is not null)
            .GroupBy(n => n.FolderPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Inside a narrowed project only the folders the focus allows are listed, and the top level
        // is left out.
        var scope = services.Narrowing;
        var paths = new List<string>();
        // The empty top-level path is listed only when no focus narrows the project.
        if (scope is null)
            paths.Add(string.Empty);
        // Folders with a disallowed path or a reparse point on the way are dropped even without a
        // focus, so the listing never names a place a later read would refuse.
        paths.AddRange((await services.Folders.ListAsync(cancellationToken))
            .Where(f => McpPathGuard.IsAllowedRelativePath(f)
                && !McpPathGuard.HasReparsePoint(root, f)
                && (scope is null || scope.AllowsFolder(f))));

        var info = await services.ReadProjectInfoAsync(cancellationToken);
        var folders = new List<object>();
        foreach (var path in paths)
        {
            var (template, templateFolder) = services.TemplateKey(path);
            var resolvedTemplate = await services.Templates.GetForFolderAsync(template, templateFolder, cancellationToken);
            var (kind, folderTask, orderBy) = DocumentKindInput.OfFolder(info, path);
            // A folder with no items directly in it reports 0, since GetValueOrDefault yields the
            // default for a missing key.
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
}
