using System.IO;
using System.Windows;
using System.Windows.Threading;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Settings;

namespace Zaltavik.App.Views;

/// <summary>
/// Shows the local log of the AI's MCP actions, so the user can see that the tools ran.
/// </summary>
public partial class McpLogWindow
{
    /// <summary>
    /// Polled rather than watched, so each tick only compares the file's write time and length
    /// against the values seen last.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private DateTime _lastWrite = DateTime.MinValue;
    /// <summary>
    /// Starts at -1, the same value a missing file reports, so a log that does not exist yet counts
    /// as unchanged until it appears.
    /// </summary>
    private long _lastLength = -1;

    public McpLogWindow()
    {
        InitializeComponent();
        Reload();
        _timer.Tick += (_, _) => ReloadIfChanged();
        _timer.Start();
        // Stop the timer on close, or its ticks keep reloading a window that is gone.
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Re-reads the log only when the file changed; the tail read is small, but it runs every two seconds.
    /// </summary>
    private void ReloadIfChanged()
    {
        var info = new FileInfo(App.McpRequestLogPath);
        var write = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
        var length = info.Exists ? info.Length : -1L;
        // Either value changing triggers a reload, since an append within the timestamp's
        // resolution still changes the length.
        if (write != _lastWrite || length != _lastLength)
        {
            Reload();
        }
    }

    /// <summary>
    /// Shows the newest entries first, capped at 500 so the grid stays smooth.
    /// </summary>
    private void Reload()
    {
        var info = new FileInfo(App.McpRequestLogPath);
        // Record the state before reading, so a write that lands during the read differs on the
        // next tick and is picked up then.
        _lastWrite = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
        _lastLength = info.Exists ? info.Length : -1L;

        var rows = McpRequestLog.Read(App.McpRequestLogPath, 500)
            .Select(e => new Row(
                e.Time.LocalDateTime.ToString("g"),
                McpActionDescription.Text(e),
                e.Tool,
                e.Client,
                e.Workspace,
                e.Arguments,
                e.Success ? Loc.T("mcpLog.ok") : Loc.T("mcpLog.failed") + ": " + e.Message))
            .ToList();
        LogGrid.ItemsSource = rows;
        // The empty text sits in the same grid row over the data grid and shows only when there
        // are no rows.
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Asks before deleting: the log is the user's own record and deleting it is not recoverable.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show(this, Loc.T("mcpLog.clearConfirm"), Loc.T("mcpLog.title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        McpRequestLog.Clear(App.McpRequestLogPath);
        Reload();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record Row(
        string TimeText, string Description, string Tool, string Client,
        string Workspace, string Arguments, string ResultText);
}
