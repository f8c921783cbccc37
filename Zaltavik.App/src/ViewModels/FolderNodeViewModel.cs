using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Storage;

namespace Zaltavik.App.ViewModels;

public sealed partial class FolderNodeViewModel : ObservableObject
{
    /// <summary>Key separator for focus-tree kind folders: an extra group under a project node must not
    /// collide with the disk folders of the same name.</summary>
    public const char OutPurposeSeparator = '\u001F';

    /// <summary>
    /// Filled by FolderTreeBuilder.AddFolders, which also reorders kind folders in place with Move.
    /// </summary>
    public ObservableCollection<FolderNodeViewModel> Children { get; } = [];

    public FolderNodeViewModel(NodeKind kind, string header, string folderPath = "")
    {
        Kind = kind;
        Header = header;
        FolderPath = folderPath;
    }

    public NodeKind Kind { get; }
    public string Header { get; }

    public string FolderPath { get; }

    public string Key => OutPurpose is null ? $"{Kind}:{FolderPath}" : $"{Kind}:{FolderPath}{OutPurposeSeparator}{OutPurpose}";

    /// <summary>Disk folder an extra (out-kind) group stands for — set only on groups inside the focus tree.</summary>
    public string? OutPurpose { get; init; }

    /// <summary>This node lives inside the focus tree: selecting it yields a focus-scoped selection
    /// (see <see cref="Selection.IsFocus"/>).</summary>
    public bool InFocusTree { get; init; }

    /// <summary>Breadcrumb of the folder path for notes nodes; the header for everything else.</summary>
    public string DisplayPath =>
        FolderPath.Length > 0 && IsNotesNode
            ? string.Join(" › ", FolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
            : Header;

    /// <summary>
    /// Lets any control that falls back to ToString show the header.
    /// </summary>
    public override string ToString() => Header;

    /// <summary>Bare folder name for the combo: the group is already the folder's parent, so the full
    /// breadcrumb just repeats it ("Project Folder / Overview" under the Project Folder group). Kind
    /// folders name as their label; the project node keeps the breadcrumb.</summary>
    public string ComboName => IsKindFolder && KindFolderLabel is not null ? KindFolderLabel
        : Kind is NodeKind.NotesFolder or NodeKind.VaultFolder or NodeKind.ProjectsFolder && FolderPath.Length > 0 ? FolderPath[(FolderPath.LastIndexOf('/') + 1)..]
        : Header;

    // V3.1.3-H2: translated label for a kind folder in the document window's combo.
    public string ComboPath
    {
        get
        {
            // A root or non-notes node has no path to break into segments, so it shows its header.
            if (FolderPath.Length == 0 || !IsNotesNode) return Header;
            // Segment 0 is the project and segment 1 the kind folder. Only that second segment is
            // swapped for the translated label, e.g. "proj/specifications/api" becomes "proj ›
            // <label> › api".
            var parts = FolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (KindFolderLabel is not null && parts.Length > 1) parts[1] = KindFolderLabel;
            return string.Join(" › ", parts);
        }
    }

    // Translated label a kind folder shows in the combo; null for every other node.
    public string? KindFolderLabel
    {
        // Settable after construction, unlike the init-only flags, so the label can follow a
        // language or label change.
        get; set;
    }

    /// <summary>Combo indentation by depth: project folders sit one level deep, their subfolders two.</summary>
    public Thickness ComboIndent
    {
        get
        {
            // Depth is the number of path segments, e.g. "a/b/c" has 3. Project nodes subtract 2
            // below, so a project sits at 0 after the clamp and "proj/kind/sub" sits at 1.
            var depth = FolderPath.Length == 0 ? 0 : FolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Length;
            // The branches are exclusive and the first match wins, so a Projects node never
            // reaches the bin, clipboard or out-group rules.
            if (IsProjectsNode) depth -= 2;
            else if (IsProjectBin || IsClipboardRoot) depth = 0;
            else if (Kind == NodeKind.ProjectOutGroup) depth = 1;
            // Negative depths are clamped to zero in Thickness, so a project root at depth -1 is
            // not indented.
            return Thickness(depth);
        }
    }

    /// <summary>
    /// Only the left margin changes, 14 units per level, e.g. depth 2 gives a left margin of 28.
    /// </summary>
    private static Thickness Thickness(int uniform) => new(Math.Max(0, uniform) * 14d, 0d, 0d, 0d);

    // V3.1.3-H2: "focused project" group carries a localized prefix so it looks like an intentional
    // section rather than a one-project list; every other group keeps its bare name.
    public string ComboGroup
    {
        get
        {
            // The group is the path's first segment, i.e. the top-level folder or project. A root
            // with an empty path gets an empty group name.
            string head = FolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            return InFocusTree ? $"{Loc.T("tree.focusedProject")} · {head}" : head;
        }
    }

    /// <summary>Nodes of the note roots — Notes, Vault and Projects, roots and folders alike.</summary>
    public bool IsNotesNode => Kind is NodeKind.NotesFolder or NodeKind.NotesRoot or NodeKind.VaultFolder or NodeKind.VaultRoot
        or NodeKind.ProjectsFolder or NodeKind.ProjectsRoot;

    // Glyph for a kind folder.
    public static Wpf.Ui.Controls.SymbolRegular KindSymbol(DocumentKind kind) => kind switch
    {
        DocumentKind.Specification => (Wpf.Ui.Controls.SymbolRegular)0xF3AF,
        DocumentKind.Decision => (Wpf.Ui.Controls.SymbolRegular)0xEC9A,
        DocumentKind.Analysis => (Wpf.Ui.Controls.SymbolRegular)0xF299,
        DocumentKind.Plan => (Wpf.Ui.Controls.SymbolRegular)0xF56C,
        _ => (Wpf.Ui.Controls.SymbolRegular)0xE1DF,
    };

    /// <summary>Solid leaf glyphs, FolderPath-only — mirrors the dashboard's action tiles. Project
    /// children cover both kind dialects; the bookmark/sparkles marks tell the project's own folders from
    /// its extra groups (focus tree).</summary>
    public Wpf.Ui.Controls.SymbolRegular Symbol => Kind switch
    {
        NodeKind.ProjectsFolder when IsKindFolder => KindSymbol(DocKind ?? DocumentKind.Note),
        NodeKind.ProjectsFolder when IsProject => (Wpf.Ui.Controls.SymbolRegular)0xE1BC,
        NodeKind.NotesRoot => (Wpf.Ui.Controls.SymbolRegular)0xF570,
        NodeKind.ProjectsRoot => (Wpf.Ui.Controls.SymbolRegular)0xE1C8,
        NodeKind.VaultRoot => VaultUnlocked ? (Wpf.Ui.Controls.SymbolRegular)0xE796 : (Wpf.Ui.Controls.SymbolRegular)0xE790,
        NodeKind.ClipboardRoot => (Wpf.Ui.Controls.SymbolRegular)0xF2D6,
        NodeKind.ProjectBin => (Wpf.Ui.Controls.SymbolRegular)0xF34D,
        NodeKind.TemplatesRoot => (Wpf.Ui.Controls.SymbolRegular)0xF403,
        NodeKind.SmartGroup => (Wpf.Ui.Controls.SymbolRegular)0xF407,
        NodeKind.ProjectOut => (Wpf.Ui.Controls.SymbolRegular)0xE0C4,
        _ => (Wpf.Ui.Controls.SymbolRegular)0xF419,
    };

    /// <summary>A scanned file's icon. Set ⇔ the tree shows it in place of the glyphs above — which is what
    /// keeps Projects' folder/project/out glyphs tellable apart. Null for every chrome node.</summary>
    public System.Windows.Media.ImageSource? IconImage { get; init; }

    /// <summary>
    /// Switches the tree between the file icon and the symbol glyph.
    /// </summary>
    public bool HasIconImage => IconImage is not null;

    /// <summary>A focus-tree composite group label (e.g. the project's name, holding its extra Projects
    /// folders): not a node of its own, so it carries neither the right-click menu nor the whole-tree double-click.</summary>
    public bool IsGroupHeader => Kind == NodeKind.GroupHeader;

    /// <summary>The leading glyph — every node but a composite group label's, which a glyph here would turn
    /// into a row that reads as something to click.</summary>
    public bool ShowSymbol => !HasIconImage && !IsGroupHeader;

    public bool VaultUnlocked { get; init; }
    /// <summary>
    /// Folder nodes only; unlike IsNotesNode it excludes the three roots, so roots are never move,
    /// delete or import targets.
    /// </summary>
    public bool IsNotesFolder => Kind is NodeKind.NotesFolder or NodeKind.VaultFolder or NodeKind.ProjectsFolder;

    /// <summary>Display-model projection of the Moved/Deleted gates: folder-move/delete/import targets.</summary>
    public bool CanMoveOrDelete => IsNotesFolder && !IsKindFolder;
    /// <summary>
    /// A project can be deleted but not moved, since moving it would make it stop being top-level.
    /// </summary>
    public bool CanMove => CanMoveOrDelete && !IsProject;
    public bool IsVaultNode => Kind is NodeKind.VaultFolder or NodeKind.VaultRoot;
    public bool IsProjectsNode => Kind is NodeKind.ProjectsFolder or NodeKind.ProjectsRoot;

    /// <summary>Root-level entry under Projects (level == 1): carries the bookmark icon.</summary>
    public bool IsProject => Kind == NodeKind.ProjectsFolder && !FolderPath.Contains('/');

    /// <summary>Default-template action: a plain folder or a kind folder. A project has its own menu
    /// (a whole-system recreate, with preset choice) — not this.</summary>
    public bool ShowDefaultTemplate => IsNotesNode && !IsProject && !IsProjectsRoot && (DocKind is null || IsKindFolder);

    /// <summary>Panel addressing key: which Document kind a projects-child *kind folder* stands for.
    /// Null for the project node itself, its plain (rideable) folders, and all outside-Documents
    /// folders.</summary>
    public DocumentKind? DocKind { get; init; }

    /// <summary>A projects-child kind folder — the only nodes that add a Kind to the note they create.
    /// Disambiguates a project legitimately named like a kind (specifications, templates, …).</summary>
    public bool IsKindFolder { get; init; }

    /// <summary>This project keeps a version history (history is on in its .project.json): its tree grows a History item at the end —
    /// beside the kind folders and extra groups, not among them.</summary>
    public bool HasHistory { get; init; }

    /// <summary>This project is the MCP server's focus.</summary>
    public bool IsMcpFocus { get; init; }

    public bool IsProjectsRoot => Kind == NodeKind.ProjectsRoot;

    /// <summary>Projects is the one notes root without New Folder — its folders are the kinds people add
    /// Documents through; a wholesale new structure is the bootstrap's/Reorganize's
    /// job.</summary>
    public bool ShowNewFolder => IsNotesNode && !IsProjectsRoot;

    /// <summary>A root-level project is for grouping — not a document of its own, no file behind it.</summary>
    public bool ShowNewNote => IsNotesNode && !IsProjectsRoot && !IsProject;

    /// <summary>Header for a notes folder's "new" action — documents under Projects, snippets elsewhere.</summary>
    public string NewItemLabel => Loc.T(IsProjectsNode ? "menu.newDocumentItem" : "menu.newSnippetItem");
    public string NewItemFromClipboardLabel => Loc.T(IsProjectsNode ? "menu.newDocumentFromClipboardItem" : "menu.newSnippetFromClipboardItem");

    /// <summary>MCP focus controls: a plain project offers "Set as MCP focus", the focused one
    /// "Remove focus".</summary>
    public bool ShowSetFocus => IsProject && !IsMcpFocus;
    /// <summary>
    /// Not tied to IsProject, so any node carrying the focus flag offers removal.
    /// </summary>
    public bool ShowRemoveFocus => IsMcpFocus;

    /// <summary>MCP scope controls: the one mark an installation allows, on the focus
    /// project's own folders — marked with "Remove scope", offered elsewhere with "Set scope".</summary>
    public bool IsMcpScope { get; set; }
    /// <summary>
    /// Set on the focus project when any of its folders holds the scope mark, so the project node
    /// itself can offer Remove scope.
    /// </summary>
    public bool HasMcpScope { get; set; }

    /// <summary>
    /// Scope can only be set from inside the focus tree, on a project folder below the project
    /// level that is not already scoped.
    /// </summary>
    public bool ShowSetScope => InFocusTree && Kind == NodeKind.ProjectsFolder && !IsProject && !IsMcpScope;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true on a scoped folder, or on the focus
    /// project while some scope exists.
    /// </summary>
    public bool ShowRemoveScope => IsMcpScope || IsMcpFocus && HasMcpScope;
    /// <summary>The scope folders wear the focus pin — same marker — and the shared tooltip speaks
    /// both kinds.</summary>
    public bool ShowFocusMark => IsMcpFocus || IsMcpScope;
    /// <summary>
    /// A node that is both focus and scope shows the scope tip.
    /// </summary>
    public string FocusTip => Loc.T(IsMcpScope ? "menu.mcpScopeTip" : "menu.mcpFocusTip");

    /// <summary>The Templates root.</summary>
    public bool IsTemplatesRoot => Kind == NodeKind.TemplatesRoot;

    /// <summary>The Clipboard folder: a special folder that holds what you copy.</summary>
    public bool IsClipboardRoot => Kind == NodeKind.ClipboardRoot;

    /// <summary>Whether right-clicking this node opens a context menu at all (Notes, Clipboard or Bin folders).</summary>
    public bool HasContextMenu => IsNotesNode || IsClipboardRoot || IsProjectBin;

    /// <summary>A project's Bin.</summary>
    public bool IsProjectBin => Kind == NodeKind.ProjectBin;

    /// <summary>Project node: double-click shows its dashboard (top of Projects only,
    /// kind folders and subfolders keep rename/edit).</summary>
    public bool ShowsDashboard => Kind == NodeKind.ProjectsFolder && IsProject;

    /// <summary>Live note count shown beside the folder name. Set by <c>RefreshNoteCounts</c>,
    /// never persisted — a display projection of the loaded VM tree, not a Display model.</summary>
    public int NoteCount { get; set; }

    /// <summary>Count label for binding; empty for projects and empty folders.</summary>
    public string CountText => NoteCount > 0 && !IsProject ? NoteCount.ToString() : string.Empty;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;
}
