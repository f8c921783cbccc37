using ModelContextProtocol;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.Mcp.Tools;

/// <summary>
/// Parsing of a project document's kind passed by an MCP client ("plan" -> Plan), failing
/// with a message the client can show the model. The vocabulary stays closed
/// (DocumentKinds.Ordered): neither the model nor the client may invent a kind.
/// </summary>
public static class DocumentKindInput
{
    /// <summary>
    /// Used in the error message; it must stay in line with the keys in DocumentKinds.Ordered.
    /// </summary>
    public const string Values = "note, analysis, specification, plan, decision, summary";

    /// <summary>Null/empty means "no kind" (snippets, or a project document with its own template).</summary>
    public static DocumentKind? Parse(string? text)
    {
        // Whitespace counts as no kind; any other text must match a key or the call fails.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var key = text.Trim();
        foreach (var kind in DocumentKinds.Ordered)
            if (DocumentKinds.Key(kind).Equals(key, StringComparison.OrdinalIgnoreCase)) return kind;
        throw new McpException($"kind must be one of: {Values}.");
    }

    /// <summary>A kind only applies to project documents.</summary>
    public static void RequireProject(NoteServices services)
    {
        // Called only when a kind was given, so a snippet request with a kind is refused, not
        // silently ignored.
        if (!services.IsProject)
            throw new McpException("Only documents of a project (area=projects) have a kind; snippets do not.");
    }

    /// <summary>The kind of a project document's path as its key (folder membership; kinds never nest).</summary>
    public static string? KeyOf(ProjectInfo info, string? pathInProject)
    {
        // A null path has no kind; a path outside every kind folder gives null.
        var kind = pathInProject is null ? null : ProjectKinds.KindOf(info, pathInProject);
        return kind is null ? null : DocumentKinds.Key(kind.Value);
    }

    /// <summary>
    /// When folderPath IS a kind's folder, returns (key, purpose,
    /// the kind's own label in the project) - else all nulls.
    /// </summary>
    public static (string? Kind, string? Purpose, string? KindLabel) OfFolder(ProjectInfo info, string folderPath)
    {
        // This also matches a folder below a kind folder, so the label is only given when
        // folderPath equals the enabled folder.
        var kind = ProjectKinds.KindOf(info, folderPath);
        if (kind is null) return (null, null, null);
        // An empty label counts as none.
        var label = ProjectKinds.EnabledFolder(info, kind.Value)?.Equals(folderPath, StringComparison.OrdinalIgnoreCase) == true
            ? ProjectKinds.SettingOf(info, kind.Value)?.Label is { Length: > 0 } l ? l : null
            : null;
        return (DocumentKinds.Key(kind.Value), DocumentKinds.Purpose(kind.Value), label);
    }

    /// <summary>
    /// The kind vocabulary with its purposes, one line per kind.
    /// </summary>
    public static string Guide() =>
        string.Join('\n', DocumentKinds.Ordered.Select(k => $"- {DocumentKinds.Key(k)}: {DocumentKinds.Purpose(k)}"));

    /// <summary>
    /// The kind's folder of the project, or a refusal that names the kinds the project really has.
    /// </summary>
    public static string FolderOf(ProjectInfo info, DocumentKind kind) =>
        ProjectKinds.EnabledFolder(info, kind) ??
        throw new McpException(
            $"The kind '{DocumentKinds.Key(kind)}' is not turned on in this project. Only the user can turn it on " +
            $"(Zaltavik: project properties). Tell the user, or use one of the kinds this project has: {ProjectKindList(info)}");

    /// <summary>
    /// The refusal lists the enabled kinds with their folders so the model can pick one that
    /// exists.
    /// </summary>
    static string ProjectKindList(ProjectInfo info)
    {
        // A project with no kinds still gets a full sentence.
        var enabled = ProjectKinds.Enabled(info);
        return enabled.Count == 0
            ? "none (the project has no document kinds)."
            : string.Join("; ", enabled.Select(x => $"{DocumentKinds.Key(x.Kind)} (folder {x.Folder}: {DocumentKinds.Purpose(x.Kind)})")) + ".";
    }
}
