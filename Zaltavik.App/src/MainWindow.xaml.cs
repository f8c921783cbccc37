using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Zaltavik.App.Controls;
using Zaltavik.App.Interop;
using Zaltavik.App.Sharing;
using Zaltavik.App.Startup;
using Zaltavik.App.ViewModels;
using Zaltavik.App.Views;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Logging;
using Zaltavik.Core.Markdown;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;
using ICSharpCode.AvalonEdit.Document;
using Microsoft.Web.WebView2.Core;
using Wpf.Ui.Controls;
using FolderNodeViewModel = Zaltavik.App.ViewModels.FolderNodeViewModel;
using MainListItem = Zaltavik.App.ViewModels.MainListItem;
using MainViewModel = Zaltavik.App.ViewModels.MainViewModel;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;

namespace Zaltavik.App;

public partial class MainWindow
{
    private bool _dashboardPinnedSaved;

    /// <summary>
    /// Loads the dashboard pin into the view model and writes it back to the settings whenever
    /// the user changes it, so the switch survives a restart.
    /// </summary>
    private void LoadDashboardPin(AppSettings settings)
    {
        _dashboardPinnedSaved = settings.DashboardPinned;
        _viewModel.DashboardPinned = settings.DashboardPinned;

        // The guard skips events for other properties and for a value equal to the one last saved.
        // This keeps the initial assignment above from writing the setting straight back.
        _viewModel.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.DashboardPinned)
                || _viewModel.DashboardPinned == _dashboardPinnedSaved)
            {
                return;
            }

            // The saved value is updated before the awaits. A repeat event with the same value
            // that arrives while the save is still running returns early instead of saving twice.
            _dashboardPinnedSaved = _viewModel.DashboardPinned;
            // Load then save, so the other remembered settings are kept as they are on disk.
            var current = await _settingsService.LoadAsync();
            current.DashboardPinned = _dashboardPinnedSaved;
            await _settingsService.SaveAsync(current);
        };
    }

    // ----- období 41: property panel ------------------------------------

    /// <summary>
    /// The properties panel refreshes when its tab opens and whenever the selection
    /// changes — the note itself, its folder, the note's dates and tags.
    /// </summary>
    private void WirePropertiesPanel()
    {
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.SelectedNode)
                or nameof(MainViewModel.SelectedItem)
                or nameof(MainViewModel.ShowProjectDashboard))
            {
                _ = UpdatePropertiesAsync();
            }
        };
        _viewModel.Dashboard.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ViewModels.ProjectDashboardViewModel.SelectedDocument))
            {
                _ = UpdatePropertiesAsync();
            }
        };
        _viewModel.Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(EditorViewModel.DatesText)
                or nameof(EditorViewModel.IsNoteOpen)
                or nameof(EditorViewModel.Title)
                or nameof(EditorViewModel.TagsText)
                or nameof(EditorViewModel.BreadcrumbText))
            {
                _ = UpdatePropertiesAsync();
            }
        };
    }

    private async System.Threading.Tasks.Task UpdatePropertiesAsync()
    {
        if (_sideTab != SideTabProperties || _propertiesPanel is null)
        {
            return;
        }

        // every change bumps the request number; only the latest one may paint the panel
        var request = ++_propertiesRequest;
        // Several refreshes can be in flight at once. The request number, not the order they
        // finish in, decides which one paints.
        var data = await BuildPropertiesAsync();
        if (request == _propertiesRequest)
        {
            _propertiesPanel.Show(data);
        }
    }

    // ----- období 42: outline -------------------------------------------

    /// <summary>
    /// The outline refreshes a moment after editing stops and whenever the note changes;
    /// clicking a heading jumps to it.
    /// </summary>
    private void WireOutlinePanel()
    {
        _outlineTimer.Tick += (_, _) =>
        {
            // The timer is used as a one-shot. Stopping it here means each scheduled update runs
            // only once.
            _outlineTimer.Stop();
            UpdateOutline();
        };
        NoteEditor.TextChanged += (_, _) => ScheduleOutlineUpdate();
        _viewModel.Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(EditorViewModel.IsNoteOpen))
            {
                ScheduleOutlineUpdate();
            }
        };
    }

    private void ScheduleOutlineUpdate()
    {
        if (_sideTab == SideTabOutline && _outlinePanel is not null)
        {
            // Stop then Start restarts the interval. While typing continues the tick keeps moving
            // back, so the outline is parsed once after the edits pause. Nothing is scheduled
            // while the outline tab is closed.
            _outlineTimer.Stop();
            _outlineTimer.Start();
        }
    }

    private void UpdateOutline()
    {
        if (_sideTab != SideTabOutline || _outlinePanel is null)
        {
            return;
        }

        var open = _viewModel.Editor.IsNoteOpen;
        // With no note open the panel gets an empty list, and the flag lets it tell "no note"
        // apart from "note without headings".
        _outlinePanel.Show(open ? MarkdownOutline.Parse(NoteEditor.Text) : [], open);
    }

    private async void GoToHeading(OutlineHeading heading)
    {
        // reading preview: jump to the heading's element (headings render in document order)
        if (_viewModel.Editor.ShowPreview)
        {
            var web = PreviewBrowser.CoreWebView2;
            if (web is not null)
            {
                // The index counts heading elements in the rendered page. This works only because
                // headings render in the same order as the outline lists them.
                await web.ExecuteScriptAsync(
                    "(function(){var h=document.querySelectorAll('h1,h2,h3,h4,h5,h6')[" + heading.Index + "];if(h)h.scrollIntoView({block:'start'});})()");
            }

            return;
        }

        // editor: move the caret to the heading line
        var doc = NoteEditor.Document;
        // The outline line is zero-based, and AvalonEdit line numbers start at one. The clamp
        // keeps a heading from an older parse inside the document: line 0 becomes line 1, and line
        // 50 in a 10-line note becomes line 10.
        var line = doc.GetLineByNumber(Math.Clamp(heading.Line + 1, 1, doc.LineCount));
        NoteEditor.CaretOffset = line.Offset;
        NoteEditor.ScrollToLine(line.LineNumber);
        NoteEditor.Focus();
    }

    // ----- období 39: dock panel (MCP / shared notes) --------------------

    private const double RailWidth = 40;
    private const double MinSidePanelWidth = 220;
    private const string SideTabMcp = "mcp";
    private const string SideTabShared = "shared";
    private const string SideTabProperties = "properties";
    private const string SideTabFlagged = "flagged";
    private const string SideTabHistory = "history";
    private const string SideTabOutline = "outline";
    // 41 · properties panel — a request number: only the latest refresh may paint the
    // panel, so a slow read can't overwrite a newer selection
    private int _propertiesRequest;
    // 47 · flagged notes
    private FlaggedNotesPanel? _flaggedNotesPanel;
    // 46a · note history panel
    private HistoryPanel? _historyPanel;
    private McpActivityPanel? _mcpActivityPanel;
    private SharedNotesPanel? _sharedNotesPanel;
    private PropertiesPanel? _propertiesPanel;
    // 42 · document outline — headings of the open note
    private OutlinePanel? _outlinePanel;

    /// <summary>
    /// Applies dock-panel visibility and widths on each layout pass. Returns the column
    /// width the dock panel takes so the note keeps at least <see cref="MinNoteWidth"/>.
    /// </summary>
    private double ApplySidePanelLayout(bool stacked, double noteSpace)
    {
        var railVisible = !stacked && !_focusMode;
        _sideRailVisible = railVisible;
        var maxSide = noteSpace - MinNoteWidth - SplitterWidth;
        // The panel shows only when the rail shows, a tab is open, and the space left after the
        // note's minimum and the splitter still fits the panel's minimum. Otherwise it hides
        // instead of squeezing the note.
        var panelVisible = railVisible && _sideTab.Length > 0 && maxSide >= MinSidePanelWidth;
        // Math.Clamp requires min ≤ max, which the visibility check guarantees. That is why the
        // clamp is applied only when the panel is visible.
        var width = panelVisible ? Math.Clamp(_sideWidth, MinSidePanelWidth, maxSide) : 0;

        SideColumn.MinWidth = panelVisible ? MinSidePanelWidth : 0;
        SideColumn.Width = new GridLength(width);

        // In focus mode the rail, panel and splitter visibility are left as they are here. Only
        // the column width changes.
        if (!_focusMode)
        {
            SideRail.Visibility = railVisible ? Visibility.Visible : Visibility.Collapsed;
            SidePanel.Visibility = panelVisible ? Visibility.Visible : Visibility.Collapsed;
            SideSplitter.Visibility = panelVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        // The splitter's width is counted in the returned space, since it sits beside the panel.
        return panelVisible ? width + SplitterWidth : 0;
    }

    /// <summary>
    /// Sets the panel header texts, shows the open tab's card and highlights its rail button.
    /// </summary>
    private void UpdateSideTexts()
    {
        SidePanelTitle.Text = _sideTab switch
        {
            SideTabMcp => Loc.T("main.sideMcp"),
            SideTabShared => Loc.T("main.sideShared"),
            SideTabProperties => Loc.T("main.sideProperties"),
            SideTabFlagged => Loc.T("main.sideFlagged"),
            SideTabHistory => Loc.T("main.sideHistory"),
            SideTabOutline => Loc.T("main.sideOutline"),
            _ => string.Empty,
        };
        SidePanelPlaceholder.Text = Loc.T("main.sidePanelSoon");

        ShowSideCard();

        SideMcpButton.Appearance = _sideTab == SideTabMcp ? ControlAppearance.Secondary : ControlAppearance.Transparent;
        SideSharedButton.Appearance = _sideTab == SideTabShared ? ControlAppearance.Secondary : ControlAppearance.Transparent;
        SidePropertiesButton.Appearance = _sideTab == SideTabProperties ? ControlAppearance.Secondary : ControlAppearance.Transparent;
        SideHistoryButton.Appearance = _sideTab == SideTabHistory ? ControlAppearance.Secondary : ControlAppearance.Transparent;
        SideFlaggedButton.Appearance = _sideTab == SideTabFlagged ? ControlAppearance.Secondary : ControlAppearance.Transparent;
        SideOutlineButton.Appearance = _sideTab == SideTabOutline ? ControlAppearance.Secondary : ControlAppearance.Transparent;
    }

    /// <summary>
    /// Shows the card of the open tab, building each one the first time it is opened.
    /// The panel header is folded away while a card is shown.
    /// </summary>
    private void ShowSideCard()
    {
        if (_sideTab == SideTabMcp)
        {
            if (_mcpActivityPanel is null)
            {
                _mcpActivityPanel = new McpActivityPanel();
                _mcpActivityPanel.Attach(async () => McpAccessInfo.From(await _settingsService.LoadAsync()));
            }

            SidePanelBody.Content = _mcpActivityPanel;
        }
        else if (_sideTab == SideTabShared)
        {
            SidePanelBody.Content = _sharedNotesPanel ??= new SharedNotesPanel(_sharing, _clipboardWriter);
        }
        else if (_sideTab == SideTabProperties)
        {
            SidePanelBody.Content = _propertiesPanel ??= new PropertiesPanel();
            UpdatePropertiesAsync();
        }
        else if (_sideTab == SideTabFlagged)
        {
            SidePanelBody.Content = _flaggedNotesPanel ??= new FlaggedNotesPanel(
                _noteIndex,
                note => _viewModel.GoTo(new SearchResult(SearchMatch.Tags, note, null)),
                async note =>
                {
                    var toast = await _viewModel.UnflagAsync(note);
                    if (toast is not null)
                    {
                        ShowToast(toast);
                    }
                });
        }
        else if (_sideTab == SideTabHistory)
        {
            SidePanelBody.Content = _historyPanel ??= new HistoryPanel(
                _viewModel,
                _noteIndex,
                ShowVersionPreview,
                RestoreVersionAsync);
        }
        else if (_sideTab == SideTabOutline)
        {
            SidePanelBody.Content = _outlinePanel ??= new OutlinePanel(GoToHeading);
            UpdateOutline();
        }
        else
        {
            SidePanelBody.Content = SidePanelPlaceholder;
        }

        // Every known tab has its own card with its own header, so the shared header is shown only
        // with the placeholder.
        SidePanelHeader.Visibility = _sideTab is SideTabMcp or SideTabShared or SideTabProperties or SideTabFlagged or SideTabHistory or SideTabOutline
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// One toggle button per tab — clicking the open tab again collapses the panel.
    /// </summary>
    private void SideRail_Click(object sender, RoutedEventArgs e)
    {
        var tab = (string)((FrameworkElement)sender).Tag;
        // Clicking the tab that is already open gives an empty key, which collapses the panel.
        SetSideTab(_sideTab == tab ? string.Empty : tab);
    }

    private void SidePanelClose_Click(object sender, RoutedEventArgs e) => SetSideTab(string.Empty);

    private void SetSideTab(string key)
    {
        _sideTab = key;
        UpdateSideTexts();
        UpdateNavigationWidth();
        // The tab is saved each time it changes, including when the panel collapses to no tab.
        _ = SaveSidePanelAsync();
    }

    private async void SideSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // The dragged width is floored at the panel minimum before it is stored and saved.
        _sideWidth = Math.Max(MinSidePanelWidth, SideColumn.ActualWidth);
        UpdateNavigationWidth();
        await SaveSidePanelAsync();
    }

    private void LoadSidePanel(AppSettings settings)
    {
        _sideWidth = Math.Max(MinSidePanelWidth, settings.SidePanelWidth);
        // A stored tab that is not one of the known keys falls back to no tab, so the panel starts
        // collapsed.
        _sideTab = settings.SidePanelTab is SideTabMcp or SideTabShared or SideTabProperties or SideTabFlagged or SideTabHistory or SideTabOutline
            ? settings.SidePanelTab
            : string.Empty;
        UpdateSideTexts();
    }

    private async Task SaveSidePanelAsync()
    {
        // Load→Save like the other remembered values, so no other setting is clobbered.
        var current = await _settingsService.LoadAsync();
        current.SidePanelTab = _sideTab;
        // Stored rounded to whole pixels.
        current.SidePanelWidth = Math.Round(_sideWidth);
        await _settingsService.SaveAsync(current);
    }

    // ----- období 46a: version preview -----------------------------------

    /// <summary>
    /// Locks the note and every operation that acts on it — a version preview is read-only,
    /// and leaving note actions available while the read-only page is on screen would
    /// operate on the live note behind it. Whatever the preview needs stays on: the preview
    /// bar with restore and close, and the note card.
    /// </summary>
    private void LockNote(bool locked)
    {
        _viewModel.Editor.IsViewingVersion = locked;
        NoteToolbarCard.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;

        if (locked)
        {
            // The preview bar, the note card and the toolbar card are skipped. The toolbar card is
            // already collapsed above, and the other two must stay usable during a preview.
            foreach (UIElement child in NotePanel.Children)
            {
                if (child != VersionPreviewBar && child != NoteCard && child != NoteToolbarCard)
                {
                    // Setting IsEnabled directly replaces any binding on it. The binding is
                    // recorded first so unlocking can put it back.
                    _lockedNoteParts[child] = BindingOperations.GetBindingBase(child, IsEnabledProperty);
                    child.IsEnabled = false;
                }
            }

            return;
        }

        foreach (var (element, binding) in _lockedNoteParts)
        {
            if (binding is not null)
            {
                BindingOperations.SetBinding(element, IsEnabledProperty, binding);
            }
            else
            {
                // Children that had no binding just drop the local false, so they fall back to
                // their default or inherited value.
                element.ClearValue(IsEnabledProperty);
            }
        }

        // Cleared so the next lock records a fresh set.
        _lockedNoteParts.Clear();
    }

    private bool _previewOpen;

    /// <summary>
    /// Picking another note closes an open preview; picking a binned note opens its preview.
    /// </summary>
    private void SetUpVersionPreview()
    {
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.SelectedItem))
            {
                return;
            }

            // Any selection change closes the open preview first, so a preview never outlives the
            // item it was opened for.
            CloseVersionPreview();
            // A key starting with "b:" marks a binned item. Selecting one opens its read-only
            // preview.
            if (_viewModel.SelectedItem is { } entry && entry.Key.StartsWith("b:", StringComparison.Ordinal))
            {
                _ = ShowBinItemPreviewAsync(entry);
            }
        };
    }

    private HistoryVersion? _previewedVersion;
    private Func<Task>? _previewRestore;
    // the preview browser's own visibility binding, put back when the preview closes
    private BindingBase? _previewVisibilityBinding;

    private void ShowVersionPreview(HistoryPanel.Row row, string documentTitle)
    {
        ShowReadOnlyPreview(
            row.Content,
            Loc.F("history.previewBanner", documentTitle, row.When, row.Who),
            canRestore: row.CanRestore,
            restore: () => RestoreVersionAsync(row.Version));
        // Set after ShowReadOnlyPreview, which clears it.
        _previewedVersion = row.Version;
        _historyPanel?.SetPreviewed(row.Version.VersionId);
    }

    /// <summary>
    /// Opens the deleted item's last content read-only; restoring is one click from the banner
    /// and restores just this item.
    /// </summary>
    private async Task ShowBinItemPreviewAsync(MainListItem entry)
    {
        var preview = await _viewModel.ReadBinItemAsync(entry);
        // The read is awaited, and the user may pick another item meanwhile. A result for an item
        // that is no longer selected, or an empty result, is dropped.
        if (preview is not var (item, content) || _viewModel.SelectedItem != entry)
        {
            return;
        }

        ShowReadOnlyPreview(
            content,
            Loc.F("bin.previewBanner", item.Title, item.Location, item.DeletedAt?.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "?"),
            canRestore: true,
            restore: async () =>
            {
                if (await RestoreBinItemsAsync([item]))
                {
                    ShowToast(Loc.T("bin.restored"));
                }
            },
            closable: false);
    }

    /// <summary>
    /// The read-only web preview shared by version and bin previews.
    /// </summary>
    private void ShowReadOnlyPreview(string content, string banner, bool canRestore, Func<Task> restore, bool closable = true)
    {
        // Only the first preview captures the browser's own binding and locks the note. A preview
        // opened over another one only swaps the content; capturing again would record the
        // preview's local Visible instead of the binding.
        if (!_previewOpen)
        {
            _previewVisibilityBinding = BindingOperations.GetBindingBase(PreviewBrowser, VisibilityProperty);
            NoteEditor.IsEnabled = false;
            LockNote(true);
        }

        _previewOpen = true;
        // Reset here because a bin preview has no version. ShowVersionPreview sets the version
        // after this call returns, so it must keep that order.
        _previewedVersion = null;
        _previewRestore = restore;
        PreviewBrowser.Visibility = Visibility.Visible;
        var dark = _themeService.IsDark;
        PreviewBrowser.DefaultBackgroundColor = PreviewBackground(dark);
        _preview.ShowHtml(_markdownRenderer.RenderPage(content, dark, false, "https://zaltavik-assets.local/mermaid.min.js"));
        VersionPreviewText.Text = banner;
        // A version that cannot be restored still opens read-only, with the restore button
        // disabled.
        VersionPreviewRestore.IsEnabled = canRestore;
        VersionPreviewClose.Visibility = closable ? Visibility.Visible : Visibility.Collapsed;
        VersionPreviewBar.Visibility = Visibility.Visible;
    }

    private void CloseVersionPreview()
    {
        if (!_previewOpen)
        {
            return;
        }

        _previewOpen = false;
        _previewRestore = null;
        _previewedVersion = null;
        _historyPanel?.SetPreviewed(null);
        VersionPreviewBar.Visibility = Visibility.Collapsed;
        NoteEditor.IsEnabled = true;
        LockNote(false);
        // The browser's original visibility binding is put back, or the local value is cleared
        // when there was none, so normal preview toggling works again.
        if (_previewVisibilityBinding is not null)
        {
            BindingOperations.SetBinding(PreviewBrowser, VisibilityProperty, _previewVisibilityBinding);
        }
        else
        {
            PreviewBrowser.ClearValue(VisibilityProperty);
        }
        // The browser still shows the old version's page, so the live note is rendered again when
        // the reading preview is on.
        if (_viewModel.Editor.ShowPreview)
        {
            RenderPreview();
        }
    }

    private void CloseVersionPreview_Click(object sender, RoutedEventArgs e) => CloseVersionPreview();

    private async void RestorePreviewedVersion_Click(object sender, RoutedEventArgs e)
    {
        // After the preview closes, the restore action is null and the click does nothing.
        if (_previewRestore is { } restore)
        {
            await restore();
        }
    }
}
