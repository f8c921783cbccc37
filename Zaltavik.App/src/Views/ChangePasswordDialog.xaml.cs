/*
 * Modal password-change dialog: Ask shows it, Ok_Click checks the boxes in order and stores a
 * PasswordChange before closing with a true result, which Ask returns.
 */
using System.Windows;
using Zaltavik.Core.Localization;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

public partial class ChangePasswordDialog : FluentWindow
{
    private PasswordChange? _result;

    private ChangePasswordDialog(string? errorText)
    {
        InitializeComponent();
        ErrorText.Text = errorText ?? string.Empty;
        Loaded += (_, _) => OldBox.Focus();
    }

    /// <summary>Asks for a password change, or returns <c>null</c> when cancelled.</summary>
    public static PasswordChange? Ask(Window? owner, string? errorText = null)
    {
        var dialog = new ChangePasswordDialog(errorText) { Owner = owner };
        // Closing any other way leaves DialogResult not true, so the caller gets null rather than
        // a stale or unset _result.
        return dialog.ShowDialog() == true ? dialog._result : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (OldBox.Password.Length == 0)
        {
            ErrorText.Text = Loc.T("dlg.enterCurrentPassword");
            return;
        }

        if (NewBox.Password.Length == 0)
        {
            ErrorText.Text = Loc.T("main.newPasswordEmpty");
            return;
        }

        // Reached only when both old and new passwords are non-empty; each failed check shows one
        // message and keeps the dialog open.
        if (NewBox.Password != RepeatBox.Password)
        {
            ErrorText.Text = Loc.T("dlg.newPasswordsDontMatch");
            return;
        }

        _result = new PasswordChange(OldBox.Password, NewBox.Password);
        DialogResult = true;
    }
}
