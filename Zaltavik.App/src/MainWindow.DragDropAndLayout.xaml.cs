/*
 * Handles drag-and-drop onto the folder tree and the item list, and fits the main window's grid to
 * its size and to focus and fullscreen modes. Dropped external files become imports, and dragged
 * folders or notes become moves, which run only after confirming any history loss.
 * UpdateNavigationWidth is the layout hub: it derives the stacked and narrow states from the
 * window size and calls ApplyStackedLayout, the side panel code and the column fitting as needed.
 * Focus mode, fullscreen and splitter changes all call it again. The flags _isStacked, _isNarrow,
 * _focusMode and _fullscreen are shared across these methods and drive UpdateTitleBarVisibility.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Zaltavik.App.Interop;
using Zaltavik.App.ViewModels;
using Zaltavik.App.Views;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Settings;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace Zaltavik.App;

/// <summary>
/// The Zaltavik main window.
/// </summary>
public partial class MainWindow : IComponentConnector, IStyleConnector
{
    /// <summary>Raised when the Settings icon is clicked.</summary>
    public event EventHandler? SettingsRequested;

    /// <summary>
    /// Picks the cursor effect. A file drop shows Copy only when the node under the pointer accepts
    /// imports and at least one file is importable. Anything else shows Move only when
    /// drag-and-drop is allowed and the dragged folder or note can go to that node. Files are
    /// checked first, so an external drop is never treated as a move.
    /// </summary>
    private void FolderTree_DragOver(object sender, DragEventArgs e)
    {
        var target = NodeAt(e.OriginalSource);
        if (DroppedFiles(e) is { } files)
        {
            e.Effects = target is not null && MainViewModel.CanImportInto(target)
                && files.Any(MainViewModel.IsImportable)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            return;
        }
        // If a folder is dragged but cannot move to the target, the || still falls through to the
        // note check.
        var moving = target is not null && _viewModel.AllowDragDrop && (
            DraggedFolder(e) is { } folder && MainViewModel.CanMove(folder, target) ||
            DraggedNote(e) is { } note && MainViewModel.CanMoveNote(note, target));
        e.Effects = moving ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Handled is set before any await, because the routed event has finished by the time the first
    /// await resumes.
    /// </summary>
    private async void FolderTree_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var target = NodeAt(e.OriginalSource);
        if (target is null)
        {
            return;
        }
        if (DroppedFiles(e) is { } files)
        {
            // CanImportInto is checked again here, since DragOver only set the cursor and did not
            // block the drop. File imports ignore AllowDragDrop; moves do not.
            if (MainViewModel.CanImportInto(target))
            {
                ShowError(await _viewModel.ImportFilesAsync(files, target));
            }
            return;
        }
        if (!_viewModel.AllowDragDrop)
        {
            return;
        }
        if (DraggedFolder(e) is { } folder && MainViewModel.CanMove(folder, target))
        {
            // The move runs only when ConfirmHistoryLossAsync returns true for the versions that
            // would be lost at the target folder path.
            var lost = await _viewModel.VersionsLostOnFolderMoveAsync(folder, target.FolderPath);
            if (await ConfirmHistoryLossAsync(lost))
            {
                ShowError(await _viewModel.MoveFolderAsync(folder, target));
            }
        }
        else if (DraggedNote(e) is { } note && MainViewModel.CanMoveNote(note, target))
        {
            // The note is wrapped in a one-element collection because the loss check takes a set
            // of notes.
            var lost = await _viewModel.VersionsLostOnMoveAsync([note], target.FolderPath);
            if (await ConfirmHistoryLossAsync(lost))
            {
                ShowError(await _viewModel.MoveNoteAsync(note, target));
            }
        }
    }

    /// <summary>
    /// Files dropped on the list go into the currently selected tree node, not a node under the
    /// pointer. Folder and note moves are never accepted here.
    /// </summary>
    private void ItemList_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DroppedFiles(e) is { } files
            && _viewModel.SelectedNode is { } selected
            && MainViewModel.CanImportInto(selected)
            && files.Any(MainViewModel.IsImportable)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Repeats the DragOver conditions, because the drop can arrive even when the cursor showed
    /// None.
    /// </summary>
    private async void ItemList_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (DroppedFiles(e) is { } files
            && _viewModel.SelectedNode is { } selected
            && MainViewModel.CanImportInto(selected))
        {
            ShowError(await _viewModel.ImportFilesAsync(files, selected));
        }
    }

    /// <summary>Returns the files carried by a drop, if any.</summary>
    private static string[]? DroppedFiles(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;

    /// <summary>
    /// The as cast yields null when the drag carries something other than a MainListItem.
    /// </summary>
    private static MainListItem? DraggedNote(DragEventArgs e) =>
        e.Data.GetData(typeof(MainListItem)) as MainListItem;

    private static FolderNodeViewModel? DraggedFolder(DragEventArgs e) =>
        e.Data.GetData(typeof(FolderNodeViewModel)) as FolderNodeViewModel;

    /// <summary>
    /// Climbs from the element that was hit to its enclosing TreeViewItem and returns that item's
    /// data. The result is null when the source is not a DependencyObject, lies outside any
    /// TreeViewItem, or the item's data is not a folder node.
    /// </summary>
    private static FolderNodeViewModel? NodeAt(object source) =>
        FindAncestor<TreeViewItem>(source as DependencyObject)?.DataContext as FolderNodeViewModel;

    /// <summary>
    /// Starts with the element itself, so an element that already is a T is returned unchanged.
    /// Returns null when the root is passed without meeting a T.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null and not T)
        {
            // Content elements such as text runs are not Visuals, and VisualTreeHelper.GetParent
            // rejects them, so their parent comes from the logical tree.
            element = element is Visual or Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return element as T;
    }

    /// <summary>
    /// Lays the window out for its width: narrow windows get a compact
    /// navigation bar, and the tree gives way to a dropdown over the lists.
    /// </summary>
    private void UpdateNavigationWidth()
    {
        // The same 1000 threshold also decides the portrait case of the stacked layout below.
        var narrow = ActualWidth < 1000;
        _viewModel.IsNavCompact = narrow;
        // The nav column is hidden in focus mode, 52 wide when compact and 200 otherwise.
        NavColumn.Width = new GridLength(_focusMode ? 0 : narrow ? 52 : 200);
        // Example: at 600 wide the search box gets 340. At 1200 it is capped at 380, and at 300 it
        // stops at 120.
        GlobalSearch.Width = Math.Clamp(ActualWidth - 260, 120, 380);
        var panelSpace = ActualWidth < NarrowMaxWidth ? 0D : 225D;
        // This is the width left for the editor after the nav, rail, side panel, the minimum list
        // width and 5 for the list splitter. The rail is always subtracted here, while
        // FitColumnsBesideNote subtracts it only when it is visible.
        var notesEditorSpace = ActualWidth - NavColumn.Width.Value - RailWidth - panelSpace
                              - MinListWidth - 5;
        // The layout stacks in a portrait window under 1000 wide, for example 800 by 900, or
        // whenever the editor would drop below MinNoteWidth.
        var stacked = (ActualHeight >= ActualWidth && ActualWidth < 1000)
                      || notesEditorSpace < MinNoteWidth;
        // The grid is rebuilt only when the stacked state flips, not on every resize event. The
        // dashboard is disabled while stacked.
        if (stacked != _isStacked)
        {
            _isStacked = stacked;
            _viewModel.DashboardDisabled = stacked;
            ApplyStackedLayout(stacked);
            UpdateTitleBarVisibility();
        }
        // Stacked always implies narrow columns, so the tree is replaced by the folder combo in
        // both cases.
        var columnsNarrow = ActualWidth < NarrowMaxWidth || stacked;
        if (columnsNarrow != _isNarrow)
        {
            _isNarrow = columnsNarrow;
            FolderTree.Visibility = columnsNarrow ? Visibility.Collapsed : Visibility.Visible;
            TreeSplitter.Visibility = columnsNarrow ? Visibility.Collapsed : Visibility.Visible;
            FolderCombo.Visibility = columnsNarrow ? Visibility.Visible : Visibility.Collapsed;
            TreeColumn.MinWidth = columnsNarrow ? 0 : 220;
            // On widening, the tree returns at the remembered _treeWidth rather than at its last
            // actual width.
            TreeColumn.Width = columnsNarrow ? new GridLength(0) : new GridLength(_treeWidth);
            TreeSplitterColumn.Width = columnsNarrow ? new GridLength(0) : GridLength.Auto;
            // The combo is synced so it shows the current node as soon as it appears.
            SyncFolderCombo();
        }
        // The width the side panel takes is fed into the column fitting below.
        var sideSpace = ApplySidePanelLayout(stacked, notesEditorSpace);
        if (!stacked)
        {
            // Stacked mode star-sizes the list, so fitting fixed columns applies only side by
            // side.
            FitColumnsBesideNote(columnsNarrow, sideSpace);
        }
    }

    /// <summary>
    /// Shrinks the list and tree columns until they fit next to the note.
    /// </summary>
    private void FitColumnsBesideNote(bool narrow, double sideSpace)
    {
        // This is the width left for list plus tree after the nav, the rail if visible, the side
        // panel, 5 for the list splitter and the minimum note width. It also subtracts 5 for the
        // tree splitter when the tree is shown.
        var room = ActualWidth - NavColumn.Width.Value
                   - (_sideRailVisible ? RailWidth : 0) - sideSpace
                   - 5 - MinNoteWidth - (narrow ? 0 : 5);
        var list = _listWidth;
        var tree = narrow ? 0D : _treeWidth;
        // Example: with room 500, tree 220 and list 400, the list becomes Max(MinListWidth, 280).
        // If that still overflows, the tree shrinks but never below 220. Both columns at their
        // minimums can still exceed room.
        if (tree + list > room)
        {
            list = Math.Max(MinListWidth, room - tree);
            if (!narrow && tree + list > room)
            {
                tree = Math.Max(220D, room - list);
            }
        }
        // Only the column widths change; _listWidth and _treeWidth keep the preferred sizes, so
        // the columns grow back when space returns.
        ListColumn.Width = new GridLength(list);
        if (!narrow)
        {
            TreeColumn.Width = new GridLength(tree);
        }
    }

    /// <summary>
    /// Acts only on a visible window in the Normal state. A remembered docked width below MinWidth
    /// is ignored.
    /// </summary>
    private async Task NarrowIfSnappedAsync()
    {
        if (WindowState != WindowState.Normal || !IsVisible)
        {
            return;
        }
        var remembered = (await _settingsService.LoadAsync()).DockedWindowWidth;
        if (remembered < MinWidth)
        {
            return;
        }
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // The width is in device-independent units and is scaled to pixels; for example, 400 at a
        // DPI scale of 1.5 becomes 600.
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        WindowSnapNative.NarrowIfSnapped(hwnd, (int)Math.Round(remembered * dpi));
    }

    /// <summary>
    /// Docks the editor below the lists once the window cannot hold all three
    /// columns readably.
    /// </summary>
    private void ApplyStackedLayout(bool stacked)
    {
        // Stacked mode puts everything in one column. The list row gets 2 star and the editor row
        // 3 star, so the list takes two fifths of the rows' height.
        if (stacked)
        {
            ListColumn.MinWidth = 0;
            ListColumn.Width = new GridLength(1, GridUnitType.Star);
            EditorColumn.MinWidth = 0;
            EditorColumn.Width = new GridLength(0);
            ListSplitterColumn.Width = new GridLength(0);
            ListRow.Height = new GridLength(2, GridUnitType.Star);
            ListRow.MinHeight = 100;
            RowSplitterRow.Height = GridLength.Auto;
            EditorRow.Height = new GridLength(3, GridUnitType.Star);
            EditorRow.MinHeight = 160;
            // Rows 0 to 3 hold the status bar, list, horizontal splitter and editor, each spanning
            // all five columns.
            PlaceStacked(FolderStatusPanel, 0);
            PlaceStacked(ListPanel, 1);
            PlaceStacked(ListSplitter, 2);
            PlaceStacked(EditorPanel, 3);
            // The vault gate, dashboard and start overlays cover rows 1 to 3 across the full
            // width, hiding both the list and the editor.
            Grid.SetRow(VaultGatePanel, 1);
            Grid.SetRowSpan(VaultGatePanel, 3);
            Grid.SetColumn(VaultGatePanel, 0);
            Grid.SetColumnSpan(VaultGatePanel, 5);
            Grid.SetRow(DashboardPanel, 1);
            Grid.SetRowSpan(DashboardPanel, 3);
            Grid.SetColumn(DashboardPanel, 0);
            Grid.SetColumnSpan(DashboardPanel, 5);
            Grid.SetRow(StartPanel, 1);
            Grid.SetRowSpan(StartPanel, 3);
            Grid.SetColumn(StartPanel, 0);
            Grid.SetColumnSpan(StartPanel, 5);
            // The list splitter turns horizontal: it resizes rows and is 5 high. Its width becomes
            // NaN, which means auto, so it stretches across.
            ListSplitter.ResizeDirection = GridResizeDirection.Rows;
            ListSplitter.Width = double.NaN;
            ListSplitter.Height = 5;
            ListSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            ListSplitter.VerticalAlignment = VerticalAlignment.Center;
        }
        else
        {
            // Side by side, the minimum widths are restored, the list is fixed at _listWidth and
            // the editor takes the remaining star width. The extra rows collapse to zero.
            ListColumn.MinWidth = MinListWidth;
            ListColumn.Width = new GridLength(_listWidth);
            EditorColumn.MinWidth = MinNoteWidth;
            EditorColumn.Width = new GridLength(1, GridUnitType.Star);
            ListSplitterColumn.Width = GridLength.Auto;
            ListRow.Height = new GridLength(1, GridUnitType.Star);
            ListRow.MinHeight = 0;
            RowSplitterRow.Height = new GridLength(0);
            EditorRow.Height = new GridLength(0);
            EditorRow.MinHeight = 0;
            // The status bar spans columns 2 to 4; the list, list splitter and editor take columns
            // 2, 3 and 4.
            Grid.SetRow(FolderStatusPanel, 0);
            Grid.SetColumn(FolderStatusPanel, 2);
            Grid.SetColumnSpan(FolderStatusPanel, 3);
            Grid.SetRow(ListPanel, 1);
            Grid.SetColumn(ListPanel, 2);
            Grid.SetColumnSpan(ListPanel, 1);
            Grid.SetRow(ListSplitter, 1);
            Grid.SetColumn(ListSplitter, 3);
            Grid.SetColumnSpan(ListSplitter, 1);
            Grid.SetRow(EditorPanel, 1);
            Grid.SetColumn(EditorPanel, 4);
            Grid.SetColumnSpan(EditorPanel, 1);
            // The overlays cover the list and editor columns 2 to 4 in row 1 only.
            Grid.SetRow(VaultGatePanel, 1);
            Grid.SetRowSpan(VaultGatePanel, 1);
            Grid.SetColumn(VaultGatePanel, 2);
            Grid.SetColumnSpan(VaultGatePanel, 3);
            Grid.SetRow(DashboardPanel, 1);
            Grid.SetRowSpan(DashboardPanel, 1);
            Grid.SetColumn(DashboardPanel, 2);
            Grid.SetColumnSpan(DashboardPanel, 3);
            Grid.SetRow(StartPanel, 1);
            Grid.SetRowSpan(StartPanel, 1);
            Grid.SetColumn(StartPanel, 2);
            Grid.SetColumnSpan(StartPanel, 3);
            ListSplitter.ResizeDirection = GridResizeDirection.Columns;
            ListSplitter.Height = double.NaN;
            ListSplitter.Width = 5;
            ListSplitter.HorizontalAlignment = HorizontalAlignment.Center;
            ListSplitter.VerticalAlignment = VerticalAlignment.Stretch;
        }

        // Both branches move EditorPanel back into the grid, so focus mode is reapplied afterwards
        // to keep the editor full-window.
        if (_focusMode)
        {
            ApplyFocusLayout();
        }
    }

    /// <summary>
    /// Leaves focus mode by itself when the note closes, or when the vault gate, search view or
    /// project dashboard appears. Each call adds another pair of handlers.
    /// </summary>
    private void SetUpFocusMode()
    {
        _viewModel.Editor.PropertyChanged += (_, e) =>
        {
            if (_focusMode && e.PropertyName == nameof(EditorViewModel.IsNoteOpen)
                && !_viewModel.Editor.IsNoteOpen)
            {
                ExitFocusMode();
            }
        };
        // Any property change re-checks all three view flags, not just the property that changed.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (_focusMode && (_viewModel.ShowVaultGate || _viewModel.IsSearchView
                               || _viewModel.ShowProjectDashboard))
            {
                ExitFocusMode();
            }
        };
    }

    /// <summary>
    /// F10 toggles focus mode and F11 toggles fullscreen; other keys are ignored.
    /// </summary>
    private void HandleWindowKey(Key key)
    {
        switch (key)
        {
            case Key.F10:
                ToggleFocusMode();
                break;
            case Key.F11:
                ToggleFullscreen();
                break;
        }
    }

    /// <summary>
    /// Focus mode starts only under the same conditions that SetUpFocusMode watches, so it is not
    /// left again at once.
    /// </summary>
    private void ToggleFocusMode()
    {
        if (_focusMode)
        {
            ExitFocusMode();
        }
        else if (_viewModel.Editor.IsNoteOpen && !_viewModel.ShowVaultGate
                 && !_viewModel.IsSearchView && !_viewModel.ShowProjectDashboard)
        {
            // The flag is set before UpdateNavigationWidth, so the nav column collapses to 0.
            _focusMode = true;
            ApplyFocusLayout();
            UpdateNavigationWidth();
            UpdateTitleBarVisibility();
            FocusNoteContent();
        }
    }

    /// <summary>
    /// Restores each element hidden for focus to its former local visibility. A binding is
    /// re-attached, an unset value is cleared so styles apply again, and any other value is set
    /// back.
    /// </summary>
    private void ExitFocusMode()
    {
        _focusMode = false;
        foreach (var (element, before) in _hiddenForFocus)
        {
            if (before is BindingExpressionBase binding)
            {
                BindingOperations.SetBinding(element, UIElement.VisibilityProperty,
                    binding.ParentBindingBase);
            }
            else if (before == DependencyProperty.UnsetValue)
            {
                element.ClearValue(UIElement.VisibilityProperty);
            }
            else
            {
                element.SetValue(UIElement.VisibilityProperty, before);
            }
        }
        // Clearing the record lets the next entry into focus mode capture fresh values.
        _hiddenForFocus.Clear();
        // The tree and its splitter were hidden directly rather than recorded, so their visibility
        // is worked out again from _isNarrow.
        FolderTree.Visibility = _isNarrow ? Visibility.Collapsed : Visibility.Visible;
        TreeSplitter.Visibility = _isNarrow ? Visibility.Collapsed : Visibility.Visible;
        // Neither branch of ApplyStackedLayout resets the editor's row span, so the span of 4 from
        // focus mode is undone here first.
        Grid.SetRowSpan(EditorPanel, 1);
        ApplyStackedLayout(_isStacked);
        UpdateNavigationWidth();
        UpdateTitleBarVisibility();
        FocusNoteContent();
    }

    /// <summary>Hides the chrome and panels so the editor fills the window.</summary>
    private void ApplyFocusLayout()
    {
        // HideForFocus records each panel's prior local visibility so ExitFocusMode can restore
        // it.
        HideForFocus(NavPanel);
        HideForFocus(ContentStrip);
        HideForFocus(ListPanel);
        HideForFocus(FolderStatusPanel);
        HideForFocus(ListSplitter);
        HideForFocus(SideRail);
        HideForFocus(SidePanel);
        HideForFocus(SideSplitter);
        FolderTree.Visibility = Visibility.Collapsed;
        TreeSplitter.Visibility = Visibility.Collapsed;
        // The editor spans all four rows and all five columns.
        Grid.SetRow(EditorPanel, 0);
        Grid.SetRowSpan(EditorPanel, 4);
        Grid.SetColumn(EditorPanel, 0);
        Grid.SetColumnSpan(EditorPanel, 5);
    }

    private void HideForFocus(UIElement element)
    {
        // Only the first recording is kept. Otherwise a repeated ApplyFocusLayout, which
        // ApplyStackedLayout triggers during focus, would store Collapsed as the original value.
        if (!_hiddenForFocus.ContainsKey(element))
        {
            _hiddenForFocus[element] = element.ReadLocalValue(UIElement.VisibilityProperty);
        }
        element.Visibility = Visibility.Collapsed;
    }

    private void FocusNoteContent()
    {
        // Input priority runs after pending layout and render work, so IsVisible already reflects
        // the new layout. The editor is preferred, with the preview as the fallback.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (NoteEditor.IsVisible)
            {
                NoteEditor.Focus();
            }
            else if (PreviewBrowser.IsVisible)
            {
                PreviewBrowser.Focus();
            }
        });
    }

    private void ToggleFullscreen()
    {
        if (!_fullscreen)
        {
            // The style, resize mode and state are saved so leaving fullscreen can return to them.
            _windowStyleBeforeFullscreen = WindowStyle;
            _resizeModeBeforeFullscreen = ResizeMode;
            _windowStateBeforeFullscreen = WindowState;
            // Dropping to Normal first makes the later switch to Maximized a real state change,
            // applied with the borderless style.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _fullscreen = true;
        }
        else
        {
            // Going to Normal before restoring the style and mode mirrors the entry steps, and
            // then the saved state, possibly Maximized, is applied.
            _fullscreen = false;
            WindowState = WindowState.Normal;
            WindowStyle = _windowStyleBeforeFullscreen;
            ResizeMode = _resizeModeBeforeFullscreen;
            WindowState = _windowStateBeforeFullscreen;
        }
        UpdateTitleBarVisibility();
    }

    /// <summary>
    /// Shows the user's name on the button, or a hint while none is set.
    /// </summary>
    private void UpdateUserButton()
    {
        // Without a name, a localized hint is shown in its place.
        var name = _currentUser.HasName ? _currentUser.Name : Loc.T("user.tip");
        UserNavLabel.Text = name;
        UserNavItem.ToolTip = name;
        // The automation name is kept in step with the label for screen readers.
        AutomationProperties.SetName(UserNavItem, name);
    }

    private void ShowUserMenu()
    {
        // A new menu is built on each call and opens above the user button.
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = UserNavItem,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top
        };
        // The first item is a disabled header showing who is signed in.
        menu.Items.Add(new System.Windows.Controls.MenuItem
        {
            Header = _currentUser.HasName ? _currentUser.Name : Loc.T("user.notIntroduced"),
            Icon = new SymbolIcon { Symbol = SymbolRegular.Person24 },
            FontWeight = FontWeights.SemiBold,
            IsEnabled = false
        });
        menu.Items.Add(new System.Windows.Controls.Separator());
        var editItem = new System.Windows.Controls.MenuItem
        {
            Header = Loc.T("user.edit"),
            Icon = new SymbolIcon { Symbol = SymbolRegular.Edit24 }
        };
        editItem.Click += async (_, _) => await EditUserProfileAsync();
        menu.Items.Add(editItem);
        menu.IsOpen = true;
    }

    private async Task EditUserProfileAsync()
    {
        var settings = await _settingsService.LoadAsync();
        // A null result means the dialog was cancelled, and nothing is saved.
        if (UserProfileDialog.Ask(this, settings.Profile) is not { } profile)
        {
            return;
        }
        // EnsureId runs before the profile is stored, so the saved settings hold its id.
        profile.EnsureId();
        settings.Profile = profile;
        await _settingsService.SaveAsync(settings);
        // The current user is updated only after the save has finished.
        _currentUser.Apply(settings.Profile);
    }

    private void FocusChip_Click(object sender, MouseButtonEventArgs e)
    {
        _viewModel.LocateFocus();
        e.Handled = true;
    }

    /// <summary>
    /// Shows the active workspace's name, and the MCP badge while both the
    /// settings and the active workspace have MCP enabled.
    /// </summary>
    private async Task UpdateMcpBadgeAsync()
    {
        var settings = await _settingsService.LoadAsync();
        var workspace = WorkspaceCatalog.GetActive(settings);
        WorkspaceNameText.Text = workspace?.Name ?? string.Empty;
        // The chip hides when there is no active workspace or its name is empty.
        WorkspaceChip.Visibility = WorkspaceNameText.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        McpBadge.Visibility = settings.McpEnabled && workspace is { McpEnabled: true }
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the caption buttons only in the framed, side-by-side layout, and
    /// the exit button while any full view is active.
    /// </summary>
    private void UpdateTitleBarVisibility()
    {
        // Framed means neither fullscreen nor stacked. The exit button appears whenever any of
        // focus mode, fullscreen or stacked is active.
        var framed = !_fullscreen && !_isStacked;
        AppTitleBar.ShowMinimize = framed;
        AppTitleBar.ShowMaximize = framed;
        AppTitleBar.ShowClose = framed;
        TitleChips.Visibility = _isStacked ? Visibility.Collapsed : Visibility.Visible;
        ExitFocusButton.Visibility = _focusMode || _fullscreen || _isStacked
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateHistoryButtons()
    {
        BackButton.IsEnabled = _viewModel.CanGoBack;
        ForwardButton.IsEnabled = _viewModel.CanGoForward;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // The task is not awaited here; GoInHistoryAsync shows any message. UnlockVaultAsync is
        // passed along as a callback.
        _ = GoInHistoryAsync(_viewModel.GoBackAsync(UnlockVaultAsync));
    }

    private void ForwardButton_Click(object sender, RoutedEventArgs e)
    {
        _ = GoInHistoryAsync(_viewModel.GoForwardAsync(UnlockVaultAsync));
    }

    private async Task GoInHistoryAsync(Task<string?> navigation)
    {
        // A non-null string from the navigation is shown as an information dialog.
        if (await navigation is { } message)
        {
            await ShowInfoAsync("Zaltavik", message);
        }
    }

    private void ExitFullViewButton_Click(object sender, RoutedEventArgs e)
    {
        // Focus mode is left first and fullscreen next. The docked exit runs only if the window is
        // still stacked after both, since ExitFocusMode re-runs the layout.
        if (_focusMode)
        {
            ExitFocusMode();
        }
        if (_fullscreen)
        {
            ToggleFullscreen();
        }
        if (_isStacked && !_focusMode && !_fullscreen)
        {
            ExitDockedMode();
        }
    }

    private void ExitDockedMode()
    {
        // Resizes to at most 1100 by 680 and centres the window in the work area. For example, a
        // 1920 by 1040 area at the origin gives Left 410 and Top 180.
        WindowState = WindowState.Normal;
        var area = SystemParameters.WorkArea;
        Width = Math.Min(1100, area.Width);
        Height = Math.Min(680, area.Height);
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
    }

    private static void PlaceStacked(UIElement element, int row)
    {
        // A column span of 5 makes the element cross every column of the grid.
        Grid.SetRow(element, row);
        Grid.SetColumn(element, 0);
        Grid.SetColumnSpan(element, 5);
    }

    private void SyncFolderCombo()
    {
        // The flag makes FolderCombo_SelectionChanged ignore this programmatic selection.
        _syncingFolderCombo = true;
        FolderCombo.SelectedItem = _viewModel.SelectedNode;
        _syncingFolderCombo = false;
    }

    private void FolderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A user's pick in the combo is passed to the tree by switching IsSelected from the old
        // node to the new one. Picking the node that is already selected does nothing.
        if (!_syncingFolderCombo
            && FolderCombo.SelectedItem is FolderNodeViewModel node
            && !ReferenceEquals(node, _viewModel.SelectedNode))
        {
            if (_viewModel.SelectedNode is not null)
            {
                _viewModel.SelectedNode.IsSelected = false;
            }
            node.IsSelected = true;
        }
    }

    private async Task LoadColumnWidthsAsync()
    {
        var settings = await _settingsService.LoadAsync();
        // Stored widths are raised to the tree minimum of 220 and to MinListWidth, and the list
        // view mode is clamped to 0 through 2.
        _treeWidth = Math.Max(220, settings.NotesTreeWidth);
        _listWidth = Math.Max(MinListWidth, settings.NotesListWidth);
        _viewModel.ListViewMode = Math.Clamp(settings.ListViewMode, 0, 2);
        LoadSidePanel(settings);
        LoadDashboardPin(settings);
        // Widths are applied only to columns the current layout shows; otherwise they are kept for
        // later.
        if (!_isStacked)
        {
            ListColumn.Width = new GridLength(_listWidth);
        }
        if (!_isNarrow)
        {
            TreeColumn.Width = new GridLength(_treeWidth);
        }
        // Only now are the columns at their restored widths.
        WindowState = WindowState.Maximized;
        // The layout is recomputed with the restored widths.
        UpdateNavigationWidth();
    }

    private async void Splitter_DragCompleted(
        object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Stacked mode reuses the column widths for its horizontal splitter;
        // persist only real column divider movement.
        if (_isStacked)
        {
            return;
        }
        // The tree width is read only while the tree is shown, so its zero width in narrow mode is
        // never saved.
        if (!_isNarrow)
        {
            _treeWidth = TreeColumn.ActualWidth;
        }
        _listWidth = ListColumn.ActualWidth;
        // A failure to read or write settings is only logged by exception type; the new widths
        // still apply in memory.
        try
        {
            var settings = await _settingsService.LoadAsync();
            settings.NotesTreeWidth = Math.Round(_treeWidth);
            settings.NotesListWidth = Math.Round(ListColumn.ActualWidth);
            await _settingsService.SaveAsync(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Column widths were not saved: " + ex.GetType().Name);
        }
        // The columns are fitted again after the drag, so they respect the note's minimum width.
        UpdateNavigationWidth();
    }
}
