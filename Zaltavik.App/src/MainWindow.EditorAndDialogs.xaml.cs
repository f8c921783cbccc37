/*
 * Builds the main window from injected services and wires the note editor, the preview and peek
 * browsers, window snapping and view-model events, then supplies the dialog, toast and clipboard
 * helpers those handlers use. The constructor stores services and subscribes to events; handlers
 * for events that may be raised off the UI thread are queued through the Dispatcher. Every content
 * dialog goes through ShowDialogAsync, which hides the WebView2 browsers while the dialog is open
 * and afterwards restores their visibility. Toasts use the in-window snackbar unless a browser is
 * visible, in which case a separate owned, click-through window is shown instead. Preview HTML,
 * copied HTML and the peek all come from the same markdown renderer.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Web.WebView2.Wpf;
using Zaltavik.App.Editor;
using Zaltavik.App.ViewModels;
using Zaltavik.App.Interop;
using Zaltavik.App.Sharing;
using Zaltavik.App.Startup;
using Zaltavik.App.Views;
using System.Collections.Concurrent;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Logging;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Markdown;
using Zaltavik.Core.Markdown.Editing;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;
using Wpf.Ui.Abstractions.Controls;
using Control = System.Windows.Controls.Control;

using Wpf.Ui.Controls;
using Application = System.Windows.Application;
using Border = System.Windows.Controls.Border;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using UiButton = Wpf.Ui.Controls.Button;


namespace Zaltavik.App;

public partial class MainWindow
{
    /// <summary>
    /// Line transformer added to the editor in SetUpEditor; ApplyEditorTheme flips its IsDark flag
    /// and redraws the text view.
    /// </summary>
    private readonly DarkThemeColorizer _darkColorizer = new();
    /// <summary>
    /// The snackbar presenter is attached only on the first ShowToast call that uses it, tracked by
    /// _snackbarReady.
    /// </summary>
    private readonly Wpf.Ui.SnackbarService _snackbarService = new();

    /// <summary>
    /// Debounce for peek refreshes: its Tick stops the timer before calling UpdatePeek, so each
    /// start yields at most one update 250 ms later.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _peekTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250),
    };
    /// <summary>
    /// Debounce for keyboard snapping: every resize during a snap restarts it, so
    /// NarrowIfSnappedAsync runs once, 250 ms after the last resize.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _snapTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250),
    };

    /// <summary>
    /// Fields are assigned and DataContext is set before InitializeComponent, so bindings see the
    /// view model on first load; code that touches named elements (panels, browsers, editor) runs
    /// only after InitializeComponent.
    /// </summary>
    public MainWindow(
        MainViewModel viewModel,
        ClipboardWriter clipboardWriter,
        SecureClipboard secureClipboard,
        Func<NewItemFlow> createNewItemFlow,
        Func<ItemDialog> createItemDialog,
        ThemeService themeService,
        ISettingsService settingsService,
        IAppLogger logger,
        NetworkSharingService sharing,
        SmartFolderService smartFolders,
        CurrentUser currentUser,
        NoteIndex noteIndex,
        HandOffSuggestions handOffSuggestions,
        McpAutoTag mcpTag,
        ClipboardMonitor clipboardMonitor)
    {
        _clipboardMonitor = clipboardMonitor;
        _noteIndex = noteIndex;
        _mcpTag = mcpTag;
        _currentUser = currentUser;
        // Changed may fire off the UI thread.
        _currentUser.Changed += (_, _) =>
            Dispatcher.BeginInvoke(UpdateUserButton);
        // Changed reports only later changes, so the button is also filled once the window has
        // loaded.
        Loaded += (_, _) => UpdateUserButton();
        _smartFolders = smartFolders;
        _logger = logger;
        _sharing = sharing;
        _themeService = themeService;
        _settingsService = settingsService;
        // The code-block callback reads IsDark on each render, so a theme switch affects the next
        // render without rebuilding the renderer.
        _markdownRenderer = new MarkdownHtmlRenderer(
            (language, code) =>
                EditorHighlighting.HighlightToHtml(language, code, _themeService.IsDark));
        _secureClipboard = secureClipboard;
        _viewModel = viewModel;
        _clipboardWriter = clipboardWriter;
        _createNewItemFlow = createNewItemFlow;
        _createItemDialog = createItemDialog;
        DataContext = viewModel;
        InitializeComponent();
        WirePropertiesPanel();
        WireOutlinePanel();
        // Both hosts share one message handler and one copy handler; they can only be built here
        // because the browser elements exist only after InitializeComponent.
        _preview = new PreviewHost(PreviewBrowser, logger, OnPreviewMessage);
        _peek = new PreviewHost(PeekBrowser, logger, OnPreviewMessage);
        _preview.CopyRequested += CopyPreviewSelection;
        _peek.CopyRequested += CopyPreviewSelection;

        // Availability is refreshed whenever the window is activated or its visibility changes.
        Activated += (_, _) => UpdateClipboardAvailability();
        IsVisibleChanged += (_, _) => UpdateClipboardAvailability();
        SetUpEditor(viewModel.Editor);
        viewModel.Editor.PropertyChanged += (_, args) =>
        {
            // The shared bar depends on which note is open and what its breadcrumb shows.
            if (args.PropertyName is nameof(EditorViewModel.BreadcrumbText) or nameof(EditorViewModel.IsNoteOpen))
            {
                UpdateSharedBar();
            }
        };
        viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(MainViewModel.SelectedItem))
            {
                UpdateNoteActionButtons();
            }
        };
        // Three separate Changed subscriptions, each queued on the Dispatcher, because the event
        // may be raised off the UI thread.
        sharing.Changed += (_, _) => Dispatcher.BeginInvoke(UpdateSharedBar);
        sharing.Changed += (_, _) => Dispatcher.BeginInvoke(UpdateNoteActionButtons);
        sharing.Changed += (_, _) => Dispatcher.BeginInvoke(_viewModel.RefreshSharingMarks);
        Loaded += (_, _) => UpdateNoteActionButtons();
        viewModel.Editor.SecretFieldAddedToPlainNote += SecretFieldAddedToPlainNote;
        _handOffSuggestions = handOffSuggestions;
        viewModel.Editor.AskHandOff = AskHandOff;
        // Secrets are hidden whenever the window loses activation.
        Deactivated += (_, _) => viewModel.Editor.HideSecrets();
        // _snapByKeyboard is set when Win is held during a resize and stays set until the snap
        // timer fires, so later resize events of the same snap keep restarting the timer even
        // after the key is released.
        SizeChanged += (_, _) =>
        {
            UpdateNavigationWidth();
            if (Zaltavik.App.Interop.WindowSnapNative.IsWinKeyDown())
            {
                _snapByKeyboard = true;
            }
            if (_snapByKeyboard)
            {
                _snapTimer.Stop();
                _snapTimer.Start();
            }
        };
        _snapTimer.Tick += async (_, _) =>
        {
            _snapTimer.Stop();
            _snapByKeyboard = false;
            await NarrowIfSnappedAsync();
        };
        // The MCP badge is refreshed every time the window is activated.
        Activated += async (_, _) => await UpdateMcpBadgeAsync();
        Loaded += async (_, _) =>
        {
            UpdateNavigationWidth();
            await LoadColumnWidthsAsync();
        };
        viewModel.PropertyChanged += (_, e) =>
        {
            // Focus moves to the gate only when it becomes visible, not when it is hidden.
            if (e.PropertyName == nameof(MainViewModel.ShowVaultGate) && viewModel.ShowVaultGate)
            {
                FocusGate();
            }
            if (e.PropertyName == nameof(MainViewModel.IsClipboardTracking))
            {
                // The event argument is the paused state, the inverse of IsClipboardTracking.
                TrackingPausedChanged?.Invoke(this, !viewModel.IsClipboardTracking);
            }
            if (e.PropertyName is nameof(MainViewModel.SelectedNode)
                or nameof(MainViewModel.FolderChoices))
            {
                // Choices swap on the next render pass; sync after it.
                Dispatcher.BeginInvoke(SyncFolderCombo,
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            if (e.PropertyName is nameof(MainViewModel.CanGoBack)
                or nameof(MainViewModel.CanGoForward))
            {
                UpdateHistoryButtons();
            }
        };
    }

    /// <summary>
    /// Asks for confirmation, then restores the project item whose versions the history panel
    /// lists (on the dashboard, its selected document) to an earlier version.
    /// </summary>
    private async Task RestoreVersionAsync(HistoryVersion version)
    {
        // Only project items can be restored; otherwise the method returns silently.
        var item = _historyPanel?.CurrentItem;
        if (item is null || !item.IsProject)
        {
            return;
        }

        // "g" gives the short date and time in the user's culture; "?" stands in when the version
        // has no timestamp.
        var when = version.Updated?.ToString("g", CultureInfo.CurrentCulture) ?? "?";
        if (!await ConfirmAsync(Loc.T("history.restoreTitle"),
                Loc.F("history.restoreBody", item.Title, when), Loc.T("history.restore"),
                danger: false))
        {
            return;
        }

        // The version preview is closed before restoring so it does not keep showing the
        // superseded content.
        CloseVersionPreview();
        // The key is passed without its first two characters.
        var error = await _viewModel.RestoreVersionAsync(item.Key[2..], version);
        // ShowError is also called with null; the toast appears only when no error came back.
        ShowError(error);
        if (error is null)
        {
            ShowToast(Loc.T("history.restored"));
        }
    }

    /// <summary>
    /// EditNextOpen must run before ShowNoteAsync so the new note opens for editing; focus is
    /// queued at ApplicationIdle so it lands after loading and layout have finished.
    /// </summary>
    public async Task ShowNewNoteAsync(Note note)
    {
        OpenMainWindow();
        _viewModel.Editor.EditNextOpen();
        await _viewModel.ShowNoteAsync(note);
        await Dispatcher.InvokeAsync(() => NoteEditor.Focus(),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    public void OpenMainWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    public Task FlushEditsAsync() => _viewModel.Editor.FlushAsync();

    private void ChooseTags_Click(object sender, RoutedEventArgs e)
    {
        var editor = _viewModel.Editor;
        // The picker is modal; tags change only if it returns true, and cancelling leaves them
        // untouched.
        var picker = new TagPickerDialog(editor.GetAvailableTags(), editor.TagChips)
        {
            Owner = this,
        };
        if (picker.ShowDialog() == true)
        {
            editor.SetTags(picker.Result);
        }
    }

    /// <summary>
    /// TextLoaded has several handlers that run in subscription order: hide the assist popup, load
    /// the text, then render the preview if it is shown. The peek handlers from SetUpPeek follow.
    /// </summary>
    private void SetUpEditor(EditorViewModel editor)
    {
        NoteEditor.SyntaxHighlighting = EditorHighlighting.Markdown;
        NoteEditor.TextArea.TextView.LineTransformers.Add(new FencedCodeColorizer(NoteEditor));
        NoteEditor.TextArea.TextView.LineTransformers.Add(_darkColorizer);
        var assist = new MarkdownEditorAssist(
            NoteEditor, _viewModel.GetLinkTargets, () => _viewModel.Editor.OpenPath);
        editor.TextLoaded += (_, _) => assist.Hide();
        NoteEditor.PreviewMouseLeftButtonDown += NoteEditor_CtrlClickLink;
        ApplyEditorTheme();
        _themeService.Changed += (_, _) =>
        {
            ApplyEditorTheme();
            if (_viewModel.Editor.ShowPreview)
            {
                RenderPreview();
            }
        };
        editor.TextLoaded += (_, text) =>
        {
            // _settingEditorText keeps this programmatic load from being reported as a user edit
            // by the TextChanged handler below.
            _settingEditorText = true;
            NoteEditor.Text = text;
            _settingEditorText = false;
            NoteEditor.ScrollToHome();
            // Clearing the undo stack stops Undo from bringing back the previous note's text.
            NoteEditor.Document.UndoStack.ClearAll();
            // An empty note blanks the preview rather than leaving the last note's page visible.
            if (text.Length == 0)
            {
                ClearPreview();
            }
        };
        NoteEditor.TextChanged += (_, _) =>
        {
            if (!_settingEditorText)
            {
                editor.OnUserEdited(NoteEditor.Text);
            }
        };
        editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(EditorViewModel.ShowPreview) && editor.ShowPreview)
            {
                RenderPreview();
            }
        };
        editor.TextLoaded += (_, _) =>
        {
            if (editor.ShowPreview)
            {
                RenderPreview();
            }
        };
        // These cover a preview that was switched on before the browser finished loading or while
        // the window was hidden.
        PreviewBrowser.Loaded += (_, _) => RenderPreviewIfShown(editor);
        IsVisibleChanged += (_, _) => RenderPreviewIfShown(editor);
        SetUpPeek(editor);
        SetUpFocusMode();
        SetUpVersionPreview();
        // The view model calls this dialog when the open note changed on disk.
        editor.ResolveConflictAsync = ResolveConflictDialogAsync;
    }

    /// <summary>
    /// Saves the browser's Visibility binding, collapses the browsers for the dialog's lifetime,
    /// and in finally puts back either the binding or the default value, so visibility is restored
    /// even if the dialog throws. The peek is made visible again only if it was open before.
    /// </summary>
    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        var visibility = BindingOperations.GetBindingBase(PreviewBrowser, UIElement.VisibilityProperty);
        PreviewBrowser.Visibility = Visibility.Collapsed;
        var peekWasOpen = _peekOpen;
        if (peekWasOpen)
        {
            PeekBrowser.Visibility = Visibility.Collapsed;
        }
        try
        {
            return await dialog.ShowAsync(default);
        }
        finally
        {
            if (peekWasOpen)
            {
                PeekBrowser.Visibility = Visibility.Visible;
            }
            if (visibility is not null)
            {
                BindingOperations.SetBinding(PreviewBrowser, UIElement.VisibilityProperty, visibility);
            }
            else
            {
                PreviewBrowser.ClearValue(UIElement.VisibilityProperty);
            }
        }
    }

    /// <summary>
    /// Close is the default button, so pressing Enter cancels; danger selects the red primary
    /// style.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string message, string confirmText, bool danger = true)
    {
        var dialog = new ContentDialog(DialogHost)
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = confirmText,
            PrimaryButtonAppearance = danger ? ControlAppearance.Danger : ControlAppearance.Primary,
            CloseButtonText = Loc.T("common.cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// True only for Overwrite; Discard and Cancel both return false.
    /// </summary>
    private async Task<bool> ResolveConflictDialogAsync(string title)
    {
        var dialog = new ContentDialog(DialogHost)
        {
            Title = Loc.T("main.conflictTitle"),
            Content = new TextBlock
            {
                Text = Loc.F("main.externalChange", title),
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = Loc.T("main.conflictOverwrite"),
            SecondaryButtonText = Loc.T("main.conflictDiscard"),
            CloseButtonText = Loc.T("common.cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// The dialog result is discarded; callers can only await the dialog closing.
    /// </summary>
    private Task ShowInfoAsync(string title, string message)
    {
        var dialog = new ContentDialog(DialogHost)
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = Loc.T("common.ok"),
        };
        return ShowDialogAsync(dialog);
    }

    private void ShowToast(string message)
    {
        // While either browser is visible, the toast goes to a separate window instead of the
        // in-window snackbar.
        if (PreviewBrowser.IsVisible || (_peekOpen && PeekBrowser.IsVisible))
        {
            ShowToastWindow(message);
            return;
        }
        if (!_snackbarReady)
        {
            _snackbarService.SetSnackbarPresenter(SnackbarHost);
            _snackbarReady = true;
        }
        _snackbarService.Show(message, string.Empty, ControlAppearance.Secondary,
            new SymbolIcon(SymbolRegular.Checkmark24, 14, false), TimeSpan.FromSeconds(2));
    }

    private void ShowToastWindow(string message)
    {
        // Any previous toast is closed first, so at most one toast window exists.
        _toastTimer?.Stop();
        _toastWindow?.Close();

        var text = new TextBlock
        {
            Text = message,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new SymbolIcon(SymbolRegular.Checkmark24, 14, false)
        {
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(text);
        var card = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(8),
            Child = row,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 8,
                ShadowDepth = 1,
                Opacity = 0.3,
            },
        };
        card.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorSecondaryBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

        var window = new Window
        {
            Owner = this,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Focusable = false,
            IsHitTestVisible = false,
            Content = card,
        };
        // Positioned once the window handle exists: it is measured, then centred horizontally with
        // its bottom 16 units above this window's bottom edge. PointToScreen returns device
        // pixels, hence the division by the DPI scale; at 150% an anchor X of 1500 px becomes 1000
        // units, and a 200-unit toast gets Left 900.
        window.SourceInitialized += (_, _) =>
        {
            window.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = window.DesiredSize;
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            var anchor = PointToScreen(new System.Windows.Point(ActualWidth / 2, ActualHeight - 16));
            window.Left = anchor.X / dpi.DpiScaleX - size.Width / 2;
            window.Top = anchor.Y / dpi.DpiScaleY - size.Height;
        };
        _toastWindow = window;
        window.Show();

        // The timer is created once and reused; removing the handler before adding it keeps it
        // subscribed exactly once however many toasts are shown.
        _toastTimer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        _toastTimer.Tick -= CloseToastWindow;
        _toastTimer.Tick += CloseToastWindow;
        _toastTimer.Start();
    }

    /// <summary>
    /// Runs on the timer tick and stops the timer, so each toast closes once, two seconds after it
    /// was shown.
    /// </summary>
    private void CloseToastWindow(object? sender, EventArgs e)
    {
        _toastTimer?.Stop();
        _toastWindow?.Close();
        _toastWindow = null;
    }

    private void ApplyEditorTheme()
    {
        // Redraw is needed because the colorizer is only applied when lines are redrawn.
        _darkColorizer.IsDark = _themeService.IsDark;
        NoteEditor.TextArea.TextView.Redraw();
    }

    private void ClearPreview()
    {
        _preview.ShowHtml(BlankPage);
    }

    /// <summary>
    /// Browser messages carry a prefix: "key:" forwards a shortcut, "link:" follows a note link,
    /// "task:" toggles the task with the given index. Every key other than F3 and F10 is treated as
    /// F11, and a task index that does not parse is ignored.
    /// </summary>
    private void OnPreviewMessage(string message)
    {
        if (message.StartsWith("key:", StringComparison.Ordinal))
        {
            var key = message["key:".Length..];
            if (key == "F3")
            {
                GlobalSearch.Focus();
                return;
            }
            HandleWindowKey(key == "F10" ? Key.F10 : Key.F11);
            return;
        }
        if (message.StartsWith("link:", StringComparison.Ordinal))
        {
            _ = FollowNoteLinkAsync(message["link:".Length..]);
            return;
        }
        if (message.StartsWith("task:", StringComparison.Ordinal)
            && int.TryParse(message.AsSpan("task:".Length), out var taskIndex))
        {
            ToggleTask(taskIndex);
        }
    }

    /// <summary>
    /// Ctrl+click on a markdown link [text](target "title") opens its target. AvalonEdit columns
    /// are 1-based, so one is subtracted; the upper bound is inclusive, so a click just after the
    /// closing parenthesis still counts. For "see [a](x.md)" the match spans index 4, length 9, so
    /// columns 4 to 13 open "x.md".
    /// </summary>
    private void NoteEditor_CtrlClickLink(object sender, MouseButtonEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }
        var position = NoteEditor.GetPositionFromPoint(e.GetPosition(NoteEditor));
        if (position is null)
        {
            return;
        }
        var line = NoteEditor.Document.GetLineByNumber(position.Value.Line);
        var column = position.Value.Column - 1;
        var lineText = NoteEditor.Document.GetText(line.Offset, line.Length);
        foreach (Match link in Regex.Matches(lineText, @"\[[^\]]*\]\(([^)\s]+)(?:\s+""[^""]*"")?\)"))
        {
            if (column >= link.Index && column <= link.Index + link.Length)
            {
                // Handling the event stops the click from also moving the caret; angle brackets
                // around the target are stripped.
                e.Handled = true;
                _ = FollowNoteLinkAsync(link.Groups[1].Value.Trim('<', '>'));
                return;
            }
        }
    }

    private async Task FollowNoteLinkAsync(string href)
    {
        // UnlockVaultAsync is passed so the view model can ask for the vault to be unlocked when
        // the link needs it; any error is shown as an info dialog.
        var error = await _viewModel.OpenLinkedNoteAsync(href, UnlockVaultAsync);
        if (error is not null)
        {
            await ShowInfoAsync("Zaltavik", error);
        }
    }

    private static System.Drawing.Color PreviewBackground(bool dark) =>
        dark ? System.Drawing.Color.FromArgb(30, 30, 30) : System.Drawing.Color.White;

    private void SetUpPeek(EditorViewModel editor)
    {
        // Each timer start yields at most one UpdatePeek; caret, selection and text changes all go
        // through SchedulePeekUpdate.
        _peekTimer.Tick += (_, _) =>
        {
            _peekTimer.Stop();
            UpdatePeek();
        };
        NoteEditor.TextArea.Caret.PositionChanged += (_, _) => SchedulePeekUpdate();
        NoteEditor.TextArea.SelectionChanged += (_, _) => SchedulePeekUpdate();
        NoteEditor.TextChanged += (_, _) => SchedulePeekUpdate();
        NoteEditor.PreviewKeyDown += (_, e) =>
        {
            // F5 without modifiers toggles the peek only while the full preview is hidden; Escape
            // is consumed only when the peek is open.
            if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None && !editor.ShowPreview)
            {
                e.Handled = true;
                TogglePeek();
                return;
            }
            if (e.Key == Key.Escape && _peekOpen)
            {
                e.Handled = true;
                ClosePeek();
            }
        };
        // A newly loaded note always closes the peek and clears any pending reopen.
        editor.TextLoaded += (_, _) =>
        {
            _reopenPeek = false;
            ClosePeek();
        };
        editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(EditorViewModel.ShowPreview))
            {
                return;
            }
            if (editor.ShowPreview)
            {
                // Showing the full preview closes the peek but records whether it was open, so
                // hiding the preview reopens it once layout has settled (Loaded priority).
                _reopenPeek = _peekOpen;
                ClosePeek();
                return;
            }
            if (_reopenPeek)
            {
                _reopenPeek = false;
                Dispatcher.BeginInvoke(OpenPeek,
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
        };
        _themeService.Changed += (_, _) =>
        {
            // Resetting _peekShownSegment before refreshing an open peek makes it render again
            // under the new theme.
            _peekShownSegment = null;
            if (_peekOpen)
            {
                UpdatePeek();
            }
        };
    }

    private void SplitPreview_Click(object sender, RoutedEventArgs e)
    {
        TogglePeek();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing if the browser's core has not been initialized yet.
        PreviewBrowser.CoreWebView2?.ShowPrintUI();
    }

    /// <summary>
    /// Copies the whole note rendered as HTML. Notes in the vault go through the secure clipboard
    /// as text only; other notes get Unicode text plus the CF_HTML format. Passing true to
    /// SetDataObject keeps the data on the clipboard after the application exits.
    /// </summary>
    private async void CopyHtml_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var html = _markdownRenderer.RenderBody(NoteEditor.Text, null);
            if (_viewModel.Editor.IsOpenNoteInVault)
            {
                await _secureClipboard.SetTextAsync(html);
            }
            else
            {
                var data = new System.Windows.DataObject();
                data.SetText(html, System.Windows.TextDataFormat.UnicodeText);
                data.SetData(System.Windows.DataFormats.Html, BuildClipboardHtml(html));
                System.Windows.Clipboard.SetDataObject(data, true);
            }
            ShowToast(Loc.T("main.copyHtmlDone"));
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // The clipboard is held by another process; nothing to do.
        }
    }

    /// <summary>
    /// asHtml chooses whether the HTML or the plain text is copied; the HTML clipboard format is
    /// added only for HTML copies of notes outside the vault.
    /// </summary>
    private async void CopyPreviewSelection(string text, string html, bool asHtml)
    {
        try
        {
            if (_viewModel.Editor.IsOpenNoteInVault)
            {
                await _secureClipboard.SetTextAsync(asHtml ? html : text);
            }
            else
            {
                var data = new System.Windows.DataObject();
                data.SetText(asHtml ? html : text, System.Windows.TextDataFormat.UnicodeText);
                if (asHtml)
                {
                    data.SetData(System.Windows.DataFormats.Html, BuildClipboardHtml(html));
                }
                System.Windows.Clipboard.SetDataObject(data, true);
            }
            ShowToast(Loc.T(asHtml ? "main.copyHtmlDone" : "preview.copySelectionDone"));
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // The clipboard is held by another process; nothing to do.
        }
    }

    /// <summary>
    /// Layout state for the side panel, rail and columns; the widths are defaults until saved
    /// values are loaded.
    /// </summary>
    private string _sideTab = string.Empty;
    private double _sideWidth = 300;
    private bool _sideRailVisible = true;
    /// <summary>
    /// Keyed by element, so each element holds at most one saved binding.
    /// </summary>
    private readonly Dictionary<UIElement, BindingBase> _lockedNoteParts = new();
    /// <summary>
    /// Outline refresh timer, 300 ms interval.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _outlineTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(300),
    };
    /// <summary>
    /// Keyed by element, so each element stores one saved value while focus mode hides it.
    /// </summary>
    private readonly Dictionary<UIElement, object> _hiddenForFocus = new();
    private double _treeWidth = 240;
    private double _listWidth = 300;
}
