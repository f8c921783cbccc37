using System.Windows;
using System.Windows.Controls;
using Zaltavik.Core.Localization;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

public partial class DeleteProjectDialog : FluentWindow
{
    private readonly string _name;

    private DeleteProjectDialog(string name, string summary)
    {
        InitializeComponent();
        // Kept so the text check compares against the exact name, case-sensitive, with no
        // trimming.
        _name = name;
        WarningText.Text = Loc.F("project.deleteWarning", name);
        SummaryText.Text = summary;
        PromptText.Text = Loc.F("project.deletePrompt", name);
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>Asks for confirmation by typing the project's name.</summary>
    public static bool Ask(Window? owner, string projectName, string summary) =>
        new DeleteProjectDialog(projectName, summary) { Owner = owner }.ShowDialog() == true;

    /// <summary>
    /// The button is enabled only while the typed text equals the name exactly, so "Notes " or
    /// "notes" for "Notes" keep it off.
    /// </summary>
    private void NameBox_TextChanged(object sender, TextChangedEventArgs e) =>
        DeleteButton.IsEnabled = NameBox.Text == _name;

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Deleting happens only when the name match is exact — the guard repeated in
        // code so a stray Enter could never slip past the disabled button.
        if (NameBox.Text == _name) DialogResult = true;
    }
}
