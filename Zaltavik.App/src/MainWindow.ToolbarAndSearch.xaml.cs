using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfSeparator = System.Windows.Controls.Separator;

namespace Zaltavik.App;

/// <summary>The single main window. Code-behind is thin wiring that routes clicks to
/// the view-model.</summary>
public partial class MainWindow : FluentWindow
{
    private void More_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With nothing selected there is no per-selection dropdown to draw from, so no menu opens
        // at all, not even for overflowed toolbar buttons.
        if (_viewModel.SelectedItem is not { } current)
        {
            return;
        }

        // Every button that didn't fit is flattened into one menu, in toolbar order;
        // a separator is rebuilt above every group that started that way.
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = (System.Windows.UIElement)sender,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };

        foreach (var button in NoteToolbar.OverflowedChildren.OfType<Wpf.Ui.Controls.Button>())
        {
            if (NoteToolbar.StartsGroup(button) && menu.Items.Count > 0)
            {
                menu.Items.Add(new WpfSeparator());
            }

            var item = new System.Windows.Controls.MenuItem
            {
                Header = System.Windows.Automation.AutomationProperties.GetName(button),
                IsEnabled = button.IsEnabled,
            };
            if (button.Icon is SymbolIcon { Symbol: var symbol })
            {
                // A new icon is built because the button's own icon is already in the toolbar's
                // tree.
                item.Icon = new SymbolIcon(symbol, 14, false);
            }

            item.Click += (_, _) => InvokeToolbarButton(button);
            menu.Items.Add(item);
        }

        // Each kind of selection owns its own dropdown resource, so the entries follow
        // whatever is selected — a note and a clipboard item have different menus.
        // Entries tagged as toolbar or status bar items are dropped.
        var source = (System.Windows.Controls.ContextMenu)FindResource(MenuKeyFor(current));
        // The source dropdown is brought up to date with the current selection before its entries
        // are copied, so the copies show current headers, enabled state and toggle values.
        ApplySelectionToMenu(source);

        var separatorPending = false;
        foreach (var element in source.Items.OfType<System.Windows.Controls.Control>())
        {
            if (element is System.Windows.Controls.MenuItem { Tag: "InToolbar" or "Share" or "StatusBar" or "McpTag" or "Flag" })
            {
                continue;
            }

            // The first kept entry from the dropdown adds one separator between the toolbar
            // buttons and the dropdown entries. After that the flag is set, so this runs at most
            // once per menu, and only if toolbar buttons were added above.
            if (!separatorPending && menu.Items.Count > 0)
            {
                menu.Items.Add(new WpfSeparator());
            }

            separatorPending = true;

            // Separators inside the dropdown still pass the check above, so they can also trigger
            // the single divider before being handled here.
            if (element is WpfSeparator)
            {
                // A separator is dropped when nothing precedes it or when the previous
                // thing was one already, so it never comes out as duplicate rules.
                if (menu.Items.Count > 0 && menu.Items[menu.Items.Count - 1] is not WpfSeparator)
                {
                    menu.Items.Add(new WpfSeparator());
                }
            }
            else if (element is System.Windows.Controls.MenuItem source1)
            {
                menu.Items.Add(CloneMenuItem(source1));
            }
        }

        // Trailing separators have nothing below them.
        while (menu.Items.Count > 0 && menu.Items[menu.Items.Count - 1] is WpfSeparator)
        {
            menu.Items.RemoveAt(menu.Items.Count - 1);
        }

        // When every entry was filtered out, no empty popup is shown.
        if (menu.Items.Count > 0)
        {
            menu.IsOpen = true;
        }
    }

    private static System.Windows.Controls.MenuItem CloneMenuItem(System.Windows.Controls.MenuItem source)
    {
        var item = new System.Windows.Controls.MenuItem
        {
            Header = CloneHeader(source.Header),
            InputGestureText = source.InputGestureText,
            IsEnabled = source.IsEnabled,
            Visibility = source.Visibility,
        };

        if (source.Icon is SymbolIcon { Symbol: var iconSymbol })
        {
            item.Icon = new SymbolIcon(iconSymbol, 14, false);
        }

        foreach (var child in source.Items.OfType<System.Windows.Controls.MenuItem>())
        {
            item.Items.Add(CloneMenuItem(child));
        }

        // Only leaves relay. A parent's click would bubble up from its children's copies, and its
        // original has no work of its own.
        if (source.Items.Count == 0)
        {
            // A leaf copy relays its click to the original, whose handlers do the work.
            item.Click += (_, _) => source.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent, source));
        }

        return item;
    }

    /// <summary>Headers are elements and can live in only one tree, so the state is read
    /// and rebuilt — a ToggleSwitch by reading its state.</summary>
    private static object? CloneHeader(object? header)
    {
        if (header is not System.Windows.Controls.Grid grid)
        {
            // An element header other than a Grid is dropped, because moving it would detach it
            // from the original. Strings and other plain values are shared as they are.
            return header is System.Windows.UIElement ? null : header;
        }

        var label = grid.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
        var rebuilt = new System.Windows.Controls.Grid { MinWidth = grid.MinWidth };
        rebuilt.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label?.Text,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = label?.Margin ?? default,
        });

        var toggle = grid.Children.OfType<ToggleSwitch>().FirstOrDefault();
        if (toggle is not null)
        {
            // The copied switch only mirrors the state. It can't take clicks, so a click lands on
            // the menu item and is relayed to the original, which does the toggling.
            rebuilt.Children.Add(new ToggleSwitch
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                IsHitTestVisible = false,
                Focusable = false,
                IsChecked = toggle.IsChecked,
            });
        }

        return rebuilt;
    }

    /// <summary>Invokes a toolbar button the same way its click would — through its
    /// command, or its event when it has none.</summary>
    private static void InvokeToolbarButton(WpfButton button)
    {
        // When a command exists but CanExecute is false, the Click event is still raised. The
        // button's own Click handlers run in that case.
        if (button.Command is { } command && command.CanExecute(button.CommandParameter))
        {
            command.Execute(button.CommandParameter);
        }
        else
        {
            button.RaiseEvent(new System.Windows.RoutedEventArgs(WpfButton.ClickEvent, button));
        }
    }

    private async void ToolbarDelete_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_viewModel.SelectedItem is not { } current)
        {
            return;
        }

        // Templates are matched by key before the clipboard check, so a template key never reaches
        // the note or clipboard deletion path.
        if (current.Key.StartsWith("t:", StringComparison.Ordinal))
        {
            await DeleteTemplateAsync();
        }
        else if (current.Clipboard is null)
        {
            await DeleteNoteAsync();
        }
        else
        {
            await DeleteClipboardItemAsync();
        }
    }

    /// <summary>Which dropdown resource a selection uses — a template's actions aren't
    /// a note's.</summary>
    private static string MenuKeyFor(MainListItem item)
    {
        // Key prefixes win over the clipboard check. Only an item with none of these prefixes is
        // split by whether it carries a clipboard entry.
        if (item.Key.StartsWith("b:", StringComparison.Ordinal))
        {
            return "BinItemMenu";
        }

        if (item.Key.StartsWith("t:", StringComparison.Ordinal))
        {
            return "TemplateMenu";
        }

        if (item.Key.StartsWith("v:", StringComparison.Ordinal))
        {
            return "VaultNoteMenu";
        }

        if (item.Key.StartsWith("p:", StringComparison.Ordinal))
        {
            return "ProjectNoteMenu";
        }

        return item.Clipboard is null ? "NoteMenu" : "ClipboardMenu";
    }

    private void SettingsNav_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Settings open on their own window, so a click never switches pages — it asks
        // the application to show them and clears the selection.
        if (sender is not System.Windows.Controls.ListBox { SelectedItem: System.Windows.Controls.ListBoxItem clicked })
        {
            return;
        }

        ((System.Windows.Controls.ListBox)sender).SelectedItem = null;

        if (clicked.Tag as string == "user")
        {
            ShowUserMenu();
        }
        else if (clicked.Tag as string == "workspaces")
        {
            WorkspacesRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            SettingsRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Raised when the workspaces window is asked for.</summary>
    public event EventHandler? WorkspacesRequested;

    /// <summary>Opens the workspaces window from outside.</summary>
    public void RequestWorkspaces() => WorkspacesRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Ask the hosting process to open the settings window.</summary>
    public void RequestSettings() => SettingsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Creates a folder inside Projects when the Projects root is selected.</summary>
    public Task StartNewProjectAsync()
        => _viewModel.SelectedNode is { IsProjectsRoot: true } root ? NewFolderAsync(root) : Task.CompletedTask;

    // ---- global search --------------------------------------------------

    private void GlobalSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // A query of only whitespace clears the suggestions instead of searching.
        var query = sender.Text.Trim();
        if (query.Length == 0)
        {
            sender.OriginalItemsSource = Array.Empty<SearchSuggestion>();
            return;
        }

        sender.OriginalItemsSource = _viewModel.SearchAll(query)
            .Select(r => new SearchSuggestion(r, Describe(r))).ToList();
    }

    private void GlobalSearch_SuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        if (args.SelectedItem is SearchSuggestion suggestion)
        {
            _viewModel.GoTo(suggestion.Result);
        }
    }

    private static string Describe(Zaltavik.Core.Search.SearchResult result)
    {
        if (result.Note is { } note)
        {
            return note.IsVault ? "🔒 " + note.Title : note.Title;
        }

        var text = result.ClipboardItem.Text.ReplaceLineEndings(" ").Trim();
        // Line breaks become spaces so a suggestion fits on one row. For example, a 100-character
        // entry shows its first 80 characters plus "…", 81 characters in all.
        return "📋 " + (text.Length > 80 ? text.Substring(0, 80) + "…" : text);
    }

    /// <summary>F10 and F11 go to the window's own key handling (F10 arrives as a system
    /// key); Enter in a vault password box submits the gate; F3 jumps to the global
    /// search.</summary>
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        // With Alt or F10, WPF reports Key.System and puts the real key in SystemKey, so it is
        // read from there.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        if (key is System.Windows.Input.Key.F10 or System.Windows.Input.Key.F11 &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            e.Handled = true;
            HandleWindowKey(key);
        }
        else if (e.Key == System.Windows.Input.Key.Enter && _viewModel.ShowVaultGate &&
                 System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.PasswordBox)
        {
            e.Handled = true;
            // This is not awaited, because the key handler must return while the unlock runs.
            // SubmitGateAsync sets its own error display.
            _ = SubmitGateAsync();
        }
        else if (e.Key == System.Windows.Input.Key.F3 &&
                 System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            e.Handled = true;
            GlobalSearch.Focus();
        }
    }

    private async void Gate_Click(object sender, System.Windows.RoutedEventArgs e) => await SubmitGateAsync();

    private async Task SubmitGateAsync()
    {
        string? error;
        if (_viewModel.ShowVaultSetup)
        {
            var password = GateNewPassword.Password;
            if (password.Length == 0)
            {
                error = Loc.T("main.enterPassword");
            }
            else if (password != GateNewPasswordRepeat.Password)
            {
                error = Loc.T("main.passwordsDontMatch");
            }
            else
            {
                error = await RunWithWaitCursorAsync(() => _viewModel.SetUpVaultAsync(password));
            }
        }
        else
        {
            var password = GatePassword.Password;
            if (password.Length == 0)
            {
                // An empty unlock password does nothing at all. The boxes are not cleared and no
                // error is shown.
                return;
            }

            error = await RunWithWaitCursorAsync(() => _viewModel.UnlockVaultAsync(password));
        }

        // Every password box is wiped whatever the outcome, so a failed attempt must be typed
        // again from scratch.
        GateNewPassword.Clear();
        GateNewPasswordRepeat.Clear();
        GatePassword.Clear();
        // An error from setup or unlock comes back as a string, and null means success, which
        // hides the bar.
        GateError.IsOpen = error is not null;
        GateError.Message = error ?? string.Empty;
    }

    /// <summary>
    /// Posting at Input priority lets the current handler finish first, so the focus call runs
    /// after it.
    /// </summary>
    private void FocusGate() => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
    {
        GateError.IsOpen = false;
        (_viewModel.ShowVaultSetup ? (System.Windows.UIElement)GateNewPassword : GatePassword).Focus();
    });

    // ---- history card actions -------------------------------------------

    private async void ItemCopy_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (SelectHovered(sender))
        {
            await CopySelectedAsync();
        }
    }

    private async void ItemPin_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (SelectHovered(sender))
        {
            await TogglePinSelectedAsync();
        }
    }

    private async void ItemDelete_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (SelectHovered(sender))
        {
            await DeleteClipboardItemAsync();
        }
    }

    /// <summary>Makes the card's own item the selection, so the pane commands below act
    /// on what was clicked.</summary>
    private bool SelectHovered(object sender)
    {
        if (sender is System.Windows.FrameworkElement { DataContext: MainListItem card })
        {
            // The card becomes the selection before the action, because the copy, pin and delete
            // paths act on SelectedItem and not on the sender.
            _viewModel.SelectedItem = card;
            return true;
        }

        return false;
    }

    // ---- events from the tray / app shell -------------------------------

    /// <summary>Raised when clipboard tracking is paused or resumed from this window.</summary>
    public event EventHandler<bool>? TrackingPausedChanged;

    /// <summary>Reflects a tracking pause made elsewhere in the toolbar's pause toggle.</summary>
    public void ShowTrackingPaused(bool paused) => _viewModel.IsClipboardTracking = !paused;

    // ---- editor ----------------------------------------------------------

    private void Placeholder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A read-only editor ignores placeholder clicks.
        if (sender is System.Windows.FrameworkElement { DataContext: string placeholder } && !NoteEditor.IsReadOnly)
        {
            var caret = NoteEditor.CaretOffset;
            // Inserted at the caret. Any selected text is left in place, not replaced.
            NoteEditor.Document.Insert(caret, placeholder);
            NoteEditor.Focus();
        }
    }

    /// <summary>Closing the window hides it; it's never really destroyed.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling keeps the window alive for the tray. Hiding happens before the flush, so the
        // window disappears at once.
        e.Cancel = true;
        Hide();
        // The flush is not awaited, because OnClosing can't wait. Pending editor changes are
        // written in the background.
        _ = _viewModel.Editor.FlushAsync();
    }
}
