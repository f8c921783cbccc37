using System.Windows;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Names a new topic folder inside a project's kind folder: like <see cref="InputDialog"/>, but
/// the topics the project already uses are offered to pick from.
/// </summary>
public partial class TopicFolderDialog : FluentWindow
{
    private string? _result;

    private TopicFolderDialog(string title, string prompt, IEnumerable<string> existingTopics)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        TopicBox.ItemsSource = existingTopics.ToList();
        Loaded += (_, _) => TopicBox.Focus();
    }

    /// <summary>The trimmed topic name, or <c>null</c> when cancelled.</summary>
    public static string? Ask(Window owner, string title, string prompt, IEnumerable<string> existingTopics)
    {
        var dialog = new TopicFolderDialog(title, prompt, existingTopics) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog._result : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var text = TopicBox.Text.Trim();
        // An empty name keeps the dialog open, as in InputDialog.
        if (text.Length == 0)
        {
            TopicBox.Focus();
            return;
        }

        _result = text;
        DialogResult = true;
    }
}
