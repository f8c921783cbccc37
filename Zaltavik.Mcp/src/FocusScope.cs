using ModelContextProtocol;

namespace Zaltavik.Mcp;

/// <summary>
/// The narrowing the user can put on the focused project: a subfolder of it (with everything under
/// it) or a single document of it. Reading is limited to it and the rest does not exist for the MCP
/// (spec S16: no 404, no error, no listing). Paths are relative to the project root, like the rest of
/// the MCP API (<c>McpPathGuard</c>).
/// One value describes both cases so the tools can ask a single question: is this item allowed?
/// </summary>
public sealed class FocusScope
{
    /// <summary>
    /// Only Parse creates instances, so Path is always normalized and relative to the project root.
    /// </summary>
    private FocusScope(string path, bool isDocument)
    {
        Path = path;
        IsDocument = isDocument;
    }

    public string Path { get; }

    public bool IsDocument { get; }

    /// Reads the narrowing from the settings: a note path is a single document, any other
    /// folder path narrows to that folder and its subfolders, empty means nothing narrows.
    public static FocusScope? Parse(string setting)
    {
        // Blank or whitespace means no narrowing; the null return is what lets callers treat the
        // project as whole.
        if (string.IsNullOrWhiteSpace(setting))
            return null;
        var folder = McpPathGuard.NormalizeFolderPath(setting);
        if (folder.Length is 0)
            return null;
        // Only a ".md" ending marks a document, in any case; "notes/plan.MD" is a document,
        // "notes/plan" a folder.
        var isDocument = folder.EndsWith(".md", StringComparison.OrdinalIgnoreCase);
        return new FocusScope(
            isDocument ? McpPathGuard.NormalizeNotePath(setting) : folder,
            isDocument);
    }

    /// Whether a project document at this path is inside the narrowing.
    public bool AllowsDocument(string relativePath)
    {
        var path = Clean(relativePath);
        // A document narrowing matches only itself; a folder narrowing matches itself and anything
        // below it.
        return IsDocument ? Same(path, Path) : IsInside(path);
    }

    /// Whether a project folder at this path is inside the narrowing. A single document allows none.
    public bool AllowsFolder(string relativePath) => !IsDocument && IsInside(Clean(relativePath));

    public McpException Outside() => new(
        $"Not available: outside the narrowed focus ({Path}). Ask the user to change the focus in Zaltavik if you need it.");

    /// The narrowing in the words of the notice sent to the model on every MCP answer (Program.cs).
    public string Describe() => IsDocument
        ? $"The focus is narrowed to the single document '{Path}'; nothing else in the project can be read. New documents and folders can still be created elsewhere in the project. Only the user can change the focus (Zaltavik, right-click in the tree)."
        : $"The focus is narrowed to the folder '{Path}' of the project; reading is limited to it: everything outside it is unavailable and not listed, so something you do not find may exist elsewhere in the project. New documents and folders can still be created elsewhere in the project (e.g. a specification in its kind's folder), but do not create duplicates. Only the user can change the focus (Zaltavik, right-click in the tree).";

    /// <summary>
    /// The "/" suffix keeps a sibling with the same prefix out: with Path "docs", "docs/a.md" is
    /// inside and "docs2/a.md" is not.
    /// </summary>
    private bool IsInside(string path)
        => Same(path, Path) || path.StartsWith(Path + "/", StringComparison.OrdinalIgnoreCase);

    private static bool Same(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Backslashes become slashes and edge slashes are dropped, so "\docs\a.md" and "docs/a.md/"
    /// compare as "docs/a.md".
    /// </summary>
    private static string Clean(string path) => path.Replace('\\', '/').Trim('/');
}
