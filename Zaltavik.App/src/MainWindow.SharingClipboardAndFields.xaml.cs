/*
 * Runs the main window's actions on the current list selection and on the note editor's fields:
 * sharing notes, toggling flags, pins and the MCP tag, copying, saving or deleting clipboard
 * entries, and opening or applying field property dialogs. Most actions first filter the selection
 * by key prefix or by whether an item is a clipboard entry. They then either edit the open note in
 * place through the editor view model or run a view-model operation over each item with
 * RunOverItemsAsync or ForEachAsync. The resulting error string is passed to ShowError, and a
 * toast is shown when it is null. UpdateNoteActionButtons recomputes toolbar state and is called
 * again after flag and tag changes so the button icons match.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zaltavik.App.Views;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Sharing;
using Wpf.Ui.Controls;

namespace Zaltavik.App;

public partial class MainWindow : FluentWindow
{
    // Actions

    private void ShareSelected()
    {
        // An empty result returns before the enabled check, so selecting nothing shareable shows
        // no error even when sharing is off.
        var items = SelectedNotes().Where(IsShareableItem).ToList();
        if (items.Count == 0)
        {
            return;
        }

        if (!_sharing.IsEnabled)
        {
            ShowError(Loc.T("share.disabled"));
            return;
        }

        var entries = items.Select(n =>
        {
            // Key[2..] drops the two-character area prefix, e.g. "n:a/b.md" becomes "a/b.md". An
            // existing link keeps its token, otherwise a new token is made, and AllSaved records
            // which case applied.
            var link = _sharing.FindLink(n.Key[2..], NoteKeyAreas.ShareArea(n.Key));
            return (Item: n, Token: link?.Token ?? ShareLinkStore.NewToken(), AllSaved: link != null);
        }).ToList();
        // The dialog gets one URL per entry in selection order. The third argument is true only
        // when every selected note already has a saved link.
        var dialog = new ShareLinkDialog(
            entries.Select(p => _sharing.BuildUrl(p.Token)).ToList(),
            _sharing.DefaultExpiryMinutes,
            entries.All(p => p.AllSaved),
            _clipboardWriter.SetTextAsync,
            null)
        {
            Owner = this,
        };
        // Cancelling returns before Share runs, so newly generated tokens are never stored.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Zero or fewer minutes means no expiry. 60 gives a one-hour TimeSpan, while 0 gives
            // null, and the following call then also receives true for expiry is null.
            var expiry = dialog.Minutes > 0 ? TimeSpan.FromMinutes(dialog.Minutes) : (TimeSpan?)null;
            foreach (var p in entries)
            {
                // Notes are shared one by one, so an InvalidOperationException partway through
                // leaves the earlier notes shared and skips the rest.
                _sharing.Share(p.Item.Key[2..], p.Item.Title, expiry, expiry is null, p.Token, NoteKeyAreas.ShareArea(p.Item.Key));
            }

            ShowToast(Loc.T("share.started"));
            // The server status is checked after the success toast, so a port or network problem
            // is still reported.
            ReportSharingProblem();
        }
        catch (InvalidOperationException e)
        {
            ShowError(Loc.F("share.failed", e.Message));
        }
    }

    private void ReportSharingProblem()
    {
        // Only these three statuses produce text; any other status gives null.
        string? message = _sharing.Status switch
        {
            Sharing.ShareServerStatus.NotPrivateNetwork => Loc.T("share.status.notPrivate"),
            Sharing.ShareServerStatus.PortBusy => Loc.F("share.status.portBusy", _sharing.StatusDetail),
            Sharing.ShareServerStatus.Error => Loc.F("share.status.error", _sharing.StatusDetail),
            _ => null,
        };
        ShowError(message);
    }

    private void UpdateNoteActionButtons()
    {
        var item = _viewModel.SelectedItem;
        // "note" means a non-clipboard item whose key does not start with "t:". A null item fails
        // the property pattern, so it gives false.
        var note = item is { Clipboard: null } && !item.Key.StartsWith("t:", StringComparison.Ordinal);
        ToolbarDelete.IsEnabled = item != null;
        ToolbarMore.IsEnabled = item != null;
        ToolbarFlag.IsEnabled = note;
        // The && short-circuits, so item! is only dereferenced when note is true, which requires a
        // non-null item.
        ToolbarFlag.Icon = new SymbolIcon(SymbolRegular.Flag24, 14, filled: note && item!.IsFlagged);
        ToolbarShare.IsEnabled = note && IsShareableItem(item) && _sharing.IsEnabled;
        var mcpOn = _mcpTag.SwitchTag != null && item != null && IsMcpTaggable(item);
        // With no switch tag set, the MCP button is hidden rather than only disabled.
        ToolbarMcp.Visibility = _mcpTag.SwitchTag == null ? Visibility.Collapsed : Visibility.Visible;
        ToolbarMcp.IsEnabled = mcpOn;
        // mcpOn is true only when item is non-null, so HasMcpTag(item!) is reached only in that
        // case.
        ToolbarMcp.Icon = new SymbolIcon(SymbolRegular.BotSparkle24, 14, filled: mcpOn && HasMcpTag(item!));
    }

    /// <summary>
    /// Only "n:" and "p:" keys qualify, which excludes clipboard, "v:" and "t:" items.
    /// </summary>
    private static bool IsMcpTaggable(MainListItem item)
        => item.Clipboard == null && (item.Key.StartsWith("n:", StringComparison.Ordinal) || item.Key.StartsWith("p:", StringComparison.Ordinal));

    /// <summary>
    /// Matching ignores case under the current culture, so "MCP" in TagList counts as the tag
    /// "mcp".
    /// </summary>
    private bool HasMcpTag(MainListItem item)
        => _mcpTag.SwitchTag is { } tag && item.TagList.Contains(tag, StringComparer.CurrentCultureIgnoreCase);

    private async void ToggleMcpTag_Click(object sender, RoutedEventArgs e) => await ToggleMcpTagSelectedAsync();

    /// <summary>
    /// Builds a list-style key from the editor's open path so it can be compared with item keys.
    /// Vault is checked first, then project, and "n:" is the fallback.
    /// </summary>
    private static string OpenNoteKey(EditorViewModel editor, string path)
        => (editor.IsOpenNoteInVault ? "v:" : editor.IsOpenNoteInProject ? "p:" : "n:") + path;

    private async Task ToggleMcpTagSelectedAsync()
    {
        if (_mcpTag.SwitchTag is not { } tag)
        {
            return;
        }

        var items = SelectedListItems().Where(IsMcpTaggable).ToList();
        if (items.Count == 0)
        {
            return;
        }

        // A mixed selection adds the tag. For example, two tagged items and one untagged item give
        // add = true, and targets holds only the untagged item.
        var add = items.Any(i => !HasMcpTag(i));
        var targets = items.Where(i => HasMcpTag(i) != add).ToList();

        // The open note is edited in place.
        var editor = _viewModel.Editor;
        // The in-place path applies only when the single target is the open note. Vault notes are
        // excluded here, unlike in flag toggling.
        if (targets.Count == 1 && editor.IsNoteOpen && !editor.IsOpenNoteInVault && editor.OpenPath is { } openPath
            && string.Equals(targets[0].Key, OpenNoteKey(editor, openPath), StringComparison.OrdinalIgnoreCase))
        {
            editor.SetTagPresent(tag, add);
            await editor.FlushAsync();
            UpdateNoteActionButtons();
            ShowToast(Loc.T(add ? "main.mcpTagAdded" : "main.mcpTagRemoved"));
            return;
        }

        // Changes only the items whose tag state differs from the goal, under the same progress
        // label that pinning uses.
        var error = await RunOverItemsAsync(targets, Loc.T("progress.pinning"), i => _viewModel.SetMcpTagAsync(i, tag, add));
        ShowError(error);
        UpdateNoteActionButtons();
        if (error == null)
        {
            ShowToast(Loc.T(add ? "main.mcpTagAdded" : "main.mcpTagRemoved"));
        }
    }

    private void UpdateSharedBar()
    {
        var editor = _viewModel.Editor;
        // The bar shows only for an open non-vault note that sharing reports as shared for its
        // path and area.
        SharedBar.Visibility = editor.IsNoteOpen && !editor.IsOpenNoteInVault
            && editor.OpenPath is { } path && _sharing.IsShared(path, editor.OpenArea)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void DeleteClipboardItem_Click(object sender, RoutedEventArgs e) => await DeleteClipboardItemAsync();

    private async void SaveClipboardTo_Click(object sender, RoutedEventArgs e)
    {
        // Only clipboard entries can be saved; a note selection returns.
        if (_viewModel.SelectedItem is not { Clipboard: not null } item)
        {
            return;
        }

        // A null target means the flow was cancelled.
        var target = await _createNewItemFlow().ShowForTextAsync(item.Text, Loc.T("save.toTitle"), owner: this);
        if (target == null)
        {
            return;
        }

        // Saving to the vault removes the history entry, making it a move. Any other target opens
        // the new note and keeps the entry.
        if (target.IsVault)
        {
            var removeError = await _viewModel.RemoveClipboardItemAsync(item);
            ShowError(removeError);
            if (removeError == null)
            {
                ShowToast(Loc.T("main.movedToVault"));
            }
        }
        else
        {
            await _viewModel.ShowNoteAsync(target);
        }
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e) => _viewModel.ClearHistory();

    private async Task CopySelectedAsync()
    {
        var items = SelectedListItems();
        // OfType<string> drops null results, so items without copy text are skipped. If none are
        // left, nothing is copied or recorded.
        var texts = items.Select(i => _viewModel.GetCopyText(i)).OfType<string>().ToList();
        if (texts.Count == 0)
        {
            return;
        }

        foreach (var clip in items.Select(i => i.Clipboard).OfType<ClipboardItem>())
        {
            _smartFolders.RecordUse(clip);
        }

        // Texts are separated by a blank line, e.g. "a" and "b" become "a", NewLine, NewLine, "b".
        var text = string.Join(Environment.NewLine + Environment.NewLine, texts);
        // One item needing protected copy sends the whole joined text through the secure
        // clipboard.
        if (items.Any(MainViewModel.NeedsProtectedCopy))
        {
            await _secureClipboard.SetTextAsync(text);
        }
        else
        {
            await _clipboardWriter.SetTextAsync(text);
        }

        ShowToast(Loc.T("main.copied"));
    }

    // Field actions

    private static FieldItemViewModel? FieldOf(object sender) => (sender as FrameworkElement)?.DataContext as FieldItemViewModel;

    private async void FieldCopy_Click(object sender, RoutedEventArgs e)
    {
        if (FieldOf(sender) is not { CanCopy: true } field)
        {
            return;
        }

        // Field values from a vault note go through the secure clipboard.
        if (_viewModel.Editor.IsOpenNoteInVault)
        {
            await _secureClipboard.SetTextAsync(field.Value);
        }
        else
        {
            await _clipboardWriter.SetTextAsync(field.Value);
        }

        ShowToast(Loc.T("main.copied"));
    }

    private void NewFieldProperties_Click(object sender, RoutedEventArgs e)
    {
        var editor = _viewModel.Editor;
        // Edits the pending new field with the same dialog used for existing fields, with the type
        // always editable. An empty name passes validation here.
        var edit = FieldPropertiesDialog.AskExisting(
            this,
            editor.NewFieldName,
            editor.NewFieldDefinition,
            editor.NewFieldIsDefault,
            editor.IsOpenNoteInVault || editor.IsTemplateOpen,
            typeEditable: true,
            validateName: name => name.Length == 0 ? null : editor.ValidateFieldName(name, null));
        if (edit is not null)
        {
            editor.NewFieldName = edit.Name;
            editor.NewFieldDefinition = edit.Definition;
            editor.NewFieldIsDefault = edit.IsDefault;
        }
    }

    private void FieldProperties_Click(object sender, RoutedEventArgs e)
    {
        var editor = _viewModel.Editor;
        if (FieldOf(sender) is not { } field)
        {
            return;
        }

        // The type is editable only for text fields that are not progress fields. An unchanged
        // name skips validation, and other names are validated with the field being edited passed
        // in.
        var edit = FieldPropertiesDialog.AskExisting(
            this,
            field.Name,
            field.Definition,
            field.IsDefault,
            editor.IsOpenNoteInVault || editor.IsTemplateOpen,
            field.Kind == FieldKind.Text && !TaskProgress.IsProgressField(field.Name),
            validateName: name => name == field.Name ? null : editor.ValidateFieldName(name, field));
        if (edit is not null)
        {
            editor.ApplyFieldProperties(field, edit.Name, edit.Definition, edit.IsDefault);
        }
    }

    private void FieldActions_Click(object sender, RoutedEventArgs e)
    {
        // The context menu sits on an ancestor row Grid, found by walking up from the clicked
        // button.
        if (sender is FrameworkElement { DataContext: FieldItemViewModel } button
            && FindParent<System.Windows.Controls.Grid>(button, g => g.ContextMenu != null) is { } row
            && row.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            // Giving the menu the field as DataContext lets its item handlers resolve the field
            // through FieldOf.
            menu.DataContext = button.DataContext;
            menu.IsOpen = true;
        }
    }

    private static T? FindParent<T>(DependencyObject start, Func<T, bool> match)
        where T : DependencyObject
    {
        // The search starts at the parent, so start itself is never returned. Reaching the tree
        // root gives null.
        var parent = VisualTreeHelper.GetParent(start);
        while (parent != null)
        {
            if (parent is T typed && match(typed))
            {
                return typed;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        return null;
    }

    private void FieldSetDefault_Click(object sender, RoutedEventArgs e) => _viewModel.Editor.SetDefaultField(FieldOf(sender));

    private void FieldClearDefault_Click(object sender, RoutedEventArgs e) => _viewModel.Editor.SetDefaultField(null);

    private void FieldMarkSecret_Click(object sender, RoutedEventArgs e)
    {
        if (FieldOf(sender) is { } field)
        {
            _viewModel.Editor.SetFieldSecret(field, true);
        }
    }

    private void FieldMarkRegular_Click(object sender, RoutedEventArgs e)
    {
        if (FieldOf(sender) is { } field)
        {
            _viewModel.Editor.SetFieldSecret(field, false);
        }
    }

    private void FieldRename_Click(object sender, RoutedEventArgs e)
    {
        if (FieldOf(sender) is not { } field)
        {
            return;
        }

        var name = InputDialog.Ask(this, Loc.T("main.renameFieldTitle"), Loc.T("main.renameFieldPrompt"), field.Name, false);
        if (name != null)
        {
            _viewModel.Editor.RenameField(field, name);
        }
    }

    private void FieldRemove_Click(object sender, RoutedEventArgs e) => _viewModel.Editor.RemoveFieldCommand.Execute(FieldOf(sender));

    private async void SecretFieldAddedToPlainNote(object? sender, EventArgs e)
    {
        // Declining leaves the secret field in the plain note.
        if (!await ConfirmAsync(Loc.T("main.secretNeedsVaultTitle"), Loc.T("main.secretNeedsVaultBody"), Loc.T("menu.moveToVault"), danger: false))
        {
            return;
        }

        // Pending editor changes are flushed before the notes are moved to the vault.
        await _viewModel.Editor.FlushAsync();
        await MoveNotesAsync(NoteArea.Vault);
    }

    private async Task TogglePinSelectedAsync()
    {
        var items = SelectedListItems().Where(i => i.Clipboard != null).ToList();
        if (items.Count == 0)
        {
            return;
        }

        // If any selected item is unpinned, pin all; otherwise unpin all of them.
        var pin = items.Any(i => !i.IsPinned);
        // Only items not already in the goal state are toggled, so each one ends in that state.
        var error = await RunOverItemsAsync(items.Where(i => i.IsPinned != pin).ToList(), Loc.T("progress.pinning"), _viewModel.TogglePinAsync);
        ShowError(error);
        if (error == null)
        {
            ShowToast(pin ? Loc.T("main.pinned") : Loc.T("main.unpinned"));
        }
    }

    private async Task ToggleFlagSelectedAsync()
    {
        // Uses the same rule as the toolbar's flag button: not clipboard and not a "t:" key.
        var items = SelectedListItems().Where(i => i.Clipboard == null && !i.Key.StartsWith("t:", StringComparison.Ordinal)).ToList();
        if (items.Count == 0)
        {
            return;
        }

        var flag = items.Any(i => !i.IsFlagged);
        var targets = items.Where(i => i.IsFlagged != flag).ToList();

        // The open note is edited in place.
        var editor = _viewModel.Editor;
        // Unlike MCP tagging, an open vault note is also flagged in place.
        if (targets.Count == 1 && editor.IsNoteOpen && editor.OpenPath is { } openPath
            && string.Equals(targets[0].Key, OpenNoteKey(editor, openPath), StringComparison.OrdinalIgnoreCase))
        {
            editor.SetFlagged(flag);
            await editor.FlushAsync();
            UpdateNoteActionButtons();
            ShowToast(flag ? Loc.T("main.flagged") : Loc.T("main.unflagged"));
            return;
        }

        var error = await RunOverItemsAsync(targets, Loc.T("progress.pinning"), _viewModel.ToggleFlagAsync);
        ShowError(error);
        UpdateNoteActionButtons();
        if (error == null)
        {
            ShowToast(flag ? Loc.T("main.flagged") : Loc.T("main.unflagged"));
        }
    }

    private async Task DeleteClipboardItemAsync()
    {
        var items = SelectedListItems().Where(i => i.Clipboard != null).ToList();
        if (items.Count == 0)
        {
            return;
        }

        // Pinned history items survive bulk delete.
        var deletable = items.Where(i => i.Clipboard is { IsPinned: false }).ToList();
        // When some selected items are pinned, a toast says so and the unpinned ones are still
        // deleted.
        if (deletable.Count < items.Count)
        {
            ShowToast(Loc.T("main.cannotDeletePinned"));
        }

        if (deletable.Count > 0)
        {
            await ForEachAsync(deletable, Loc.T("progress.deleting"), _viewModel.RemoveClipboardItemAsync);
        }
    }

    // Multi-selection

    private void NoteList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // If right-clicking an unselected item, collapse selection to it first (standard list behaviour).
        var item = FindAncestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject);
        // Right-clicking an unselected item makes it the only selection. Right-clicking inside the
        // selection keeps the whole selection.
        if (item is { IsSelected: false })
        {
            NoteList.SelectedItems.Clear();
            item.IsSelected = true;
        }
    }

    private static void SetMenuSwitch(System.Windows.Controls.MenuItem entry, bool on)
    {
        // Does nothing unless the header is a Grid containing a ToggleSwitch. Only the first such
        // switch is set.
        if (entry.Header is System.Windows.Controls.Grid grid
            && grid.Children.OfType<ToggleSwitch>().FirstOrDefault() is { } toggle)
        {
            toggle.IsChecked = on;
        }
    }
}
