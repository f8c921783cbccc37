using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zaltavik.App.Editor;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using Zaltavik.App.Interop;
using Zaltavik.App.Startup;
using Zaltavik.App.Tray;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Settings;

namespace Zaltavik.App.Views;

/// <summary>
/// The quick-access popup / launcher. Searches the latest clipboard history and the pinned
/// notes; Enter hides the window and pastes into the previously focused window. Sensitive
/// rows are hidden by default behind a vault prompt.
/// </summary>
public partial class QuickPopupWindow : FluentWindow
{
    private readonly QuickPopupViewModel _viewModel;
    private readonly ClipboardWriter _clipboardWriter;
    private readonly SecureClipboard _secureClipboard;
    private readonly PasteService _pasteService;
    private readonly INotifier _notifier;
    private readonly MainWindow _mainWindow;
    private readonly ThemeService _themeService;
    private readonly DarkThemeColorizer _darkColorizer = new();
    private bool _wasActivated;
    private readonly ISettingsService _settingsService;
    private bool _sizeApplied;
    private bool _sizeDirty;
    private readonly Func<NewItemFlow> _createNewItemFlow;
    private readonly PlaceholderValueStore _placeholderValues;
    private readonly SmartFolderService _smartFolders;
    private GridLength _previewHeight = new(112);
    private bool _previewRowShown = true;

    public QuickPopupWindow(
        QuickPopupViewModel viewModel,
        ClipboardWriter clipboardWriter,
        SecureClipboard secureClipboard,
        PasteService pasteService,
        INotifier notifier,
        MainWindow mainWindow,
        ThemeService themeService,
        Func<NewItemFlow> createNewItemFlow,
        PlaceholderValueStore placeholderValues,
        ISettingsService settingsService,
        SmartFolderService smartFolders)
    {
        _smartFolders = smartFolders;
        _createNewItemFlow = createNewItemFlow;
        _placeholderValues = placeholderValues;
        _viewModel = viewModel;
        _clipboardWriter = clipboardWriter;
        _secureClipboard = secureClipboard;
        _pasteService = pasteService;
        _notifier = notifier;
        _mainWindow = mainWindow;
        _themeService = themeService;
        _settingsService = settingsService;

        DataContext = viewModel;
        InitializeComponent();
        // Not awaited: the saved size may arrive after the constructor returns. The IsVisible
        // check inside keeps a late load from resizing a popup that is already open.
        _ = ApplySavedSizeAsync(settingsService);
        SizeChanged += (_, e) =>
        {
            // Only user resizes (not the initial size or the locked/compact height flips).
            if (IsVisible && _sizeApplied) _sizeDirty = true;
        };
        IsVisibleChanged += async (_, e) =>
        {
            // Persist once, when the popup closes.
            if (e.NewValue is false && _sizeDirty)
            {
                // Cleared before the await so a quick reopen and close does not start a second
                // save for the same change.
                _sizeDirty = false;
                await SaveSizeAsync();
            }
        };
        // The colorizer stays attached for the window's lifetime; UpdatePreview only flips its
        // IsDark flag.
        PreviewEditor.TextArea.TextView.LineTransformers.Add(_darkColorizer);

        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(QuickPopupViewModel.SelectedPreview))
            {
                UpdatePreview();
            }
            else if (e.PropertyName == nameof(QuickPopupViewModel.ShowPreview))
            {
                UpdatePreviewRow(viewModel.ShowPreview);
            }
            else if (e.PropertyName == nameof(QuickPopupViewModel.ToolkitOnly)
                     && viewModel.ToolkitOnly != viewModel.ToolkitOnlyDefault)
            {
                // Tab cycle / filter box: remember the popup's mode for the next one.
                viewModel.ToolkitOnlyDefault = viewModel.ToolkitOnly;
            }
        };
        // _previewRowShown starts true, so this collapses the row only when the view model starts
        // with the preview off.
        UpdatePreviewRow(viewModel.ShowPreview);

        // Dismiss as soon as focus leaves the popup. _wasActivated keeps a just-opened popup
        // from closing on the brief moment before it first activates.
        Activated += (_, _) => _wasActivated = true;
        Deactivated += (_, _) =>
        {
            // Hide rather than Close: the window is reused across toggles, and OnClosing turns any
            // close into a hide as well.
            if (_wasActivated) Hide();
        };
    }

    private void UpdatePreviewRow(bool show)
    {
        // Without this guard, hiding twice would overwrite the remembered height with the
        // collapsed height of 0.
        if (show == _previewRowShown) return;
        if (show)
        {
            PreviewRow.MinHeight = 60;
            PreviewRow.Height = _previewHeight;
        }
        else
        {
            // The height is remembered before collapsing, so showing the row again restores the
            // user's split instead of the default 112.
            _previewHeight = PreviewRow.Height;
            // MinHeight must drop to 0 first, or the row could not collapse below 60.
            PreviewRow.MinHeight = 0;
            PreviewRow.Height = new GridLength(0);
        }

        _previewRowShown = show;
    }

    /// <summary>Applies the persisted size and preview height before first show.</summary>
    private async Task ApplySavedSizeAsync(ISettingsService settingsService)
    {
        var settings = await settingsService.LoadAsync();
        if (settings.PopupWidth >= MinWidth && settings.PopupHeight >= MinHeight && !IsVisible)
        {
            Width = settings.PopupWidth;
            Height = settings.PopupHeight;
        }
        // Compared against the current MinHeight, which is 0 while the row is collapsed, so any
        // non-negative saved height is accepted then.
        if (settings.PopupPreviewHeight >= PreviewRow.MinHeight)
        {
            _previewHeight = new GridLength(settings.PopupPreviewHeight);
            if (_previewRowShown) PreviewRow.Height = _previewHeight;
        }

        _sizeApplied = true;
    }

    private void PreviewSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => _sizeDirty = true;

    private async Task SaveSizeAsync()
    {
        try
        {
            // Load-modify-save so concurrent settings edits aren't clobbered wholesale.
            var settings = await _settingsService.LoadAsync();
            settings.PopupWidth = Math.Round(Width);
            settings.PopupHeight = Math.Round(Height);
            // While the row is collapsed its ActualHeight is 0, so the remembered height is saved
            // instead.
            settings.PopupPreviewHeight = Math.Round(_previewRowShown ? PreviewRow.ActualHeight : _previewHeight.Value);
            await _settingsService.SaveAsync(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing a size isn't worth interrupting the user mid-paste.
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Hide();

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Dragging the window from any unhandled left-button press; controls that handle the
        // press, such as buttons or the list, keep their own behavior.
        if (!e.Handled && e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Shows the popup near the cursor on the given tab; when already open, hides it if that
    /// tab is already selected, otherwise switches to it and keeps focus on the field.
    /// </summary>
    public void Toggle(PopupTab tab)
    {
        if (IsVisible)
        {
            if (_viewModel.SelectedTab == tab)
            {
                Hide();
            }
            else
            {
                _viewModel.SelectedTab = tab;
                FocusInput();
            }
            return;
        }

        // Must run before Show and Activate, which take focus away from the window that will
        // receive the paste.
        _pasteService.RememberActiveWindow();
        _viewModel.Reset(tab);
        // Reset on every open so the Deactivated handler ignores focus changes until this showing
        // has been activated.
        _wasActivated = false;
        PlaceNearCursor();
        var tint = Application.Current.Resources["PopupTintOpacity"];
        if (tint is double t)
        {
            Tint.Opacity = t;
        }

        // Transparent so the Tint border, with the opacity read from resources, gives the
        // backdrop.
        Background = Brushes.Transparent;
        Show();
        Activate();
        FocusInput();
    }

    private void UpdatePreview()
    {
        var item = _viewModel.ShowPreview ? _viewModel.SelectedItem : null;
        _darkColorizer.IsDark = _themeService.IsDark;
        PreviewEditor.SyntaxHighlighting = item?.PreviewLanguage is { } language
            ? EditorHighlighting.ForLanguage(language)
            : null;
        PreviewEditor.Text = item?.PreviewText ?? string.Empty;
        // Start the preview at the top.
        PreviewEditor.ScrollToHome();
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e) => await TryUnlockVaultAsync();

    private void FocusInput()
    {
        // Deferred at Input priority so focus is set after Show, Activate and any visibility
        // change from the vault prompt binding have taken effect.
        Dispatcher.BeginInvoke(() =>
        {
            if (_viewModel.ShowVaultPrompt)
            {
                // The password box and error text are cleared each time the prompt gets focus, so
                // a reopened popup never shows a previous attempt.
                VaultPasswordBox.Clear();
                VaultError.Text = string.Empty;
                Keyboard.Focus(VaultPasswordBox);
            }
            else
            {
                Keyboard.Focus(SearchBox);
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Unlocks with the prompt password; moves focus back to the search once unlocked.</summary>
    private async Task TryUnlockVaultAsync()
    {
        var password = VaultPasswordBox.Password;
        // An empty password is ignored without calling the view model, so no error message
        // appears.
        if (password.Length == 0) return;

        Mouse.OverrideCursor = Cursors.Wait;
        string? error;
        try
        {
            error = await _viewModel.UnlockVaultAsync(password);
        }
        finally
        {
            // Restored in finally so a throwing unlock does not leave the wait cursor on for the
            // whole application.
            Mouse.OverrideCursor = null;
        }

        // The password is cleared on both success and failure.
        VaultPasswordBox.Clear();
        VaultError.Text = error ?? string.Empty;
        if (error is null) FocusInput();
    }

    /// <summary>Opens near the cursor, clamped to the work area of the monitor the cursor is on.</summary>
    private void PlaceNearCursor()
    {
        if (!CursorNative.TryGetCursorAndWorkArea(out var cursor, out var area))
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }

        var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var widthPixels = (int)Math.Ceiling(Width * dpiScale);
        var heightPixels = (int)Math.Ceiling(Height * dpiScale);

        // Example at 150% scale: a 560-wide popup is 840 pixels; with a work area right edge of
        // 1920 and the cursor at 1500, left becomes 1080 so the popup stays fully on screen.
        var left = Math.Max(area.Left, Math.Min(cursor.X, area.Right - widthPixels));
        // Below the cursor if it fits, otherwise above it (vertical flip), then final clamp.
        var top = cursor.Y + heightPixels <= area.Bottom ? cursor.Y : cursor.Y - heightPixels;
        // The final clamp covers a popup taller than the space both above and below the cursor; it
        // then sits against the top edge.
        top = Math.Max(area.Top, Math.Min(top, area.Bottom - heightPixels));

        Left = left / dpiScale;
        Top = top / dpiScale;
    }

    protected override async void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        // While the prompt is shown, only Tab and Esc reach the general handling below; every
        // other key goes to the password box.
        if (_viewModel.ShowVaultPrompt && e.Key is not (Key.Tab or Key.Escape))
        {
            // Typing goes to the password box; only the unlock gesture is handled here
            // (Tab and Esc keep their usual meaning).
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await TryUnlockVaultAsync();
            }
            return;
        }

        if (_viewModel.IsFieldListOpen)
        {
            // The field list gets the key first; keys it does not consume fall through to the
            // shared switch, so Tab or Ctrl+O still work there.
            if (await HandleFieldListKeyAsync(e, ctrl)) return;
        }
        else if (IsOpenFieldListKey(e) && _viewModel.OpenFieldList())
        {
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Hide();
                break;
            case Key.Tab:
                e.Handled = true;
                _viewModel.SwitchTab(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
                FocusInput();
                break;
            case Key.Down:
            case Key.Up:
                e.Handled = true;
                _viewModel.MoveSelection(e.Key == Key.Down ? 1 : -1);
                if (_viewModel.SelectedItem is { } selectedItem)
                {
                    ItemList.ScrollIntoView(selectedItem);
                }

                break;
            case Key.Enter:
                e.Handled = true;
                if (ctrl)
                {
                    await CopySelectedAsync();
                }
                else
                {
                    await PasteSelectedAsync();
                }

                break;
            case Key.P:
                if (ctrl)
                {
                    e.Handled = true;
                    await TogglePinAsync();
                }

                break;
            case Key.N:
                if (ctrl)
                {
                    e.Handled = true;
                    await NewNoteAsync();
                }

                break;
            case Key.M:
                if (ctrl)
                {
                    e.Handled = true;
                    await NewNoteAsync(fromClipboard: true);
                }

                break;
            case Key.O:
                if (ctrl)
                {
                    e.Handled = true;
                    OpenMainWindow();
                }

                break;
            case Key.S:
                if (ctrl)
                {
                    e.Handled = true;
                    await SaveSelectedAsNoteAsync();
                }

                break;
        }
    }

    /// <summary>
    /// The gestures that open the field list: Ctrl+Right anywhere, or plain Right once the
    /// caret has walked to the end of the search text (so Right keeps moving the caret inside
    /// your search before that point).
    /// </summary>
    private bool IsOpenFieldListKey(KeyEventArgs e)
    {
        if (e.Key != Key.Right) return false;
        // An exact match: Ctrl+Shift+Right is not an open gesture and still extends the selection
        // in the search box.
        if (Keyboard.Modifiers == ModifierKeys.Control) return true;
        return Keyboard.Modifiers == ModifierKeys.None
            && SearchBox.CaretIndex == SearchBox.Text.Length
            && SearchBox.SelectionLength == 0;
    }

    /// <summary>
    /// Keys while the vertical field list has focus — returns true when the key was consumed.
    /// Arrows move, Enter pastes (Ctrl+Enter copies), 1–9 (top row or numpad) paste by number,
    /// Left or Esc closes back to the items.
    /// </summary>
    private async Task<bool> HandleFieldListKeyAsync(KeyEventArgs e, bool ctrl)
    {
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                if (_viewModel.SelectedField is { } selected)
                {
                    await (ctrl ? CopyFieldAsync(selected) : PasteFieldAsync(selected));
                }

                return true;
            case Key.Left:
            case Key.Escape:
                e.Handled = true;
                _viewModel.CloseFieldList();
                return true;
            case Key.Up:
            case Key.Down:
                e.Handled = true;
                _viewModel.MoveFieldSelection(e.Key == Key.Down ? 1 : -1);
                if (_viewModel.SelectedField is { } selectedField)
                {
                    FieldList.ScrollIntoView(selectedField);
                }

                return true;
            case >= Key.D1 and <= Key.D9 when Keyboard.Modifiers == ModifierKeys.None:
            case >= Key.NumPad1 and <= Key.NumPad9 when Keyboard.Modifiers == ModifierKeys.None:
            {
                // Key.NumPad1..9 sort after Key.D1..9, so one comparison picks the range; NumPad3
                // gives 3, D3 gives 3.
                var number = e.Key >= Key.NumPad1 ? e.Key - Key.NumPad1 + 1 : e.Key - Key.D1 + 1;
                e.Handled = true;
                if (_viewModel.FieldByNumber(number) is { } byNumber)
                {
                    await PasteFieldAsync(byNumber);
                }

                // A number with no matching field is still consumed, so the digit is never typed
                // into the search.
                return true;
            }
        }

        return false;
    }

    /// <summary>Hides the popup, fills placeholders, and pastes that one field.</summary>
    private async Task PasteFieldAsync(PopupFieldItem field)
    {
        // Hidden first so the placeholder dialog and the paste do not compete with the popup for
        // focus.
        Hide();
        var text = await FillPlaceholdersAsync(field.PasteText, field.IsSensitive);
        if (text is not null) await PasteTextAsync(text, field.IsSensitive);
    }

    /// <summary>Hides the popup, fills placeholders, and puts that field on the clipboard.</summary>
    private async Task CopyFieldAsync(PopupFieldItem field)
    {
        Hide();
        var text = await FillPlaceholdersAsync(field.PasteText, field.IsSensitive);
        if (text is null) return;

        await (field.IsSensitive ? _secureClipboard.SetTextAsync(text) : _clipboardWriter.SetTextAsync(text));
    }

    /// <summary>
    /// Substitutes {placeholders} in the text about to be pasted or copied. Snippets without
    /// any return as-is; sensitive text never reads or writes the remembered defaults.
    /// </summary>
    private async Task<string?> FillPlaceholdersAsync(string text, bool sensitive)
    {
        var names = TextPlaceholders.Extract(text);
        if (names.Count == 0) return text;

        // Sensitive text gets an empty default set, so stored values never reach the dialog and
        // its entries are not saved.
        var defaults = sensitive
            ? new Dictionary<string, string>()
            : await _placeholderValues.GetAsync(names);
        var values = PlaceholderDialog.Ask(names, defaults);
        // A null result means the dialog was cancelled; callers then neither paste nor copy.
        if (values is null) return null; // cancelled

        if (!sensitive) await _placeholderValues.SaveAsync(values);
        return TextPlaceholders.Apply(text, values);
    }

    /// <summary>
    /// Creates a note through the new-item dialog, prefilled with the search query (and the
    /// clipboard text when asked), then shows it in the main window.
    /// </summary>
    private async Task NewNoteAsync(bool fromClipboard = false)
    {
        // Only notes run placeholder filling; clipboard entries are pasted exactly as captured.
        var query = _viewModel.Query.Trim();
        // Read the clipboard BEFORE hiding the popup. Hiding first and reading the clipboard
        // later raced the active-window switch: the clipboard wasn't free yet, Clipboard threw
        // its COMException and the note came out empty. Read, then hide.
        var fromTextClipboard = fromClipboard ? await ReadClipboardTextAsync() : string.Empty;
        Hide();
        var note = await _createNewItemFlow().ShowForTextAsync(
            fromTextClipboard, Loc.T("main.newItem"), query, editableContent: true);
        if (note is not null)
        {
            await _mainWindow.ShowNewNoteAsync(note);
        }
    }

    /// <summary>
    /// The clipboard's text for "snippet from clipboard". The briefly locked clipboard (a Ctrl+C
    /// in the source app, or the other Zaltavik windows reading it) is retried a few times; an
    /// empty result when nothing can be read — a note starts empty.
    /// </summary>
    private static async Task<string> ReadClipboardTextAsync()
    {
        // Up to 5 attempts 50 ms apart, about 250 ms in all, before giving up with an empty
        // string.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
            }
            catch (COMException)
            {
                await Task.Delay(50);
            }
        }

        return string.Empty;
    }

    private void OpenMainWindow_Click(object sender, RoutedEventArgs e) => OpenMainWindow();

    private void OpenMainWindow()
    {
        Hide();
        _mainWindow.OpenMainWindow();
    }

    /// <summary>
    /// Pastes the double-clicked item. ListBox marks MouseDoubleClick handled on its own and on
    /// ListBoxItem containers, so this is hooked on the list itself and checks that the
    /// double-click actually landed on an item before pasting.
    /// </summary>
    private async void ItemList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element; a double-click on empty list space or the scrollbar
        // finds no ListBoxItem and pastes nothing.
        for (DependencyObject? source = e.OriginalSource as DependencyObject;
             source is not null;
             source = VisualTreeHelper.GetParent(source))
        {
            if (source is ListBoxItem)
            {
                e.Handled = true;
                await PasteSelectedAsync();
                return;
            }
        }
    }

    /// <summary>Pastes the current result into the previously focused window, placeholders filled for notes.</summary>
    private async Task PasteSelectedAsync()
    {
        var selected = _viewModel.SelectedItem;
        if (selected is null)
        {
            return;
        }

        Hide();
        var text = selected.Note is null
            ? selected.PasteText
            : await FillPlaceholdersAsync(selected.PasteText, selected.IsSensitive);
        if (text is not null)
        {
            // Uses are counted only once the text is about to be pasted, so a cancelled
            // placeholder dialog does not count.
            CountUse(selected);
            await PasteTextAsync(text, selected.IsSensitive);
        }
    }

    /// <summary>Per-item use counter behind the Favorites smart folder.</summary>
    private void CountUse(PopupItem item)
    {
        // Only clipboard entries are counted; notes have no ClipboardItem.
        if (item.ClipboardItem is { } entry)
        {
            _smartFolders.RecordUse(entry);
        }
    }

    /// <summary>Pastes through the paste service; notifies when it could only copy.</summary>
    private async Task PasteTextAsync(string text, bool sensitive)
    {
        var result = await _pasteService.PasteAsync(text, sensitive);
        // Only the copy-only results notify; any other result stays silent.
        var message = result switch
        {
            PasteResult.CopiedTargetElevated => Loc.T("popup.pasteAdmin"),
            PasteResult.CopiedFocusFailed => Loc.T("popup.pasteFocus"),
            _ => null,
        };
        if (message is not null)
        {
            _notifier.Notify(message);
        }
    }

    /// <summary>Puts the result on the clipboard (plain or sensitive) with placeholders substituted.</summary>
    private async Task CopySelectedAsync()
    {
        var selected = _viewModel.SelectedItem;
        if (selected is null)
        {
            return;
        }

        Hide();
        var text = selected.Note is null
            ? selected.PasteText
            : await FillPlaceholdersAsync(selected.PasteText, selected.IsSensitive);
        if (text is null)
        {
            return;
        }

        CountUse(selected);
        await (selected.IsSensitive ? _secureClipboard.SetTextAsync(text) : _clipboardWriter.SetTextAsync(text));
    }

    /// <summary>
    /// Ctrl+S on a clipboard row: turns it into a note via the shared naming dialog.
    /// </summary>
    private async Task SaveSelectedAsNoteAsync()
    {
        // Only clipboard rows can be saved; a note row or no selection does nothing and keeps the
        // popup open.
        var item = _viewModel.SelectedItem?.ClipboardItem;
        if (item is null)
        {
            return;
        }

        Hide();
        var note = await _createNewItemFlow().ShowForTextAsync(item.Text, null, null, editableContent: false);
        if (note is not null)
        {
            _notifier.Notify(note.IsVault
                ? Loc.T("popup.savedToVault")
                : Loc.F("popup.savedNote", note.RelativePath));
        }
    }

    private async Task TogglePinAsync()
    {
        try
        {
            await _viewModel.TogglePinSelectedAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Hidden first so the Topmost popup does not cover the error dialog.
            Hide();
            var dialog = new MessageBox
            {
                Title = Loc.T("popup.pinFailed"),
                Content = ex.Message,
                CloseButtonText = Loc.T("common.ok"),
            };
            _ = await dialog.ShowDialogAsync();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is always cancelled, so the single window instance and its event hooks stay
        // alive for the next toggle.
        e.Cancel = true;
        Hide();
    }
}
