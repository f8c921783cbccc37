/*
 * Main window view model: it takes every area's services through the constructor, listens to their
 * change events and pushes each reaction back onto the UI thread before refreshing. One `Roots`
 * collection holds the tree roots of all sections, and `RootsView` shows only those of
 * `SelectedSection`. `SelectedNode` and `SelectedSection` drive the many computed visibility and
 * label properties, each listed on the field it depends on. Project dashboard, start page and
 * folder status chips are all rebuilt from `_noteIndex.Notes` plus the loaded project infos.
 * `InitializeAsync` must run once after construction: it loads the project focus, then builds the
 * tree, then selects a first root if nothing is selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zaltavik.App.Sharing;
using Zaltavik.Core.Models;
using Zaltavik.Core.Markdown.Editing;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Maintenance;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Settings;
using Microsoft.Extensions.DependencyInjection;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private string? _pendingSelectKey;
    private string? _rebuildItemKey;
    private bool _isRebuilding;
    private string? _pendingSelectItemKey;

    private const string NotesArea = "snippets";
    private const string VaultArea = "vault";
    private const string ProjectsArea = "projects";
    /// <summary>
    /// One folder service per area: the default one, the "vault" keyed one and the "projects" keyed
    /// one, matching the keys used in the constructor.
    /// </summary>
    private readonly INoteFolderService _folderService;
    private readonly INoteFolderService _vaultFolderService;
    private readonly INoteFolderService _projectFolderService;
    private readonly ProjectInfoService _projectInfo;
    private readonly ProjectHistory _projectHistory;
    private readonly ProjectRecycleBin _projectBin;
    private readonly MaintenanceService _maintenance;
    private readonly McpAutoTag _mcpTag;
    private readonly INoteRepository _projectRepository;
    private readonly ProjectKindService _projectKinds;
    private readonly NoteService _projectNoteService;
    private readonly McpProjectFocus _projectFocus;
    private readonly NoteAreaMover _areaMover;
    private readonly NoteService _noteService;
    private readonly VaultNoteService _vaultNoteService;
    private readonly NoteMover _noteMover;
    private readonly IVaultService _vault;
    private readonly VaultAutoLocker _autoLocker;
    private readonly ClipboardManagerSwitch _clipboardSwitch;
    /// <summary>
    /// Ticks every second on the dispatcher thread; each tick only re-raises the change for
    /// VaultCountdownText so the bound countdown recomputes.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _countdownTimer;
    private readonly IVaultRepository _vaultRepository;
    private readonly ITemplateService _templateService;
    private readonly ClipboardPinService _pinService;
    private readonly FolderTemplateAssignments _templateAssignments;
    private readonly NoteIndex _noteIndex;
    private readonly SearchService _searchService;
    private readonly NetworkSharingService _sharing;
    private readonly IClipboardHistory _history;
    private readonly SmartFolderService _smartFolders;
    /// <summary>UI thread, captured at construction so index/history events (which may fire on a
    /// background thread) can marshal their notification back onto it.</summary>
    private readonly System.Threading.SynchronizationContext? _uiContext;

    private const int MaxHistory = 50;
    private const string DashboardKeyPrefix = "d:";
    public const string BinKeyPrefix = "b:";
    /// <summary>
    /// 2,097,152 bytes is 2 × 1024 × 1024, i.e. 2 MiB.
    /// </summary>
    private const long MaxImportBytes = 2097152L;
    private int _batchDepth;
    private bool _rebuildPending;
    private IReadOnlyDictionary<string, ProjectInfo>? _projectInfos;
    private FolderNodeViewModel? _keptOutNode;
    private bool _refreshingList;
    private bool _dashboardDisabled;

    /// <summary>
    /// Uses the default string comparer, so group keys here are matched case-sensitively.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _collapsedSmartGroups = new();
    /// <summary>
    /// Initial and maximum count of 1: at most one caller holds it at a time, which makes it usable
    /// as an async mutual-exclusion lock.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// The generated SelectedNode property raises change notifications for every property listed
    /// here; a new property that reads SelectedNode needs its own entry, or its binding will not
    /// update when the node changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreateNote))]
    [NotifyPropertyChangedFor(nameof(ShowListEmpty))]
    [NotifyPropertyChangedFor(nameof(ListEmptyText))]
    [NotifyPropertyChangedFor(nameof(IsClipboardView))]
    [NotifyPropertyChangedFor(nameof(IsTemplatesView))]
    [NotifyPropertyChangedFor(nameof(ShowNewNoteButton))]
    [NotifyPropertyChangedFor(nameof(ShowMarkFilter))]
    [NotifyPropertyChangedFor(nameof(MarkFilterTip))]
    [NotifyPropertyChangedFor(nameof(IsProjectsView))]
    [NotifyPropertyChangedFor(nameof(NewNoteLabel))]
    [NotifyPropertyChangedFor(nameof(NewNoteTip))]
    [NotifyPropertyChangedFor(nameof(NewNoteFromClipboardLabel))]
    [NotifyPropertyChangedFor(nameof(ShowStatusFilter))]
    [NotifyPropertyChangedFor(nameof(IsVaultView))]
    [NotifyPropertyChangedFor(nameof(ShowSetUpVault))]
    [NotifyPropertyChangedFor(nameof(ShowUnlockVault))]
    [NotifyPropertyChangedFor(nameof(ShowLockVault))]
    [NotifyPropertyChangedFor(nameof(ShowChangePassword))]
    [NotifyPropertyChangedFor(nameof(VaultInfoText))]
    [NotifyPropertyChangedFor(nameof(ShowVaultGate))]
    [NotifyPropertyChangedFor(nameof(ShowVaultSetup))]
    [NotifyPropertyChangedFor(nameof(ShowVaultUnlock))]
    [NotifyPropertyChangedFor(nameof(ShowVaultHeader))]
    [NotifyPropertyChangedFor(nameof(ShowClipboardHeader))]
    [NotifyPropertyChangedFor(nameof(ShowProjectDashboard))]
    [NotifyPropertyChangedFor(nameof(ShowStartPage))]
    [NotifyPropertyChangedFor(nameof(DashboardProjectName))]
    [NotifyPropertyChangedFor(nameof(ShowListAndEditor))]
    [NotifyPropertyChangedFor(nameof(ShowNewProjectButton))]
    [NotifyPropertyChangedFor(nameof(ListTitle))]
    private FolderNodeViewModel? _selectedNode;

    [ObservableProperty]
    private bool _onlyMarked;

    /// <summary>Default status filter: every document except those set to out.</summary>
    public const string NotClosedFilter = "!out";

    /// <summary>
    /// Changing the pin re-evaluates ShowFolderStatuses, which needs the pin to be set before the
    /// status chips appear.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFolderStatuses))]
    private bool _dashboardPinned;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEditorEmpty))]
    private MainListItem? _selectedItem;

    /// <summary>
    /// RootsView's filter compares each root's section to this value, and the vault gate, headers,
    /// dashboard and start page all depend on it not being the Search section.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearchView))]
    [NotifyPropertyChangedFor(nameof(ShowVaultGate))]
    [NotifyPropertyChangedFor(nameof(ShowVaultSetup))]
    [NotifyPropertyChangedFor(nameof(ShowVaultUnlock))]
    [NotifyPropertyChangedFor(nameof(ShowVaultHeader))]
    [NotifyPropertyChangedFor(nameof(ShowClipboardHeader))]
    [NotifyPropertyChangedFor(nameof(ShowProjectDashboard))]
    [NotifyPropertyChangedFor(nameof(ShowStartPage))]
    [NotifyPropertyChangedFor(nameof(ShowListAndEditor))]
    private MainSection _selectedSection;

    [ObservableProperty]
    private bool _isNavCompact;

    /// <summary>
    /// The toolkit generates UnpinDashboardCommand from this method for the view to bind.
    /// </summary>
    [RelayCommand]
    private void UnpinDashboard() => DashboardPinned = false;

    /// <summary>
    /// Hidden with no selected node and in the templates area; the tip below reads "pinned" for
    /// clipboard items and "flagged" for all other lists.
    /// </summary>
    public bool ShowMarkFilter => SelectedNode != null && !IsTemplatesView;
    public string MarkFilterTip => Loc.T(IsClipboardView ? "main.filterPinned" : "main.filterFlagged");

    public string ListTitle => SelectedNode?.Header ?? string.Empty;
    public bool ShowNewProjectButton => SelectedNode?.Kind == NodeKind.ProjectsRoot;
    /// <summary>"New document" in the project area, "New note" in the others.</summary>
    public string NewNoteLabel => Loc.T(IsProjectsView ? "main.newDocument" : "main.newNote");
    public string NewNoteTip => Loc.T(IsProjectsView ? "main.newDocumentTip" : "main.newNoteTip");
    public string NewNoteFromClipboardLabel =>
        Loc.T(IsProjectsView ? "main.newDocumentFromClipboard" : "main.newNoteFromClipboard");

    /// <summary>Shown only in the project area, where documents carry a status.</summary>
    public bool ShowStatusFilter => IsProjectsView;

    /// <summary>
    /// True for any non-empty filter, including the default "!out".
    /// </summary>
    public bool HasStatusFilter => _statusFilter.Length > 0;

    /// <summary>
    /// Unknown keys and the empty filter both produce an empty label, so the header shows no text
    /// for them.
    /// </summary>
    public string StatusFilterText => _statusFilter switch
    {
        "draft" => Loc.T("status.draft"),
        "working" => Loc.T("status.working"),
        "done" => Loc.T("status.done"),
        "out" => Loc.T("status.out"),
        "obsolete" => Loc.T("status.obsolete"),
        NotClosedFilter => Loc.T("status.filter.notClosed"),
        _ => string.Empty,
    };

    /// <summary>
    /// Starts at NotClosedFilter, so a fresh view hides documents whose status is out, and
    /// HasStatusFilter and StatusFilterActive are already true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusFilterActive))]
    [NotifyPropertyChangedFor(nameof(HasStatusFilter))]
    [NotifyPropertyChangedFor(nameof(StatusFilterText))]
    private string _statusFilter = NotClosedFilter;

    /// <summary>
    /// All three conditions must hold: pinned, dashboard not disabled, and at least one status
    /// count to show.
    /// </summary>
    public bool ShowFolderStatuses => DashboardPinned && !DashboardDisabled && FolderStatuses.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFolderStatuses))]
    private IReadOnlyList<FolderStatusItem> _folderStatuses = Array.Empty<FolderStatusItem>();

    /// <summary>
    /// Builds one status chip per document status found among the project notes under the selected
    /// projects folder, for the pinned dashboard strip.
    /// </summary>
    private void UpdateFolderStatuses()
    {
        var node = SelectedNode;
        // Chips only make sense for a plain projects folder; any other node, a node that is itself
        // a project, or no node clears the list.
        if (node is null || node.Kind != NodeKind.ProjectsFolder || node.IsProject)
        {
            FolderStatuses = Array.Empty<FolderStatusItem>();
            return;
        }
        // Matches the folder itself and its subfolders; appending "/" keeps "a/b" from matching a
        // sibling like "a/bc" while still matching "a/b/c". Comparisons ignore case.
        var notes = _noteIndex.Notes
            .Select(n => n.Note)
            .Where(n => n.IsProject
                        && (n.FolderPath.Equals(node.FolderPath, StringComparison.OrdinalIgnoreCase)
                            || n.FolderPath.StartsWith(node.FolderPath + "/", StringComparison.OrdinalIgnoreCase)));
        FolderStatuses = ProjectDocumentCounts.ByStatus(notes)
            .Select(count =>
            {
                // The same key feeds the short label ("status.<key>.short"), the selected flag and
                // the filter value, so all three stay in step.
                var key = NoteStatus.Key(count.Status);
                // The selected flag is a snapshot of StatusFilter at build time; a chip's state
                // only changes when this list is rebuilt.
                return new FolderStatusItem(
                    key,
                    NoteStatus.Label(count.Status),
                    Loc.T("status." + key + ".short"),
                    count.Count,
                    StatusFilter == key,
                    new RelayCommand(() => StatusFilter = StatusFilter == key ? NotClosedFilter : key));
            })
            .ToList();
    }

    /// <summary>Whether any view-only filter is on (the status filter or the status sort) — used to
    /// mark the header button and to show the reset, so a quietly narrowed list is visible.</summary>
    public bool StatusFilterActive => StatusFilter.Length > 0 || SortByStatus;

    /// <summary>Sorts the list by status.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusFilterActive))]
    private bool _sortByStatus;

    [ObservableProperty]
    private int _listViewMode = 1;

    /// <summary>
    /// Holds the roots of every section; the tree itself sees them through RootsView.
    /// </summary>
    public ObservableCollection<FolderNodeViewModel> Roots { get; } = new();
    /// <summary>The root nodes of the selected section; the tree binds to this rather than to
    /// <see cref="Roots"/>.</summary>
    public System.ComponentModel.ICollectionView RootsView { get; }
    private readonly List<string> _noteHistory = new();
    /// <summary>
    /// Starts at -1, meaning no history entry is current yet.
    /// </summary>
    private int _historyPosition = -1;
    private bool _navigatingHistory;
    private IReadOnlyList<NoteTemplate> _templates = Array.Empty<NoteTemplate>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowListEmpty))]
    [NotifyPropertyChangedFor(nameof(ListEmptyText))]
    private IReadOnlyList<MainListItem> _items = Array.Empty<MainListItem>();

    public EditorViewModel Editor { get; }
    public SearchPageViewModel SearchPage { get; }
    public ProjectDashboardViewModel Dashboard { get; }

    /// <summary>Start page (projects root): the known projects that pass the
    /// <see cref="StartProjectFilter"/>.</summary>
    [ObservableProperty]
    private IReadOnlyList<ProjectSummaryItem> _startProjects = Array.Empty<ProjectSummaryItem>();

    /// <summary>Filter on the start page, matched against project name and description.</summary>
    [ObservableProperty]
    private string _startProjectFilter = string.Empty;

    [ObservableProperty]
    private bool _isClipboardTracking = true;

    public ObservableCollection<string> TemplateFolders { get; } = new();

    private readonly Dictionary<MainSection, string> _lastNodeKey = new();
    private readonly Dictionary<MainSection, string> _lastItemKey = new();

    public List<BinItem> LastTrashed { get; } = new();
    private IReadOnlyList<BinItem> _binItems = Array.Empty<BinItem>();
    private string _binProject = string.Empty;

    /// <summary>
    /// Keyed parameters pick the vault and projects variants of a service; the unkeyed ones serve
    /// the notes area.
    /// </summary>
    public MainViewModel(
        INoteFolderService folderService,
        [FromKeyedServices("vault")] INoteFolderService vaultFolderService,
        [FromKeyedServices("projects")] INoteFolderService projectFolderService,
        [FromKeyedServices("projects")] NoteService projectNoteService,
        NoteService noteService,
        VaultNoteService vaultNoteService,
        NoteMover noteMover,
        IVaultService vault,
        IVaultRepository vaultRepository,
        ITemplateService templateService,
        FolderTemplateAssignments templateAssignments,
        ClipboardPinService pinService,
        NoteIndex noteIndex,
        IClipboardHistory history,
        EditorViewModel editor,
        VaultAutoLocker autoLocker,
        SearchService searchService,
        SearchPageViewModel searchPage,
        NetworkSharingService sharing,
        SmartFolderService smartFolders,
        McpProjectFocus projectFocus,
        NoteAreaMover areaMover,
        ClipboardManagerSwitch clipboardSwitch,
        ProjectInfoService projectInfo,
        ProjectKindService projectKinds,
        ProjectHistory projectHistory,
        [FromKeyedServices("projects")] INoteRepository projectRepository,
        ProjectRecycleBin projectBin,
        McpAutoTag mcpTag,
        MaintenanceService maintenance)
    {
        _maintenance = maintenance;
        _mcpTag = mcpTag;
        _projectBin = projectBin;
        _projectHistory = projectHistory;
        _projectRepository = projectRepository;
        _projectInfo = projectInfo;
        _projectKinds = projectKinds;
        _clipboardSwitch = clipboardSwitch;
        // Runs on the UI thread because SelectedSection and the refresh touch bound state; when
        // the switch turns off while the clipboard section is shown, the view moves to Notes
        // before refreshing.
        clipboardSwitch.Changed += (_, _) => PostToUi(() =>
        {
            OnPropertyChanged(nameof(ClipboardEnabled));
            // The clipboard section goes away when disabled; fall back to Notes.
            if (!clipboardSwitch.Enabled && SelectedSection == MainSection.Clipboard)
                SelectedSection = MainSection.Notes;
            RefreshOnUiThread();
        });
        _areaMover = areaMover;
        _projectFocus = projectFocus;
        // The focus change notification is posted, while the refresh goes through
        // RefreshOnUiThread separately.
        projectFocus.Changed += (_, _) =>
        {
            PostToUi(RaiseProjectFocusChanged);
            RefreshOnUiThread();
        };
        _smartFolders = smartFolders;
        smartFolders.Changed += (_, _) => RefreshOnUiThread();
        _sharing = sharing;
        // Sharing changes only affect marks on list items, so the list is rebuilt while keeping
        // the current selection.
        sharing.Changed += (_, _) => PostToUi(() => RefreshList(keepSelection: true));
        SearchPage = searchPage;
        // The dashboard gets callbacks instead of this view model: opening a note is
        // fire-and-forget, and dashboard items are always built as project documents, never vault ones.
        Dashboard = new ProjectDashboardViewModel(
            note => _ = ShowNoteAsync(note),
            note => ToNoteListItem(note, vault: false, project: true));
        // A search result is opened through GoTo, which moves the main view to that result.
        searchPage.OpenRequested += (_, result) => GoTo(result);
        _folderService = folderService;
        _vaultFolderService = vaultFolderService;
        _projectFolderService = projectFolderService;
        _projectNoteService = projectNoteService;
        _noteService = noteService;
        _vaultNoteService = vaultNoteService;
        _noteMover = noteMover;
        _vault = vault;
        _autoLocker = autoLocker;
        // Built on the constructing thread, which ties its ticks to that thread's dispatcher.
        _countdownTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += (_, _) => OnPropertyChanged(nameof(VaultCountdownText));
        _vaultRepository = vaultRepository;
        _templateService = templateService;
        _templateAssignments = templateAssignments;
        _pinService = pinService;
        _noteIndex = noteIndex;
        _history = history;
        _searchService = searchService;
        // GetDefaultView returns the one shared default view of Roots, so this filter applies
        // wherever that default view is bound.
        RootsView = System.Windows.Data.CollectionViewSource.GetDefaultView(Roots);
        // Roots of other sections stay in Roots but are filtered out of the visible tree.
        RootsView.Filter = o =>
            o is FolderNodeViewModel r && SectionOf(r) == SelectedSection;
        Editor = editor;
        // Captured after the event handlers above are attached, and only meaningful when the view
        // model is created on the UI thread; elsewhere Current may be null.
        _uiContext = System.Threading.SynchronizationContext.Current;
        // Any index change triggers a full refresh, which is how lists and dashboards pick up
        // edits from the index.
        noteIndex.Changed += (_, _) => RefreshOnUiThread();
        // The count notification is posted separately so the badge updates even though it is
        // computed directly from the history items.
        history.Changed += (_, _) =>
        {
            PostToUi(() => OnPropertyChanged(nameof(ClipboardCount)));
            RefreshOnUiThread();
        };
        // Vault lock and unlock change many gate properties, so the handler runs on the UI thread.
        vault.StateChanged += (_, _) => PostToUi(OnVaultStateChanged);
    }

    /// <summary>Link targets for the open note: indexed notes of the same area (project or not),
    /// vault notes only while the vault is unlocked, without the open note itself. None while a
    /// vault note is open.</summary>
    public IReadOnlyList<Core.Markdown.Editing.LinkTarget> GetLinkTargets()
    {
        // With a vault note open no targets are offered at all, so the self-exclusion below only
        // needs to handle non-vault notes.
        if (Editor.IsOpenNoteInVault)
            return Array.Empty<Core.Markdown.Editing.LinkTarget>();
        var fromProject = Editor.IsOpenNoteInProject;
        var list = new List<Core.Markdown.Editing.LinkTarget>();
        // A note qualifies when it has a relative path, lives in the same area kind as the open
        // note (project or not), is not a vault note while the vault is locked, and, for non-vault
        // notes, is not the open path, compared ignoring case.
        list.AddRange(_noteIndex.Notes
            .Where(n => n.Note.RelativePath is not null && n.Note.IsProject == fromProject)
            .Where(n => (!n.Note.IsVault || _vault.IsUnlocked)
                        && (n.Note.IsVault || !string.Equals(n.Note.RelativePath, Editor.OpenPath, StringComparison.OrdinalIgnoreCase)))
            .Select(n => new Core.Markdown.Editing.LinkTarget(n.Note.Title, n.Note.RelativePath!, NoteAreas.Of(n.Note))));
        return list;
    }

    /// <summary>
    /// Sharing marks live on dashboard and start page items, so re-running RefreshDashboard redraws
    /// them.
    /// </summary>
    public void RefreshSharingMarks() => RefreshDashboard();

    /// <summary>
    /// Refreshes whichever project overview is showing: a dashboard node's dashboard, or the start
    /// page for the projects root; other nodes need nothing.
    /// </summary>
    private void RefreshDashboard()
    {
        var node = SelectedNode;
        if (node is not null && node.ShowsDashboard)
        {
            // Stays null when project infos are not loaded yet or hold no entry for this folder;
            // the dashboard then refreshes without info.
            ProjectInfo? info = null;
            _projectInfos?.TryGetValue(node.FolderPath, out info);
            Dashboard.Refresh(node.FolderPath, _noteIndex.Notes.Select(n => n.Note), info);
            return;
        }
        if (SelectedNode?.Kind == NodeKind.ProjectsRoot)
            RefreshStartProjects();
    }

    /// <summary>
    /// Builds one summary card per known project, taken from the keys of the loaded project infos.
    /// </summary>
    private void RefreshStartProjects()
    {
        // Materialised once because it is enumerated again for every project below.
        var notes = _noteIndex.Notes.Select(n => n.Note).ToList();
        // With no project infos loaded the start page is empty. An empty filter keeps every
        // project; otherwise a project stays if its name or its description contains the filter
        // text, ignoring case.
        StartProjects = (_projectInfos?.Keys ?? Enumerable.Empty<string>())
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .Where(project => StartProjectFilter.Length == 0
                              || project.Contains(StartProjectFilter, StringComparison.CurrentCultureIgnoreCase)
                              || (_projectInfos!.TryGetValue(project, out var info)
                                  && (info.Description ?? string.Empty).Contains(StartProjectFilter, StringComparison.CurrentCultureIgnoreCase)))
            .Select(project =>
            {
                var counts = ProjectDocumentCounts.ByStatus(ProjectDocumentCounts.DocumentsOf(notes, project));
                var countItems = counts
                    .Select(c => new StatusCountItem(NoteStatus.Key(c.Status), NoteStatus.Label(c.Status), c.Count))
                    .ToList();
                // Only Draft, Working, Done and Out enter the bar; any other status still counts
                // in the total. Example: 2 draft, 3 done and 1 of another status give total 6 and
                // bar segments draft 2, done 3.
                var bar = counts
                    .Where(c => c.Status is DocumentStatus.Draft or DocumentStatus.Working
                                or DocumentStatus.Done or DocumentStatus.Out)
                    .Select(c => new BarSegment(NoteStatus.Key(c.Status), c.Count))
                    .ToList();
                // The null-forgiving operator holds because projects only come from _projectInfos
                // keys, which needs it non-null.
                var description = _projectInfos!.TryGetValue(project, out var info)
                    ? info.Description ?? string.Empty
                    : string.Empty;
                return new ProjectSummaryItem(
                    project,
                    description,
                    counts.Sum(c => c.Count),
                    countItems,
                    bar,
                    new RelayCommand(() => OpenProjectDashboard(project)));
            })
            .ToList();
    }

    /// <summary>
    /// Finds the first dashboard node in the tree whose folder path equals the project, ignoring
    /// case, and selects it; with no match nothing happens.
    /// </summary>
    private void OpenProjectDashboard(string project)
    {
        var node = FolderTreeBuilder.Walk(Roots)
            .FirstOrDefault(n => n.ShowsDashboard && n.FolderPath.Equals(project, StringComparison.OrdinalIgnoreCase));
        if (node is not null)
            node.IsSelected = true;
    }

    /// <summary>
    /// Project focus is loaded before the tree is built and before its change is raised, so the
    /// first tree build sees the stored focus.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _projectFocus.LoadAsync(default);
        RaiseProjectFocusChanged();
        await RebuildTreeAsync();
        // Falls back to Roots[0], the first root in the unfiltered collection, which need not
        // belong to the current section.
        if (SelectedNode is null && Roots.Count > 0)
            Roots[0].IsSelected = true;
    }

    public bool IsSearchView => SelectedSection == MainSection.Search;

    public int ClipboardCount => _history.Items.Count;

    public bool ClipboardEnabled => _clipboardSwitch.Enabled;

    /// <summary>
    /// In a locked vault the empty hint is suppressed, because the vault gate is shown instead of
    /// the list.
    /// </summary>
    public bool ShowListEmpty => Items.Count == 0 && (!IsVaultView || _vault.IsUnlocked);

    /// <summary>
    /// A null node falls through to the generic empty-folder text.
    /// </summary>
    public string ListEmptyText => SelectedNode?.Kind switch
    {
        NodeKind.ClipboardRoot or NodeKind.SmartGroup or NodeKind.SmartFolder => Loc.T("main.emptyClipboard"),
        NodeKind.TemplatesRoot => Loc.T("main.emptyTemplates"),
        NodeKind.ProjectsRoot => Loc.T("main.emptyProjectsRoot"),
        NodeKind.ProjectsFolder => Loc.T("main.emptyProjectFolder"),
        NodeKind.ProjectBin => Loc.T("bin.emptyList"),
        NodeKind.ProjectOut or NodeKind.ProjectOutGroup => Loc.T("out.emptyList"),
        _ => Loc.T("main.emptyFolder"),
    };

    public bool ShowEditorEmpty => SelectedItem is null;

    /// <summary>
    /// Example: in the vault section with the vault locked and never set up, the gate shows the
    /// setup panel; once set up, the unlock panel. Search hides the gate.
    /// </summary>
    public bool ShowVaultGate => !IsSearchView && IsVaultView && !_vault.IsUnlocked;

    public bool ShowVaultSetup => ShowVaultGate && !_vault.IsSetUp;

    public bool ShowVaultUnlock => ShowVaultGate && _vault.IsSetUp;

    public bool ShowVaultHeader => !IsSearchView && IsVaultView && _vault.IsUnlocked;

    public bool ShowClipboardHeader => !IsSearchView && IsClipboardView;

    /// <summary>
    /// Reads the private field directly; no change notification is raised for it here.
    /// </summary>
    public bool ShowProjectDashboard =>
        !_dashboardDisabled && !IsSearchView && (SelectedNode?.ShowsDashboard ?? false);

    public bool ShowStartPage => !IsSearchView && SelectedNode?.Kind == NodeKind.ProjectsRoot;

    /// <summary>
    /// The list and editor show only when none of the three full-page views (vault gate, dashboard,
    /// start page) is active.
    /// </summary>
    public bool ShowListAndEditor => !ShowVaultGate && !ShowProjectDashboard && !ShowStartPage;

    /// <summary>
    /// The dashboard's project name is the node's folder path; any node that does not show a
    /// dashboard yields an empty string.
    /// </summary>
    public string DashboardProjectName
    {
        get
        {
            var node = SelectedNode;
            if (node is null || !node.ShowsDashboard)
                return string.Empty;
            return node.FolderPath;
        }
    }

    /// <summary>
    /// The int cast truncates, so a 90-second period reads as 1 minute.
    /// </summary>
    public string VaultAutoLockText =>
        Loc.F("main.autoLockAfter", (int)_autoLocker.Period.TotalMinutes);
}
