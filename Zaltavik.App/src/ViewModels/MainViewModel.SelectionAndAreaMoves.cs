/*
 * Reacts to changes of the selected tree node, list item, section and list filters in the main
 * window. It remembers the last node and item per section, records history, refreshes the list and
 * dashboard, and opens the chosen row in the editor. A section switch restores that section's
 * remembered node or falls back to one of its roots, with a deferred dispatcher retry. The two
 * move methods run inside RunFolderOperationAsync: they close the editor, move through the area
 * mover, stop sharing the moved entry, then rebuild or reload the tree.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zaltavik.Core.Models;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Storage;
using SysPath = System.IO.Path;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// Main-window view model: navigation tree, filtered list and editor.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    public static IReadOnlyList<string> TemplatePlaceholders { get; } =
        ["{{title}}", "{{now}}", "{{date}}", "{{folder}}", "{{content}}", "{{progress}}"];
    private static readonly string[] ImportExtensions = [".md", ".txt"];

    partial void OnSelectedNodeChanged(FolderNodeViewModel? value)
    {
        // The dashboard selection is kept while a rebuild runs or when the new node shows the
        // dashboard itself, so a rebuild's transient reselection does not wipe it.
        if (value is not { ShowsDashboard: true } && !_isRebuilding) Dashboard?.ClearSelection();
        if (value is not null)
        {
            // Stored per section so OnSelectedSectionChanged can restore this node when the
            // section is entered again.
            _lastNodeKey[SectionOf(value)] = value.Key;
            // While a search is active, a folder click keeps the search section.
            if (SelectedSection != MainSection.Search) SelectedSection = SectionOf(value);
        }
        if (value is { ShowsDashboard: true } && !_isRebuilding)
            RecordInHistory(DashboardKeyPrefix + value.FolderPath);
        // The projects root records the bare prefix, with no folder path after it.
        if (value?.Kind == NodeKind.ProjectsRoot && !_isRebuilding) RecordInHistory(DashboardKeyPrefix);
        RefreshList(keepSelection: false);
        RefreshDashboard();
        // Both calls are fire-and-forget; their tasks are discarded.
        if (value?.Kind == NodeKind.ProjectBin && !_isRebuilding) _ = ShowBinAsync(value);
        if (value?.Kind == NodeKind.TemplatesRoot && !_isRebuilding) _ = RefreshAsync();
    }

    partial void OnOnlyMarkedChanged(bool value) => RefreshList(keepSelection: false);

    partial void OnStatusFilterChanged(string value) => RefreshList(keepSelection: false);
    partial void OnSortByStatusChanged(bool value) => RefreshList(keepSelection: false);

    partial void OnSelectedItemChanged(MainListItem? value)
    {
        if (value is not null)
        {
            // The item key is remembered per section, but only note rows go into history.
            _lastItemKey[SelectedSection] = value.Key;
            if (IsNoteKey(value.Key)) RecordInHistory(value.Key);
        }
        if (value is not { } item)
        {
            // A null selection during a list refresh is transient, so the editor is left open
            // then.
            if (!_refreshingList) _ = Editor.CloseAsync();
            return;
        }
        // The two-character key prefix picks the editor mode: "p:abc" opens note "abc" with
        // isProject true, "v:abc" opens it as a vault note. Bin rows open read-only with empty
        // text, and any other row shows its own text plus the clipboard source app, if there is
        // one.
        if (item.Key.StartsWith("n:", StringComparison.Ordinal))
            _ = Editor.OpenNoteAsync(item.Key[2..], isVault: false);
        else if (item.Key.StartsWith("p:", StringComparison.Ordinal))
            _ = Editor.OpenNoteAsync(item.Key[2..], isVault: false, isProject: true);
        else if (item.Key.StartsWith("v:", StringComparison.Ordinal))
            _ = Editor.OpenNoteAsync(item.Key[2..], isVault: true);
        else if (item.Key.StartsWith("t:", StringComparison.Ordinal))
            _ = OpenTemplateAndFoldersAsync(item.Key[2..], item.Title);
        else if (item.Key.StartsWith(BinKeyPrefix, StringComparison.Ordinal))
            _ = Editor.OpenReadOnlyTextAsync(item.Title, string.Empty);
        else
            _ = Editor.OpenReadOnlyTextAsync(item.Title, item.Text, item.Clipboard?.SourceApp);
    }

    partial void OnStartProjectFilterChanged(string value) => RefreshStartProjects();

    partial void OnSelectedSectionChanged(MainSection value)
    {
        // The new section gets its own memory — not the outgoing one's.
        // Task 89: when the section's root has no remembered or visible
        // child (e.g. a first-run Projects home at the top level), fall
        // back to the section's own first real node instead of leaving
        // the active section with no selection at all.
        _lastItemKey.TryGetValue(value, out var itemKey);
        // A remembered key counts only if that node still exists in the tree and still belongs to
        // this section.
        var last = _lastNodeKey.TryGetValue(value, out var lastKey)
            ? FolderTreeBuilder.Walk(Roots).FirstOrDefault(n => n.Key == lastKey && SectionOf(n) == value)
            : null;
        // Fallback order is the remembered node, then the section's first non-header root (for
        // Projects, one in the focus tree), then any non-header root of the section.
        var fallback = last
            ?? Roots.FirstOrDefault(r => SectionOf(r) == value && !r.IsGroupHeader
                && (value != MainSection.Projects || r.InFocusTree))
            ?? Roots.FirstOrDefault(r => SectionOf(r) == value && !r.IsGroupHeader);
        // The view and folder lists are refreshed before selecting, so they already reflect the
        // new section.
        RootsView.Refresh();
        OnPropertyChanged(nameof(FlatFolders));
        OnPropertyChanged(nameof(FolderChoices));
        // Nothing happens when there is no target or it is already selected.
        if (fallback is null || SelectedNode?.Key == fallback.Key) return;
        SelectItemIn(fallback, itemKey);

        // Task 89: a freshly built section's TreeView is not populated yet when this
        // runs; a ContextIdle dispatcher-callback retry handles the transient — a still-
        // unselected target after the tree has been rendered.
        var wantedKey = fallback.Key;
        Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
            new Action(() =>
            {
                // The retry gives up if the section changed meanwhile or the selection already
                // landed, and it looks the node up again by key.
                if (SelectedSection != value || SelectedNode?.Key == wantedKey) return;
                var retry = FolderTreeBuilder.Walk(Roots).FirstOrDefault(n => n.Key == wantedKey);
                if (retry is not null) SelectItemIn(retry, itemKey);
            }));
    }

    public async Task<(string FolderKey, AreaMoveResult? Result)> MoveNoteAreaAsync(bool toProjects, MainListItem note, string folder)
    {
        AreaMoveResult? result = null;
        // result is assigned inside the lambda and read only after RunFolderOperationAsync has
        // been awaited.
        var movedKey = await RunFolderOperationAsync(async () =>
        {
            // The editor is closed before the move, so no open note points at the file while it
            // moves.
            await Editor.CloseAsync();
            result = toProjects
                ? await _areaMover.MoveToProjectsAsync(PathOf(note), folder)
                : await _areaMover.MoveToSnippetsAsync(PathOf(note), folder);
            StopSharingOfMoved(note);
            await RebuildTreeAsync();
        });
        return (movedKey, result);
    }

    public async Task<(string FolderKey, int Rewritten, IReadOnlyList<string> Broken)> PlaceNoteAsync(FolderNodeViewModel folder, string parentPath)
    {
        var rewritten = 0;
        IReadOnlyList<string> broken = Array.Empty<string>();
        var movedKey = await RunFolderOperationAsync(async () =>
        {
            await Editor.CloseAsync();
            var result = await _areaMover.MoveFolderAsync(folder.FolderPath, folder.IsProjectsNode, parentPath);
            (_, rewritten, broken) = result;
            StopSharingOfMoved(folder);
            if (folder.IsProjectsNode)
                await _projectFocus.DeletedAsync(folder.FolderPath);
            // Set before the reload, so that the moved folder can be selected afterwards under the
            // key built from its new path.
            _pendingSelectKey = NodeKey(false, result.Item1, !folder.IsProjectsNode);
            await ReloadAfterMoveAsync();
        });
        return (movedKey, rewritten, broken);
    }
}
