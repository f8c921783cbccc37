using System.Globalization;
using System.Text;

namespace Zaltavik.Core.Storage;

/// <summary>
/// Owns the user's root folder: checks that a path exists and ensures the fixed
/// folder structure, the workspace file and the initial templates.
/// </summary>
public sealed class RootFolderService : IRootFolderService
{
    /// <summary>The notes collection folder (.md documents).</summary>
    public const string NotesFolder = "snippets";

    /// <summary>The secure notes collection folder (encrypted .enc).</summary>
    public const string VaultFolder = "vault";

    /// <summary>The projects folder (project areas of the same structure).</summary>
    public const string ProjectsFolder = "projects";

    /// <summary>The clipboard inbox folder (incoming clipboard conversions).</summary>
    public const string ClipboardFolder = "clipboard";

    /// <summary>The templates folder (.md templates stamped into new notes).</summary>
    public const string TemplatesFolder = "templates";

    /// <summary>The workspace metadata folder (marks a root folder as a workspace).</summary>
    public const string MetaFolder = ".zaltavik";

    /// <summary>The workspace file name (written once, when missing).</summary>
    public const string WorkspaceFileName = ".zaltavik-workspace.json";

    /// <summary>The file name of the default (generic) template.</summary>
    public const string DefaultTemplateFileName = "default.md";

    /// <summary>The content of the initial default template.</summary>
    public const string DefaultTemplateText =
        "---\n_name: Default\n_title: \"{{title}}\"\n_tags: []\n_created: \"{{now}}\"\n_updated: \"{{now}}\"\n---\n\n{{content}}\n";

    /// <inheritdoc/>
    public bool Exists(string rootPath) =>
        !string.IsNullOrWhiteSpace(rootPath) && Directory.Exists(rootPath);

    /// <inheritdoc/>
    public async Task EnsureStructureAsync(string rootPath, CancellationToken cancellationToken = default)
    {
        // A relative path would resolve against the working directory, so only fully qualified
        // paths are accepted.
        if (string.IsNullOrWhiteSpace(rootPath) || !Path.IsPathFullyQualified(rootPath))
            throw new ArgumentException("Root path must be an absolute path.", nameof(rootPath));

        // The fixed sub-folders of a root folder.
        string[] requiredFolders = [NotesFolder, VaultFolder, ProjectsFolder, ClipboardFolder, TemplatesFolder];
        // CreateDirectory does nothing for folders that already exist, so running this again is
        // harmless.
        foreach (var folder in requiredFolders)
            Directory.CreateDirectory(Path.Combine(rootPath, folder));

        // Keep an existing workspace file untouched; write one only for a fresh root folder.
        var workspaceFile = Path.Combine(rootPath, WorkspaceFileName);
        if (!File.Exists(workspaceFile))
        {
            // Local time with its offset, for example "2024-03-05T14:07:09+01:00".
            var created = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture);
            await File.WriteAllTextAsync(
                workspaceFile,
                "{\n  \"version\": 1,\n  \"created\": \"" + created + "\"\n}\n",
                new UTF8Encoding(false),
                cancellationToken);
        }

        // The default (generic) template and the kind templates, each written only when missing.
        var defaultTemplate = Path.Combine(rootPath, TemplatesFolder, DefaultTemplateFileName);
        // Existing templates are never overwritten, so user edits survive every run.
        if (!File.Exists(defaultTemplate))
            await File.WriteAllTextAsync(defaultTemplate, DefaultTemplateText, new UTF8Encoding(false), cancellationToken);
        foreach (var kind in DocumentKinds.Templated)
        {
            var kindTemplate = Path.Combine(rootPath, TemplatesFolder, DocumentKinds.TemplateFileName(kind));
            if (!File.Exists(kindTemplate))
                await File.WriteAllTextAsync(kindTemplate, DocumentKinds.TemplateText(kind), new UTF8Encoding(false), cancellationToken);
        }
    }
}
