/*
 * Lists the store's links in a grid, with multi-row copy and revoke and single-row open. The grid
 * is filled at construction and again whenever the service raises Changed, with the reload queued
 * on the dispatcher. The handler is detached on Closed so the service no longer holds the window.
 * Reload carries the selection over by token, then updates the empty text and the button states.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zaltavik.App.Interop;
using Zaltavik.App.Sharing;
using Zaltavik.Core.Localization;

namespace Zaltavik.App.Views;

/// <summary>共有中のスニペットの一覧。一覧の行は共有サービスが持つ共有ストアの正で、
/// ストア側で行が増減したときに<see cref="NetworkSharingService.Changed"/> で再読込する。</summary>
public partial class SharedNotesWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly NetworkSharingService _sharing;
    private readonly ClipboardWriter _clipboard;
    private readonly EventHandler _changed;

    public SharedNotesWindow(NetworkSharingService sharing, ClipboardWriter clipboard)
    {
        _sharing = sharing;
        _clipboard = clipboard;
        InitializeComponent();
        Reload();
        _changed = (_, _) => Dispatcher.BeginInvoke(Reload);
        sharing.Changed += _changed;
        Closed += (_, _) => sharing.Changed -= _changed;
    }

    private void Reload()
    {
        // Replacing ItemsSource drops the selection, so the selected tokens are saved first and
        // applied to the matching new rows. A token whose link is gone simply drops out.
        var selected = SelectedRows().Select(r => r.Token).ToHashSet();
        var never = Loc.T("shareList.never");
        var rows = _sharing.Store.Links.Select(l => new Row(
            l.Token,
            l.Title,
            _sharing.BuildUrl(l.Token),
            l.CreatedUtc.ToLocalTime().ToString("g"),
            l.ExpiresUtc is { } e ? e.ToLocalTime().ToString("g") : never,
            l.LastOpenedUtc is { } o ? o.ToLocalTime().ToString("g") : "–")).ToList();
        LinkGrid.ItemsSource = rows;
        foreach (var row in rows.Where(r => selected.Contains(r.Token)))
        {
            LinkGrid.SelectedItems.Add(row);
        }
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RevokeAllButton.IsEnabled = rows.Count > 0;
        // This is called directly because adding to the selection may raise no SelectionChanged,
        // for example when nothing was selected before or after.
        UpdateButtons();
    }

    private List<Row> SelectedRows() => LinkGrid.SelectedItems.OfType<Row>().ToList();

    private void UpdateButtons()
    {
        var hasSelection = LinkGrid.SelectedItems.Count > 0;
        CopyButton.IsEnabled = hasSelection;
        // Open needs exactly one row; copy and revoke accept any non-empty selection.
        OpenButton.IsEnabled = LinkGrid.SelectedItems.Count == 1;
        RevokeButton.IsEnabled = hasSelection;
    }

    private void LinkGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateButtons();

    private async void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        var rows = SelectedRows();
        if (rows.Count > 0)
        {
            // Several URLs are joined one per line, so two selected rows give two lines on the
            // clipboard.
            await _clipboard.SetTextAsync(string.Join(Environment.NewLine, rows.Select(r => r.Url)));
        }
    }

    private void OpenLink_Click(object sender, RoutedEventArgs e)
    {
        // ダブルクリックで開くのは、選択が 1 行のときだけ。
        if (e is MouseButtonEventArgs && LinkGrid.SelectedItems.Count != 1)
        {
            return;
        }
        // The list pattern matches only a one-element list, so nothing opens unless exactly one
        // row is selected.
        if (SelectedRows() is [{ } r])
        {
            // 同じ PC のブラウザで開くので、ホストを localhost に置き換える。
            var browse = new UriBuilder(r.Url) { Host = "localhost" }.Uri.ToString();
            Process.Start(new ProcessStartInfo(browse) { UseShellExecute = true });
        }
    }

    private void Revoke_Click(object sender, RoutedEventArgs e)
    {
        // SelectedRows returns a new list, so selection changes during the revocations do not
        // disturb the loop.
        foreach (var r in SelectedRows())
        {
            _sharing.Store.Revoke(r.Token);
        }
    }

    private void RevokeAll_Click(object sender, RoutedEventArgs e) => _sharing.Store.RevokeAll();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record Row(string Token, string Title, string Url, string SharedText, string ExpiresText, string OpenedText);
}
