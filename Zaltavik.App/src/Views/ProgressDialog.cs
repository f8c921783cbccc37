using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zaltavik.Core.Localization;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Counting window for longer bulk actions. Owner-modal but not
/// user-closable while in flight.
/// </summary>
public partial class ProgressDialog : FluentWindow
{
    private bool _canClose;

    /// <summary>
    /// Report(0, total) shows "0 of total" before any work runs. A total of 0 gives a bar maximum
    /// of 0.
    /// </summary>
    private ProgressDialog(string title, int total)
    {
        InitializeComponent();
        Title = title;
        Bar.Maximum = total;
        Report(0, total);
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Blocks the user from closing the window until RunAsync's finally sets _canClose.
        e.Cancel = !_canClose;
    }

    private void Report(int done, int total)
    {
        Bar.Value = done;
        StatusText.Text = Loc.F("progress.count", done, total);
    }

    /// <summary>
    /// Runs <paramref name="work"/> with a <see cref="ProgressDialog"/>
    /// over a disabled owner and returns its result.
    /// </summary>
    public static async Task<string> RunAsync(
        Window owner,
        string title,
        int total,
        Func<Action<int>, Task<string>> work)
    {
        var dialog = new ProgressDialog(title, total) { Owner = owner };
        owner.IsEnabled = false;
        // Show rather than ShowDialog so the await below can run; disabling the owner gives the
        // modal behaviour instead.
        dialog.Show();
        try
        {
            // The callback reuses the total given here, so work reports only the done count.
            return await work(done => dialog.Report(done, total));
        }
        finally
        {
            // The owner is re-enabled before Close and Activate so focus can return to it. This
            // runs even when work throws, and the exception still propagates.
            owner.IsEnabled = true;
            dialog._canClose = true;
            dialog.Close();
            owner.Activate();
        }
    }
}
