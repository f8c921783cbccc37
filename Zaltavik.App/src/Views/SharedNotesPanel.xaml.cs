/*
 * Lists the share store's links as rows with copy, open and revoke buttons, and shows a header
 * pill and status text based on the sharing server's state. The visibility handler removes both
 * service subscriptions on every change and adds them back only while the panel is visible, so
 * events that arrive while it is hidden cause no reload. Reload rebuilds every row from the store
 * and recomputes the header. The row buttons find their row by the token in the sender's Tag and
 * call the store with it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Zaltavik.App.Interop;
using Zaltavik.App.Sharing;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Sharing;

namespace Zaltavik.App.Views;

/// <summary>「共有」章内に置かれるパネル。共有リンクの一覧とその操作を設定画面から切り出したもの。
/// SharedNotesWindow と同じ一覧を持ち、章の表示中は共有ストアと共有サーバーの状態の変化を
/// 追随する (表示していない間は追わない)。</summary>
public partial class SharedNotesPanel : UserControl
{
    private readonly NetworkSharingService _sharing;
    private readonly ClipboardWriter _clipboard;
    private readonly EventHandler _changed;
    private readonly EventHandler _statusChanged;

    public SharedNotesPanel(NetworkSharingService sharing, ClipboardWriter clipboard)
    {
        _sharing = sharing;
        _clipboard = clipboard;
        InitializeComponent();
        // Each handler queues Reload on the UI dispatcher instead of calling it directly. The
        // delegates are kept in fields so the same instances can be removed later.
        _changed = (_, _) => Dispatcher.BeginInvoke(Reload);
        _statusChanged = (_, _) => Dispatcher.BeginInvoke(Reload);
        IsVisibleChanged += (_, _) =>
        {
            // Removing first means repeated visibility changes never add a second subscription,
            // and hiding leaves none in place.
            _sharing.Changed -= _changed;
            _sharing.StatusChanged -= _statusChanged;
            if (IsVisible)
            {
                _sharing.Changed += _changed;
                _sharing.StatusChanged += _statusChanged;
                // Reloading when the panel becomes visible picks up any changes missed while it
                // was hidden.
                Reload();
            }
        };
    }

    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private void Reload()
    {
        var links = _sharing.Store.Links;
        var never = Loc.T("shareList.never");
        // Details hold the shared time and the expiry, or the "never" text when ExpiresUtc is
        // null. The last-opened part is added only when LastOpenedUtc has a value. All times are
        // converted to local time and use the short "g" format.
        LinkList.ItemsSource = links.Select(l => new Row(
            l.Token,
            l.Title,
            _sharing.BuildUrl(l.Token),
            $"{Loc.T("shareList.shared")}: {l.CreatedUtc.ToLocalTime():g} · {Loc.T("shareList.expires")}: {(l.ExpiresUtc is { } e ? e.ToLocalTime().ToString("g") : never)}" +
            (l.LastOpenedUtc is not { } o ? string.Empty : $" · {Loc.T("shareList.opened")}: {o.ToLocalTime():g}"))).ToList();
        RevokeAllButton.IsEnabled = links.Count > 0;

        var status = _sharing.Status;
        // Idle and Running both count as on; every other status shows the off pill.
        var on = status is ShareServerStatus.Idle or ShareServerStatus.Running;
        Header.SetPill(Loc.T(on ? "mcpActivity.on" : "mcpActivity.off"), on);
        // Any status not listed falls to the generic error text with StatusDetail. For example, a
        // running server with 3 links shows the statusSome text formatted with 3.
        Header.Status = status switch
        {
            ShareServerStatus.Off => Loc.T("share.status.off"),
            ShareServerStatus.Idle or ShareServerStatus.Running =>
                links.Count == 0 ? Loc.T("shareList.statusNone") : Loc.F("shareList.statusSome", links.Count),
            ShareServerStatus.NotPrivateNetwork => Loc.T("share.status.notPrivate"),
            ShareServerStatus.PortBusy => Loc.F("share.status.portBusy", _sharing.StatusDetail),
            _ => Loc.F("share.status.error", _sharing.StatusDetail),
        };
    }

    /// <summary>行のボタンの Tag は Token (XAML 側でバインドしている)。</summary>
    private Row? RowOf(object sender) =>
        (sender as FrameworkElement)?.Tag is string token
            ? LinkList.Items.OfType<Row>().FirstOrDefault(r => r.Token == token)
            : null;

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens if the Tag is not a string or no row has that token.
        if (RowOf(sender) is { } row)
        {
            await _clipboard.SetTextAsync(row.Url);
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row)
        {
            return;
        }
        // Only the host is swapped for localhost, so the browser on this PC opens the same port
        // and path.
        var browse = new UriBuilder(row.Url) { Host = "localhost" }.Uri.ToString();
        Process.Start(new ProcessStartInfo(browse) { UseShellExecute = true });
    }

    private void Revoke_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            // Revoking by token reaches the store record even after the rows have been rebuilt.
            _sharing.Store.Revoke(row.Token);
        }
    }

    private void RevokeAll_Click(object sender, RoutedEventArgs e)
    {
        _sharing.Store.RevokeAll();
    }

    /// <summary>リンク一覧の行。<c>Token</c> を行のキーに使うので、操作のたびに記録を辿り直せる。</summary>
    private sealed record Row(string Token, string Title, string Url, string Details);
}
