using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Zaltavik.App.Views;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Markdown;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.App;

using ProjectPropertiesDialog = Zaltavik.App.Views.ProjectPropertiesDialog;

/// <summary>Janela principal: navegação por pastas à esquerda, notas à direita,
/// editor Markdown em abas ao lado e ferramentas, abas e salvos abaixo.</summary>
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    public async Task StartNewNoteAsync()
    {
        OpenMainWindow();
        var note = await _createNewItemFlow().ShowForTextAsync(String.Empty, Loc.T("main.newItem"), null, true, false, _viewModel.SelectedNoteDestination, this);
        if (note is not null) await ShowNewNoteAsync(note);
    }

    private async Task NewNoteAsync()
    {
        // No note can be created while the destination cannot take one.
        if (!_viewModel.CanCreateNote) return; // área desconectada: pasta antiga da sessão
        var note = await _createNewItemFlow().ShowForNewAsync(_viewModel.SelectedNoteDestination, this);
        if (note is not null) await ShowNewNoteAsync(note);
    }

    private async Task RenameNoteAsync()
    {
        // Rename acts on exactly one item, and a multi-selection does nothing. An unchanged title
        // makes no call.
        if (SelectedListItems() is not [var note] || !IsNoteItem(note)) return;
        var newTitle = Views.InputDialog.Ask(this, Loc.T(note.IsProject ? "main.renameDocument" : "main.renameNote"), Loc.T("main.newNoteTitle"), note.Title);
        if (newTitle is not null && newTitle != note.Title)
            ShowError(await _viewModel.RenameNoteAsync(note, newTitle));
    }
    private async Task DeleteNoteAsync()
    {
        var selected = SelectedNotes();
        if (selected.Count == 0) return;
        // The wording is "Document" only when every selected item is a project. A mixed selection
        // uses the note wording, and the suffix "s" picks the plural keys.
        var docs = selected.All(n => n.IsProject) ? "Document" : "Note";
        var lost = await _viewModel.VersionsLostOnDeleteAsync(selected);
        var extra = lost > 0 ? "\n\n" + Loc.F("bin.permanentWarning", lost) : string.Empty;
        var confirmed = selected.Count == 1
            ? await ConfirmAsync(Loc.T("main.delete" + docs + "Title"), Loc.F("main.delete" + docs + "Body", selected[0].Title) + extra, Loc.T("common.delete"), danger: true)
            : await ConfirmAsync(Loc.T("main.delete" + docs + "sTitle"), Loc.F("main.delete" + docs + "sBody", selected.Count) + extra, Loc.T("common.delete"), danger: true);
        if (confirmed)
        {
            // ClearTrashed runs before deleting, so the undo offered afterwards covers only this
            // deletion.
            _viewModel.ClearTrashed();
            await ForEachAsync(selected, Loc.T("progress.deleting"), _viewModel.DeleteNoteAsync);
            OfferUndo();
        }
    }

    private async Task NewNoteFromClipboardAsync()
    {
        var text = await ReadClipboardTextAsync();
        if (string.IsNullOrWhiteSpace(text)) { ShowError(Loc.T("main.clipboardEmpty")); return; }
        var note = await _createNewItemFlow().ShowForTextAsync(text, Loc.T("main.newItem"), null, true, false, _viewModel.SelectedNoteDestination, this);
        if (note is not null) await ShowNewNoteAsync(note);
    }

    // Status filter menu: checks the active filter and the sort option,
    // then opens below the button.
    private void StatusFilterMenu_Click(object sender, RoutedEventArgs e)
    {
        var status = _viewModel.StatusFilter;
        StatusFilterAllItem.IsChecked      = status.Length == 0;
        StatusFilterDraftItem.IsChecked    = status == "draft";
        StatusFilterWorkingItem.IsChecked  = status == "working";
        StatusFilterDoneItem.IsChecked     = status == "done";
        StatusFilterOutItem.IsChecked      = status == "out";
        StatusFilterObsoleteItem.IsChecked = status == "obsolete";
        // "!out" is the not-closed filter, and an empty string means all. Exactly one item matches
        // any known value. An unknown value leaves every item unchecked.
        StatusFilterNotClosedItem.IsChecked = status == "!out";
        StatusSortItem.IsChecked = _viewModel.SortByStatus;
        foreach (var item in (MenuItem[])[StatusFilterAllItem, StatusFilterDraftItem, StatusFilterWorkingItem,
                     StatusFilterDoneItem, StatusFilterOutItem, StatusFilterObsoleteItem, StatusFilterNotClosedItem])
        {
            item.FontWeight = item.IsChecked ? FontWeights.Bold : FontWeights.Normal;
            item.InputGestureText = item.IsChecked ? "✓" : string.Empty;
        }
        if (sender is FrameworkElement trigger && trigger.ContextMenu is { } menu)
        {
            // Left-click: the menu opens below the button.
            menu.PlacementTarget = trigger;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void StatusFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string value }) _viewModel.StatusFilter = value;
    }

    private void StatusFilterClear_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.StatusFilter = string.Empty;
    }

    private void StatusSort_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.SortByStatus = !_viewModel.SortByStatus;
    }

    private void ListViewMenu_Click(object sender, RoutedEventArgs e)
    {
        ListViewCompactItem.IsChecked = _viewModel.ListViewMode == 0;
        ListViewMediumItem.IsChecked  = _viewModel.ListViewMode == 1;
        ListViewFullItem.IsChecked    = _viewModel.ListViewMode == 2;
        if (sender is FrameworkElement trigger && trigger.ContextMenu is { } menu)
        {
            menu.PlacementTarget = trigger;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    // Tag holds the list view mode (0 compact, 1 medium, 2 full); the choice is saved to settings.
    private async void ListViewMode_Click(object sender, RoutedEventArgs e)
    {
        // A tag that does not parse as a number is ignored. A valid mode applies right away and is
        // then saved to settings.
        if (sender is MenuItem { Tag: string tag } && int.TryParse(tag, out var mode))
        {
            _viewModel.ListViewMode = mode;
            var cfg = await _settingsService.LoadAsync();
            cfg.ListViewMode = mode;
            await _settingsService.SaveAsync(cfg);
        }
    }

    // Opens the New Note menu; "New Note from Clipboard" (and its link) is
    // enabled only when the clipboard holds text.
    private void NewNoteMenu_Click(object sender, RoutedEventArgs e)
    {
        UpdateClipboardAvailability();
        if (sender is FrameworkElement trigger && trigger.ContextMenu is { } menu)
        {
            // Left-click: the menu opens below the button.
            menu.PlacementTarget = trigger;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    // A COMException means another window holds the clipboard;
    // the clipboard entries then stay disabled.
    private void UpdateClipboardAvailability()
    {
        var available = false;
        // Any other exception from ContainsText is not caught here.
        try { available = Clipboard.ContainsText(); }
        catch (COMException) { /* clipboard busy: stays disabled */ }
        NewNoteFromClipboardMenuItem.IsEnabled = available;
        NewNoteFromClipboardLink.IsEnabled     = available;
        NewNoteFromClipboardText.Opacity       = available ? 1.0 : 0.5;
    }

    private static async Task<string?> ReadClipboardTextAsync()
    {
        // The clipboard can be briefly held by another process. Up to 5 tries 50 ms apart give
        // about 250 ms before giving up with null, which callers treat as empty.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch (COMException) { await Task.Delay(50); }
        }
        return null;
    }

    // CF_HTML framing: the header is formatted once with zeros to measure
    // its length, then again with the real byte offsets.
    private static string BuildClipboardHtml(string fragment)
    {
        // CF_HTML header: StartHTML, EndHTML, StartFragment and EndFragment are byte offsets from
        // the start of the whole clipboard string, so every offset counts UTF-8 bytes, never
        // chars. The D10 format pads each number to ten digits, so the header has the same length
        // whatever the real values are.
        var t = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // Formatting with zeros gives the exact header length, because D10 keeps every number ten
        // digits wide. The header is ASCII, so its char count equals its byte count. A value past
        // ten digits would lengthen the header and shift every offset.
        var start = string.Format(t, 0, 0, 0, 0).Length;       // header size, constant per shape
        // The fragment starts right after the opening tags and the StartFragment marker. It must
        // be measured from the same literal that is appended below, or the offsets would drift.
        var startFragment = start + Encoding.UTF8.GetByteCount("<html><body>\r\n<!--StartFragment-->");
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        // EndHTML covers the closing marker and tags. For example, a 100-byte header with a
        // 30-byte prefix and a 5-byte fragment gives StartFragment 130, EndFragment 135, and
        // EndHTML 135 plus the suffix bytes.
        var endHtml = endFragment + Encoding.UTF8.GetByteCount("<!--EndFragment-->\r\n</body></html>");
        return string.Format(t, start, endHtml, startFragment, endFragment)
               + "<html><body>\r\n<!--StartFragment-->" + fragment + "<!--EndFragment-->\r\n</body></html>";
    }

    // Doc peek: the rendered Markdown block under the caret, live. It opens
    // only while the preview is hidden and the editor is visible; with nothing
    // to show the reserved height stays empty (no layout jump).
    #region Docpeek
    private void TogglePeek()
    {
        if (_peekOpen) ClosePeek(); else OpenPeek();
    }

    private void OpenPeek()
    {
        // The peek is only offered while the full preview is off and the editor is on screen.
        // Otherwise the call does nothing.
        if (_viewModel.Editor.ShowPreview || !NoteEditor.IsVisible) return;
        _peekOpen = true;
        PeekSplitter.Visibility = Visibility.Visible;
        PeekBrowser.Visibility = Visibility.Visible;
        PeekRow.Height = new GridLength(220);
        UpdatePeek();
    }

    private void ClosePeek()
    {
        // The timer is stopped before the open check, so a pending tick can never fire after
        // closing, even if the peek was already closed.
        _peekTimer.Stop();
        if (!_peekOpen) return;
        _peekOpen = false;
        // Resetting this makes the next OpenPeek render even when the caret sits on the same block
        // it showed before closing.
        _peekShownSegment = null;
        PeekSplitter.Visibility = Visibility.Collapsed;
        PeekBrowser.Visibility = Visibility.Collapsed;
        PeekRow.Height = new GridLength(0);
        _peek.ShowHtml(BlankPage);        // blank, never the last segment's code frame
        if (NoteEditor.IsVisible) NoteEditor.Focus();
    }

    private void SchedulePeekUpdate()
    {
        if (!_peekOpen) return;
        _peekTimer.Stop();
        _peekTimer.Start();
    }

    private void UpdatePeek()
    {
        if (!_peekOpen) return;
        // With a selection, its length is passed to the locator and its start is the anchor. With
        // no selection, the caret is the anchor and the length is 0.
        var offset = NoteEditor.TextArea.Selection.IsEmpty
            ? 0 : NoteEditor.SelectionLength;
        var start = offset > 0 ? NoteEditor.SelectionStart : NoteEditor.CaretOffset;
        var block = MarkdownBlockLocator.Find(NoteEditor.Text, start, offset) ?? string.Empty;
        // Comparing against the last rendered block stops caret moves inside one block from
        // reloading the browser. An empty block is compared the same way, so a blank page is not
        // shown twice in a row.
        if (block == _peekShownSegment) return; // same block: nothing to redraw
        _peekShownSegment = block;
        var dark = _themeService.IsDark;
        PeekBrowser.DefaultBackgroundColor = PreviewBackground(dark);
        _peek.ShowHtml(block.Length == 0 ? BlankPage
            : _markdownRenderer.RenderPage(block, dark, false, "https://zaltavik-assets.local/mermaid.min.js"));
        // Hand focus back to the editor, or the panel would take the keys.
        Dispatcher.BeginInvoke(() => NoteEditor.Focus(), DispatcherPriority.Input);
    }
    #endregion

    // Redraw the open preview once layout has settled — after visibility
    // shifts and settings changes.
    private void RenderPreviewIfShown(EditorViewModel editor)
    {
        // Loaded priority defers the render until layout has run, so the browser is sized and
        // visible when the HTML arrives.
        if (editor.ShowPreview && IsVisible)
            Dispatcher.BeginInvoke(RenderPreview, DispatcherPriority.Loaded);
    }

    private void RenderPreview()
    {
        var dark = _themeService.IsDark;
        PreviewBrowser.DefaultBackgroundColor = PreviewBackground(dark);
        // Checkboxes are interactive only when the editor is writable. This matches ToggleTask,
        // which ignores read-only text.
        _preview.ShowHtml(_markdownRenderer.RenderPage(NoteEditor.Text, dark, !NoteEditor.IsReadOnly, "https://zaltavik-assets.local/mermaid.min.js"));
    }

    // Flips the task checkbox at the given index in the editor's text.
    private void ToggleTask(int index)
    {
        if (NoteEditor.IsReadOnly) return;
        var text = NoteEditor.Text;
        var updated = MarkdownTaskToggler.Toggle(text, index);
        if (updated is null) return;
        // Single differing spot: undoable (one undo item); replacing the whole
        // text would restart highlighting and scroll of the document.
        int at = 0;
        while (text[at] == updated[at]) at++;
        // Replacing one character keeps this a single undo step, and it leaves the rest of the
        // document, its highlighting and its scroll untouched.
        NoteEditor.Document.Replace(at, 1, updated[at].ToString());
    }

    // Link clicks open in the default browser; only http, https and mailto
    // are let through (no file:// or executables).
    internal static void OpenExternal(string address)
    {
        // Only absolute URIs with the http, https or mailto scheme reach the shell. Relative or
        // unparsable addresses are dropped without any message.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https" or "mailto"))
            return;
        // UseShellExecute hands the URI to its registered handler. AbsoluteUri passes the
        // normalized form rather than the raw input.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    // Tree actions: the context menu passes the node in its
    // DataContext; Rename and Delete also answer F2 / Delete.
    private async void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (NodeOf(sender) is { IsNotesNode: true } node) await NewFolderAsync(node);
    }

    private async void RenameFolder_Click(object sender, RoutedEventArgs e)
    {
        if (NodeOf(sender) is { IsNotesFolder: true } node) await RenameFolderAsync(node);
    }

    private async void MoveFolder_Click(object sender, RoutedEventArgs e)
    {
        var node = NodeOf(sender);
        if (node is null || !node.CanMove) return;
        if (node.IsVaultNode && !_viewModel.IsVaultUnlocked) { ShowError(Loc.T("vault.lockedShort")); return; }
        // The parent path is everything before the last '/'. A top-level folder gets the empty
        // string, which stands for the area root.
        var currentParent = node.FolderPath.Contains('/') ? node.FolderPath[..node.FolderPath.LastIndexOf('/')] : string.Empty;
        var own = node.IsVaultNode ? NoteArea.Vault : node.IsProjectsNode ? NoteArea.Projects : NoteArea.Snippets;
        var result = await _createItemDialog().AskAsync(new ItemDialogRequest(
            ItemDialogMode.MoveFolder, Loc.T("move.toFolderTitle"), Loc.T("move.button"),
            Loc.F("move.folderLabel", node.Header),
            FolderDestination.Of(own, currentParent),
            FolderDestination.Of(own, node.FolderPath)), this);
        if (result is null) return;
        var target = result.Destination;
        // Within the same area, the case-insensitive comparison skips a move to the folder's
        // current parent. Between areas, the move goes through the view model, which also reports
        // links that the move broke.
        if (target.Area == own)
        {
            if (!target.FolderPath.Equals(currentParent, StringComparison.OrdinalIgnoreCase))
                await MoveFolderWithinAreaAsync(node, target.FolderPath);
            return;
        }
        var (error, _, broken) = await _viewModel.PlaceNoteAsync(node, target.FolderPath);
        ShowError(error);
        if (error is not null) return;
        ShowToast(Loc.T("main.folderMoved"));
        var paths = broken.Order().ToList();
        // At most 10 broken paths are listed, in sorted order, and an ellipsis marks any beyond
        // that.
        if (paths.Count > 0)
            await ShowInfoAsync(Loc.T("main.movedLinksBrokenTitle"), Loc.F("main.movedLinksBrokenBody", string.Join(", ", paths.Take(10)) + (paths.Count > 10 ? ", …" : string.Empty)));
    }

    // Warns when a move would lose history versions.
    private async Task<bool> ConfirmHistoryLossAsync(int lost) =>
        lost == 0 || await ConfirmAsync(Loc.T("history.moveTitle"), Loc.F("history.moveBody", lost), Loc.T("history.moveConfirm"), danger: true);

    private async Task MoveFolderWithinAreaAsync(FolderNodeViewModel node, string target)
    {
        var lost = await _viewModel.VersionsLostOnFolderMoveAsync(node, target);
        if (!await ConfirmHistoryLossAsync(lost)) return;
        var error = await _viewModel.MoveFolderToPathAsync(node, target);
        ShowError(error);
        if (error is null) ShowToast(Loc.T("main.folderMoved"));
    }

    private async void SetMcpFocus_Click(object sender, RoutedEventArgs e)
    {
        if (NodeOf(sender) is not { IsProject: true } node) return;
        var error = await _viewModel.SetProjectFocusAsync(node);
        ShowError(error);
        if (error is null) ShowToast(Loc.F("main.mcpFocusSet", node.Header));
    }

    // "Set as MCP Scope" on the folder's own menu: the node's menu acts
    // on its node, not on the list selection.
    private async void SetMcpScope_Click(object sender, RoutedEventArgs e)
    {
        if (NodeOf(sender) is not { ShowSetScope: true } node) return;
        var error = await _viewModel.SetProjectScopeAsync(node.FolderPath);
        ShowError(error);
        if (error is null) ShowToast(Loc.F("main.mcpScopeSet", node.Header));
    }

    private async void RemoveMcpScope_Click(object sender, RoutedEventArgs e)
    {
        var error = await _viewModel.SetProjectScopeAsync(null);
        ShowError(error);
        if (error is null) ShowToast(Loc.T("main.mcpScopeRemoved"));
    }

    // A single document selected in the list toggles the MCP scope
    // between itself and none.
    private async void NarrowMcpFocusToDocument_Click(object sender, RoutedEventArgs e)
    {
        var sel = SelectedListItems();
        if (sel is not [{ IsProject: true } item]) return;
        // List keys for documents carry a two-character prefix, which is stripped to get the
        // folder path. The path is compared case-insensitively with the current scope, so a second
        // click removes the scope.
        var path = item.Key[2..]; // "d:" prefix
        var already = path.Equals(_viewModel.ProjectFocusScope, StringComparison.OrdinalIgnoreCase);
        var error = await _viewModel.SetProjectScopeAsync(already ? null : path);
        ShowError(error);
        if (error is null) ShowToast(already ? Loc.T("main.mcpScopeRemoved") : Loc.F("main.mcpScopeSet", item.Title));
    }

    private void ShowHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_sideTab != SideTabHistory) SetSideTab(SideTabHistory);
    }

    private async void RemoveMcpFocus_Click(object sender, RoutedEventArgs e)
    {
        var error = await _viewModel.SetProjectFocusAsync(null);
        ShowError(error);
        if (error is null) ShowToast(Loc.T("main.mcpFocusRemoved"));
    }

    private async void DeleteFolder_Click(object sender, RoutedEventArgs e)
    {
        if (NodeOf(sender) is { CanMoveOrDelete: true } node) await DeleteFolderAsync(node);
    }

    private static FolderNodeViewModel? NodeOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as FolderNodeViewModel;

    // Shortcuts in line with the Windows "tree" pattern:
    // F2 = rename, Delete = remove, Ctrl+N = new (folder at Projects,
    // note elsewhere). Everything else is left to the tree.
    private async void FolderTree_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var selected = _viewModel.SelectedNode;
        if (selected is null) return;
        if (e.Key == Key.F2 && selected.IsNotesFolder)
        {
            e.Handled = true;
            await RenameFolderAsync(selected);
        }
        else if (e.Key == Key.Delete && selected.CanMoveOrDelete)
        {
            e.Handled = true;
            await DeleteFolderAsync(selected);
        }
        else if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control && selected.IsNotesNode)
        {
            e.Handled = true;
            // Ctrl+N creates a folder only at the projects root. Elsewhere it creates a note, and
            // only where the node allows one.
            if (selected.IsProjectsRoot) await NewFolderAsync(selected);
            else if (selected.ShowNewNote) await NewNoteAsync();
        }
    }

    private async Task NewFolderAsync(FolderNodeViewModel parent)
    {
        var where = parent.IsProjectsRoot
            ? Loc.T("main.inProjects")
            : parent.IsNotesFolder ? Loc.F("main.inFolder", parent.Header) : Loc.T("main.inFolderNotes");
        // The projects root creates a project from the properties dialog instead of a plain folder
        // name.
        if (parent.IsProjectsRoot)
        {
            // Dossier de Projeto (PR23): nasce no Acervo com a identidade do dossiê.
            // O diálogo pede o Prefixo (PR54); o preview expande placeholders dos dados que já tem.
            var info = ProjectPropertiesDialog.Ask(this,
                new ProjectInfo(string.Empty, string.Empty, 1, null, default, default), true);
            if (info is not null) ShowError(await _viewModel.CreateFolderAsync(parent, info.Name, info.Description, info));
            return;
        }
        // Tópico: dentro de uma pasta de Documentos ou Entregas de um Projeto
        // nasce Tópico, com seleção dos já existentes; dentro de qualquer outra
        // pasta é pasta comum.
        var name = parent is { Kind: NodeKind.ProjectsFolder, IsProject: false, DocKind: not null }
            ? TopicFolderDialog.Ask(this, Loc.T("menu.newFolder"), Loc.F("main.newFolderPrompt", where), _viewModel.ExistingTopicsFor(parent))
            : InputDialog.Ask(this, Loc.T("menu.newFolder"), Loc.F("main.newFolderPrompt", where), string.Empty);
        if (name is not null) ShowError(await _viewModel.CreateFolderAsync(parent, name));
    }

    private async Task RenameFolderAsync(FolderNodeViewModel folder)
    {
        // Plain rename: to move use Move… (which rebases) or drag on the tree.
        var name = InputDialog.Ask(this, Loc.T("main.renameFolder"), Loc.T("main.newFolderName"), folder.Header);
        // An unchanged name makes no call.
        if (name is not null && name != folder.Header) ShowError(await _viewModel.RenameFolderAsync(folder, name));
    }

    // Entry points of the toolbar.
    private async void NewNote_Click(object sender, RoutedEventArgs e) => await NewNoteAsync();

    private async void NewFolderFromList_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedNode is { IsNotesNode: true } node) await NewFolderAsync(node);
    }

    private async void NewProject_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedNode is { IsProjectsRoot: true } node) await NewFolderAsync(node);
    }

    private async void RenameNote_Click(object sender, RoutedEventArgs e) => await RenameNoteAsync();
    private async void DeleteNote_Click(object sender, RoutedEventArgs e) => await DeleteNoteAsync();
    private async void NewNoteFromClipboard_Click(object sender, RoutedEventArgs e) => await NewNoteFromClipboardAsync();

    // Runs the maintenance flow for the project of the clicked node.
    private async void ProjectMaintenance_Click(object sender, RoutedEventArgs e)
    {
        if (NodeOf(sender) is { IsProject: true } node) await MaintenanceFlow.RunForProjectAsync(this, _viewModel, node);
    }

    // Project Properties: text, Trash and History policy (PR31). Asks what to
    // do with what is already in Trash / History before turning them off.
    private async void ProjectProperties_Click(object sender, RoutedEventArgs e)
    {
        if (NodeOf(sender) is not { IsProject: true } node) return;
        var current = await _viewModel.GetProjectInfoAsync(node);
        var edited = ProjectPropertiesDialog.Ask(this, current, false);
        if (edited is null || !MainViewModel.ProjectPropertiesChanged(current, edited)) return;
        var purgeBin = false;
        // Turning Trash off with items inside asks Yes/No/Cancel. No purges those items, Yes keeps
        // them, and Cancel abandons the whole edit.
        if (current.RecycleBinEnabled && !edited.RecycleBinEnabled)
        {
            var lost = _viewModel.BinItemCount(node);
            if (lost > 0)
            {
                var r = MessageBox.Show(this, Loc.F("project.binOffAsk", lost), Loc.T("project.properties"),
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (r == MessageBoxResult.Cancel) return;
                purgeBin = r == MessageBoxResult.No;
            }
        }
        var purgeHistory = false;
        // History follows the same rule as Trash: a prompt appears only when versions exist, and
        // Cancel drops every change made in the dialog.
        if (current.HistoryEnabled && !edited.HistoryEnabled
            && _viewModel.HistoryVersionCount(node) > 0)
        {
            var r = MessageBox.Show(this, Loc.T("project.historyOffAsk"), Loc.T("project.properties"),
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return;
            purgeHistory = r == MessageBoxResult.No;
        }
        ShowError(await _viewModel.UpdateProjectAsync(node, edited, purgeHistory, purgeBin));
        _historyPanel?.Refresh();
    }

    // Progress window over the whole per-item operation; a single item runs
    // directly, without progress UI.
    private async Task<string?> RunOverItemsAsync(IReadOnlyList<MainListItem> items, string title,
        Func<MainListItem, Task<string?>> operation)
    {
        // A single item skips the batch and the progress window. Its error comes straight from the
        // operation.
        if (items.Count == 1) return await operation(items[0]);
        // BeginBatch is always paired with EndBatchAsync in the finally block, so a failure
        // partway through still ends the batch.
        _viewModel.BeginBatch(); // one base refresh for the batch (PR52)
        try { return await ProgressDialog.RunAsync(this, title, items.Count,
            async report =>
            {
                string? error = null;
                for (var i = 0; i < items.Count; i++)
                {
                    var itemError = await operation(items[i]);
                    // Every item is attempted, and only the first error is kept and reported.
                    // Later errors are dropped.
                    error ??= itemError;
                    report(i + 1);
                }
                return error;
            }); }
        finally { await _viewModel.EndBatchAsync(); }
    }

    private async Task ForEachAsync(IReadOnlyList<MainListItem> items, string title, Func<MainListItem, Task<string?>> operation)
    {
        ShowError(await RunOverItemsAsync(items, title, operation));
    }
}
