/*
 * Lets the user pick a folder in one area as a destination and says why a choice is refused.
 * Folder lists for the projects, notes and vault areas come from three folder services, and the
 * current area entry decides which one becomes the displayed tree. InitializeAsync must run first:
 * it stores the move source, loads the folders, fills Areas and selects the starting folder. Node
 * clicks reach SelectedNode through PropertyChanged handlers, and Destination, Problem and the
 * other derived properties are recomputed from it. The _building flag keeps the entry change and
 * the tree rebuild from triggering each other's selection logic.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// Seletor de destinos para onde guardar ou mover: áreas, projeto enfocado e
/// todas as pastas (incluindo vazias). Recarrega desde o disco e recusa o
/// destino proibido explicando o motivo.
/// </summary>
public sealed partial class DestinationPickerViewModel : ObservableObject
{
    private readonly INoteFolderService _snippetFolders;
    private readonly INoteFolderService _projectFolders;
    private readonly INoteFolderService _vaultFolders;
    private readonly ProjectInfoService _projectInfo;
    private readonly IVaultService _vault;
    private readonly McpProjectFocus _projectFocus;
    /// <summary>
    /// Move context set by InitializeAsync; Problem uses it to choose which rule set checks the
    /// destination.
    /// </summary>
    private FolderDestination? _movingFolder;
    private NoteArea? _noteSource;
    /// <summary>
    /// True while the tree is rebuilt or the entry is switched during initialization; while set,
    /// OnSelectedEntryChanged and OnNodePropertyChanged do nothing.
    /// </summary>
    private bool _building;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(Destination), nameof(Problem), nameof(CanAccept), nameof(ProblemText))]
    private FolderNodeViewModel? _selectedNode;

    /// <summary>
    /// Cached results of the last load, as slash-separated paths; a path without '/' is a top-level
    /// folder (for projects, a project).
    /// </summary>
    private IReadOnlyList<string> _snippetPaths = Array.Empty<string>();
    private IReadOnlyList<string> _projectPaths = Array.Empty<string>();
    private IReadOnlyList<string> _vaultPaths = Array.Empty<string>();
    /// <summary>
    /// Keyed case-insensitively and filled only for top-level project paths.
    /// </summary>
    private IReadOnlyDictionary<string, ProjectInfo> _projectInfos =
        new Dictionary<string, ProjectInfo>();

    /// <summary>
    /// Áreas de destino, por ordem: o projeto enfocado na sessão (só se
    /// existir), Projetos, Notas e Vault.
    /// </summary>
    public ObservableCollection<AreaEntry> Areas { get; } = [];

    /// <summary>
    /// Starts on the plain Projects entry until InitializeAsync picks the real one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(SelectedArea), nameof(Destination), nameof(Problem), nameof(CanAccept),
        nameof(ProblemText), nameof(IsVaultLocked))]
    private AreaEntry _selectedEntry = new(NoteArea.Projects);

    public ObservableCollection<FolderNodeViewModel> Roots { get; } = [];

    public DestinationPickerViewModel(
        INoteFolderService snippetFolders,
        [FromKeyedServices("projects")] INoteFolderService projectFolders,
        [FromKeyedServices("vault")] INoteFolderService vaultFolders,
        ProjectInfoService projectInfo,
        IVaultService vault,
        McpProjectFocus projectFocus)
    {
        _snippetFolders = snippetFolders;
        _projectFolders = projectFolders;
        _vaultFolders = vaultFolders;
        _projectInfo = projectInfo;
        _vault = vault;
        _projectFocus = projectFocus;
    }

    public NoteArea SelectedArea => SelectedEntry.Area;

    /// <summary>Área Vault escolhida sem desbloqueio: mostra o estado trancado.</summary>
    public bool IsVaultLocked =>
        SelectedArea == NoteArea.Vault && !_vault.IsUnlocked;

    /// <summary>Destino coerente com a área e a pasta escolhidas, ou null se inválido.</summary>
    public FolderDestination? Destination
    {
        get
        {
            var node = SelectedNode;
            // No destination when nothing is selected, when the node is not a notes node, or when
            // the vault area is chosen while locked.
            if (node is null || !node.IsNotesNode || IsVaultLocked)
            {
                return null;
            }

            return FolderDestination.Of(SelectedArea, node.FolderPath);
        }
    }

    /// <summary>Motivo de recusa do destino escolhido (ou None se válido).</summary>
    public DestinationProblem Problem
    {
        get
        {
            var destination = Destination;
            if (destination is null)
            {
                return DestinationProblem.None;
            }

            // A folder move is checked before a note move, so when both are set the note source is
            // ignored.
            if (_movingFolder is { } folder) // mover PASTA: destinos válidos
            {
                return DestinationRules.CheckFolderMove(folder, destination, _vault.IsUnlocked);
            }

            if (_noteSource is { } source) // mover NOTA: regras de movimento
            {
                return DestinationRules.CheckNoteMove(source, destination, _vault.IsUnlocked);
            }

            return DestinationRules.Check(destination, _vault.IsUnlocked);
        }
    }

    public bool CanAccept => Destination is not null && Problem == DestinationProblem.None;

    /// <summary>
    /// Maps each known problem to its localized message; None and any unlisted value give an empty
    /// string.
    /// </summary>
    public string ProblemText => Problem switch
    {
        DestinationProblem.VaultLocked =>
            Loc.T("save.vaultLocked"),
        DestinationProblem.ProjectNeeded =>
            Loc.T("move.projectNeeded"),
        DestinationProblem.KindFolderNeeded =>
            Loc.T("move.kindFolderNeeded"),
        DestinationProblem.InsideItself =>
            Loc.T("move.insideItself"),
        DestinationProblem.AreaNotSupported =>
            Loc.T("move.areaNotSupported"),
        DestinationProblem.FolderAreaNotSupported =>
            Loc.T("move.folderAreaNotSupported"),
        _ => string.Empty,
    };

    /// <summary>
    /// Carrega as pastas das 3 áreas do disco e pré-seleciona o destino inicial
    /// (ou o projeto focado na sessão). <paramref name="movingFolder"/> e
    /// <paramref name="noteSource"/> indicam a origem quando se move.
    /// </summary>
    public async Task InitializeAsync(
        FolderDestination? initial = null,
        FolderDestination? movingFolder = null,
        NoteArea? noteSource = null)
    {
        // Stored first because Problem reads these fields as soon as a node is selected.
        _movingFolder = movingFolder;
        _noteSource = noteSource;
        await LoadFoldersAsync();
        // Computed after loading because it looks the focus up in the fresh project paths.
        var focused = FocusedProjectName();
        Areas.Clear();
        // The focused entry goes in first so that it is Areas[0], which the selection below relies
        // on.
        if (focused is not null)
        {
            Areas.Add(new AreaEntry(NoteArea.Projects, focused));
        }

        Areas.Add(new AreaEntry(NoteArea.Projects));
        Areas.Add(new AreaEntry(NoteArea.Snippets));
        Areas.Add(new AreaEntry(NoteArea.Vault));

        // With no initial destination, start at the focused project, or at the projects root
        // (empty path) when nothing is focused.
        var start = initial ?? new FolderDestination(
            NoteArea.Projects, focused ?? string.Empty);
        if (start.Area == NoteArea.Vault && !_vault.IsUnlocked)
        {
            // Vault trancado: começa no projeto focado.
            start = new FolderDestination(NoteArea.Projects, focused ?? string.Empty);
        }

        // True when the start lies in the focused project. With focus "Alpha", "alpha/docs"
        // matches, but "Alphabet" does not, thanks to the "/" suffix.
        var fromFocused = focused is not null &&
            start.Area == NoteArea.Projects && (start.FolderPath.Equals(focused,
                StringComparison.OrdinalIgnoreCase)
            || start.FolderPath.StartsWith(focused + "/",
                StringComparison.OrdinalIgnoreCase));

        // Trocar a entrada sem reconstruir: a árvore é construída uma vez a seguir.
        _building = true;
        // _building stops the entry change from building the tree and selecting the root; the tree
        // is built once below and the start path is then selected.
        SelectedEntry = fromFocused
            ? Areas[0]
            : Areas.First(e => e.Area == start.Area && !e.IsFocusedProject);
        _building = false;
        BuildTree();
        Select(start.FolderPath);
    }

    private string? FocusedProjectName()
    {
        // An empty session focus means no focused project.
        if (_projectFocus.Current.Length <= 0)
        {
            return null;
        }

        // Returns the on-disk spelling of a top-level project matching the focus, or null when
        // that project no longer exists.
        return _projectPaths.FirstOrDefault(
            p => !p.Contains('/') && p.Equals(_projectFocus.Current, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Recarrega o disco (foco, criação, pastas sumidas) e reconstrói a árvore.</summary>
    public async Task ReloadAsync()
    {
        // Captured before reloading because BuildTree clears SelectedNode.
        var keep = Destination;
        await LoadFoldersAsync();
        BuildTree();
        // The vault may have been locked or unlocked since the last load, so views must re-read
        // the lock state.
        OnPropertyChanged(nameof(IsVaultLocked));
        // The previous folder is reselected only in the same area; if it vanished, Select falls
        // back to the root.
        Select(keep is not null && keep.Area == SelectedArea ? keep.FolderPath : string.Empty);
    }

    private async Task LoadFoldersAsync()
    {
        _snippetPaths = await _snippetFolders.ListAsync();
        _projectPaths = await _projectFolders.ListAsync();
        // A locked vault is not listed at all.
        _vaultPaths = _vault.IsUnlocked
            ? await _vaultFolders.ListAsync()
            : Array.Empty<string>(); // trancado: sem pastas

        // Informação de cada projeto (só pastas de primeiro nível).
        var infos = new Dictionary<string, ProjectInfo>(StringComparer.OrdinalIgnoreCase);
        // Info is fetched one project at a time, awaiting each call in turn.
        foreach (var project in _projectPaths.Where(p => !p.Contains('/')))
        {
            infos[project] = await _projectInfo.GetAsync(project);
        }

        // Swapped in whole at the end, so readers never see a partly filled map.
        _projectInfos = infos;
    }

    /// <summary>Seleciona (e ilumina/expande até) a pasta indicada.</summary>
    public void Select(string folderPath)
    {
        var path = DestinationRules.Normalize(folderPath);
        // No roots gives no selection; an empty path selects the root; otherwise a
        // case-insensitive path match, falling back to the root.
        var node = Roots.Count == 0 ? null
            : path.Length == 0 ? Roots[0]
            : FolderTreeBuilder.Walk(Roots).FirstOrDefault(
                n => n.FolderPath.Equals(path, StringComparison.OrdinalIgnoreCase))
              ?? Roots[0];
        if (node is null)
        {
            SelectedNode = null;
            return;
        }

        // Clears other selected nodes so that one node at most stays marked; the handler ignores
        // these deselections.
        foreach (var other in FolderTreeBuilder.Walk(Roots)
            .Where(n => n.IsSelected && !ReferenceEquals(n, node)))
        {
            other.IsSelected = false;
        }

        // Setting IsSelected also fires OnNodePropertyChanged, which assigns the same node; the
        // explicit assignment still covers the case where _building is set.
        node.IsSelected = true;
        SelectedNode = node;
        ExpandPathTo(node);
    }

    private void ExpandPathTo(FolderNodeViewModel node)
    {
        // Expands every root-kind node plus each node whose path prefixes the target. For "a/b/c",
        // "a" and "a/b" open; roots have an empty path, so they are matched by kind.
        foreach (var ancestor in FolderTreeBuilder.Walk(Roots)
            .Where(n => !ReferenceEquals(n, node)
                && (n.Kind is NodeKind.NotesRoot or NodeKind.VaultRoot or NodeKind.ProjectsRoot
                || node.FolderPath.StartsWith(n.FolderPath + "/",
                    StringComparison.OrdinalIgnoreCase))))
        {
            ancestor.IsExpanded = true;
        }
    }

    private void BuildTree()
    {
        // Detaches handlers from the old nodes so discarded nodes stop changing the selection.
        _building = true;
        foreach (var node in FolderTreeBuilder.Walk(Roots))
        {
            node.PropertyChanged -= OnNodePropertyChanged;
        }

        Roots.Clear();
        // A locked vault leaves Roots empty, so nothing can be selected and Destination stays
        // null.
        if (!IsVaultLocked)
        {
            var area = SelectedArea;
            var root = area switch
            {
                NoteArea.Projects => new FolderNodeViewModel(NodeKind.ProjectsRoot, Loc.T("common.projects"), ""),
                NoteArea.Vault => new FolderNodeViewModel(NodeKind.VaultRoot, Loc.T("common.vault"), "") { VaultUnlocked = true },
                _ => new FolderNodeViewModel(NodeKind.NotesRoot, Loc.T("common.notes"), ""),
            };
            var (paths, kind) = area switch
            {
                NoteArea.Projects => (_projectPaths, NodeKind.ProjectsFolder),
                NoteArea.Vault => (_vaultPaths, NodeKind.VaultFolder),
                _ => (_snippetPaths, NodeKind.NotesFolder),
            };
            // Entrada do projeto enfocado: a árvore mostra só esse projeto.
            var focused = SelectedEntry.Project;
            // Keeps only the focused project and the folders below it.
            if (focused is not null)
            {
                paths = paths.Where(p => p.Equals(focused, StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith(focused + "/",
                        StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Empty paths are skipped; project info (used for display and ordering) is passed only
            // in the projects area.
            FolderTreeBuilder.AddFolders(root, kind,
                paths.Where(p => p.Length > 0).Select(p => (p, string.Empty)), string.Empty,
                false, SelectedArea == NoteArea.Projects ? _projectInfos : null);
            if (SelectedArea == NoteArea.Projects)
            {
                // Dentro de cada projeto as pastas dos kinds ficam pela ordem
                // do projeto, não alfabética.
                foreach (var section in root.Children)
                {
                    FolderTreeBuilder.OrderKindFolders(section, _projectInfos, section.FolderPath);
                }
            }

            // For the focused entry its single project node becomes the root; if that project
            // vanished, the area root is used instead.
            var owner = SelectedEntry.IsFocusedProject && root.Children.Count > 0
                ? root.Children[0] : root; // o projeto enfocado passa a ser a raiz
            owner.IsExpanded = true;
            Roots.Add(owner);
        }

        foreach (var node in FolderTreeBuilder.Walk(Roots))
        {
            node.PropertyChanged += OnNodePropertyChanged;
        }

        _building = false;
        // The old node is gone, so the selection is cleared; callers follow with Select.
        SelectedNode = null;
    }

    private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes made outside a rebuild count as user selections.
        if (_building || e.PropertyName != nameof(FolderNodeViewModel.IsSelected))
        {
            return;
        }

        // Deselections are ignored; Select already clears other nodes.
        if (sender is FolderNodeViewModel node && node.IsSelected)
        {
            SelectedNode = node; // clique do utilizador: seleciona e revalida
        }
    }

    /// <summary>
    /// Runs when the user switches entry: the tree is rebuilt for the new area and its root
    /// selected, unless InitializeAsync is making the switch.
    /// </summary>
    partial void OnSelectedEntryChanged(AreaEntry value)
    {
        if (_building)
        {
            return;
        }

        BuildTree();
        Select(string.Empty);
    }
}
