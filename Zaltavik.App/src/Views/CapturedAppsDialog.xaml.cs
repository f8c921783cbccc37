/*
 * Lets the user choose which executables are captured. The dialog normalizes the incoming names,
 * then scans installed apps off the UI thread once the window loads, adds selected names the scan
 * missed, and lists checked rows first through a filtered view. Typing refreshes the filter, and
 * Save puts the normalized checked names in Result before closing with true.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Zaltavik.App.Interop;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Clipboard;
using WpfUi = Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

public partial class CapturedAppsDialog : WpfUi.FluentWindow
{
    private readonly ObservableCollection<CapturedAppRow> _rows = [];
    private readonly ICollectionView _view;
    private readonly List<string> _selected;

    public List<string> Result { get; private set; } = [];

    public CapturedAppsDialog(IEnumerable<string> selected)
    {
        _selected = CapturedApps.Normalize(selected);
        InitializeComponent();
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = Matches;
        AppList.ItemsSource = _view;

        // Scanning installed apps and reading every executable's icon is slow,
        // so it runs off-thread with the list showing a loading state meanwhile.
        Loaded += async (_, _) => await LoadAppsAsync();
    }

    private async Task LoadAppsAsync()
    {
        // Case-insensitive, so "NOTEPAD.EXE" in the saved list checks the row found as
        // "notepad.exe".
        var selected = new HashSet<string>(_selected, StringComparer.OrdinalIgnoreCase);
        var (installed, rows) = await Task.Run(() =>
        {
            var installed = InstalledAppsScanner.Scan();
            var rows = installed
                .Select(a => new CapturedAppRow(
                    a.Name,
                    a.ExecutableName,
                    selected.Contains(a.ExecutableName),
                    AppIconLoader.Load(a.Path)))
                .ToList();
            return (installed, rows);
        });

        // Previously captured executables stay in the list even when the scan
        // no longer finds the app.
        var known = new HashSet<string>(installed.Select(a => a.ExecutableName), StringComparer.OrdinalIgnoreCase);
        // These rows use the executable name as their display name too and have no icon.
        rows.AddRange(_selected
            .Where(e => !known.Contains(e))
            .Select(e => new CapturedAppRow(e, e, true, null)));

        // Checked apps float to the top so they are easy to spot.
        foreach (var row in rows.OrderByDescending(r => r.IsChecked).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
            _rows.Add(row);
        LoadingText.Visibility = Visibility.Collapsed;
    }

    private bool Matches(object item)
    {
        var query = SearchBox.Text.Trim();
        // Trimmed, so " note " matches "Notepad"; an empty query shows every row.
        return item is CapturedAppRow row
               && (query.Length == 0
                   || row.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                   || row.ExecutableName.Contains(query, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// _view is assigned only after InitializeComponent, so the null check covers a text change
    /// raised before that.
    /// </summary>
    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => _view?.Refresh();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // This reads all rows, not the filtered view, so checked rows hidden by the search are
        // still saved.
        Result = CapturedApps.Normalize(_rows.Where(r => r.IsChecked).Select(r => r.ExecutableName));
        DialogResult = true;
    }

    /// <summary>
    /// Result stays the empty list it started as.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
