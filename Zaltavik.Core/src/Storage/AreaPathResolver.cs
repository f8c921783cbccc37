using System.IO;

namespace Zaltavik.Core.Storage;

/// <summary>
/// Resolves area folders and note file paths and guards against path traversal outside a root –
/// works with the notes root, the encrypted vault or Projects.
/// </summary>
public sealed class AreaPathResolver
{
    private readonly Func<string> _rootProvider;
    private readonly string _areaName;

    /// <summary>Resolver over the notes area (read live, so root changes are picked up).</summary>
    public AreaPathResolver(RootFolderPaths paths)
        : this(() => paths.Notes, "snippets")
    {
    }

    /// <summary>Resolver over an area with its own root – e.g. the vault or Projects.</summary>
    public AreaPathResolver(Func<string> rootProvider, string areaName)
    {
        _rootProvider = rootProvider;
        _areaName = areaName;
    }

    /// <summary>Resolver over the encrypted vault (read live, so root changes are picked up).</summary>
    public static AreaPathResolver ForVault(RootFolderPaths paths) => new(() => paths.Vault, "vault");

    /// <summary>Resolver over Projects (read live, so root changes are picked up).</summary>
    public static AreaPathResolver ForProjects(RootFolderPaths paths) => new(() => paths.Projects, "projects");

    /// <summary>
    /// The root is re-read and made absolute on every access, so a changed root setting takes
    /// effect without rebuilding the resolver.
    /// </summary>
    public string Root => Path.GetFullPath(_rootProvider());

    /// <summary>Converts a relative folder path (nested, e.g. "work/api") to a full path inside the area folder.</summary>
    public string ResolveFolder(string folderPath)
    {
        var root = Root;
        var full = Path.GetFullPath(Path.Combine(root, Normalize(folderPath)));

        // The separator is appended so a sibling such as "notes2" is not taken as inside "notes";
        // the root itself is allowed for an empty folder path.
        if (!full.Equals(root, StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // Throws for paths like "../x" that resolve outside the area root.
            throw new ArgumentException($"Path is outside the {_areaName} folder.", nameof(folderPath));
        }

        return full;
    }

    /// <summary>Converts a note's relative path (folder/fileName) to a full path.</summary>
    public string ResolveFile(string relativePath)
    {
        var normalized = Normalize(relativePath);
        var separator = normalized.LastIndexOf('/');
        var folder = ResolveFolder(separator < 0 ? string.Empty : normalized[..separator]);
        var fileName = normalized[(separator + 1)..];

        // Rejects an empty name (e.g. "work/") and any name that still contains a directory part.
        if (fileName.Length == 0 || fileName != Path.GetFileName(fileName))
        {
            throw new ArgumentException("Invalid file name.", nameof(relativePath));
        }

        return Path.Combine(folder, fileName);
    }

    /// <summary>
    /// Backslashes become slashes and outer slashes are removed, e.g. "\\work\\api\\" becomes
    /// "work/api".
    /// </summary>
    public static string Normalize(string path) => path.Replace('\\', '/').Trim('/');
}
