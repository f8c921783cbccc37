using Zaltavik.Core.Localization;
using Zaltavik.Core.Storage;

namespace Zaltavik.App.ViewModels;

/// <summary>The sidebar tree's folder build, kept Shell-free: projects a project's
/// folders as declared kinds instead of generic ones — the shared definition with the MCP server's list
/// routing.</summary>
internal static class FolderTreeBuilder
{
    /// <summary>Document kind a path projects as: under a project node, the first segment after
    /// the project folder decides. Shared with the MCP server's list — one definition, not two.</summary>
    internal static DocumentKind? DocumentKindOf(IReadOnlyDictionary<string, ProjectInfo>? projectInfos, string path)
    {
        // A path without a slash, or one starting with "/", is a project or top-level folder and
        // never has a document kind.
        var slash = path.IndexOf('/');
        // The first segment must name a known project; otherwise the path is treated as an
        // ordinary folder.
        if (projectInfos is null || slash <= 0 || !projectInfos.TryGetValue(path[..slash], out var info)) return null;
        return ProjectKinds.KindOf(info, path[(slash + 1)..]);
    }

    /// <summary>Kind-folder header: the project's own label for the kind (localized fallback).</summary>
    internal static string KindLabel(IReadOnlyDictionary<string, ProjectInfo> projectInfos, string path, DocumentKind kind, string folderName)
    {
        // Requires the path to contain a slash and its project to be in the dictionary; AddFolders
        // calls this only when DocumentKindOf has already shown both.
        var label = ProjectKinds.SettingOf(projectInfos[path[..path.IndexOf('/')]], kind)?.Label;
        return string.IsNullOrWhiteSpace(label) ? Loc.T(DocumentKinds.LabelKey(kind)) : label;
    }

    /// <summary>Order kind children by the project's declared order (label edits don't reposition) —
    /// extra out groups keep the scan's alphabetical position.</summary>
    internal static void OrderKindFolders(FolderNodeViewModel projectNode, IReadOnlyDictionary<string, ProjectInfo> projectInfos, string project)
    {
        // An unknown project leaves the scan order as it is.
        if (!projectInfos.ContainsKey(project)) return;
        var info = projectInfos[project];
        var kindFolders = projectNode.Children.Where(c => c.IsKindFolder)
            .OrderBy(c => ProjectKinds.PositionOf(info, c.DocKind!.Value)).ToList();
        // Each kind folder is moved into slots 0, 1, …, so kind folders come first in declared
        // order. Other children keep their relative order after them.
        for (var slot = 0; slot < kindFolders.Count; slot++)
            projectNode.Children.Move(projectNode.Children.IndexOf(kindFolders[slot]), slot);
    }

    /// <summary>Vault node header: name plus locked note count.</summary>
    internal static string VaultHeader(bool unlocked, int lockedNoteCount) =>
        unlocked || lockedNoteCount <= 0 ? Loc.T("common.vault") : $"{Loc.T("common.vault")} ({lockedNoteCount})";

    /// <summary>Turns relative folder paths into tree nodes: extra top-level roots above, subfolders nested under their parent. A path's first segment
    /// under Projects is a project, not a kind — <paramref name="projectInfos"/> resolves it. <paramref name="inFocusTree"/> marks every path as one of
    /// the MCP focus project's extra groups (VM-side composition) — already-foreign paths pass through unchanged.</summary>
    internal static void AddFolders(FolderNodeViewModel root, NodeKind kind, IEnumerable<(string Path, string Suffix)> paths, string focusedProject = "", bool inFocusTree = false, IReadOnlyDictionary<string, ProjectInfo>? projectInfos = null)
    {
        // Case-insensitive lookup, so a child path finds its parent even when the letter case
        // differs between entries.
        var nodes = new Dictionary<string, FolderNodeViewModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, suffix) in paths)
        {
            // Everything after the last slash becomes the header; the part before it is the parent
            // key.
            var slash = path.LastIndexOf('/');
            var kindOfDoc = DocumentKindOf(projectInfos, path);
            // A project's own first-level folders (specifications, templates, …) are recognised by their
            // path shape alone — walk order guarantees the project node exists by then.
            var isKindFolder = kindOfDoc is not null && path.Count(c => c == '/') == 1;
            // A path with no slash gives LastIndexOf -1, so the whole path becomes the name.
            var clean = path[(slash + 1)..];
            // Focus and history flags apply only to top-level paths (no slash), which are the
            // project nodes. The suffix is appended after the kind label, so it also shows on a
            // renamed kind folder.
            var node = new FolderNodeViewModel(kind, (isKindFolder ? KindLabel(projectInfos!, path, kindOfDoc!.Value, clean) : clean) + suffix, path) { DocKind = kindOfDoc, IsKindFolder = isKindFolder, InFocusTree = inFocusTree, IsMcpFocus = slash < 0 && focusedProject.Length > 0 && path.Equals(focusedProject, StringComparison.OrdinalIgnoreCase), HasHistory = slash < 0 && projectInfos is not null && projectInfos.TryGetValue(path, out var info) && info.HistoryEnabled };
            (slash >= 0 && nodes.TryGetValue(path[..slash], out var parent) ? parent : root).Children.Add(node);
            // Later paths whose prefix matches this one nest under it. Parents must come before
            // children in the input, or a child falls back to the root. A repeated path replaces
            // the lookup entry but leaves both nodes in the tree.
            nodes[path] = node;
        }
    }

    /// <summary>Root plus all nodes (for collecting expanded/selected paths).</summary>
    internal static IEnumerable<FolderNodeViewModel> Walk(IEnumerable<FolderNodeViewModel> nodes)
    {
        // Depth-first pre-order: each node comes before its descendants. The children are read
        // lazily, so the tree must not change during enumeration.
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Walk(node.Children)) yield return child;
        }
    }
}
