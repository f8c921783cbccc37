using System.Windows;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Asks for the vault password to unlock it. The callers prompt again with the reason the last
/// try failed until the vault opens or the user cancels.
/// </summary>
public partial class VaultPasswordDialog : FluentWindow
{
    private string? _result;

    private VaultPasswordDialog(string? message)
    {
        InitializeComponent();
        MessageText.Text = message ?? string.Empty;
        Loaded += (_, _) => InputBox.Focus();
    }

    /// <summary>
    /// Returns the typed password, or <c>null</c> when cancelled. <paramref name="message"/>
    /// (why the previous try failed) shows under the box.
    /// </summary>
    public static string? AskPassword(Window owner, string? message)
    {
        var dialog = new VaultPasswordDialog(message) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog._result : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // An empty password is never tried; the box keeps the focus instead.
        if (InputBox.Password.Length == 0)
        {
            InputBox.Focus();
            return;
        }

        _result = InputBox.Password;
        DialogResult = true;
    }
}
