using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;
using Wpf.Ui.Controls;

namespace Zaltavik.App.ViewModels;

/// <summary>Hoofdscherm: navigatieboom, noteneditor en zoeken.</summary>

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>De aftelling; leeg wanneer de kluis vergrendeld is.</summary>
    public string VaultCountdownText
    {
        get
        {
            var remaining = _autoLocker.Remaining;
            // Minutes are whole minutes and seconds two digits; e.g. 125 seconds remaining shows
            // as "2:05".
            return remaining is { } r
                ? Core.Localization.Loc.F("main.locksIn", $"{(int)r.TotalMinutes}:{r.Seconds:00}")
                : string.Empty;
        }
    }

    /// <summary>
    /// Vult de mappenlijst van de template-pagina met de huidige koppelingen van deze template.
    /// </summary>
    private async Task LoadTemplateFoldersAsync(string fileName)
    {
        var folders = await _templateAssignments.ListFoldersAsync(fileName);
        TemplateFolders.Clear();
        foreach (var (area, path) in folders)
        {
            var section = area == VaultArea ? Core.Localization.Loc.T("common.vault") : area == ProjectsArea ? Core.Localization.Loc.T("common.projects") : Core.Localization.Loc.T("common.notes");
            // Builds a readable path such as "Notes › a › b" from the area and the slash-separated
            // path; empty segments are dropped.
            TemplateFolders.Add(string.Join(" › ", new[] { section }.Concat(path.Split('/', StringSplitOptions.RemoveEmptyEntries))));
        }
    }

    /// <summary>
    /// Alle mappen van de huidige sectie, plat op een rij; wortels die een groepskop zijn vallen weg.
    /// </summary>
    public IReadOnlyList<FolderNodeViewModel> FlatFolders =>
        FolderTreeBuilder.Walk(Roots.Where(r => SectionOf(r) == SelectedSection && !r.IsGroupHeader))
            .ToList();

    /// <summary>
    /// De mappen voor de verplaats-/kopieerkiezer: de mappen van <see cref="FlatFolders"/> zonder
    /// de Projecten-wortel en zonder de projectmappen zelf. In Projecten wordt de lijst gegroepeerd.
    /// </summary>
    public ICollectionView FolderChoices
    {
        get
        {
            // Project folders themselves and the Projects root are not valid targets, only folders
            // inside them.
            var list = FlatFolders.Where(f =>
                !f.IsProjectsRoot && !(f is { Kind: NodeKind.ProjectsFolder, IsProject: true })).ToList();
            // De soortmappen krijgen in de kiezer een label met hun project erbij.
            if (_projectInfos is not null)
            {
                foreach (var folder in list.Where(f =>
                    f is { Kind: NodeKind.ProjectsFolder, DocKind: not null } and { IsProject: false }))
                {
                    var split = folder.FolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    // Assumes kind folders lie at least two levels deep (project/kind); a shorter
                    // path would throw here.
                    var groupPath = split[0] + "/" + split[1];
                    // The label is cleared when the project is unknown, so a stale label from an
                    // earlier call does not remain.
                    folder.KindFolderLabel = _projectInfos.ContainsKey(split[0])
                        ? FolderTreeBuilder.KindLabel(_projectInfos, groupPath, folder.DocKind!.Value, split[1])
                        : null;
                }
            }
            var view = new ListCollectionView(list);
            if (SelectedSection == MainSection.Projects)
            {
                // Groups Projects choices by the nodes' ComboGroup property.
                view.GroupDescriptions.Add(new PropertyGroupDescription("ComboGroup"));
            }
            return view;
        }
    }

    /// <summary>Of het dashboard uitstaat.</summary>
    public bool DashboardDisabled
    {
        get => _dashboardDisabled;
        set
        {
            if (_dashboardDisabled == value) return;
            _dashboardDisabled = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowProjectDashboard));
            OnPropertyChanged(nameof(ShowFolderStatuses));
            OnPropertyChanged(nameof(ShowListAndEditor));
            // Only a node that shows a dashboard needs its list and dashboard reloaded when this
            // setting changes.
            if (SelectedNode is { ShowsDashboard: true })
            {
                RefreshList(false);
                RefreshDashboard();
            }
        }
    }

    /// <summary>De tekst van de kluisknop in de navigatie: open of vergrendeld.</summary>
    public string VaultNavText => _vault.IsUnlocked
        ? Core.Localization.Loc.T("main.unlockedText")
        : Core.Localization.Loc.T("main.lockedText");

    /// <summary>Of de kluis nu open is.</summary>
    public bool IsVaultNavUnlocked => _vault.IsUnlocked;

    /// <summary>Met welk hoofdonderdeel een mapsoort in de boom hoort (Projecten incl. Bin).</summary>
    private static MainSection SectionOf(FolderNodeViewModel node) => SectionOf(node.Kind);

    private static MainSection SectionOf(NodeKind kind) => kind switch
    {
        NodeKind.VaultRoot or NodeKind.VaultFolder => MainSection.Vault,
        NodeKind.ProjectsRoot or NodeKind.ProjectsFolder or NodeKind.ProjectBin
            or NodeKind.ProjectOut or NodeKind.ProjectOutGroup or NodeKind.GroupHeader => MainSection.Projects,
        NodeKind.ClipboardRoot or NodeKind.SmartGroup or NodeKind.SmartFolder => MainSection.Clipboard,
        NodeKind.TemplatesRoot => MainSection.Templates,
        _ => MainSection.Notes
    };

    /// <summary>Selecteert een node en, als gegeven, een item daarin.</summary>
    private void SelectItemIn(FolderNodeViewModel node, string? itemKey)
    {
        // Deselects the previous node first so only one node shows as selected.
        if (SelectedNode is not null && SelectedNode != node) SelectedNode.IsSelected = false;
        node.IsSelected = true;
        if (!ReferenceEquals(SelectedNode, node)) SelectedNode = node;
        if (itemKey is not null)
            SelectedItem = Items.FirstOrDefault(i => i.Key == itemKey) ?? SelectedItem;
    }

    /// <summary>
    /// Zoekt over notes, projecten en klembord-items, en over de kluis alleen als die open is;
    /// hooguit 30 resultaten.
    /// </summary>
    public IReadOnlyList<SearchResult> SearchAll(string text)
    {
        var scope = SearchScope.Notes | SearchScope.Clipboard | SearchScope.Projects |
                    (_vault.IsUnlocked ? SearchScope.Vault : default);
        // Searches only the vault when it is unlocked; the result is capped at 30.
        return _searchService.Search(text, scope, false).Take(30).ToList();
    }

    /// <summary>Opent de sectie, mappenboom en eventueel het item van een zoekresultaat.</summary>
    public void GoTo(SearchResult result)
    {
        string nodeKey;
        string? itemKey;
        if (result.Note is { } note)
        {
            nodeKey = NodeKey(note.IsVault, note.FolderPath, note.IsProject);
            itemKey = NoteKey(note);
        }
        else if (result.ClipboardItem is { } clip)
        {
            // Het filter op gemarkeerd blijft alleen aan als het item gepind is.
            nodeKey = $"{NodeKind.ClipboardRoot}:";
            // Clears the marked-only filter unless the clipboard item is pinned, so the item stays
            // visible in the list.
            OnlyMarked &= clip.IsPinned;
            itemKey = "c:" + clip.Id;
        }
        else return;

        var nodes = FolderTreeBuilder.Walk(Roots).ToList();
        var target = nodes.FirstOrDefault(n => n.Key == nodeKey);
        if (target is null) return;

        // Remembered for the target's section first, so the section switch (and its idle retry)
        // lands on the target and not on the section's last or first folder.
        _lastNodeKey[SectionOf(target)] = target.Key;
        if (itemKey is not null) _lastItemKey[SectionOf(target)] = itemKey;
        SelectedSection = SectionOf(target);
        // Expands every ancestor so the target node is visible in the tree.
        foreach (var ancestor in AncestorKeys(nodeKey))
        {
            var folder = nodes.FirstOrDefault(n => n.Key == ancestor);
            if (folder is not null) folder.IsExpanded = true;
        }
        if (SelectedNode is not null && SelectedNode != target) SelectedNode.IsSelected = false;
        target.IsSelected = true;

        // When the item key is not in the list, the current item stays selected.
        SelectedItem = Items.FirstOrDefault(i => i.Key == itemKey) ?? SelectedItem;
    }

    private async Task OpenTemplateAndFoldersAsync(string fileName, string title)
    {
        await Task.WhenAll(
            Editor.OpenTemplateAsync(fileName, title),
            LoadTemplateFoldersAsync(fileName));
    }

    // ---------- Navigatiegeschiedenis ----------

    /// <summary>Of er een note waarnaartoe kan worden teruggegaan.</summary>
    public bool CanGoBack => _historyPosition > 0;

    /// <summary>Of er een note is waarnaartoe kan worden doorgegaan.</summary>
    public bool CanGoForward => _historyPosition >= 0 && _historyPosition < _noteHistory.Count - 1;

    /// <summary>Gaat één stap terug in de noteneditor-geschiedenis. Geeft een fout terug.</summary>
    public Task<string?> GoBackAsync(Func<Task<bool>>? unlockVault = null) => GoInHistoryAsync(-1, unlockVault);

    /// <summary>Gaat één stap vooruit in de noteneditor-geschiedenis. Geeft een fout terug.</summary>
    public Task<string?> GoForwardAsync(Func<Task<bool>>? unlockVault = null) => GoInHistoryAsync(1, unlockVault);

    /// <summary>
    /// Neemt een bekeken note in de geschiedenis op, na de huidige positie — alles dáárna gaat weg,
    /// zoals in een browser. Een opening van wat bovenaan staat telt niet dubbel.
    /// </summary>
    private void RecordInHistory(string key)
    {
        // While stepping through history the opened note or dashboard must not be recorded again,
        // otherwise going back would cut off the forward entries.
        if (_navigatingHistory || (_historyPosition >= 0 && _noteHistory[_historyPosition] == key)) return;
        // Drops everything after the current position, like a browser. With position -1 (empty
        // history) this removes from index 0, which is the whole list.
        _noteHistory.RemoveRange(_historyPosition + 1, _noteHistory.Count - _historyPosition - 1);
        _noteHistory.Add(key);
        // Trims the oldest entry once the cap is exceeded; the position is then reset to the last
        // entry, so it stays valid after the shift.
        if (_noteHistory.Count > MaxHistory) _noteHistory.RemoveAt(0);
        _historyPosition = _noteHistory.Count - 1;
        RaiseHistoryChanged();
    }

    /// <summary>Meldt dat terug en vooruit veranderd kunnen zijn.</summary>
    private void RaiseHistoryChanged()
    {
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
    }

    /// <summary>
    /// Loopt de geschiedenis in met <paramref name="step"/> (−1 terug, +1 vooruit). Een dashboard-stap
    /// selecteert de map van dat dashboard opnieuw; een note-stap toont de note. Stappen die niet
    /// meer bestaan vallen weg.
    /// </summary>
    private async Task<string?> GoInHistoryAsync(int step, Func<Task<bool>>? unlockVault)
    {
        var position = _historyPosition + step;
        while (position >= 0 && position < _noteHistory.Count)
        {
            var key = _noteHistory[position];
            if (key.StartsWith(DashboardKeyPrefix, StringComparison.Ordinal))
            {
                // A dashboard key with nothing after the prefix stands for the Projects overview,
                // which is looked up by kind; otherwise the rest is a project folder path.
                var nodeKey = key.Length == DashboardKeyPrefix.Length
                    ? FolderTreeBuilder.Walk(Roots).FirstOrDefault(n => n.Kind == NodeKind.ProjectsRoot)?.Key
                    : NodeKey(false, key[DashboardKeyPrefix.Length..], true);
                if (nodeKey is not null && FolderTreeBuilder.Walk(Roots).Any(n =>
                        n.Key == nodeKey && (n.ShowsDashboard || n.Kind == NodeKind.ProjectsRoot)))
                {
                    _historyPosition = position;
                    // Set before the rebuild so the dashboard the rebuild selects is not recorded
                    // as a new history entry.
                    _navigatingHistory = true;
                    try
                    {
                        _pendingSelectKey = nodeKey;
                        await RebuildTreeAsync();
                    }
                    finally
                    {
                        _navigatingHistory = false;
                    }
                    RaiseHistoryChanged();
                    return null;
                }
                // Het dashboard bestaat niet meer: deze stap valt weg.
                _noteHistory.RemoveAt(position);
                // Going back, removing the entry shifts everything after it down one, so both the
                // probe position and the current position move left; going forward the same index
                // already holds the next entry, so no adjustment is needed.
                if (step < 0) { position--; _historyPosition--; }
                continue;
            }
            var vault = key.StartsWith("v:", StringComparison.Ordinal);
            var project = key.StartsWith("p:", StringComparison.Ordinal);
            // Een kluisnote vraagt eerst om ontgrendeling.
            var justUnlocked = false;
            if (vault && !_vault.IsUnlocked)
            {
                if (unlockVault is null) return Core.Localization.Loc.T("editor.linkVaultLocked");
                if (!await unlockVault()) return null;
                justUnlocked = true;
            }

            // Keys carry a two-character prefix such as "v:" or "p:", stripped here before looking
            // up the note.
            var note = await FindNoteAsync(vault, key[2..], justUnlocked, project);
            // Een note die er niet meer is, valt uit de geschiedenis.
            if (note is null)
            {
                _noteHistory.RemoveAt(position);
                // Same index bookkeeping as for a vanished dashboard: going back moves one left
                // past the removed entry, going forward retries the same index.
                if (step < 0) { position--; _historyPosition--; }
                continue;
            }
            _historyPosition = position;
            _navigatingHistory = true;
            try
            {
                await ShowNoteAsync(note);
            }
            finally
            {
                _navigatingHistory = false;
            }
            RaiseHistoryChanged();
            return null;
        }
        // Walked off either end without finding a live entry; removals may still have changed what
        // back and forward can reach.
        RaiseHistoryChanged();
        return null;
    }

    private void RefreshOnUiThread() => PostToUi(() =>
    {
        _ = RefreshAsync();
    });

    private void PostToUi(Action action)
    {
        // Runs inline when no UI context was captured or when already on it, otherwise posts
        // asynchronously.
        if (_uiContext is null || SynchronizationContext.Current == _uiContext)
        {
            action();
            return;
        }

        _uiContext.Post(_ => action(), null);
    }

    private async Task RefreshAsync()
    {
        try
        {
            await RebuildTreeAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A background refresh must not crash the app.
        }
    }

    /// <summary>
    /// Bundelt mapbewerkingen: tussen BeginBatch en EndBatchAsync wordt de boom pas aan het eind
    /// één keer opnieuw opgebouwd.
    /// </summary>
    public void BeginBatch() => _batchDepth++;
    public async Task EndBatchAsync()
    {
        // Only the call that brings the depth back to zero rebuilds, so nested batches work; an
        // unmatched extra call drives the depth negative.
        if (--_batchDepth == 0 && _rebuildPending)
        {
            _rebuildPending = false;
            await RebuildTreeAsync();
        }
    }

    private async Task RebuildTreeAsync()
    {
        // Inside a batch only a flag is set; the outermost EndBatchAsync performs the single
        // rebuild.
        if (_batchDepth > 0)
        {
            _rebuildPending = true;
            return;
        }

        // Serialises rebuilds so background refreshes and user actions cannot interleave while
        // Roots is cleared and refilled.
        await _refreshLock.WaitAsync();
        try
        {
            _isRebuilding = true;
            var folders = await _folderService.ListAsync();
            var projectFolders = await _projectFolderService.ListAsync();
            // De gegevens van alle topprojecten, per projectpad.
            var projectInfos = new Dictionary<string, ProjectInfo>(StringComparer.OrdinalIgnoreCase);
            // Only top-level projects (paths without a slash) get project info.
            foreach (var path in projectFolders.Where(f => !f.Contains('/')))
                projectInfos[path] = await _projectInfo.GetAsync(path);
            _projectInfos = projectInfos;
            OnPropertyChanged(nameof(ProjectFocusScopeText));
            var vaultStructure = await _vaultRepository.GetStructureAsync();
            var templateLoad = await _templateService.ListAsync();
            _templates = templateLoad.Templates;
            // Expanded state is taken from the old tree by key before it is replaced, so open
            // folders stay open.
            var expanded = new HashSet<string>(
                FolderTreeBuilder.Walk(Roots).Where(n => n.IsExpanded).Select(n => n.Key));
            // A pending key from navigation wins over the current selection.
            var selectedKeyOnEntry = _pendingSelectKey ?? SelectedNode?.Key;
            if (_pendingSelectKey is not null)
            {
                // Laat de ouders opengeklapt, anders valt de nieuwe node buiten beeld.
                expanded.UnionWith(AncestorKeys(_pendingSelectKey));
                _pendingSelectKey = null;
            }
            var selectedItemKey = _pendingSelectItemKey ?? SelectedItem?.Key;
            _rebuildItemKey = selectedItemKey;
            _pendingSelectItemKey = null;
            var firstLoad = Roots.Count == 0;
            // Een geselecteerde out-map of out-groep wordt bij de opbouw meegenomen.
            _keptOutNode = SelectedNode?.Kind is NodeKind.ProjectOutGroup or NodeKind.ProjectOut
                ? SelectedNode : null;
            // The kept out-node is available only during BuildTree and cleared right after.
            var newRoots = BuildTree(folders, projectFolders, projectInfos, ProjectFocus,
                vaultStructure, _vault.IsUnlocked, _smartFolders.Build(_history.Items));
            _keptOutNode = null;
            // Uitgeklapte mappen blijven open; bij de eerste opbouw ook de hoofdmappen, en altijd
            // het project in focus.
            foreach (var node in FolderTreeBuilder.Walk(newRoots))
            {
                node.IsExpanded = expanded.Contains(node.Key)
                    || node.Kind == NodeKind.ClipboardRoot // ingeklapt oogde de klembord-knop als niets daarin
                    || (node.Kind == NodeKind.SmartGroup && !_collapsedSmartGroups.Contains(node.Key))
                    || (firstLoad && node.Kind is NodeKind.VaultRoot or NodeKind.ProjectsRoot)
                    || (node.InFocusTree && node.IsProject);
                // Every rebuild creates fresh nodes, so the handler is attached to the new nodes
                // here.
                node.PropertyChanged += OnNodePropertyChanged;
                // Vault notes are not counted while the vault is locked.
                if (node.IsNotesNode && (!node.IsVaultNode || _vault.IsUnlocked)
                    && !(node.Kind == NodeKind.ProjectsRoot
                        && node.Header == Core.Localization.Loc.T("tree.otherProjects")))
                    node.NoteCount = CountActiveNotesIn(node);
            }
            Roots.Clear();
            foreach (var node in newRoots) Roots.Add(node);

            var allNodes = FolderTreeBuilder.Walk(Roots).ToList();
            var selected = allNodes.FirstOrDefault(n => n.Key == selectedKeyOnEntry);
            if (selected is null && selectedKeyOnEntry is not null)
            {
                if (selectedKeyOnEntry.StartsWith("NotesFolder", StringComparison.Ordinal)
                    || selectedKeyOnEntry.StartsWith("ProjectsFolder", StringComparison.Ordinal)
                    || selectedKeyOnEntry.StartsWith("VaultFolder", StringComparison.Ordinal))
                {
                    // A vanished folder falls back to its nearest surviving ancestor; Reverse
                    // makes the search start at the deepest ancestor.
                    selected = AncestorKeys(selectedKeyOnEntry).Reverse()
                        .Select(key => allNodes.FirstOrDefault(n => n.Key == key)).FirstOrDefault(n => n is not null);
                }
            }
            if (selected is null && selectedKeyOnEntry is not null &&
                (selectedKeyOnEntry.StartsWith("SmartFolder", StringComparison.Ordinal) ||
                 selectedKeyOnEntry.StartsWith("SmartGroup", StringComparison.Ordinal)))
            {
                // Een verdwenen slimme map of groep: terug naar het klembord.
                selected = allNodes.FirstOrDefault(n => n.Kind == NodeKind.ClipboardRoot);
            }
            // Bij de eerste opbouw: de map in focus, anders Projecten.
            if (selected is null && firstLoad)
                selected = Roots.FirstOrDefault(r => r.InFocusTree)
                    ?? Roots.FirstOrDefault(r => r.Kind == NodeKind.ProjectsRoot);
            // Een verdwenen bin of out-map: terug naar het project.
            if (selected is null)
            {
                if (selectedKeyOnEntry?.StartsWith("ProjectBin:", StringComparison.Ordinal) == true)
                {
                    // Strips "ProjectBin:" to get the project path; the prefix length comes from
                    // the enum name plus the colon.
                    var project = selectedKeyOnEntry[(nameof(NodeKind.ProjectBin).Length + 1)..];
                    selected = allNodes.FirstOrDefault(n => n.Kind == NodeKind.ProjectsFolder && n.FolderPath == project && n.IsProject);
                }
            }
            if (selected is null && selectedKeyOnEntry is not null)
            {
                if (selectedKeyOnEntry.StartsWith("ProjectOutGroup:", StringComparison.Ordinal)
                    || selectedKeyOnEntry.StartsWith("ProjectOut:", StringComparison.Ordinal))
                {
                    var rest = selectedKeyOnEntry[(selectedKeyOnEntry.IndexOf(':') + 1)..];
                    // Out keys carry the project path before a unit-separator character; only that
                    // part is used to find the project.
                    var project = rest.Split('\u001F')[0];
                    selected = allNodes.FirstOrDefault(n => n.Kind == NodeKind.ProjectOut && n.FolderPath == project)
                        ?? allNodes.FirstOrDefault(n => n.Kind == NodeKind.ProjectsFolder && n.FolderPath == project && n.IsProject);
                }
            }
            // Last resort: the first root, so a selection always exists when the tree is not
            // empty.
            selected ??= Roots.FirstOrDefault();
            if (selected is not null) selected.IsSelected = true;
            // Een bin laadt zijn inhoud.
            if (SelectedNode?.Kind is NodeKind.ProjectBin)
                await LoadBinAsync(SelectedNode.FolderPath);

            RefreshList(false);
            RefreshDashboard();

            // Een gekozen dashboard komt in de geschiedenis, behalve tijdens terug/vooruit.
            if (SelectedNode is { ShowsDashboard: true } dash && !_navigatingHistory)
                RecordInHistory(DashboardKeyPrefix + dash.FolderPath);
            // Idem voor het overzicht van Projecten.
            else if (SelectedNode?.Kind == NodeKind.ProjectsRoot && !_navigatingHistory)
                RecordInHistory(DashboardKeyPrefix);

            // Het eerder gekozen item weer selecteren, anders het eerste.
            SelectedItem = Items.FirstOrDefault(i => i.Key == selectedItemKey) ?? Items.FirstOrDefault();

            RaiseVaultProperties();
            OnPropertyChanged(nameof(FlatFolders));
            OnPropertyChanged(nameof(FolderChoices));
        }
        finally
        {
            // Reset in finally so a failed rebuild does not leave the lock held or the rebuild
            // flags set.
            _isRebuilding = false;
            _rebuildItemKey = null;
            _refreshLock.Release();
        }
    }

    /// <summary>Of de geselecteerde map hoort bij de kluis (wortel of submap).</summary>
    public bool IsVaultView => SelectedNode?.IsVaultNode == true;

    /// <summary>De kluis is in deze map nog niet ingesteld.</summary>
    public bool ShowSetUpVault => IsVaultView && !_vault.IsSetUp;

    /// <summary>De kluis is in deze map ingesteld en vergrendeld.</summary>
    public bool ShowUnlockVault => IsVaultView && _vault.IsSetUp && !_vault.IsUnlocked;

    /// <summary>De kluis in deze map is open.</summary>
    public bool ShowLockVault => IsVaultView && _vault.IsUnlocked;

    /// <summary>Tekst voor de lege lijst van een vergrendelde of nog niet ingestelde kluis.</summary>
    public string VaultInfoText
    {
        get
        {
            if (!IsVaultView || _vault.IsUnlocked) return string.Empty;
            return _vault.IsSetUp
                ? Core.Localization.Loc.T("main.vaultLockedList")
                : Core.Localization.Loc.T("main.vaultNotSetUpList");
        }
    }

    /// <summary>Stelt de kluis in met een wachtwoord. Geeft een fout terug.</summary>
    public Task<string?> SetUpVaultAsync(string password) => RunFolderOperationAsync(async () =>
    {
        await _vault.SetUpAsync(password);
        await RebuildTreeAsync();
    });

    /// <summary>Ontgrendelt de kluis. Geeft een fout terug.</summary>
    public Task<string?> UnlockVaultAsync(string password) => RunFolderOperationAsync(async () =>
    {
        await _vault.UnlockAsync(password);
        await RebuildTreeAsync();
    });

    /// <summary>Vergrendelt de kluis.</summary>
    public void LockVault() => _vault.Lock();

    /// <summary>Het wachtwoord van de ingestelde kluis kan in deze map worden gewijzigd.</summary>
    public bool ShowChangePassword => IsVaultView && _vault.IsSetUp;

    /// <summary>Wijzigt het kluiswachtwoord. Geeft een fout terug, of null bij succes.</summary>
    public async Task<string?> ChangeVaultPasswordAsync(string oldPassword, string newPassword)
    {
        try
        {
            await _vault.ChangePasswordAsync(oldPassword, newPassword);
            return null;
        }
        catch (InvalidVaultPasswordException)
        {
            // Each known vault error maps to its own message; any other exception is not caught
            // here.
            return Core.Localization.Loc.T("main.currentPasswordWrong");
        }
        catch (ArgumentException)
        {
            return Core.Localization.Loc.T("main.newPasswordEmpty");
        }
        catch (VaultNotSetUpException)
        {
            return Core.Localization.Loc.T("vault.notSetUp");
        }
        catch (CorruptVaultFileException)
        {
            return Core.Localization.Loc.T("vault.configDamaged");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Core.Localization.Loc.F("main.passwordNotChanged", ex.Message);
        }
    }

    private void OnVaultStateChanged()
    {
        // The countdown only ticks while the vault is open.
        _countdownTimer.IsEnabled = _vault.IsUnlocked;
        RaiseVaultProperties();
        // A lock or unlock changes which vault nodes and counts the tree shows, so it is rebuilt.
        _ = RefreshAsync();
    }

    private void RaiseVaultProperties()
    {
        foreach (var name in new[]
                 {
                     nameof(CanCreateNote), nameof(ShowNewNoteButton), nameof(ShowSetUpVault),
                     nameof(ShowUnlockVault), nameof(ShowLockVault), nameof(ShowChangePassword),
                     nameof(VaultInfoText), nameof(VaultNavText), nameof(IsVaultNavUnlocked),
                     nameof(ShowListEmpty), nameof(ShowVaultGate), nameof(ShowListAndEditor),
                     nameof(ShowVaultSetup), nameof(ShowVaultUnlock), nameof(ShowVaultHeader),
                     nameof(VaultAutoLockText), nameof(VaultCountdownText)
                 })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>De mappenservice die bij de sectie van een node hoort.</summary>
    private INoteFolderService FolderServiceFor(FolderNodeViewModel node) =>
        node.IsVaultNode ? _vaultFolderService
        : node.IsProjectsNode ? _projectFolderService
        : _folderService;

    /// <summary>Het gebied (notes, projecten of kluis) van een node.</summary>
    private static string AreaOf(FolderNodeViewModel node) =>
        node.IsVaultNode ? VaultArea
        : node.IsProjectsNode ? ProjectsArea
        : NotesArea;

    /// <summary>De noteservice buiten de kluis voor een item: projecten of gewone notes.</summary>
    private NoteService PlainNoteServiceFor(MainListItem item) =>
        IsProjectItem(item) ? _projectNoteService : _noteService;

    /// <summary>Het project in focus; leeg als er geen is.</summary>
    public string ProjectFocus => _projectFocus.Current;

    /// <summary>
    /// De voorgestelde projectmap: het project in focus, anders de geselecteerde projectmap.
    /// </summary>
    public string SuggestedProjectFolder
    {
        get
        {
            if (HasProjectFocus) return ProjectFocus;
            return SelectedNode is { IsProjectsNode: true } node && node.Kind != NodeKind.ProjectsRoot
                ? node.FolderPath
                : string.Empty;
        }
    }

    /// <summary>Of er een project in focus staat.</summary>
    public bool HasProjectFocus => ProjectFocus.Length > 0;

    private void RaiseProjectFocusChanged()
    {
        OnPropertyChanged(nameof(ProjectFocus));
        OnPropertyChanged(nameof(HasProjectFocus));
        OnPropertyChanged(nameof(ProjectFocusScopeText));
        OnPropertyChanged(nameof(HasProjectFocusScope));
    }
}
