/*
 * Builds the main window's navigation tree and fills the item list for whichever tree node is
 * selected. BuildTree assembles the root sections in display order: notes, an optional hoisted
 * focused project under its own header, the remaining projects, the vault, clipboard smart groups
 * when the clipboard switch is on, and templates. Each project also gets synthetic Out and
 * recycle-bin children. RefreshList picks rows by the selected node's kind, then applies the mark
 * filter and, in project views, the status filter and status sort, and restores the selection by
 * key. The Out nodes' counts and the Out lists are both derived from OutDocuments.
 */
using System.IO;
using Zaltavik.App.Interop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Zaltavik.App.Sharing;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Search;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
private List<FolderNodeViewModel> BuildTree(IReadOnlyList<string> folders, IReadOnlyList<string> projectFolders, IReadOnlyDictionary<string, ProjectInfo> projectInfos, string focusedProject, IReadOnlyList<VaultFolderInfo> vaultStructure, bool vaultUnlocked, IReadOnlyList<SmartFolderGroupView> smartGroups)
{
    var notesRoot = new FolderNodeViewModel(NodeKind.NotesRoot, Loc.T("common.notes"), "");
    // Notes folders pass an empty second tuple element; only the vault section below fills it,
    // with a note count while locked.
    FolderTreeBuilder.AddFolders(notesRoot, NodeKind.NotesFolder, folders.Select(f => (f, string.Empty)), focusedProject: "");

    // The focused project (the MCP focus target) is hoisted out of Projects into
    // its own top section; "Projects" then lists the remaining, others'
    // projects. It is a folder name as stored on notes — the MCP focus case —
    // possibly nested ("team/app" hoists team/app and team/app/*).
    FolderNodeViewModel? focusRoot = null;
    // The name is taken from the stored folder list, so the node uses the stored casing; a focus
    // name that matches no project folder produces no focus section.
    var focusName = projectFolders.FirstOrDefault(f =>
        f.Equals(focusedProject, StringComparison.OrdinalIgnoreCase));
    // The length check keeps an empty focus value from matching an empty folder entry.
    if (focusedProject.Length > 0 && focusName is not null)
    {
        focusRoot = new FolderNodeViewModel(NodeKind.ProjectsFolder, focusName, focusName)
        {
            InFocusTree = true,
            IsMcpFocus = true,
            HasHistory = projectInfos.TryGetValue(focusName, out var fi) && fi.HistoryEnabled,
        };
        // Only paths with the "focusName/" prefix are pulled in, so focusing "team/app" takes
        // "team/app/docs" but not "team/application".
        FolderTreeBuilder.AddFolders(focusRoot, NodeKind.ProjectsFolder,
            projectFolders.Where(f => f.StartsWith(focusName + "/", StringComparison.OrdinalIgnoreCase))
                .Select(f => (f, string.Empty)),
            "", true, projectInfos);
        FolderTreeBuilder.OrderKindFolders(focusRoot, projectInfos, focusName);
        AddOutNode(focusRoot, inFocusTree: true);
        AddBinNode(focusRoot, projectInfos, inFocusTree: true);

        // An empty scope path leaves HasMcpScope false and every IsMcpScope false.
        var scoped = _projectFocus.ScopeFullPath;
        focusRoot.HasMcpScope = scoped.Length > 0;
        foreach (var node in FolderTreeBuilder.Walk(focusRoot.Children))
            node.IsMcpScope = scoped.Length > 0 && node.FolderPath.Equals(scoped, StringComparison.OrdinalIgnoreCase);
    }

    // The header reads "other projects" only when a focus section was hoisted above it.
    var projectsRoot = new FolderNodeViewModel(NodeKind.ProjectsRoot,
        Loc.T(focusRoot is null ? "common.projects" : "tree.otherProjects"), "");
    // The focused project and its descendants are excluded here so they are not listed twice;
    // focusName is non-null whenever focusRoot is set.
    FolderTreeBuilder.AddFolders(projectsRoot, NodeKind.ProjectsFolder,
        projectFolders.Where(f => focusRoot is null
                                  || (!f.Equals(focusName!, StringComparison.OrdinalIgnoreCase)
                                      && !f.StartsWith(focusName + "/", StringComparison.OrdinalIgnoreCase)))
            .Select(f => (f, string.Empty)), focusedProject: focusedProject,
        projectInfos: projectInfos);
    // Out and bin nodes are added after the kind ordering, so the ordering never moves them and
    // they come after the project's own folders.
    foreach (var project in projectsRoot.Children)
    {
        FolderTreeBuilder.OrderKindFolders(project, projectInfos, project.FolderPath);
        AddOutNode(project, inFocusTree: false);
        AddBinNode(project, projectInfos, inFocusTree: false);
    }

    // Root-level vault notes are the entry with an empty path; the count is 0 when that entry is
    // absent.
    var vaultRootCount = vaultStructure.FirstOrDefault(f => f.Path.Length == 0)?.NoteCount ?? 0;
    var vaultRoot = new FolderNodeViewModel(NodeKind.VaultRoot, FolderTreeBuilder.VaultHeader(vaultUnlocked, vaultRootCount), "")
    { VaultUnlocked = vaultUnlocked };
    // The " (n)" suffix appears only while the vault is locked and the folder holds notes, e.g. a
    // locked folder with 3 notes gets " (3)".
    FolderTreeBuilder.AddFolders(vaultRoot, NodeKind.VaultFolder,
        vaultStructure.Where(f => f.Path.Length > 0)
            .Select(f => (f.Path,
                !vaultUnlocked && f.NoteCount > 0 ? $" ({f.NoteCount})" : string.Empty)), focusedProject: "");

    var clipRoot = new FolderNodeViewModel(NodeKind.ClipboardRoot, "Clipboard", "");
    foreach (var view in smartGroups)
    {
        // The group id goes into FolderPath, which SmartFolderItems matches on; the count is of
        // distinct items, so an item in two folders counts once.
        var group = new FolderNodeViewModel(NodeKind.SmartGroup, Loc.T(view.Group.NameKey), view.Group.Id)
        {
            NoteCount = SmartGroupItems(view).Count,
        };
        foreach (var folder in view.Folders)
            group.Children.Add(new FolderNodeViewModel(NodeKind.SmartFolder, folder.Title, folder.Key)
            {
                NoteCount = folder.Count, IconImage = ApplicationIcons.Get(folder.IconExecutable),
            });
        clipRoot.Children.Add(group);
    }

        var templatesRoot = new FolderNodeViewModel(NodeKind.TemplatesRoot, Loc.T("common.templates"), "");
    // Roots are appended in the order they appear in the tree.
    var roots = new List<FolderNodeViewModel> { notesRoot };
    if (focusRoot is not null)
    {
        // The header node, keyed "focus", sits directly above the focused project.
        roots.Add(new FolderNodeViewModel(NodeKind.GroupHeader,
            Loc.T("tree.focusedProject").ToUpperInvariant(), "focus"));
        roots.Add(focusRoot);
    }
    roots.AddRange([projectsRoot, vaultRoot]);
    if (_clipboardSwitch.Enabled)
        roots.Add(clipRoot);
    roots.Add(templatesRoot);

    return roots;
}

/// <summary>
/// Collects open Out documents of a project and all its subfolders: project notes whose status is
/// Out and which are not closed.
/// </summary>
private List<Note> OutDocuments(string project) =>
    _noteIndex.Notes.Select(n => n.Note)
        .Where(n => n.IsProject
            && NoteStatus.Get(n) == DocumentStatus.Out
            && !NoteStatus.IsClosed(n)
            && (n.FolderPath.Equals(project, StringComparison.OrdinalIgnoreCase)
                || n.FolderPath.StartsWith(project + "/", StringComparison.OrdinalIgnoreCase)))
        .ToList();

/// <summary>
/// Adds the project's Out node with one child per purpose, or nothing when no documents are out and
/// no open node is being kept.
/// </summary>
private void AddOutNode(FolderNodeViewModel project, bool inFocusTree)
{
    var outs = OutDocuments(project.FolderPath);
    // Keep an open node visible while it empties (e.g. Return toggled on the
    // item under the cursor) so the highlight stays until the folder changes.
    var kept = _keptOutNode is not null
        && _keptOutNode.FolderPath.Equals(project.FolderPath, StringComparison.OrdinalIgnoreCase)
            ? _keptOutNode : null;
    if (outs.Count == 0 && kept is null)
        return;
    var node = new FolderNodeViewModel(NodeKind.ProjectOut, Loc.T("out.node"), project.FolderPath)
    {
        InFocusTree = inFocusTree,
        NoteCount = outs.Count,
    };
    // Documents without a purpose fall under the empty key; purposes differing only in case share
    // one group.
    var groups = outs
        .GroupBy(d => NoteStatus.GetOutFor(d) ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
        .ToDictionary(g => g.Key, g => g.Count(), StringComparer.CurrentCultureIgnoreCase);
    // Keep the open note's own purpose group present while it emptied, like
    // the node itself, so the highlight survives toggling it off in place.
    if (kept?.Kind == NodeKind.ProjectOutGroup && kept.OutPurpose is { } keptPurpose
        && !groups.ContainsKey(keptPurpose))
        groups[keptPurpose] = 0;
    // False sorts before true, so named purposes come first alphabetically and the no-purpose
    // group comes last: "audit", "print", then no purpose.
    foreach (var (purpose, count) in groups
        .OrderBy(p => p.Key.Length == 0)
        .ThenBy(p => p.Key, StringComparer.CurrentCultureIgnoreCase))
    {
        // Only the label is localized; OutPurpose keeps the raw empty string so OutItems can match
        // documents without a purpose.
        var key = purpose.Length == 0 ? Loc.T("out.noPurpose") : purpose;
        node.Children.Add(new FolderNodeViewModel(NodeKind.ProjectOutGroup, key, project.FolderPath)
        {
            OutPurpose = purpose,
            InFocusTree = inFocusTree,
            NoteCount = count,
        });
    }
    project.Children.Add(node);
}

/// <summary>
/// A null OutPurpose (the Out node itself) lists every out document; a purpose group lists only
/// matching ones, with a missing purpose treated as empty.
/// </summary>
private List<MainListItem> OutItems(FolderNodeViewModel node) =>
    OutDocuments(node.FolderPath)
        .Where(n => node.OutPurpose is null
                    || string.Equals(NoteStatus.GetOutFor(n) ?? string.Empty,
                                     node.OutPurpose, StringComparison.CurrentCultureIgnoreCase))
        .OrderBy(n => n.Title, NaturalStringComparer.Instance)
        .Select(n => ToNoteListItem(n, vault: false, project: true))
        .ToList();

/// <summary>
/// The bin node appears only when the project enables its recycle bin and the bin currently holds
/// something.
/// </summary>
private void AddBinNode(FolderNodeViewModel project, IReadOnlyDictionary<string, ProjectInfo> projectInfos, bool inFocusTree)
{
    if (!projectInfos.TryGetValue(project.FolderPath, out var info) || !info.RecycleBinEnabled)
        return; // Disabled: never shown
    if (_projectBin.Count(project.FolderPath) > 0)
        project.Children.Add(
            new FolderNodeViewModel(NodeKind.ProjectBin, Loc.T("bin.node"), project.FolderPath)
            { InFocusTree = inFocusTree });
}

private void RefreshList(bool keepSelection)
{
    // A kept selection uses the current item's key; otherwise the key recorded in _rebuildItemKey
    // is restored.
    var selectedKey = keepSelection ? SelectedItem?.Key : _rebuildItemKey;
    UpdateFolderStatuses();
    // The flag stays raised from before Items is replaced until the selection has been restored.
    _refreshingList = true;
    // Vault nodes list notes only while unlocked, otherwise they fall to the empty default;
    // project folders include subfolders only when the dashboard is disabled and the node shows a
    // dashboard; the bin lists items only when the loaded bin belongs to the selected project.
    Items = SelectedNode?.Kind switch
    {
        NodeKind.NotesRoot or NodeKind.NotesFolder => NotesIn(SelectedNode.FolderPath, vault: false),
        NodeKind.ProjectsRoot or NodeKind.ProjectsFolder => NotesIn(SelectedNode.FolderPath, vault: false, project: true,
            recursive: _dashboardDisabled && SelectedNode.ShowsDashboard),
        NodeKind.VaultRoot or NodeKind.VaultFolder when _vault.IsUnlocked => NotesIn(SelectedNode.FolderPath, vault: true),
        NodeKind.ClipboardRoot =>
            _history.Items.Select(ToListItem).ToList(),
        NodeKind.SmartGroup or NodeKind.SmartFolder =>
            SmartFolderItems(SelectedNode).Select(ToListItem).ToList(),
        NodeKind.TemplatesRoot => _templates.Select(t => new MainListItem(
            "t:" + t.FileName, t.Name, t.FileName, "", null, "", "", null, false, false, null, "", false, null, null)).ToList(),
        NodeKind.ProjectBin => _binProject == SelectedNode.FolderPath
            ? _binItems.Select(ToBinListItem).ToList()
            : [],
        NodeKind.ProjectOut or NodeKind.ProjectOutGroup => OutItems(SelectedNode),
        _ => [],
    };
    // The mark filter runs before the project filters, on every view kind.
    if (OnlyMarked && ShowMarkFilter)
        Items = Items.Where(i => i.IsMarked).ToList();
    // Status filter and sort apply to projects only; the Out lists hold only
    // out documents, so the status filter stays off there.
    if (IsProjectsView)
    {
        // NotClosedFilter keeps every unclosed item; any other value keeps items whose status key
        // equals it, so items without a status are dropped.
        if (StatusFilter.Length > 0 && SelectedNode?.Kind is not (NodeKind.ProjectOut or NodeKind.ProjectOutGroup))
            Items = Items.Where(i =>
                StatusFilter == NotClosedFilter
                    ? !i.IsClosed
                    : i.DocStatus is { } status && NoteStatus.Key(status) == StatusFilter).ToList();
        // Items of equal status rank keep a natural title order, so "Doc 2" comes before "Doc 10".
        if (SortByStatus)
            Items = Items
                .OrderBy(i => StatusRank(i.DocStatus))
                .ThenBy(i => i.Title, NaturalStringComparer.Instance)
                .ToList();
    }
    // Falls back to the first row when the remembered key is gone; an empty list closes the
    // editor.
    SelectedItem = Items.FirstOrDefault(i => i.Key == selectedKey) ?? Items.FirstOrDefault();
    _refreshingList = false;
    if (SelectedItem is null)
        _ = Editor.CloseAsync();
}

/// <summary>
/// Items of a smart folder <i>or</i> a whole smart group — a group is the
/// union of its folders, computed live from the same classification.
/// </summary>
private IReadOnlyList<ClipboardItem> SmartFolderItems(FolderNodeViewModel node)
{
    // The classification is rebuilt from the clipboard history on every call rather than cached.
    var views = _smartFolders.Build(_history.Items);
    if (node.Kind == NodeKind.SmartGroup)
    {
        var view = views.FirstOrDefault(v => v.Group.Id == node.FolderPath);
        return view is null ? [] : SmartGroupItems(view);
    }
    // Folder keys are searched across all groups and the first match wins; an unknown key gives an
    // empty list.
    return views.SelectMany(v => v.Folders)
            .FirstOrDefault(f => f.Key == node.FolderPath)?.Items ?? [];
}

/// <summary>
/// Every item of a smart group, each one's contribution only once, in one
/// fixed order — newest first, independent of the folders' sort modes.
/// </summary>
private static IReadOnlyList<ClipboardItem> SmartGroupItems(SmartFolderGroupView view) =>
    view.Folders.SelectMany(f => f.Items)
        .DistinctBy(i => i.Id)
        .OrderByDescending(i => i.CopiedAt)
        .ToList();

/// <summary>
/// The vault and project flags must match exactly, so each section lists only its own notes;
/// recursive adds notes in any subfolder of the given path.
/// </summary>
private List<MainListItem> NotesIn(string folderPath, bool vault, bool project = false, bool recursive = false) =>
    _noteIndex.Notes.Select(n => n.Note)
        .Where(n => n.IsVault == vault && n.IsProject == project
                    && (n.FolderPath.Equals(folderPath, StringComparison.OrdinalIgnoreCase)
                        || (recursive
                            && n.FolderPath.StartsWith(folderPath + "/", StringComparison.OrdinalIgnoreCase))))
        .OrderBy(n => n.Title, NaturalStringComparer.Instance)
        .Select(n => ToNoteListItem(n, vault, project))
        .ToList();

// Vault notes get no preview line, sharing state or MCP tags.
private MainListItem ToNoteListItem(Note n, bool vault, bool project)
{
    var key = NoteKey(n);
    // The date is written as day, month and year, each followed by a dot, without leading zeros;
    // notes with no update time show an empty date.
    return new MainListItem(
        key,
        n.Title,
        n.Updated?.ToString("d.M.yyyy.") ?? string.Empty,
        string.Empty,
        null,
        vault ? string.Empty : FirstLine(n.Content),
        StatusOf(n),
        ProgressOf(n),
        n.Flagged,
        !vault && n.RelativePath is not null && _sharing.IsShared(n.RelativePath, project ? NoteArea.Projects : NoteArea.Snippets),
        project ? NoteStatus.Get(n) : null,
        StaleTextOf(n),
        project && NoteStatus.GetExpectReturn(n),
        vault ? null : _mcpTag.McpFirst(n.Tags),
        _mcpTag.SwitchTag);
}

/// <summary>
/// The list's status text: a plain note's literal <c>status:</c> field,
/// trimmed (empty when absent); a project's status label.
/// </summary>
private static string StatusOf(Note note)
{
    // Plain notes show only a literal "status:" field — the Projects
    // statuses apply to projects, not here.
    if (!note.IsProject)
    {
        // An absent field yields the default pair with a null value, and a non-string value also
        // gives an empty text.
        var status = note.Fields
            .FirstOrDefault(f => f.Key.Equals("status", StringComparison.OrdinalIgnoreCase)).Value;
        return status is string s
            ? s.Trim()
            : string.Empty;
    }
    return ProjectStatusText(note);
}

/// <summary>The project's status label; an Out status adds its purpose and
/// the place it went to, when known.</summary>
private static string ProjectStatusText(Note note)
{
    // Every status other than Out shows only its label.
    if (NoteStatus.Get(note) != DocumentStatus.Out)
        return NoteStatus.Label(NoteStatus.Get(note));
    var purpose = NoteStatus.GetOutFor(note);
    // With a purpose the label comes from the localized format; without one it is the plain Out
    // label.
    var primary = purpose is null ? NoteStatus.Label(DocumentStatus.Out) : Loc.F("status.out.forFormat", purpose);
    var returnTo = NoteStatus.GetOutTo(note);
    // A known destination is appended after " · ".
    return returnTo is null ? primary : primary + " · " + returnTo;
}

/// <summary>The localized "edited N days ago" note, empty when not stale.</summary>
private static string StaleTextOf(Note note)
    => note.IsProject && NoteStatus.StaleDays(note, DateTime.Now, 30) is { } days
        ? Loc.F("status.stale", days)
        : string.Empty;
// Task progress only for notes with a "progress" field.
private static TaskProgress? ProgressOf(Note note) =>
    note.Fields.Keys.Any(k => k.Equals("progress", StringComparison.OrdinalIgnoreCase))
        ? TaskProgress.Count(note.Content)
        : null;

}
