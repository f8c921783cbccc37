using System.Windows;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Settings;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Edits the user's name and email, which are recorded as the author of notes.
/// </summary>
public partial class UserProfileDialog : FluentWindow
{
    private readonly UserProfile _current;
    private UserProfile? _result;

    private UserProfileDialog(UserProfile current)
    {
        InitializeComponent();
        _current = current;
        NameBox.Text = current.Name;
        EmailBox.Text = current.Email;
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>
    /// Returns the edited profile, keeping <paramref name="current"/>'s id, or <c>null</c> when
    /// cancelled. <paramref name="current"/> itself is left untouched.
    /// </summary>
    public static UserProfile? Ask(Window owner, UserProfile current)
    {
        var dialog = new UserProfileDialog(current) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog._result : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Both fields may be empty: an empty name leaves the user unnamed, and the email is optional.
        var email = EmailBox.Text.Trim();
        if (!UserProfile.IsValidEmail(email))
        {
            ErrorText.Text = Loc.T("user.invalidEmail");
            EmailBox.Focus();
            return;
        }

        _result = new UserProfile { Id = _current.Id, Name = NameBox.Text.Trim(), Email = email };
        DialogResult = true;
    }
}
