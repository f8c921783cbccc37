/*
 * Runs the main window's commands on the note list's selection: moving notes between areas and
 * folders, setting document status with an optional hand-off, unlocking and re-keying the vault,
 * managing templates, and sharing. SelectedListItems is the common source of targets. While a
 * board card's menu is open it yields just that card, otherwise the ListBox selection. Item kinds
 * are told apart by key prefix ("n:", "v:", "p:" for notes, "t:" for templates). Bulk actions run
 * through RunOverItemsAsync or ForEachAsync, then report through ShowError and show a toast only
 * when no error came back. Password prompts loop, showing the last failure message, until the
 * operation succeeds or the dialog is cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Zaltavik.App.Editor;
using Zaltavik.App.Interop;
using Zaltavik.App.ViewModels;
using Zaltavik.App.Views;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Sharing;
using Zaltavik.Core.Storage;
using Wpf.Ui.Controls;

namespace Zaltavik.App;

public partial class MainWindow : FluentWindow
{
    /// <summary>Items the selection commands act on: the card menu's list while it is open, else the ListBox selection.</summary>
    List<MainListItem> SelectedListItems() => _cardMenuItems ?? [.. NoteList.SelectedItems.OfType<MainListItem>()];

    /// <summary>
    /// Pins the selection commands to the card under the pointer by setting _cardMenuItems before
    /// the shared BoardCardMenu opens, so ApplySelectionToMenu and any command clicked in the menu
    /// see only this card.
    /// </summary>
    public void ShowCardMenu(MainListItem document, FrameworkElement target)
    {
        _cardMenuItems = [document];
        var menu = (ContextMenu)FindResource("BoardCardMenu");
        ApplySelectionToMenu(menu);
        menu.PlacementTarget = target;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        // The handler removes itself on the first close, so each opening clears _cardMenuItems
        // once and handlers do not pile up on the menu resource.
        RoutedEventHandler? closed = null;
        closed = (_, _) =>
        {
            menu.Closed -= closed;
            // Clearing is queued at ContextIdle rather than done at once, so work still queued at
            // a higher priority after Closed still sees the card's list.
            Dispatcher.BeginInvoke(() => _cardMenuItems = null, DispatcherPriority.ContextIdle);
        };
        menu.Closed += closed;
        menu.IsOpen = true;
    }
    /// <summary>
    /// Only plain notes, vault notes and project notes count as notes; templates ("t:") and other
    /// kinds are filtered out of note commands.
    /// </summary>
    static bool IsNoteItem(MainListItem item) => item.Key.StartsWith("n:", StringComparison.Ordinal)
        || item.Key.StartsWith("v:", StringComparison.Ordinal)
        || item.Key.StartsWith("p:", StringComparison.Ordinal);

    List<MainListItem> SelectedNotes() => [.. SelectedListItems().Where(IsNoteItem)];

    MainListItem? SelectedNote()
    {
        var item = _viewModel.SelectedItem;
        return item is not null && IsNoteItem(item) ? item : null;
    }

    /// <summary>
    /// A single note is named by its title; any other count uses the localized count text, for
    /// example 3 notes give main.selectedCount with 3.
    /// </summary>
    static string NotesLabel(IReadOnlyList<MainListItem> notes) =>
        notes.Count == 1 ? notes[0].Title : Loc.F("main.selectedCount", notes.Count);

    async void MoveToVault_Click(object sender, RoutedEventArgs e) =>
        await MoveNotesAsync(NoteArea.Vault);

    /// <summary>
    /// Builds the purpose list from this project's recorded purposes, then adds the built-in
    /// presets that are not already there, compared without regard to case. For example, a history
    /// of "review" suppresses a "Review" preset. An accepted hand-off is recorded so it appears
    /// first next time; cancel returns null and records nothing.
    /// </summary>
    HandOff? AskHandOff(string project, HandOff? current)
    {
        // Recents from this project's history first, then the presets not already among them.
        IReadOnlyList<string> used = _handOffSuggestions.Purposes(project);
        var purposes = used.Concat(new[] { Loc.T("handOff.purpose.review"), Loc.T("handOff.purpose.development"),
            Loc.T("handOff.purpose.documentation")
        }.Where(p => !used.Contains(p, StringComparer.CurrentCultureIgnoreCase)));
        HandOff? result = HandOffDialog.Ask(this, current, purposes, _handOffSuggestions.Places());
        if (result is not null)
        {
            _handOffSuggestions.Record(project, result);
        }
        return result;
    }

    /// <summary>The project a note, its versions and its snapshots all belong to: the first folder of <c>p:</c>.</summary>
    static string ProjectOf(MainListItem document) => document.Key.StartsWith("p:", StringComparison.Ordinal)
        ? document.Key[2..].Split('/')[0] : string.Empty;

    /// <summary>
    /// Unlike SelectedNotes, this leaves out vault notes ("v:"), so statuses are only set on plain
    /// and project notes.
    /// </summary>
    List<MainListItem> SelectedDocuments() => [.. SelectedListItems().Where(i =>
        i.Key.StartsWith("n:", StringComparison.Ordinal) || i.Key.StartsWith("p:", StringComparison.Ordinal))];

    async Task SetStatusSelectedAsync(DocumentStatus status)
    {
        HandOff? handOff = null;
        // Documents already at the target are skipped; a hand-off (Out) always goes through, it may carry a new purpose.
        List<MainListItem> targets = [.. SelectedDocuments().Where(d => status == DocumentStatus.Out || d.DocStatus != status)];
        if (targets.Count == 0)
        {
            return;
        }
        // A hand-off carries one purpose, asked once for the selection. Other statuses need none.
        if (status == DocumentStatus.Out && (handOff = AskHandOff(ProjectOf(targets[0]), current: null)) is null)
        {
            return;
        }
        var error = await RunOverItemsAsync(targets, Loc.T("progress.pinning"),
            item => _viewModel.SetStatusAsync(item, status, handOff));
        ShowError(error);
        // Buttons are refreshed whether or not an error came back.
        UpdateNoteActionButtons();
        if (error is null)
        {
            ShowToast(Loc.F("status.setToast", NoteStatus.Label(status)));
        }
    }

    /// <summary>Move to is a note action, it acts on the selection, not the card under the pointer.</summary>
    void UpdateMoveToEntry(MenuItem moveTo) =>
        moveTo.IsEnabled = SelectedNotes().Any(n => NoteKeyAreas.Of(n.Key) is not null);

    // --- Move notes to a different area or into a chosen folder ---

    /// <summary>
    /// Moves the selected notes of one source area to a destination picked in the dialog. A preselected area opens
    /// the picker there. Cancel moves nothing.
    /// </summary>
    async Task MoveNotesAsync(NoteArea? preselect)
    {
        List<MainListItem> selected = SelectedNotes();
        // The source area is the area of the first selected note that has one and, when an area is
        // preselected, can move to it. Selected notes from other areas are left out of this move.
        if (selected.Select(n => NoteKeyAreas.Of(n.Key)).FirstOrDefault(a =>
            a is { } area && (preselect is not { } to || DestinationRules.CanMoveBetween(area, to))) is not { } source)
        {
            return;
        }
        List<MainListItem> notes = [.. selected.Where(n => NoteKeyAreas.Of(n.Key) == source)];
        // notes cannot be empty here, since source was taken from one of the selected notes.
        var current = MainViewModel.FolderOf(notes[0]);
        var sameFolder = notes.All(n => MainViewModel.FolderOf(n).Equals(current, StringComparison.OrdinalIgnoreCase));
        NoteArea start = preselect ?? source;
        // A move into Projects from elsewhere suggests the loaded project's folder; otherwise a shared current
        // folder is kept.
        var folder = start == NoteArea.Projects && source != NoteArea.Projects ? _viewModel.SuggestedProjectFolder
            : sameFolder ? current : string.Empty;
        ItemDialogResult? result = await _createItemDialog().AskAsync(new ItemDialogRequest(
            ItemDialogMode.Move,
            Loc.T("move.toFolderTitle"),
            Loc.T("move.button"),
            Loc.F("move.noteLabel", NotesLabel(notes)),
            FolderDestination.Of(start, folder),
            null,
            source), this);
        if (result is null)
        {
            return;
        }
        FolderDestination destination = result.Destination;
        // Same-area moves only relocate. A move into or out of the Vault goes through the vault
        // path. Any other move crosses the Projects boundary, and toProjects tells which way.
        if (destination.Area == source)
        {
            // The current folder is passed only when every note shares it, so the no-op check
            // cannot misfire on a mixed selection.
            await MoveWithinAreaAsync(notes, destination.FolderPath, sameFolder ? current : null);
        }
        else if (destination.Area == NoteArea.Vault || source == NoteArea.Vault)
        {
            await MoveToOrFromVaultAsync(notes, destination.Area == NoteArea.Vault, destination.FolderPath);
        }
        else
        {
            await MoveToOrFromProjectsAsync(notes, destination.Area == NoteArea.Projects, destination.FolderPath);
        }
    }

    /// <summary>Links are rewritten across the boundary; notes whose links could not be are listed afterwards.</summary>
    async Task MoveToOrFromProjectsAsync(List<MainListItem> notes, bool toProjects, string target)
    {
        var broken = new List<string>();
        var rewritten = 0;
        // Each note's result adds its broken-link sources into the captured list, so the summary
        // below covers the whole batch.
        var error = await RunOverItemsAsync(notes, Loc.T("progress.moving"), async note =>
        {
            (string? error, AreaMoveResult? result) = await _viewModel.MoveNoteAreaAsync(toProjects, note, target);
            if (result is not null)
            {
                rewritten += result.LinksRewritten;
                broken.AddRange(result.BrokenLinkedFrom);
            }
            return error;
        });
        ShowError(error);
        if (error is not null)
        {
            return;
        }
        ShowToast(Loc.T(toProjects ? "main.movedToProject" : "main.movedToSnippets"));
        // Names are de-duplicated and sorted, and at most ten are listed. For example, 12 names
        // show the first ten followed by ", …". Nothing is listed when the move reported an error.
        List<string> lost = [.. broken.Distinct().Order()];
        if (lost.Count > 0)
        {
            await ShowInfoAsync(Loc.T("main.movedLinksBrokenTitle"),
                Loc.F("main.movedLinksBrokenBody", string.Join(", ", lost.Take(10)) + (lost.Count > 10 ? ", …" : string.Empty)));
        }
    }

    async void MoveToFolder_Click(object sender, RoutedEventArgs e) =>
        await MoveNotesAsync(null);

    async Task MoveWithinAreaAsync(List<MainListItem> notes, string target, string? currentFolder)
    {
        // Same folder is nothing to do, and must not look like a destructive-relocation prompt.
        if (currentFolder is not null && target.Equals(currentFolder, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // Versions that would be lost are collected first; declining the confirmation moves
        // nothing.
        var lost = await _viewModel.VersionsLostOnMoveAsync(notes, target);
        if (!await ConfirmHistoryLossAsync(lost))
        {
            return;
        }
        var error = await RunOverItemsAsync(notes, Loc.T("progress.moving"),
            note => _viewModel.MoveNoteToFolderAsync(note, target));
        ShowError(error);
        if (error is null)
        {
            ShowToast(Loc.T("main.movedToFolder"));
        }
    }

    /// <summary>Prompts until the vault opens; false if no vault is set up or the prompt was cancelled.</summary>
    async Task<bool> UnlockVaultAsync()
    {
        if (!_viewModel.IsVaultSetUp)
        {
            await ShowInfoAsync(Loc.T("main.vaultNotSetUp"), Loc.T("main.vaultNotSetUpBody"));
            return false;
        }
        string? message = null;
        // The first prompt has no message. After a failed unlock, the returned message is shown in
        // the next prompt. Cancelling (null) ends the loop with false.
        while (VaultPasswordDialog.AskPassword(this, message) is { } password)
        {
            message = await RunWithWaitCursorAsync(() => _viewModel.UnlockVaultAsync(password));
            if (message is null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// toVault decides per note whether it is encrypted into the vault or moved back to Notes, into
    /// the chosen folder.
    /// </summary>
    async Task MoveToOrFromVaultAsync(List<MainListItem> notes, bool toVault, string target)
    {
        var error = await RunOverItemsAsync(notes, Loc.T("progress.moving"),
            note => toVault ? _viewModel.MoveNoteToVaultAsync(note, target) : _viewModel.MoveNoteToNotesAsync(note, target));
        ShowError(error);
        if (error is null)
        {
            ShowToast(toVault ? Loc.T("main.savedToVault") : Loc.T("main.movedToNotes"));
        }
    }

    void LockVault_Click(object sender, RoutedEventArgs e) => _viewModel.LockVault();

    async void ChangePassword_Click(object sender, RoutedEventArgs e) => await ChangeMasterPasswordAsync(this);

    /// <summary>Also used with another window as owner, such as Settings.</summary>
    public async Task ChangeMasterPasswordAsync(Window owner)
    {
        string? message = null;
        while (ChangePasswordDialog.Ask(owner, message) is { } change)
        {
            message = await RunWithWaitCursorAsync(() => _viewModel.ChangeVaultPasswordAsync(change.OldPassword, change.NewPassword));
            if (message is null)
            {
                var done = new Wpf.Ui.Controls.MessageBox { Title = Loc.T("main.passwordChangedTitle"), Content = Loc.T("main.passwordChangedBody"), CloseButtonText = Loc.T("common.ok") };
                done.Owner = owner;
                await done.ShowDialogAsync();
                return;
            }
        }
    }

    /// <summary>Shows the wait cursor while the operation runs.</summary>
    static async Task<string?> RunWithWaitCursorAsync(Func<Task<string?>> operation)
    {
        // The finally block resets the cursor even when the operation throws. It sets null, so any
        // earlier override is dropped as well.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            return await operation();
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>Picks the context menu for the kind of the selected item.</summary>
    void NoteList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The menu follows the selected item, not the item under the pointer.
        MainListItem? item = _viewModel.SelectedItem;
        if (item is null)
        {
            // Empty space should not raise the list-level menu.
            e.Handled = true;
            return;
        }
        // The menu is assigned to NoteList.ContextMenu during the opening event, so WPF shows the
        // kind-specific menu for this click.
        var menu = (ContextMenu)FindResource(MenuKeyFor(item));
        ApplySelectionToMenu(menu);
        NoteList.ContextMenu = menu;
    }

    async void NewTemplate_Click(object sender, RoutedEventArgs e) => await NewTemplateAsync();
    async void RenameTemplate_Click(object sender, RoutedEventArgs e) => await RenameTemplateAsync();
    async void DeleteTemplate_Click(object sender, RoutedEventArgs e) => await DeleteTemplateAsync();

    async Task NewTemplateAsync()
    {
        var name = InputDialog.Ask(this, Loc.T("main.newTemplate"), Loc.T("main.templateNamePrompt"), string.Empty);
        if (name is not null)
        {
            ShowError(await _viewModel.CreateTemplateAsync(name));
        }
    }

    async Task RenameTemplateAsync()
    {
        // Rename acts on exactly one selected template; a multi-selection returns without
        // prompting.
        if (SelectedListItems().Count > 1 || SelectedTemplate() is not { } template)
        {
            return;
        }
        var name = InputDialog.Ask(this, Loc.T("main.renameTemplate"), Loc.T("main.newTemplateName"), template.Title);
        // An unchanged name is skipped. The comparison is ordinal, so a change of case alone
        // counts as a rename.
        if (name is not null && name != template.Title)
        {
            ShowError(await _viewModel.RenameTemplateAsync(template, name));
        }
    }

    async Task DeleteTemplateAsync()
    {
        // Only templates are deleted, even from a mixed selection; the prompt wording differs
        // between one template and several.
        var templates = SelectedListItems().Where(i => i.Key.StartsWith("t:", StringComparison.Ordinal)).ToList();
        if (templates.Count == 0)
        {
            return;
        }
        var confirmed = templates.Count == 1
            ? await ConfirmAsync(Loc.T("main.deleteTemplateTitle"), Loc.F("main.deleteTemplateBody", templates[0].Title), Loc.T("common.delete"), true)
            : await ConfirmAsync(Loc.T("main.deleteTemplatesTitle"), Loc.F("main.deleteTemplatesBody", templates.Count), Loc.T("common.delete"), true);
        if (confirmed)
        {
            await ForEachAsync(templates, Loc.T("progress.deleting"), _viewModel.DeleteTemplateAsync);
        }
    }

    MainListItem? SelectedTemplate()
    {
        var item = _viewModel.SelectedItem;
        return item is not null && item.Key.StartsWith("t:", StringComparison.Ordinal) ? item : null;
    }

    async void CopyItem_Click(object sender, RoutedEventArgs e) => await CopySelectedAsync();
    async void TogglePin_Click(object sender, RoutedEventArgs e) => await TogglePinSelectedAsync();
    async void ToggleFlag_Click(object sender, RoutedEventArgs e) => await ToggleFlagSelectedAsync();

    static bool IsShareableItem(MainListItem item) => NoteKeyAreas.IsShareable(item.Key);

    void ShareNote_Click(object sender, RoutedEventArgs e) => ShareSelected();

    /// <summary>
    /// The two-character key prefix is stripped to get the path, and the share area is derived from
    /// the full key.
    /// </summary>
    bool IsSharedNow(MainListItem item) => _sharing.IsShared(item.Key[2..], NoteKeyAreas.ShareArea(item.Key));

    void ToggleShare_Click(object sender, RoutedEventArgs e)
    {
        List<MainListItem> notes = [.. SelectedNotes().Where(IsShareableItem)];
        // Stopping happens only when every shareable selected note is already shared. For example,
        // two shared notes and one not shared give a Share action for the selection instead.
        if (notes.Count > 0 && notes.All(IsSharedNow))
        {
            StopSharing(notes);
        }
        else
        {
            ShareSelected();
        }
    }

    void SharingBar_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Editor.OpenPath is { } path && _sharing.FindLink(path, _viewModel.Editor.OpenArea) is { } link)
        {
            // The current expiry is shown in local time, or the no-expiry text when none is set.
            var current = link.ExpiresUtc is { } expires
                ? Loc.F("share.currentExpiry", expires.ToLocalTime().ToString("g"))
                : Loc.T("share.currentNoExpiry");
            var dialog = new ShareLinkDialog([_sharing.BuildUrl(link.Token)], 0, allAlreadyShared: true,
                _clipboardWriter.SetTextAsync, current) { Owner = this };
            // Minutes of -1 leaves the expiry untouched, 0 sets no expiry (a null span), and a
            // positive value sets that many minutes.
            if (dialog.ShowDialog() == true && dialog.Minutes != -1)
            {
                var area = _viewModel.Editor.OpenArea;
                if (_sharing.SetExpiry(path, dialog.Minutes > 0 ? TimeSpan.FromMinutes(dialog.Minutes) : null, area))
                {
                    ShowToast(Loc.T("share.expiryChanged"));
                }
            }
        }
    }

    void StopSharingBar_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Editor.OpenPath is { } path && _sharing.StopSharing(path, _viewModel.Editor.OpenArea))
        {
            ShowToast(Loc.T("share.stoppedToast"));
        }
    }

    void StopSharing(IEnumerable<MainListItem> notes)
    {
        // Count runs the predicate on every note, so each note is stopped even after one fails.
        // The toast appears if at least one stopped.
        if (notes.Count(n => _sharing.StopSharing(n.Key[2..], NoteKeyAreas.ShareArea(n.Key))) > 0)
        {
            ShowToast(Loc.T("share.stoppedToast"));
        }
    }
}
