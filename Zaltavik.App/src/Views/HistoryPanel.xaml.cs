using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zaltavik.App.Startup;
using Zaltavik.App.ViewModels;
using Zaltavik.App.Editor;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Markdown;
using Wpf.Ui.Controls;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;
using Clipboard = System.Windows.Clipboard;

namespace Zaltavik.App.Views;

/// <summary>
/// The per-item version history panel (web <c>HistoryView</c>). Every save is its own
/// version; they are listed oldest-first in a strip across the bottom of the document
/// area like PowerPoint's slide list (newest at the far right), with a preview of the
/// selected version above it. Reads from disk and re-reads when the index reports a
/// commit (a local save or an MCP write).
/// </summary>
public partial class HistoryPanel : UserControl
{
    /// <summary>
    /// Takes the preview and restore actions as delegates, so the panel itself never opens the
    /// compare host or writes a restored version.
    /// </summary>
    public HistoryPanel(
        MainViewModel viewModel,
        NoteIndex index,
        Action<Row, string> preview,
        Func<HistoryVersion, Task> restore)
    {
        _viewModel = viewModel;
        _viewModel.Dashboard.PropertyChanged += (_, e) =>
        {
            // Dashboard document changes only matter while visible; unlike the index and selection
            // handlers, this one is never unsubscribed.
            if (IsVisible && e.PropertyName == nameof(ProjectDashboardViewModel.SelectedDocument))
                Dispatcher.BeginInvoke(async () => await ReloadAsync());
        };
        _index = index;
        _preview = preview;
        _restore = restore;
        InitializeComponent();
        _indexChanged = (_, _) => Dispatcher.BeginInvoke(async () => await ReloadAsync());
        _selectionChanged = (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.SelectedItem) or nameof(MainViewModel.ShowProjectDashboard))
                Dispatcher.BeginInvoke(async () => await ReloadAsync());
        };
        IsVisibleChanged += async (_, _) =>
        {
            // Unsubscribing first keeps each handler attached at most once however often
            // visibility toggles; a hidden panel listens to nothing.
            _index.Changed -= _indexChanged;
            _viewModel.PropertyChanged -= _selectionChanged;
            if (IsVisible)
            {
                _index.Changed += _indexChanged;
                _viewModel.PropertyChanged += _selectionChanged;
                await ReloadAsync();
            }
        };
    }

    /// <summary>External refresh (the workbench calls it when switching views).</summary>
    public void Refresh() => Dispatcher.BeginInvoke(async () => await ReloadAsync());

    private readonly MainViewModel _viewModel;
    private readonly NoteIndex _index;
    private readonly Action<Row, string> _preview;
    private readonly Func<HistoryVersion, Task> _restore;
    private readonly EventHandler _indexChanged;
    private readonly System.ComponentModel.PropertyChangedEventHandler _selectionChanged;
    private int _reloadId;
    private string? _previewedId;

    /// <summary>The item shown on the workbench.</summary>
    public MainListItem? CurrentItem => _viewModel.ShowProjectDashboard
        ? _viewModel.Dashboard.SelectedDocument?.Item
        : _viewModel.SelectedItem;

    private async Task ReloadAsync()
    {
        // Each reload takes a new id; after every await a stale id means a newer reload started,
        // so the older one drops its result instead of overwriting it.
        var id = ++_reloadId;
        var item = CurrentItem;
        // Only project items keep a version history.
        if (item is not { IsProject: true })
        {
            Show([], null, Loc.T("historyPanel.notProject"));
            return;
        }

        // Drops the first two characters of the key before the history calls, e.g. a key "p:abc"
        // would pass "abc".
        var enabled = await _viewModel.IsHistoryEnabledAsync(item.Key[2..]);
        if (id != _reloadId)
            return;
        if (!enabled)
        {
            // Passing false shows the pill as off; the not-project case passes null, which hides
            // the pill.
            Show([], item.Title, Loc.T("historyPanel.off"), false);
            return;
        }

        var versions = await _viewModel.LoadHistoryAsync(item.Key[2..]);
        if (id != _reloadId)
            return;
        // Rows keep the order LoadHistoryAsync returns; the previewed id carries the highlight
        // across reloads.
        var rows = versions.Select(v => new Row(
                v.Version, v.Content, v.Version.Updated?.ToString("g") ?? "?",
                WhoText(v.Version), true) { IsSelected = v.Version.VersionId == _previewedId })
            .ToList();
        Show(rows, item.Title, Loc.T("historyPanel.empty"), true);
    }

    /// <summary>
    /// An MCP author with an empty name falls back to the generic MCP label.
    /// </summary>
    private static string WhoText(HistoryVersion version) => version.Kind switch
    {
        HistoryAuthorKind.Mcp => version.Author.Length > 0
            ? Loc.F("history.mcpBy", version.Author)
            : Loc.T("history.mcp"),
        HistoryAuthorKind.External => Loc.T("history.external"),
        _ => Loc.T("history.you"),
    };

    private void Show(IReadOnlyList<Row> rows, string? title, string emptyText, bool? historyOn = null)
    {
        Header.SetPill(historyOn is { } on ? Loc.T(on ? "mcpActivity.on" : "mcpActivity.off") : null, historyOn ?? false);
        VersionList.ItemsSource = rows;
        DocumentText.Text = title ?? string.Empty;
        DocumentText.Visibility = title == null ? Visibility.Collapsed : Visibility.Visible;
        Header.Status = rows.Count == 0 ? emptyText : Loc.F("historyPanel.statusSome", rows.Count);
    }

    /// <summary>Called by the workbench when it opens a version elsewhere (the diff
    /// compare host), so exactly one tile is highlighted.</summary>
    public void SetPreviewed(string? versionId)
    {
        // Stored so the next reload re-highlights the same tile; null clears every highlight.
        _previewedId = versionId;
        if (VersionList.ItemsSource is IEnumerable<Row> rows)
            foreach (var row in rows)
                row.IsSelected = versionId != null && row.Version.VersionId == versionId;
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Row row } && CurrentItem is { } item)
            _preview(row, item.Title);
    }

    /// <summary>Double-clicking a version opens the source preview, like double-clicking
    /// a slide in the PowerPoint sorter's bottom strip.</summary>
    private void Version_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click opens the preview; single clicks fall through to the tile.
        if (e.ClickCount != 2 || sender is not FrameworkElement { DataContext: Row row })
            return;
        if (CurrentItem is not { } item)
            return;
        _preview(row, item.Title);
        e.Handled = true;
    }

    /// <summary>
    /// async void because it is a Click handler; an exception from the restore delegate goes to the
    /// dispatcher.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Row { CanRestore: true, Version: var version } })
            await _restore(version);
    }

    /// <summary>One rendered history tile; a live result carries its restore target.
    /// Immutable except for the selection highlight, which the panel sets when a tile
    /// is opened in the compare host.</summary>
    public sealed class Row(HistoryVersion version, string content, string when, string who, bool canRestore)
        : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;

        public HistoryVersion Version { get; } = version;

        public string Content { get; } = content;

        public string When { get; } = when;

        public string Who { get; } = who;

        public bool CanRestore { get; } = canRestore;

        /// <summary>The version currently opened in the compare panel's right slot.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises PropertyChanged only on an actual change, so setting every row in
                // SetPreviewed costs nothing for unchanged tiles.
                if (_isSelected == value)
                    return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
