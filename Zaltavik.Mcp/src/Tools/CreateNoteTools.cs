using System.ComponentModel;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.Mcp.Tools;

/// <summary>
/// MCP tools that create a note from a template and read the template create_item would use. Both
/// resolve area, kind and folder through the same steps so get_template describes what create_item
/// would do.
/// </summary>
[McpServerToolType]
public sealed class CreateNoteTools
{
    readonly McpContext _context;

    public CreateNoteTools(McpContext context) => _context = context;

    [McpServerTool(Name = "create_item", ReadOnly = false, Destructive = false, Idempotent = false),
     Description("Saves a new item: a snippet (reusable code or text, area=snippets) or a working document in the focused project " +
                 "(area=projects). Needs the user's permission in Zaltavik settings. Made from a template (the folder's default or " +
                 "the one you name), gets the settings' tag, never replaces an existing one. The folder must already exist. If the " +
                 "user named none, ask which folder to use (list_folders). Call get_template first (same kind, folder or template) " +
                 "and read it: if it is structured, write the whole document following it and set complete=true, otherwise your text " +
                 "lands after the empty template. Secrets (passwords, keys, tokens, connection strings with a password) are refused.")]
    public async Task<string> CreateNote(
        [Description("Title.")] string title,
        [Description("Text: a fenced code block for code, plain text otherwise. Variables are written {{name}}; they stay as written until render_item. " +
                     "Link another item with [Title](path.md), the path relative to the folder of THIS document (same folder: other.md; sibling folder: ../other-folder/other.md), taken from the path field of search_items/get_item, never invented; spaces in it are written %20. " +
                     "Task lists set the progress field if the template has one. If the template has no {{content}} place, the text goes after its body.")] string content,
        [Description("Existing folder, e.g. SQL/MSSQL. Omit if the user did not say. Project documents need a folder inside the project (or kind): never the project itself.")] string? folder = null,
        [Description("Template name or file name (list_templates). Omit for the folder's default.")] string? template = null,
        [Description("Extra tags about the content. The access tag from the user's settings is reserved: the server adds it itself, so never add it (or invent a tag meant to mark AI access); it is ignored if given.")] string[]? tags = null,
        [Description("Values for fields the template defines, e.g. {\"status\": \"Active\", \"deadline\": \"2026-12-31\"}. Choice fields accept only their options, dates are yyyy-MM-dd; progress cannot be set.")] Dictionary<string, string>? fields = null,
        [Description("Always required. snippets: code, queries, scripts, text to reuse and paste. projects: analyses, plans, decisions, summaries and other working documents, in the focused project (focus_project). " +
                     "If unsure where it belongs or which project, ask the user.")] string? area = null,
        [Description("Project documents only: note, analysis, specification, plan, decision or summary. Saves in that kind's folder with its template, so leave folder out (a subfolder is allowed). Fails if the project does not use the kind. " +
                     "Implies area=projects.")] string? kind = null,
        [Description("true: content is the complete body written by you from the template (get_template), not put into its {{content}} place; {{title}}, {{now}}, {{date}}, {{folder}} and {{progress}} are still filled in. Use when get_template says structured is true; leave out for a template that is only {{content}} or has a {{content}} place. " +
                     "A structured template without a {{content}} place refuses the call when this is left out; false then appends the text after the empty template.")] bool? complete = null,
        CancellationToken cancellationToken = default)
    {
        // The session is opened per call; Require returns the snippets services, needed even for a
        // project document as the other area for folder hints.
        var session = await _context.OpenAsync(cancellationToken);
        var snippets = session.Require();
        var ws = session.Workspace;
        var kind_ = DocumentKindInput.Parse(kind);
        // A kind with no area implies projects; an explicit area still wins, so area=snippets with
        // a kind fails in RequireProject below.
        bool inProjects = McpSession.ParseArea(area) == "projects" || (kind_ is not null && string.IsNullOrWhiteSpace(area));
        // Without a kind the area must be given, so the model cannot default into an area by
        // silence.
        if (kind_ is null)
            session.RequireAreaGiven(area, evenWithoutFocus: false);
        // RequireProject fails when no project is focused, so a project document never lands in
        // snippets.
        var services = inProjects ? session.RequireProject() : snippets;
        if (kind_ is not null)
            DocumentKindInput.RequireProject(services);

        // Permission and the tag are checked before any input is validated, so a switched-off
        // server refuses without looking at the content.
        if (!ws.McpAllowCreate)
            throw new McpException("Creating items is switched off. The user can allow it in Zaltavik settings (MCP server).");
        var tag = session.WriteTag ?? throw new McpException(
            "Creating items needs a tag, and none is set. The user can set it in Zaltavik settings (MCP server).");

        // ValidateTitle returns the normalised title, which is used from here on, including for
        // the secret check.
        title = NoteInput.ValidateTitle(title);
        NoteInput.ValidateText(content, startsTheNote: true);
        // Spaces are encoded before the secret check so the check sees the text as it will be
        // saved.
        content = NoteInput.EncodeLinkSpaces(content);
        // the configured tag is reserved: always added below, whatever the client sent
        var extraTags = NoteInput.ValidateTags(tags).Where(t => !string.Equals(t, tag, StringComparison.CurrentCultureIgnoreCase)).ToList();

        // refuse secrets before anything is written: title, content, extra tags
        var secret = SecretCheck.Check(title, content, string.Join('\n', extraTags));
        // A refusal here happens before the template is loaded or any note object exists.
        if (secret is not null) throw new McpException(secret);

        // Project info is read for snippets too; ScopeDefaultFolder returns early when there is no
        // narrowing.
        var info = await services.ReadProjectInfoAsync(cancellationToken);
        // The narrowing default runs before KindFolder, so a focused subfolder of the kind's
        // folder survives KindFolder's containment check.
        folder = ScopeDefaultFolder(services, info, kind_, folder);
        if (kind_ is { } kind2)
        {
            // With a kind, the folder becomes the kind's folder or a folder inside it; any other
            // folder is refused.
            folder = KindFolder(info, kind2, folder);
        }
        // An empty folder in projects would be the project root, which ResolveProjectFolderAsync
        // accepts, so the root is refused here with the project name.
        if (inProjects && McpPathGuard.NormalizeFolderPath(folder).Length == 0)
            throw new McpException(
                $"A document cannot be created directly in the project '{services.Project}'. Give kind (note, analysis, plan...) to save it in that " +
                "kind's folder, or folder (see list_folders with area=projects).");
        // Each resolver gets the other area's services so a missing folder can be reported as
        // existing in the other area.
        var folderPath = inProjects ? await ResolveProjectFolderAsync(services, folder, snippets, cancellationToken) : await ResolveFolderAsync(services, folder, session.TryGetProject(), cancellationToken);
        // Template lookup uses the resolved folder, so the folder default follows the same path as
        // get_template.
        var noteTemplate = await LoadTemplateAsync(services, template, folderPath, cancellationToken);
        // Only an omitted complete is refused; complete=false still appends the text after the
        // empty template.
        if (complete is null && noteTemplate.IsStructured() && !HasContentPlace(noteTemplate))
            throw new McpException(
                $"The template '{noteTemplate.Name}' is structured and has no {{{{content}}}} place. Nothing was saved. " +
                "Call get_template, write the whole document following its headings and call create_item again with complete=true " +
                "(complete=false only appends the text after the empty template).");
        // The note exists only in memory until SaveAsync; every refusal before it leaves nothing
        // on disk.
        Note note;
        if (complete == true)
        {
            // the text is the whole body: the template provides variables, tags and date helpers only
            var wholeTemplate = new NoteTemplate
            {
                FileName = noteTemplate.FileName, Name = noteTemplate.Name, Fields = noteTemplate.Fields,
                DefaultField = noteTemplate.DefaultField, Content = content.TrimEnd() + "\n"
            };
            // No content value is passed because the body already holds the text; TrimEnd plus one
            // newline gives a single trailing newline.
            note = services.Templates.CreateNote(wholeTemplate, title, folderPath, null);
        }
        else
        {
            // WithContentPlace guarantees a {{content}} place, so the text is never dropped when
            // the template lacks one.
            note = services.Templates.CreateNote(WithContentPlace(noteTemplate), title, folderPath, content);
        }

        // fields after the note exists, then their values are checked for secrets too
        var resolvedFields = NoteFieldInput.Validate(note, fields);
        // Field values are checked after Validate so values resolved from the template's options
        // are checked as well as raw input.
        var secret2 = SecretCheck.Check(string.Join('\n', resolvedFields.Select(f => f.Value?.ToString())));
        // A refusal here still happens before saving; the in-memory note is discarded.
        if (secret2 is not null) throw new McpException(secret2);
        // Fields are applied only after every value passed the secret check.
        NoteFieldInput.Apply(note, resolvedFields);

        // the configured tag first, then any extra tag
        foreach (var t in new[] { tag }.Concat(extraTags))
            if (!note.Tags.Contains(t, StringComparer.CurrentCultureIgnoreCase))
                note.Tags.Add(t);

        // overwriteExternalChanges: false keeps a file changed elsewhere untouched; only file access
        // errors are turned into a tool message, other exceptions pass through.
        try { await services.Repository.SaveAsync(note, overwriteExternalChanges: false, cancellationToken); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new McpException("The item could not be saved (file access problem). Nothing was saved."); }
        // The index and audit are updated only after a successful save, so a failed save leaves
        // neither changed.
        services.Index.Update(note);
        _context.Audit.Write("create_item", session.WorkspaceName, UpdateNoteTools.LoggedPath(services, note.RelativePath));

        // kind and status are given only for project documents; for snippets they are null.
        return ToolOutput.Json(new
        {
            created = true,
            name = note.RelativePath,
            area = services.Area,
            project = services.Project,
            folder = note.FolderPath,
            kind = services.IsProject ? DocumentKindInput.KeyOf(info, note.RelativePath) : null,
            template = noteTemplate.Name,
            tags = note.Tags,
            status = services.IsProject ? NoteStatus.Key(NoteStatus.Get(note)) : null
        });
    }

    /// <summary>
    /// While the project is narrowed to a folder, a new item defaults into it: a FOLDER focus is
    /// the area and takes precedence over a kind; a KIND focus is a standing filter, so a kind
    /// inside that kind's folder (its own subfolder included) takes precedence over it. An
    /// explicit folder from the client always takes precedence.
    /// </summary>
    static string? ScopeDefaultFolder(NoteServices services, ProjectInfo info, DocumentKind? kind, string? folder)
    {
        // A document narrowing is ignored; only a folder or kind narrowing supplies a default
        // folder.
        var scope = services.Narrowing;
        if (scope is null || scope.IsDocument) return folder;
        if (!string.IsNullOrWhiteSpace(folder)) return folder;
        if (kind is { } k)
        {
            // FolderOf throws when the kind is off in the project, even while narrowed elsewhere.
            var folderPath = DocumentKindInput.FolderOf(info, k);
            // Example: kind folder Plans and narrowing Plans/Q1 gives Plans/Q1; narrowing Notes
            // leaves the folder null, so KindFolder picks Plans.
            return scope.Path.Equals(folderPath, StringComparison.OrdinalIgnoreCase) ||
                   scope.Path.StartsWith(folderPath + "/", StringComparison.OrdinalIgnoreCase)
                ? scope.Path
                : folder;
        }
        // No kind and no folder: the narrowed path itself becomes the folder.
        return scope.Path;
    }

    /// <summary>
    /// Returns the kind's folder, or the requested folder when it is that folder or below it;
    /// anything else is refused.
    /// </summary>
    static string KindFolder(ProjectInfo info, DocumentKind kind, string? requested)
    {
        var folder = DocumentKindInput.FolderOf(info, kind);
        var chosen = McpPathGuard.NormalizeFolderPath(requested);
        if (chosen.Length == 0) return folder;
        // The "/" suffix keeps a sibling such as Plans2 from passing as inside Plans.
        if (chosen.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
            chosen.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase))
            return chosen;
        throw new McpException(
            $"The folder '{chosen}' is not a folder of the kind '{DocumentKinds.Key(kind)}' (its folder is '{folder}'). " +
            "Leave folder out to save in the kind's folder, or leave kind out to save in the folder you named.");
    }

    /// <summary>
    /// Resolves the folder of a NEW document. A new document must land inside a folder that
    /// already exists; folders are never created here. Root is never a folder of a document.
    /// </summary>
    static async Task<string> ResolveFolderAsync(NoteServices services, string? requested, NoteServices? other, CancellationToken cancellationToken)
    {
        var folder = McpPathGuard.NormalizeFolderPath(requested);
        if (folder.Length == 0)
            throw new McpException(
                "No folder was given. Ask the user which folder to save in (use list_folders). Notes are never saved at the top level.");
        string full;
        // ResolveFolder throws ArgumentException for a path outside the area root; it becomes a
        // tool message without the path.
        try { full = services.Resolver.ResolveFolder(folder); }
        catch (ArgumentException) { throw new McpException("Path is not allowed. Only folders inside the snippets folder are available; the vault is never accessible."); }
        // A folder reached through a reparse point is reported as missing, like one that does not
        // exist.
        if (!Directory.Exists(full) || McpPathGuard.HasReparsePoint(services.Resolver.Root, folder))
        {
            var match = await SimilarFoldersAsync(services, folder, cancellationToken);
            var where = OtherAreaHint(other, folder)
                        ?? (match.Count == 0
                            ? " Use list_folders to see the folders."
                            : " Similar folders: " + string.Join(", ", match) + ".");
            throw new McpException(
                $"The folder '{folder}' does not exist, and folders are never created. Tell the user." + where);
        }
        return folder;
    }

    /// <summary>
    /// The same check for a project document; an empty path is the project root itself (the
    /// caller rejects a root document separately, citing the project name).
    /// </summary>
    static async Task<string> ResolveProjectFolderAsync(NoteServices services, string? requested, NoteServices? other, CancellationToken cancellationToken)
    {
        var folder = McpPathGuard.NormalizeFolderPath(requested);
        // An empty path is returned as the project root; CreateNote refuses it, while get_template
        // uses it for the root's default template.
        if (folder.Length == 0) return folder;
        string full;
        try { full = services.Resolver.ResolveFolder(folder); }
        catch (ArgumentException) { throw new McpException("Path is not allowed. Only folders inside the focused project are available."); }
        // Same rule as for snippets: a missing folder or a reparse point is refused and nothing is
        // created.
        if (!Directory.Exists(full) || McpPathGuard.HasReparsePoint(services.Resolver.Root, folder))
        {
            var match = await SimilarFoldersAsync(services, folder, cancellationToken);
            var where = OtherAreaHint(other, folder)
                        ?? (match.Count == 0
                            ? " Use list_folders (area=projects) to see the folders."
                            : " Similar folders: " + string.Join(", ", match) + ".");
            throw new McpException($"The folder '{folder}' does not exist in the project '{services.Project}'. Use create_folder (area=projects) to add it, or tell the user." + where);
        }
        return folder;
    }

    [McpServerTool(Name = "get_template", ReadOnly = true),
     Description("Reads a template: its text, fields and structured (true when it is more than just {{content}}). Omit template to get the one create_item would use (same folder, area, kind). " +
                 "If structured, write the whole document following it and save with create_item complete=true; otherwise send only the text.")]
    public async Task<string> GetTemplate(
        [Description("Template name or file name (list_templates). Omit for the one create_item would use.")] string? template = null,
        [Description("Existing folder the document would go in; decides the default template.")] string? folder = null,
        [Description("snippets or projects, as in create_item.")] string? area = null,
        [Description("Project documents only: note, analysis, specification, plan, decision or summary. Implies area=projects.")] string? kind = null,
        CancellationToken cancellationToken = default)
    {
        var session = await _context.OpenAsync(cancellationToken);
        var snippets = session.Require();
        var kind_ = DocumentKindInput.Parse(kind);
        bool inProjects = McpSession.ParseArea(area) == "projects" || (kind_ is not null && string.IsNullOrWhiteSpace(area));
        if (kind_ is null)
            session.RequireAreaGiven(area, evenWithoutFocus: false);
        var services = inProjects ? session.RequireProject() : snippets;
        string folderPath;
        // Only a named template without folder or kind skips folder resolution, so a template can
        // be read without picking a folder.
        if (!string.IsNullOrWhiteSpace(template) && string.IsNullOrWhiteSpace(folder) && kind_ is null)
        {
            folderPath = string.Empty;
        }
        else
        {
            if (kind_ is not null) DocumentKindInput.RequireProject(services);
            // Project info is read only in projects; the null-forgiving uses below run only when
            // inProjects, since a kind implies projects or fails in RequireProject.
            var info = inProjects ? await services.ReadProjectInfoAsync(cancellationToken) : null;
            if (inProjects) folder = ScopeDefaultFolder(services, info!, kind_, folder);
            if (kind_ is { } k) folder = KindFolder(info!, k, folder);
            folderPath = inProjects ? await ResolveProjectFolderAsync(services, folder, snippets, cancellationToken) : await ResolveFolderAsync(services, folder, session.TryGetProject(), cancellationToken);
        }
        var noteTemplate = await LoadTemplateAsync(services, template, folderPath, cancellationToken);
        return ToolOutput.Json(new
        {
            name = noteTemplate.Name,
            file = noteTemplate.FileName,
            structured = noteTemplate.IsStructured(),
            content = noteTemplate.Content,
            fields = TemplateTools.DescribeFields(noteTemplate),
            builtins = TemplateTools.PlaceholdersUsed(noteTemplate)
        });
    }

    /// <summary>
    /// A folder that exists in the other area means the other area was meant: saying so beats
    /// a bare "does not exist". Never opens or creates anything in the other area.
    /// </summary>
    static string? OtherAreaHint(NoteServices? other, string folder)
    {
        // No other area, for instance no focused project, gives no hint.
        if (other is null) return null;
        try
        {
            // The other area is only queried, never opened or changed; a path it refuses gives no
            // hint.
            if (!Directory.Exists(other.Resolver.ResolveFolder(folder)) ||
                McpPathGuard.HasReparsePoint(other.Resolver.Root, folder))
                return null;
        }
        catch (ArgumentException) { return null; }
        return other.IsProject
            ? $" The folder does not exist in snippets, but exists in the project '{other.Project}': use area=projects."
            : " The folder does not exist in the project, but exists in snippets: use area=snippets.";
    }

    /// <summary>True when the template has a place for generated content: {{content}} in the body or in a fixed field value.</summary>
    static bool HasContentPlace(NoteTemplate template) =>
        template.Content.Contains("{{content}}", StringComparison.Ordinal) ||
        template.Fields.Values.Any(v => v?.ToString()?.Contains("{{content}}", StringComparison.Ordinal) == true);

    /// <summary>
    /// The body with an explicit {{content}} place appended when the template has none, so the
    /// content goes after the template's own body.
    /// </summary>
    static NoteTemplate WithContentPlace(NoteTemplate template)
    {
        // A template that already has a place, in its body or a field, is returned unchanged.
        if (HasContentPlace(template)) return template;
        return new NoteTemplate
        {
            FileName = template.FileName, Name = template.Name, Fields = template.Fields,
            DefaultField = template.DefaultField,
            Content = template.Content.TrimEnd() + "\n\n{{content}}\n"
        };
    }

    /// <summary>
    /// A named template is matched by display name (culture, case-insensitive), then file name,
    /// then file name without extension; the first match wins.
    /// </summary>
    static async Task<NoteTemplate> LoadTemplateAsync(NoteServices services, string? requested, string? folder, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(requested))
        {
            // Without a name the folder's default template is used, keyed by the services for that
            // folder.
            var (path, kind) = services.TemplateKey(folder);
            return await services.Templates.GetForFolderAsync(path, kind, cancellationToken);
        }
        var list = (await services.Templates.ListAsync(cancellationToken)).Templates;
        var wanted = requested.Trim();
        var template =
            list.FirstOrDefault(t => t.Name.Equals(wanted, StringComparison.CurrentCultureIgnoreCase)) ??
            list.FirstOrDefault(t => t.FileName.Equals(wanted, StringComparison.OrdinalIgnoreCase)) ??
            list.FirstOrDefault(t => Path.GetFileNameWithoutExtension(t.FileName).Equals(wanted, StringComparison.OrdinalIgnoreCase));
        // The refusal lists every template name so the model can ask the user.
        return template ?? throw new McpException(
            $"There is no template '{wanted}'. Available: {string.Join(", ", list.Select(t => t.Name))}. Ask the user which one to use.");
    }

    /// <summary>
    /// Suggests at most five folders, closest first, by edit distance of the last segment or by
    /// containment either way.
    /// </summary>
    static async Task<List<string>> SimilarFoldersAsync(NoteServices services, string wanted, CancellationToken cancellationToken)
    {
        // Only the last segment is compared; for wanted SQL/MSSQL it is MSSQL.
        var last = wanted.Split('/')[^1];
        var all = (await services.Folders.ListAsync(cancellationToken))
            .Where(McpPathGuard.IsAllowedRelativePath)
            .Where(f => !McpPathGuard.HasReparsePoint(services.Resolver.Root, f))
            .Select(f => (Path: f, Distance: Distance(f.Split('/')[^1], last)))
            .Where(x => x.Distance <= Math.Max(2, last.Length / 3)
                        || x.Path.Contains(wanted, StringComparison.OrdinalIgnoreCase)
                        || wanted.Contains(x.Path, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Distance)
            .Take(5)
            .Select(x => x.Path)
            .ToList();
        return all;
    }

    /// <summary>
    /// Levenshtein distance, case-insensitive, keeping only the previous row:
    /// Distance("kitten","sitting") is 3.
    /// </summary>
    static int Distance(string a, string b)
    {
        a = a.ToLowerInvariant();
        b = b.ToLowerInvariant();
        // Row zero is the cost of building the first j characters of b from an empty prefix: j
        // inserts.
        var previous = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var current = new int[b.Length + 1];
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            previous = current;
        }
        return previous[b.Length];
    }
}
