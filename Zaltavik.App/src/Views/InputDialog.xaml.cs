using System.Windows;

namespace Zaltavik.App.Views;

/// <summary>
/// A single-line text prompt, styled like the confirm dialogs. Used instead of
/// <c>Microsoft.VisualBasic.Interaction.InputBox</c>, which pulls in the whole
/// Microsoft.VisualBasic assembly for one call. <see cref="Ask"/> returns the trimmed
/// input, or <see langword="null"/> when the dialog is cancelled.
/// </summary>
public partial class InputDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Prompts for one line of text. Cancel and Esc return <see langword="null"/>;
    /// OK with empty input returns the empty string only when <paramref name="allowEmpty"/>
    /// is set, otherwise it keeps the dialog open.
    /// </summary>
    public static string? Ask(Window owner, string title, string prompt, string initialText = "", bool allowEmpty = false)
    {
        var dialog = new InputDialog(title, prompt, initialText, allowEmpty) { Owner = owner };
        // Result is read only when DialogResult is true, so Cancel, Esc or closing the window
        // always yield null.
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    private readonly bool _allowEmpty;

    private InputDialog(string title, string prompt, string initialText, bool allowEmpty)
    {
        _allowEmpty = allowEmpty;
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = initialText;
        // Deferred to Loaded because focus cannot move into a window that is not shown yet;
        // selecting all lets typing replace the initial text.
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    /// <summary>The accepted text, valid once the user presses OK.</summary>
    private string? Result { get; set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text.Trim();
        // Whitespace-only input counts as empty once trimmed.
        if (text.Length == 0 && !_allowEmpty)
        {
            InputBox.Focus();
            return;
        }
        Result = text;
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
